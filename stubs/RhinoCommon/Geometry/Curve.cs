// Stand-in for RhinoCommon (Rhino's API): curves made of line and arc segments, with the curve
// operations the plug-in calls computed for real. Every curve is parameterised by arc length,
// mapped linearly onto its Domain.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Imitates RhinoCommon curves as lists of line and arc pieces, parameterised by arc length
    /// over the Domain, so each query first turns a parameter into a distance along the pieces.
    /// Several methods accept Rhino's options but ignore some of them. The differences from the
    /// library are noted where they occur.
    /// </summary>
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum Continuity { None = 0, C0_continuous = 1, C1_continuous = 2, C2_continuous = 3, G1_continuous = 4, G2_continuous = 5, C0_locus_continuous = 6, C1_locus_continuous = 7, C2_locus_continuous = 8, G1_locus_continuous = 9, G2_locus_continuous = 10, Cinfinity_continuous = 11, Gsmooth_continuous = 12 }
    public enum CurveOffsetEndStyle { None = 0, Flat = 1, Round = 2 }

    /// <summary>One piece of a curve: a line from A to B, or an arc turning counter-clockwise about its plane normal.</summary>
    internal sealed class Seg
    {
        public bool IsArc;
        public Point3d A, B;
        public Arc Arc;

        public static Seg Line(Point3d a, Point3d b) => new Seg { A = a, B = b };
        public static Seg FromArc(Arc arc)
        {
            // Normalised so the sweep starts at angle 0 of the arc plane.
            var p = arc.Plane;
            if (arc.AngleDomain.T0 != 0) p.Rotate(arc.AngleDomain.T0, p.ZAxis);
            var a = new Arc(p, arc.Radius, arc.AngleDomain.Length);
            return new Seg { IsArc = true, Arc = a, A = a.StartPoint, B = a.EndPoint };
        }
        public double Length => IsArc ? Arc.Length : A.DistanceTo(B);
        public Point3d At(double s)
        {
            if (IsArc) return Arc.PointAt(Arc.Radius > 0 ? s / Arc.Radius : 0);
            double l = Length;
            return l > 0 ? A + (B - A) * (s / l) : A;
        }
        public Vector3d Tangent(double s)
        {
            if (IsArc) return Arc.TangentAt(s / Arc.Radius);
            var d = B - A; d.Unitize(); return d;
        }
        public Seg Sub(double s0, double s1)
        {
            if (!IsArc) return Line(At(s0), At(s1));
            var p = Arc.Plane;
            p.Rotate(s0 / Arc.Radius, p.ZAxis);
            return FromArc(new Arc(p, Arc.Radius, (s1 - s0) / Arc.Radius));
        }
        public Seg Reversed()
        {
            if (!IsArc) return Line(B, A);
            Vector3d x = Arc.EndPoint - Arc.Center;
            var p = new Plane(Arc.Center, x, Vector3d.CrossProduct(-Arc.Plane.ZAxis, x));
            return FromArc(new Arc(p, Arc.Radius, Arc.Angle));
        }
        public Seg Transformed(Transform xf)
        {
            if (!IsArc) return Line(xf * A, xf * B);
            var a = Arc;
            Point3d s = xf * a.StartPoint;
            Point3d c = xf * a.Center;
            // The transformed start tangent keeps the turning sense, mirrored or not.
            Vector3d n = Vector3d.CrossProduct(s - c, xf * a.TangentAt(0));
            var p = new Plane(c, s - c, Vector3d.CrossProduct(n, s - c));
            return FromArc(new Arc(p, c.DistanceTo(s), a.Angle));
        }
        public double Closest(Point3d p)
        {
            if (IsArc)
            {
                Arc.Plane.ClosestParameter(p, out double u, out double v);
                double ang = Math.Atan2(v, u);
                if (ang < 0) ang += 2 * Math.PI;
                if (ang <= Arc.Angle) return ang * Arc.Radius;
                // Outside the sweep: the nearer end.
                return p.DistanceTo(Arc.StartPoint) <= p.DistanceTo(Arc.EndPoint) ? 0 : Length;
            }
            double t = new Line(A, B).ClosestParameter(p);
            return Math.Max(0, Math.Min(1, t)) * Length;
        }
        public IEnumerable<Point3d> Samples(int perArc)
        {
            if (!IsArc) { yield return A; yield break; }
            int n = Math.Max(2, (int)Math.Ceiling(perArc * Arc.Angle / (2 * Math.PI)));
            for (int i = 0; i < n; i++) yield return At(Length * i / n);
        }
    }

    public abstract class Curve : GeometryBase
    {
        internal List<Seg> Segs = new List<Seg>();
        private Interval? _domain;

        internal Curve() { }

        internal static Curve FromSegs(List<Seg> segs)
        {
            if (segs.Count == 0) return null;
            if (segs.All(s => !s.IsArc))
            {
                if (segs.Count == 1) return new LineCurve(segs[0].A, segs[0].B);
                var pl = new Polyline { segs[0].A };
                pl.AddRange(segs.Select(s => s.B));
                return new PolylineCurve(pl);
            }
            if (segs.Count == 1) return new ArcCurve(segs[0].Arc);
            var pc = new PolyCurve();
            pc.Segs = segs;
            return pc;
        }

        /// <summary>
        /// A curve of the same kind holding other pieces: line, arc and polyline curves stay of
        /// their kind while their pieces allow it; poly-curves and NURBS curves keep their type.
        /// </summary>
        internal Curve WithSegs(List<Seg> segs)
        {
            if (segs.Count == 0) return null;
            if (this is LineCurve || this is ArcCurve || this is PolylineCurve)
            {
                var r = FromSegs(segs);
                return r is LineCurve && this is PolylineCurve ? new PolylineCurve(new[] { segs[0].A, segs[0].B }) : r;
            }
            var c = (Curve)MemberwiseClone();
            c.CopyUserDataFrom(this);
            c.Segs = segs;
            c._domain = null;
            return c;
        }

        public double GetLength() => Segs.Sum(s => s.Length);
        public Interval Domain
        {
            get => _domain ?? new Interval(0, GetLength());
            set => _domain = value;
        }
        public override bool IsValid => Segs.Count > 0 && GetLength() > 0;
        public bool IsClosed => Segs.Count > 0 && GetLength() > 0 && PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance * 1000
            && !(Segs.Count == 1 && !Segs[0].IsArc);
        public Point3d PointAtStart => Segs.Count > 0 ? Segs[0].A : Point3d.Unset;
        public Point3d PointAtEnd => Segs.Count > 0 ? Segs[Segs.Count - 1].B : Point3d.Unset;
        public Vector3d TangentAtEnd => Segs.Count > 0 ? Segs[Segs.Count - 1].Tangent(Segs[Segs.Count - 1].Length) : Vector3d.Unset;

        internal double ToLen(double t)
        {
            var d = Domain; double l = GetLength();
            return d.Length == 0 ? 0 : (t - d.T0) / d.Length * l;
        }
        internal double ToParam(double s)
        {
            var d = Domain; double l = GetLength();
            return l == 0 ? d.T0 : d.T0 + s / l * d.Length;
        }
        internal (int index, double local) Locate(double s)
        {
            for (int i = 0; i < Segs.Count; i++)
            {
                double l = Segs[i].Length;
                if (s <= l || i == Segs.Count - 1) return (i, Math.Max(0, Math.Min(l, s)));
                s -= l;
            }
            return (0, 0);
        }

        public Point3d PointAt(double t) { var (i, s) = Locate(ToLen(t)); return Segs[i].At(s); }
        public Vector3d TangentAt(double t) { var (i, s) = Locate(ToLen(t)); return Segs[i].Tangent(s); }
        public Point3d PointAtNormalizedLength(double length) => PointAt(ToParam(length * GetLength()));

        public bool LengthParameter(double segmentLength, out double t)
        {
            t = ToParam(segmentLength);
            return segmentLength >= -RhinoMath.ZeroTolerance && segmentLength <= GetLength() + RhinoMath.ZeroTolerance;
        }
        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = ToParam(s * GetLength());
            return IsValid && s >= -RhinoMath.ZeroTolerance && s <= 1 + RhinoMath.ZeroTolerance;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = Domain.T0;
            if (!testPoint.IsValid || Segs.Count == 0) return false;
            double best = double.MaxValue, acc = 0, bestS = 0;
            foreach (var seg in Segs)
            {
                double s = seg.Closest(testPoint);
                double d = seg.At(s).DistanceTo(testPoint);
                if (d < best - 1e-12) { best = d; bestS = acc + s; }
                acc += seg.Length;
            }
            t = ToParam(bestS);
            return true;
        }
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            if (!ClosestPoint(testPoint, out t)) return false;
            return maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }

        public Curve DuplicateCurve()
        {
            var c = (Curve)MemberwiseClone();
            c.Segs = new List<Seg>(Segs);
            c.CopyUserDataFrom(this);
            return c;
        }
        public override GeometryBase Duplicate() => DuplicateCurve();

        public Curve[] DuplicateSegments() => Segs.Select(s => FromSegs(new List<Seg> { s })).ToArray();

        /// <summary>
        /// Unlike RhinoCommon, which changes the domain from [a,b] to [-b,-a] when it reverses a
        /// curve, this stub keeps the domain unchanged and only reverses the order and direction of
        /// the pieces.
        /// </summary>
        public bool Reverse()
        {
            Segs = Segs.Select(s => s.Reversed()).Reverse().ToList();
            return true;
        }

        public override bool Transform(Transform xform)
        {
            Segs = Segs.Select(s => s.Transformed(xform)).ToList();
            return true;
        }

        public bool IsLinear(double tolerance = RhinoMath.ZeroTolerance)
        {
            if (Segs.Count == 0 || IsClosed) return false;
            var line = new Line(PointAtStart, PointAtEnd);
            if (line.Length <= tolerance) return false;
            foreach (var seg in Segs)
                foreach (var p in seg.Samples(64).Append(seg.B).Append(seg.IsArc ? seg.Arc.MidPoint : seg.A))
                    if (line.DistanceTo(p, false) > tolerance) return false;
            return true;
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            if (Segs.Count == 0 || Segs.Any(s => s.IsArc)) return false;
            polyline = new Polyline { Segs[0].A };
            polyline.AddRange(Segs.Select(s => s.B));
            return true;
        }

        public bool TryGetArc(out Arc arc, double tolerance = RhinoMath.ZeroTolerance)
        {
            arc = default;
            if (Segs.Count == 0 || Segs.Any(s => !s.IsArc)) return false;
            var first = Segs[0].Arc;
            double sweep = 0;
            foreach (var s in Segs)
            {
                if (s.Arc.Center.DistanceTo(first.Center) > tolerance || Math.Abs(s.Arc.Radius - first.Radius) > tolerance
                    || s.Arc.Plane.ZAxis * first.Plane.ZAxis < 0.999999) return false;
                sweep += s.Arc.Angle;
            }
            if (sweep > 2 * Math.PI + 1e-9) return false;
            arc = new Arc(first.Plane, first.Radius, Math.Min(sweep, 2 * Math.PI));
            return true;
        }
        /// <summary>
        /// This overload ignores its plane argument and only calls the overload without a plane.
        /// RhinoCommon uses the plane when it fits the arc.
        /// </summary>
        public bool TryGetArc(Plane plane, out Arc arc, double tolerance) => TryGetArc(out arc, tolerance);

        public bool TryGetCircle(out Circle circle, double tolerance = RhinoMath.ZeroTolerance)
        {
            circle = default;
            if (!TryGetArc(out Arc arc, tolerance) || Math.Abs(arc.Angle - 2 * Math.PI) > 1e-6) return false;
            circle = new Circle(arc.Plane, arc.Radius);
            return true;
        }

        internal List<Point3d> SamplePoints(int perArc = 64)
        {
            var pts = new List<Point3d>();
            foreach (var s in Segs) pts.AddRange(s.Samples(perArc));
            if (Segs.Count > 0) pts.Add(PointAtEnd);
            return pts;
        }

        public bool TryGetPlane(out Plane plane, double tolerance = RhinoMath.ZeroTolerance)
        {
            plane = Plane.WorldXY;
            if (Segs.Count == 0) return false;
            var pts = SamplePoints();
            Vector3d n = Vector3d.Zero;
            // Newell's normal follows the turning sense of the curve.
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector3d a = pts[i] - pts[0], b = pts[i + 1] - pts[0];
                n += Vector3d.CrossProduct(a, b);
            }
            if (!n.Unitize())
            {
                var arcSeg = Segs.FirstOrDefault(s => s.IsArc);
                if (arcSeg != null) n = arcSeg.Arc.Plane.ZAxis;
                else
                {
                    // A straight curve lies in many planes; one holding it is returned.
                    var dir = PointAtEnd - PointAtStart;
                    if (!dir.Unitize()) return false;
                    plane = new Plane(PointAtStart, dir, Vector3d.CrossProduct(Math.Abs(dir.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis, dir));
                    return true;
                }
            }
            plane = new Plane(pts[0], n);
            foreach (var p in pts)
                if (Math.Abs(plane.DistanceTo(p)) > Math.Max(tolerance, 1e-9)) return false;
            return true;
        }


        /// <summary>
        /// The accurate flag is ignored, so this stub always returns the exact box of its line and
        /// arc pieces, as RhinoCommon does only when accurate is true.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => GetBoundingBox(Plane.WorldXY, out Box _, true);

        public BoundingBox GetBoundingBox(Plane plane, out Box worldBox) => GetBoundingBox(plane, out worldBox, true);

        private BoundingBox GetBoundingBox(Plane plane, out Box worldBox, bool _)
        {
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
            var axes = new[] { plane.XAxis, plane.YAxis, plane.ZAxis };
            void Take(Point3d p)
            {
                for (int k = 0; k < 3; k++) { double v = (p - plane.Origin) * axes[k]; lo[k] = Math.Min(lo[k], v); hi[k] = Math.Max(hi[k], v); }
            }
            foreach (var s in Segs)
            {
                Take(s.A); Take(s.B);
                if (!s.IsArc) continue;
                for (int k = 0; k < 3; k++)
                {
                    // Extremes of the arc along each axis, where they fall inside its sweep.
                    double a = s.Arc.Plane.XAxis * axes[k], b = s.Arc.Plane.YAxis * axes[k];
                    double th = Math.Atan2(b, a);
                    foreach (double cand in new[] { th, th + Math.PI, th + 2 * Math.PI, th - Math.PI })
                        if (cand >= 0 && cand <= s.Arc.Angle) Take(s.Arc.PointAt(cand));
                }
            }
            if (Segs.Count == 0) { worldBox = new Box(plane, new Interval(1, -1), new Interval(1, -1), new Interval(1, -1)); return BoundingBox.Empty; }
            worldBox = new Box(plane, new Interval(lo[0], hi[0]), new Interval(lo[1], hi[1]), new Interval(lo[2], hi[2]));
            return new BoundingBox(new Point3d(lo[0], lo[1], lo[2]), new Point3d(hi[0], hi[1], hi[2]));
        }

        public Curve Trim(double t0, double t1)
        {
            double l = GetLength();
            double s0 = ToLen(t0), s1 = ToLen(t1);
            if (s1 < s0)
            {
                // On a closed curve a reversed interval runs over the seam.
                if (!IsClosed) return null;
                var a = SubSegs(s0, l); a.AddRange(SubSegs(0, s1));
                return WithSegs(a);
            }
            if (s1 - s0 <= RhinoMath.ZeroTolerance) return null;
            return WithSegs(SubSegs(s0, s1));
        }
        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);

        internal List<Seg> SubSegs(double s0, double s1)
        {
            var r = new List<Seg>();
            double acc = 0;
            foreach (var seg in Segs)
            {
                double l = seg.Length, a = Math.Max(s0, acc), b = Math.Min(s1, acc + l);
                if (b - a > 1e-12) r.Add(a - acc <= 1e-12 && acc + l - b <= 1e-12 ? seg : seg.Sub(a - acc, b - acc));
                acc += l;
            }
            return r;
        }

        public Curve[] Split(double t)
        {
            double s = ToLen(t), l = GetLength();
            if (s <= RhinoMath.ZeroTolerance || s >= l - RhinoMath.ZeroTolerance) return null;
            return new[] { WithSegs(SubSegs(0, s)), WithSegs(SubSegs(s, l)) };
        }
        public Curve[] Split(IEnumerable<double> t)
        {
            var cuts = t.Select(ToLen).Where(s => s > RhinoMath.ZeroTolerance && s < GetLength() - RhinoMath.ZeroTolerance).OrderBy(s => s).ToList();
            var bounds = new List<double> { 0 }; bounds.AddRange(cuts); bounds.Add(GetLength());
            var r = new List<Curve>();
            for (int i = 0; i + 1 < bounds.Count; i++)
                if (bounds[i + 1] - bounds[i] > RhinoMath.ZeroTolerance) r.Add(WithSegs(SubSegs(bounds[i], bounds[i + 1])));
            return r.ToArray();
        }

        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false;
            double s = ToLen(t), l = GetLength();
            var segs = SubSegs(s, l); segs.AddRange(SubSegs(0, s));
            Segs = segs;
            return true;
        }

        /// <summary>
        /// Only the Arc style is handled specially here, and only on an arc end. Smooth is treated
        /// like Line in this stub, unlike RhinoCommon, which continues the curve smoothly.
        /// </summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (IsClosed || length < 0) return null;
            var segs = new List<Seg>(Segs);
            if (side == CurveEnd.Start || side == CurveEnd.Both)
            {
                var first = segs[0];
                if (first.IsArc && style == CurveExtensionStyle.Arc)
                {
                    var p = first.Arc.Plane; p.Rotate(-length / first.Arc.Radius, p.ZAxis);
                    segs[0] = Seg.FromArc(new Arc(p, first.Arc.Radius, first.Arc.Angle + length / first.Arc.Radius));
                }
                else if (!first.IsArc) segs[0] = Seg.Line(first.A - first.Tangent(0) * length, first.B);
                else segs.Insert(0, Seg.Line(first.A - first.Tangent(0) * length, first.A));
            }
            if (side == CurveEnd.End || side == CurveEnd.Both)
            {
                var last = segs[segs.Count - 1];
                if (last.IsArc && style == CurveExtensionStyle.Arc)
                    segs[segs.Count - 1] = Seg.FromArc(new Arc(last.Arc.Plane, last.Arc.Radius, last.Arc.Angle + length / last.Arc.Radius));
                else if (!last.IsArc) segs[segs.Count - 1] = Seg.Line(last.A, last.B + last.Tangent(last.Length) * length);
                else segs.Add(Seg.Line(last.B, last.B + last.Tangent(last.Length) * length));
            }
            if (segs.Any(s => s.IsArc && s.Arc.Angle > 2 * Math.PI)) return null;
            return WithSegs(segs);
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || !IsValid) return null;
            double l = GetLength();
            var r = new List<double>();
            int last = IsClosed ? segmentCount - 1 : segmentCount;
            for (int i = 0; i <= last; i++)
            {
                if (!includeEnds && !IsClosed && (i == 0 || i == segmentCount)) continue;
                r.Add(ToParam(l * i / segmentCount));
            }
            return r.ToArray();
        }

        public double[] DivideByLength(double segmentLength, bool includeEnds, out Point3d[] points)
        {
            points = null;
            double l = GetLength();
            if (segmentLength <= 0 || segmentLength > l + RhinoMath.ZeroTolerance) return null;
            var ts = new List<double>();
            int n = (int)Math.Floor(l / segmentLength + 1e-9);
            for (int i = 0; i <= n; i++)
            {
                double s = i * segmentLength;
                if (!includeEnds && i == 0) continue;
                if (IsClosed && s >= l - RhinoMath.ZeroTolerance) continue;
                ts.Add(ToParam(Math.Min(s, l)));
            }
            points = ts.Select(PointAt).ToArray();
            return ts.ToArray();
        }

        /// <summary>
        /// Offset in a plane: each line moves sideways, each arc changes radius; neighbouring
        /// pieces are met at their intersection (sharp corners). A positive distance goes to the
        /// left of the travel direction seen from the plane normal. On a closed curve a line that
        /// the offset turns over is left out and its neighbours are met again; when fewer than
        /// three pieces are left there is no offset curve.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var src = Segs.ToList();
            while (true)
            {
                var off = OffsetPieces(src, plane, distance, tolerance, out List<int> from);
                if (off == null) return null;
                var turned = Enumerable.Range(0, off.Count).Where(i => from[i] >= 0 && (off[i].B - off[i].A) * (src[from[i]].B - src[from[i]].A) < 0).Select(i => src[from[i]]).ToList();
                if (!IsClosed || turned.Count == 0)
                {
                    off = off.Where(s => s.IsArc || s.Length > RhinoMath.ZeroTolerance).ToList();
                    var result = FromSegs(off);
                    return result == null ? null : new[] { result };
                }
                src = src.Except(turned).ToList();
                if (src.Count < 3) return null;
            }
        }

        /// <summary>The offset pieces of the source segments, and for each the index of its source line (-1 for an arc or a bridge).</summary>
        private List<Seg> OffsetPieces(List<Seg> src, Plane plane, double distance, double tolerance, out List<int> from)
        {
            Vector3d n = plane.ZAxis;
            var off = new List<Seg>();
            from = new List<int>();
            for (int i = 0; i < src.Count; i++)
            {
                var s = src[i];
                from.Add(s.IsArc ? -1 : i);
                if (!s.IsArc)
                {
                    Vector3d left = Vector3d.CrossProduct(n, s.B - s.A);
                    if (!left.Unitize()) return null;
                    off.Add(Seg.Line(s.A + left * distance, s.B + left * distance));
                }
                else
                {
                    bool ccw = s.Arc.Plane.ZAxis * n > 0;
                    double r = s.Arc.Radius + (ccw ? -distance : distance);
                    if (r <= tolerance) return null;
                    off.Add(Seg.FromArc(new Arc(s.Arc.Plane, r, s.Arc.Angle)));
                }
            }
            bool closed = IsClosed;
            int count = off.Count;
            int joins = closed ? count : count - 1;
            for (int j = 0; j < joins; j++)
            {
                var a = off[j]; var b = off[(j + 1) % count];
                if (a.B.DistanceTo(b.A) <= tolerance)
                {
                    // Pieces that already meet (smooth joins) are closed exactly.
                    if (!b.IsArc) off[(j + 1) % count] = Seg.Line(a.B, b.B);
                    continue;
                }
                if (!a.IsArc && !b.IsArc && LineLine(a, b, plane, out Point3d x))
                {
                    off[j] = Seg.Line(a.A, x);
                    off[(j + 1) % count] = Seg.Line(x, b.B);
                }
                else
                {
                    // Pieces that cannot meet at a point are bridged by a straight piece.
                    off.Insert(j + 1, Seg.Line(a.B, b.A));
                    from.Insert(j + 1, -1);
                    count++; joins++; j++;
                }
            }
            return off;
        }

        /// <summary>
        /// The angle tolerance, loose flag, corner style and end style are ignored. Only the side
        /// of the direction point, found through the closest point and its tangent, picks the sign
        /// of the distance.
        /// </summary>
        public Curve[] Offset(Point3d directionPoint, Vector3d normal, double distance, double tolerance, double angleTolerance,
            bool loose, CurveOffsetCornerStyle cornerStyle, CurveOffsetEndStyle endStyle)
        {
            var plane = new Plane(PointAtStart, normal);
            if (!ClosestPoint(directionPoint, out double t)) return null;
            Vector3d left = Vector3d.CrossProduct(normal, TangentAt(t));
            double sign = left * (directionPoint - PointAt(t)) >= 0 ? 1 : -1;
            return Offset(plane, sign * Math.Abs(distance), tolerance, cornerStyle);
        }

        private static bool LineLine(Seg a, Seg b, Plane plane, out Point3d x)
        {
            x = Point3d.Unset;
            Vector3d d1 = a.B - a.A, d2 = b.B - b.A;
            Vector3d c = Vector3d.CrossProduct(d1, d2);
            double denom = c * plane.ZAxis;
            if (Math.Abs(denom) < 1e-12 * d1.Length * d2.Length) return false;
            double t = Vector3d.CrossProduct(b.A - a.A, d2) * plane.ZAxis / denom;
            x = a.A + d1 * t;
            return true;
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance = RhinoMath.ZeroTolerance)
        {
            var pool = inputCurves.Where(c => c != null && c.Segs.Count > 0).Select(c => new List<Seg>(c.Segs)).ToList();
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = pool[0]; pool.RemoveAt(0);
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        var c = pool[i];
                        Point3d cs = c[0].A, ce = c[c.Count - 1].B, s = chain[0].A, e = chain[chain.Count - 1].B;
                        if (e.DistanceTo(s) <= joinTolerance && chain.Count > 1) break;
                        List<Seg> rev() => c.Select(x => x.Reversed()).Reverse().ToList();
                        if (e.DistanceTo(cs) <= joinTolerance) chain.AddRange(c);
                        else if (e.DistanceTo(ce) <= joinTolerance) chain.AddRange(rev());
                        else if (s.DistanceTo(ce) <= joinTolerance) chain.InsertRange(0, c);
                        else if (s.DistanceTo(cs) <= joinTolerance) chain.InsertRange(0, rev());
                        else continue;
                        pool.RemoveAt(i); grew = true; break;
                    }
                }
                var pc = new PolyCurve { Segs = chain };
                result.Add(chain.Count == 1 ? FromSegs(chain) : pc);
            }
            return result.ToArray();
        }

        /// <summary>Rounds each corner between two straight pieces with an arc of the given radius.</summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            if (curve == null || curve.Segs.Count == 0) return null;
            var segs = new List<Seg>(curve.Segs);
            var r = new List<Seg>();
            for (int i = 0; i < segs.Count; i++)
            {
                var cur = segs[i];
                if (i + 1 < segs.Count && !cur.IsArc && !segs[i + 1].IsArc)
                {
                    var next = segs[i + 1];
                    Vector3d din = cur.Tangent(0), dout = next.Tangent(0);
                    double ang = Vector3d.VectorAngle(din, dout);
                    if (ang > angleTolerance && ang < Math.PI - angleTolerance)
                    {
                        double setback = radius * Math.Tan(ang / 2);
                        if (setback < cur.Length && setback < next.Length)
                        {
                            var tIn = cur.B - din * setback; var tOut = next.A + dout * setback;
                            r.Add(Seg.Line(cur.A, tIn));
                            r.Add(Seg.FromArc(new Arc(tIn, din, tOut)));
                            segs[i + 1] = Seg.Line(tOut, next.B);
                            continue;
                        }
                    }
                }
                r.Add(cur);
            }
            return FromSegs(r);
        }

        /// <summary>Next parameter after t0 (up to t1) where the tangent jumps; segments of one curve meet only at such joints or smoothly.</summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue;
            double acc = 0, s0 = ToLen(t0), s1 = ToLen(t1);
            for (int i = 0; i + 1 < Segs.Count; i++)
            {
                acc += Segs[i].Length;
                if (acc <= s0 + RhinoMath.ZeroTolerance) continue;
                if (acc >= s1 - RhinoMath.ZeroTolerance) break;
                var a = Segs[i].Tangent(Segs[i].Length); var b = Segs[i + 1].Tangent(0);
                if (continuityType == Continuity.C0_locus_continuous ? Segs[i].B.DistanceTo(Segs[i + 1].A) > RhinoMath.ZeroTolerance : Vector3d.VectorAngle(a, b) > 1e-8)
                {
                    t = ToParam(acc);
                    return true;
                }
            }
            return false;
        }

        public NurbsCurve ToNurbsCurve()
        {
            var n = new NurbsCurve { Segs = new List<Seg>(Segs) };
            return n;
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) { Segs.Add(Seg.Line(from, to)); }
        public LineCurve(Line line) : this(line.From, line.To) { }
        public Line Line
        {
            get => new Line(PointAtStart, PointAtEnd);
            set { Segs = new List<Seg> { Seg.Line(value.From, value.To) }; }
        }
    }

    public class ArcCurve : Curve
    {
        public ArcCurve(Arc arc) { Segs.Add(Seg.FromArc(arc)); }
        public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }
        public Arc Arc => TryGetArc(out Arc a) ? a : default;
        public double Radius => Segs[0].Arc.Radius;
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            var pts = points.ToList();
            for (int i = 1; i < pts.Count; i++) Segs.Add(Seg.Line(pts[i - 1], pts[i]));
        }
        public Point3d Point(int index) => index == 0 ? Segs[0].A : Segs[index - 1].B;
    }

    public class PolyCurve : Curve
    {
        public PolyCurve() { }
        public int SegmentCount => Segs.Count;
        public bool Append(Curve curve)
        {
            if (curve == null || curve.Segs.Count == 0) return false;
            Segs.AddRange(curve.Segs);
            return true;
        }
        public bool Append(Line line) { Segs.Add(Seg.Line(line.From, line.To)); return true; }
        public bool Append(Arc arc) { Segs.Add(Seg.FromArc(arc)); return true; }
        /// <summary>
        /// Does nothing and always returns true. In this stub a poly-curve's pieces are already
        /// held flat, while RhinoCommon unpacks nested poly-curves.
        /// </summary>
        public bool RemoveNesting() => true;
    }

    /// <summary>Curves converted with ToNurbsCurve keep their exact line and arc pieces.</summary>
    public class NurbsCurve : Curve
    {
        internal NurbsCurve() { }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        /// <summary>Area and centroid of a closed planar curve; null for anything else.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out Plane plane)) return null;
            var pts = closedPlanarCurve.SamplePoints(4096);
            double a = 0, cx = 0, cy = 0;
            var uv = pts.Select(p => { plane.ClosestParameter(p, out double u, out double v); return (u, v); }).ToList();
            for (int i = 0; i + 1 < uv.Count; i++)
            {
                double cross = uv[i].u * uv[i + 1].v - uv[i + 1].u * uv[i].v;
                a += cross; cx += (uv[i].u + uv[i + 1].u) * cross; cy += (uv[i].v + uv[i + 1].v) * cross;
            }
            if (Math.Abs(a) < 1e-15) return null;
            a /= 2;
            var centroid = plane.PointAt(cx / (6 * a), cy / (6 * a));
            // Arcs are exact for a full circle; otherwise the fine sampling is exact to far below tolerance.
            if (closedPlanarCurve.TryGetCircle(out Circle c)) return new AreaMassProperties { Area = Math.PI * c.Radius * c.Radius, Centroid = c.Center };
            return new AreaMassProperties { Area = Math.Abs(a), Centroid = centroid };
        }
    }
}
