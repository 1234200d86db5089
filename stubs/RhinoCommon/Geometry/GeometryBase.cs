// Stand-in for RhinoCommon (Rhino's API): the geometry base class, its user data, and
// annotations (text, leaders, linear dimensions) held as data.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Rhino.Collections;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        private ArchivableDictionary _userDictionary = new ArchivableDictionary();
        private NameValueCollection _userStrings = new NameValueCollection();

        public ArchivableDictionary UserDictionary => _userDictionary;
        public bool HasUserData => _userDictionary.Count > 0 || _userStrings.Count > 0;
        /// <summary>
        /// Always true in this stub, whereas RhinoCommon actually checks whether the object is
        /// valid.
        /// </summary>
        public virtual bool IsValid => true;

        internal void CopyUserDataFrom(GeometryBase other)
        {
            _userDictionary = other._userDictionary.Clone();
            _userStrings = new NameValueCollection(other._userStrings);
        }

        public bool SetUserString(string key, string value)
        {
            if (value == null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => _userStrings[key];
        public NameValueCollection GetUserStrings() => new NameValueCollection(_userStrings);

        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Scale(double scaleFactor) => Transform(Geometry.Transform.Scale(Point3d.Origin, scaleFactor));
        public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) =>
            Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public BoundingBox GetBoundingBox(Transform xform)
        {
            var copy = Duplicate(); copy.Transform(xform); return copy.GetBoundingBox(true);
        }
        /// <summary>
        /// Does nothing in this stub, whereas RhinoCommon releases the object's native memory here.
        /// </summary>
        public void Dispose() { }
    }

    public enum TextJustification
    {
        None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144,
        BottomLeft = 65537, BottomCenter = 65538, BottomRight = 65540, MiddleLeft = 131073, MiddleCenter = 131074,
        MiddleRight = 131076, TopLeft = 262145, TopCenter = 262146, TopRight = 262148,
    }

    public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Ordinate = 6, ArcLen = 7, CenterMark = 8, Text = 9, Leader = 10, Angular3pt = 11 }

    /// <summary>Annotations are kept as data: plane, text and style.</summary>
    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public virtual string PlainText { get; set; } = string.Empty;
        public Guid DimensionStyleId { get; set; }
        public double TextHeight { get; set; } = 1.0;
        public double DimensionScale { get; set; } = 1.0;
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        /// <summary>Style the annotation was made with, used for its text height until TextHeight is set.</summary>
        internal DocObjects.DimensionStyle Style { get; set; }

        /// <summary>Drops per-object style overrides: the text height follows the style again.</summary>
        public void ClearPropertyOverrides()
        {
            var style = RhinoDoc.ActiveDoc?.DimStyles.FindId(DimensionStyleId) ?? Style;
            if (style != null) TextHeight = style.TextHeight;
        }

        internal AnnotationBase CloneBase()
        {
            var c = (AnnotationBase)MemberwiseClone();
            c.CopyUserDataFrom(this);
            return c;
        }
        internal abstract IEnumerable<Point3d> Points();
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points());
        public override bool Transform(Transform xform)
        {
            var p = Plane; p.Transform(xform); Plane = p;
            double s = xform.UniformScale;
            TextHeight *= s;
            TransformPoints(xform);
            return true;
        }
        internal virtual void TransformPoints(Transform xform) { }
    }

    public class TextEntity : AnnotationBase
    {
        public TextEntity() { }
        /// <summary>
        /// This stub ignores the wrapped, rectWidth and rotationRadians arguments, whereas
        /// RhinoCommon uses them to wrap and rotate the text.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, DocObjects.DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            return new TextEntity { PlainText = text, Plane = plane, DimensionStyleId = style?.Id ?? Guid.Empty, TextHeight = style?.TextHeight ?? 1.0, Style = style };
        }
        public TextJustification TextJustification { get => Justification; set => Justification = value; }
        public override GeometryBase Duplicate() => CloneBase();
        internal override IEnumerable<Point3d> Points()
        {
            // Rough text extents: the glyph width is taken as 0.6 of the text height.
            double w = PlainText.Split('\n').Max(l => l.Length) * TextHeight * 0.6;
            int lines = PlainText.Split('\n').Length;
            yield return Plane.Origin;
            yield return Plane.PointAt(w, lines * TextHeight);
        }
    }

    public class Leader : AnnotationBase
    {
        public Point3d[] Points3D { get; set; } = Array.Empty<Point3d>();
        public static Leader Create(string text, Plane plane, DocObjects.DimensionStyle dimstyle, Point3d[] points)
        {
            if (points == null || points.Length < 2) return null;
            return new Leader { PlainText = text, Plane = plane, Points3D = points.ToArray(), DimensionStyleId = dimstyle?.Id ?? Guid.Empty, TextHeight = dimstyle?.TextHeight ?? 1.0, Style = dimstyle };
        }
        public override GeometryBase Duplicate() { var c = (Leader)CloneBase(); c.Points3D = Points3D.ToArray(); return c; }
        internal override IEnumerable<Point3d> Points() => Points3D;
        internal override void TransformPoints(Transform xform) { Points3D = Points3D.Select(p => xform * p).ToArray(); }
    }

    public class LinearDimension : AnnotationBase
    {
        public Point3d ExtensionLine1End { get; set; }
        public Point3d ExtensionLine2End { get; set; }
        public Point3d DimensionLinePoint { get; set; }
        public AnnotationType AnnotationType { get; set; } = AnnotationType.Aligned;
        public double NumericValue => ExtensionLine1End.DistanceTo(ExtensionLine2End);

        /// <summary>The measured length, as a plain number, unless text has been set.</summary>
        public override string PlainText
        {
            // This stub always writes the measured length with up to two decimals in the invariant
            // culture, whereas RhinoCommon formats it from the dimension style's settings.
            get => string.IsNullOrEmpty(base.PlainText) || base.PlainText == "<>" ? NumericValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : base.PlainText;
            set => base.PlainText = value;
        }

        /// <summary>
        /// This stub ignores the horizontal and rotationInPlane arguments, whereas RhinoCommon uses
        /// them to orient the dimension within its plane.
        /// </summary>
        public static LinearDimension Create(AnnotationType dimType, DocObjects.DimensionStyle dimStyle, Plane plane, Vector3d horizontal,
            Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint, double rotationInPlane)
        {
            return new LinearDimension
            {
                AnnotationType = dimType, Plane = plane, ExtensionLine1End = defpoint1, ExtensionLine2End = defpoint2,
                DimensionLinePoint = dimlinepoint, DimensionStyleId = dimStyle?.Id ?? Guid.Empty, TextHeight = dimStyle?.TextHeight ?? 1.0, Style = dimStyle,
            };
        }
        public bool Get3dPoints(out Point3d extensionLine1End, out Point3d extensionLine2End, out Point3d arrowhead1End,
            out Point3d arrowhead2End, out Point3d dimlinepoint, out Point3d textpoint)
        {
            extensionLine1End = ExtensionLine1End; extensionLine2End = ExtensionLine2End; dimlinepoint = DimensionLinePoint;
            // The dimension line runs through the dimension line point, parallel to the measured points.
            var dir = ExtensionLine2End - ExtensionLine1End;
            var line = new Line(ExtensionLine1End, ExtensionLine2End);
            var off = DimensionLinePoint - line.ClosestPoint(DimensionLinePoint, false);
            arrowhead1End = ExtensionLine1End + off; arrowhead2End = ExtensionLine2End + off;
            textpoint = arrowhead1End + dir * 0.5;
            return true;
        }
        public override GeometryBase Duplicate() => CloneBase();
        internal override IEnumerable<Point3d> Points() { yield return ExtensionLine1End; yield return ExtensionLine2End; yield return DimensionLinePoint; }
        internal override void TransformPoints(Transform xform)
        {
            ExtensionLine1End = xform * ExtensionLine1End; ExtensionLine2End = xform * ExtensionLine2End; DimensionLinePoint = xform * DimensionLinePoint;
        }
    }
}
