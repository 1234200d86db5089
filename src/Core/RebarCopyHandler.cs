/*
 * Turns objects just added to a Rhino document that repeat an existing rebar group into a separate
 * rebar with its own group id. ProcessAddedObjects first decides which added bars are copies from
 * the id stamp under ObjectIdKey, then groups them by their old group id. Inside
 * RebarUpdater.RunLocked it gives each group a new id, moves the metadata and host curve by the
 * measured offset, and writes the metadata back onto each copy. Last, it points copied tags,
 * sketches and multi-bar annotations at the new groups. StampNewId and RestampId keep the stamp
 * equal to the object's own id, so the next copy can be told apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoRebar.Core
{
    public static class RebarCopyHandler
    {
        /// <summary>
        /// A copied object keeps the value its source had under this key, so a value that differs
        /// from the object's own id marks it as a copy.
        /// </summary>
        public const string ObjectIdKey = "RhinoRebar_ObjectId";

        /// <summary>
        /// Gives the attributes a fresh id and writes that id under ObjectIdKey, so the object
        /// later counts as an original; a null argument is ignored.
        /// </summary>
        public static void StampNewId(ObjectAttributes attr)
        {
            if (attr == null) return;
            attr.ObjectId = Guid.NewGuid();
            attr.SetUserString(ObjectIdKey, attr.ObjectId.ToString());
        }

        public static void ProcessAddedObjects(RhinoDoc doc, IEnumerable<Guid> addedIds, ICollection<Guid> replacedIds)
        {
            if (doc == null) return;

            // Ids that no longer resolve, or that point to deleted objects, are dropped before any
            // check.
            var added = addedIds
                .Select(id => doc.Objects.FindId(id))
                .Where(o => o != null && !o.IsDeleted)
                .ToList();
            var addedSet = new HashSet<Guid>(added.Select(o => o.Id));

            // The metadata of the first copy met in each group stands for the whole group; the
            // other copies in that group only supply geometry.
            var copiesByGroup = new Dictionary<Guid, List<RhinoObject>>();
            var metaByGroup = new Dictionary<Guid, RebarMetadata>();
            foreach (var obj in added)
            {
                if (!RebarMetadata.TryReadFrom(obj, out var meta) || meta.RebarGroupId == Guid.Empty) continue;
                if (!IsCopy(doc, obj, meta, addedSet, replacedIds)) continue;
                if (!copiesByGroup.TryGetValue(meta.RebarGroupId, out var list))
                {
                    list = new List<RhinoObject>();
                    copiesByGroup[meta.RebarGroupId] = list;
                    metaByGroup[meta.RebarGroupId] = meta;
                }
                list.Add(obj);
            }

            // Nothing changes, and no lock is taken, when no added bar is a copy.
            if (copiesByGroup.Count == 0) return;

            var newGroupIds = new Dictionary<Guid, Guid>();
            var deltas = new Dictionary<Guid, Vector3d>();

            RebarUpdater.RunLocked(() =>
            {
                var keptByGroup = new Dictionary<Guid, List<RhinoObject>>();
                // Every new group id is made before any group is rewritten, so the master remap
                // below finds a master's new id whatever order the groups come in.
                foreach (var groupId in copiesByGroup.Keys)
                {
                    var kept = RebarUpdater.FindObjectsByRebarGroupId(doc, groupId)
                        .Where(o => !addedSet.Contains(o.Id)).ToList();
                    keptByGroup[groupId] = kept;
                    if (kept.Count > 0)
                        newGroupIds[groupId] = Guid.NewGuid();
                }

                foreach (var kvp in copiesByGroup)
                {
                    var groupId = kvp.Key;
                    var copies = kvp.Value;
                    var kept = keptByGroup[groupId];

                    // With no member outside this batch, the added bars are the whole group, so
                    // they keep its id and only their stamps are refreshed.
                    if (kept.Count == 0)
                    {
                        foreach (var copy in copies) RestampId(doc, copy);
                        continue;
                    }

                    // The clone is changed and written to every copy of the group, so the metadata
                    // still held by the originals stays as it was.
                    var meta = metaByGroup[groupId].Clone();
                    meta.RebarGroupId = newGroupIds[groupId];
                    // A linked bar follows its master only when the master's group was copied in
                    // this same batch; otherwise it stays linked to the original master.
                    if (meta.IsLinked
                        && newGroupIds.TryGetValue(meta.MasterGroupId, out var mappedMaster))
                        meta.MasterGroupId = mappedMaster;

                    // RebindHost edits meta, so it must run before the copies are written; when no
                    // offset can be measured, the host fields are copied unchanged.
                    if (TryGetDelta(kept, copies, out var delta))
                    {
                        deltas[groupId] = delta;
                        RebindHost(doc, meta, delta, addedSet);
                    }

                    foreach (var copy in copies)
                    {
                        var dup = copy.Geometry?.Duplicate() as Curve;
                        if (dup == null) continue;
                        meta.WriteTo(dup);
                        doc.Objects.Replace(copy.Id, dup);
                        // The stamp is refreshed after Replace, so the copy counts as an original
                        // the next time it is copied.
                        RestampId(doc, copy);
                    }

                    RhinoApp.WriteLine("RhinoRebar: copied bar [" + meta.Mark + "] is now a separate rebar.");
                }

                // Annotations are relinked only after every group has its new id and offset, since
                // a multi-bar annotation may refer to several groups.
                foreach (var obj in added)
                    RelinkAnnotation(doc, obj, newGroupIds, deltas);
            });
        }

        /// <summary>
        /// Looks the object up again by id rather than using the passed object, then writes its
        /// current id under ObjectIdKey without changing anything else.
        /// </summary>
        private static void RestampId(RhinoDoc doc, RhinoObject obj)
        {
            var found = doc.Objects.FindId(obj.Id);
            if (found == null) return;
            var attr = found.Attributes.Duplicate();
            attr.SetUserString(ObjectIdKey, found.Id.ToString());
            doc.Objects.ModifyAttributes(found, attr, true);
        }

        private static bool IsCopy(RhinoDoc doc, RhinoObject obj, RebarMetadata meta,
                                   HashSet<Guid> addedSet, ICollection<Guid> replacedIds)
        {
            // A stamp decides alone: it names the source's id on a copy and the object's own id on
            // an original.
            if (Guid.TryParse(obj.Attributes.GetUserString(ObjectIdKey), out var original))
                return original != obj.Id;

            // An unstamped object whose id is in replacedIds is taken as a replaced object rather
            // than a copy.
            if (replacedIds != null && replacedIds.Contains(obj.Id))
                return false;

            // Without a stamp, an added bar is a copy when some object outside the batch already
            // has its group id.
            return RebarUpdater.FindObjectsByRebarGroupId(doc, meta.RebarGroupId)
                .Any(o => !addedSet.Contains(o.Id));
        }

        private static bool TryGetDelta(List<RhinoObject> originals, List<RhinoObject> copies, out Vector3d delta)
        {
            delta = Vector3d.Zero;
            // A copy still carries its original's id under ObjectIdKey, so it is measured against
            // that original alone: the bars of a part copy, or of several copies, do not pair up.
            Guid.TryParse(copies[0].Attributes.GetUserString(ObjectIdKey), out var originalId);
            // If the first copy's stamp names one of the kept bars, only that pair is measured;
            // otherwise the bounding boxes of all kept bars and all copies are compared.
            var original = originals.FirstOrDefault(o => o.Id == originalId);
            if (original != null) { originals = new List<RhinoObject> { original }; copies = new List<RhinoObject> { copies[0] }; }
            var origBox = BoundingBox.Empty;
            var copyBox = BoundingBox.Empty;
            foreach (var o in originals) origBox.Union(o.Geometry.GetBoundingBox(true));
            foreach (var c in copies)   copyBox.Union(c.Geometry.GetBoundingBox(true));

            if (!origBox.IsValid || !copyBox.IsValid) return false;
            // For example, an original centred at (0,0,0) and a copy centred at (100,50,0) give a
            // delta of (100,50,0).
            delta = copyBox.Center - origBox.Center;
            return true;
        }

        /// <summary>
        /// Moves the clone's points and base curve by delta, then tries, in order, a curve already
        /// at the moved spot, keeping the old host for an in-place copy, and duplicating the host
        /// curve.
        /// </summary>
        private static void RebindHost(RhinoDoc doc, RebarMetadata meta, Vector3d delta, HashSet<Guid> addedSet)
        {
            bool isLongitudinal = meta.GetShapeTypeEnum() == RebarShapeType.Longitudinal;

            if (isLongitudinal)
            {
                if (meta.StartPoint.IsValid) meta.StartPoint += delta;
                if (meta.EndPoint.IsValid)   meta.EndPoint   += delta;
            }
            meta.BaseCurve?.Translate(delta);

            var oldHost = meta.HostCurveId != Guid.Empty ? doc.Objects.FindId(meta.HostCurveId) : null;
            var oldCurve = oldHost?.Geometry as Curve;
            if (oldCurve == null) return;

            // A curve of the same length at the moved spot, for instance one copied in the same
            // batch, is taken as the new host.
            var movedId = FindMovedCurve(doc, oldHost, oldCurve, delta, addedSet);
            if (movedId != Guid.Empty)
            {
                meta.HostCurveId = movedId;
                return;
            }

            // A copy moved no farther than the model tolerance stays on its old host.
            if (delta.Length <= doc.ModelAbsoluteTolerance) return;

            // Longitudinal bars are left without a host, with segment index -1, instead of getting
            // a duplicated host curve.
            if (isLongitudinal)
            {
                meta.HostCurveId = Guid.Empty;
                meta.HostSegmentIndex = -1;
                return;
            }

            // When the host is itself a rebar, its curve is not duplicated, and the copy is left
            // without a host.
            if (RebarMetadata.TryReadFrom(oldHost, out _))
            {
                meta.HostCurveId = Guid.Empty;
                RhinoApp.WriteLine("RhinoRebar: copied bar [" + meta.Mark +
                                   "] has no host at its new position; use rrEdit > RePickHost.");
                return;
            }

            var newCurve = oldCurve.DuplicateCurve();
            newCurve.Translate(delta);

            var attr = oldHost.Attributes.Duplicate();
            // The id is cleared so the added curve does not reuse the old host's id.
            attr.ObjectId = Guid.Empty;
            var newHostId = doc.Objects.AddCurve(newCurve, attr);
            if (newHostId != Guid.Empty)
            {
                meta.HostCurveId = newHostId;
                RhinoApp.WriteLine("RhinoRebar: copied the host curve of bar [" + meta.Mark + "] along with it.");
            }
        }

        private static Guid FindMovedCurve(RhinoDoc doc, RhinoObject oldHost, Curve oldCurve,
                                           Vector3d delta, HashSet<Guid> addedSet)
        {
            // With a model tolerance of 0.01 and a MmToModel factor of 1, tol is Max(0.1, 0.5) =
            // 0.5; it is used for both the centre distance and the length difference.
            double tol = Math.Max(doc.ModelAbsoluteTolerance * 10.0, 0.5 * RebarUnits.MmToModel(doc));
            var expectedCenter = oldCurve.GetBoundingBox(true).Center + delta;
            double length = oldCurve.GetLength();

            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true, LockedObjects = true, HiddenObjects = true,
                ObjectTypeFilter = ObjectType.Curve
            };

            Guid best = Guid.Empty;
            bool bestIsAdded = false;
            // Locked and hidden curves are searched too.
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (obj.Id == oldHost.Id) continue;
                if (!(obj.Geometry is Curve c)) continue;
                if (c.GetBoundingBox(true).Center.DistanceTo(expectedCenter) > tol) continue;
                if (Math.Abs(c.GetLength() - length) > tol) continue;

                bool isAdded = addedSet.Contains(obj.Id);
                // The first match is kept unless a later match belongs to the added batch and the
                // kept one does not, so a curve copied alongside the bar is preferred.
                if (best == Guid.Empty || (isAdded && !bestIsAdded))
                {
                    best = obj.Id;
                    bestIsAdded = isAdded;
                }
            }

            return best;
        }

        /// <summary>
        /// Checks a tag association, then a sketch association, then a multi-bar association, and
        /// rewrites only the first one found whose group received a new id.
        /// </summary>
        private static void RelinkAnnotation(RhinoDoc doc, RhinoObject obj,
                                             Dictionary<Guid, Guid> newGroupIds,
                                             Dictionary<Guid, Vector3d> deltas)
        {
            var geom = obj.Geometry;

            if (RebarMetadata.TryGetTagAssociation(geom, out var tagGroupId)
                && newGroupIds.TryGetValue(tagGroupId, out var newTagGroupId))
            {
                var clone = geom.Duplicate();
                RebarMetadata.SetTagAssociation(clone, newTagGroupId);
                ReplaceGeometry(doc, obj.Id, clone);
                return;
            }

            if (RebarMetadata.TryGetSketchAssociation(geom,
                    out var sketchGroupId, out var insertionPoint)
                && newGroupIds.TryGetValue(sketchGroupId, out var newSketchGroupId))
            {
                // The sketch insertion point moves with its bar only when an offset was measured
                // for that group.
                if (insertionPoint.IsValid && deltas.TryGetValue(sketchGroupId, out var delta))
                    insertionPoint = insertionPoint + delta;

                var clone = geom.Duplicate();
                RebarMetadata.SetSketchAssociation(clone, newSketchGroupId, insertionPoint, RebarMetadata.GetSketchBarLength(geom));
                ReplaceGeometry(doc, obj.Id, clone);
                return;
            }

            if (MultiRebarAnnotation.TryGetAssociation(geom, out var multiGroupId)
                && newGroupIds.TryGetValue(multiGroupId, out var newMultiGroupId))
            {
                var clone = geom.Duplicate();
                // A group with no measured offset passes a zero delta.
                var delta = deltas.TryGetValue(multiGroupId, out var d) ? d : Vector3d.Zero;
                MultiRebarAnnotation.Relink(clone, newMultiGroupId, delta, newGroupIds);
                ReplaceGeometry(doc, obj.Id, clone);
            }
        }

        /// <summary>
        /// Geometry of any type other than these four is left unreplaced.
        /// </summary>
        private static void ReplaceGeometry(RhinoDoc doc, Guid id, GeometryBase geom)
        {
            switch (geom)
            {
                case Curve c:          doc.Objects.Replace(id, c); break;
                case Leader l:         doc.Objects.Replace(id, l); break;
                case LinearDimension d: doc.Objects.Replace(id, d, true); break;
                case TextEntity t:     doc.Objects.Replace(id, t); break;
            }
        }
    }
}
