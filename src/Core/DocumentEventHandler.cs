using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using RhinoRebar.UI;

namespace RhinoRebar.Core
{
    public partial class DocumentEventHandler
    {
        public event Action<RhinoDoc> SelectionChanged;
        public event Action<RhinoDoc> LayersChanged;
        
        private bool _isRegistered = false;
        private readonly HashSet<Guid> _pendingModifiedHostIds = new HashSet<Guid>();
        private readonly HashSet<Guid> _pendingDeletedGroupIds = new HashSet<Guid>();
        private readonly HashSet<Guid> _pendingDeletedMasterIds = new HashSet<Guid>();
        private readonly HashSet<Guid> _pendingAddedIds = new HashSet<Guid>();
        private readonly HashSet<Guid> _replacedIds = new HashSet<Guid>();
        private readonly Dictionary<Guid, RhinoObject> _pendingDeletedCurves = new Dictionary<Guid, RhinoObject>();
        private readonly Dictionary<Guid, GeometryBase> _pendingEditedBars = new Dictionary<Guid, GeometryBase>();
        private readonly Dictionary<Guid, RhinoObject> _explodeDeleted = new Dictionary<Guid, RhinoObject>();
        private readonly HashSet<Guid> _explodeAdded = new HashSet<Guid>();
        private readonly Dictionary<Guid, (Guid annotationId, int groupIndex)> _pendingUngroupedAnnotations = new Dictionary<Guid, (Guid, int)>();
        private readonly HashSet<Guid> _pendingEditedAnnotationIds = new HashSet<Guid>();
        private bool _idleHooked;
        private bool _explodeRunning;
        private bool _explodePending;

        // User-data keys RhinoRebar objects can carry.
        private static readonly string[] RebarDataKeys =
        {
            RebarMetadata.DictionaryKey,
            RebarMetadata.TagDictionaryKey,
            RebarMetadata.SketchDictionaryKey,
            MultiRebarAnnotation.DictionaryKey
        };

        public void Register()
        {
            if (_isRegistered) return;

            RhinoDoc.SelectObjects += OnSelectObjects;
            RhinoDoc.DeselectObjects += OnDeselectObjects;
            RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;
            
            RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
            RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
            RhinoDoc.AddRhinoObject += OnAddRhinoObject;
            RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
            
            RhinoDoc.LayerTableEvent += OnLayerTableEvent;
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            RhinoDoc.NewDocument += OnDocumentSwitched;
            RhinoDoc.ActiveDocumentChanged += OnDocumentSwitched;

            // Track Rhino's built-in Explode command so its children are never
            // mistaken for independent objects (see the handlers below).
            Command.BeginCommand += OnBeginCommand;
            Command.EndCommand += OnEndCommand;

            _isRegistered = true;
        }

        public void Unregister()
        {
            if (!_isRegistered) return;

            RhinoDoc.SelectObjects -= OnSelectObjects;
            RhinoDoc.DeselectObjects -= OnDeselectObjects;
            RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
            
            RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
            RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;
            RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
            RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
            
            RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
            RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            RhinoDoc.NewDocument -= OnDocumentSwitched;
            RhinoDoc.ActiveDocumentChanged -= OnDocumentSwitched;

            Command.BeginCommand -= OnBeginCommand;
            Command.EndCommand -= OnEndCommand;

            _isRegistered = false;
        }

        private void OnSelectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            SelectionChanged?.Invoke(e.Document);
        }

