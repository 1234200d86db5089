/*
 * Builds a straight bar from two picked points. The second pick is rubber-banded from the first,
 * and points within model tolerance of each other are rejected. The resulting line goes to
 * CmdCurveToBar.ConvertToBar.
 */
using RhinoRebar.Licensing;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Pick two points; the straight bar starts and ends exactly there.
    /// </summary>
    public class CmdStraightBar : LicensedCommand
    {
        public override string EnglishName => "rrStraightBar";

        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt("Start of straight bar");
            if (gp.Get() != GetResult.Point)
            {
                return gp.CommandResult();
            }
            Point3d startPt = gp.Point();

            gp.SetCommandPrompt("End of straight bar");
            // The same getter is reused, with the start as base point and a line drawn from it.
            gp.SetBasePoint(startPt, true);
            gp.DrawLineFromPoint(startPt, true);
            if (gp.Get() != GetResult.Point)
            {
                return gp.CommandResult();
            }
            Point3d endPt = gp.Point();
            // A distance at or below absolute tolerance fails; for example, points 0.005 apart
            // with tolerance 0.01.
            if (startPt.DistanceTo(endPt) <= doc.ModelAbsoluteTolerance)
            {
                RhinoApp.WriteLine("RhinoRebar: the two points are the same, the bar needs a length.");
                return Result.Failure;
            }

            // Sketch, length check and metadata/annotation creation are shared with rrCurveToBar.
            var line = new LineCurve(startPt, endPt);
            // The line is passed both as geometry and as a callback that adds it to the document,
            // so ConvertToBar decides when the curve is actually added.
            return CmdCurveToBar.ConvertToBar(doc, line, () => doc.Objects.AddCurve(line),
                "Create RhinoRebar StraightBar", "straight bar");
        }
    }
}
