/*
 * Tests the RhinoRebar licence in three layers: whole host runs that feed a script to the
 * activation dialog and the dash commands, direct calls that verify keys signed with a key pair
 * made in the test, and in-process loads of the stored trial file. Host runs each get a new config
 * folder, so the key and trial files they check start absent unless the test writes them first.
 * TrialPeriodTests changes the process-wide XDG_CONFIG_HOME, so it shares a collection with the
 * panel tests and the two do not run at the same time.
 */
using System.Security.Cryptography;
using PluginLicensing;
using RhinoRebar.Licensing;

namespace RhinoRebar.Tests;

public class LicenseJobTests
{
    [Fact]
    public void FreshConfigRunsTheTrialAndRefusesKeysThatAreNotValid()
    {
        string config = Host.NewConfigFolder();
        // The dialog is answered line by line and then the dash form passes a key directly: a key
        // with no dot is incomplete, text without the prefix is not a RhinoRebar key, and a
        // well-formed key not signed by the product's key is not valid.
        string output = Host.Run(
            "_rrLicense\n\"No, thanks\"\nLIC1-abc\n_Enter\nClose\n" +
            "-_rrLicense garbage\n-_rrLicense LIC1-YWJj.ZGVm\n", config);

        Assert.Contains("RhinoRebar: Trial: 14 days left. Run rrLicense to activate", output);
        Assert.Contains("Dialog: Activate RhinoRebar", output);
        Assert.Contains("The license key is incomplete.", output);
        Assert.Contains("This is not a RhinoRebar license key.", output);
        Assert.Contains("The license key is not valid.", output);
        // No key was accepted, so nothing may be stored.
        Assert.False(File.Exists(Path.Combine(config, "RhinoRebar", "license.key")));
    }

    [Fact]
    public void LicenceDialogRemovesAStoredKeyAfterAsking()
    {
        string config = Host.NewConfigFolder();
        string key = Path.Combine(config, "RhinoRebar", "license.key");
        Directory.CreateDirectory(Path.GetDirectoryName(key)!);
        File.WriteAllText(key, "LIC1-abc.def");

        // The first removal is answered No and the second Yes, so the question is asked twice and
        // the file goes only after the Yes.
        string output = Host.Run("_rrLicense\n\"No, thanks\"\n\"Remove license\"\nNo\n\"Remove license\"\nYes\nClose\n", config);

        // The Remove license button appears only because a key file already exists.
        Assert.Contains("Dialog: Activate RhinoRebar [Remove license | Activate | Close", output);
        Assert.Equal(2, output.Split("Remove the RhinoRebar license from this computer?").Length - 1);
        Assert.False(File.Exists(key));
    }

    [Fact]
    public void EndedTrialRefusesOtherCommands()
    {
        string config = Host.NewConfigFolder();
        Directory.CreateDirectory(Path.Combine(config, "RhinoRebar"));
        // Writes the trial file as start;last-seen dates, with both set 20 days ago, which is past
        // the 14-day trial.
        string start = DateTime.Today.AddDays(-20).ToString("yyyy-MM-dd");
        File.WriteAllText(Path.Combine(config, "RhinoRebar", "trial.dat"), start + ";" + start);

        string output = Host.Run("_Line 0,0 100,0\n-_rrStraightBar 0,0 100,0\n", config);

        Assert.Contains("Trial ended, please activate a license. Activate a license to use this command.", output);
        // The line is #1, so a bar added after it would be #2.
        Assert.DoesNotContain("#2 added", output);
    }
}

public class LicenseKeyTests
{
    /// <summary>
    /// A new P-256 pair is made for the test run, and its public key is passed as base64
    /// SubjectPublicKeyInfo, so the keys from Issue verify against it.
    /// </summary>
    private static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The date is fixed by default so that expiry results do not depend on when the test runs.
    /// </summary>
    private static LicenseCheck Verify(string key, DateTime? today = null) =>
        LicenseKey.Verify(key, PublicKey, "RhinoRebar", today ?? new DateTime(2026, 6, 1));

    private static string Issue(string expires = null, params string[] products) =>
        LicenseKey.Create(new LicenseData { Id = "42", Name = "Test", Products = products.ToList(), Expires = expires }, Signer);

    [Fact]
    public void MalformedKeysAreRefusedWithTheirReason()
    {
        Assert.Equal(LicenseStatus.Missing, Verify(" \n\t").Status);
        // The prefix is case-sensitive: lowercase is refused before the rest of the key is read.
        Assert.Equal("This is not a RhinoRebar license key.", Verify("lic1-abc.def").Message);
        Assert.Equal("The license key is incomplete. Copy the whole key and try again.", Verify("LIC1-abc").Message);
        // Both keys have the dot but carry parts that do not decode, which gives a different
        // message from a key with no dot.
        Assert.Equal("The license key is damaged. Copy the whole key and try again.", Verify("LIC1-abc.def").Message);
        Assert.Equal("The license key is damaged. Copy the whole key and try again.", Verify("LIC1-a.YWJj").Message);
    }

    [Fact]
    public void OnlyAnUntouchedSignedKeyForThisProductIsValid()
    {
        string key = Issue("2026-06-01", "rhinorebar");
        // A newline and a space pasted into the key are ignored, the product name matches
        // regardless of case, and the expiry day itself still counts as valid.
        Assert.Equal(LicenseStatus.Valid, Verify(key[..20] + "\n " + key[20..]).Status);
        Assert.Equal(LicenseStatus.Expired, Verify(key, new DateTime(2026, 6, 2)).Status);

        string payload = key.Split('.')[0];
        // Changes one character of the payload between A and B and keeps the original signature.
        string tampered = payload[..^2] + (payload[^2] == 'A' ? 'B' : 'A') + payload[^1] + "." + key.Split('.')[1];
        Assert.NotEqual(LicenseStatus.Valid, Verify(tampered).Status);

        var other = Verify(Issue(null, "OtherTool"));
        // A correctly signed key that lists only another product is refused, and its message names
        // that product.
        Assert.Equal(LicenseStatus.Invalid, other.Status);
        Assert.Equal("This license key is for OtherTool, not RhinoRebar.", other.Message);
    }

    [Fact]
    public void TheProductsPublicKeyRefusesAKeySignedElsewhere()
    {
        // A key signed by the test's own pair fails against the product's built-in public key.
        var check = LicenseKey.Verify(Issue(null, "RhinoRebar"), LicenseConfig.PublicKey, "RhinoRebar", DateTime.Today);
        Assert.Equal("The license key is not valid.", check.Message);
    }
}

[Collection("config folder")]
public class TrialPeriodTests
{
    [Fact]
    public void TheEarliestStartAndTheLatestSeenDateAreKept() => Host.WithConfigFolder(config =>
    {
        // The trial file sits under the config folder in a RhinoRebar subfolder.
        string file = Path.Combine(config, "RhinoRebar", "trial.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        string start = DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd"), seen = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd");
        File.WriteAllText(file, start + ";" + seen);

        TrialPeriod.Load();

        // The clock was set back: days are counted to the last date seen, 8 days after the start.
        Assert.Equal(6, TrialPeriod.DaysLeft);
        // The last-seen date is later than today, so loading keeps both stored dates and does not
        // write today over them.
        Assert.Equal(start + ";" + seen, File.ReadAllText(file));

        File.WriteAllText(file, "not a date");
        // An unreadable trial file starts a full trial of 14 days.
        TrialPeriod.Load();
        Assert.Equal(14, TrialPeriod.DaysLeft);
    });
}
