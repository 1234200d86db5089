using RhinoRebar.Analytics;
using Rhino.Commands;

namespace RhinoRebar.Licensing
{
    /// <summary>
    /// Base class for commands that need an active license (or a running trial).
    /// Seals RunCommand, checks the license up front and refuses to run the command while
    /// the license is missing, invalid or expired.
    /// </summary>
    public abstract class LicensedCommand : Command
    {
        /// <summary>
        /// Implemented by subclasses; only reached once the license or trial check has passed.
        /// </summary>
        protected abstract Result RunLicensedCommand(Rhino.RhinoDoc doc, RunMode mode);

        protected sealed override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            // The consent question comes before the license check, so it is asked even when the
            // command is then refused.
            UsageAnalytics.AskOnce(mode);
            if (!LicenseManager.EnsureLicensed(mode))
            {
                // Refused runs are tracked too, under the result name "NotLicensed".
                UsageAnalytics.TrackCommand(EnglishName, "NotLicensed");
                return Result.Cancel;
            }

            var result = RunLicensedCommand(doc, mode);
            UsageAnalytics.TrackCommand(EnglishName, result.ToString());
            return result;
        }
    }
}
