/*
 * Places longitudinal rebar either between two picked points (linear) or spaced around a closed
 * section curve (circular). RunLicensedCommand loops between the two modes: each mode returns with
 * switchLayout set when the Layout toggle is used, and the static _circularLayout keeps the chosen
 * mode for later runs. Each mode starts from plugin defaults and copies command option values into
 * one metadata object. A GetPoint subclass draws a preview from that same object. The bars are
 * then built with RebarFactory, checked with CmdPlaceStirrup.ReportShape and baked inside an undo
 * record. Diameter and bar length are written back to the plugin defaults afterwards.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using RhinoRebar.Core;
using RhinoRebar.Licensing;

namespace RhinoRebar.Commands;

public class CmdLongitudinalBars : LicensedCommand
{
    /// <summary>
    /// Static, so the last chosen layout applies to the next run of the command too.
    /// </summary>
    private static bool _circularLayout;

    public override string EnglishName => "rrLongitudinal";

    protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
    {
        // The loop ends only when a mode returns without asking to switch. The Cancel result
        // returned on a switch is discarded, and the other mode starts.
        while (true)
        {
            if (_circularLayout)
            {
                var circResult = RunCircular(doc, out bool switchBack);
                if (!switchBack)
                {
                    return circResult;
                }
            }
            else
            {
                var linResult = RunLinear(doc, out bool switchBack);
                if (!switchBack)
                {
                    return linResult;
                }
            }

            _circularLayout = !_circularLayout;
        }
    }

    private static Result RunLinear(RhinoDoc doc, out bool switchLayout)
    {
        switchLayout = false;
        var meta = RhinoRebarPlugin.Instance.CreateMetadataFromDefaults(doc, RebarShapeType.Longitudinal);
        // A stored quantity below 2 is replaced by 4, and a non-positive length by 3000, so the
        // preview starts with a usable layout.
        if (meta.Quantity < 2)
        {
            meta.Quantity = 4;
        }
        if (meta.BarLength <= 0)
        {
            meta.BarLength = 3000;
        }

        // Disposed when the method returns. The OnApplied callback set below copies meta back into
        // the option controls, so changes made to meta through it show in the prompt.
        using var live = new LiveDefaults(meta);
        // Falls back to world XY when there is no active view. The plane normal is stored in meta
        // for the factory and the preview.
        var plane = (doc.Views.ActiveView?.ActiveViewport.ConstructionPlane()) ?? Plane.WorldXY;
        meta.PlaneNormal = plane.ZAxis;

        var gp = new GetPoint();
        gp.SetCommandPrompt("Pick start point (Pt1) for longitudinal bar distribution (snap to stirrup inner edge)");
        var optLayout = new OptionToggle(false, "Linear", "Circular");
        gp.AddOptionToggle("Layout", ref optLayout);
        var res1 = gp.Get();
        // The toggle starts at Linear (false), so choosing it turns it true, and switchLayout
        // tells the caller to run the circular mode.
        if (res1 == GetResult.Option)
        {
            switchLayout = optLayout.CurrentValue;
            return Result.Cancel;
        }
        if (res1 != GetResult.Point)
        {
            return gp.CommandResult();
        }

        var basePt = gp.Point();
        double mmToModel = RebarUnits.MmToModel(doc);

        // The preview reads meta live, so option edits made in the loop below appear on the next
        // redraw.
        var ge = new GetLongitudinalEndPoint(basePt, meta, mmToModel);
        ge.SetCommandPrompt("Pick end point (Pt2) for longitudinal bar distribution");
        ge.SetBasePoint(basePt, true);
        ge.DrawLineFromPoint(basePt, true);

        // Limits: count 1 to 200, diameter 6 to 50, spacing 10 to 1000, length 100 to 50000.
        var optCount = new OptionInteger(meta.Quantity, 1, 200);
        var optDia = new OptionInteger(meta.Diameter, 6, 50);
        var optSpacing = new OptionDouble(meta.Spacing, 10, 1000);
        var optDistMode = new OptionToggle(meta.DistributeBySpacing, "Count", "Spacing");
        var optLength = new OptionDouble(meta.BarLength, 100, 50000);

        ge.AddOptionToggle("Distribution", ref optDistMode);
        ge.AddOptionInteger("Count", ref optCount);
        ge.AddOptionDouble("Spacing", ref optSpacing);
        ge.AddOptionInteger("Diameter", ref optDia);
        ge.AddOptionDouble("Length", ref optLength);
        var optFlipIdx = ge.AddOption("FlipSide");
        var optAlongIdx = ge.AddOption("AlongLine");
        live.OnApplied = () =>
        {
            optCount.CurrentValue = meta.Quantity;
            optSpacing.CurrentValue = meta.Spacing;
            optDia.CurrentValue = meta.Diameter;
            optLength.CurrentValue = meta.BarLength;
        };

        GetResult res2;
        do
        {
            res2 = ge.Get();
            if (res2 != GetResult.Option)
            {
                break;
            }

            // Every option pick copies all option values into meta, not only the one changed,
            // before the next Get.
            meta.Quantity = optCount.CurrentValue;
            meta.Diameter = optDia.CurrentValue;
            meta.Spacing = optSpacing.CurrentValue;
            meta.DistributeBySpacing = optDistMode.CurrentValue;
            meta.BarLength = optLength.CurrentValue;

            var idx = ge.OptionIndex();
            if (idx == optFlipIdx)
            {
                // Flip swaps the left and right sides; a bar set along the line goes to the left side.
                meta.PlacementSide = meta.PlacementSide == (int)PlacementMode.LeftOrInside ? (int)PlacementMode.RightOrOutside : (int)PlacementMode.LeftOrInside;
            }
            else if (idx == optAlongIdx)
            {
                meta.PlacementSide = (int)PlacementMode.AlongLine;
            }
        } while (true);

        Point3d endPt;
        if (res2 == GetResult.Point)
        {
            endPt = ge.Point();
        }
        else
        {
            return ge.CommandResult();
        }

        // Bind to a picked host curve, when the picks were made on one
        if (LongitudinalHostBinder.BindClickedPoints(doc, basePt, endPt, meta))
        {
            RhinoApp.WriteLine($"Longitudinal bars parametrically bound to host curve ({meta.HostCurveId}).");
        }

        // Build shape result
        var shapeResult = RebarFactory.CreateLongitudinalBars(
            basePt, 
            endPt, 
            meta.Quantity, 
            meta.Diameter, 
            (PlacementMode)meta.PlacementSide, 
            meta.PlaneNormal, 
            meta.DistributeBySpacing, 
            meta.Spacing,
            mmToModel
        );

        // ReportShape returning false aborts before anything is baked.
        if (!CmdPlaceStirrup.ReportShape(shapeResult, "longitudinal bar"))
        {
            return Result.Failure;
        }

        // Update metadata if distributing by spacing
        if (meta.DistributeBySpacing)
        {
            // In spacing mode the count is an output: it becomes the number of centres the factory
            // produced for the picked span.
            meta.Quantity = shapeResult.BarCenters.Count;
            RhinoApp.WriteLine($"{meta.Quantity} bars at {meta.Spacing:0} mm, {shapeResult.Remainder:0} mm left after the last bar.");
        }

        // Baking happens inside one undo record, which is ended only if one was started.
        var undo = doc.BeginUndoRecord("Create RhinoRebar Longitudinal Bars");
        try
        {
            RebarUpdater.BakeRebarShape(doc, shapeResult, meta);
        }
        finally
        {
            if (undo > 0)
            {
                doc.EndUndoRecord(undo);
            }
        }

        // Persist defaults (except distribution settings)
        if (!meta.DistributeBySpacing)
        {
            RhinoRebarPlugin.Instance.DefaultMetadata.Quantity = meta.Quantity;
        }
        RhinoRebarPlugin.Instance.DefaultMetadata.Diameter = meta.Diameter;
        RhinoRebarPlugin.Instance.DefaultMetadata.BarLength = meta.BarLength;
        return Result.Success;
    }

    /// <summary>
    /// Asks for a closed curve, previews bars around it while options change, then bakes them when
    /// the user presses Enter or picks a point.
    /// </summary>
    private static Result RunCircular(RhinoDoc doc, out bool switchLayout)
    {
        switchLayout = false;
        var go = new GetObject();
        go.SetCommandPrompt("Select circular section or circular stirrup to place bars around");
        go.GeometryFilter = ObjectType.Curve;
        go.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
        go.SubObjectSelect = false;
        // This toggle starts at Circular (true), so choosing it turns it false, and switchLayout
        // asks for the linear mode.
        var optLayout = new OptionToggle(true, "Linear", "Circular");
        go.AddOptionToggle("Layout", ref optLayout);

        var res1 = go.Get();
        if (res1 == GetResult.Option)
        {
            switchLayout = !optLayout.CurrentValue;
            return Result.Cancel;
        }
        if (res1 != GetResult.Object)
        {
            return go.CommandResult();
        }

        var objRef = go.Object(0);
        // The picked object is resolved to its host curve; a null or open result ends the command
        // with Failure.
        var sectionCurve = RebarUpdater.ResolveHostCurve(doc, objRef.Object());
        if (sectionCurve == null || !sectionCurve.IsClosed)
        {
            RhinoApp.WriteLine("Selected curve must be a valid closed curve.");
            return Result.Failure;
        }
        // If the size is not confirmed, the command is cancelled without placing anything.
        if (!RebarUnits.ConfirmSectionSize(doc, sectionCurve))
        {
            return Result.Cancel;
        }

        var meta = RhinoRebarPlugin.Instance.CreateMetadataFromDefaults(doc, RebarShapeType.CircularBars);
        // The picked object's id is stored as the host of the new bars, and placement starts on
        // the inside.
        meta.HostCurveId = objRef.ObjectId;
        meta.PlacementSide = (int)PlacementMode.LeftOrInside;
        if (meta.Quantity < 2)
        {
            meta.Quantity = 8;
        }
        if (meta.BarLength <= 0)
        {
            meta.BarLength = 3000;
        }

        // A circular stirrup sits at the bar-cage line already
        if (RebarMetadata.TryReadFrom(objRef.Object(), out var picked) &&
            picked.GetShapeTypeEnum() == RebarShapeType.CircularStirrup)
        {
            meta.Cover = 0;
        }

        using var live = new LiveDefaults(meta);
        double tolerance = doc.ModelAbsoluteTolerance;
        double mmToModel = RebarUnits.MmToModel(doc);
        var gp = new GetCircularBarsPoint(sectionCurve, meta, tolerance, mmToModel);
        gp.SetCommandPrompt("Press Enter to place the bars (Cover = concrete cover + stirrup diameter)");
        // Enter is accepted so the bars can be placed without a pick. A picked point is accepted
        // as well, but its position is not used.
        gp.AcceptNothing(true);

        var optCount = new OptionInteger(meta.Quantity, 1, 200);
        var optDia = new OptionInteger(meta.Diameter, 6, 50);
        var optCover = new OptionDouble(meta.Cover, 0, 500);
        var optCircularLength = new OptionDouble(meta.BarLength, 100, 50000);

        gp.AddOptionInteger("Count", ref optCount);
        gp.AddOptionInteger("Diameter", ref optDia);
        gp.AddOptionDouble("Cover", ref optCover);
        gp.AddOptionDouble("Length", ref optCircularLength);
        var optInsideIdx = gp.AddOption("Inside");
        var optOnIdx = gp.AddOption("OnCurve");
        var optOutsideIdx = gp.AddOption("Outside");

        live.OnApplied = () =>
        {
            optCount.CurrentValue = meta.Quantity;
            optDia.CurrentValue = meta.Diameter;
            optCover.CurrentValue = meta.Cover;
            optCircularLength.CurrentValue = meta.BarLength;
        };

        GetResult res;
        do
        {
            res = gp.Get();
            if (res != GetResult.Option)
            {
                break;
            }

            var idx = gp.OptionIndex();
            meta.Quantity = optCount.CurrentValue;
            meta.Diameter = optDia.CurrentValue;
            meta.Cover = optCover.CurrentValue;
            meta.BarLength = optCircularLength.CurrentValue;

            // Inside, OnCurve and Outside map to LeftOrInside, AlongLine and RightOrOutside. Any
            // other option only copies values.
            if (idx == optInsideIdx)
            {
                meta.PlacementSide = (int)PlacementMode.LeftOrInside;
            }
            else if (idx == optOnIdx)
            {
                meta.PlacementSide = (int)PlacementMode.AlongLine;
            }
            else if (idx == optOutsideIdx)
            {
                meta.PlacementSide = (int)PlacementMode.RightOrOutside;
            }
        } while (true);

        // Both a point and Enter go on to build the bars, and anything else ends the command.
        if (res != GetResult.Point && res != GetResult.Nothing)
        {
            return gp.CommandResult();
        }

        var shapeResult = RebarFactory.CreateCircularBars(
            sectionCurve,
            meta.Quantity,
            meta.Diameter,
            (PlacementMode)meta.PlacementSide,
            tolerance,
            meta.Cover,
            mmToModel
        );

        if (!CmdPlaceStirrup.ReportShape(shapeResult, "circular bar"))
        {
            return Result.Failure;
        }

        uint undo = doc.BeginUndoRecord("Create RhinoRebar Circular Bars");
        try
        {
            RebarUpdater.BakeRebarShape(doc, shapeResult, meta);
        }
        finally
        {
            if (undo > 0)
            {
                doc.EndUndoRecord(undo);
            }
        }

        // Persist last used
        RhinoRebarPlugin.Instance.DefaultMetadata.Diameter = meta.Diameter;
        RhinoRebarPlugin.Instance.DefaultMetadata.BarLength = meta.BarLength;
        // NOTE: Quantity, Cover are NOT persisted for Circular Bars as they are context dependent
        
        return Result.Success;
    }

    /// <summary>
    /// Preview for the linear end point. Each redraw builds the layout from the first point to the
    /// cursor using the shared meta, so a change made through the options shows at once.
    /// </summary>
    private sealed class GetLongitudinalEndPoint : GetPoint
    {
        private readonly Point3d _pt1;
        private readonly RebarMetadata _meta;
        private readonly double _mmToModel;

        public GetLongitudinalEndPoint(Point3d pt1, RebarMetadata meta, double mmToModel)
        {
            _pt1 = pt1;
            _meta = meta;
            _mmToModel = mmToModel;
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);

            var result = RebarFactory.CreateLongitudinalBars(
                _pt1, 
                e.CurrentPoint, 
                _meta.Quantity, 
                _meta.Diameter, 
                (PlacementMode)_meta.PlacementSide, 
                _meta.PlaneNormal, 
                _meta.DistributeBySpacing, 
                _meta.Spacing,
                _mmToModel
            );

            // An invalid layout, for example one from a degenerate span, simply draws nothing for
            // that frame.
            if (!result.IsValid)
            {
                return;
            }

            var color = System.Drawing.Color.FromArgb(255, 150, 0);
            foreach (var c in result.DisplayCurves)
            {
                // Null display curves are skipped rather than drawn.
                if (c != null)
                {
                    e.Display.DrawCurve(c, color, 2);
                }
            }
        }
    }

    /// <summary>
    /// Preview for circular bars. It ignores the cursor position and rebuilds the layout from the
    /// section curve and shared meta on every redraw.
    /// </summary>
    private sealed class GetCircularBarsPoint : GetPoint
    {
        private readonly Curve _section;
        private readonly RebarMetadata _meta;
        private readonly double _tolerance;
        private readonly double _mmToModel;

        public GetCircularBarsPoint(Curve section, RebarMetadata meta, double tolerance, double mmToModel)
        {
            _section = section;
            _meta = meta;
            _tolerance = tolerance;
            _mmToModel = mmToModel;
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);

            var result = RebarFactory.CreateCircularBars(_section, _meta.Quantity, _meta.Diameter, (PlacementMode)_meta.PlacementSide, _tolerance, _meta.Cover, _mmToModel);
            // An invalid result draws nothing, so the preview disappears until the options give a
            // valid layout again.
            if (!result.IsValid)
            {
                return;
            }

            var color = System.Drawing.Color.FromArgb(255, 150, 0);
            foreach (var c in result.DisplayCurves)
            {
                if (c != null)
                {
                    e.Display.DrawCurve(c, color, 2);
                }
            }
        }
    }
}
