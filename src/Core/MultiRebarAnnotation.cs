#nullable enable
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoRebar.Core
{
    /// <summary>
    /// Dimension and tag for a rebar set measured between two or more bars.
    /// The set is a chain of <see cref="LinearDimension"/> parts plus a leader
    /// carrying the bar text.  Each part carries a user dictionary that ties it to
    /// its rebar group, so the annotation can be found again and redrawn when the
    /// bars change.
    /// </summary>
    public static class MultiRebarAnnotation
    {
        #region constants and records

        public const string DictionaryKey = "RhinoRebar_DistData";

        // An arrow closer than this fraction to an end of the chain does not split it.
        private const double MinInnerParam = 0.02;

        /// <summary>
        /// The centres of the first and last bar sections that are circles.  False
        /// when fewer than two are found or when they coincide.
        /// </summary>
        public static bool TryGetBarEnds(IEnumerable<Curve> barCurves,
            out Point3d start, out Point3d end)
        {
            start = Point3d.Unset;
            end   = Point3d.Unset;

            var ends = new List<Point3d>();
            foreach (var crv in barCurves ?? Enumerable.Empty<Curve>())
            {
                if (crv != null && crv.TryGetCircle(out var c)) ends.Add(c.Center);
            }
            // At least two circular bar sections are needed to define a chain; other curves are
            // ignored.
            if (ends.Count < 2) return false;

            start = ends[0];
            end   = ends[ends.Count - 1];
            // Coinciding first and last centres would give a zero-length chain, so they are
            // rejected.
            return start.DistanceTo(end) > RhinoMath.SqrtEpsilon;
        }

        #endregion

        #region geometry

        /// <summary>
        /// The dimension chain, split at the arrow point when the arrow lies inside
        /// the run.
        /// </summary>
        public static List<LinearDimension> CreateDimensions(Layout layout,
            DimensionStyle? style)
        {
            var dims = new List<LinearDimension>();
            if (style == null) return dims;

            // The value text sits midway along the dimension line.
            Point3d textPoint = layout.LinePoint(0.5);

            // The ticks are the chain's start, the arrow point when it lies inside, and the end,
            // giving one part or two.
            var ticks = new List<Point3d>{ layout.Start };
            if (layout.HasInnerTick) ticks.Add(layout.PointOnBars(layout.ArrowParam));
            ticks.Add(layout.End);

            for (int i = 0; i + 1 < ticks.Count; i++)
            {
                var dim = LinearDimension.Create(AnnotationType.Aligned, style,
                    layout.Plane, layout.Plane.XAxis, ticks[i], ticks[i + 1], textPoint, 0.0);
                if (dim == null) continue;
                dim.DimensionStyleId = style.Id;
                // A single space is used as the text, a non-empty blank that shows no value text
                // on the dimension.
                dim.PlainText        = " ";
                dims.Add(dim);
            }
            return dims;
        }

        /// <summary>
        /// A two-point leader from the arrow point to the landing, carrying the tag text.
        /// </summary>
        public static Leader? CreateLeader(Layout layout, string text, DimensionStyle? style)
        {
            // Without a valid landing point there is no second leader point, so no leader is made.
            if (style == null || !layout.Landing.IsValid) return null;
            Point3d arrow = layout.ArrowPoint;
            Plane plane  = layout.TextPlane.IsValid ? layout.TextPlane : layout.Plane;
            // The leader plane is moved to the arrow point while keeping the axes of the stored
            // text plane.
            plane.Origin = arrow;
            var leader = Leader.Create(text, plane, style, new[] { arrow, layout.Landing });
            if (leader != null) leader.DimensionStyleId = style.Id;
            return leader;
        }

        #endregion

        #region creation

        /// <summary>
        /// Adds the dimension chain and the tag leader for a multi-bar selection.
        /// The parts share one annotation id so that a later operation can find them
        /// all and redraw them as one.
        /// </summary>
        public static bool Add(RhinoDoc doc, RebarMetadata meta, Layout layout,
            DimensionStyle? dimStyle, DimensionStyle? tagStyle)
        {
            if (doc == null || meta == null) return false;

            var attr = new ObjectAttributes
            {
                LayerIndex = LayerManager.GetLayerIndex(doc, LayerManager.TextLayer),
                Name       = "RebarMulti_" + meta.Mark
            };
            return AddParts(doc, meta, layout, layout.Start, layout.End,
                dimStyle, tagStyle, attr, Guid.NewGuid(), -1);
        }

        private static bool AddParts(RhinoDoc doc, RebarMetadata meta, Layout layout,
            Point3d barStart, Point3d barEnd,
            DimensionStyle? dimStyle, DimensionStyle? tagStyle,
            ObjectAttributes template, Guid annotationId, int groupIndex)
        {
            var dims   = CreateDimensions(layout, dimStyle);
            var leader = CreateLeader(layout, meta.FormatTagText(), tagStyle);
            // Nothing is added unless both the chain and the leader could be built, so a partial
            // annotation is never started.
            if (dims.Count == 0 || leader == null) return false;

            // A new group holds the parts together so the dimension line and the tag
            // are selected and moved alike.
            if (groupIndex < 0) groupIndex = doc.Groups.Add();

            bool ok = true;
            RebarUpdater.RunLocked(() =>
            {
                for (int i = 0; i < dims.Count; i++)
                {
                    SetAssociation(dims[i], meta.RebarGroupId, annotationId,
                        layout, barStart, barEnd, i);
                    // ok is combined with &=, so every part is still added after a failure and the
                    // result is false if any add failed.
                    ok &= DrawingSpace.Keep(doc, doc.Objects.AddLinearDimension(
                        dims[i], NewAttributes(template, groupIndex)), template) != Guid.Empty;
                }

                SetAssociation(leader, meta.RebarGroupId, annotationId,
                    layout, barStart, barEnd, -1);
                ok &= DrawingSpace.Keep(doc, doc.Objects.AddLeader(
                    leader, NewAttributes(template, groupIndex)), template) != Guid.Empty;
            });
            return ok;
        }

        private static ObjectAttributes NewAttributes(ObjectAttributes template, int groupIndex)
        {
            var attr = template.Duplicate();
            // The object id is cleared so each added part gets its own id instead of the
            // template's.
            attr.ObjectId = Guid.Empty;
            // Group membership is reset so each part belongs only to the annotation's group.
            attr.RemoveFromAllGroups();
            if (groupIndex >= 0) attr.AddToGroup(groupIndex);
            return attr;
        }

        #endregion

        #region user data

        /// <summary>
        /// Stores on a part which rebar group and annotation it belongs to, its place
        /// in the chain, and the layout it was drawn from, so that it can be redrawn
        /// when the bars change.
        /// </summary>
        private static void SetAssociation(GeometryBase geom, Guid rebarGroupId,
            Guid annotationId, Layout layout, Point3d barStart, Point3d barEnd, int dimIndex)
        {
            var data = new ArchivableDictionary();
            data.Set("TargetRebarGroupId", rebarGroupId);
            data.Set("AnnotationId",       annotationId);
            data.Set("DimIndex",           dimIndex);
            data.Set("FromBars",           layout.FromBars);
            data.Set("ArrowParam",         layout.ArrowParam);
            // A NaN BarAlong is not stored; reading it back gives NaN as the default again.
            if (!double.IsNaN(layout.BarAlong)) data.Set("BarAlong", layout.BarAlong);

            // The bar ends this was drawn against.
            data.Set("BarStart", barStart);
            data.Set("BarEnd",   barEnd);

            // Where the ends were drawn, and what they are anchored to.
            data.Set("DrawnStart", layout.Start);
            data.Set("DrawnEnd",   layout.End);
            if (layout.StartAnchor != null) data.Set("StartAnchor", layout.StartAnchor.ToDictionary());
            if (layout.EndAnchor   != null) data.Set("EndAnchor",   layout.EndAnchor.ToDictionary());
            geom.UserDictionary.Set(DictionaryKey, data);
        }

        /// <summary>The bar group this geometry belongs to, if it is part of one.</summary>
        public static bool TryGetAssociation(GeometryBase? geom, out Guid targetRebarGroupId)
        {
            targetRebarGroupId = Guid.Empty;
            if (geom == null || !geom.HasUserData || geom.UserDictionary == null
                || !geom.UserDictionary.TryGetDictionary(DictionaryKey, out var data)
                || data == null)
                return false;
            targetRebarGroupId = data.GetGuid("TargetRebarGroupId", Guid.Empty);
            return targetRebarGroupId != Guid.Empty;
        }

        public static bool TryGetAnnotationId(GeometryBase? geom, out Guid annotationId)
        {
            annotationId = Guid.Empty;
            if (geom == null || !geom.HasUserData || geom.UserDictionary == null
                || !geom.UserDictionary.TryGetDictionary(DictionaryKey, out var data)
                || data == null)
                return false;
            annotationId = data.GetGuid("AnnotationId", Guid.Empty);
            return annotationId != Guid.Empty;
        }

        /// <summary>
        /// Points an annotation's user data at the copy of its bars.  Stored points
        /// are shifted by <paramref name="delta"/>; an anchor on a copied rebar group
        /// follows to the copy, any other anchor is dropped.
        /// </summary>
        public static void Relink(GeometryBase? geom, Guid newRebarGroupId, Vector3d delta,
            IReadOnlyDictionary<Guid, Guid>? newGroupIds = null)
        {
            if (geom == null || !geom.HasUserData || geom.UserDictionary == null
                || !geom.UserDictionary.TryGetDictionary(DictionaryKey, out var data)
                || data == null)
                return;

            // The clone is edited and stored back, so keys not handled here carry over unchanged
            // to the copy.
            var copy = data.Clone();
            copy.Set("TargetRebarGroupId", newRebarGroupId);

            var barStart = data.GetPoint3d("BarStart", Point3d.Unset);
            var barEnd   = data.GetPoint3d("BarEnd",   Point3d.Unset);
            if (barStart.IsValid) copy.Set("BarStart", barStart + delta);
            if (barEnd.IsValid)   copy.Set("BarEnd",   barEnd   + delta);

            // The drawn ends move with the copy.
            foreach (string key in new[] { "DrawnStart", "DrawnEnd" })
            {
                var p = data.GetPoint3d(key, Point3d.Unset);
                if (p.IsValid) copy.Set(key, p + delta);
            }

            // A reference held on a bar follows the shift with it: the copied bar
            // carries the anchor with it.
            foreach (string key in new[] { "StartAnchor", "EndAnchor" })
            {
                var anchor = Anchor.FromDictionary(data, key);
                // Each anchor is removed first and written back only when its rebar group has a
                // copy, so an anchor on an uncopied object is dropped.
                copy.Remove(key);
                if (anchor != null && anchor.RebarGroupId != Guid.Empty
                    && newGroupIds != null
                    && newGroupIds.TryGetValue(anchor.RebarGroupId, out var moved))
                {
                    var m = anchor.Clone();
                    m.RebarGroupId = moved;
                    // The copied bar has a new object id, so the anchor is later found through its
                    // group and index instead.
                    m.ObjectId     = Guid.Empty;
                    m.Point        = anchor.Point + delta;
                    copy.Set(key, m.ToDictionary());
                }
            }

            geom.UserDictionary.Set(DictionaryKey, copy);
        }

        #endregion

        #region sync

        /// <summary>The dimension parts that belong to one bar group.</summary>
        private static List<Parts> FindParts(RhinoDoc doc, Guid rebarGroupId)
        {
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true,
                ObjectTypeFilter = ObjectType.Annotation
            };

            // Parts are grouped by annotation id and first document group, so a copied annotation
            // that keeps the same id but sits in another group is handled separately.
            var map = new Dictionary<(Guid annotationId, int groupIndex), Parts>();
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                var geom = obj.Geometry;
                if (!TryGetAssociation(geom, out var target)) continue;
                // An empty rebar group id collects the parts of every group.
                if (rebarGroupId != Guid.Empty && target != rebarGroupId) continue;
                if (!geom.UserDictionary.TryGetDictionary(DictionaryKey, out var data)
                    || data == null)
                    continue;

                var groups = obj.Attributes.GetGroupList();
                var key    = (data.GetGuid("AnnotationId", Guid.Empty),
                              groups != null && groups.Length > 0 ? groups[0] : -1);
                if (!map.TryGetValue(key, out var parts))
                {
                    parts = new Parts { TargetRebarGroupId = target };
                    map[key] = parts;
                }

                if (geom is LinearDimension dim)
                {
                    // A part missing DimIndex takes its arrival order as its place in the chain.
                    parts.Dimensions.Add((obj, dim, data.GetInteger("DimIndex", parts.Dimensions.Count)));
                    parts.Data = data;
                }
                else if (geom is Leader)
                {
                    parts.LeaderObject = obj;
                    // The leader's data is used only when no dimension has supplied data, since
                    // dimension data is preferred.
                    parts.Data         = parts.Data ?? data;
                }
            }

            return map.Values.ToList();
        }

        /// <summary>
        /// Brings the annotation of one bar group up to the bars' new shape.
        /// </summary>
        internal static void UpdateForBar(RhinoDoc? doc, RebarMetadata? meta, RebarShapeResult? shape)
        {
            if (doc == null || meta == null) return;

            var barsById = new Dictionary<Guid, (RebarMetadata meta, List<Curve> curves)>();
            // The supplied shape curves are used instead of the document's, as the document
            // objects may not yet hold the new shape.
            barsById[meta.RebarGroupId] = (meta, shape?.DisplayCurves?.ToList() ?? new List<Curve>());
            Sync(doc, new HashSet<Guid>(),
                new HashSet<Guid> { meta.RebarGroupId }, new HashSet<Guid>(), barsById);
        }

        /// <summary>The centre of the bounding box of a bar group's curves.</summary>
        public static Point3d BarCentre(IEnumerable<Curve> barCurves)
        {
            var bb = BoundingBox.Empty;
            foreach (var crv in barCurves ?? Enumerable.Empty<Curve>())
                if (crv != null) bb.Union(crv.GetBoundingBox(true));
            return bb.IsValid ? bb.Center : Point3d.Unset;
        }

        /// <summary>
        /// Brings every annotation belonging to the changed bar groups, or anchored to
        /// the changed objects, or edited by the user, up to the current bar geometry.
        /// </summary>
        public static void FollowBars(RhinoDoc? doc, IEnumerable<Guid> modifiedIds,
            ICollection<Guid>? editedAnnotationIds)
        {
            if (doc == null || modifiedIds == null) return;

            var ids    = new HashSet<Guid>(modifiedIds);
            var groups = new HashSet<Guid>();
            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj != null && RebarMetadata.TryReadFrom(obj, out var meta)
                    && meta.RebarGroupId != Guid.Empty)
                    groups.Add(meta.RebarGroupId);
            }
            var edited = editedAnnotationIds ?? new HashSet<Guid>();

            // Redrawing replaces document objects; running locked keeps those changes from
            // starting another sync.
            RebarUpdater.RunLocked(() =>
            {
                Sync(doc, ids, groups, edited, new Dictionary<Guid, (RebarMetadata meta, List<Curve> curves)>());
            });
        }

        private static void Sync(RhinoDoc doc, HashSet<Guid> changedIds,
            HashSet<Guid> changedGroupIds, ICollection<Guid> editedIds,
            Dictionary<Guid, (RebarMetadata meta, List<Curve> curves)> barsById)
        {
            foreach (var parts in FindParts(doc, Guid.Empty))
            {
                // Parts of a changed bar group or edited by the user are always refreshed.
                bool edited = changedGroupIds.Contains(parts.TargetRebarGroupId)
                           || parts.Objects.Any(o => editedIds.Contains(o.Id));
                // Parts not tied to a changed group may still need redrawing when one of their
                // anchors sits on a changed object or group.
                bool anchored = edited || parts.IsAnchoredTo(changedIds, changedGroupIds);
                if (!anchored) continue;

                // Bar geometry is looked up once per group and cached in barsById for the other
                // annotations of the same group.
                if (!barsById.TryGetValue(parts.TargetRebarGroupId, out var bars))
                {
                    var objs = RebarUpdater.FindObjectsByRebarGroupId(doc, parts.TargetRebarGroupId);
                    // A group with no remaining objects or unreadable metadata is skipped, leaving
                    // its annotation as it is.
                    if (objs.Count == 0 || !RebarMetadata.TryReadFrom(objs[0], out var m)) continue;
                    bars = (m, objs.Select(o => o.Geometry as Curve).Where(c => c != null).ToList()!);
                    barsById[parts.TargetRebarGroupId] = bars;
                }

                RefreshParts(doc, bars.meta, parts, bars.curves, editedIds);
            }
        }

        private static void RefreshParts(RhinoDoc doc, RebarMetadata meta,
            Parts parts, List<Curve> curves, ICollection<Guid> editedIds)
        {
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);

            var layout = parts.ReadLayout();
            if (layout == null)
            {
                // A chain whose layout cannot be read still has its tag text refreshed.
                UpdateText(doc, meta, parts);
                return;
            }
            var updated = layout.Clone();

            // The bar ends this was last drawn against.
            var drawnStart = parts.Data?.GetPoint3d("BarStart", layout.Start) ?? layout.Start;
            var drawnEnd   = parts.Data?.GetPoint3d("BarEnd",   layout.End)   ?? layout.End;

            bool changed = ApplyDimensionEdits(doc, meta, parts, layout, updated, curves, editedIds, tol);

            // An annotation drawn from the bars of a longitudinal rebar follows its
            // end bars.
            if (updated.FromBars
                && meta.GetShapeTypeEnum() == RebarShapeType.Longitudinal
                && TryGetBarEnds(curves, out var newStart, out var newEnd))
            {
                // The chain keeps its distance from the bar ends it was drawn against.
                var nudge = updated.Start - drawnStart;
                // A redraw is needed only when either end bar has moved by more than the
                // tolerance; smaller moves keep the existing parts.
                bool moved = newStart.DistanceTo(drawnStart) > tol
                          || newEnd.DistanceTo(drawnEnd) > tol;
                if (moved)
                {
                    var redone = updated.Clone();
                    if (redone.SetEnds(newStart + nudge, newEnd + nudge, layout.Plane.ZAxis))
                    {
                        // SetEnds rebuilds the plane from the new axis, so its lateral axis can
                        // flip to the other side; negating the offset keeps the dimension line on
                        // the side it was drawn.
                        if (redone.Plane.YAxis * layout.Plane.YAxis < 0)
                            redone.Offset = -redone.Offset;
                        updated = redone;
                        // The new bar ends become the stored reference, so the next comparison
                        // measures from where the chain now stands.
                        drawnStart = newStart;
                        drawnEnd   = newEnd;
                        changed = true;
                    }
                }
            }
            else if (!updated.FromBars)
            {
                var moved = updated.Clone();
                var start = updated.Start;
                var end   = updated.End;
                // A non-short-circuit | is used so that both anchors are followed and both
                // updated, even when the start anchor has already moved.
                bool anchored = FollowAnchor(doc, ref moved.StartAnchor, ref start, tol)
                              | FollowAnchor(doc, ref moved.EndAnchor,   ref end,   tol);
                if (anchored && moved.SetEnds(start, end, layout.Plane.ZAxis))
                {
                    // The rebuilt plane's lateral axis may point the other way; negating the
                    // offset keeps the dimension line on the same side of the bars.
                    if (moved.Plane.YAxis * layout.Plane.YAxis < 0) moved.Offset = -moved.Offset;
                    // The arrow stays at the same point on the bars.
                    moved.ArrowParam = moved.ParamOf(layout.PointOnBars(layout.ArrowParam));
                    updated          = moved;
                    changed          = true;
                }

                // A value measured from the bars also stays in step when the run
                // lengthens: it keeps its distance along from the middle of the bars.
                if (!double.IsNaN(updated.BarAlong) && updated.Length > 0)
                {
                    var centre = BarCentre(curves);
                    if (centre.IsValid)
                    {
                        // The arrow fraction is the centre's distance along plus the stored
                        // BarAlong, divided by the run length and clamped to 0..1; with the centre
                        // at 400 along, BarAlong 100 and length 1000, it is 0.5.
                        double param = Math.Max(0.0, Math.Min(1.0,
                            (updated.AlongOf(centre) + updated.BarAlong) / updated.Length));
                        // The arrow is moved only when the shift along the line exceeds the
                        // tolerance, so repeated syncs do not redraw for rounding noise.
                        if (Math.Abs(param - updated.ArrowParam) * updated.Length > tol)
                        {
                            updated.ArrowParam = param;
                            changed = true;
                        }
                    }
                }
            }

            // Without a geometric change only the tag text is refreshed, which keeps the dimension
            // objects and their ids unchanged.
            if (changed) Redraw(doc, meta, parts, updated, drawnStart, drawnEnd);
            else UpdateText(doc, meta, parts);
        }

        /// <summary>
        /// Moves an end by as much as the object it is anchored to has moved.
        /// </summary>
        private static bool FollowAnchor(RhinoDoc doc, ref Anchor? anchor, ref Point3d end, double tol)
        {
            if (anchor == null) return false;
            var at = anchor.Evaluate(doc);
            if (!at.IsValid || at.DistanceTo(anchor.Point) <= tol) return false;

            end    = end + (at - anchor.Point);
            anchor = anchor.Clone();
            anchor.Point = at;
            return true;
        }

        /// <summary>
        /// Reads the user's edits of the dimensions into the updated layout.  True
        /// when the parts need redrawing.
        /// </summary>
        private static bool ApplyDimensionEdits(RhinoDoc doc, RebarMetadata meta,
            Parts parts, Layout layout, Layout updated,
            List<Curve> curves, ICollection<Guid> editedIds, double tol)
        {
            var dims = parts.Dimensions.Where(d => editedIds.Contains(d.obj.Id)).ToList();
            if (dims.Count == 0) return false;

            bool changed = false;

            // Every dimension of the chain is drawn at one offset, so a difference
            // between their offsets is a drag of the line; the edited one sets it.
            var offsets = new List<double>();
            foreach (var (_, dim, _) in parts.Dimensions)
                if (dim.Get3dPoints(out _, out _, out var defPt, out _, out _, out _))
                    offsets.Add(layout.OffsetOf(defPt));
            // At least two parts are needed to see a disagreement; a single-part chain never takes
            // its offset from here.
            if (offsets.Count >= 2 && offsets.Max() - offsets.Min() > tol
                && dims[0].dim.Get3dPoints(out _, out _, out var pt, out _, out _, out _))
            {
                updated.Offset = layout.OffsetOf(pt);
                changed = true;
            }

            // A chain whose inner tick has come apart needs redrawing.
            var ordered = parts.Dimensions.OrderBy(d => d.index).ToList();
            if (ordered.Count >= 2
                && ordered[0].dim.Get3dPoints(out _, out var first, out _, out _, out _, out _)
                && ordered[1].dim.Get3dPoints(out var second, out _, out _, out _, out _, out _)
                && first.DistanceTo(second) > tol)
            {
                changed = true;
            }

            // The ends: dragging one away from where it was drawn releases it from
            // the bars.
            var storedStart = parts.Data?.GetPoint3d("DrawnStart", Point3d.Unset) ?? Point3d.Unset;
            var storedEnd   = parts.Data?.GetPoint3d("DrawnEnd",   Point3d.Unset) ?? Point3d.Unset;
            // Parts written without DrawnStart or DrawnEnd are always redrawn, and one not drawn
            // from the bars keeps its anchors or is anchored at its current ends.
            if (!storedStart.IsValid || !storedEnd.IsValid)
            {
                // Without stored ends, an annotation not drawn from the bars is
                // anchored where its ends stand.
                if (!updated.FromBars)
                {
                    // The rebar group itself is excluded, so the anchor does not attach to the
                    // annotated bars.
                    updated.StartAnchor = updated.StartAnchor ?? Anchor.At(doc, layout.Start, meta.RebarGroupId, null);
                    updated.EndAnchor   = updated.EndAnchor   ?? Anchor.At(doc, layout.End,   meta.RebarGroupId, null);
                }
                return true;
            }

            var dragStart = layout.Start - storedStart;
            var dragEnd   = layout.End   - storedEnd;
            bool startMoved = dragStart.Length > tol;
            bool endMoved   = dragEnd.Length > tol;
            if (!startMoved && !endMoved) return changed;

            // When both ends moved by the same vector within the tolerance, the whole annotation
            // was moved: it is redrawn but stays attached to the bars.
            if (startMoved && endMoved)
            {
                // Both ends moved alike is a move of the whole annotation rather
                // than an end being released.
                if ((dragStart - dragEnd).Length <= tol) return true;
            }

            // Releasing an end detaches the chain from the bars; when it was drawn from them,
            // BarAlong records the arrow's distance along from the bar centre so the tag can
            // follow later reshaping.
            bool wasFromBars = updated.FromBars;
            updated.FromBars = false;
            var centre = BarCentre(curves);
            if (wasFromBars && centre.IsValid && updated.Length > 0)
                updated.BarAlong = updated.AlongOf(updated.PointOnBars(updated.ArrowParam)) - updated.AlongOf(centre);

            // Only the dragged end gets a new anchor; the other keeps whatever it had.
            if (startMoved) updated.StartAnchor = Anchor.At(doc, layout.Start, meta.RebarGroupId, null);
            if (endMoved)   updated.EndAnchor   = Anchor.At(doc, layout.End,   meta.RebarGroupId, null);
            return true;
        }

        #endregion

        #region anchors

        /// <summary>
        /// Where the dimension chain lies: its ends, its plane, the offset of the
        /// dimension line and the arrow position along it.
        /// </summary>
        public sealed class Layout
        {
            public Point3d Start;          // the dimension ends, on the bars
            public Point3d End;
            public Plane   Plane;          // x along the chain, y to the dimension line
            public double  Offset;         // the line's distance out from the bars
            public double  ArrowParam;     // where the arrow and tag sit along the line
            public Point3d Landing = Point3d.Unset;
            public bool    FromBars;       // ends taken from the bars
            public double  BarAlong = double.NaN;
            public Plane   TextPlane = Plane.Unset;
            public Anchor? StartAnchor;
            public Anchor? EndAnchor;

            public double Length => Start.DistanceTo(End);

            /// <summary>Length from <c>Start</c> to a point, measured along the reference line.</summary>
            public double AlongOf(Point3d pt)
                => Length > 0 ? (pt - Start) * (End - Start) / Length : 0.0;

            public Layout Clone() => (Layout)MemberwiseClone();
            public Point3d PointOnBars(double t)    => Start + (End - Start) * t;
            public Point3d LinePoint(double t)      => PointOnBars(t) + Plane.YAxis * Offset;
            public Point3d ArrowPoint               => LinePoint(ArrowParam);

            /// <summary>
            /// Whether the arrow lies far enough inside the run to split the chain.
            /// </summary>
            public bool HasInnerTick => ArrowParam > MinInnerParam && ArrowParam < 0.98;

            public double OffsetOf(Point3d pt)
                => (pt - Plane.Origin) * Plane.YAxis;

            /// <summary>Where a point lies along the reference line, clamped to the ends.</summary>
            public double ParamOf(Point3d pt)
            {
                var axis = End - Start;
                double len2 = axis.SquareLength;
                return len2 > 0 ? Math.Max(0.0, Math.Min(1.0, (pt - Start) * axis / len2)) : 0.0;
            }

            public bool SetEnds(Point3d start, Point3d end, Vector3d normal)
            {
                // A zero normal falls back to world Z.
                if (!normal.Unitize()) normal = Vector3d.ZAxis;
                var axis = end - start;
                axis -= normal * (axis * normal);   // keep it in the drawing plane
                // Ends that coincide once projected into the plane give no direction, so the
                // layout is left unchanged.
                if (axis.Length <= RhinoMath.SqrtEpsilon) return false;

                var lateral = Vector3d.CrossProduct(normal, axis);
                Plane  = new Plane(start, axis, lateral);
                Start = start;
                // The end is reset onto the projected axis, so End lies in the plane through
                // Start.
                End   = start + axis;
                return true;
            }
        }

        /// <summary>
        /// What a dimension end is attached to: a point on a curve, found again
        /// through its rebar group when the recorded object is gone.
        /// </summary>
        public sealed class Anchor
        {
            public Guid   ObjectId;
            public Guid   RebarGroupId;
            public int    Index;
            public int    Span;
            public double T;
            public Point3d Point;

            public Anchor Clone() => (Anchor)MemberwiseClone();

            public static Anchor? At(RhinoDoc? doc, Point3d pt, Guid excludeGroupId,
                ObjRef? snapped)
            {
                if (doc == null || !pt.IsValid) return null;
                // The search distance is ten model tolerances or half a millimetre in model units,
                // whichever is larger.
                double tol = Math.Max(doc.ModelAbsoluteTolerance * 10.0, 0.5 * RebarUnits.MmToModel(doc));

                // A snapped curve point is the exact object to attach to; the nearest one
                // is only a guide, and at an intersection of two bars it can keep the
                // dimension on the bar the user did not pick.
                RhinoObject? best = null;
                var snappedObj = snapped?.Object();
                if (snappedObj?.Geometry is Curve snappedCrv && !InGroup(snappedObj, excludeGroupId)
                    && snappedCrv.ClosestPoint(pt, out double snappedParam)
                    && snappedCrv.PointAt(snappedParam).DistanceTo(pt) <= tol)
                {
                    best = snappedObj;
                }

                if (best == null)
                {
                    var settings = new ObjectEnumeratorSettings
                    {
                        NormalObjects = true, LockedObjects = true, HiddenObjects = false,
                        ObjectTypeFilter = ObjectType.Curve
                    };
                    double bestDist = double.MaxValue;
                    bool bestIsBar = false;

                    foreach (var obj in doc.Objects.GetObjectList(settings))
                    {
                        if (obj.Geometry is not Curve crv || InGroup(obj, excludeGroupId)) continue;
                        var bb = crv.GetBoundingBox(false);
                        // The inflated box test skips curves too far away before the closest-point
                        // search.
                        bb.Inflate(tol);
                        if (!bb.Contains(pt) || !crv.ClosestPoint(pt, out double param)) continue;
                        double d = crv.PointAt(param).DistanceTo(pt);
                        if (d > tol) continue;

                        // At nearly the same distance a rebar curve is preferred over
                        // another curve crossing the same point.
                        bool isBar = RebarMetadata.TryReadFrom(obj, out _);
                        // A curve must be nearer by more than a tenth of the tolerance to win;
                        // within that band a rebar curve beats another curve.
                        if (d < bestDist - tol * 0.1
                            || (Math.Abs(d - bestDist) <= tol * 0.1 && isBar && !bestIsBar))
                        {
                            best = obj;
                            bestDist = d;
                            bestIsBar = isBar;
                        }
                    }
                }
                return best == null ? null : Create(doc, best, pt);
            }

            /// <summary>
            /// Whether an object belongs to the given rebar group.
            /// </summary>
            private static bool InGroup(RhinoObject obj, Guid rebarGroupId)
                => rebarGroupId != Guid.Empty
                   && RebarMetadata.TryReadFrom(obj, out var meta)
                   && meta.RebarGroupId == rebarGroupId;

            private static Anchor? Create(RhinoDoc doc, RhinoObject obj, Point3d pt)
            {
                if (obj.Geometry is not Curve crv || !crv.ClosestPoint(pt, out double t))
                    return null;

                var anchor = new Anchor { ObjectId = obj.Id, Point = crv.PointAt(t) };
                if (RebarMetadata.TryReadFrom(obj, out var meta) && meta.RebarGroupId != Guid.Empty)
                {
                    anchor.RebarGroupId = meta.RebarGroupId;
                    // The bar's position in its group is stored so it can be found again when its
                    // object id changes; a missing object gives 0.
                    anchor.Index = Math.Max(0,
                        RebarUpdater.FindObjectsByRebarGroupId(doc, meta.RebarGroupId)
                            .FindIndex(o => o.Id == obj.Id));
                }

                var spans = Spans(crv);
                // The span holding t is the first whose end is at or past t; a t past all of them
                // falls into the last span.
                int span = spans.FindIndex(s => t <= s.T1 + RhinoMath.ZeroTolerance);
                anchor.Span = span < 0 ? spans.Count - 1 : span;
                // T is stored per span and clamped to 0..1, so a point keeps its place on a
                // segment even when the curve's parameters are rescaled.
                anchor.T    = Math.Max(0.0, Math.Min(1.0, spans[anchor.Span].NormalizedParameterAt(t)));
                return anchor;
            }

            public Point3d Evaluate(RhinoDoc doc)
            {
                RhinoObject? obj = ObjectId != Guid.Empty ? doc.Objects.FindId(ObjectId) : null;
                // A bar that was replaced or copied is no longer the object recorded here,
                // so it is found again by its place in its rebar group.
                if (obj != null && (obj.IsDeleted || obj.Geometry is not Curve
                                    || (RebarGroupId != Guid.Empty && !InGroup(obj, RebarGroupId))))
                    obj = null;
                if (obj == null && RebarGroupId != Guid.Empty)
                {
                    var objs = RebarUpdater.FindObjectsByRebarGroupId(doc, RebarGroupId);
                    // The index is clamped to the last bar, so a group that lost members still
                    // yields a point.
                    if (objs.Count > 0) obj = objs[Math.Min(Index, objs.Count - 1)];
                }
                if (obj?.Geometry is not Curve crv) return Point3d.Unset;

                var spans = Spans(crv);
                // The span index is clamped to the current curve, which may have fewer kinks than
                // when anchored.
                var span  = spans[Math.Max(0, Math.Min(Span, spans.Count - 1))];
                return crv.PointAt(span.ParameterAt(T));
            }

            /// <summary>
            /// The curve's domain, split at its C1 discontinuities.
            /// </summary>
            private static List<Interval> Spans(Curve crv)
            {
                var d = crv.Domain;
                var edges = new List<double> { d.T0 };
                double from = d.T0;

                // The loop is capped at 1000 spans in case the discontinuity search stops
                // advancing.
                for (int safety = 0; safety < 1000; safety++)
                {
                    if (!crv.GetNextDiscontinuity(Continuity.C1_locus_continuous, from, d.T1,
                            out var next)) break;
                    // A discontinuity at the start or at the domain end adds no span.
                    if (next <= from + RhinoMath.ZeroTolerance || next >= d.T1 - RhinoMath.ZeroTolerance)
                        break;
                    edges.Add(next);
                    from = next;
                }
                edges.Add(d.T1);

                var spans = new List<Interval>();
                for (int i = 0; i + 1 < edges.Count; i++) spans.Add(new Interval(edges[i], edges[i + 1]));
                return spans;
            }

            internal ArchivableDictionary ToDictionary()
            {
                var data = new ArchivableDictionary();
                data.Set("ObjectId", ObjectId);
                data.Set("RebarGroupId", RebarGroupId);
                data.Set("Index", Index);
                data.Set("Span", Span);
                data.Set("T", T);
                data.Set("Point", Point);
                return data;
            }

            internal static Anchor? FromDictionary(
                ArchivableDictionary? data, string key)
            {
                if (data == null || !data.TryGetDictionary(key, out var d) || d == null) return null;
                var anchor = new Anchor
                {
                    ObjectId     = d.GetGuid("ObjectId", Guid.Empty),
                    RebarGroupId = d.GetGuid("RebarGroupId", Guid.Empty),
                    Index        = d.GetInteger("Index", 0),
                    Span         = d.GetInteger("Span", 0),
                    T            = d.GetDouble("T", 0.0),
                    Point        = d.GetPoint3d("Point", Point3d.Unset)
                };
                // An anchor without a valid point, or with neither an object id nor a rebar group,
                // is treated as absent.
                return anchor.Point.IsValid && (anchor.ObjectId != Guid.Empty
                        || anchor.RebarGroupId != Guid.Empty)
                    ? anchor : null;
            }
        }

        private sealed class Parts
        {
            public readonly List<(RhinoObject obj, LinearDimension dim, int index)> Dimensions
                = new List<(RhinoObject obj, LinearDimension dim, int index)>();
            public RhinoObject? LeaderObject;
            public ArchivableDictionary? Data;
            public Guid TargetRebarGroupId;

            public IEnumerable<RhinoObject> Objects
                => Dimensions.Select(d => d.obj)
                             .Concat(LeaderObject != null ? new[] { LeaderObject } : Array.Empty<RhinoObject>());

            public Layout? ReadLayout()
            {
                if (Dimensions.Count == 0) return null;
                var ordered = Dimensions.OrderBy(d => d.index).ToList();
                var first   = ordered[0].dim;
                var last    = ordered[ordered.Count - 1].dim;

                // The chain runs from the first part's start to the last part's end, and the
                // offset is read from the first part's text point.
                if (!first.Get3dPoints(out var start, out _, out var textPoint, out _, out _, out _)
                    || !last.Get3dPoints(out _, out var end, out _, out _, out _, out _))
                    return null;

                var layout = new Layout
                {
                    FromBars = Data?.GetBool("FromBars", false) ?? false
                };
                if (!layout.SetEnds(start, end, first.Plane.ZAxis)) return null;
                layout.Offset = layout.OffsetOf(textPoint);
                // A missing ArrowParam defaults to the middle of the run.
                layout.ArrowParam = Data?.GetDouble("ArrowParam", 0.5) ?? 0.5;
                layout.BarAlong   = Data?.GetDouble("BarAlong", double.NaN) ?? double.NaN;

                if (!layout.FromBars)
                {
                    layout.StartAnchor = Anchor.FromDictionary(Data, "StartAnchor");
                    layout.EndAnchor   = Anchor.FromDictionary(Data, "EndAnchor");
                }

                // With an inner tick, the arrow sits where the first dimension ends.
                if (ordered.Count >= 2
                    && first.Get3dPoints(out _, out var arrow, out _, out _, out _, out _))
                {
                    layout.ArrowParam = layout.ParamOf(arrow);
                }

                var leader = LeaderObject?.Geometry as Leader;
                if (leader != null)
                {
                    var points = leader.Points3D;
                    if (points != null && points.Length >= 2) layout.Landing = points[points.Length - 1];
                    layout.TextPlane = leader.Plane;
                }

                return layout;
            }

            public bool IsAnchoredTo(ICollection<Guid> ids, ICollection<Guid> groupIds)
            {
                // Chains drawn from the bars follow their group, not anchors, so they are never
                // reported as anchored.
                if (Data == null || Data.GetBool("FromBars", false)) return false;
                foreach (string key in new[] { "StartAnchor", "EndAnchor" })
                {
                    var anchor = Anchor.FromDictionary(Data, key);
                    if (anchor == null) continue;
                    if (ids.Contains(anchor.ObjectId)
                        || (anchor.RebarGroupId != Guid.Empty && groupIds.Contains(anchor.RebarGroupId)))
                        return true;
                }
                return false;
            }
        }

        private static void Redraw(RhinoDoc doc, RebarMetadata meta, Parts parts, Layout layout,
            Point3d barStart, Point3d barEnd)
        {
            var ordered  = parts.Dimensions.OrderBy(d => d.index).ToList();
            var template = ordered[0].obj;
            var style    = doc.DimStyles.FindId(ordered[0].dim.DimensionStyleId)
                           ?? AnnotationScales.GetOrCreateMultiRebarStyle(doc, AnnotationScales.GetCurrentScale(doc));

            var dims = CreateDimensions(layout, style);
            if (dims.Count == 0) return;

            int[] groups     = template.Attributes.GetGroupList();
            int   groupIndex = groups != null && groups.Length > 0 ? groups[0] : -1;
            // Keep the existing association so tags can find their owner again.
            var annotationId = parts.Data?.GetGuid("AnnotationId", Guid.NewGuid()) ?? Guid.NewGuid();

            var attr = template.Attributes.Duplicate();

            for (int i = 0; i < dims.Count; i++)
            {
                SetAssociation(dims[i], meta.RebarGroupId, annotationId, layout, barStart, barEnd, i);
                // When the part count is unchanged each part is replaced in place, keeping its
                // object id; otherwise new parts are added and all old ones deleted.
                if (dims.Count == ordered.Count)
                {
                    doc.Objects.Replace(ordered[i].obj.Id, dims[i], true);
                }
                else
                {
                    DrawingSpace.Keep(doc, doc.Objects.AddLinearDimension(dims[i],
                        NewAttributes(attr, groupIndex)), attr);
                }
            }

            if (dims.Count != ordered.Count)
                foreach (var (obj, _, _) in ordered) doc.Objects.Delete(obj, quiet: true);

            // Without a leader only the dimensions are redrawn.
            if (!(parts.LeaderObject?.Geometry is Leader leader)) return;
            var replacement = WithTagText(leader, meta.FormatTagText(), layout.ArrowPoint);
            if (replacement == null) return;

            SetAssociation(replacement, meta.RebarGroupId, annotationId, layout, barStart, barEnd, -1);
            doc.Objects.Replace(parts.LeaderObject.Id, replacement, true);
        }

        #endregion

        #region tags

        /// <summary>
        /// A copy of the leader with the given text, keeping its plane, and with a new
        /// arrow point when one is given.
        /// </summary>
        private static Leader? WithTagText(Leader? source, string text, Point3d arrowPoint)
        {
            if (!(source?.Duplicate() is Leader leader)) return null;

            var plane = leader.Plane;
            var pts   = leader.Points3D;
            if (leader.PlainText != text)
                leader.PlainText = text;
            // The plane is written back after the text changes so the leader keeps its
            // orientation.
            leader.Plane = plane;
            if (pts != null && pts.Length >= 2)
            {
                if (arrowPoint.IsValid) pts[0] = arrowPoint;
                leader.Points3D = pts;
            }
            return leader;
        }

        private static void UpdateText(RhinoDoc doc, RebarMetadata meta, Parts parts)
        {
            if (!(parts.LeaderObject?.Geometry is Leader leader)) return;
            string text = meta.FormatTagText();
            if (leader.PlainText == text) return;

            var replacement = WithTagText(leader, text, Point3d.Unset);
            if (replacement != null)
                doc.Objects.Replace(parts.LeaderObject.Id, replacement, true);
        }

        /// <summary>
        /// Moves the ends of the annotation a part belongs to, attaching each moved
        /// end to its anchor, and redraws the annotation.
        /// </summary>
        public static bool ChangeEnds(RhinoDoc? doc, RhinoObject? part,
            Point3d start, Anchor? startAnchor, Point3d end, Anchor? endAnchor)
        {
            if (doc == null || part == null || !TryGetAssociation(part.Geometry,
                    out var targetRebarGroupId))
                return false;

            var target = FindParts(doc, targetRebarGroupId).FirstOrDefault(
                p => p.Objects.Any(o => o.Id == part.Id));
            var layout = target?.ReadLayout();
            var objs = RebarUpdater.FindObjectsByRebarGroupId(doc, targetRebarGroupId);
            if (layout == null || objs.Count == 0
                || !RebarMetadata.TryReadFrom(objs[0], out var meta))
                return false;

            var updated = layout.Clone();
            updated.FromBars = false;
            // Only ends given as valid points take the passed anchor; the other end keeps its
            // stored anchor.
            if (start.IsValid) updated.StartAnchor = startAnchor;
            if (end.IsValid)   updated.EndAnchor   = endAnchor;
            if (!updated.SetEnds(start.IsValid ? start : layout.Start,
                    end.IsValid ? end : layout.End, layout.Plane.ZAxis))
                return false;
            // The new offset is measured so the dimension line stays where its midpoint was drawn.
            updated.Offset = updated.OffsetOf(layout.LinePoint(0.5));
            var arrow = layout.PointOnBars(layout.ArrowParam);
            updated.ArrowParam = updated.ParamOf(arrow);
            var centre = BarCentre(objs.Select(o => o.Geometry as Curve));
            // BarAlong records the arrow's distance along from the bar centre, so a later
            // reshaping can put it back; NaN when the bars give no centre.
            updated.BarAlong = centre.IsValid ? updated.AlongOf(arrow) - updated.AlongOf(centre) : double.NaN;

            RebarUpdater.RunLocked(() =>
            {
                Redraw(doc, meta, target!, updated, updated.Start, updated.End);
            });
            return true;
        }

        #endregion
    }
}
