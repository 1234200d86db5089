using System;
using System.Globalization;
using System.IO;
using System.Security;
using Microsoft.Win32;
using Rhino;

namespace RhinoRebar.Licensing
{
    /// <summary>
    /// 14-day trial with no user registration or account: the start date is simply
    /// remembered on this machine, in two places (a file in AppData and a Windows
    /// registry value under HKEY_CURRENT_USER\Software\RhinoRebar). The earliest start
    /// date known to either store wins, so deleting one copy does not reset the trial.
    /// The first use starts the clock.
    ///
    /// Each store also remembers the last date the plugin ran. If today is earlier than
    /// that date, the day count uses the last date instead of the current date, so
    /// turning the PC clock back does not give the days back.
    /// </summary>
    public static class TrialPeriod
    {
        private const string RegistryKeyPath = @"Software\RhinoRebar";
        private const string StartValueName = "TrialStart";
        private const string LastSeenValueName = "TrialLastSeen";

        /// <summary>
        /// These defaults give a full trial until Load has run.
        /// </summary>
        private static DateTime _start = DateTime.Today;
        private static DateTime _lastSeen = DateTime.Today;

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoRebar", "trial.dat");

        /// <summary>Whole days left in the trial, 0 once it has run out.</summary>
        public static int DaysLeft
        {
            get
            {
                // The later of today and the last seen date is used, so setting the clock back
                // does not lengthen the trial.
                DateTime now = DateTime.Today > _lastSeen ? DateTime.Today : _lastSeen;
                // Example: started on the 1st, today is the 10th, so 9 days are used and 5 are
                // left of 14; a start in the future would give negative used days and more than 14
                // left.
                int usedDays = (int)(now - _start).TotalDays;
                return Math.Max(0, LicenseConfig.TrialDays - usedDays);
            }
        }

        /// <summary>
        /// False from the day the used days reach the trial length.
        /// </summary>
        public static bool IsActive => DaysLeft > 0;

        /// <summary>
        /// Reads both stores, keeps the earliest start date any of them knows,
        /// tracks the latest date the plugin has seen, then rewrites every store so the
        /// clock lives on as long as any one of them is readable.
        /// </summary>
        public static void Load()
        {
            ReadFile(out DateTime? fileStart, out DateTime? fileLastSeen);
            ReadRegistry(out DateTime? registryStart, out DateTime? registryLastSeen);
            // With no stored dates, today becomes the start date, so the first run starts the
            // clock.
            _start = Earliest(DateTime.Today, fileStart, registryStart);
            _lastSeen = Latest(DateTime.Today, fileLastSeen, registryLastSeen);

            // Both stores are rewritten with the merged dates, so one surviving copy restores the
            // other.
            WriteFile();
            WriteRegistry();
        }

        private static DateTime Earliest(DateTime value, params DateTime?[] others)
        {
            foreach (var other in others)
            {
                if (other.HasValue && other.Value < value)
                    value = other.Value;
            }
            return value;
        }

        /// <summary>Latest known date - the trial never resets to an earlier day.</summary>
        private static DateTime Latest(DateTime value, params DateTime?[] others)
        {
            foreach (var other in others)
            {
                if (other.HasValue && other.Value > value)
                    value = other.Value;
            }
            return value;
        }

        private static string Format(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static DateTime? Parse(string text)
        {
            // Only the exact invariant yyyy-MM-dd form is accepted; anything else counts as no
            // date.
            if (!DateTime.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var value))
                return null;
            return value;
        }

        private static void ReadFile(out DateTime? start, out DateTime? lastSeen)
        {
            start = null;
            lastSeen = null;
            try
            {
                if (!File.Exists(FilePath))
                    return;
                // Format is "start;lastSeen". An older file with only a start date still parses; a
                // malformed part just reads as null.
                var parts = File.ReadAllText(FilePath).Split(';');
                start = Parse(parts[0]);
                if (parts.Length > 1)
                    lastSeen = Parse(parts[1]);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        private static void WriteFile()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, $"{Format(_start)};{Format(_lastSeen)}");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        private static void ReadRegistry(out DateTime? start, out DateTime? lastSeen)
        {
            start = null;
            lastSeen = null;
            // The registry exists only on Windows; elsewhere the file is the only store.
            if (!OperatingSystem.IsWindows())
                return;

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                if (key == null)
                    return;
                // Values that are not strings read as null and are ignored.
                start = Parse(key.GetValue(StartValueName) as string);
                lastSeen = Parse(key.GetValue(LastSeenValueName) as string);
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
            }
        }

        private static void WriteRegistry()
        {
            if (!OperatingSystem.IsWindows())
                return;

            try
            {
                // CreateSubKey opens the key or creates it, so the first write succeeds on a fresh
                // machine.
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                key.SetValue(StartValueName, Format(_start));
                key.SetValue(LastSeenValueName, Format(_lastSeen));
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
            }
        }
    }
}
