using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoRebar.Core
{
    /// <summary>
    /// High-level helpers for creating, updating, copying, and deleting associated RhinoRebar objects.
    /// </summary>
    public static class RebarUpdater
    {
        /// <summary>
        /// This is a process-wide reentrancy flag, with no thread safety. Only the call that turned
        /// it on turns it off, so nested updates leave it set until the outermost call returns.
        /// </summary>
        private static bool _isUpdating = false;

        /// <summary>True while RebarUpdater is updating geometry. Use to ignore events triggered by updater writes.</summary>
        public static bool IsUpdating => _isUpdating;

        internal static void RunLocked(Action action)
        {
            // setFlag records whether this call owns the flag. Without it, an inner call would
            // clear the flag while an outer update is still running.
            bool setFlag = false;
            if (!_isUpdating)
            {
                _isUpdating = true;
                setFlag = true;
            }
            try
            {
                action();
            }
            finally
            {
                if (setFlag)
                {
                    _isUpdating = false;
                }
            }
        }

        /// <summary>
        /// Creates and adds a rebar shape to the document using metadata, ensuring correct layer and visibility.
        /// Returns the list of object IDs for the baked curves.
        /// </summary>
        public static List<Guid> BakeRebarShape(RhinoDoc doc, RebarShapeResult shape, RebarMetadata meta)
        {
            List<Guid> ids = new List<Guid>();
            if (doc == null || shape == null || !shape.IsValid || meta == null)
                return ids;

            bool setFlag = false;
            if (!_isUpdating)
            {
                _isUpdating = true;
                setFlag = true;
            }

            try
            {
                // Every curve of the bar carries the same RebarGroupId. That id is what
                // FindObjectsByRebarGroupId, the tags and the cascades use to find the bar again.
                if (meta.RebarGroupId == Guid.Empty)
                    meta.RebarGroupId = Guid.NewGuid();

                // Compute per-bar length & weight from the generated geometry and
                // assign the bar mark (independent marks until something links the bars).
                meta.ApplyShapeLengths(shape);
                meta.SyncPartitionFromActiveView(doc);
                // The partition is synced before the mark is assigned, because the mark and the
                // object name both use the current partition.
                meta.Mark = MarkManager.MarkForNewBar(doc, meta);

                int layerIndex = LayerManager.GetLayerForShape(doc, meta.GetShapeTypeEnum());
                // A Rhino group is made only when the shape has more than one curve. A
                // single-curve bar stays ungrouped and is tracked only by RebarGroupId.
                int groupIndex = shape.DisplayCurves.Count > 1 ? doc.Groups.Add() : -1;

                foreach (Curve crv in shape.DisplayCurves)
                {
                    // Null curves are skipped, so the returned id list can be shorter than
                    // DisplayCurves.
                    if (crv == null) continue;
                    Curve c = crv.DuplicateCurve();
                    meta.WriteTo(c);

                    ObjectAttributes attr = new ObjectAttributes();
                    attr.LayerIndex = layerIndex;
                    attr.Name = "Rebar_" + meta.Partition + "_" + meta.Mark;
                    if (groupIndex >= 0) attr.AddToGroup(groupIndex);

                    // New bars always get a fresh instance identity, then live in modelspace.
                    RebarCopyHandler.StampNewId(attr);
                    DrawingSpace.Apply(attr, Guid.Empty);
                    Guid objId = DrawingSpace.Keep(doc, doc.Objects.AddCurve(c, attr), Guid.Empty);
                    if (objId != Guid.Empty) ids.Add(objId);
                }

                doc.Views.Redraw();
            }
            finally
            {
                if (setFlag) _isUpdating = false;
            }

            return ids;
        }

        public static Curve ResolveHostCurve(RhinoDoc doc, RhinoObject hostObj)
        {
            if (hostObj == null) return null;

            if (RebarMetadata.TryReadFrom(hostObj, out RebarMetadata hostMeta))
            {
                RebarShapeType hostType = hostMeta.GetShapeTypeEnum();
                // Bars hosted on a stirrup follow the stirrup's inner boundary, not its
                // centerline. Plain curves, or stirrups that fail to build, fall back to the raw
                // host geometry.
                if (hostType == RebarShapeType.Stirrup || hostType == RebarShapeType.CircularStirrup)
                {
                    RebarShapeResult hostShape = BuildShapeForMetadata(doc, hostMeta);
                    if (hostShape?.InnerBoundary != null)
                        return hostShape.InnerBoundary;
                }
            }

            return hostObj.Geometry as Curve;
        }

        /// <summary>
        /// Regenerates a rebar object's geometry when its metadata or host geometry changes.
        /// Handles grouped objects, layer placement, and associated tags/sketches.
        /// </summary>
        public static bool UpdateRebarObject(RhinoDoc doc, RebarMetadata meta, bool recordUndo = true)
        {
            // An empty RebarGroupId means the bar cannot be found again, so the update is refused
            // and false is returned.
            if (doc == null || meta == null || meta.RebarGroupId == Guid.Empty) return false;

            bool setFlag = false;
            if (!_isUpdating)
            {
                _isUpdating = true;
                setFlag = true;
            }

            uint undoId = 0;
            if (recordUndo)
            {
                undoId = doc.BeginUndoRecord("Update RhinoRebar");
            }

            try
            {
                List<RhinoObject> groupObjs = FindObjectsByRebarGroupId(doc, meta.RebarGroupId);
                // This return runs inside the try, so the undo record is still closed in finally.
                if (groupObjs.Count == 0) return false;

                // Shared-spec: a ghost always rebuilds from its master, whether this
                // update came from a host edit or the master's own dialog.
                RebarMetadata master = RebarLinks.FindMaster(doc, meta);
                if (master != null)
                    RebarLinks.ApplyMasterValues(master, meta);
                else
                    meta.ApplyDistributionLength();

                RebarShapeResult shape = BuildShapeForMetadata(doc, meta, groupObjs);
                if (shape == null || !shape.IsValid)
                {
                    if (shape?.Error != null)
                        RhinoApp.WriteLine($"RhinoRebar: could not update {meta.ShapeType} [{meta.Mark}]: {shape.Error}");
                    return false;
                }

                // Geometric signature before the update — recomputes the (independent)
                // bar mark only when this edit changed the shape AND the bar isn't part
                // of a linked set (linked bars keep their shared mark).
                string oldSignature = RebarMetadata.TryReadFrom(groupObjs[0], out RebarMetadata oldMeta)
                    ? MarkManager.Signature(oldMeta) : null;

                // Keep the shape-length userstrings in sync so selection info (and
                // anything reading them) shows the up-to-date LineLength/BarLength.
                meta.ApplyShapeLengths(shape);

                if (oldSignature != null && !meta.IsLinked)
                    meta.Mark = MarkManager.MarkAfterShapeChange(doc, meta, oldSignature);

                int groupIndex = -1;
                // The first Rhino group found on any existing part is reused, so regenerated and
                // newly added parts stay in the same group.
                foreach (RhinoObject partObj in groupObjs)
                {
                    int[] gIds = partObj.Attributes.GetGroupList();
                    if (gIds != null && gIds.Length > 0)
                    {
                        groupIndex = gIds[0];
                        break;
                    }
                }

                if (groupIndex < 0 && shape.DisplayCurves.Count > 1)
                {
                    groupIndex = doc.Groups.Add();
                }

                int layerIndex = LayerManager.GetLayerForShape(doc, meta.GetShapeTypeEnum());
                // Existing objects are replaced in order up to the smaller of the two counts.
                // Extra curves are added as new objects and extra old objects are deleted.
                // Example: 3 old and 5 new gives 3 replaced and 2 added.
                int loops = Math.Min(groupObjs.Count, shape.DisplayCurves.Count);

                // The ids collected here are what tags/sketches/satellites must follow
                // once the cascade runs below.
                var liveIds = new HashSet<Guid>();
                for (int i = 0; i < loops; i++)
                {
                    RhinoObject obj = groupObjs[i];
                    Curve c = shape.DisplayCurves[i].DuplicateCurve();
                    meta.WriteTo(c);

                    // Replace keeps the object id, so tags, hosts and links that point at this id
                    // stay valid.
                    doc.Objects.Replace(obj.Id, c);

                    RhinoObject newObj = doc.Objects.FindId(obj.Id);
                    if (newObj != null)
                    {
                        ObjectAttributes attr = newObj.Attributes.Duplicate();
                        attr.LayerIndex = layerIndex;
                        attr.Name = "Rebar_" + meta.Partition + "_" + meta.Mark;
                        if (groupIndex >= 0)
                        {
                            int[] existingGroups = attr.GetGroupList();
                            if (existingGroups == null || !existingGroups.Contains(groupIndex))
                                attr.AddToGroup(groupIndex);
                        }
                        // ModifyAttributes is applied after Replace, so the layer, name and group
                        // are set on the object that now holds the new geometry.
                        doc.Objects.ModifyAttributes(newObj, attr, true);
                    }
                    liveIds.Add(obj.Id);
                }

                for (int i = loops; i < shape.DisplayCurves.Count; i++)
                {
                    Curve c = shape.DisplayCurves[i].DuplicateCurve();
                    meta.WriteTo(c);

                    ObjectAttributes attr = new ObjectAttributes();
                    attr.LayerIndex = layerIndex;
                    attr.Name = "Rebar_" + meta.Partition + "_" + meta.Mark;
                    if (groupIndex >= 0)
                        attr.AddToGroup(groupIndex);

                    // A part born of a regenerate is a fresh instance.
                    RebarCopyHandler.StampNewId(attr);
                    DrawingSpace.Apply(attr, Guid.Empty);
                    Guid objId = DrawingSpace.Keep(doc, doc.Objects.AddCurve(c, attr), Guid.Empty);
                    if (objId != Guid.Empty) liveIds.Add(objId);
                }

                // Deleted surplus parts are not in liveIds, so the cascade never runs for them.
                for (int i = loops; i < groupObjs.Count; i++)
                {
                    doc.Objects.Delete(groupObjs[i], true);
                }

                // Tags and sketches are rebuilt before the cascade, while this bar's metadata is
                // final and dependents have not yet changed it.
                UpdateAssociatedTagsAndSketches(doc, meta, shape);

                // Each part id can itself host other bars. The cascade re-enters UpdateRebarObject
                // without undo records, and _isUpdating stays owned by the outer call.
                foreach (Guid hostId in liveIds)
                    CascadeUpdateByHostCurveId(doc, hostId);

                // The replaces/adds above are raw geometry events, not commands — the
                // cascade's own updates run through RunLocked (possibly skipping doc
                // syncs), so propagate explicitly once everything is in place.
                RebarLinks.SyncRepresentations(doc, meta);

                doc.Views.Redraw();
                return true;
            }
            finally
            {
                if (undoId > 0)
                    doc.EndUndoRecord(undoId);
                if (setFlag) _isUpdating = false;
            }
        }

        /// <summary>
        /// In-place metadata rewrite that bypasses geometry regeneration cascade.
        /// </summary>
        public static void RewriteMetadata(RhinoDoc doc, RebarMetadata meta)
        {
            if (doc == null || meta == null) return;
            // Geometry is replaced with a copy of itself carrying new user data. No shape is built
            // and no cascade or tag update runs.
            RunLocked(() =>
            {
                var groupObjs = FindObjectsByRebarGroupId(doc, meta.RebarGroupId);
                foreach (RhinoObject partObj in groupObjs)
                {
                    Curve c = partObj.Geometry?.Duplicate() as Curve;
                    if (c == null) continue;
                    meta.WriteTo(c);
                    doc.Objects.Replace(partObj.Id, c);
                }
            });
        }

        /// <summary>
        /// Re-generates all downstream rebar objects linked to a host curve ID.
        /// </summary>
        public static void CascadeUpdateByHostCurveId(RhinoDoc doc, Guid hostCurveId)
        {
            if (doc == null || hostCurveId == Guid.Empty) return;
            bool setFlag = false;
            if (!_isUpdating)
            {
                _isUpdating = true;
                setFlag = true;
            }

            try
            {
                // Dependents are keyed by RebarGroupId, so a multi-curve bar is regenerated once,
                // using the metadata of its first found part.
                Dictionary<Guid, RebarMetadata> dependentGroups = new Dictionary<Guid, RebarMetadata>();
                // Locked and hidden objects are included so that invisible dependents still follow
                // their host. The same settings are used in every scan here.
                ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
                {
                    NormalObjects = true,
                    LockedObjects = true,
                    HiddenObjects = true
                };

                foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
                {
                    if (!RebarMetadata.TryReadFrom(obj, out RebarMetadata meta))
                        continue;
                    if (meta.HostCurveId != hostCurveId)
                        continue;

                    if (!dependentGroups.ContainsKey(meta.RebarGroupId))
                    {
                        dependentGroups[meta.RebarGroupId] = meta;
                    }
                }

                foreach (var kvp in dependentGroups)
                {
                    // No undo record is made per dependent; the caller's record covers them.
                    UpdateRebarObject(doc, kvp.Value, recordUndo: false);
                }
            }
            finally
            {
                if (setFlag) _isUpdating = false;
            }
        }

        /// <summary>
        /// Searches the document for all objects matching the specified rebar group ID.
        /// </summary>
        public static List<RhinoObject> FindObjectsByRebarGroupId(RhinoDoc doc, Guid rebarGroupId)
        {
            List<RhinoObject> results = new List<RhinoObject>();
            if (doc == null || rebarGroupId == Guid.Empty) return results;

            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true
            };

            foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
            {
                if (RebarMetadata.TryReadFrom(obj, out RebarMetadata meta))
                {
                    if (meta.RebarGroupId == rebarGroupId)
                    {
                        results.Add(obj);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Builds the structural geometry for a rebar based on its metadata and associated host curve.
        /// </summary>
        public static RebarShapeResult BuildShapeForMetadata(RhinoDoc doc, RebarMetadata meta, List<RhinoObject> existingGroupObjects = null)
        {
            if (doc == null || meta == null) return null;

            double tol = doc.ModelAbsoluteTolerance;
            double mmToModel = RebarUnits.MmToModel(doc);

            switch (meta.GetShapeTypeEnum())
            {
                case RebarShapeType.Stirrup:
                    RhinoObject hostObjS = meta.HostCurveId != Guid.Empty ? doc.Objects.FindId(meta.HostCurveId) : null;
                    if (hostObjS?.Geometry is Curve hostCurveS)
                    {
                        return RebarFactory.CreateClosedStirrup(
                            hostCurveS,
                            meta.Cover,
                            meta.Diameter,
                            meta.HookCornerIndex,
                            tol,
                            meta.GetHookTypeEnum(),
                            mmToModel);
                    }
                    break;

                case RebarShapeType.CircularStirrup:
                    RhinoObject hostObjC = meta.HostCurveId != Guid.Empty ? doc.Objects.FindId(meta.HostCurveId) : null;
                    if (hostObjC?.Geometry is Curve hostCurveC)
                    {
                        return RebarFactory.CreateCircularStirrup(
                            hostCurveC,
                            meta.Cover,
                            meta.Diameter,
                            meta.GetHoopHookAngle(),
                            tol,
                            mmToModel);
                    }
                    break;

                case RebarShapeType.FreeBar:
                    // The free-bar plane always passes through the world origin, with only the
                    // normal taken from the metadata.
                    Plane drawingPlane = new Plane(Point3d.Origin, meta.PlaneNormal);
                    RhinoObject hostObjF = meta.HostCurveId != Guid.Empty ? doc.Objects.FindId(meta.HostCurveId) : null;
                    Curve path = hostObjF?.Geometry as Curve;
                    if (path != null)
                    {
                        // Refresh the host-line snapshot so the bar survives the line
                        // being deleted without an Undo.
                        meta.BaseCurve = path.DuplicateCurve();
                    }
                    else
                    {
                        path = meta.BaseCurve;
                    }
                    if (path == null)
                    {
                        return new RebarShapeResult { Error = "its base curve was deleted. Undo the delete, or redraw the bar with rrCurveToBar (base curves are now kept on the rrRebarHelperLines layer)." };
                    }
                    return RebarFactory.CreateCurveToBar(
                        path,
                        meta.Diameter,
                        (PlacementMode)meta.PlacementSide,
                        meta.Cover,
                        drawingPlane,
                        tol,
                        mmToModel,
                        meta.StartLengthOffset,
                        meta.EndLengthOffset);

                case RebarShapeType.Longitudinal:
                    // When the host points cannot be resolved, the stored endpoints are used, so
                    // the bar keeps its last position.
                    if (!LongitudinalHostBinder.TryGetUpdatedPoints(doc, meta, out Point3d start, out Point3d end))
                    {
                        start = meta.StartPoint;
                        end = meta.EndPoint;
                    }

                    RebarShapeResult longRes = RebarFactory.CreateLongitudinalBars(
                        start,
                        end,
                        meta.Quantity,
                        meta.Diameter,
                        (PlacementMode)meta.PlacementSide,
                        meta.PlaneNormal,
                        meta.DistributeBySpacing,
                        meta.Spacing,
                        mmToModel);
                    // In spacing mode the count comes from the geometry. Example: 7 centers
                    // written back means Quantity becomes 7.
                    if (meta.DistributeBySpacing && longRes.IsValid)
                    {
                        meta.Quantity = longRes.BarCenters.Count;
                    }
                    return longRes;

                case RebarShapeType.CircularBars:
                    RhinoObject hostObjB = meta.HostCurveId != Guid.Empty ? doc.Objects.FindId(meta.HostCurveId) : null;
                    Curve hostBoundary = ResolveHostCurve(doc, hostObjB);
                    if (hostBoundary != null)
                    {
                        return RebarFactory.CreateCircularBars(
                            hostBoundary,
                            meta.Quantity,
                            meta.Diameter,
                            (PlacementMode)meta.PlacementSide,
                            tol,
                            meta.Cover,
                            mmToModel);
                    }
                    break;
            }

            // Unknown shape types, and hosted types whose host is missing, give null. Callers
            // treat this as "not updatable".
            return null;
        }

        /// <summary>
        /// Deletes all tags and diagram sketches associated with a rebar group ID.
        /// </summary>
        public static void DeleteTagsAndSketches(RhinoDoc doc, Guid rebarGroupId)
        {
            if (doc == null || rebarGroupId == Guid.Empty) return;

            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true
            };

            // Matches are collected first and deleted afterwards, so the document is not changed
            // during enumeration.
            List<RhinoObject> toDelete = new List<RhinoObject>();
            foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
            {
                bool isTag = RebarMetadata.TryGetTagAssociation(obj.Geometry, out Guid tagGroupId) && tagGroupId == rebarGroupId;
                bool isSketch = RebarMetadata.TryGetSketchAssociation(obj.Geometry, out Guid sketchGroupId, out _) && sketchGroupId == rebarGroupId;
                // Multi-bar annotations are keyed to the GROUP's master id.
                bool isMulti = MultiRebarAnnotation.TryGetAssociation(obj.Geometry, out Guid masterId) && masterId == rebarGroupId;

                if (isTag || isSketch || isMulti)
                {
                    toDelete.Add(obj);
                }
            }

            bool setFlag = false;
            if (!_isUpdating)
            {
                _isUpdating = true;
                setFlag = true;
            }

            try
            {
                foreach (RhinoObject obj in toDelete)
                {
                    doc.Objects.Delete(obj, true);
                }
            }
            finally
            {
                if (setFlag) _isUpdating = false;
            }
        }

        private static void UpdateAssociatedTagsAndSketches(RhinoDoc doc, RebarMetadata meta, RebarShapeResult updatedShape)
        {
            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true
            };
            Dictionary<Point3d, PullOutSketchParts> sketchGroups = new Dictionary<Point3d, PullOutSketchParts>();

            // A snapshot is walked, since replacing a leader changes the document's object list.
            foreach (RhinoObject obj in doc.Objects.GetObjectList(settings).ToList())
            {
                if (obj.Geometry is Leader leader &&
                    RebarMetadata.TryGetTagAssociation(leader, out Guid tagGroupId) &&
                    tagGroupId == meta.RebarGroupId)
                {
                    // The leader is duplicated and then replaced, never edited in place. The tag
                    // association is written again on the clone so it follows the replacement.
                    if (leader.Duplicate() is Leader clone)
                    {
                        clone.PlainText = meta.FormatTagText();
                        RebarMetadata.SetTagAssociation(clone, meta.RebarGroupId);
                        doc.Objects.Replace(obj.Id, clone);
                    }
                }

                if (RebarMetadata.TryGetSketchAssociation(obj.Geometry, out Guid sketchGroupId, out Point3d insertPoint) &&
                    sketchGroupId == meta.RebarGroupId)
                {
                    // Parts sharing one insert point are treated as one diagram. Two sketches of
                    // the same bar at the same point would merge into one.
                    if (!sketchGroups.TryGetValue(insertPoint, out PullOutSketchParts parts))
                    {
                        parts = new PullOutSketchParts { InsertPoint = insertPoint };
                        sketchGroups[insertPoint] = parts;
                    }

                    parts.Add(obj);
                }
            }

            // Regular multi-bar schedule tables re-reduce their column from the
            // group's (already prepared) masters; the section table is informational.
            MultiRebarAnnotation.UpdateForBar(doc, meta, updatedShape);

            foreach (PullOutSketchParts parts in sketchGroups.Values)
            {
                // Section and linked bars never get their per-bar sketches rebuilt. Every part of
                // such a sketch is deleted, including its non-curve annotations.
                if (meta.IsSectionBar || meta.IsLinked)
                {
                    // Pull-out sketches are per-BAR diagrams; a stale per-bar sketch
                    // of a section or linked bar is removed rather than kept orphaned.
                    foreach (RhinoObject obj in parts.Objects)
                        doc.Objects.Delete(obj, true);
                    continue;
                }

                // The current bounding-box center of the drawn curves wins over the stored insert
                // point, so a sketch the user moved is redrawn where it now sits.
                Point3d center = parts.CurrentCenter.IsValid ? parts.CurrentCenter : parts.InsertPoint;
                if (center.IsValid && updatedShape?.Centerline != null)
                {
                    foreach (RhinoObject obj in parts.Objects)
                        doc.Objects.Delete(obj, true);

                    RhinoRebar.Commands.CmdPullOutSketch.CreatePullOutDiagram(
                        doc,
                        meta,
                        updatedShape.Centerline,
                        center,
                        style: SketchStyle(doc, parts),
                        pageViewportId: parts.PageViewportId,
                        sketchScale: parts.SketchScale(updatedShape.Centerline));
                }
            }
        }

        /// <summary>
        /// Regenerates every rebar-sketch drawing (scale bar, leader, label) whose
        /// host has been edited since its last regeneration, in place: same object
        /// ids, layers, and attributes, just new geometry. Hosts are re-paired by
        /// the id stored on each sketch, so a matching run of bars shares one pair.
        /// Returns the number of diagrams refreshed.
        /// </summary>
        public static int RedrawPullOutSketches(
            RhinoDoc doc,
            IEnumerable<RhinoObject> sketchObjects,
            DimensionStyle style)
        {
            // Sketches are keyed by host id plus insert point. Several sketches of one host at
            // different insert points therefore redraw as separate diagrams, and duplicates in the
            // input collapse into one key.
            var keys = new HashSet<(Guid hostId, Point3d insert)>();
            foreach (RhinoObject obj in sketchObjects)
            {
                if (RebarMetadata.TryGetSketchAssociation(obj?.Geometry, out Guid hostId, out Point3d insert))
                    keys.Add((hostId, insert));
            }
            // No recognisable sketch in the input means nothing is scanned and 0 is returned.
            if (keys.Count == 0) return 0;

            // Collect the existing drawing parts of every affected diagram.
            var byKey = new Dictionary<(Guid hostId, Point3d insert), PullOutSketchParts>();
            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true
            };
            foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
            {
                if (!RebarMetadata.TryGetSketchAssociation(obj.Geometry, out Guid hostId, out Point3d insert))
                    continue;
                if (!keys.Contains((hostId, insert))) continue;

                if (!byKey.TryGetValue((hostId, insert), out PullOutSketchParts parts))
                {
                    parts = new PullOutSketchParts { InsertPoint = insert };
                    byKey[(hostId, insert)] = parts;
                }
                parts.Add(obj);
            }

            int redrawn = 0;
            foreach (var kvp in byKey)
            {
                Guid hostId = kvp.Key.hostId;
                PullOutSketchParts parts = kvp.Value;

                List<RhinoObject> hostObjs = FindObjectsByRebarGroupId(doc, hostId);
                // A sketch whose host group no longer exists is left untouched, not deleted, and
                // is not counted.
                if (hostObjs.Count == 0) continue;
                if (!RebarMetadata.TryReadFrom(hostObjs[0], out RebarMetadata meta)) continue;

                RebarShapeResult shape = BuildShapeForMetadata(doc, meta, hostObjs);
                Point3d center = parts.CurrentCenter.IsValid ? parts.CurrentCenter : parts.InsertPoint;
                // Old parts are deleted only after a valid shape and center are known. A failed
                // rebuild therefore keeps the previous drawing instead of leaving a gap.
                if (shape == null || !shape.IsValid || shape.Centerline == null || !center.IsValid)
                    continue;

                foreach (RhinoObject obj in parts.Objects)
                    doc.Objects.Delete(obj, true);

                RhinoRebar.Commands.CmdPullOutSketch.CreatePullOutDiagram(
                    doc, meta, shape.Centerline, center,
                    // Page-drawing sketches rebuild their own scaled dimension style
                    // from the viewport; re-pinning the captured one would suppress
                    // exactly that, leaving the guide on the wrong scale.
                    style: parts.PageViewportId != Guid.Empty ? null : style,
                    pageViewportId: parts.PageViewportId,
                    sketchScale: parts.SketchScale(shape.Centerline));
                redrawn++;
            }
            return redrawn;
        }

        /// <summary>
        /// The dimension style a sketch was captured with, but only when it is one
        /// of our per-scale spec styles — not a copy of the source style that
        /// rrPrepareDrawing may have made with the settled guide color applied.
        /// The Detail Guide row writes that copy back from the SKETCH's style, so
        /// the captured id has to age out once the page drawing takes over.
        /// </summary>
        private static DimensionStyle SketchStyle(RhinoDoc doc, PullOutSketchParts parts)
        {
            DimensionStyle s = parts.StyleId != Guid.Empty
                ? doc.DimStyles.FindId(parts.StyleId) : null;
            // Only styles whose name starts with the ordinal prefix "RhinoRebar 1:" are handed
            // back. Any other captured style yields null, so the diagram picks its own.
            return s != null && s.Name != null && s.Name.StartsWith(AnnotationScales.StylePrefix, StringComparison.Ordinal) ? s : null;
        }

        /// <summary>Drawing parts of one pull-out sketch: parallel line, scale bar, and leader.</summary>
        private sealed class PullOutSketchParts
        {
            public Point3d InsertPoint = Point3d.Unset;
            public Point3d CurrentCenter = Point3d.Unset;
            public double LineLength;
            public double BarLength;
            public Guid StyleId = Guid.Empty;
            public Guid PageViewportId = Guid.Empty;
            public readonly List<RhinoObject> Objects = new List<RhinoObject>();

            public void Add(RhinoObject obj)
            {
                Objects.Add(obj);

                // Any part in page space marks the whole diagram as page-bound and records its
                // viewport.
                if (obj.Attributes.Space == ActiveSpace.PageSpace)
                    PageViewportId = obj.Attributes.ViewportId;

                // When a diagram has several annotations, the last one added sets StyleId, so
                // enumeration order decides which style is kept.
                if (obj.Geometry is AnnotationBase ann)
                    StyleId = ann.DimensionStyleId;

                // Each curve overwrites CurrentCenter and both lengths. The values kept come from
                // whichever curve was enumerated last.
                if (obj.Geometry is Curve curve)
                {
                    BoundingBox bbox = curve.GetBoundingBox(true);
                    if (bbox.IsValid)
                        CurrentCenter = bbox.Center;
                    LineLength = curve.GetLength();
                    BarLength = RebarMetadata.GetSketchBarLength(curve);
                }
            }

            /// <summary>
            /// Scale the diagram was drawn at, recovered by comparing the parallel
            /// line with the bar outline (both travel length). Old drawings that
            /// predate the bar record scale 1 — correct for their model-space guide.
            /// </summary>
            public double SketchScale(Curve centerline)
            {
                // A sketch with no recorded bar length that lives in modelspace is read as scale
                // 1. A page-space sketch falls through and measures against the centerline
                // instead.
                if (BarLength <= 0 && PageViewportId == Guid.Empty)
                    return 1.0;
                // With no recorded bar length, the regenerated centerline stands in. A missing
                // centerline gives 0, which the next guard turns into scale 1.
                double barLength = BarLength > 0 ? BarLength : centerline?.GetLength() ?? 0.0;
                if (LineLength <= 0 || barLength <= 0)
                    return 1.0;
                // LineLength and barLength are both travel lengths, so their ratio is the drawing
                // scale. Example: a 500 line over a 2500 bar gives 0.2.
                double scale = LineLength / barLength;
                // Ratios within 1e-6 of one snap to exactly 1.0, so a model-space diagram never
                // picks up a rounding-noise scale.
                return Math.Abs(scale - 1.0) < 1e-6 ? 1.0 : scale;
            }
        }
    }
}
