// Stand-in for RhinoCommon (Rhino's API): document objects, their attributes, layers and
// dimension styles.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, Light = 256, Annotation = 512,
        InstanceDefinition = 2048, InstanceReference = 4096, TextDot = 8192, Grip = 16384, Detail = 32768, Hatch = 65536,
        AnyObject = 0xFFFFFFFF,
    }

    public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }

    public class ModelComponent
    {
        public const string NamePathSeparator = "::";
    }

    public class ObjectAttributes
    {
        private List<int> _groups = new List<int>();
        private NameValueCollection _userStrings = new NameValueCollection();
        private ArchivableDictionary _userDictionary = new ArchivableDictionary();

        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public Guid ObjectId { get; set; }
        public Guid ViewportId { get; set; }
        public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
        public bool Visible { get; set; } = true;
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public System.Drawing.Color PlotColor { get; set; } = System.Drawing.Color.Black;
        public double PlotWeight { get; set; }

        public ArchivableDictionary UserDictionary => _userDictionary;
        public bool HasUserData => _userDictionary.Count > 0 || _userStrings.Count > 0;
        public int GroupCount => _groups.Count;
        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public void RemoveFromAllGroups() => _groups.Clear();
        public bool SetUserString(string key, string value)
        {
            if (value == null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => _userStrings[key];
        public NameValueCollection GetUserStrings() => new NameValueCollection(_userStrings);

        public ObjectAttributes Duplicate()
        {
            var c = (ObjectAttributes)MemberwiseClone();
            c._groups = new List<int>(_groups);
            c._userStrings = new NameValueCollection(_userStrings);
            c._userDictionary = _userDictionary.Clone();
            return c;
        }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc; Geometry = geometry; Attributes = attributes;
        }

        public Guid Id => Attributes.ObjectId;
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; set; }
        public RhinoDoc Document { get; }
        public bool IsDeleted { get; internal set; }
        /// <summary>Number the host printed when the object was added.</summary>
        public int RuntimeSerialNumber { get; internal set; }
        internal bool Selected;

        /// <summary>
        /// Only curves and annotations get a type in this stub; all other geometry reports None.
        /// Rhino reports each kind, such as Point, Brep or Mesh. Because None masked with any
        /// filter is 0, GetObjectList here never returns such objects, not even for AnyObject.
        /// </summary>
        public ObjectType ObjectType => Geometry switch
        {
            Curve _ => ObjectType.Curve,
            AnnotationBase _ => ObjectType.Annotation,
            _ => ObjectType.None,
        };
        public string Name => Attributes.Name;
        /// <summary>
        /// This stub returns 1 whenever the object is found, even when deselecting. Rhino's
        /// RhinoObject.Select returns the resulting state instead: 0 for not selected, 1 for
        /// selected, 2 for persistently selected.
        /// </summary>
        public int Select(bool on) => Document.Objects.Select(Id, on) ? 1 : 0;
        public bool IsValid => Geometry?.IsValid == true;
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;
        private readonly Point3d _selectionPoint = Point3d.Unset;

        public ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; }
        internal ObjRef(RhinoObject rhinoObject, Point3d selectionPoint) { _object = rhinoObject; _selectionPoint = selectionPoint; }
        public ObjRef(RhinoDoc doc, Guid id) : this(doc.Objects.FindId(id)) { }

        public Guid ObjectId => _object?.Id ?? Guid.Empty;
        public RhinoObject Object() => _object;
        public GeometryBase Geometry() => _object?.Geometry;
        public Curve Curve() => _object?.Geometry as Curve;
        public Point3d SelectionPoint() => _selectionPoint;
    }

    public class Layer : ModelComponent
    {
        internal RhinoDoc Document;
        public string Name { get; set; } = "Layer";
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public Guid ParentLayerId { get; set; }
        public bool IsVisible { get; set; } = true;
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
        public System.Drawing.Color PlotColor { get; set; } = System.Drawing.Color.Black;
        public double PlotWeight { get; set; }
        public bool IsDeleted { get; internal set; }

        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty || Document == null ? null : Document.Layers.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + NamePathSeparator + Name;
            }
        }
        /// <summary>Persistent visibility only matters for sub-layers of hidden parents, which the host never draws.</summary>
        public void SetPersistentVisibility(bool persistentVisibility) { }
        internal Layer Copy() => (Layer)MemberwiseClone();
    }

    public class Group : ModelComponent
    {
        public int Index { get; internal set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class DimensionStyle : ModelComponent
    {
        public enum ArrowType { None = 0, UserBlock = 1, SolidTriangle = 2, Dot = 3, Tick = 4, ShortTriangle = 5, OpenArrow = 6, Rectangle = 7, LongTriangle = 8, LongerTriangle = 9 }

        public string Name { get; set; } = "Default";
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public double DimensionScale { get; set; } = 1.0;
        public double TextHeight { get; set; } = 1.0;
        public double TextGap { get; set; } = 0.25;
        public double LengthFactor { get; set; } = 1.0;
        public double ArrowLength { get; set; } = 1.0;
        public double ExtensionLineExtension { get; set; } = 0.5;
        public double ExtensionLineOffset { get; set; } = 0.5;
        public double DimensionLineExtension { get; set; }
        public double LeaderArrowLength { get; set; } = 1.0;
        public bool LeaderHasLanding { get; set; }
        public double LeaderLandingLength { get; set; } = 1.0;
        public bool FixedExtensionOn { get; set; }
        public bool SuppressExtension1 { get; set; }
        public bool SuppressExtension2 { get; set; }
        public bool SuppressArrow1 { get; set; }
        public bool SuppressArrow2 { get; set; }
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public bool DrawTextMask { get; set; }
        public double FixedExtensionLength { get; set; } = 1.0;
        public ArrowType ArrowType1 { get; set; } = ArrowType.SolidTriangle;
        public ArrowType ArrowType2 { get; set; } = ArrowType.SolidTriangle;
        public ArrowType LeaderArrowType { get; set; } = ArrowType.SolidTriangle;
        public bool IsDeleted { get; internal set; }

        public DimensionStyle Duplicate() => (DimensionStyle)MemberwiseClone();

        /// <summary>Copies every setting of the other style without changing this style's name, id or index.</summary>
        public void CopyFrom(DimensionStyle source)
        {
            foreach (var p in typeof(DimensionStyle).GetProperties().Where(p => p.CanWrite && p.GetSetMethod() != null && p.Name != nameof(Name)))
                p.SetValue(this, p.GetValue(source));
        }

        /// <summary>Multiplies every length setting by the factor.</summary>
        public void ScaleLengthValues(double scale)
        {
            TextHeight *= scale; TextGap *= scale; ArrowLength *= scale; ExtensionLineExtension *= scale;
            ExtensionLineOffset *= scale; DimensionLineExtension *= scale; LeaderArrowLength *= scale;
            LeaderLandingLength *= scale; FixedExtensionLength *= scale;
        }
    }
}
