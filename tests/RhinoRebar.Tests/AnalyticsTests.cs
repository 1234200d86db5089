/*
 * Tests usage analytics from end to end, and the consent answer it saves. The job test finds a
 * free local port and starts the PostHog stub server on it. It collects that process's output
 * lines that start with "event" and runs the host with RHINOREBAR_ANALYTICS_HOST pointed at that
 * server. It then checks three runs in order: a declined consent, an accepted one with a
 * successful command, and a run whose trial has lapsed. The consent test writes the answer file
 * directly and reads it back through UsageAnalytics.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RhinoRebar.Analytics;

namespace RhinoRebar.Tests;

public class AnalyticsJobTests
{
    [Fact]
    public void ConsentedRunsSendTheirCommandEventsAndRefusedOnesToo()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the system choose a free port; the listener is stopped at once so the stub
        // server can bind that same port.
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var events = new List<string>();
        using var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Host.StubDll("PostHog")}\" {port}")
        {
            RedirectStandardOutput = true, UseShellExecute = false,
        })!;
        // OutputDataReceived is raised on another thread, so the list is only read and written
        // under its lock.
        server.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("event") == true) lock (events) events.Add(e.Data); };
        server.BeginOutputReadLine();
        try
        {
            var env = new Dictionary<string, string> { ["RHINOREBAR_ANALYTICS_HOST"] = $"http://127.0.0.1:{port}" };
            bool Has(string text) { lock (events) return events.Any(e => e.Contains(text)); }
            // Gives the server process time to start listening before the first run sends
            // anything.
            Thread.Sleep(500);

            // A scripted run does not ask; after "No, thanks" nothing is sent and the question is not asked again.
            string declined = Host.Run("-_rrLicense LIC1-x\n_rrLicense\n\"No, thanks\"\nClose\n_rrLicense\nClose\n", null, env);
            // Splitting on the dialog title and skipping the first piece leaves one piece per
            // appearance, so the question was asked exactly once.
            Assert.Single(declined.Split("Dialog: RhinoRebar usage data").Skip(1));
            Assert.True(declined.IndexOf("License key: LIC1-x") < declined.IndexOf("Dialog: RhinoRebar usage data"));

            string config = Host.NewConfigFolder();
            Host.Run("_rrStraightBar\n\"Yes, send usage data\"\n0,0 100,0 _Enter _Enter\n", config, env,
                () => Has("command=rrStraightBar"));
            Assert.True(Has("event \"command used\" command=rrStraightBar result=Success"), string.Join("\n", events));
            Assert.False(Has("command=rrLicense"));

            string start = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd");
            // Both fields of the trial file are set 30 days back, and the next run is expected to
            // report NotLicensed.
            File.WriteAllText(Path.Combine(config, "RhinoRebar", "trial.dat"), start + ";" + start);
            Host.Run("-_rrStraightBar\n", config, env, () => Has("NotLicensed"));
            Assert.True(Has("command=rrStraightBar result=NotLicensed"), string.Join("\n", events));
        }
        finally
        {
            server.Kill();
        }
    }
}

/// <summary>
/// xUnit runs the tests of one collection one after another, so tests that share the config folder
/// do not interleave.
/// </summary>
[Collection("config folder")]
public class AnalyticsConsentTests
{
    [Fact]
    public void TheSavedAnswerIsReadBack() => Host.WithConfigFolder(config =>
    {
        string file = Path.Combine(config, "RhinoRebar", "analytics.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        File.WriteAllText(file, "yes;2026-01-01");
        UsageAnalytics.Load();
        Assert.True(UsageAnalytics.IsEnabled);

        UsageAnalytics.SetConsent(false);
        // Refusing rewrites the file so that it starts with "no;"; a fresh Load then reports
        // consent off but still answered.
        Assert.StartsWith("no;", File.ReadAllText(file));
        UsageAnalytics.Load();
        Assert.False(UsageAnalytics.IsEnabled);
        Assert.True(UsageAnalytics.HasAnswered);
    });
}
