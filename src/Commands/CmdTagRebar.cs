/*
 * Places a two-point leader tag on a rebar curve. The curve must carry RebarMetadata: its
 * formatted tag text becomes the leader text, and its group id links the leader back through
 * SetTagAssociation. CmdSetScale later uses that link to recognise tags. The arrow sits at the
 * selection point, or at the curve start when there is no valid one. GetTagLandingPoint previews
 * the leader and text while the landing point is picked. The leader is added on the text layer
 * inside an undo record.
 */
using RhinoRebar.Licensing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Core;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Adds the panel's leader tag to a rebar curve.
    /// </summary>
    public class CmdTagRebar : LicensedCommand
    {
        public override string EnglishName => "rrTag";

        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select rebar curve to tag");
            // Only curves can be picked, and curves without metadata are rejected just below.
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            if (go.Get() != GetResult.Object)
            {
                return go.CommandResult();
            }

            ObjRef objRef = go.Object(0);
            RhinoObject obj = objRef.Object();
            if (!RebarMetadata.TryReadFrom(obj, out RebarMetadata meta))
            {
                RhinoApp.WriteLine("Selected curve does not have RhinoRebar metadata.");
                return Result.Failure;
            }

            // When the selection has no valid pick point, the arrow falls back to the curve start.
            Point3d arrowPt = objRef.SelectionPoint();
            if (!arrowPt.IsValid && obj.Geometry is Curve rebarCurve)
            {
                arrowPt = rebarCurve.PointAtStart;
            }

            string tagText = meta.FormatTagText();
            var gp = new GetTagLandingPoint(arrowPt, tagText);
            gp.SetCommandPrompt("Pick leader text landing point");
            gp.SetBasePoint(arrowPt, true);
            gp.DrawLineFromPoint(arrowPt, true);
            if (gp.Get() != GetResult.Point)
            {
                return gp.CommandResult();
            }

            Point3d textPt = gp.Point();

            // Two points: the arrow on the bar, then the text landing point.
            DimensionStyle tagStyle = AnnotationScales.CurrentStyle(doc) ?? doc.DimStyles.Current;
            var tagPoints = new[] { arrowPt, textPt };
            var leader = Leader.Create(tagText, Plane.WorldXY, tagStyle, tagPoints);
            if (leader == null)
            {
                RhinoApp.WriteLine("Failed to create rebar Leader annotation.");
                return Result.Failure;
            }

            // Set the style id explicitly so the tag follows the drawing scale's style.
            leader.DimensionStyleId = tagStyle.Id;

            RebarMetadata.SetTagAssociation(leader, meta.RebarGroupId);
            int tagLayer = LayerManager.GetLayerIndex(doc, LayerManager.TextLayer);
            // The object name appends the mark; for example, mark 12 gives RebarTag_12.
            var attr = new ObjectAttributes
            {
                LayerIndex = tagLayer,
                Name = "RebarTag_" + meta.Mark
            };

            uint undo = doc.BeginUndoRecord("Create RhinoRebar Tag");
            try
            {
                doc.Objects.AddLeader(leader, attr);
                doc.Views.Redraw();
            }
            finally
            {
                if (undo > 0)
                {
                    doc.EndUndoRecord(undo);
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Redraws on every mouse move: a line from the arrow to the cursor and the tag text at the
        /// cursor at height 18. The base call runs first so the getter's own dynamic drawing still
        /// happens.
        /// </summary>
        private sealed class GetTagLandingPoint : GetPoint
        {
            private readonly Point3d _arrowPt;
            private readonly string _tagText;

            public GetTagLandingPoint(Point3d arrowPt, string tagText)
            {
                _arrowPt = arrowPt;
                _tagText = tagText;
            }

            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);

                var drawColor = System.Drawing.Color.FromArgb(40, 200, 100);
                e.Display.DrawLine(_arrowPt, e.CurrentPoint, drawColor, 2);
                e.Display.Draw2dText(_tagText, drawColor, e.CurrentPoint, false, 18);
            }
        }
    }
}
