using System.Diagnostics;

namespace RhinoRebar.Tests;

/// <summary>Runs the stand-in Rhino host on a script, with a fresh config folder, and returns what it printed.</summary>
internal static class Host
{
    private static readonly string HostDll = FindHost();

    /// <summary>The objects that _List printed: the object's own line and its data lines, by object number.</summary>
    public static Dictionary<int, Listed> Objects(string output)
    {
        var result = new Dictionary<int, Listed>();
        Listed current = null;
        foreach (string line in output.Split('\n').Select(l => l.TrimEnd('\r')).SkipWhile(l => l != "Command: _List").Skip(1))
        {
            if (line.StartsWith("#") && line.Contains(" layer="))
                result[int.Parse(line[1..line.IndexOf(' ')])] = current = new Listed(line);
            else if (current != null && line.StartsWith("  data RhinoRebar_Data "))
            {
                string pair = line["  data RhinoRebar_Data ".Length..];
                current.Data[pair[..pair.IndexOf('=')]] = pair[(pair.IndexOf('=') + 1)..];
            }
            else if (!line.StartsWith("  ")) current = null;
        }
        return result;
    }

    public sealed class Listed(string line)
    {
        public string Line { get; } = line;
        public Dictionary<string, string> Data { get; } = new();
        public string this[string key] => Data[key];
    }

    public static string StubDll(string name)
    {
        string host = HostDll;
        return host.Replace(Path.Combine("stubs", "Rhino"), Path.Combine("stubs", name)).Replace("Rhino.dll", name + ".dll");
    }

    private static string FindHost()
    {
#if DEBUG
        const string configuration = "Debug";
#else
        const string configuration = "Release";
#endif
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "Rhino")))
            dir = dir.Parent;
        return Path.Combine(dir!.FullName, "stubs", "Rhino", "bin", configuration, "net10.0", "Rhino.dll");
    }

    /// <summary>Runs in-process code with XDG_CONFIG_HOME pointing at a fresh folder, then restores it.</summary>
    public static void WithConfigFolder(Action<string> body)
    {
        string config = NewConfigFolder(), previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try { body(config); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous); }
    }

    public static string NewConfigFolder() => Directory.CreateTempSubdirectory("rhinorebar-test-").FullName;

    public static string Run(string script, string configFolder = null, IDictionary<string, string> environment = null, Func<bool> keepInputOpenUntil = null)
    {
        configFolder ??= NewConfigFolder();
        var info = new ProcessStartInfo("dotnet", $"\"{HostDll}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.Environment["XDG_CONFIG_HOME"] = configFolder;
        foreach (var kv in environment ?? new Dictionary<string, string>())
            info.Environment[kv.Key] = kv.Value;
        using var process = Process.Start(info)!;
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(script);
        process.StandardInput.Flush();
        // Analytics are sent in the background: the host is kept running until they have arrived.
        for (int i = 0; keepInputOpenUntil != null && !keepInputOpenUntil() && i < 200; i++) Thread.Sleep(50);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(60_000)) { process.Kill(true); throw new TimeoutException(output); }
        Assert.True(process.ExitCode == 0, output + stderr.Result);
        return output + stderr.Result;
    }
}
