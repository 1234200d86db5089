/*
 * Turns a selected rebar into a flat pull-out bending sketch, placed where the user clicks. The
 * command reads the bar's metadata and turns away section bars and linked drawings. It then
 * rebuilds the bar's centerline through RebarUpdater and previews a moving copy while a point is
 * picked. CreatePullOutDiagram is public and static, so callers can also pass a layout viewport,
 * style and scale. It copies, scales and moves the centerline, then adds it with segment-length
 * labels and a total-length caption in one new group. Each added object is tagged with the bar's
 * group id through SetSketchAssociation and placed through DrawingSpace.
 */
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Core;
using RhinoRebar.Licensing;

namespace RhinoRebar.Commands
{
    public class CmdPullOutSketch : LicensedCommand
    {
        public override string EnglishName => "rrPullOut";

        /// <summary>
        /// Returns Failure when the curve carries no rebar metadata or its shape cannot be rebuilt,
        /// and Nothing for section or linked bars. When the user cancels either pick, it returns
        /// that pick's own result.
        /// </summary>
        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. Select RebarCurve
            var go = new GetObject();
            go.SetCommandPrompt("Select rebar to generate pull-out bending sketch");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;

            if (go.Get() != GetResult.Object)
                return go.CommandResult();

            var obj = go.Object(0).Object();
            if (!RebarMetadata.TryReadFrom(obj, out var meta))
            {
                RhinoApp.WriteLine("Selected curve is not a RhinoRebar object.");
                return Result.Failure;
            }

            if (meta.IsSectionBar)
            {
                RhinoApp.WriteLine("RhinoRebar: a pull-out sketch is not available for longitudinal bars. They are drawn in section, so there is no bending shape to draw.");
                return Result.Nothing;
            }

            // A linked drawing bar carries identical metadata, but the bar's geometry
            // lives on the master.
            if (meta.IsLinked)
            {
                var master = RebarLinks.FindMaster(doc, meta);
                RhinoApp.WriteLine($"RhinoRebar: this is a linked drawing of bar [{master?.Mark ?? meta.Mark}]. Draw the pull-out sketch from the master bar, which has the bar's geometry.");
                return Result.Nothing;
            }

            // Build shape to get top-down centerline
            var rebarObjs = RebarUpdater.FindObjectsByRebarGroupId(doc, meta.RebarGroupId);
            // The centerline comes from the metadata and every object sharing the group id, not
            // from the selected curve's geometry.
            var shapeResult = RebarUpdater.BuildShapeForMetadata(doc, meta, rebarObjs);
            // An invalid result counts as missing, and its Error text is reported below.
            var centerline = shapeResult != null && shapeResult.IsValid ? shapeResult.Centerline : null;

            if (centerline == null)
            {
                RhinoApp.WriteLine($"RhinoRebar: no pull-out sketch for bar [{meta.Mark}]: {shapeResult?.Error ?? "its geometry could not be rebuilt."}");
                return Result.Failure;
            }

            // 2. Pick insertion point (defaults to the middle of the shape)
            var bbox = centerline.GetBoundingBox(true);
            // The preview and CreatePullOutDiagram use the same centre-or-start rule, so at scale
            // 1 the sketch lands exactly where the preview showed it.
            var sourceOrigin = bbox.IsValid ? bbox.Center : centerline.PointAtStart;

            var gp = new GetPullOutPoint(centerline, sourceOrigin);
            gp.SetCommandPrompt("Pick placement point for pull-out sketch");
            if (gp.Get() != GetResult.Point)
                return gp.CommandResult();

            var insertionPoint = gp.Point();

            // 3. Create sketch
            uint undo = doc.BeginUndoRecord("Create RhinoRebar Pull-Out Sketch");
            try
            {
                CreatePullOutDiagram(doc, meta, centerline, insertionPoint);
                doc.Views.Redraw();
            }
            finally
            {
                if (undo > 0)
                    doc.EndUndoRecord(undo);
            }

            return Result.Success;
        }

