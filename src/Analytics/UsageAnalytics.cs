using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using PluginLicensing;
using RhinoRebar.Licensing;
using RhinoRebar.UI;
using Rhino;
using Rhino.Commands;

namespace RhinoRebar.Analytics
{
    // Opt-in usage analytics for RhinoRebar, powered by PostHog. Every command
    // run sends a small event (command + result) together with the RhinoRebar /
    // Rhino version and the id of the license data is attached where available.
    // Nothing is sent until the user says yes - the question is asked once
    // (AskOnce) and the answer can be changed at any time with rrLicense. The
    // consent choice is stored on the computer, so it only has to be made once.
    public static class UsageAnalytics
    {
        // The project token can only submit events, never read them back.
        // Events go to the EU host.
        public const string ProjectToken = "YOUR_POSTHOG_PROJECT_TOKEN";
        public static readonly string Host = System.Environment.GetEnvironmentVariable("RHINOREBAR_ANALYTICS_HOST") is { Length: > 0 } host
            ? host : "https://eu.i.posthog.com";

        // Shown by the consent dialog. Kept next to the data itself for clarity.
        public static readonly string ConsentText =
            "Help improve RhinoRebar?" + "\n" + "\n" +
            "If you agree, RhinoRebar sends a short message each time one of its commands is used:" + "\n" +
            "  - the command name (e.g. rrSchedule)" + "\n" +
            "  - the RhinoRebar and Rhino version" + "\n" +
            "  - your license ID and license type (not your name or email)" + "\n" +
            "  - a computer code made from the Windows installation ID; it can't be turned back into your user or computer name" + "\n" +
            "" + "\n" +
            "No drawings, file names, user names or IP-based location are sent. The data shows which features are used and on how many computers a license is used. It is stored with PostHog in the EU." + "\n" +
            "" + "\n" +
            "Responsible: Jordan Miller, jordan.miller@mail.example" + "\n" +
            "You can change your answer at any time with rrLicense. RhinoRebar works the same either way.";

        /// <summary>
        /// One shared client for the whole process, reused by every send.
        /// </summary>
        static readonly HttpClient Client = new HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };

        // Kept separate from the license consent so analytics can be switched
        // off without affecting anything else.
        static string ConsentFilePath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "RhinoRebar", "analytics.txt");

        static bool? _consent;
        static string _computerCode;

        public static bool IsEnabled => _consent == true;   // until the user has answered, nothing is sent
        public static bool HasAnswered => _consent != null;

        // Reads the saved choice (if any).
        public static void Load()
        {
            try
            {
                // A missing or unreadable file leaves the saved text empty, so the choice stays
                // unanswered.
                string saved = File.Exists(ConsentFilePath) ? File.ReadAllText(ConsentFilePath).Trim() : string.Empty;
                // StartsWith because SetConsent writes "yes;" or "no;" followed by a date. Any
                // other content leaves _consent null, so AskOnce asks again.
                if (saved.StartsWith("yes", System.StringComparison.OrdinalIgnoreCase)) _consent = true;
                else if (saved.StartsWith("no", System.StringComparison.OrdinalIgnoreCase)) _consent = false;
            }
            catch (IOException) { }
            catch (System.UnauthorizedAccessException) { }
        }

        public static void SetConsent(bool enabled)
        {
            // Set in memory before writing, so the answer applies to this session even if saving
            // fails. In that case the question comes back on the next start.
            _consent = enabled;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConsentFilePath));
                File.WriteAllText(ConsentFilePath, (enabled ? "yes" : "no") + ";" + LicenseData.FormatDate(System.DateTime.Today));
            }
            catch (IOException) { }
            catch (System.UnauthorizedAccessException) { }
        }

        // Asked at most once - never again once the user has given an answer.
        // Silent in headless runs.
        public static void AskOnce(RunMode mode)
        {
            // Headless runs leave the choice unanswered, so the next interactive run still asks.
            if (HasAnswered || mode != RunMode.Interactive) return;
            SetConsent(UsageConsentDialog.Ask());
        }

        // No-op until the user has opted in.
        public static void TrackCommand(string commandName, string result)
        {
            // Send adds the version, OS and licence properties to this dictionary.
            Send("command used", new Dictionary<string, object> { ["command"] = commandName, ["result"] = result });
        }

        public static void TrackActivation()
        {
            Send("license activated", new Dictionary<string, object>());
        }

        static void Send(string eventName, Dictionary<string, object> properties)
        {
            // Checked first so that nothing is read or built while analytics is off.
            if (!IsEnabled || string.IsNullOrEmpty(ProjectToken)) return;
            try
            {
                var check = LicenseManager.Current;
                string licenseId = check.IsValid ? check.Data.Id : null;
                // Without a valid licence, license_id is sent as null and the type becomes "Trial"
                // or "None".
                string licenseType = check.IsValid ? check.Data.Type : LicenseManager.IsInTrial ? "Trial" : "None";

                // These keys overwrite any caller-supplied properties with the same name.
                properties["plugin_version"] = PluginVersion;
                properties["rhino_version"] = RhinoApp.Version.ToString();
                properties["rhino_major"] = RhinoApp.Version.Major;
                properties["os"] = OperatingSystemName;
                properties["license_id"] = licenseId;
                properties["license_type"] = licenseType;

                // ask PostHog not to derive a location from the IP address
                properties["$geoip_disable"] = true;

                // exact person/property updates - these work on any event, no
                // $identify event needed (the computer code is the person id)
                properties["$set"] = new Dictionary<string, object>
                {
                    ["license_id"] = licenseId,
                    ["license_type"] = licenseType,
                    ["plugin_version"] = PluginVersion,
                    ["rhino_major"] = RhinoApp.Version.Major,
                };

                var payload = new Dictionary<string, object>
                {
                    ["api_key"] = ProjectToken,
                    ["event"] = eventName,
                    ["distinct_id"] = ComputerCode,
                    ["timestamp"] = System.DateTime.UtcNow.ToString("o"),
                    ["properties"] = properties,
                };
                // Serialized on the calling thread, so the background task never touches the
                // dictionaries.
                var json = JsonSerializer.Serialize(payload);

                // fire and forget - analytics must never slow a command down or throw
                Task.Run(async () =>
                {
                    try
                    {
                        using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                            await Client.PostAsync(Host + "/i/v0/e/", content).ConfigureAwait(false);
                    }
                    catch (System.Exception) { /* offline or unreachable - ignore */ }
                });
            }
            catch (System.Exception) { /* never let analytics throw into a command */ }
        }

        // "Windows 11 (build 26200)" instead of "Microsoft Windows 10.0.26200" -
        // Environment.OSVersion still reports 10.0 on every Windows version,
        // Microsoft kept it for compatibility
        static string OperatingSystemName
        {
            get
            {
                var v = System.Environment.OSVersion.Version;
                // OSVersion reports major 10 for both Windows 10 and 11, so the build decides. For
                // example, build 26200 (>= 22000) gives "Windows 11 (build 26200)".
                if (System.OperatingSystem.IsWindows() && v.Major == 10)
                    return (v.Build >= 22000 ? "Windows 11" : "Windows 10") + " (build " + v.Build + ")";
                // Other systems, or a major version other than 10, use the runtime's own
                // description.
                return RuntimeInformation.OSDescription;
            }
        }

        // The version of this assembly - read from the assembly itself so it
        // can never drift out of sync with what ships.
        static string PluginVersion
        {
            get
            {
                var asm = typeof(UsageAnalytics).Assembly;
                var informational = System.Reflection.CustomAttributeExtensions
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(asm)
                    ?.InformationalVersion;
                // drop the +commit-hash the .NET SDK may append to this
                var version = informational
                    ?? System.Reflection.CustomAttributeExtensions
                        .GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>(asm)?.Version
                    ?? "unknown";
                // For example, "1.4.2+9f3c1ab" becomes "1.4.2". A version without '+' is returned
                // unchanged.
                int plus = version.IndexOf('+');
                return plus >= 0 ? version.Substring(0, plus) : version;
            }
        }

        // One identifier per computer, hashed - so PostHog counts distinct
        // computers without ever seeing the user name or machine name. It comes
        // from the Windows installation (the MachineGuid registry value); where
        // that can't be read, a random id stored in computer.id is used instead.
        public static string ComputerCode
        {
            get
            {
                // Computed once per process and cached. Later calls reuse the same code.
                if (_computerCode == null)
                {
                    // Order matters: MachineGuid first, then the stored random id, then the
                    // machine name.
                    string id = ReadMachineGuid() ?? ReadOrCreateLocalId();
                    // Only the first 8 hash bytes are kept, which gives 16 lowercase hex
                    // characters. The "RhinoRebar|" prefix keeps the result from equalling a plain
                    // hash of the same id.
                    using (var sha = SHA256.Create())
                        _computerCode = System.Convert.ToHexString(
                            sha.ComputeHash(Encoding.UTF8.GetBytes("RhinoRebar|" + id)), 0, 8).ToLowerInvariant();
                }
                return _computerCode;
            }
        }

        static string ReadMachineGuid()
        {
            // The registry exists only on Windows. Elsewhere the local id file is used.
            if (!System.OperatingSystem.IsWindows()) return null;
            try
            {
                // The 64-bit view is forced so that a 32-bit process reads the same value instead
                // of the redirected branch.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = key?.GetValue("MachineGuid") as string;
                    // A blank value counts as missing, so the fallback is used.
                    return string.IsNullOrWhiteSpace(guid) ? null : guid;
                }
            }
            catch (System.Exception e) when (
                e is System.Security.SecurityException ||
                e is System.UnauthorizedAccessException ||
                e is IOException)
            {
                return null; // blocked by policy or missing key - fall back to the local id
            }
        }

        static string ReadOrCreateLocalId()
        {
            string path = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "RhinoRebar", "computer.id");
            try
            {
                if (File.Exists(path))
                {
                    string saved = File.ReadAllText(path).Trim();
                    // An empty or whitespace-only file is treated as absent and replaced with a
                    // new GUID.
                    if (saved.Length > 0) return saved;
                }
                string fresh = System.Guid.NewGuid().ToString();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Persisted, so the same computer keeps the same code across sessions.
                File.WriteAllText(path, fresh);
                return fresh;
            }
            catch (IOException) { }
            catch (System.UnauthorizedAccessException) { }
            // This value is not stored. The code then depends on the machine name and changes if
            // the machine is renamed.
            return System.Environment.MachineName;   // file not accessible - fall back to the machine name
        }
    }
}
