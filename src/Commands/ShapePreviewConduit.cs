using System;
using System.Drawing;
using Rhino;
using Rhino.Display;
using RhinoRebar.Core;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Shows the bar being placed while its points are picked. The shape is built from the panel's current
    /// settings on every redraw; a bar whose points are not yet valid builds an invalid result and shows
    /// nothing, which also clears the last preview when the settings change afterwards.
    /// </summary>
    internal sealed class ShapePreviewConduit : DisplayConduit, IDisposable
    {
        private readonly Func<RebarShapeResult> _build;
        private readonly Color _color;
        /// <summary>
        /// The result of the last build, cached so the draw pass shows exactly the shape that was
        /// measured for the bounding box.
        /// </summary>
        private RebarShapeResult _shape;

        public ShapePreviewConduit(Func<RebarShapeResult> build, Color color)
        {
            _build = build;
            _color = color;
            // The conduit starts drawing as soon as it is created; Dispose turns it off.
            Enabled = true;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Rebuilt here rather than in PostDrawObjects: it runs every redraw, so the shape never goes
            // stale while a point is being dragged.
            _shape = _build?.Invoke();
            // A null or invalid build adds nothing to the bounding box and leaves nothing to draw,
            // which clears the old preview.
            if (_shape == null || !_shape.IsValid)
            {
                return;
            }

            foreach (Rhino.Geometry.Curve crv in _shape.DisplayCurves)
            {
                if (crv != null)
                {
                    // A quick bounding box is enough here; it only has to keep the preview from
                    // being clipped.
                    e.IncludeBoundingBox(crv.GetBoundingBox(accurate: false));
                }
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (_shape == null || !_shape.IsValid)
            {
                return;
            }

            foreach (Rhino.Geometry.Curve crv in _shape.DisplayCurves)
            {
                if (crv != null)
                {
                    e.Display.DrawCurve(crv, _color, 2);
                }
            }
        }

        public void Dispose()
        {
            Enabled = false;
            // The redraw removes the last preview right away instead of leaving it until the next
            // unrelated refresh.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }
}
