/*
 * Sets how far a drawn bar is distributed by picking two points. The command requires rebar
 * metadata and refuses section bars and linked drawings. PickDistributionLength converts the
 * picked distance to millimetres and lets the metadata derive a quantity from it. The command then
 * rebakes the bar with undo and selects every object in its rebar group. rrEdit calls the same
 * picking routine on its own metadata and rebakes afterward itself.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Core;

namespace RhinoRebar.Commands
{
    public class CmdDistributionLength : Licensing.LicensedCommand
    {
        public override string EnglishName => "rrDistributionLength";

        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select the rebar to distribute");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            if (go.Get() != GetResult.Object) return go.CommandResult();

            if (!RebarMetadata.TryReadFrom(go.Object(0).Object(), out RebarMetadata meta))
            {
                RhinoApp.WriteLine("Selected curve does not have RhinoRebar metadata.");
                return Result.Failure;
            }
            // Section bars take their count from picked points or a typed quantity, so a
            // distribution length does not apply.
            if (meta.IsSectionBar)
            {
                RhinoApp.WriteLine("Longitudinal and circular bars are counted from their own picked points or typed quantity.");
                return Result.Nothing;
            }
            // Linked drawings follow their master bar, whose mark is printed so the user can find
            // it.
            if (meta.IsLinked)
            {
                RhinoApp.WriteLine($"This drawing is linked to bar [{meta.Mark}]: set the distribution length on the master.");
                return Result.Nothing;
            }

            Result pick = PickDistributionLength(doc, meta);
            if (pick != Result.Success) return pick;

            RebarUpdater.UpdateRebarObject(doc, meta, recordUndo: true);
            doc.Objects.UnselectAll();
            // Selects every object sharing the group id, so the user sees all distributed copies
            // after the rebake.
            foreach (RhinoObject obj in RebarUpdater.FindObjectsByRebarGroupId(doc, meta.RebarGroupId))
                doc.Objects.Select(obj.Id);
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Picks the start and end of the distribution and sets the quantity from its length.
        /// Used by both rrDistributionLength and rrEdit.
        /// </summary>
        internal static Result PickDistributionLength(RhinoDoc doc, RebarMetadata meta)
        {
            var getStart = new GetPoint();
            getStart.SetCommandPrompt("Start of the distribution");
            if (getStart.Get() != GetResult.Point) return getStart.CommandResult();

            Point3d startPoint = getStart.Point();

            var getEnd = new GetPoint();
            getEnd.SetCommandPrompt("End of the distribution");
            // Shows a rubber-band line from the start point while the end is picked.
            getEnd.SetBasePoint(startPoint, true);
            getEnd.DrawLineFromPoint(startPoint, true);
            if (getEnd.Get() != GetResult.Point) return getEnd.CommandResult();

            // Model distance is divided by the model-units-per-mm factor to get millimetres; if
            // MmToModel is 0.001, a 2.5-unit pick gives 2500 mm.
            double distance = startPoint.DistanceTo(getEnd.Point()) / RebarUnits.MmToModel(doc);
            // Anything under 1 mm is treated as the same point and leaves meta unchanged.
            if (distance < 1.0)
            {
                RhinoApp.WriteLine("RhinoRebar: start and end of the distribution are the same point.");
                return Result.Failure;
            }

            meta.DistributionLength = distance;
            // Sets Quantity from the new length at the current spacing; the caller is responsible
            // for rebaking.
            meta.ApplyDistributionLength();
            RhinoApp.WriteLine($"Distribution length = {distance:0.0} mm -> Quantity = {meta.Quantity} (at {meta.Spacing:0} mm spacing).");
            return Result.Success;
        }
    }
}