        public static void CreatePullOutDiagram(
            RhinoDoc doc,
            RebarMetadata meta,
            Curve centerline,
            Point3d insertionPoint,
            DimensionStyle style = null,
            System.Guid pageViewportId = default,
            double sketchScale = 1.0)
        {
            // Invalid input adds nothing and reports nothing.
            if (doc == null || meta == null || centerline == null || !insertionPoint.IsValid)
                return;

            // On a layout the diagram lives in that viewport's own page space and uses a
            // 1:1 dimension style. Off the layout the model-document style applies.
            bool onLayout = pageViewportId != System.Guid.Empty;
            // A style passed in always wins. Otherwise a layout uses a 1:1 style and model space
            // uses the document's current annotation style.
            style = style ?? (onLayout ? AnnotationScales.GetOrCreateStyle(doc, 1.0) : AnnotationScales.CurrentStyle(doc));

            // sketchScale is one number applied identically to X and Y.
            if (sketchScale <= 0.0 || double.IsNaN(sketchScale))
                sketchScale = 1.0;

            var bbox = centerline.GetBoundingBox(true);
            var currentCenter = bbox.IsValid ? bbox.Center : centerline.PointAtStart;
            var translation = insertionPoint - currentCenter;

            // Put it at the insertion point. Scaling is a separate transform about the
            // original bbox centre, applied before the translation.
            var diagram = centerline.DuplicateCurve();
            // A factor of effectively 1 skips the scale transform.
            if (System.Math.Abs(sketchScale - 1.0) > 1e-9)
                diagram.Transform(Transform.Scale(currentCenter, sketchScale));
            diagram.Transform(Transform.Translation(translation));
            // The association records the unscaled centerline length, not the drawn length.
            RebarMetadata.SetSketchAssociation(diagram, meta.RebarGroupId, insertionPoint, centerline.GetLength());

            // Create layer / group
            var layerRebarIdx = LayerManager.GetLayerIndex(doc, LayerManager.RebarLayer);
            var layerAnnIdx = LayerManager.GetLayerIndex(doc, LayerManager.TextLayer);

            // The curve and all its labels join this one group, so they select and move together.
            int groupIdx = doc.Groups.Add();

            // Add the centerline
            var attrCurve = new ObjectAttributes
            {
                LayerIndex = layerRebarIdx,
                Name = "PullOut_" + meta.Mark,
                PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject,
                PlotWeight = LayerManager.PullOutPlotWeightMm
            };
            attrCurve.AddToGroup(groupIdx);
            PlaceOnLayout(attrCurve, pageViewportId);

            var curveId = doc.Objects.AddCurve(diagram, attrCurve);
            DrawingSpace.Keep(doc, curveId, pageViewportId);

            // --- Segment Dimensions ---
            double mmToModel = RebarUnits.MmToModel(doc) * sketchScale;

            // On a layout the text heights are page millimetres; off a layout they come
            // from the dimension style.
            double pageUnitsPerMm = onLayout ? PageUnitsPerMm(doc) : 0.0;
            double pageSegmentText = AnnotationScales.PaperTextHeightMm * pageUnitsPerMm;
            double pageLabelText = AnnotationScales.PaperTextHeightMm * pageUnitsPerMm;
            // The offset is the page text height on a layout, or the paper text height converted
            // to model units by the style's scale.
            double segTextOffset = onLayout
                ? pageLabelText
                : AnnotationScales.PaperToModel(doc, AnnotationScales.PaperTextHeightMm, AnnotationScales.ScaleOf(style));
            var segments = diagram.DuplicateSegments();
            if (segments != null && segments.Length > 0)
            {
                for (int i = 0; i < segments.Length; i++)
                {
                    var segCurve = segments[i];
                    double len = segCurve.GetLength();
                    // Lengths are rounded to whole millimetres, and any segment under 20 mm gets
                    // no label.
                    double segmentMm = System.Math.Round(len / mmToModel, 0);
                    if (segmentMm < 20)
                        continue;

                    var midPt = segCurve.PointAtNormalizedLength(0.5);
                    var textPlane = Plane.WorldXY;
                    // The label sits 0.6 offsets above the midpoint in world Y, whatever the
                    // segment's direction.
                    textPlane.Origin = midPt + new Vector3d(0, segTextOffset * 0.6, 0);

                    var segText = AnnotationScales.CreateText(
                        $"{segmentMm:0}",
                        textPlane,
                        style,
                        TextJustification.MiddleCenter,
                        0.8);

                    if (segText != null)
                    {
                        // On a layout, the height is forced to 80% of the page text height.
                        if (onLayout)
                            segText.TextHeight = pageSegmentText * 0.8;
                        // Labels store length 0.0; only the curve carries the centerline length.
                        RebarMetadata.SetSketchAssociation(segText, meta.RebarGroupId, insertionPoint, 0.0);

                        var attrSeg = new ObjectAttributes
                        {
                            LayerIndex = layerAnnIdx,
                            Name = "PullOutSeg_" + meta.Mark
                        };
                        attrSeg.AddToGroup(groupIdx);
                        PlaceOnLayout(attrSeg, pageViewportId);
                        DrawingSpace.Keep(doc, doc.Objects.AddText(segText, attrSeg), pageViewportId);
                    }
                }
            }

            // --- Total length caption ---
            double totalLenModel = meta.TotalLength;

            var segBbox = diagram.GetBoundingBox(true);
            Point3d labelPt;
            if (segBbox.IsValid)
            {
                // The caption is centred under the diagram's lowest point, 1.6 offsets below it,
                // on Z = 0.
                labelPt = new Point3d(
                    segBbox.Center.X,
                    segBbox.Min.Y - segTextOffset * 1.6,
                    0);
            }
            else
            {
                // Without a valid box, the caption falls back to 2 offsets below the insertion
                // point.
                labelPt = insertionPoint - new Vector3d(0, segTextOffset * 2.0, 0);
            }

            var labelPlane = Plane.WorldXY;
            labelPlane.Origin = labelPt;

            var totalText = AnnotationScales.CreateText(
                $"[{meta.Mark}] Ø{meta.Diameter} L={totalLenModel:0}",
                labelPlane,
                style,
                TextJustification.TopCenter,
                1.0);

            if (totalText != null)
            {
                if (onLayout)
                    totalText.TextHeight = pageLabelText;
                RebarMetadata.SetSketchAssociation(totalText, meta.RebarGroupId, insertionPoint, 0.0);

                var attrLabel = new ObjectAttributes
                {
                    LayerIndex = layerAnnIdx,
                    Name = "PullOutLabel_" + meta.Mark
                };
                attrLabel.AddToGroup(groupIdx);
                PlaceOnLayout(attrLabel, pageViewportId);
                DrawingSpace.Keep(doc, doc.Objects.AddText(totalText, attrLabel), pageViewportId);
            }
        }

