/*
 * Builds and reshapes bar geometry: it joins segment lists into one curve, offsets open bar axes
 * and closed section outlines, trims or extends bar ends, and derives planes for sections and bent
 * curves. BarOutline offsets the axis to both sides through OffsetChain and closes the two faces
 * with AppendInOrder. OffsetChain first tries the exact line-and-arc offset, which uses
 * OffsetPoint and TryAppendInOrder, before falling back to Rhino's planar offsets. OffsetClosed
 * uses Area to tell inward from outward, and MatchCorners relies on UniqueCorners. All methods are
 * static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;

namespace RhinoRebar.Core
{
    internal static class RebarGeometry
    {
        /// <summary>
        /// Joins the parts strictly in list order, never reordering or reversing them, so a segment
        /// that touches its neighbour only at its own end fails the gap test. Returns null on the
        /// first gap larger than gapTol or on a failed Append. An empty list yields an empty
        /// PolyCurve.
        /// </summary>
        public static Curve TryAppendInOrder(IList<Curve> parts, double gapTol)
        {
            var pc = new PolyCurve();
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0 && parts[i].PointAtStart.DistanceTo(parts[i - 1].PointAtEnd) > gapTol)
                    return null;
                if (!pc.Append(parts[i]))
                    return null;
            }
            // Flattens any polycurves passed in as parts, so the result is a single level of
            // segments.
            pc.RemoveNesting();
            return pc;
        }

        /// <summary>
        /// Same as TryAppendInOrder, but throws instead of returning null.
        /// </summary>
        public static Curve AppendInOrder(IList<Curve> parts, double gapTol)
        {
            Curve c = TryAppendInOrder(parts, gapTol);
            if (c == null)
                throw new InvalidOperationException("Bar segments are not contiguous.");
            return c;
        }

        // outline of a round bar along its centreline, on the bend plane
        public static Curve BarOutline(Curve centerline, Plane plane, double diameter, double tol, List<string> warnings)
        {
            // The bar's two faces lie half a diameter to each side of the axis; for example, a
            // diameter of 16 gives offsets of +8 and -8.
            double r = diameter / 2.0;
            Curve outer = OffsetChain(centerline, plane, r, tol, warnings);
            Curve inner = OffsetChain(centerline, plane, -r, tol, warnings);
            // Reversing the second face makes the loop run continuously: outer face, then across
            // the bar end, back along the inner face, then across the start end. Without it the
            // two connecting lines would cross the bar.
            inner.Reverse();
            var segs = new List<Curve> { outer, new LineCurve(outer.PointAtEnd, inner.PointAtStart), inner, new LineCurve(inner.PointAtEnd, outer.PointAtStart) };
            return AppendInOrder(segs, tol);
        }

        // Offsets the open bar axis by 'distance', preferring the exact offset of lines and arcs; otherwise
        // the plane offset (joined if it comes in pieces), and as a last resort an offset towards a point
        // on the side of the axis midpoint
        public static Curve OffsetChain(Curve crv, Plane plane, double distance, double tol, List<string> warnings)
        {
            // A null result means an arc would collapse, a segment is neither a line nor an arc,
            // or the offset pieces do not meet within tol.
            Curve exact = OffsetLinesAndArcs(crv, plane, distance, tol);
            if (exact != null) return exact;
            // Rhino's planar offset can return several pieces; these are accepted only if they
            // join into exactly one curve.
            Curve[] curves = crv.Offset(plane, distance, tol, CurveOffsetCornerStyle.Sharp);
            if (curves != null && curves.Length == 1) return curves[0];
            if (curves != null && curves.Length > 1)
            {
                var joined = Curve.JoinCurves(curves, tol);
                if (joined.Length == 1) return joined[0];
            }

            // The grip point sits at the axis midpoint, moved by 'distance' along ZAxis × tangent.
            // This is the same side rule OffsetPoint uses, so the fallback stays on the side the
            // sign asked for while the call itself takes only the absolute distance.
            double t = crv.Domain.Mid;
            Vector3d v = Vector3d.CrossProduct(plane.ZAxis, crv.TangentAt(t));
            v.Unitize();
            Point3d gripPoint = crv.PointAt(t) + v * distance;
            Curve[] fallback = crv.Offset(gripPoint, plane.ZAxis, Math.Abs(distance), tol, RhinoMath.ToRadians(1.0), true, CurveOffsetCornerStyle.Sharp, CurveOffsetEndStyle.None);
            // Throws unless the fallback also produces exactly one curve.
            if (fallback == null || fallback.Length != 1)
                throw new InvalidOperationException("Offset of the centerline failed.");
            // The warning is recorded only when the caller passed a list.
            warnings?.Add("Bends are tighter than the bar radius; the outline uses a loose offset and may self-intersect.");
            return fallback[0];
        }

        // exact offset for lines and circular arcs: each line moved sideways, each arc scaled about its
        // centre. Returns null if an arc would collapse or the bar axis has anything else in it.
        private static Curve OffsetLinesAndArcs(Curve crv, Plane plane, double distance, double tol)
        {
            // The offset pieces are joined by TryAppendInOrder, so the result holds only when
            // consecutive offsets meet within tol. At a tangent joint they do; at a sharp corner
            // between two lines the two offset end points differ, null is returned, and the caller
            // falls back to Rhino's offset.
            var parts = new List<Curve>();
            foreach (Curve seg in crv.DuplicateSegments())
            {
                Point3d p0 = OffsetPoint(seg, seg.Domain.Min, plane, distance);
                if (seg.IsLinear(tol))
                    parts.Add(new LineCurve(p0, OffsetPoint(seg, seg.Domain.Max, plane, distance)));
                else if (seg.TryGetArc(out Arc a, tol))
                {
                    // The vector runs from the arc start towards the centre. A positive dot
                    // product with the start's offset direction means the face lies on the concave
                    // side.
                    Vector3d outward = a.Center - seg.PointAtStart;
                    // On the concave side the radius shrinks by |distance|, otherwise it grows.
                    // For example, radius 50 with a face shifted 8 towards the centre gives r =
                    // 42, which is a scale of 0.84 about the centre.
                    double r = (p0 - seg.PointAtStart) * outward > 0 ? a.Radius - Math.Abs(distance) : a.Radius + Math.Abs(distance);
                    // A radius at or below tol means the bend is tighter than the offset, so the
                    // exact method gives up.
                    if (r <= tol)
                        return null;
                    Curve off = seg.DuplicateCurve();
                    // Scaling about the centre keeps the arc concentric and keeps its sweep angle,
                    // so it stays tangent-continuous with offset neighbours.
                    off.Transform(Transform.Scale(a.Center, r / a.Radius));
                    parts.Add(off);
                }
                else
                    return null;
            }
            return TryAppendInOrder(parts, tol);
        }

        private static Point3d OffsetPoint(Curve seg, double t, Plane plane, double distance)
        {
            // ZAxis × tangent points to the left of travel seen from +Z; for a tangent along +X it
            // gives +Y, so a positive distance moves the point to +Y.
            Vector3d v = Vector3d.CrossProduct(plane.ZAxis, seg.TangentAt(t));
            v.Unitize();
            return seg.PointAt(t) + v * distance;
        }

        public static Curve OffsetClosed(Curve crv, Plane plane, double distance, bool inward, double tol)
        {
            // A zero or negative distance returns an unchanged copy rather than offsetting the
            // other way.
            if (distance <= 0)
                return crv.DuplicateCurve();
            // A circle is offset exactly by changing its radius. An inward offset that leaves a
            // radius at or below tol throws.
            if (crv.TryGetCircle(out Circle circle, tol))
            {
                double r = inward ? circle.Radius - distance : circle.Radius + distance;
                if (r <= tol)
                    throw new InvalidOperationException("Inward offset failed (offset larger than the section radius).");
                return new ArcCurve(new Circle(circle.Plane, r));
            }

            double areaBefore = Area(crv);
            Curve best = null; double bestArea = inward ? double.MaxValue : double.MinValue;
            // Both signs are tried because the side Rhino's offset goes to depends on the curve's
            // orientation. Only a single closed result is considered. The result kept is the one
            // whose area moved the requested way and is the most extreme; for example, with area
            // 1000 inward, candidates of 800 and 1200 keep 800.
            foreach (double dist in new[] { distance, -distance })
            {
                Curve[] curves = crv.Offset(plane, dist, tol, CurveOffsetCornerStyle.Sharp);
                if (curves == null || curves.Length != 1 || !curves[0].IsClosed) continue;
                double ar = Area(curves[0]);
                bool better = inward ? (ar < areaBefore && ar < bestArea) : (ar > areaBefore && ar > bestArea);
                if (better) { best = curves[0]; bestArea = ar; }
            }
            if (best == null)
                throw new InvalidOperationException(inward
                    ? "Inward offset failed (cover + phi/2 too large for the section?)."
                    : "Outward offset failed.");
            return best;
        }

        // one face of the bar: the axis offset by +r or by -r, the shorter one for the inner face and the
        // longer one for the outer, because on a curved axis which sign comes out "inner" depends on the
        // bend direction
        public static Curve ClosedChainFace(Curve axis, Plane plane, double halfDiameter, bool inner, double tol)
        {
            Curve up = OffsetChain(axis, plane, halfDiameter, tol, null);
            Curve down = OffsetChain(axis, plane, -halfDiameter, tol, null);
            // Picks by length. With inner = true and 'up' the shorter face, (true != true) is
            // false, so 'up' is returned. Warnings from the offsets are discarded here.
            return (up.GetLength() < down.GetLength()) != inner ? down : up;
        }

        public static double Area(Curve c)
        {
            var amp = AreaMassProperties.Compute(c);
            // Returns 0 when the area cannot be computed.
            return amp != null ? amp.Area : 0.0;
        }

        public static List<Point3d> UniqueCorners(Polyline pl)
        {
            // A closed polyline repeats its first point at the end; dropping that point gives each
            // corner once, so a closed square's 5 points become 4.
            var pts = new List<Point3d>(pl);
            if (pl.IsClosed)
                pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        // negative deltas trim the bar, positive ones extend it in line with its end, at each end separately
        public static Curve AdjustEndLengths(Curve crv, double startDelta, double endDelta, double tol)
        {
            // When both deltas are within tol, the input instance itself is returned, not a copy.
            if (Math.Abs(startDelta) <= tol && Math.Abs(endDelta) <= tol)
                return crv;

            Curve adjusted = crv.DuplicateCurve();
            double length = adjusted.GetLength();
            // Only negative deltas trim. For example, a length of 1000 with deltas of -100 and
            // -950 would remove 1050, so it throws.
            double startTrim = startDelta < 0 ? -startDelta : 0;
            double endTrim = endDelta < 0 ? -endDelta : 0;
            if (startTrim + endTrim >= length - tol)
                throw new ArgumentException("Start and end length offsets shorten the bar to nothing.");

            if (startTrim > tol || endTrim > tol)
            {
                double t0 = adjusted.Domain.Min, t1 = adjusted.Domain.Max;
                if (startTrim > tol && !adjusted.LengthParameter(startTrim, out t0))
                    throw new InvalidOperationException("Could not shorten the bar at its start.");
                // The end cut is placed at length - endTrim, measured from the start on the
                // untrimmed curve. Both parameters are found before Trim changes the curve.
                if (endTrim > tol && !adjusted.LengthParameter(length - endTrim, out t1))
                    throw new InvalidOperationException("Could not shorten the bar at its end.");
                adjusted = adjusted.Trim(t0, t1);
                if (adjusted == null)
                    throw new InvalidOperationException("Could not shorten the bar.");
            }

            // This can run after a trim in the same call, when one delta is negative and the other
            // positive.
            if (startDelta > tol || endDelta > tol)
            {
                // For a polyline, the first or last vertex is moved outward along its end segment,
                // so that segment grows and no vertex is added. For example, for (0,0)→(100,0)
                // with startDelta 20, the direction is (-1,0) and the new start is (-20,0).
                if (adjusted.TryGetPolyline(out Polyline polyline) && polyline.Count > 1)
                {
                    if (startDelta > tol)
                    {
                        var p0 = polyline[0] - polyline[1]; p0.Unitize();
                        polyline[0] = polyline[0] + p0 * startDelta;
                    }
                    if (endDelta > tol)
                    {
                        int last = polyline.Count - 1;
                        var p0 = polyline[last] - polyline[last - 1]; p0.Unitize();
                        polyline[last] = polyline[last] + p0 * endDelta;
                    }
                    adjusted = new PolylineCurve(polyline);
                }
                else
                {
                    if (startDelta > tol)
                        adjusted = adjusted.Extend(CurveEnd.Start, startDelta, CurveExtensionStyle.Line);
                    if (adjusted != null && endDelta > tol)
                        adjusted = adjusted.Extend(CurveEnd.End, endDelta, CurveExtensionStyle.Line);
                    if (adjusted == null)
                        throw new InvalidOperationException("Could not extend the bar.");
                }
            }
            return adjusted;
        }

        public static Plane SectionFrame(Curve section, double tol)
        {
            // A non-planar section falls back to the world XY plane.
            if (!section.TryGetPlane(out Plane plane, tol))
                plane = Plane.WorldXY;
            Vector3d z = plane.ZAxis;
            // Orients the normal so it points up (+Z). For a vertical plane, it is oriented so its
            // X and Y components sum to non-negative. For example, (0,-1,0) becomes (0,1,0), which
            // gives the same frame whatever the curve's direction.
            if (z * Vector3d.ZAxis < 0 || (Math.Abs(z.Z) < 1e-9 && (z * Vector3d.XAxis + z * Vector3d.YAxis) < 0))
                z = -z;

            var amp = AreaMassProperties.Compute(section);
            // The origin is the centroid when the area can be computed, otherwise the bounding-box
            // centre.
            Point3d origin = amp != null ? amp.Centroid : section.GetBoundingBox(true).Center;

            Vector3d x = Vector3d.XAxis;
            // World X is projected into the plane by removing its normal component. If the plane
            // is almost perpendicular to X, that leaves nearly nothing, so world Y is projected
            // instead.
            x -= z * (Vector3d.XAxis * z);
            if (x.Length < 1e-6)
            {
                x = Vector3d.YAxis;
                x -= z * (Vector3d.YAxis * z);
            }
            x.Unitize();
            // z × x gives a right-handed frame. For the vertical plane above, x = X and y = Y × X
            // = -Z.
            Vector3d y = Vector3d.CrossProduct(z, x);
            return new Plane(origin, x, y);
        }

        // Unique polyline corners matched to the reference corners by nearest point, so the offset corners
        // come back in the order of the reference
        public static List<Point3d> MatchCorners(List<Point3d> reference, Curve offsetPoly)
        {
            if (!offsetPoly.TryGetPolyline(out Polyline op))
                throw new InvalidOperationException("Offset section is not a polyline.");
            List<Point3d> pts = UniqueCorners(op);
            if (pts.Count != reference.Count)
                throw new InvalidOperationException("Offset changed the number of section corners.");
            // For each reference corner, takes the offset corner nearest to it, so the result
            // follows the reference order and its starting corner.
            return reference.Select(r => pts.OrderBy(p => p.DistanceTo(r)).First()).ToList();
        }

        public static Plane CurvePlane(Curve crv, Plane reference, double tol)
        {
            // A line has no single plane, so lines and non-planar curves return the reference
            // plane unchanged.
            if (crv.IsLinear(tol) || !crv.TryGetPlane(out Plane plane, tol))
                return reference;
            // Flips the plane when needed so its normal lies on the same side as the reference
            // normal.
            if (plane.ZAxis * reference.ZAxis < 0) plane.Flip();
            return plane;
        }
    }
}
