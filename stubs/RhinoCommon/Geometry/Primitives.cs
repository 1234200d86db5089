// Stand-in for RhinoCommon (Rhino's API): planes, transforms, lines, arcs, circles and polylines.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection; XAxis.Unitize();
            YAxis = yDirection - XAxis * (yDirection * XAxis); YAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(XAxis, YAxis); ZAxis.Unitize();
        }

        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            ZAxis = normal; ZAxis.Unitize();
            // Any unit vector perpendicular to the normal serves as X.
            Vector3d x = Math.Abs(ZAxis.Z) < 0.9 ? Vector3d.CrossProduct(Vector3d.ZAxis, ZAxis) : Vector3d.CrossProduct(ZAxis, Vector3d.XAxis);
            if (Math.Abs(ZAxis.Z) >= 0.9) x = Vector3d.CrossProduct(Vector3d.YAxis, ZAxis);
            if (ZAxis.EpsilonEquals(Vector3d.ZAxis, 1e-12)) x = Vector3d.XAxis;
            x.Unitize();
            XAxis = x;
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis); YAxis.Unitize();
        }

        public Plane(Plane other) { this = other; }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public bool IsValid => Origin.IsValid && ZAxis.IsValid && !ZAxis.IsZero;
        public Vector3d Normal => ZAxis;

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            Vector3d d = p - Origin;
            s = d * XAxis; t = d * YAxis;
            return true;
        }
        public Point3d ClosestPoint(Point3d p)
        {
            ClosestParameter(p, out double s, out double t);
            return PointAt(s, t);
        }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public void Flip()
        {
            Vector3d x = XAxis; XAxis = YAxis; YAxis = x; ZAxis = -ZAxis;
        }
        public bool Transform(Transform xform)
        {
            Point3d o = xform * Origin;
            Vector3d x = (xform * (Origin + XAxis)) - o;
            Vector3d y = (xform * (Origin + YAxis)) - o;
            this = new Plane(o, x, y);
            return true;
        }
        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, Origin));
    }

    /// <summary>4x4 affine transform, row-major, applied to column vectors.</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };
        /// <summary>
        /// Always true in this stub, whereas RhinoCommon gives false for a matrix that holds
        /// invalid numbers.
        /// </summary>
        public bool IsValid => true;
        public static Transform Translation(Vector3d v)
        {
            var t = Identity; t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z; return t;
        }
        public static Transform Translation(double x, double y, double z) => Translation(new Vector3d(x, y, z));
        public static Transform Scale(Point3d anchor, double factor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = factor;
            t.M03 = anchor.X * (1 - factor); t.M13 = anchor.Y * (1 - factor); t.M23 = anchor.Z * (1 - factor);
            return t;
        }
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            axis.Unitize();
            double c = Math.Cos(angle), s = Math.Sin(angle), C = 1 - c;
            double x = axis.X, y = axis.Y, z = axis.Z;
            var t = Identity;
            t.M00 = x * x * C + c; t.M01 = x * y * C - z * s; t.M02 = x * z * C + y * s;
            t.M10 = y * x * C + z * s; t.M11 = y * y * C + c; t.M12 = y * z * C - x * s;
            t.M20 = z * x * C - y * s; t.M21 = z * y * C + x * s; t.M22 = z * z * C + c;
            Point3d moved = t * center;
            t.M03 = center.X - moved.X; t.M13 = center.Y - moved.Y; t.M23 = center.Z - moved.Z;
            return t;
        }
        public static Transform Rotation(Vector3d from, Vector3d to, Point3d center)
        {
            double angle = Vector3d.VectorAngle(from, to);
            Vector3d axis = Vector3d.CrossProduct(from, to);
            if (!axis.Unitize()) return angle < 1 ? Identity : Rotation(Math.PI, new Plane(center, from).XAxis, center);
            return Rotation(angle, axis, center);
        }
        /// <summary>Scale factor of the linear part (uniform transforms only).</summary>
        internal double UniformScale => Math.Pow(Math.Abs(M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20)), 1.0 / 3.0);

        public static Transform operator *(Transform a, Transform b)
        {
            double[,] x = a.ToArray(), y = b.ToArray(), r = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i, j] += x[i, k] * y[k, j];
            return FromArray(r);
        }
        /// <summary>
        /// This stub ignores the bottom row and never divides by the homogeneous coordinate,
        /// whereas RhinoCommon does, so a perspective transform maps points differently here.
        /// </summary>
        public static Point3d operator *(Transform t, Point3d p) => new Point3d(
            t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03,
            t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13,
            t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23);
        public static Vector3d operator *(Transform t, Vector3d v) => new Vector3d(
            t.M00 * v.X + t.M01 * v.Y + t.M02 * v.Z,
            t.M10 * v.X + t.M11 * v.Y + t.M12 * v.Z,
            t.M20 * v.X + t.M21 * v.Y + t.M22 * v.Z);
        private double[,] ToArray() => new double[4, 4] { { M00, M01, M02, M03 }, { M10, M11, M12, M13 }, { M20, M21, M22, M23 }, { M30, M31, M32, M33 } };
        private static Transform FromArray(double[,] r) => new Transform
        {
            M00 = r[0, 0], M01 = r[0, 1], M02 = r[0, 2], M03 = r[0, 3], M10 = r[1, 0], M11 = r[1, 1], M12 = r[1, 2], M13 = r[1, 3],
            M20 = r[2, 0], M21 = r[2, 1], M22 = r[2, 2], M23 = r[2, 3], M30 = r[3, 0], M31 = r[3, 1], M32 = r[3, 2], M33 = r[3, 3],
        };
    }

    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p)
        {
            Vector3d d = Direction;
            double l2 = d.SquareLength;
            return l2 > 0 ? ((p - From) * d) / l2 : 0.0;
        }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);
        public bool Transform(Transform xform) { From = xform * From; To = xform * To; return true; }
        public bool Extend(double startLength, double endLength)
        {
            var d = UnitTangent;
            From -= d * startLength; To += d * endLength;
            return true;
        }
        public void Flip() { var f = From; From = To; To = f; }
        /// <summary>
        /// This stub returns a LineCurve, whereas RhinoCommon's Line.ToNurbsCurve returns a
        /// NurbsCurve.
        /// </summary>
        public LineCurve ToNurbsCurve() => new LineCurve(this);
    }

    public struct Circle
    {
        public Plane Plane;
        public double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        public Circle(Plane plane, Point3d center, double radius) : this(new Plane(center, plane.XAxis, plane.YAxis), radius) { }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter => 2 * Radius;
        public bool IsValid => Plane.IsValid && Radius > 0;
        public Point3d PointAt(double t) => Plane.Origin + Plane.XAxis * (Radius * Math.Cos(t)) + Plane.YAxis * (Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = Plane.YAxis * Math.Cos(t) - Plane.XAxis * Math.Sin(t); v.Unitize(); return v; }
        public bool ClosestParameter(Point3d p, out double t)
        {
            Plane.ClosestParameter(p, out double u, out double v);
            t = Math.Atan2(v, u);
            if (t < 0) t += 2 * Math.PI;
            return true;
        }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out double t); return PointAt(t); }
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
    }

    public struct Arc
    {
        public Plane Plane;
        public double Radius;
        public Interval AngleDomain;

        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
        public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }

        /// <summary>Arc through three points.</summary>
        public Arc(Point3d a, Point3d b, Point3d c)
        {
            this = default;
            Vector3d ab = b - a, ac = c - a;
            Vector3d n = Vector3d.CrossProduct(ab, ac);
            double n2 = n.SquareLength;
            if (n2 <= 0) { Plane = Plane.Unset; Radius = 0; return; }
            Vector3d toCenter = (Vector3d.CrossProduct(n, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, n) * ab.SquareLength) / (2 * n2);
            Point3d center = a + toCenter;
            Init(center, n, a, c);
        }

        /// <summary>Arc starting at a point with a start tangent and ending at a point.</summary>
        public Arc(Point3d start, Vector3d startTangent, Point3d end)
        {
            this = default;
            Vector3d chord = end - start;
            Vector3d n = Vector3d.CrossProduct(startTangent, chord);
            if (!n.Unitize()) { Plane = Plane.Unset; Radius = 0; return; }
            Vector3d toCenterDir = Vector3d.CrossProduct(n, startTangent); toCenterDir.Unitize();
            double r = chord.SquareLength / (2 * (chord * toCenterDir));
            Point3d center = start + toCenterDir * r;
            Init(center, n, start, end);
        }

        private void Init(Point3d center, Vector3d normal, Point3d start, Point3d end)
        {
            Vector3d x = start - center;
            Radius = x.Length;
            Plane = new Plane(center, x, Vector3d.CrossProduct(normal, x));
            Plane.ClosestParameter(end, out double u, out double v);
            double sweep = Math.Atan2(v, u);
            if (sweep <= 0) sweep += 2 * Math.PI;
            AngleDomain = new Interval(0, sweep);
        }

        public bool IsValid => Plane.IsValid && Radius > 0 && AngleDomain.Length > 0 && AngleDomain.Length <= 2 * Math.PI + 1e-12;
        public bool IsCircle => Math.Abs(AngleDomain.Length - 2 * Math.PI) <= RhinoMath.ZeroTolerance;
        public Point3d Center => Plane.Origin;
        public double Angle => AngleDomain.Length;
        public double Length => Radius * Angle;
        public double Diameter => 2 * Radius;
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d EndPoint => PointAt(AngleDomain.T1);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        public Point3d PointAt(double t) => Plane.Origin + Plane.XAxis * (Radius * Math.Cos(t)) + Plane.YAxis * (Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = Plane.YAxis * Math.Cos(t) - Plane.XAxis * Math.Sin(t); v.Unitize(); return v; }
        public bool Transform(Transform xform)
        {
            double s = xform.UniformScale;
            Point3d start = xform * StartPoint, mid = xform * MidPoint, end = xform * EndPoint;
            if (IsCircle)
            {
                var p = Plane; p.Transform(xform);
                Plane = p; Radius *= s;
                return true;
            }
            this = new Arc(start, mid, end);
            return true;
        }
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public Polyline(int capacity) : base(capacity) { }
        public bool IsValid => Count >= 2;
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length
        {
            get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; }
        }
        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        /// <summary>Removes zero-length segments and merges collinear neighbours; returns the count removed.</summary>
        public int ReduceSegments(double tolerance)
        {
            int before = Count;
            for (int i = Count - 1; i > 0; i--)
                if (this[i].DistanceTo(this[i - 1]) <= tolerance) RemoveAt(i);
            for (int i = Count - 2; i > 0; i--)
            {
                var l = new Line(this[i - 1], this[i + 1]);
                if (l.DistanceTo(this[i], true) <= tolerance) RemoveAt(i);
            }
            return before - Count;
        }
        public NurbsCurve ToNurbsCurve() => new PolylineCurve(this).ToNurbsCurve();
        public void Transform(Transform xform) { for (int i = 0; i < Count; i++) this[i] = xform * this[i]; }
    }
}
