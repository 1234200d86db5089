/*
 * Edits an existing rebar object, a schedule table or a multi-rebar annotation. Schedules and
 * annotations go to their own editors before any metadata is read. Other picks must carry rebar
 * metadata, and the shape type selects one of three interactive branches: stirrups and hoops,
 * longitudinal bars, and other bars. These branches change the metadata in memory. When a branch
 * ends by break or by a single option, the bar is rebuilt from that metadata in one undoable
 * update, and a failed rebuild returns Failure. The nested point getter previews hook placement
 * from the cursor position.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Core;

namespace RhinoRebar.Commands
{
    public class CmdEditRebar : Licensing.LicensedCommand
    {
        /// <summary>
        /// Unlike a static preview, the cursor drives the shape: for a stirrup the closest corner
        /// of the host takes the hooks, and for a hoop the hook angle is taken from the cursor.
        /// </summary>
        private sealed class GetEditStirrupPoint : GetPoint
        {
            private readonly Curve _hostCurve;
            private readonly RebarMetadata _meta;
            private readonly RebarShapeType _shapeType;
            private readonly double _tolerance;
            private readonly double _mmToModel;

            public GetEditStirrupPoint(Curve hostCurve, RebarMetadata meta, RebarShapeType shapeType, double tolerance, double mmToModel)
            {
                _hostCurve = hostCurve;
                _meta = meta;
                _shapeType = shapeType;
                _tolerance = tolerance;
                _mmToModel = mmToModel;
            }

            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);
                // Without a host curve (no id stored or the object is gone) nothing is previewed.
                if (_hostCurve == null) return;

                RebarShapeResult preview;
                if (_shapeType == RebarShapeType.Stirrup)
                {
                    int cornerIndex = RebarFactory.FindClosestCornerIndex(_hostCurve, e.CurrentPoint);
                    preview = RebarFactory.CreateClosedStirrup(_hostCurve, _meta.Cover, _meta.Diameter, cornerIndex, _tolerance, _meta.GetHookTypeEnum(), _mmToModel);
                }
                else
                {
                    // The angle is stepped by HookAngleStep, so the preview jumps between allowed
                    // hook positions.
                    double angle = RebarFactory.ComputeHookAngle(_hostCurve, e.CurrentPoint, _tolerance, RebarFactory.HookAngleStep);
                    preview = RebarFactory.CreateCircularStirrup(_hostCurve, _meta.Cover, _meta.Diameter, angle, _tolerance, _mmToModel);
                }

                if (preview == null || !preview.IsValid) return;

                Color previewColor = Color.FromArgb(0, 220, 180);
                foreach (Curve c in preview.DisplayCurves)
                    if (c != null)
                        e.Display.DrawCurve(c, previewColor, 2);
            }
        }

        public override string EnglishName => "rrEdit";

        /// <summary>
        /// Lets the user change a schedule's partition any number of times. Each change redraws the
        /// table in its own undo record, and the returned key replaces tableKey so later changes
        /// address the redrawn table. Enter returns Success; cancelling returns Success if any
        /// change was applied, or the cancel result otherwise.
        /// </summary>
        private static Result EditSchedule(RhinoDoc doc, string tableKey, string currentPartition)
        {
            string partition = currentPartition;
            bool applied = false;

            while (true)
            {
                var go = new GetOption();
                // A partition of "*" is shown as All.
                string shown = partition == "*" ? "All" : partition;
                go.SetCommandPrompt($"Edit schedule (partition: {shown}). Press Enter when done");
                go.AcceptNothing(true);
                int optPartition = go.AddOption("ChangePartition");

                GetResult rc = go.Get();
                if (rc == GetResult.Nothing)
                    return Result.Success;

                if (rc != GetResult.Option) return applied ? Result.Success : go.CommandResult();

                if (go.OptionIndex() == optPartition)
                {
                    string picked = PartitionPrompt.Ask(doc, "New partition", partition, out _);
                    // A cancelled partition prompt returns to the option prompt without changing
                    // anything.
                    if (picked == null)
                        continue;

                    uint undoRecord = doc.BeginUndoRecord("Edit RhinoRebar Schedule");
                    try
                    {
                        string newKey = CmdRebarSchedule.RedrawSchedule(doc, tableKey, picked);
                        // The finally block still ends the undo record when the redraw fails.
                        if (newKey == null) return Result.Failure;
                        tableKey = newKey;
                    }
                    finally
                    {
                        if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
                    }

                    // The partition is read back from the redrawn table, falling back to the
                    // picked value when it cannot be read.
                    partition = CmdRebarSchedule.PartitionOf(doc, tableKey) ?? picked;
                    applied = true;
                    doc.Views.Redraw();
                }
            }
        }

        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select existing RhinoRebar object, schedule table or multi-rebar annotation to edit");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Annotation;
            go.SubObjectSelect = false;

            if (go.Get() != GetResult.Object) return go.CommandResult();

            RhinoObject picked = go.Object(0).Object();

            // A schedule table has no RebarMetadata: edit its partition instead.
            string scheduleKey = CmdRebarSchedule.TableKey(picked);
            // Checked before metadata, because a schedule table carries none.
            if (scheduleKey != null)
                return EditSchedule(doc, scheduleKey, CmdRebarSchedule.StoredPartition(picked));

            // A multi-rebar annotation is selected: edit its ends.
            if (MultiRebarAnnotation.TryGetAnnotationId(picked.Geometry, out _))
                return CmdMultiRebar.EditEnds(doc, picked);

            if (!RebarMetadata.TryReadFrom(picked, out RebarMetadata meta))
            {
                RhinoApp.WriteLine("Selected curve does not contain RhinoRebar_Data metadata.");
                return Result.Failure;
            }

            RebarShapeType shapeType = meta.GetShapeTypeEnum();
            if (shapeType == RebarShapeType.Stirrup || shapeType == RebarShapeType.CircularStirrup)
            {
                // The host may be null when no id is stored or the object no longer exists; clicks
                // are then ignored.
                RhinoObject hostObj = meta.HostCurveId == Guid.Empty ? null : doc.Objects.FindId(meta.HostCurveId);
                Curve hostCurve = hostObj?.Geometry as Curve;
                double tolerance = doc.ModelAbsoluteTolerance;
                double mmToModel = RebarUnits.MmToModel(doc);

                var getHook = new GetEditStirrupPoint(hostCurve, meta, shapeType, tolerance, mmToModel);
                getHook.SetCommandPrompt(shapeType == RebarShapeType.Stirrup
                    ? $"Click near corner to move stirrup hooks (or choose Hooks / RePickHost / DistributionLength)"
                    : $"Click near corner to move stirrup hooks (or choose RePickHost / DistributionLength)");
                getHook.AcceptNothing(true);

                int optRePickHost = getHook.AddOption("RePickHost");
                int optCycle = getHook.AddOption("CycleCorner");
                // An index of -1 marks an option that was not added; each check below tests it
                // before comparing.
                int optDistribution = !meta.IsLinked ? getHook.AddOption("DistributionLength") : -1;
                int optHooks = shapeType == RebarShapeType.Stirrup
                    ? getHook.AddOptionList("Hooks", StirrupHookNames.Options, meta.HookType)
                    : -1;

                GetResult r;
                while (true)
                {
                    r = getHook.Get();
                    if (r == GetResult.Option)
                    {
                        if (optHooks >= 0 && getHook.OptionIndex() == optHooks)
                        {
                            // The chosen hook type is stored and the loop ends, so the bar is
                            // rebaked with it.
                            meta.HookType = getHook.Option().CurrentListOptionIndex;
                            break;
                        }

                        if (optDistribution >= 0 && getHook.OptionIndex() == optDistribution)
                        {
                            // A successful distribution pick goes on to the rebake; a cancelled or
                            // failed one returns without rebaking.
                            Result dr = CmdDistributionLength.PickDistributionLength(doc, meta);
                            if (dr == Result.Success) break;
                            return dr;
                        }

                        // For hoops, an angle of 100 gives floor(2.22) = 2, so the new angle is 3
                        // × 45 = 135; 315 gives 8 × 45 = 360, which wraps to 0. The 1e-6 stops an
                        // exact multiple from flooring one step too low through rounding error.
                        if (getHook.OptionIndex() == optCycle)
                        {
                            if (shapeType == RebarShapeType.Stirrup)
                            {
                                // Wraps through the host's corners: with 4 corners, index 3
                                // becomes 0. Math.Max avoids a modulo by zero when no corners are
                                // counted.
                                meta.HookCornerIndex = (meta.HookCornerIndex + 1) % Math.Max(1, RebarFactory.CornerCount(hostCurve));
                            }
                            else
                            {
                                // Each click advances one 45-degree quadrant.
                                meta.HookAngle = (Math.Floor(meta.GetHoopHookAngle() / 45.0 + 1e-6) + 1.0) * 45.0 % 360.0;
                                // Hoops place hooks by angle, so the corner index is reset.
                                meta.HookCornerIndex = 0;
                            }
                            break;
                        }

                        if (getHook.OptionIndex() == optRePickHost)
                        {
                            var getObj = new GetObject();
                            getObj.SetCommandPrompt("Select new closed concrete boundary curve");
                            getObj.GeometryFilter = ObjectType.Curve;
                            getObj.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
                            // Cancelling the new host pick returns without rebaking.
                            if (getObj.Get() != GetResult.Object) return getObj.CommandResult();

                            Curve newHost = getObj.Object(0).Curve();
                            if (newHost == null) return Result.Failure;
                            bool repickCircle = newHost.TryGetCircle(out Circle _, tolerance);
                            // A new host must be a circle or a closed polyline with at least three
                            // corners.
                            if (!repickCircle && RebarFactory.CornerCount(newHost) < 3)
                            {
                                RhinoApp.WriteLine("Stirrups need a circle or a closed polyline boundary (rounded or curved sections are not supported yet).");
                                return Result.Failure;
                            }

                            // Declining the section-size confirmation cancels the whole edit.
                            if (!RebarUnits.ConfirmSectionSize(doc, newHost)) return Result.Cancel;

                            // The shape follows the boundary kind: a converted edit becomes a plain
                            // rectangular (or round) stirrup.
                            RebarShapeType repickShape = repickCircle ? RebarShapeType.CircularStirrup : RebarShapeType.Stirrup;
                            // When the boundary kind changes, the shape type, corner index and
                            // hook angle are reset to match the new kind.
                            if (repickShape != shapeType)
                            {
                                meta.ShapeType = repickShape.ToString();
                                meta.HookCornerIndex = 0;
                                meta.HookAngle = repickCircle ? 0 : -1;
                                RhinoApp.WriteLine(repickCircle ? "Stirrup changed to a circular hoop." : "Hoop changed to a closed stirrup.");
                            }
                            else if (!repickCircle)
                            {
                                // Keeps the stored corner valid on the new host: index 5 on a
                                // 4-corner host becomes 1.
                                meta.HookCornerIndex %= Math.Max(1, RebarFactory.CornerCount(newHost));
                            }
                            // The stored host id is rebound to the new curve, and hostCurve is
                            // updated so later preview and rebake use it.
                            meta.HostCurveId = getObj.Object(0).ObjectId;
                            hostCurve = newHost;
                            break;
                        }

                        // Any other option returns to the prompt without change.
                        continue;
                    }

                    // Clicks are ignored while there is no host to measure against.
                    if (r == GetResult.Point && hostCurve == null) continue;
                    if (r == GetResult.Point && hostCurve != null)
                    {
                        Point3d pt = getHook.Point();
                        // Whether an object snap produced the click is passed on to ApplyHookPick
                        // along with the point.
                        bool snapped = getHook.OsnapEventType != Rhino.ApplicationSettings.OsnapModes.None;
                        CmdPlaceStirrup.ApplyHookPick(meta, hostCurve, pt, shapeType == RebarShapeType.CircularStirrup, tolerance, snapped);
                        if (shapeType == RebarShapeType.CircularStirrup)
                        {
                            RhinoApp.WriteLine($"Hoop hooks at {meta.HookAngle:0.##}°.");
                        }
                        break;
                    }

                    // Enter still rebakes the unchanged bar below.
                    if (r == GetResult.Nothing) break;

                    return getHook.CommandResult();
                }
            }
            else if (shapeType == RebarShapeType.Longitudinal)
            {
                var getShift = new GetOption();
                getShift.SetCommandPrompt("Edit longitudinal bars");
                int optFlip = getShift.AddOption("FlipSide");
                int optRePickPoints = getShift.AddOption("RePickPoints"); // constrains Pt1/Pt2 onto the host again

                // Takes a single option pick, with no loop; Enter skips straight to the rebake.
                GetResult r = getShift.Get();
                if (r == GetResult.Option)
                {
                    if (getShift.OptionIndex() == optFlip)
                    {
                        // Toggles between the two sides; any side other than LeftOrInside,
                        // including AlongLine, becomes LeftOrInside.
                        meta.PlacementSide = meta.PlacementSide == (int)PlacementMode.LeftOrInside ? (int)PlacementMode.RightOrOutside : (int)PlacementMode.LeftOrInside;
                    }
                    else if (getShift.OptionIndex() == optRePickPoints
                        && RhinoGet.GetPoint("Pick new start point (Pt1)", false, out Point3d p1) == Result.Success
                        && RhinoGet.GetPoint("Pick new end point (Pt2)", false, out Point3d p2) == Result.Success)
                    {
                        // Runs only when both points are picked; cancelling either leaves meta
                        // unchanged, but the bar is still rebaked.
                        LongitudinalHostBinder.BindClickedPoints(doc, p1, p2, meta);
                    }
                }
                else if (r != GetResult.Nothing)
                    return getShift.CommandResult();
            }
            else
            {
                // Circular bars reuse the same three placement modes under Inside, OnCurve and
                // Outside labels.
                bool isCircular = shapeType == RebarShapeType.CircularBars;
                var getShift = new GetOption();
                getShift.SetCommandPrompt(isCircular ? "Place bars" : "Place bar");
                int optLeft = getShift.AddOption(isCircular ? "Inside" : "LeftSide");
                int optAlong = getShift.AddOption(isCircular ? "OnCurve" : "AlongCenterline");
                int optRight = getShift.AddOption(isCircular ? "Outside" : "RightSide");
                // No distribution option is offered for circular bars or linked drawings.
                int optDistribution = (isCircular || meta.IsLinked) ? -1 : getShift.AddOption("DistributionLength");

                var optStart = new OptionDouble(meta.StartLengthOffset, -100000, 100000);
                var optEnd = new OptionDouble(meta.EndLengthOffset, -100000, 100000);
                // These stay -1 for circular bars, so an offset change can only be matched when
                // the offset options exist.
                int optStartIdx = -1;
                int optEndIdx = -1;
                if (!isCircular)
                {
                    optStartIdx = getShift.AddOptionDouble("StartLength", ref optStart);
                    optEndIdx = getShift.AddOptionDouble("EndLength", ref optEnd);
                    getShift.SetCommandPrompt($"Place bar (StartLength / EndLength: + extends, - shortens the curve, mm). Press Enter when done");
                    getShift.AcceptNothing(true);
                }

                // Records whether any offset change was baked, so Enter returns Success only then.
                bool updated = false;

                while (true)
                {
                    GetResult r = getShift.Get();
                    if (r == GetResult.Nothing)
                        return updated ? Result.Success : Result.Cancel;

                    if (r != GetResult.Option)
                        return getShift.CommandResult();

                    int idx = getShift.OptionIndex();
                    // Offset changes are baked at once, each as its own undo step, and the loop
                    // continues so several can be tried.
                    if (idx == optStartIdx || idx == optEndIdx)
                    {
                        double prevStart = meta.StartLengthOffset;
                        double prevEnd = meta.EndLengthOffset;
                        meta.StartLengthOffset = optStart.CurrentValue;
                        meta.EndLengthOffset = optEnd.CurrentValue;
                        if (RebarUpdater.UpdateRebarObject(doc, meta, recordUndo: true))
                        {
                            updated = true;
                            doc.Views.Redraw();
                        }
                        else
                        {
                            // The new run cannot be baked: keep the bar as it is.
                            meta.StartLengthOffset = optStart.CurrentValue = prevStart;
                            meta.EndLengthOffset = optEnd.CurrentValue = prevEnd;
                        }
                        continue;
                    }

                    if (optDistribution >= 0 && idx == optDistribution)
                    {
                        Result dr = CmdDistributionLength.PickDistributionLength(doc, meta);
                        // A cancelled or failed distribution pick returns without rebaking.
                        if (dr != Result.Success) return dr;
                    }
                    else if (idx == optLeft)
                        meta.PlacementSide = (int)PlacementMode.LeftOrInside;
                    else if (idx == optAlong)
                        meta.PlacementSide = (int)PlacementMode.AlongLine;
                    else if (idx == optRight)
                        meta.PlacementSide = (int)PlacementMode.RightOrOutside;
                    // A side or distribution choice ends the loop and goes to the single rebake
                    // below.
                    break;
                }
            }

            // Rebakes after every path, including Enter with no change, which rebuilds the bar as
            // it is; a bar that cannot be rebuilt fails the command.
            if (!RebarUpdater.UpdateRebarObject(doc, meta, recordUndo: true))
                return Result.Failure;

            return Result.Success;
        }
    }
}