        /// <summary>
        /// A point getter that draws an unscaled copy of the centerline during picking, shifted so
        /// _sourceOrigin follows the cursor.
        /// </summary>
        private sealed class GetPullOutPoint : GetPoint
        {
            private readonly Curve _centerline;
            private readonly Point3d _sourceOrigin;

            public GetPullOutPoint(Curve centerline, Point3d sourceOrigin)
            {
                _centerline = centerline;
                _sourceOrigin = sourceOrigin;
            }

            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);

                var previewCurve = _centerline.DuplicateCurve();
                // A fresh duplicate each frame leaves _centerline untransformed for the next frame
                // and for later use.
                previewCurve.Transform(Transform.Translation(e.CurrentPoint - _sourceOrigin));
                e.Display.DrawCurve(previewCurve, Color.FromArgb(40, 220, 120), 2);
            }
        }

        /// <summary>
        /// Called on every attribute set before its object is added; DrawingSpace.Keep then follows
        /// each add.
        /// </summary>
        private static void PlaceOnLayout(ObjectAttributes attr, System.Guid pageViewportId)
        {
            DrawingSpace.Apply(attr, pageViewportId);
        }

        /// <summary>
        /// Page units per millimetre for this document. Falls back to 1.0 if the unit
        /// scale is zero, negative, NaN or infinite.
        /// </summary>
        private static double PageUnitsPerMm(RhinoDoc doc)
        {
            // Gives millimetres expressed in page units. Example: with inch pages, 1 mm is 1/25.4
            // ≈ 0.03937 page units.
            double factor = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.PageUnitSystem);
            return factor > 0.0 && !double.IsNaN(factor) && !double.IsInfinity(factor) ? factor : 1.0;
        }
    }
}