        private void OnDeselectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            SelectionChanged?.Invoke(e.Document);
        }

        private void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            SelectionChanged?.Invoke(e.Document);
        }

        private void OnLayerTableEvent(object sender, LayerTableEventArgs e)
        {
            LayersChanged?.Invoke(e.Document);
        }

        private void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            LayersChanged?.Invoke(e.Document);
        }

        private void OnDocumentSwitched(object sender, DocumentEventArgs e)
        {
            LayersChanged?.Invoke(e.Document);
        }

        private void OnBeginCommand(object sender, CommandEventArgs e)
        {
            if (!IsExplode(e)) return;
            _explodeRunning = true;
            // Each Explode starts with empty sets, so pieces from an earlier, unresolved run never
            // mix with this one.
            _explodeDeleted.Clear();
            _explodeAdded.Clear();
        }

        private void OnEndCommand(object sender, CommandEventArgs e)
        {
            // Checking _explodeRunning as well ignores an EndCommand for Explode whose
            // BeginCommand was never seen, for instance one that started before Register.
            if (!_explodeRunning || !IsExplode(e)) return;
            _explodeRunning = false;
            // An explode only needs a decision when the command succeeded and both deleted
            // originals and added pieces were seen; a cancelled or no-op Explode is dropped.
            _explodePending = e.CommandResult == Result.Success
                              && _explodeDeleted.Count > 0 && _explodeAdded.Count > 0;
            if (!_explodePending)
            {
                _explodeDeleted.Clear();
                _explodeAdded.Clear();
            }
            HookIdle();
        }

        private static bool IsExplode(CommandEventArgs e)
        {
            return string.Equals(e.CommandEnglishName, "Explode", StringComparison.OrdinalIgnoreCase);
        }

        private void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            // Replacements made by RebarUpdater itself are ignored, so its own writes never
            // trigger another cascade or guard pass.
            if (RebarUpdater.IsUpdating || e.Document == null || e.ObjectId == Guid.Empty) return;

            // Record the ID any time an object is explicitly modified, so we can cascade updates.
            _pendingModifiedHostIds.Add(e.ObjectId);

            // Remember each guarded bar's geometry as it was before this
            // change, once per idle pass: the guard at idle checks the
            // user's change against this baseline.
            if (!e.Document.UndoActive && !e.Document.RedoActive
                && !_pendingEditedBars.ContainsKey(e.ObjectId)
                && RebarMetadata.TryReadFrom(e.OldRhinoObject, out var editedMeta)
                && IsGuardedShape(editedMeta)
                && e.OldRhinoObject.Geometry != null)
            {
                // Only the first replacement in an idle pass is kept, which makes the baseline the
                // geometry from before all of the user's changes, even when several replaces
                // arrive. The copy is stored so that later changes to the old object cannot alter
                // the baseline.
                _pendingEditedBars[e.ObjectId] = e.OldRhinoObject.Geometry.Duplicate();
            }

            // Remember edited multi-rebar annotations for the follow pass at idle.
            if (!e.Document.UndoActive && !e.Document.RedoActive)
            {
                // The new geometry is read first and the old one is the fallback, so an object
                // still counts as an annotation when only one side carries the association.
                var annotationGeometry = e.NewRhinoObject?.Geometry ?? e.OldRhinoObject?.Geometry;
                if (MultiRebarAnnotation.TryGetAnnotationId(annotationGeometry, out _))
                {
                    _pendingEditedAnnotationIds.Add(e.ObjectId);
                }
            }

            // Replaced ids are passed to the copy handler so it can tell a modified object apart
            // from a new copy. The set is cleared on every pass.
            _replacedIds.Add(e.ObjectId);

            HookIdle();
        }

        private void OnAddRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            var obj = e.TheObject;
            // Undo and redo restore a known state, so added objects are not processed again while
            // either is active.
            if (RebarUpdater.IsUpdating || obj?.Document == null || obj.Document.UndoActive || obj.Document.RedoActive) return;

            // Objects laid down by an ongoing Explode are not independent.
            if (_explodeRunning) _explodeAdded.Add(obj.Id);

            var geom = obj.Geometry;

            // Flag the newly added object IF it carries rebar metadata or
            // association data (tag, sketch or multi-rebar annotation) so we process it at idle
            if (RebarMetadata.TryReadFrom(obj, out _) ||
                RebarMetadata.TryGetTagAssociation(geom, out _) ||
                RebarMetadata.TryGetSketchAssociation(geom, out _, out _) ||
                MultiRebarAnnotation.TryGetAssociation(geom, out _))
            {
                _pendingAddedIds.Add(obj.Id);
                HookIdle();
            }
        }

        private void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (RebarUpdater.IsUpdating || e.Document == null || e.Document.UndoActive || e.Document.RedoActive) return;
            if (e.OldAttributes == null || e.NewAttributes == null) return;
            // Only a drop in group count counts as ungrouping; adding to a group or keeping the
            // same groups is ignored.
            if (e.NewAttributes.GroupCount >= e.OldAttributes.GroupCount) return;

            // A multi-rebar annotation carries its RhinoRebar group data, so
            // it still FOLLOWS its bar after being ungrouped. Supported this
            // way, the only thing left is to warn that grouping matters (a
            // copy of a grouped annotation can otherwise pair with the wrong
            // bar). The decision runs at idle, not here: Rhino rejects a
            // messagebox run synchronously inside its own modify event.
            if (!MultiRebarAnnotation.TryGetAnnotationId(e.RhinoObject?.Geometry, out Guid annotationId)) return;
            var oldGroups = e.OldAttributes.GetGroupList();
            // The first former group is used as the key; -1 stands for an object that had no group
            // list.
            int groupIndex = oldGroups != null && oldGroups.Length > 0 ? oldGroups[0] : -1;
            // The first report wins, so an object that is ungrouped in several steps before idle
            // keeps its original annotation and group.
            if (!_pendingUngroupedAnnotations.ContainsKey(e.RhinoObject.Id))
                _pendingUngroupedAnnotations[e.RhinoObject.Id] = (annotationId, groupIndex);
            HookIdle();
        }

        private void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            // Unlike the other handlers, this one does not return during undo or redo: deleted
            // group ids are still collected then, so tags and sketches of a bar that is gone can
            // be cleaned up.
            if (RebarUpdater.IsUpdating || e.TheObject?.Document == null) return;

            // Part of an ongoing Explode: remember it for the idle handler.
            if (_explodeRunning && !e.TheObject.Document.UndoActive && !e.TheObject.Document.RedoActive)
            {
                _explodeDeleted[e.ObjectId] = e.TheObject;
            }

            if (RebarMetadata.TryReadFrom(e.TheObject, out var metadata) && metadata.RebarGroupId != Guid.Empty)
            {
                _pendingDeletedGroupIds.Add(metadata.RebarGroupId);
                // Only a direct deletion of a non-linked master leads to the linked-drawings
                // question; deleting a linked drawing, or undoing, never asks.
                if (!metadata.IsLinked && !e.TheObject.Document.UndoActive && !e.TheObject.Document.RedoActive)
                {
                    _pendingDeletedMasterIds.Add(metadata.RebarGroupId);
                }
                HookIdle();
            }
            // A deleted curve may be the base curve of a bar. The deletion is
            // recorded and confirmed at idle, when Rhino is no longer busy.
            else if (e.TheObject.Geometry is Curve
                     && !e.TheObject.Document.UndoActive && !e.TheObject.Document.RedoActive)
            {
                _pendingDeletedCurves[e.ObjectId] = e.TheObject;
                HookIdle();
            }
            
            // This fires on every deletion, so panels refresh even when nothing is queued.
            SelectionChanged?.Invoke(e.TheObject.Document);
        }

        private void HookIdle()
        {
            if (_idleHooked) return;
            _idleHooked = true;
            RhinoApp.Idle += ProcessPendingOnIdle;
        }

        private void ProcessPendingOnIdle(object sender, EventArgs e)
        {
            // The handler unhooks itself first, so any HookIdle call made while this pass runs
            // arms a fresh pass for the next idle instead of being swallowed by a flag that is
            // still set.
            RhinoApp.Idle -= ProcessPendingOnIdle;
            // Must be reset together with the unhook above: HookIdle checks this flag, and if it
            // stayed true no later event could ever schedule another pass.
            _idleHooked = false;

            // Midway through Explode the deleted and added objects are
            // reported one by one, too early to tell a destructive explode
            // from a harmless one: keep everything for the true Idle.
            if (_explodeRunning) return;

            // When RebarUpdater is busy, the pending sets are kept untouched for a later pass
            // instead of being dropped.
            if (RebarUpdater.IsUpdating || (_pendingModifiedHostIds.Count == 0 && _pendingDeletedGroupIds.Count == 0 && _pendingAddedIds.Count == 0 && _pendingDeletedCurves.Count == 0 && _pendingEditedBars.Count == 0 && !_explodePending && _pendingUngroupedAnnotations.Count == 0))
                return; // Loop prevention or no pending works

            var doc = RhinoDoc.ActiveDoc;
            // With no active document nothing can be resolved, so every queue is emptied to keep
            // stale ids from being applied to the next document.
            if (doc == null)
            {
                _pendingModifiedHostIds.Clear();
                _pendingDeletedGroupIds.Clear();
                _pendingDeletedMasterIds.Clear();
                _pendingAddedIds.Clear();
                _replacedIds.Clear();
                _pendingDeletedCurves.Clear();
                _pendingEditedBars.Clear();
                _explodePending = false;
                _explodeDeleted.Clear();
                _explodeAdded.Clear();
                _pendingUngroupedAnnotations.Clear();
                _pendingEditedAnnotationIds.Clear();
                return;
            }

            // Confirm an ungrouped multi-rebar annotation. Runs first: no
            // other pending work acts on its bar at this point.
            if (_pendingUngroupedAnnotations.Count > 0)
            {
                // Each queue is copied and then cleared before its handler runs, so events raised
                // by the handler fill a fresh queue for the next pass instead of changing the
                // collection being read.
                var ungrouped = new Dictionary<Guid, (Guid annotationId, int groupIndex)>(_pendingUngroupedAnnotations);
                _pendingUngroupedAnnotations.Clear();
                ConfirmUngroupedAnnotations(doc, ungrouped);
            }

            // Resolve a pending Explode before anything else runs, so the
            // follow/cascade handling below sees the final document state.
            if (_explodePending)
            {
                _explodePending = false;
                var deleted = new Dictionary<Guid, RhinoObject>(_explodeDeleted);
                var added = new HashSet<Guid>(_explodeAdded);
                _explodeDeleted.Clear();
                _explodeAdded.Clear();
                // ConfirmExplodedBars removes its own ids from _pendingAddedIds,
                // _pendingDeletedGroupIds and _pendingDeletedMasterIds, so it must run before
                // those queues are copied below.
                ConfirmExplodedBars(doc, deleted, added);
            }

            // Process edited bar centre-lines: translation-only moves of a
            // free bar stay; anything else is undone and the user is pointed
            // at the base curve.
            if (_pendingEditedBars.Count > 0)
            {
                var editedBars = new Dictionary<Guid, GeometryBase>(_pendingEditedBars);
                _pendingEditedBars.Clear();
                // _pendingModifiedHostIds is passed while still filled, so bars whose host was
                // edited in the same pass are left to the cascade. The queue is copied and cleared
                // only after this call.
                GuardEditedBars(doc, editedBars, _pendingModifiedHostIds);
            }

            // Confirm deleted base curves: if a deleted line is the host of a
            // placed bar, ask before letting it go. Runs at idle, not when
            // Rhino reports the deletion, because a messagebox shown inside
            // that event is rejected by Rhino.
            if (_pendingDeletedCurves.Count > 0)
            {
                var deletedCurves = new Dictionary<Guid, RhinoObject>(_pendingDeletedCurves);
                _pendingDeletedCurves.Clear();
                ConfirmDeletedBaseCurves(doc, deletedCurves);
            }

            // Confirm copies: Process AddedIds BEFORE modified IDs so new renumbering metadata is refreshed.
            if (_pendingAddedIds.Count > 0)
            {
                var added = new List<Guid>(_pendingAddedIds);
                var replaced = new HashSet<Guid>(_replacedIds);
                _pendingAddedIds.Clear();
                _replacedIds.Clear();
                // Only a nonzero undo serial number is closed in the finally block; the same
                // pattern is used for every undo record in this class.
                uint undoRecord = doc.BeginUndoRecord("Separate Copied RhinoRebar");
                try
                {
                    RebarCopyHandler.ProcessAddedObjects(doc, added, replaced);
                }
                finally
                {
                    if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
                }
            }

            // Also runs when nothing was added, so ids of replaced plain objects never carry over
            // to a later pass.
            _replacedIds.Clear(); // drop any stale ids for objects left as normal geometry

            // Copy list for processing
            var modifiedIds = new List<Guid>(_pendingModifiedHostIds);
            _pendingModifiedHostIds.Clear();

            var deletedGroupIds = new List<Guid>(_pendingDeletedGroupIds);
            _pendingDeletedGroupIds.Clear();

            // Masters deleted directly by the user: only for these are the
            // linked drawings asked about.
            var deletedMasterIds = new HashSet<Guid>(_pendingDeletedMasterIds);
            _pendingDeletedMasterIds.Clear();

            var editedAnnotationIds = new HashSet<Guid>(_pendingEditedAnnotationIds);
            _pendingEditedAnnotationIds.Clear();

            // Cascade update modified IDs (e.g. base curves of rebars), and let
            // multi-rebar annotations follow the bars they measure
            if (modifiedIds.Count > 0 && HasRebarLayers(doc))
            {
                // Membership is tested against this set, so each modified id costs one hash lookup
                // instead of one scan of the document per id.
                var hostCurveIds = FindHostCurveIds(doc); // one pass over the document
                uint undoRecord = doc.BeginUndoRecord("Cascade RhinoRebar Host Edit");
                try
                {
                    foreach (var hostId in modifiedIds)
                    {
                        if (hostCurveIds.Contains(hostId))
                        {
                            RebarUpdater.CascadeUpdateByHostCurveId(doc, hostId);
                        }
                    }
                    // FollowBars gets all modified ids, not only the host curves, so annotations
                    // also follow bars that were edited directly.
                    MultiRebarAnnotation.FollowBars(doc, modifiedIds, editedAnnotationIds);
                }
                finally
                {
                    if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
                }
            }

            // Cascade delete children if a master bar is deleted
            if (deletedGroupIds.Count > 0)
            {
                uint undoRecord = doc.BeginUndoRecord("Delete RhinoRebar Tags and Sketches");
                try
                {
                    foreach (var masterGroupId in deletedGroupIds)
                    {
                        // Check if we still have active rebars mapped to this master group
                        bool hasRemainingRebars = RebarUpdater.FindObjectsByRebarGroupId(doc, masterGroupId).Count > 0;
                        if (!hasRemainingRebars)
                        {
                            RebarUpdater.DeleteTagsAndSketches(doc, masterGroupId);
                        }
                    }
                }
                finally
                {
                    if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
                }

                // Only groups that were emptied completely reach the question;
                // ConfirmDeletedMasters checks again whether any object is left in each group.
                ConfirmDeletedMasters(doc, deletedGroupIds.Where(id => deletedMasterIds.Contains(id)));
                doc.Views.Redraw();
            }

            SelectionChanged?.Invoke(doc);
        }

        /// <summary>
        /// Whether the document holds the RhinoRebar layer: the cheapest
        /// guard before touching the (potentially large) object table.
        /// </summary>
        private static bool HasRebarLayers(RhinoDoc doc)
        {
            // FindByFullPath returns the second argument, -1, when no layer has this path.
            return doc.Layers.FindByFullPath(LayerManager.ParentLayer, -1) >= 0;
        }

        /// <summary>
        /// The host curve ids used by placed rebars, read in one pass.
        /// </summary>
        private static HashSet<Guid> FindHostCurveIds(RhinoDoc doc)
        {
            var result = new HashSet<Guid>();
            // Locked and hidden objects are included, so a host used only by a hidden bar still
            // counts as a host.
            var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = true };
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (RebarMetadata.TryReadFrom(obj, out var meta) && meta.HostCurveId != Guid.Empty)
                    result.Add(meta.HostCurveId);
            }
            return result;
        }

        /// <summary>
        /// A curve was deleted. If it is the base curve of a free bar, asks
        /// whether to delete those bars with it or to restore the line.
        /// </summary>
        private static void ConfirmDeletedBaseCurves(RhinoDoc doc, Dictionary<Guid, RhinoObject> deletedCurves)
        {
            var gone = new Dictionary<Guid, RhinoObject>();
            foreach (var kv in deletedCurves)
            {
                var meanwhile = doc.Objects.FindId(kv.Key);
                // A curve that came back before idle (through undo, or a restore by another pass)
                // is no longer treated as deleted.
                if (meanwhile == null || meanwhile.IsDeleted) gone[kv.Key] = kv.Value;
            }
            if (gone.Count == 0) return;

            // Without the RhinoRebar layer no bar can depend on the line.
            if (!HasRebarLayers(doc)) return;

            // Which rebars does the deleted geometry belong to?
            var bars = new Dictionary<Guid, RebarMetadata>();
            var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = true };
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (!RebarMetadata.TryReadFrom(obj, out var meta)) continue;
                // Only free bars make their base curve worth a question; other shapes that name
                // the curve as host are not collected.
                if (meta.GetShapeTypeEnum() != RebarShapeType.FreeBar) continue;
                if (!gone.ContainsKey(meta.HostCurveId)) continue;
                // One entry per rebar group, so a bar drawn as several objects appears once in the
                // message.
                if (!bars.ContainsKey(meta.RebarGroupId)) bars[meta.RebarGroupId] = meta;
            }
            if (bars.Count == 0) return;

            string names = string.Join(", ", bars.Values.Select(m => "[" + m.Mark + "]"));
            var answer = Dialogs.ShowMessage(
                $"The deleted line is the base curve of rebar {names}.\n\n" +
                "If you delete the base curves on rrRebarHelperLines, the rebar will not behave properly. " +
                "It is suggested to keep them: they are on the rrRebarHelperLines layer and are not printed.\n\n" +
                "Yes: delete the line together with its rebar, pull-out sketches and tags.\n" +
                "No: cancel and keep the line.",
                "RhinoRebar: delete base curve?",
                ShowMessageButton.YesNo, ShowMessageIcon.Warning);

            bool deleteBars = answer == ShowMessageResult.Yes;

            // Only curves hosting a collected free bar are restored on "No"; other deleted curves
            // stay deleted.
            var hostIds = new HashSet<Guid>(bars.Values.Select(m => m.HostCurveId));
            uint undoRecord = doc.BeginUndoRecord(deleteBars ? "Delete RhinoRebar with Base Curve" : "Restore RhinoRebar Base Curve");
            try
            {
                RebarUpdater.RunLocked(() =>
                {
                    if (deleteBars)
                    {
                        DeleteBarsWithAnnotations(doc, bars.Keys);
                    }
                    else
                    {
                        foreach (var lineId in hostIds)
                            doc.Objects.Undelete(gone[lineId]);
                    }
                });
            }
            finally
            {
                if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
            }

            RhinoApp.WriteLine(deleteBars
                ? $"RhinoRebar: deleted rebar {names} with its base curve."
                : $"RhinoRebar: base curve kept.");
            doc.Views.Redraw();
        }

        /// <summary>
        /// A multi-rebar annotation was ungrouped. Ungrouping is not advised;
        /// the ungrouping is kept only when the warning is explicitly
        /// accepted, otherwise each annotation is grouped again.
        /// </summary>
        private static void ConfirmUngroupedAnnotations(RhinoDoc doc, Dictionary<Guid, (Guid annotationId, int groupIndex)> ungrouped)
        {
            // Collect the objects per annotation and former group.
            var annotations = new Dictionary<(Guid id, int groupIndex), List<RhinoObject>>();
            // The key is the (annotation id, former group) pair, so two copies of one annotation
            // that sat in different groups are regrouped separately.
            foreach (var kv in ungrouped)
            {
                var obj = doc.Objects.FindId(kv.Key);
                if (obj == null || obj.IsDeleted) continue;
                if (!annotations.TryGetValue(kv.Value, out var objects))
                {
                    objects = new List<RhinoObject>();
                    annotations[kv.Value] = objects;
                }
                objects.Add(obj);
            }
            if (annotations.Count == 0) return;

            var answer = Dialogs.ShowMessage(
                (annotations.Count == 1
                    ? "You are ungrouping a multi-rebar annotation (rrMultiRebar)."
                    : $"You are ungrouping {annotations.Count} multi-rebar annotations (rrMultiRebar).") +
                "\n\nIt stays connected to its bar: the dimensions and the tag text still follow the bar. " +
                "Ungrouping is not advised, though: its dimensions and tag are no longer selected and moved " +
                "together, and a copy of it made without the bar can get mixed up with the original.\n\n" +
                "Yes: ungroup anyway.\nNo: cancel and keep it grouped.",
                "RhinoRebar: ungroup multi-rebar annotation?",
                ShowMessageButton.YesNo, ShowMessageIcon.Warning);

            // "Yes" changes nothing: the objects stay ungrouped.
            if (answer == ShowMessageResult.Yes)
            {
                RhinoApp.WriteLine("RhinoRebar: multi-rebar annotation ungrouped; it still follows its bar.");
                return;
            }

            uint undoRecord = doc.BeginUndoRecord("Regroup RhinoRebar Multi-Rebar Annotation");
            try
            {
                RebarUpdater.RunLocked(() =>
                {
                    // Restore ONE common group per annotation.
                    foreach (var objects in annotations.Values)
                    {
                        // A new group is created for each annotation instead of reusing the former
                        // index. If creation fails, that annotation stays ungrouped.
                        int groupIndex = doc.Groups.Add();
                        if (groupIndex < 0) continue;
                        foreach (var obj in objects)
                        {
                            var attr = obj.Attributes.Duplicate();
                            // Any remaining group memberships are removed first, so each object
                            // ends up in exactly the one restored group.
                            attr.RemoveFromAllGroups();
                            attr.AddToGroup(groupIndex);
                            doc.Objects.ModifyAttributes(obj, attr, true);
                        }
                    }
                });
            }
            finally
            {
                if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
            }
            RhinoApp.WriteLine("RhinoRebar: ungroup cancelled, the multi-rebar annotation is grouped again.");
            doc.Views.Redraw();
        }

        /// <summary>
        /// After Rhino's Explode: asks whether to explode the shattered
        /// RhinoRebar objects for good (data stripped from the pieces, rebar
        /// detached, annotations made plain) or to cancel - removing the
        /// pieces and restoring the original objects.
        /// </summary>
        private void ConfirmExplodedBars(RhinoDoc doc, Dictionary<Guid, RhinoObject> deleted, HashSet<Guid> added)
        {
            // Rebar group id -> metadata of the exploded rebars.
            var bars = new Dictionary<Guid, RebarMetadata>();
            // Only deleted originals are inspected; the added pieces are never read for metadata.
            foreach (var obj in deleted.Values)
            {
                if (!RebarMetadata.TryReadFrom(obj, out var meta) || meta.RebarGroupId == Guid.Empty) continue;
                if (!bars.ContainsKey(meta.RebarGroupId)) bars[meta.RebarGroupId] = meta;
            }

            // Tags / sketches / multi-rebar annotations are shattered like any
            // other object, so the pieces keep their rebar data. Those are
            // counted too.
            int annotationShards = 0;
            // Sketch pieces are keyed by bar group and insertion point, so one sketch counts once
            // however many of its pieces were exploded.
            var sketchKeys = new HashSet<(Guid barGroupId, Point3d insertionPoint)>();
            var multiRebarIds = new HashSet<Guid>();
            foreach (var obj in deleted.Values)
            {
                var geom = obj.Geometry;
                // Tags are counted per piece, while sketches and multi-rebar annotations are
                // counted once per key; for example 2 tag pieces, 3 pieces of one sketch and 1
                // annotation give 2 + 1 + 1 = 4.
                if (RebarMetadata.TryGetTagAssociation(geom, out _)) annotationShards++;
                else if (RebarMetadata.TryGetSketchAssociation(geom, out var barGroupId, out var insertionPoint)) sketchKeys.Add((barGroupId, insertionPoint));
                else if (MultiRebarAnnotation.TryGetAnnotationId(geom, out var annotationId)) multiRebarIds.Add(annotationId);
            }
            annotationShards += sketchKeys.Count + multiRebarIds.Count;

            // An explode of plain geometry only ends here without a prompt, leaving the queued
            // work to the normal passes.
            if (bars.Count == 0 && annotationShards == 0) return;

            // They are handled right here: the per-object handling for them
            // must not run as well.
            foreach (var id in added) _pendingAddedIds.Remove(id);
            foreach (var barId in bars.Keys)
            {
                _pendingDeletedGroupIds.Remove(barId);
                _pendingDeletedMasterIds.Remove(barId);
            }

            // Distinct is used because different groups can share a mark.
            string names = string.Join(", ", bars.Values.Select(m => "[" + m.Mark + "]").Distinct());
            string target = bars.Count > 0 ? "rebar " + names : $"{annotationShards} RhinoRebar annotation(s)";

            var lines = new List<string>();
            if (bars.Count > 0)
            {
                lines.Add($"You exploded rebar {names}. The pieces will be plain lines and will no longer behave as a rebar:\n\n" +
                    "- they lose all rebar data and are no longer counted in the schedule\n" +
                    "- its tags, pull-out sketches and multi-rebar annotations are deleted\n" +
                    "- bars placed on it (longitudinal / circular bars) stay where they are but no longer follow it\n" +
                    "- its linked drawings become normal bars\n" +
                    "- its base curve on the rrRebarHelperLines layer is deleted");
            }
            if (annotationShards > 0)
            {
                lines.Add($"You exploded {annotationShards} RhinoRebar annotation(s) (tag, multi-rebar dimension or pull-out sketch). " +
                    "The pieces will be plain lines and text: they no longer update when the bar changes and are " +
                    "not deleted with it. The rest of an exploded multi-rebar annotation or pull-out sketch becomes plain as well.");
            }

            var answer = Dialogs.ShowMessage(
                string.Join("\n\n", lines) +
                "\n\nYes: explode anyway.\n" +
                (bars.Count > 0 ? "No: cancel and keep the rebar." : "No: cancel and keep the annotation."),
                bars.Count > 0 ? "RhinoRebar: explode rebar?" : "RhinoRebar: explode annotation?",
                ShowMessageButton.YesNo, ShowMessageIcon.Warning);

            bool explode = answer == ShowMessageResult.Yes;

            uint undoRecord = doc.BeginUndoRecord(explode ? "Explode RhinoRebar" : "Cancel RhinoRebar Explode");
            try
            {
                RebarUpdater.RunLocked(() =>
                {
                    if (explode)
                    {
                        // Every added piece is stripped, including pieces of bars and annotations,
                        // so no piece keeps rebar data.
                        foreach (var id in added) StripRebarData(doc, id);
                        if (bars.Count > 0)
                            DetachExplodedBars(doc, bars, new HashSet<Guid>(deleted.Keys));
                        if (sketchKeys.Count > 0 || multiRebarIds.Count > 0)
                            DetachAnnotationParts(doc, sketchKeys, multiRebarIds);
                    }
                    else
                    {
                        foreach (var id in added)
                        {
                            var shard = doc.Objects.FindId(id);
                            if (shard != null && !shard.IsDeleted)
                                doc.Objects.Delete(shard, true);
                        }
                        foreach (var obj in deleted.Values)
                            doc.Objects.Undelete(obj);
                    }
                });
            }
            finally
            {
                if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
            }

            RhinoApp.WriteLine(explode
                ? $"RhinoRebar: {target} exploded; the pieces are plain objects."
                : $"RhinoRebar: explode cancelled, {target} kept.");
            doc.Views.Redraw();
        }

        /// <summary>
        /// After an explode was accepted: the tags and sketches of the
        /// exploded rebars are deleted, bars placed on them lose their host,
        /// their linked drawings become bars of their own, and a base curve
        /// on the helper layer that no other bar uses is deleted.
        /// </summary>
        private static void DetachExplodedBars(RhinoDoc doc, Dictionary<Guid, RebarMetadata> bars, HashSet<Guid> explodedIds)
        {
            foreach (var barId in bars.Keys)
                RebarUpdater.DeleteTagsAndSketches(doc, barId);

            var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = true };
            var placed = new Dictionary<Guid, RebarMetadata>();
            var hostUsers = new HashSet<Guid>();
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (!RebarMetadata.TryReadFrom(obj, out var meta)) continue;
                // Objects of the exploded groups are skipped, so their own hosts never count as
                // used.
                if (bars.ContainsKey(meta.RebarGroupId)) continue;
                // Every other bar adds its host, including Guid.Empty; orphanHosts filters empty
                // ids out.
                hostUsers.Add(meta.HostCurveId);
                // A bar is collected when it was placed on an exploded object or belongs to an
                // exploded master.
                if ((explodedIds.Contains(meta.HostCurveId) || bars.ContainsKey(meta.MasterGroupId))
                    && !placed.ContainsKey(meta.RebarGroupId))
                    placed[meta.RebarGroupId] = meta;
            }

            foreach (var meta in placed.Values)
            {
                if (explodedIds.Contains(meta.HostCurveId))
                {
                    // Its guide line was among the shards: the bar keeps its
                    // last placement, but nothing follows it any more.
                    meta.HostCurveId = Guid.Empty;
                    // -1 is used for "no segment" together with the empty host id.
                    meta.HostSegmentIndex = -1;
                    RhinoApp.WriteLine($"RhinoRebar: bar [{meta.Mark}] was placed on the exploded rebar and no longer follows it.");
                }
                // A linked drawing of an exploded rebar is unlinked; every
                // other bar gets its metadata rewritten.
                if (meta.IsLinked && bars.ContainsKey(meta.MasterGroupId)
                    && RebarLinks.Unlink(doc, meta))
                    continue;
                RebarUpdater.RewriteMetadata(doc, meta);
            }

            // Host base curves left without any bar are orphaned helper
            // geometry: delete them.
            var orphanHosts = bars.Values
                .Where(m => m.GetShapeTypeEnum() == RebarShapeType.FreeBar
                            && m.HostCurveId != Guid.Empty && !hostUsers.Contains(m.HostCurveId))
                .Select(m => m.HostCurveId).Distinct().ToList();
            if (orphanHosts.Count > 0)
            {
                int helperLayer = LayerManager.GetLayerIndex(doc, LayerManager.HelperLinesLayer);
                foreach (var hostId in orphanHosts)
                {
                    var obj = doc.Objects.FindId(hostId);
                    // Only a base curve on the helper layer is deleted, so a user's curve on
                    // another layer that served as host survives.
                    if (obj != null && !obj.IsDeleted && obj.Attributes.LayerIndex == helperLayer)
                        doc.Objects.Delete(obj, true);
                }
            }
        }

        /// <summary>
        /// After an explode was accepted: the rest of an exploded sketch or
        /// multi-rebar annotation is still on the drawing with its
        /// association intact. Strip it too: the whole annotation becomes
        /// plain text / plain lines, never updated again.
        /// </summary>
        private static void DetachAnnotationParts(RhinoDoc doc, HashSet<(Guid, Point3d)> sketchKeys, HashSet<Guid> multiRebarIds)
        {
            var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = true };
            var toStrip = new List<Guid>();
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                var geom = obj.Geometry;
                // Sketch parts are matched by the same (group, insertion point) key collected in
                // ConfirmExplodedBars.
                if ((RebarMetadata.TryGetSketchAssociation(geom, out var barGroupId, out var insertionPoint) && sketchKeys.Contains((barGroupId, insertionPoint)))
                    || (MultiRebarAnnotation.TryGetAnnotationId(geom, out var annotationId) && multiRebarIds.Contains(annotationId)))
                {
                    toStrip.Add(obj.Id);
                }
            }

            foreach (var id in toStrip)
                StripRebarData(doc, id);
        }

        /// <summary>
        /// Removes every RhinoRebar data entry from an object's geometry and attributes and writes
        /// the object back, so it is a plain object from then on.
        /// </summary>
        private static void StripRebarData(RhinoDoc doc, Guid objectId)
        {
            var obj = doc.Objects.FindId(objectId);
            if (obj?.Geometry == null) return;
            var geom = obj.Geometry.Duplicate();
            var attr = obj.Attributes.Duplicate();
            foreach (string key in RebarDataKeys)
            {
                geom.UserDictionary.Remove(key);
                attr.UserDictionary.Remove(key);
            }
            doc.Objects.Replace(objectId, geom, true);
            doc.Objects.ModifyAttributes(objectId, attr, true);
        }

        /// <summary>
        /// Guards bar geometry against direct edits: a translated free bar
        /// moves its host line along and is rebuilt from its moved base
        /// curve; any other change is undone and the user is told where to
        /// edit instead.
        /// </summary>
        private static void GuardEditedBars(RhinoDoc doc, Dictionary<Guid, GeometryBase> editedBars, HashSet<Guid> modifiedIds)
        {
            double tol = doc.ModelAbsoluteTolerance;
            var freeBarMarks = new List<string>();
            var stirrupMarks = new List<string>();

            uint undoRecord = 0;
            try
            {
                foreach (var pair in editedBars)
                {
                    var obj = doc.Objects.FindId(pair.Key);
                    if (obj == null || obj.IsDeleted) continue;
                    // The guard only compares curves; other geometry types are skipped.
                    if (obj.Geometry is not Curve newCurve) continue;
                    if (pair.Value is not Curve oldCurve) continue; // created or undone: nothing to guard
                    if (!RebarMetadata.TryReadFrom(obj, out var meta)) continue;
                    if (!IsGuardedShape(meta)) continue;
                    // The host line of a placed rebar was edited as well:
                    // handled by the host cascade, never treated as a direct edit.
                    if (meta.HostCurveId != Guid.Empty && modifiedIds.Contains(meta.HostCurveId)) continue;

                    // Offset between the old and the new curve.
                    var delta = newCurve.GetBoundingBox(true).Min
                              - oldCurve.GetBoundingBox(true).Min;
                    bool translationOnly = IsTranslated(oldCurve, newCurve, delta, tol);

                    // A pure move within tolerance is left as it is, with no undo record and no
                    // message.
                    if (translationOnly && delta.Length <= tol) continue; // equivalent by tolerance: keep it as it is

                    // A free bar that was only moved takes its host line
                    // along; any other change is undone.
                    bool isFreeBar = meta.GetShapeTypeEnum() == RebarShapeType.FreeBar;
                    bool followHost = translationOnly && isFreeBar;

                    // The undo record is opened lazily, so a pass with nothing to change leaves no
                    // empty undo step.
                    if (undoRecord == 0)
                        undoRecord = doc.BeginUndoRecord("Guard RhinoRebar Geometry");

                    RebarUpdater.RunLocked(() =>
                    {
                        if (followHost)
                        {
                            // Move the host line the same way, then write the
                            // moved base curve into the bar.
                            if (meta.HostCurveId != Guid.Empty
                                && doc.Objects.FindId(meta.HostCurveId) != null)
                            {
                                // The host is moved first by the same delta, so the bar's stored
                                // base curve and the host line stay in the same place.
                                doc.Objects.Transform(meta.HostCurveId, Transform.Translation(delta), true);
                            }
                            if (meta.BaseCurve != null)
                            {
                                var translated = newCurve.DuplicateCurve();
                                if (translated != null)
                                {
                                    meta.BaseCurve.Translate(delta);
                                    meta.WriteTo(translated);
                                    doc.Objects.Replace(pair.Key, translated);
                                    // The return only ends the lambda. When BaseCurve is null or
                                    // duplication fails, a free bar that was only moved keeps its
                                    // moved geometry and no message is shown, because followHost
                                    // is true.
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // The stored baseline is written back; this replace happens inside
                            // RunLocked like every other edit here.
                            doc.Objects.Replace(pair.Key, oldCurve);
                        }
                    });
                    // Free bars are sent to the base-curve message and the other guarded shapes to
                    // the stirrup message.
                    if (!followHost) (isFreeBar ? freeBarMarks : stirrupMarks).Add("[" + meta.Mark + "]");
                }
            }
            finally
            {
                if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
            }
            // The redraw is done only when something was changed.
            if (undoRecord > 0) doc.Views.Redraw();

            if (freeBarMarks.Count > 0)
            {
                Dialogs.ShowMessage(
                    $"You are trying to modify the geometry of rebar {string.Join(", ", freeBarMarks.Distinct())} directly. The change was undone.\n\n" +
                    "To change its shape, modify its base curve (rebar helper line) on the rrRebarHelperLines layer. " +
                    "Turn on \"Show base curves\" in the RhinoRebar panel to see it.",
                    "RhinoRebar: edit the base curve", ShowMessageButton.OK, ShowMessageIcon.Warning);
            }
            if (stirrupMarks.Count > 0)
            {
                Dialogs.ShowMessage(
                    $"You are trying to modify the geometry of stirrup {string.Join(", ", stirrupMarks.Distinct())} directly. The change was undone.\n\n" +
                    "A stirrup follows its concrete section: to change its shape or position, modify the concrete outline " +
                    "(or move the stirrup together with it). Cover, diameter and hooks are changed in the RhinoRebar panel or with rrEdit.",
                    "RhinoRebar: edit the concrete section", ShowMessageButton.OK, ShowMessageIcon.Warning);
            }
        }

        /// <summary>
        /// Shapes the geometry guard covers.
        /// </summary>
        private static bool IsGuardedShape(RebarMetadata meta)
        {
            var shape = meta.GetShapeTypeEnum();
            // Only these three shapes are guarded; edits to other shapes are never reverted by
            // this code.
            return shape == RebarShapeType.FreeBar
                || shape == RebarShapeType.Stirrup
                || shape == RebarShapeType.CircularStirrup;
        }

        private static bool IsTranslated(Curve oldCurve, Curve newCurve, Vector3d delta, double tol)
        {
            double len = oldCurve.GetLength();
            // Equal length within tolerance is required first; a stretched curve fails here before
            // any sampling.
            if (Math.Abs(len - newCurve.GetLength()) > tol) return false;
            // Nine samples at equal arc-length steps of 1/8 (0, 0.125, …, 1) are compared,
            // including both ends.
            for (int i = 0; i <= 8; i++)
            {
                double p = i / 8.0;
                if (!oldCurve.NormalizedLengthParameter(p, out double tOld)) return false;
                if (!newCurve.NormalizedLengthParameter(p, out double tNew)) return false;
                // Each shifted old point must land within ten times the model tolerance of the new
                // one, e.g. 0.1 for a tolerance of 0.01.
                if ((oldCurve.PointAt(tOld) + delta).DistanceTo(newCurve.PointAt(tNew)) > tol * 10) return false;
            }
            return true;
        }

        /// <summary>
        /// A master bar was deleted but linked copies may still point at its
        /// group id. Those linked drawings have nothing left to link with:
        /// the user decides whether to delete them too (with their tags and
        /// sketches) or to keep them as normal bars with their own marks.
        /// </summary>
        private static void ConfirmDeletedMasters(RhinoDoc doc, IEnumerable<Guid> deletedGroupIds)
        {
            var orphans = new Dictionary<Guid, RebarMetadata>();
            var names = new List<string>();
            foreach (var groupId in deletedGroupIds)
            {
                // still others left under the same id: not a master at all
                if (RebarUpdater.FindObjectsByRebarGroupId(doc, groupId).Count > 0) continue;
                var reps = RebarLinks.FindRepresentations(doc, groupId);
                if (reps.Count == 0) continue;
                // One mark per group is taken from its first linked drawing.
                names.Add("[" + reps.Values.First().Mark + "]");
                // Drawings are collected by id across all groups, so a drawing reached twice is
                // only deleted or unlinked once.
                foreach (var kv in reps) orphans[kv.Key] = kv.Value;
            }
            if (orphans.Count == 0) return;

            string bars = string.Join(", ", names.Distinct());
            var answer = Dialogs.ShowMessage(
                $"The deleted rebar {bars} has {orphans.Count} linked drawing(s) (the same bar drawn in another view or section).\n\n" +
                "Yes: delete the linked drawings too, with their tags and pull-out sketches.\n" +
                "No: keep them as normal bars. They are then counted in the schedule and get their own mark.",
                "RhinoRebar: delete linked drawings?",
                ShowMessageButton.YesNo, ShowMessageIcon.Question);

            bool deleteReps = answer == ShowMessageResult.Yes;

            uint undoRecord = doc.BeginUndoRecord(deleteReps ? "Delete Linked RhinoRebar Drawings" : "Unlink RhinoRebar Drawings");
            try
            {
                RebarUpdater.RunLocked(() =>
                {
                    if (deleteReps)
                    {
                        DeleteBarsWithAnnotations(doc, orphans.Keys);
                    }
                    else
                    {
                        foreach (var m in orphans.Values)
                            RebarLinks.Unlink(doc, m);
                    }
                });
            }
            finally
            {
                if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
            }

            RhinoApp.WriteLine(deleteReps
                ? $"RhinoRebar: deleted the linked drawings of {bars}."
                : $"RhinoRebar: the linked drawings of {bars} are now normal bars.");
        }

        /// <summary>
        /// Deletes the objects of the given rebar groups together with their
        /// tags and sketches.
        /// </summary>
        private static void DeleteBarsWithAnnotations(RhinoDoc doc, IEnumerable<Guid> rebarGroupIds)
        {
            foreach (var groupId in rebarGroupIds)
            {
                // Objects are deleted as found by group id, and then the group's tags and sketches
                // are removed.
                foreach (var obj in RebarUpdater.FindObjectsByRebarGroupId(doc, groupId))
                    doc.Objects.Delete(obj, true);
                RebarUpdater.DeleteTagsAndSketches(doc, groupId);
            }
        }
    }
}
