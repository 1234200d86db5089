// Stand-in for RhinoCommon (Rhino's API): views, viewports and display conduits. Nothing is
// drawn; a redraw runs the enabled conduits' bounding-box and draw passes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoViewport
    {
        internal RhinoViewport(string name) { Name = name; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        /// <summary>
        /// The construction plane here is fixed at world XY and has no setter. A Rhino viewport's
        /// construction plane can be changed.
        /// </summary>
        private Plane _cplane = Plane.WorldXY;
        public Plane ConstructionPlane() => _cplane;
    }

    public class RhinoView
    {
        internal RhinoView(string name) { MainViewport = new RhinoViewport(name); ActiveViewport = MainViewport; }
        public RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport { get; internal set; }
        /// <summary>
        /// This stub redraws every view of the active document, not just this one. In Rhino,
        /// RhinoView.Redraw redraws only this view.
        /// </summary>
        public void Redraw() => RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    public class RhinoPageView : RhinoView
    {
        internal RhinoPageView(string pageName) : base(pageName) { PageName = pageName; }
        public string PageName { get; set; }
        public bool PageIsActive => ActiveViewport == MainViewport;
    }

    public class DisplayPipeline
    {
        /// <summary>
        /// Every draw call in this class has an empty body in this stub. Rhino renders the curve,
        /// line, text or annotation into the viewport.
        /// </summary>
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawCurve(Curve curve, Color color) => DrawCurve(curve, color, 1);
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawLine(Line line, Color color) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawLine(Point3d from, Point3d to, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified, int height) { }
        public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified) { }
        public void DrawText(TextEntity text, Color color) { }
        public void DrawText(TextEntity text, Color color, double scale) { }
        public void DrawAnnotation(AnnotationBase annotation, Color color) { }
        public RhinoViewport Viewport { get; internal set; }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport, RhinoDoc doc) { Display = display; Viewport = viewport; RhinoDoc = doc; }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        public RhinoDoc RhinoDoc { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(DisplayPipeline display, RhinoViewport viewport, RhinoDoc doc) : base(display, viewport, doc) { }
        internal BoundingBox Box = BoundingBox.Empty;
        public BoundingBox BoundingBox => Box;
        public void IncludeBoundingBox(BoundingBox box) => Box.Union(box);
    }

    public class DisplayConduit
    {
        private static readonly List<DisplayConduit> Conduits = new List<DisplayConduit>();
        private bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (value && !Conduits.Contains(this)) Conduits.Add(this);
                if (!value) Conduits.Remove(this);
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>One redraw of the enabled conduits.</summary>
        internal static void RunAll(RhinoDoc doc, RhinoViewport viewport)
        {
            var pipeline = new DisplayPipeline { Viewport = viewport };
            // Each conduit here runs its four drawing hooks back to back before the next conduit
            // starts. CalculateBoundingBoxZoomExtents is never called, and the computed box is
            // discarded. In Rhino, each pipeline stage runs over all enabled conduits before the
            // next stage begins.
            foreach (var c in Conduits.ToList())
                c.CalculateBoundingBox(new CalculateBoundingBoxEventArgs(pipeline, viewport, doc));
            var e = new DrawEventArgs(pipeline, viewport, doc);
            foreach (var c in Conduits.ToList())
            {
                c.PreDrawObjects(e); c.PostDrawObjects(e); c.DrawForeground(e); c.DrawOverlay(e);
            }
        }
    }
}
