// Stand-in for RhinoCommon (Rhino's API): the document tables (objects, layers, groups,
// dimension styles, views, strings). Every change raises the document events as Rhino does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();
        private int _serial;
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;
        public int Count => _objects.Count(o => !o.IsDeleted);

        private Guid Add(GeometryBase geometry, ObjectAttributes attributes, bool raise = true)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var attr = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
            if (attr.ObjectId == Guid.Empty || FindId(attr.ObjectId) != null) attr.ObjectId = Guid.NewGuid();
            if (attr.LayerIndex < 0 || attr.LayerIndex >= _doc.Layers.Count) attr.LayerIndex = _doc.Layers.CurrentLayerIndex;
            var geom = geometry.Duplicate();
            var obj = new RhinoObject(_doc, geom, attr) { RuntimeSerialNumber = ++_serial };
            _objects.Add(obj);
            _doc.RecordUndo(() => { obj.IsDeleted = true; obj.Selected = false; RhinoDoc.RaiseDelete(obj); });
            RhinoApp.ObjectAdded?.Invoke(obj);
            if (raise) RhinoDoc.RaiseAdd(obj);
            return obj.Id;
        }

        public Guid AddCurve(Curve curve) => Add(curve, null);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
        public Guid AddText(TextEntity text) => Add(text, null);
        public Guid AddLeader(Leader leader, ObjectAttributes attributes) => Add(leader, attributes);
        public Guid AddLeader(Leader leader) => Add(leader, null);
        public Guid AddLinearDimension(LinearDimension dimension, ObjectAttributes attributes) => Add(dimension, attributes);
        public Guid AddLinearDimension(LinearDimension dimension) => Add(dimension, null);
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => Add(geometry, attributes, true);
        public Guid Add(GeometryBase geometry) => Add(geometry, null, true);

        public RhinoObject FindId(Guid id) => id == Guid.Empty ? null : _objects.LastOrDefault(o => o.Id == id && !o.IsDeleted);
        internal RhinoObject FindSerial(int serial) => _objects.FirstOrDefault(o => o.RuntimeSerialNumber == serial && !o.IsDeleted);

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            foreach (var o in _objects.ToList())
            {
                if (o.IsDeleted || !Passes(o, settings)) continue;
                if ((o.ObjectType & settings.ObjectTypeFilter) == 0) continue;
                yield return o;
            }
        }
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });

        private bool IsVisible(RhinoObject o)
        {
            var layer = o.Attributes.LayerIndex >= 0 && o.Attributes.LayerIndex < _doc.Layers.Count ? _doc.Layers[o.Attributes.LayerIndex] : null;
            return o.Attributes.Visible && (layer == null || layer.IsVisible);
        }
        private bool Passes(RhinoObject o, ObjectEnumeratorSettings s)
        {
            // Objects are hidden only with their layer here; none is ever locked.
            return IsVisible(o) ? s.NormalObjects : s.HiddenObjects;
        }

        /// <summary>
        /// Both flags are ignored in this stub, which returns every selected object. Rhino leaves
        /// lights and grips out unless these flags ask for them.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => !o.IsDeleted && o.Selected).ToList();

        public bool Delete(RhinoObject obj, bool quiet) => obj != null && Delete(obj.Id, quiet);
        // Objects are never locked here, so ignoring modes deletes what the plain call does.
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes) => Delete(obj, quiet);
        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            if (obj.Selected) Select(objectId, false);
            obj.IsDeleted = true;
            _doc.RecordUndo(() => { obj.IsDeleted = false; RhinoDoc.RaiseAdd(obj); });
            RhinoDoc.RaiseDelete(obj);
            return true;
        }
        public bool Delete(ObjRef objref, bool quiet) => Delete(objref.ObjectId, quiet);
        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.Count(id => Delete(id, quiet));

        public bool Undelete(RhinoObject rhinoObject)
        {
            if (rhinoObject == null || !rhinoObject.IsDeleted || FindId(rhinoObject.Id) != null) return false;
            rhinoObject.IsDeleted = false;
            _doc.RecordUndo(() => { rhinoObject.IsDeleted = true; RhinoDoc.RaiseDelete(rhinoObject); });
            RhinoDoc.RaiseAdd(rhinoObject);
            return true;
        }

        /// <summary>Replaces an object's geometry: Rhino raises replace, then delete of the old object and add of the new one.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
        {
            var old = FindId(objectId);
            if (old == null || geometry == null || !geometry.IsValid) return false;
            var obj = new RhinoObject(_doc, geometry.Duplicate(), old.Attributes.Duplicate()) { RuntimeSerialNumber = old.RuntimeSerialNumber, Selected = old.Selected };
            int at = _objects.IndexOf(old);
            _objects[at] = obj;
            old.IsDeleted = true;
            _doc.RecordUndo(() =>
            {
                int i = _objects.IndexOf(obj);
                if (i < 0) return;
                _objects[i] = old; old.IsDeleted = false; old.Selected = obj.Selected; obj.IsDeleted = true;
                RhinoDoc.RaiseReplace(obj, old);
                RhinoDoc.RaiseDelete(obj);
                RhinoDoc.RaiseAdd(old);
            });
            RhinoDoc.RaiseReplace(old, obj);
            RhinoDoc.RaiseDelete(old);
            RhinoDoc.RaiseAdd(obj);
            return true;
        }
        public bool Replace(Guid objectId, Curve curve) => Replace(objectId, curve, false);
        public bool Replace(Guid objectId, Leader leader) => Replace(objectId, leader, false);
        public bool Replace(Guid objectId, TextEntity text) => Replace(objectId, text, false);
        public bool Replace(Guid objectId, LinearDimension dimension) => Replace(objectId, dimension, false);
        public bool Replace(ObjRef objref, Curve curve) => Replace(objref.ObjectId, curve, false);

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet) => obj != null && ModifyAttributes(obj.Id, newAttributes, quiet);
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null || newAttributes == null) return false;
            var oldAttr = obj.Attributes;
            var attr = newAttributes.Duplicate();
            attr.ObjectId = obj.Id;
            obj.Attributes = attr;
            _doc.RecordUndo(() => { obj.Attributes = oldAttr; RhinoDoc.RaiseModifyAttributes(obj, attr, oldAttr); });
            RhinoDoc.RaiseModifyAttributes(obj, oldAttr, attr);
            return true;
        }
        public bool ModifyAttributes(ObjRef objref, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(objref.ObjectId, newAttributes, quiet);

        /// <summary>Moves an object (a replace) or, without deleting the original, adds a transformed copy.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var obj = FindId(objectId);
            if (obj == null) return Guid.Empty;
            var geom = obj.Geometry.Duplicate();
            geom.Transform(xform);
            if (deleteOriginal) return Replace(objectId, geom, true) ? objectId : Guid.Empty;
            var attr = obj.Attributes.Duplicate();
            attr.ObjectId = Guid.Empty;
            return Add(geom, attr);
        }
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal) => Transform(obj.Id, xform, deleteOriginal);
        public Guid Duplicate(Guid objectId) => Transform(objectId, Geometry.Transform.Identity, false);

        public bool Select(Guid objectId) => Select(objectId, true);
        public bool Select(Guid objectId, bool select)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            if (obj.Selected == select) return true;
            obj.Selected = select;
            RhinoDoc.RaiseSelect(_doc, select, new[] { obj });
            return true;
        }
        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(id => Select(id, true));
        public int UnselectAll() => UnselectAll(false);
        public int UnselectAll(bool ignorePersistentSelections)
        {
            var sel = _objects.Where(o => o.Selected).ToList();
            foreach (var o in sel) o.Selected = false;
            if (sel.Count > 0) RhinoDoc.RaiseDeselectAll(_doc, sel.Count);
            return sel.Count;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.Where(o => !o.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Layer> _layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc)
        {
            _doc = doc;
            _layers.Add(new Layer { Name = "Default", Index = 0, Document = doc });
        }

        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];
        /// <summary>
        /// The current layer index never leaves 0, the Default layer made in the constructor,
        /// whereas Rhino lets the current layer be changed. So objects added here without
        /// attributes, or with an out-of-range layer index, always land on layer 0.
        /// </summary>
        public int CurrentLayerIndex { get; private set; }

        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            var l = layer.Copy();
            l.Document = _doc;
            l.Index = _layers.Count;
            // The full path must be unique among the layers.
            if (_layers.Any(x => !x.IsDeleted && x.FullPath == l.FullPath)) return -1;
            if (l.Id == Guid.Empty || _layers.Any(x => x.Id == l.Id)) l.Id = Guid.NewGuid();
            _layers.Add(l);
            RhinoDoc.RaiseLayer(_doc, LayerTableEventType.Added, l.Index);
            return l.Index;
        }
        public int Add(string layerName, System.Drawing.Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });
        public int Add() => Add(new Layer { Name = "Layer " + _layers.Count });

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (newSettings == null || layerIndex < 0 || layerIndex >= Count) return false;
            var l = newSettings.Copy();
            l.Document = _doc; l.Index = layerIndex; l.Id = _layers[layerIndex].Id;
            _layers[layerIndex] = l;
            RhinoDoc.RaiseLayer(_doc, LayerTableEventType.Modified, layerIndex);
            return true;
        }
        public bool Modify(Layer newSettings, Guid layerId, bool quiet) => Modify(newSettings, FindId(layerId)?.Index ?? -1, quiet);

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var l = _layers.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return l?.Index ?? notFoundReturnValue;
        }
        public Layer FindId(Guid layerId) => _layers.FirstOrDefault(x => x.Id == layerId && !x.IsDeleted);
        public Layer FindIndex(int index) => index >= 0 && index < Count ? _layers[index] : null;
        public Layer FindName(string layerName) => _layers.FirstOrDefault(x => !x.IsDeleted && x.Name == layerName);

        public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<Group> _groups = new List<Group>();
        internal GroupTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _groups.Count;
        public int Add()
        {
            var g = new Group { Index = _groups.Count, Name = "Group" + (_groups.Count + 1).ToString("00") };
            _groups.Add(g);
            return g.Index;
        }
        public int Add(IEnumerable<Guid> objectIds)
        {
            int index = Add();
            foreach (var id in objectIds) AddToGroup(index, id);
            return index;
        }
        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var obj = _doc.Objects.FindId(objectId);
            if (obj == null) return false;
            var a = obj.Attributes.Duplicate(); a.AddToGroup(groupIndex);
            return _doc.Objects.ModifyAttributes(obj, a, true);
        }
        public Group FindIndex(int groupIndex) => groupIndex >= 0 && groupIndex < Count ? _groups[groupIndex] : null;
    }

    public class DimStyleTable : IEnumerable<DimensionStyle>
    {
        private readonly RhinoDoc _doc;
        private readonly List<DimensionStyle> _styles = new List<DimensionStyle>();
        internal DimStyleTable(RhinoDoc doc)
        {
            _doc = doc;
            _styles.Add(new DimensionStyle { Name = "Default", Index = 0 });
        }
        public int Count => _styles.Count;
        public DimensionStyle this[int index] => _styles[index];
        /// <summary>
        /// The current dimension style index never leaves 0, the Default style made in the
        /// constructor, whereas Rhino lets the current dimension style be changed.
        /// </summary>
        public int CurrentIndex { get; private set; }
        public DimensionStyle Current => _styles[CurrentIndex];
        public DimensionStyle FindName(string name) => _styles.FirstOrDefault(s => !s.IsDeleted && s.Name == name);
        public DimensionStyle FindId(Guid id) => _styles.FirstOrDefault(s => !s.IsDeleted && s.Id == id);
        public DimensionStyle FindIndex(int index) => index >= 0 && index < Count ? _styles[index] : null;
        public int Add(string name)
        {
            if (string.IsNullOrEmpty(name) || FindName(name) != null) return -1;
            var s = new DimensionStyle { Name = name, Index = _styles.Count };
            _styles.Add(s);
            return s.Index;
        }
        /// <summary>
        /// The reference flag is ignored in this stub. In Rhino, a reference style is one that is
        /// not saved with the file.
        /// </summary>
        public int Add(string name, bool reference) => Add(name);
        /// <summary>Writes the settings into the style with the given id, keeping that entry's index.</summary>
        public bool Modify(DimensionStyle newSettings, Guid dimstyleId, bool quiet)
        {
            int i = _styles.FindIndex(s => s.Id == dimstyleId);
            if (i < 0 || newSettings == null) return false;
            var s = newSettings.Duplicate();
            s.Index = i;
            s.Id = dimstyleId;
            _styles[i] = s;
            return true;
        }
        public bool Modify(DimensionStyle newSettings, int dimstyleIndex, bool quiet) =>
            dimstyleIndex >= 0 && dimstyleIndex < Count && Modify(newSettings, _styles[dimstyleIndex].Id, quiet);
        public IEnumerator<DimensionStyle> GetEnumerator() => _styles.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoView> _views = new List<RhinoView>();
        internal ViewTable(RhinoDoc doc)
        {
            _doc = doc;
            _views.Add(new RhinoView("Top"));
            ActiveView = _views[0];
        }
        public RhinoView ActiveView { get; set; }
        public bool RedrawEnabled { get; set; } = true;

        /// <summary>Runs the enabled display conduits: bounding box first, then drawing.</summary>
        public void Redraw()
        {
            // Only the active view's active viewport gets a conduit pass here, run at once. Rhino
            // redraws every view of the document.
            if (!RedrawEnabled || ActiveView == null) return;
            DisplayConduit.RunAll(_doc, ActiveView.ActiveViewport);
        }
        public RhinoPageView[] GetPageViews() => _views.OfType<RhinoPageView>().ToArray();
        public RhinoPageView AddPageView(string title)
        {
            var page = new RhinoPageView(title);
            _views.Add(page);
            return page;
        }
        public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class StringTable
    {
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        public string SetString(string key, string value)
        {
            _strings.TryGetValue(key, out string old);
            if (value == null) _strings.Remove(key); else _strings[key] = value;
            return old;
        }
        public string GetValue(string key) => _strings.TryGetValue(key, out string v) ? v : null;
        public void Delete(string key) => _strings.Remove(key);
        public int Count => _strings.Count;
    }
}
