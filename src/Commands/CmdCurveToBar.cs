/*
 * Turns a picked open curve into a free bar. The command picks the curve, then ConvertToBar does
 * the rest: it seeds metadata from defaults, runs an option loop and asks for quantity or
 * distribution under a preview. It then rebuilds the final shape and bakes it inside one undo
 * record. The same metadata object is shared by the loop, the side-point getter and the defaults
 * callback, so any option change appears in the next dynamic draw. The base curve id is fetched
 * through a delegate only after the shape has been validated, so nothing is added when earlier
 * steps cancel or fail.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Core;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Converts a picked open curve or polyline into a double-line rebar. This is the general fallback: it
    /// never needs a closed section, so it works for beam/wall edges and any open path.
    /// </summary>
    public class CmdCurveToBar : Licensing.LicensedCommand
    {
        public override string EnglishName => "rrCurveToBar";

        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select curve or polyline to convert into double-line rebar");
            go.GeometryFilter = ObjectType.Curve;
            // Only open curves can be picked, so closed section boundaries are not offered here.
            go.GeometryAttributeFilter = GeometryAttributeFilter.OpenCurve;
            go.SubObjectSelect = false;

            if (go.Get() != GetResult.Object) return go.CommandResult();

            ObjRef curveRef = go.Object(0);
            Curve curve = curveRef.Curve();
            if (curve == null) return Result.Failure;

            // The id is passed as a delegate so ConvertToBar asks for it only inside its undo
            // record; here it simply returns the picked object's id, so the existing curve becomes
            // the host.
            return ConvertToBar(doc, curve, () => curveRef.ObjectId, "Create RhinoRebar CurveToBar", "rebar from curve");
        }

        /// <summary>
        /// Returns Cancel when the quantity prompt is cancelled, Failure when the shape cannot be
        /// built or no base curve id is available, and Success after baking; undoName labels the
        /// undo record and shapeLabel is passed to ReportShape.
        /// </summary>
        internal static Result ConvertToBar(RhinoDoc doc, Curve sourceCurve, Func<Guid> getBaseCurveId,
            string undoName, string shapeLabel)
        {
            RebarMetadata meta = RhinoRebarPlugin.Instance.CreateMetadataFromDefaults(doc, RebarShapeType.FreeBar);

            // Free bars default to the centreline: the selected curve is the centreline of the bar
            // (e.g. the wall/beam edge), not the edge of the rebar itself.
            meta.PlacementSide = (int)PlacementMode.AlongLine;

            // Disposed on every return path; its OnApplied callback, set below, copies changed
            // Diameter and Cover values back into the option controls.
            using var defaults = new LiveDefaults(meta);

            double tolerance = doc.ModelAbsoluteTolerance;
            double mmToModel = RebarUnits.MmToModel(doc);

            // Falls back to world XY when there is no active view; the plane's normal is stored
            // with the bar.
            Plane drawingPlane = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY;
            meta.PlaneNormal = drawingPlane.ZAxis;

            var getSidePoint = new GetCurveBarSidePoint(sourceCurve, meta, drawingPlane, tolerance, mmToModel);
            getSidePoint.SetCommandPrompt("Click to confirm rebar placement (or use options to change Side / Diameter / Cover / Start and End length)");
            getSidePoint.AcceptNothing(true);

            // Diameter is limited to 6–50, Cover to 0–200 and each length offset to ±100000;
            // values typed outside these ranges are refused by the option controls.
            var optDia = new OptionInteger(meta.Diameter, 6, 50);
            var optCover = new OptionDouble(meta.Cover, 0, 200);
            var optStart = new OptionDouble(meta.StartLengthOffset, -100000, 100000);
            var optEnd = new OptionDouble(meta.EndLengthOffset, -100000, 100000);

            int optAlong = getSidePoint.AddOption("AlongCenterline");
            int optLeft = getSidePoint.AddOption("LeftSide");
            int optRight = getSidePoint.AddOption("RightSide");
            getSidePoint.AddOptionInteger("Diameter", ref optDia);
            getSidePoint.AddOptionDouble("Cover", ref optCover);
            getSidePoint.AddOptionDouble("StartLength", ref optStart);
            getSidePoint.AddOptionDouble("EndLength", ref optEnd);

            // Keeps the displayed option values in step when the defaults change meta outside this
            // loop.
            defaults.OnApplied = () =>
            {
                optDia.CurrentValue = meta.Diameter;
                optCover.CurrentValue = meta.Cover;
            };

            GetResult rc;
            // Every option pick, including typing a number, returns Option, so all four values are
            // copied into meta before the side choice is checked. The loop ends on a click, Enter
            // or cancel.
            while (true)
            {
                rc = getSidePoint.Get();
                if (rc != GetResult.Option) break;

                meta.Diameter = optDia.CurrentValue;
                meta.Cover = optCover.CurrentValue;
                meta.StartLengthOffset = optStart.CurrentValue;
                meta.EndLengthOffset = optEnd.CurrentValue;

                int idx = getSidePoint.OptionIndex();
                if (idx == optAlong) meta.PlacementSide = (int)PlacementMode.AlongLine;
                else if (idx == optLeft) meta.PlacementSide = (int)PlacementMode.LeftOrInside;
                else if (idx == optRight) meta.PlacementSide = (int)PlacementMode.RightOrOutside;
            }

            // The clicked location is never used; a click and Enter both accept the current
            // settings, and anything else ends the command.
            if (rc != GetResult.Point && rc != GetResult.Nothing)
                return getSidePoint.CommandResult();

            // Ask for the bar count/spacing BEFORE committing, so a cancel leaves nothing behind.
            using (new ShapePreviewConduit(() =>
                RebarFactory.CreateCurveToBar(sourceCurve, meta.Diameter, (PlacementMode)meta.PlacementSide,
                    meta.Cover, drawingPlane, tolerance, mmToModel, meta.StartLengthOffset, meta.EndLengthOffset), Color.FromArgb(230, 50, 50)))
            {
                // The conduit draws the bar only while this block is open, so it shows during the
                // quantity prompt and is removed on the cancel return.
                doc.Views.Redraw();
                // meta is passed by ref and may receive a new quantity or spacing, which the final
                // build below does not need but the baked metadata keeps.
                if (!CmdPlaceStirrup.PromptForQuantityOrDistribution(doc, meta.Spacing, ref meta))
                    return Result.Cancel;
            }

            // Built again from the final meta values with the same arguments as the preview, so
            // the baked bar matches what was shown.
            RebarShapeResult shape = RebarFactory.CreateCurveToBar(sourceCurve, meta.Diameter, (PlacementMode)meta.PlacementSide,
                meta.Cover, drawingPlane, tolerance, mmToModel, meta.StartLengthOffset, meta.EndLengthOffset);
            if (!CmdPlaceStirrup.ReportShape(shape, shapeLabel)) return Result.Failure;

            // A duplicate is stored, so later edits to the source curve do not change the curve
            // held in the metadata.
            meta.BaseCurve = sourceCurve.DuplicateCurve();

            uint undoRecord = doc.BeginUndoRecord(undoName);
            try
            {
                Guid baseCurveId = getBaseCurveId();
                // Returning here still ends the undo record through the finally block, and no bar
                // is baked.
                if (baseCurveId == Guid.Empty)
                {
                    RhinoApp.WriteLine("RhinoRebar: could not add the base curve of the bar.");
                    return Result.Failure;
                }
                meta.HostCurveId = baseCurveId;

                RebarUpdater.BakeRebarShape(doc, shape, meta);

                // Runs after baking, so the bar is created with the base curve id before the curve
                // changes layer.
                LayerManager.MoveToHelperLines(doc, baseCurveId);

                doc.Views.Redraw();
            }
            finally
            {
                // A zero record means no undo record was opened, so there is none to end.
                if (undoRecord > 0)
                    doc.EndUndoRecord(undoRecord);
            }

            return Result.Success;
        }

        /// <summary>
        /// Rebuilds the whole bar from the shared meta on each mouse move; the cursor position does
        /// not affect the geometry.
        /// </summary>
        private sealed class GetCurveBarSidePoint : GetPoint
        {
            private readonly Curve _sourceCurve;
            private readonly RebarMetadata _meta;
            private readonly Plane _drawingPlane;
            private readonly double _tolerance;
            private readonly double _mmToModel;

            public GetCurveBarSidePoint(Curve sourceCurve, RebarMetadata meta, Plane drawingPlane, double tolerance, double mmToModel)
            {
                _sourceCurve = sourceCurve;
                _meta = meta;
                _drawingPlane = drawingPlane;
                _tolerance = tolerance;
                _mmToModel = mmToModel;
            }

            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);

                RebarShapeResult livePreview = RebarFactory.CreateCurveToBar(_sourceCurve, _meta.Diameter, (PlacementMode)_meta.PlacementSide, _meta.Cover, _drawingPlane, _tolerance, _mmToModel, _meta.StartLengthOffset, _meta.EndLengthOffset);

                // An invalid shape draws nothing but keeps the prompt running, so the user can
                // still change options.
                if (!livePreview.IsValid) return;

                Color previewColor = Color.FromArgb(230, 50, 50);
                foreach (Curve c in livePreview.DisplayCurves)
                    if (c != null)
                        e.Display.DrawCurve(c, previewColor, 2);
            }
        }
    }
}
