using System;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace RhinoRebar.Core
{
    /// <summary>
    /// Space (<paramref name="pageViewportId"/> == Guid.Empty ⇒ model space, nonzero ⇒ page space of that
    /// viewport). Helpers: <see cref="PageViewportOf"/> (binding) and <see cref="ActivePageViewportId"/>
    /// (creation).
    /// </summary>
    public static class DrawingSpace
    {
        /// <summary>
        /// Page viewport an object is bound to, or Guid.Empty (model space / missing).
        /// </summary>
        public static Guid PageViewportOf(RhinoObject obj)
        {
            // Only page-space objects carry a meaningful viewport binding; model-space objects and
            // a null object both report Guid.Empty, so callers treat "missing" and "model" alike.
            if (obj == null || obj.Attributes.Space != ActiveSpace.PageSpace) return Guid.Empty;
            return obj.Attributes.ViewportId;
        }

        /// <summary>Main viewport Id of the active page view (via <c>PageIsActive</c>), or Guid.Empty.</summary>
        public static Guid ActivePageViewportId(RhinoDoc doc)
        {
            var pv = doc?.Views.ActiveView as RhinoPageView;
            // A page view showing a detail as active is not page space, so new objects go to model
            // space unless the page itself is active.
            return pv != null && pv.PageIsActive ? pv.MainViewport.Id : Guid.Empty;
        }

        /// <summary>
        /// Writes model/page binding onto an ObjectAttributes: page + viewport, or model.
        /// </summary>
        public static void Apply(ObjectAttributes attr, Guid pageViewportId)
        {
            if (attr == null) return;
            // Guid.Empty is the model-space marker; any other value is taken as a page viewport Id
            // without checking it exists.
            if (pageViewportId != Guid.Empty)
            {
                attr.Space = ActiveSpace.PageSpace;
                attr.ViewportId = pageViewportId;
            }
            else
            {
                attr.Space = ActiveSpace.ModelSpace;
                // The viewport Id is cleared so a model-space object keeps no stale page binding.
                attr.ViewportId = Guid.Empty;
            }
        }

        /// <summary>
        /// Ensures a created object lies in the given space. No-op if it already lies there.
        /// </summary>
        public static Guid Keep(RhinoDoc doc, Guid id, Guid pageViewportId)
        {
            var ro = id != Guid.Empty ? doc?.Objects.FindId(id) : null;
            // Unknown or empty Ids are returned unchanged, so callers can pass the result of a
            // failed add straight through.
            if (ro == null) return id;
            var want = pageViewportId != Guid.Empty ? ActiveSpace.PageSpace : ActiveSpace.ModelSpace;
            // In model space the viewport Id is not compared; in page space both the space and the
            // exact viewport must match.
            if (ro.Attributes.Space == want &&
                (want == ActiveSpace.ModelSpace || ro.Attributes.ViewportId == pageViewportId))
                return id; // already correctly placed
            // Attributes are changed on a copy and written back through ModifyAttributes so the
            // change goes through the document table.
            var a = ro.Attributes.Duplicate();
            Apply(a, pageViewportId);
            doc.Objects.ModifyAttributes(ro, a, true);
            return id;
        }

        /// <summary>Variant deriving space from existing attributes (e.g., rebuild/restore in builders).</summary>
        public static Guid Keep(RhinoDoc doc, Guid id, ObjectAttributes attr)
        {
            // A page-space attribute set yields its viewport; anything else, including null,
            // resolves to model space.
            var pv = attr != null && attr.Space == ActiveSpace.PageSpace ? attr.ViewportId : Guid.Empty;
            return Keep(doc, id, pv);
        }
    }

    /// <summary>
    /// Manages the RhinoRebar layer hierarchy.
    /// </summary>
    public static class LayerManager
    {
        public const string ParentLayer = "RhinoRebar";
        public const string ConcreteLayer = "rr_Concrete";
        public const string RebarLayer = "rr_Rebar";
        public const string StirrupLayer = "rr_Stirrup";
        public const string SectionLayer = "rr_Section";
        public const string TextLayer = "rr_Annotation";
        public const string HelperLinesLayer = "rrRebarHelperLines";

        public static readonly Color RebarPrintColor = Color.FromArgb(128, 64, 0);
        public static readonly Color AnnotationPrintColor = Color.FromArgb(100, 100, 100);

        // Plot colors and plot weights of the standard layers are rewritten once for each
        // plot-style version (see UpdatePlotStyles).
        public const double PullOutPlotWeightMm = 0.25;

        /// <summary>
        /// One row per standard sublayer; Name is the sublayer under ParentLayer, not a full path.
        /// </summary>
        private struct LayerSpec
        {
            public string Name;
            /// <summary>Older top-level layer name to adopt (renamed to Name under the parent), if any.</summary>
            public string LegacyName;
            public Color Color;
            public Color PlotColor;
            public double PlotWeightMm;

            public LayerSpec(string name, string legacyName, Color color, Color plotColor, double plotWeightMm)
            {
                Name = name;
                LegacyName = legacyName;
                Color = color;
                PlotColor = plotColor;
                PlotWeightMm = plotWeightMm;
            }
        }

        // Annotation (rr_Annotation) plots in neutral gray so text does not dominate the drawing.
        private static readonly LayerSpec[] Specs =
        {
            new LayerSpec(ConcreteLayer, "R_Concrete", Color.FromArgb(160, 160, 160), Color.Black, 0.35),
            // Rebar/stirrup/section display in distinct bright colors and plot in the rebar print color.
            new LayerSpec(RebarLayer, "R_Rebar", Color.FromArgb(220, 40, 40), RebarPrintColor, 0.30),
            new LayerSpec(StirrupLayer, "R_Stirrup", Color.FromArgb(0, 140, 255), RebarPrintColor, 0.25),
            new LayerSpec(SectionLayer, "R_Section", Color.FromArgb(255, 140, 0), RebarPrintColor, 0.30),
            new LayerSpec(TextLayer, "R_Text", Color.FromArgb(40, 200, 100), AnnotationPrintColor, 0.25),
            // Helper geometry layer: a negative plot weight keeps it out of print/export.
            new LayerSpec(HelperLinesLayer, null, Color.FromArgb(200, 120, 255),
                          Color.FromArgb(200, 120, 255), -1.0),
        };

        /// <summary>
        /// Checks if helper/snap geometry is visible. A hidden parent layer counts as hidden.
        /// </summary>
        public static bool IsHelperLinesVisible(RhinoDoc doc)
        {
            // Lookup is by full path under the parent, so a same-named layer elsewhere in the tree
            // is ignored.
            int index = doc != null ? doc.Layers.FindByFullPath(FullPath(HelperLinesLayer), -1) : -1;
            if (index < 0 || doc.Layers[index].IsDeleted) return false;
            var layer = doc.Layers[index];
            var parent = doc.Layers.FindId(layer.ParentLayerId);
            // Only the direct parent is checked, which covers the standard one-level hierarchy.
            return layer.IsVisible && (parent == null || parent.IsVisible);
        }

        /// <summary>
        /// Sets the visibility of helper/snap geometry without modifying plot settings.
        /// The layer cannot be hidden while it is the current layer.
        /// </summary>
        public static void SetHelperLinesVisible(RhinoDoc doc, bool visible)
        {
            if (doc == null) return;
            // GetLayerIndex creates the hierarchy if it is missing, so showing or hiding may add
            // layers to the document.
            int index = GetLayerIndex(doc, HelperLinesLayer);
            var layer = doc.Layers[index];
            if (layer == null) return;
            // The current layer is refused here before any change is made, since it cannot be
            // hidden.
            if (!visible && index == doc.Layers.CurrentLayerIndex)
            {
                RhinoApp.WriteLine("RhinoRebar: rrRebarHelperLines is the current layer, so it cannot be hidden.");
                return;
            }

            if (visible)
            {
                // A hidden parent would otherwise keep its child invisible.
                var parent = doc.Layers.FindId(layer.ParentLayerId);
                if (parent != null && !parent.IsVisible)
                {
                    // The parent is shown first; showing only the child would leave it invisible
                    // under a hidden parent.
                    parent.IsVisible = true;
                    doc.Layers.Modify(parent, parent.Index, true);
                }
            }

            if (layer.IsVisible != visible)
            {
                layer.IsVisible = visible;
                // Persistent visibility is set too so the state survives the parent being toggled
                // later.
                layer.SetPersistentVisibility(visible);
                doc.Layers.Modify(layer, index, true);
            }

            // The redraw runs even when nothing changed, which keeps the call cheap to repeat.
            doc.Views.Redraw();
        }

        /// <summary>
        /// Explicitly moves selected helper line to <c>rrRebarHelperLines</c>.
        /// </summary>
        public static bool MoveToHelperLines(RhinoDoc doc, Guid objectId)
        {
            var obj = doc?.Objects.FindId(objectId);
            if (obj == null) return false;
            int index = GetLayerIndex(doc, HelperLinesLayer);
            // Already on the helper layer counts as success with no document change.
            if (obj.Attributes.LayerIndex == index) return true;
            var attr = obj.Attributes.Duplicate();
            attr.LayerIndex = index;
            return doc.Objects.ModifyAttributes(obj, attr, true);
        }

        private static string FullPath(string sublayerName)
        {
            return ParentLayer + ModelComponent.NamePathSeparator + sublayerName;
        }

        /// <summary>
        /// Searches/creates the parent layer.
        /// </summary>
        private static Layer GetOrCreateParent(RhinoDoc doc)
        {
            // Only a top-level layer with exactly this path is reused as parent.
            int index = doc.Layers.FindByFullPath(ParentLayer, -1);
            if (index < 0 || doc.Layers[index].IsDeleted)
            {
                index = doc.Layers.Add(new Layer { Name = ParentLayer });
            }
            // A failed add gives a negative index; null then stops EnsureLayers from creating
            // sublayers.
            return index >= 0 ? doc.Layers[index] : null;
        }

        private static int GetOrCreateSublayer(RhinoDoc doc, Layer parent, LayerSpec spec)
        {
            int index = doc.Layers.FindByFullPath(FullPath(spec.Name), -1);
            // An existing layer is returned as is; its colours and weights are left to
            // UpdatePlotStyles. A deleted one is replaced by a new layer.
            if (index >= 0 && !doc.Layers[index].IsDeleted)
            {
                return index;
            }

            // Adopt a layer with the older name: rename it and move it under the parent without
            // deleting existing geometry.
            int legacyIndex = spec.LegacyName != null
                ? doc.Layers.FindByFullPath(spec.LegacyName, -1) : -1;
            if (legacyIndex >= 0)
            {
                var legacy = doc.Layers[legacyIndex];
                // Renaming in place keeps the layer index, so objects on the older layer stay on
                // it.
                legacy.Name = spec.Name;
                legacy.ParentLayerId = parent.Id;
                // If the rename or move is rejected, a fresh layer is created instead and the
                // older one is left as it was.
                if (doc.Layers.Modify(legacy, legacyIndex, true)) return legacyIndex;
            }

            // Only new layers get the display colour; adopted layers keep their own and receive
            // plot settings later.
            var layer = new Layer { Name = spec.Name, ParentLayerId = parent.Id, Color = spec.Color, PlotColor = spec.PlotColor, PlotWeight = spec.PlotWeightMm };
            return doc.Layers.Add(layer);
        }

        /// <summary>
        /// Raising this value makes every document rewrite its standard plot colours and weights
        /// once on next use.
        /// </summary>
        private const int PlotStyleVersion = 3;
        private const string PlotStyleVersionKey = "RhinoRebar_LayerPlotStyleVersion";

        /// <summary>
        /// Ensures the standard hierarchy exists: reuses an existing or adopted layer when present,
        /// otherwise creates it, then updates the plot styles.
        /// </summary>
        public static void EnsureLayers(RhinoDoc doc)
        {
            if (doc == null) return;
            var parent = GetOrCreateParent(doc);
            if (parent == null) return;

            foreach (var spec in Specs)
            {
                GetOrCreateSublayer(doc, parent, spec);
            }

            UpdatePlotStyles(doc);
        }

        private static void UpdatePlotStyles(RhinoDoc doc)
        {
            // A stored version at or above the current one skips the pass, so user edits to plot
            // settings survive after the first run.
            if (int.TryParse(doc.Strings.GetValue(PlotStyleVersionKey), out int currentVersion) &&
                currentVersion >= PlotStyleVersion)
            {
                return;
            }

            foreach (var spec in Specs)
            {
                int index = doc.Layers.FindByFullPath(FullPath(spec.Name), -1);
                if (index >= 0 && !doc.Layers[index].IsDeleted)
                {
                    var layer = doc.Layers[index];
                    // Colours are compared by ARGB value, not by Color equality, so a named colour
                    // and the same RGB count as equal.
                    bool changed = layer.PlotColor.ToArgb() != spec.PlotColor.ToArgb() ||
                                   Math.Abs(layer.PlotWeight - spec.PlotWeightMm) >= 1e-9;
                    if (changed)
                    {
                        layer.PlotColor = spec.PlotColor;
                        layer.PlotWeight = spec.PlotWeightMm;
                        doc.Layers.Modify(layer, index, true);
                    }
                }
            }
            // The version is stored even when a layer was missing or deleted, so that layer is not
            // revisited later.
            doc.Strings.SetString(PlotStyleVersionKey, PlotStyleVersion.ToString());
        }

        /// <summary>
        /// Returns the index of the standard layer for a rebar shape.
        /// </summary>
        public static int GetLayerForShape(RhinoDoc doc, RebarShapeType shapeType)
        {
            switch (shapeType)
            {
                case RebarShapeType.Stirrup:
                case RebarShapeType.CircularStirrup:
                    return GetLayerIndex(doc, StirrupLayer);
                case RebarShapeType.Longitudinal:
                case RebarShapeType.CircularBars:
                    return GetLayerIndex(doc, SectionLayer);
                case RebarShapeType.FreeBar:
                // FreeBar and any shape not listed fall through to the general rebar layer.
                default:
                    return GetLayerIndex(doc, RebarLayer);
            }
        }

        /// <summary>
        /// Creates the rr standard hierarchy if it is missing and returns the index of the requested
        /// sublayer. Callers pass one of the public constants, so an unavailable/unknown layer simply
        /// falls back to the current layer instead of throwing.
        /// </summary>
        public static int GetLayerIndex(RhinoDoc doc, string layerName)
        {
            // A null document returns index 0, not the current layer.
            if (doc == null) return 0;

            int index = doc.Layers.FindByFullPath(FullPath(layerName), -1);
            if (index >= 0 && !doc.Layers[index].IsDeleted)
            {
                // Each successful lookup also runs the one-time plot-style pass, so older
                // documents are upgraded on first use.
                UpdatePlotStyles(doc);
                return index;
            }

            EnsureLayers(doc);
            index = doc.Layers.FindByFullPath(FullPath(layerName), -1);
            // If creation still failed, new objects land on the current layer rather than
            // throwing.
            return index >= 0 ? index : doc.Layers.CurrentLayerIndex;
        }
    }
}
