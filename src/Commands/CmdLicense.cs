/*
 * Reports licence status and activates a key; it derives from the plain command base, not the
 * licensed one, so it runs without a licence. Interactive runs open the activation dialog.
 * Scripted runs read the key from the command line and report the activation result.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Not gated: license management must always work. Running rrLicense behaves like a normal application activation command.
    /// </summary>
    public class CmdLicense : Command
    {
        public override string EnglishName => "rrLicense";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine($"RhinoRebar: {Licensing.LicenseManager.StatusText()}");
            Analytics.UsageAnalytics.AskOnce(mode);
            // The command is recorded as successful before any activation is attempted.
            Analytics.UsageAnalytics.TrackCommand(EnglishName, "Success");

            if (mode == RunMode.Interactive)
            {
                UI.LicenseDialog.ShowActivation();
                return Result.Success;
            }

            // The non-interactive path reads the key as text, so scripts can activate without the
            // dialog.
            var getKey = new GetString();
            getKey.SetCommandPrompt("License key");
            if (getKey.Get() != GetResult.String) return getKey.CommandResult();

            var check = Licensing.LicenseManager.Activate(getKey.StringResult());
            // A valid key prints its description, and an invalid one prints the message returned
            // with the check.
            RhinoApp.WriteLine($"RhinoRebar: {(check.IsValid ? Licensing.LicenseManager.Describe(check) : check.Message)}");
            return check.IsValid ? Result.Success : Result.Failure;
        }
    }
}
