/*
 * Places a dimension annotation over a row of rebar. The user picks one bar that carries rebar
 * metadata. The two ends of the distribution come from the ends of the bar group for longitudinal
 * bars, or from two screen picks otherwise. The user then picks the offset of the dimension line
 * and the tag position, each with a live preview, and the annotation is added in one undo record.
 * A single Layout object is filled in step by step and shared with the two preview getters.
 * GetDimensionLine previews a clone at the cursor offset, and GetTagPosition draws the layout as
 * it stands. EditEnds re-picks the ends of an annotation that already exists.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Core;
using RhinoRebar.Licensing;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Annotates a row of rebar with linear dimensions over the distribution
    /// and a text tag carrying the rebar specification.
    /// </summary>
    public class CmdMultiRebar : LicensedCommand
    {
        public override string EnglishName => "rrMultiRebar";

        /// <summary>
        /// One colour shared by both preview getters' dynamic drawing.
        /// </summary>
        private static readonly Color PreviewColor = Color.FromArgb(40, 200, 100);

        /// <summary>
        /// Returns the getter's CommandResult when a prompt is cancelled. Returns Failure when the
        /// metadata is missing, the style cannot be made, or the annotation is not added. Otherwise
        /// returns Success.
        /// </summary>
        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. One rebar of the row identifies the group (and carries the
            //    specification shown by the tag).
            var getCurve = new GetObject();
            getCurve.SetCommandPrompt("Select the rebar to dimension");
            getCurve.GeometryFilter = ObjectType.Curve;
            getCurve.SubObjectSelect = false;
            if (getCurve.Get() != GetResult.Object)
                return getCurve.CommandResult();

            // The ObjRef is kept because its selection point later sets where the arrow points
            // along the distribution.
            ObjRef curveRef = getCurve.Object(0);
            RhinoObject linkedObject = curveRef.Object();
            // The metadata supplies the group id, shape type, plane normal and tag text used
            // below, so a plain curve is rejected here.
            if (!RebarMetadata.TryReadFrom(linkedObject, out RebarMetadata linked))
            {
                RhinoApp.WriteLine("Selected curve does not have RhinoRebar metadata.");
                return Result.Failure;
            }

            // A circular curve (a bar seen in section) uses its centre. Any other curve uses the
            // clicked point, or its start point when the selection point is not valid.
            var linkedPoint = curveRef.SelectionPoint();
            if (linkedObject.Geometry is Curve linkedCurve)
            {
                if (linkedCurve.TryGetCircle(out Circle circle))
                    linkedPoint = circle.Center;
                else if (!linkedPoint.IsValid)
                    linkedPoint = linkedCurve.PointAtStart;
            }

            // Falls back to WorldXY when there is no active view. This plane is the normal for
            // hand-picked ends and a candidate text plane.
            Plane cplane = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY;
            var layout = new MultiRebarAnnotation.Layout();

            // For longitudinal bars the distribution defaults to the ends of
            // the bar group.
            Point3d barStart = Point3d.Unset;
            Point3d barEnd = Point3d.Unset;
            // Short-circuits: bar ends are used only for longitudinal bars, only when the group's
            // ends are found, and only when SetEnds accepts them. Non-curve objects in the group
            // become null entries in the sequence. Any false result falls back to picking the ends
            // by hand.
            bool fromBars = linked.GetShapeTypeEnum() == RebarShapeType.Longitudinal &&
                MultiRebarAnnotation.TryGetBarEnds(
                    RebarUpdater.FindObjectsByRebarGroupId(doc, linked.RebarGroupId)
                        .Select(o => o.Geometry as Curve),
                    out barStart, out barEnd) &&
                layout.SetEnds(barStart, barEnd, linked.PlaneNormal);
            if (!fromBars)
            {
                Result endsResult = PickEnds(doc, cplane, layout, linked.RebarGroupId);
                if (endsResult != Result.Success)
                    return endsResult;
            }
            // FromBars decides whether the PickEnds option is offered and whether BarAlong is
            // computed later.
            layout.FromBars = fromBars;
            // Must follow setting the ends, since the parameter is measured along them. It is
            // recomputed whenever the ends change.
            layout.ArrowParam = layout.ParamOf(linkedPoint);
            // IsParallelTo returns 1 or -1 for parallel or antiparallel axes within 1 degree, and
            // 0 otherwise. The text lies on the construction plane only when that plane matches
            // the annotation plane, and on the annotation plane otherwise.
            layout.TextPlane = cplane.ZAxis.IsParallelTo(layout.Plane.ZAxis, RhinoMath.ToRadians(1.0)) != 0
                ? cplane
                : layout.Plane;

            // The style is created if absent, at the current annotation scale.
            double modelPerPaper = AnnotationScales.GetCurrentScale(doc);
            DimensionStyle style =
                AnnotationScales.GetOrCreateMultiRebarStyle(doc, modelPerPaper);
            // Stops before any offset prompt, so nothing is previewed with a missing style.
            if (style == null)
            {
                RhinoApp.WriteLine("RhinoRebar: the multi-rebar annotation style could not be created.");
                return Result.Failure;
            }

            // 2. The offset of the dimension line from the distribution runs
            //    live, with the whole group previewed at that offset.
            while (true)
            {
                var getOffset = new GetDimensionLine(layout, style);
                getOffset.SetCommandPrompt("Pick the dimension line position");
                // The base point sits at the middle of the dimension line.
                getOffset.SetBasePoint(layout.LinePoint(0.5), showDistanceInStatusBar: false);
                // -1 matches no added option, so the test below fails when the ends were picked by
                // hand.
                int pickEndsOption = layout.FromBars ? getOffset.AddOption("PickEnds") : -1;

                GetResult offsetResult = getOffset.Get();
                if (offsetResult == GetResult.Option && getOffset.Option()?.Index == pickEndsOption)
                {
                    Result endsResult = PickEnds(doc, cplane, layout, linked.RebarGroupId);
                    if (endsResult != Result.Success)
                        return endsResult;
                    // After this the option is no longer offered, and the arrow parameter is
                    // remeasured against the new ends.
                    layout.FromBars = false;
                    layout.ArrowParam = layout.ParamOf(linkedPoint);
                    continue;
                }
                if (offsetResult != GetResult.Point)
                    return getOffset.CommandResult();

                // The same OffsetOf conversion the preview uses, so the stored offset matches what
                // was drawn.
                layout.Offset = layout.OffsetOf(getOffset.Point());
                break;
            }

            // 3. The tag text is placed last, with the group complete.
            string tagText = linked.FormatTagText();
            var getTag = new GetTagPosition(layout, style, tagText);
            getTag.SetCommandPrompt("Pick the tag text position");
            // ArrowPoint depends on the offset just stored, so the tag step must come after the
            // offset loop.
            getTag.SetBasePoint(layout.ArrowPoint, showDistanceInStatusBar: true);
            if (getTag.Get() != GetResult.Point)
                return getTag.CommandResult();

            layout.Landing = getTag.Point();

            // Ends picked by hand do not follow the bars, so the arrow keeps its distance along
            // from the bar centre; a chain drawn from the bars follows their ends instead.
            if (!layout.FromBars)
            {
                // Example: with Length 2000 and ArrowParam 0.25 the arrow is 500 along. A centre
                // at 800 along gives BarAlong -300. An invalid centre leaves BarAlong unchanged.
                Point3d barCentre = MultiRebarAnnotation.BarCentre(
                    RebarUpdater.FindObjectsByRebarGroupId(doc, linked.RebarGroupId)
                        .Select(o => o.Geometry as Curve));
                if (barCentre.IsValid)
                    layout.BarAlong = layout.ArrowParam * layout.Length - layout.AlongOf(barCentre);
            }

            // BeginUndoRecord can return 0, and only a nonzero record is ended; the finally block
            // ends it even if Add throws.
            uint undo = doc.BeginUndoRecord("Create RhinoRebar Multi-Rebar");
            bool added;
            try
            {
                added = MultiRebarAnnotation.Add(doc, linked, layout, style, style);
            }
            finally
            {
                if (undo > 0)
                    doc.EndUndoRecord(undo);
            }

            // Redraws whether or not the add succeeded.
            doc.Views.Redraw();
            if (!added)
            {
                RhinoApp.WriteLine("RhinoRebar: the multi-rebar annotation could not be created.");
                return Result.Failure;
            }
            return Result.Success;
        }

        /// <summary>
        /// Lets the user pick the start and end of the distribution on screen.
        /// The objects under the picks are captured as the ends' anchors.
        /// </summary>
        private static Result PickEnds(RhinoDoc doc, Plane cplane, MultiRebarAnnotation.Layout layout,
            Guid barGroupId)
        {
            // The object under each pick, together with the group id, becomes that end's anchor.
            var getStart = new GetPoint();
            getStart.SetCommandPrompt("Start of the distribution");
            if (getStart.Get() != GetResult.Point)
                return getStart.CommandResult();

            Point3d startPoint = getStart.Point();
            MultiRebarAnnotation.Anchor startAnchor =
                MultiRebarAnnotation.Anchor.At(doc, startPoint, barGroupId, getStart.PointOnObject());

            var getEnd = new GetPoint();
            getEnd.SetCommandPrompt("End of the distribution");
            getEnd.SetBasePoint(startPoint, showDistanceInStatusBar: true);
            // Draws a rubber band from the start so the length of the distribution is visible
            // while picking the end.
            getEnd.DrawLineFromPoint(startPoint, showDistanceInStatusBar: true);
            if (getEnd.Get() != GetResult.Point)
                return getEnd.CommandResult();

            // Hand-picked ends use the construction plane normal. The anchors are stored only
            // after SetEnds accepts the points.
            if (!layout.SetEnds(startPoint, getEnd.Point(), cplane.ZAxis))
            {
                RhinoApp.WriteLine("RhinoRebar: start and end of the distribution are the same point.");
                return Result.Failure;
            }
            layout.StartAnchor = startAnchor;
            layout.EndAnchor = MultiRebarAnnotation.Anchor.At(doc, getEnd.Point(), barGroupId,
                getEnd.PointOnObject());
            return Result.Success;
        }

        /// <summary>
        /// Re-picks one or both ends of an existing annotation, each pick Enter
        /// keeping its end. Picks are linked to the objects under them.
        /// Returns Cancel when neither end was re-picked.
        /// </summary>
        internal static Result EditEnds(RhinoDoc doc, RhinoObject? part)
        {
            // The annotation's geometry must carry an association, which also supplies the group
            // id used for the new anchors.
            if (!MultiRebarAnnotation.TryGetAssociation(part?.Geometry, out Guid barGroupId))
                return Result.Failure;

            var getStart = new GetPoint();
            getStart.SetCommandPrompt("New start of the distribution. Press Enter to keep it");
            // Enter returns Nothing, which keeps this end; an Unset point marks a kept end below.
            getStart.AcceptNothing(true);
            GetResult result = getStart.Get();
            if (result != GetResult.Point && result != GetResult.Nothing)
                return getStart.CommandResult();

            var startPoint = result == GetResult.Point ? getStart.Point() : Point3d.Unset;
            MultiRebarAnnotation.Anchor? startAnchor = startPoint.IsValid
                ? MultiRebarAnnotation.Anchor.At(doc, startPoint, barGroupId, getStart.PointOnObject())
                : null;

            var getEnd = new GetPoint();
            getEnd.SetCommandPrompt("New end of the distribution. Press Enter to keep it");
            getEnd.AcceptNothing(true);
            // The rubber band is drawn only when a new start exists to draw it from.
            if (startPoint.IsValid)
            {
                getEnd.SetBasePoint(startPoint, showDistanceInStatusBar: true);
                getEnd.DrawLineFromPoint(startPoint, showDistanceInStatusBar: true);
            }
            result = getEnd.Get();
            if (result != GetResult.Point && result != GetResult.Nothing)
                return getEnd.CommandResult();

            var endPoint = result == GetResult.Point ? getEnd.Point() : Point3d.Unset;
            MultiRebarAnnotation.Anchor? endAnchor = endPoint.IsValid
                ? MultiRebarAnnotation.Anchor.At(doc, endPoint, barGroupId, getEnd.PointOnObject())
                : null;
            // Both ends kept: returns Cancel with no undo record and no change.
            if (!startPoint.IsValid && !endPoint.IsValid)
                return Result.Cancel;

            uint undo = doc.BeginUndoRecord("Edit RhinoRebar Multi-Rebar Ends");
            bool changed;
            try
            {
                // Kept ends reach ChangeEnds as Unset points with null anchors.
                changed = MultiRebarAnnotation.ChangeEnds(doc, part, startPoint, startAnchor, endPoint, endAnchor);
            }
            finally
            {
                if (undo > 0)
                    doc.EndUndoRecord(undo);
            }

            doc.Views.Redraw();
            if (!changed)
            {
                RhinoApp.WriteLine("RhinoRebar: the multi-rebar annotation could not be changed " +
                                   "(start and end are the same point?).");
                return Result.Failure;
            }
            // The message mentions linking when either new end produced an anchor.
            RhinoApp.WriteLine("RhinoRebar: multi-rebar annotation " +
                               (startAnchor != null || endAnchor != null
                                   ? "ends changed and linked to the snapped curves."
                                   : "ends changed."));
            return Result.Success;
        }

        /// <summary>
        /// Lets the user pick the offset of the dimension line live, with the
        /// whole group previewed at that offset.
        /// </summary>
        private sealed class GetDimensionLine : GetPoint
        {
            /// <summary>
            /// The layout is shared with the command and never modified here; each frame works on a
            /// clone.
            /// </summary>
            private readonly MultiRebarAnnotation.Layout _layout;
            private readonly DimensionStyle _style;

            public GetDimensionLine(MultiRebarAnnotation.Layout layout, DimensionStyle style)
            {
                _layout = layout;
                _style = style;
            }

            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);
                // Cloning keeps cursor movement from changing the real offset, which is stored
                // only after the final pick.
                var preview = _layout.Clone();
                preview.Offset = preview.OffsetOf(e.CurrentPoint);
                foreach (LinearDimension dimension in MultiRebarAnnotation.CreateDimensions(preview, _style))
                    e.Display.DrawAnnotation(dimension, PreviewColor);
            }
        }

        /// <summary>
        /// Lets the user pick where the tag text sits, with the whole
        /// annotation previewed there.
        /// </summary>
        private sealed class GetTagPosition : GetPoint
        {
            private readonly MultiRebarAnnotation.Layout _layout;
            private readonly DimensionStyle _style;
            private readonly string _tagText;

            public GetTagPosition(MultiRebarAnnotation.Layout layout, DimensionStyle style, string tagText)
            {
                _layout = layout;
                _style = style;
                _tagText = tagText;
            }

            /// <summary>
            /// The layout is drawn as it stands, with no clone, since this preview does not change
            /// it.
            /// </summary>
            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);
                foreach (LinearDimension dimension in MultiRebarAnnotation.CreateDimensions(_layout, _style))
                    e.Display.DrawAnnotation(dimension, PreviewColor);
                // A leader runs from the arrow point to the cursor, and the tag text follows the
                // cursor as left-aligned screen text 18 pixels high.
                e.Display.DrawLine(_layout.ArrowPoint, e.CurrentPoint, PreviewColor, 2);
                e.Display.Draw2dText(_tagText, PreviewColor, e.CurrentPoint, false, 18);
            }
        }
    }
}
