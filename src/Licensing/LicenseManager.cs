using System;
using System.IO;
using PluginLicensing;
using Rhino;
using Rhino.Commands;
using RhinoRebar.Analytics;
using RhinoRebar.UI;

namespace RhinoRebar.Licensing
{
    /// <summary>
    /// Stores the activated license key in %APPDATA%\RhinoRebar\license.key and validates
    /// it offline against the public key embedded in LicenseConfig.cs.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Empty until Load runs, so Current reports the state of an unactivated install.
        /// </summary>
        private static string _keyText = string.Empty;

        /// <summary>Raised after a key is activated or removed, so toolbar hosts can refresh.</summary>
        public static event Action LicenseChanged;

        public static string LicenseFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoRebar", "license.key");

        /// <summary>Validation result for the stored key. Cheap - no trial or file writes.</summary>
        public static LicenseCheck Current => Check(_keyText);

        /// <summary>
        /// Only a valid signed key counts here; a running trial does not.
        /// </summary>
        public static bool IsLicensed => Current.IsValid;

        /// <summary>True when there is no activated license but the trial period is still running.</summary>
        public static bool IsInTrial => !IsLicensed && TrialPeriod.IsActive;

        /// <summary>True when the plugin may run commands - licensed or still within the trial.</summary>
        public static bool CanUse => IsLicensed || TrialPeriod.IsActive;

        /// <summary>Loads the stored key and starts/refreshes the trial clock. Call from the plugin load.</summary>
        public static void Load()
        {
            TrialPeriod.Load();
            try
            {
                // A missing or unreadable key file leaves the plugin unactivated rather than
                // failing the load.
                _keyText = File.Exists(LicenseFilePath) ? File.ReadAllText(LicenseFilePath) : string.Empty;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _keyText = string.Empty;
            }
        }

        /// <summary>Validates and saves a key. Invalid keys are rejected and not stored.</summary>
        public static LicenseCheck Activate(string keyText)
        {
            var check = Check(keyText);
            if (!check.IsValid)
                return check;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath));
                // The normalized form is stored, and the same form is kept in memory below, so a
                // reload sees the text that was verified.
                File.WriteAllText(LicenseFilePath, LicenseKey.Normalize(keyText));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The key checked valid but is reported as Invalid because it was not persisted;
                // the in-memory key stays unchanged and no event fires.
                return new LicenseCheck(LicenseStatus.Invalid, check.Data,
                    $"The key is valid but could not be saved: {ex.Message}");
            }

            _keyText = LicenseKey.Normalize(keyText);
            // Raised only after a successful save, so listeners never see a key that would be lost
            // on restart.
            LicenseChanged?.Invoke();
            UsageAnalytics.TrackActivation();
            return check;
        }

        public static void Remove()
        {
            try
            {
                if (File.Exists(LicenseFilePath))
                    File.Delete(LicenseFilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                RhinoApp.WriteLine($"RhinoRebar: could not remove the license file: {ex.Message}");
            }
            // The in-memory key is cleared even if deleting the file failed, so this session stops
            // being licensed; the file may bring the key back on the next Load.
            _keyText = string.Empty;
            LicenseChanged?.Invoke();
        }

        public static string Describe(LicenseCheck check)
        {
            switch (check.Status)
            {
                case LicenseStatus.Valid:
                    // The expiry is shown only for keys that have an expiry date; lifetime keys
                    // print no date.
                    string expiry = check.Data.ExpiryDate.HasValue ? $" until {check.Data.Expires}" : string.Empty;
                    return $"Licensed to {check.Data.Name} ({check.Data.Type}){expiry}";
                case LicenseStatus.Expired:
                    return $"License of {check.Data.Name} expired on {check.Data.Expires}";
                case LicenseStatus.Missing:
                    return "Not activated";
                default:
                    return "License key not valid";
            }
        }

        /// <summary>
        /// One-line description of the current state for About / status text.
        /// </summary>
        public static string StatusText()
        {
            var check = Current;
            if (check.IsValid)
                return Describe(check);
            if (TrialPeriod.IsActive)
            {
                int left = TrialPeriod.DaysLeft;
                return $"Trial: {left} {(left == 1 ? "day" : "days")} left";
            }
            // "Trial ended" is shown only when no key was ever entered; a bad or expired key is
            // described instead.
            return check.Status == LicenseStatus.Missing
                ? "Trial ended, please activate a license"
                : Describe(check);
        }

        /// <summary>Days until the license expires, or null for lifetime/invalid keys.</summary>
        public static int? DaysLeft(LicenseCheck check)
        {
            if (!check.IsValid || !check.Data.ExpiryDate.HasValue)
                return null;
            // Whole calendar days from today: an expiry date of tomorrow gives 1, today gives 0,
            // and a past date gives a negative number.
            return (int)(check.Data.ExpiryDate.Value.Date - DateTime.Today).TotalDays;
        }

        /// <summary>Called on plugin load - nags once while running the free trial, and warns when a license is about to run out.</summary>
        public static void ReportAtStartup()
        {
            var check = Current;
            if (!check.IsValid)
            {
                if (TrialPeriod.IsActive)
                    RhinoApp.WriteLine($"RhinoRebar: {StatusText()}. Run rrLicense to activate a license (free for non-commercial use).");
                else
                    RhinoApp.WriteLine($"RhinoRebar: {StatusText()}. Run rrLicense (or use the RhinoRebar panel) to activate.");
                return;
            }

            int? daysLeft = DaysLeft(check);
            // Warns during the last 14 days, including the expiry day itself (0).
            if (daysLeft.HasValue && daysLeft.Value <= 14)
                RhinoApp.WriteLine($"RhinoRebar: your license expires on {check.Data.Expires}. Run rrLicense to enter a new key.");
        }

        /// <summary>
        /// Guard used by LicensedCommand: if no license and no running trial, explains the
        /// state once and (interactive runs only) opens the activation dialog.
        /// </summary>
        public static bool EnsureLicensed(RunMode mode)
        {
            if (CanUse)
                return true;

            RhinoApp.WriteLine($"RhinoRebar: {StatusText()}. Activate a license to use this command.");
            if (mode == RunMode.Interactive)
                LicenseDialog.ShowActivation();
            // Checked again after the dialog, because the user may have activated a key in it.
            return CanUse;
        }

        private static LicenseCheck Check(string keyText)
        {
            // Without a public key no key can ever verify, so every check reports Invalid with a
            // build message.
            if (string.IsNullOrEmpty(LicenseConfig.PublicKey))
                return new LicenseCheck(LicenseStatus.Invalid, null,
                    "This build of RhinoRebar has no license public key yet. " +
                    "Set PublicKey in Licensing\\LicenseConfig.cs and rebuild.");

            // The check uses today's date, so expiry is judged freshly on every call.
            return LicenseKey.Verify(keyText, LicenseConfig.PublicKey, "RhinoRebar", DateTime.Today);
        }
    }
}
