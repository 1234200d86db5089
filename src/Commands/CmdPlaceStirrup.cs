/*
 * Places a stirrup inside a closed concrete boundary curve. A circle gets a circular hoop, and any
 * other boundary needs at least three corners for a polyline stirrup. Metadata starts from the
 * plugin defaults and is edited through command options in a loop. A cursor pick sets the hook
 * corner or hoop angle, with a live preview built from a cloned copy of the metadata. The user
 * then enters a quantity or a distribution length while a preview conduit shows the shape. The
 * stirrup is baked in one undo record and its values are saved as new defaults. ApplyHookPick and
 * BuildStirrup serve both the previews and the final shape, so what is drawn during picking is
 * built the same way as what is baked.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using RhinoRebar.Core;
using RhinoRebar.Licensing;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Command that places a closed or circular stirrup inside one selected boundary.
    /// </summary>
    public class CmdPlaceStirrup : LicensedCommand
    {
        public override string EnglishName => "rrStirrup";

        private static readonly Color PreviewColor = Color.FromArgb(0, 180, 255);

        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            Curve? boundaryCurve;

            // Select the closed boundary curve
            var go = new GetObject();
            go.SetCommandPrompt("Select closed concrete boundary curve for stirrup");
            go.GeometryFilter = ObjectType.Curve;
            go.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
            go.SubObjectSelect = false;
            if (go.Get() != GetResult.Object)
                return go.CommandResult();

            var objRef = go.Object(0);
            boundaryCurve = objRef.Curve();
            // Curve() is checked again, since the filter alone does not guarantee a usable closed
            // curve here.
            if (boundaryCurve == null || !boundaryCurve.IsClosed)
            {
                RhinoApp.WriteLine("Selected curve must be a valid closed curve.");
                return Result.Failure;
            }

            // The same tolerance governs circle detection, hook angles and shape building.
            double tol = doc.ModelAbsoluteTolerance;

            // A circle gets a circular stirrup; any other closed boundary needs
            // at least 3 corner vertices.
            bool circular = boundaryCurve.TryGetCircle(out Circle _, tol);
            // Boundaries that are not circles are counted by corners; fewer than 3 cannot form a
            // stirrup.
            if (!circular && RebarFactory.CornerCount(boundaryCurve) < 3)
            {
                RhinoApp.WriteLine("Stirrups need a circle or a closed polyline boundary " +
                    "(rounded or curved sections are not supported yet).");
                return Result.Failure;
            }
            // Declining the section-size confirmation ends the command as Cancel, not Failure.
            if (!RebarUnits.ConfirmSectionSize(doc, boundaryCurve))
                return Result.Cancel;

            double mm = RebarUnits.MmToModel(doc);
            RebarMetadata? stirrupMetadata = null;
            RebarShapeType stirrupType = circular ? RebarShapeType.CircularStirrup : RebarShapeType.Stirrup;
            // HostCurveId links the stirrup to its boundary object.
            stirrupMetadata = RhinoRebarPlugin.Instance.CreateMetadataFromDefaults(doc, stirrupType);
            stirrupMetadata.HostCurveId = objRef.ObjectId;
            // Disposed when the method returns. Its OnApplied callback, set below, copies the
            // metadata's diameter, cover and spacing back into the options.
            using var defaultsSync = new LiveDefaults(stirrupMetadata);

            var gp = new GetStirrupHookPoint(boundaryCurve, stirrupMetadata, circular, tol, mm);
            gp.SetCommandPrompt(circular
                ? "Move cursor to orient the hoop hooks and click to confirm"
                : "Move cursor near desired corner for the stirrup hooks and click to confirm");

            // Accepted ranges: diameter 6 to 50, cover 0 to 200, spacing 25 to 1000.
            var optDia = new OptionInteger(stirrupMetadata.Diameter, 6, 50);
            var optCover = new OptionDouble(stirrupMetadata.Cover, 0, 200);
            var optSpacing = new OptionDouble(stirrupMetadata.Spacing, 25, 1000);
            // Stays -1 for circles, so the hook-type check below never matches.
            int hooksOpt = -1;
            void AddOpts()
            {
                // Options are cleared and re-added on every pass, so they are not duplicated and
                // the hook list starts at the metadata's current hook type.
                gp.ClearCommandOptions();
                gp.AddOptionInteger("Diameter", ref optDia);
                gp.AddOptionDouble("Cover", ref optCover);
                gp.AddOptionDouble("Spacing", ref optSpacing);
                if (!circular)
                    // Hook options apply to polyline stirrups only.
                    hooksOpt = gp.AddOptionList("Hooks", StirrupHookNames.Options, stirrupMetadata.HookType);
            }
            defaultsSync.OnApplied = () =>
            {
                optDia.CurrentValue = stirrupMetadata.Diameter;
                optCover.CurrentValue = stirrupMetadata.Cover;
                optSpacing.CurrentValue = stirrupMetadata.Spacing;
            };

            // --- Pick the hook corner / orientation on screen ------------------
            // The pick itself drives the live preview; no separate side/corner
            // prompt. For a circle the pick orients the hoop's hooks.
            while (true)
            {
                AddOpts();

                GetResult res = gp.Get();

                if (res == GetResult.Option)
                {
                    // Sync live values from Rhino UI
                    stirrupMetadata.Diameter = optDia.CurrentValue;
                    stirrupMetadata.Cover = optCover.CurrentValue;
                    stirrupMetadata.Spacing = optSpacing.CurrentValue;
                    if (hooksOpt >= 0 && gp.OptionIndex() == hooksOpt)
                        stirrupMetadata.HookType = gp.Option()!.CurrentListOptionIndex;
                    continue;
                }

                if (res == GetResult.Point)
                {
                    // A pick counts as exact only when an object snap produced it, which turns off
                    // angle stepping.
                    bool exact = gp.OsnapEventType != Rhino.ApplicationSettings.OsnapModes.None;
                    ApplyHookPick(stirrupMetadata, boundaryCurve, gp.Point(), circular, tol, exact);
                    if (circular)
                        RhinoApp.WriteLine($"Hoop hooks at {stirrupMetadata.HookAngle:0.##}°.");
                }
                else
                    return gp.CommandResult();

                // Passed as a factory so the conduit can build the shape from the metadata as it
                // stands during the quantity prompt.
                RebarShapeResult MakeShape() =>
                    BuildStirrup(boundaryCurve, stirrupMetadata, circular, tol, mm);

                using (new ShapePreviewConduit(MakeShape, PreviewColor))
                {
                    doc.Views.Redraw();
                    // Cancelling here returns Cancel, and the using block removes the preview
                    // conduit.
                    if (!PromptForQuantityOrDistribution(doc, stirrupMetadata.Spacing, ref stirrupMetadata))
                        return Result.Cancel;
                }

                // The final shape comes from the same builder as the previews, using the metadata
                // after all prompts.
                RebarShapeResult shape = BuildStirrup(
                    boundaryCurve, stirrupMetadata, circular, tol, mm);
                // An invalid shape stops the command before any undo record or bake.
                if (!ReportShape(shape, circular ? "circular stirrup" : "closed stirrup"))
                    return Result.Failure;

                uint stirrupUndoRecord = doc.BeginUndoRecord("Create RhinoRebar Stirrup");
                try
                {
                    RebarUpdater.BakeRebarShape(doc, shape, stirrupMetadata);
                }
                finally
                {
                    if (stirrupUndoRecord > 0) doc.EndUndoRecord(stirrupUndoRecord);
                }

                // Save defaults
                RhinoRebarPlugin.Instance.DefaultMetadata.Diameter = stirrupMetadata.Diameter;
                RhinoRebarPlugin.Instance.DefaultMetadata.Cover = stirrupMetadata.Cover;
                RhinoRebarPlugin.Instance.DefaultMetadata.Spacing = stirrupMetadata.Spacing;
                RhinoRebarPlugin.Instance.DefaultMetadata.Quantity = stirrupMetadata.Quantity;
                if (!circular)
                    RhinoRebarPlugin.Instance.DefaultMetadata.HookType = stirrupMetadata.HookType;

                // Each pass either loops on an option or returns, so the loop exits at the first
                // point pick.
                return Result.Success;
            }
        }

        /// <summary>
        /// Live preview while the user picks the hook corner / orientation on
        /// screen. The pick itself IS the corner selection: moving nearer a
        /// different corner (or, for a circle, anywhere else around the perimeter)
        /// reroutes the hooks, and the preview redraws immediately via an isolated
        /// temporary copy of the metadata. Whether the final pick is exact
        /// (it used an object snap) is decided after Get() returns, via
        /// gp.OsnapEventType.
        /// </summary>
        private sealed class GetStirrupHookPoint : GetPoint
        {
            private readonly Curve _boundary;
            private readonly RebarMetadata _meta;
            private readonly bool _circular;
            private readonly double _tolerance;
            private readonly double _mmToModel;

            public GetStirrupHookPoint(Curve boundary, RebarMetadata meta, bool circular,
                double tolerance, double mmToModel)
            {
                _boundary = boundary;
                _meta = meta;
                _circular = circular;
                _tolerance = tolerance;
                _mmToModel = mmToModel;
            }

            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);
                // A clone keeps hovering from changing the real metadata; exact is false, so the
                // preview angle is stepped.
                var tempMeta = _meta.Clone();
                ApplyHookPick(tempMeta, _boundary, e.CurrentPoint, _circular, _tolerance, exact: false);
                RebarShapeResult shape = BuildStirrup(
                    _boundary, tempMeta, _circular, _tolerance, _mmToModel);
                // An invalid shape draws nothing beyond the base getter's drawing.
                if (!shape.IsValid) return;

                foreach (Curve c in shape.DisplayCurves)
                {
                    if (c != null) e.Display.DrawCurve(c, PreviewColor, 2);
                }
            }
        }

        /// <summary>
        /// Applies one pick to a stirrup's hook parameter: the hook angle for a
        /// circle, or the nearest corner index for a polyline/rectangle.
        /// A pick that is not exact (no object snap) is passed on with a
        /// tolerance of 1 for the angle.
        /// </summary>
        internal static void ApplyHookPick(RebarMetadata meta, Curve boundary, Point3d pick,
            bool circular, double tolerance, bool exact)
        {
            if (circular)
            {
                // Step 0 for exact picks, otherwise HookAngleStep. The corner index is reset to 0
                // for hoops.
                meta.HookAngle = RebarFactory.ComputeHookAngle(boundary, pick, tolerance,
                    exact ? 0.0 : RebarFactory.HookAngleStep);
                meta.HookCornerIndex = 0;
            }
            else
            {
                // For polylines only the corner index changes; HookAngle is left as it was.
                meta.HookCornerIndex = RebarFactory.FindClosestCornerIndex(boundary, pick);
            }
        }

        /// <summary>
        /// Builds a closed polyline stirrup or a circular stirrup from the
        /// metadata's hook settings.
        /// </summary>
        private static RebarShapeResult BuildStirrup(Curve boundary, RebarMetadata meta,
            bool circular, double tolerance, double mmToModel)
        {
            // Polyline stirrups use the corner index and hook type, and hoops use the hoop hook
            // angle.
            if (!circular)
                return RebarFactory.CreateClosedStirrup(boundary, meta.Cover, meta.Diameter,
                    meta.HookCornerIndex, tolerance, meta.GetHookTypeEnum(), mmToModel);

            return RebarFactory.CreateCircularStirrup(boundary, meta.Cover, meta.Diameter,
                meta.GetHoopHookAngle(), tolerance, mmToModel);
        }

        internal static bool ReportShape(RebarShapeResult shape, string what)
        {
            // A null shape, or a shape with no error text, is reported as "no geometry".
            if (shape == null || !shape.IsValid)
            {
                RhinoApp.WriteLine($"Failed to generate {what} geometry: " +
                    (shape?.Error ?? "no geometry"));
                return false;
            }
            // Warnings do not block the shape; each one is printed and the method still returns
            // true.
            foreach (string w in shape.Warnings)
                RhinoApp.WriteLine($"Warning: {w}");
            return true;
        }

        internal static bool PromptForQuantityOrDistribution(RhinoDoc doc, double spacing,
            ref RebarMetadata meta)
        {
            var getNum = new GetInteger();
            getNum.SetCommandPrompt($"Enter Quantity <{meta.Quantity}>");
            getNum.SetDefaultInteger(meta.Quantity);
            // The lower limit of 1 is inclusive.
            getNum.SetLowerLimit(1, false);
            int optDistrib = getNum.AddOption("PickDistributionLength");

            GetResult numRes = getNum.Get();
            if (numRes == GetResult.Number)
            {
                meta.Quantity = Math.Max(1, getNum.Number());
                // Entering a number clears the distribution length, so the quantity governs.
                meta.DistributionLength = 0;
                return true;
            }
            // Enter keeps the metadata's current quantity and distribution length.
            if (numRes == GetResult.Nothing) return true; // accept default
            if (numRes == GetResult.Option && getNum.OptionIndex() == optDistrib)
                return CmdDistributionLength.PickDistributionLength(doc, meta) == Result.Success;
            return false;
        }
    }
}
