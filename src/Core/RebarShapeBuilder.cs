/*
 * Builds reinforcement bar centrelines for three cases: a polygonal stirrup hooked at one corner,
 * a circular hoop with two opposing 90° hooks, and a free bar that follows an open curve. Each
 * public entry validates its input, then scales the millimetre bend radius, hook length, cover and
 * diameter by mmToModel. It then assembles the centreline from offsets, filleted corners and hook
 * pieces joined in order by RebarGeometry.AppendInOrder. Finally it fills a RebarShapeResult with
 * total length, display outline, segment lengths and de-duplicated warnings, and passes the result
 * through LengthsToMm with the same factor. The fillet helpers shrink a bend when its legs are too
 * short and report this through a shared warnings list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace RhinoRebar.Core;

/// <summary>Parametric reinforcement shape generation.</summary>
public static class RebarShapeBuilder
{
    /// <summary>Builds a stirrup: a closed ring whose ends are hooked at the chosen corner.</summary>
    public static RebarShapeResult CreateStirrup(
        Curve section,
        double cover,
        double diameter,
        int hookCorner,
        double tolerance,
        StirrupHookType hookType = StirrupHookType.Hook135,
        double mmToModel = 1.0)
    {
        if (section == null || !section.IsValid)
            throw new ArgumentException("Section curve is missing or invalid.");
        if (!section.IsClosed)
            throw new ArgumentException("Section curve must be closed.");
        if (diameter <= 0)
            throw new ArgumentException("Bar diameter must be greater than zero.");
        if (cover < 0)
            throw new ArgumentException("Concrete cover cannot be negative.");
        // A non-positive tolerance is replaced with 0.001 in model units, and that value drives
        // every planarity, offset, fillet and joining check below.
        if (tolerance <= 0)
            tolerance = 0.001;

        if (!section.TryGetPlane(out var plane, tolerance))
            throw new ArgumentException("Section curve must be planar.");
        // A closed polyline repeats its start point at the end, so a triangle already needs four
        // points; fewer cannot form a ring.
        if (!section.TryGetPolyline(out var polyline) || polyline.Count < 4)
            throw new ArgumentException("Section curve must be a closed polyline (rounded or curved sections are not supported yet).");

        // The rule values, cover and diameter are converted to model units so the shape is sized
        // right when the document uses a unit system other than millimetres.
        double bendRadius = BendRules.BendRadius(diameter) * mmToModel;
        // BendRules is fed the diameter in mm before it is scaled on the next line, so swapping
        // these lines would scale the rule values twice.
        double hookLength = BendRules.HookLength(diameter) * mmToModel;
        diameter *= mmToModel;
        cover *= mmToModel;

        // The bar axis lies half a diameter inside the cover face.
        var barAxis   = RebarGeometry.OffsetClosed(section, plane, cover + diameter / 2.0, true, tolerance);
        // The offset by cover alone is the concrete inner face, used only for the leg lengths
        // reported at the end.
        var innerFace = RebarGeometry.OffsetClosed(section, plane, cover, true, tolerance);
        // These are the corners of the section itself, and n, their count, sets the hook index
        // range and the number of reported legs.
        var innerPoly = RebarGeometry.UniqueCorners(polyline);
        int n = innerPoly.Count;
        // Wraps any hookCorner into 0..n-1, negatives included: with n = 4, hookCorner -1 gives
        // ((-1 % 4) + 4) % 4 = 3, and 9 gives 1.
        int hook = ((hookCorner % n) + n) % n;

        // The hook lookup at barCorners[hook] and the leg loop both use section corner indices on
        // these lists, so they rely on them being ordered like innerPoly.
        var barCorners = RebarGeometry.MatchCorners(innerPoly, barAxis);
        var faceCorners = RebarGeometry.MatchCorners(innerPoly, innerFace);
        var warnings = new List<string>();

        // Fillet the ring corners with the bend radius, then find the bend at the hook corner.
        var corners = FilletClosedCorners(barCorners, bendRadius, tolerance, warnings, mmToModel);
        var segments = corners.DuplicateSegments();
        var hookPoint = barCorners[hook];
        int bendIndex = -1; double best = double.MaxValue;
        // The fillet cuts the corner point off the ring, so the segment nearest it is the arc that
        // replaced it; if that corner was too straight to fillet, the nearest segment is a line
        // and TryGetArc fails below.
        for (int i = 0; i < segments.Length; i++)
        {
            segments[i].ClosestPoint(hookPoint, out var t);
            double dist = segments[i].PointAt(t).DistanceTo(hookPoint);
            if (dist < best) { best = dist; bendIndex = i; }
        }
        if (bendIndex < 0 || !segments[bendIndex].TryGetArc(out var bend, tolerance))
            throw new InvalidOperationException("No bend found at the hook corner.");

        var bendSegment = segments[bendIndex];
        Curve legA, legB;
        // With a 90° hook, the same corner bend is copied into both ends, so the two ends overlap
        // on one arc.
        if (hookType == StirrupHookType.Hook90)
        {
            // 90° hook: the bend is used as it is at both ends.
            legA = bendSegment.DuplicateCurve();
            legB = bendSegment.DuplicateCurve();
        }
        else
        {
            // Extend both ends of the bend along its arc until it spans half a circle.
            double extension = (Math.PI * bend.Radius - bendSegment.GetLength()) / 2.0;
            legA = bendSegment.Extend(CurveEnd.Start, extension, CurveExtensionStyle.Arc);
            legB = bendSegment.Extend(CurveEnd.End, extension, CurveExtensionStyle.Arc);
        }
        if (legA == null || legB == null)
            throw new InvalidOperationException("Could not extend the hook bends.");

        // Centreline in order: first hook bend, the remaining segments, second hook bend.
        var parts = new List<Curve> { legA };
        for (int k = 1; k < segments.Length; k++)
            parts.Add(segments[(bendIndex + k) % segments.Length]);
        parts.Add(legB);

        var joined = RebarGeometry.AppendInOrder(parts, tolerance);
        // Straight legs of hookLength continue from both chain ends along their end directions.
        var legged = joined.Extend(CurveEnd.Both, hookLength, CurveExtensionStyle.Line);
        if (legged == null)
            throw new InvalidOperationException("Could not extend the hook legs.");

        var result = new RebarShapeResult
        {
            Centerline = legged,
            TotalLength = legged.GetLength(),
        };
        // Distinct keeps repeated corner messages from showing twice.
        result.Warnings.AddRange(warnings.Distinct());
        // The inner face of the bars is the filleted axis ring offset inwards by the bar radius.
        result.InnerBoundary = RebarGeometry.ClosedChainFace(corners, plane, diameter / 2.0, true, tolerance);
        result.DisplayCurves.Add(RebarGeometry.BarOutline(legged, plane, diameter, tolerance, result.Warnings));

        // Leg (side) lengths along the inner face: start at the hook, go around; the last is the
        // closing side back to the hook.
        var legLengths = new List<double>();
        // Leg lengths are measured between inner-face corners, starting at the hook corner: with n
        // = 4 and hook = 3 the pairs are (3,0), (0,1), (1,2), (2,3).
        for (int i = 0; i < n; i++)
            legLengths.Add(faceCorners[(hook + i) % n].DistanceTo(faceCorners[(hook + i + 1) % n]));
        result.SegmentLengths = legLengths.ToArray();
        return result.LengthsToMm(mmToModel);
    }

    /// <summary>Builds a circular stirrup: a hoop with 90° hooks in opposite directions.</summary>
    public static RebarShapeResult CreateCircularStirrup(
        Curve section,
        double cover,
        double diameter,
        double hookPosition,
        double tolerance,
        double mmToModel = 1.0)
    {
        // hookPosition is a normalised fraction of the hoop domain, converted to a curve parameter
        // once the axis curve exists.
        if (hookPosition < 0 || hookPosition > 1)
            throw new ArgumentException("Hook position must be between 0 and 1.");

        // The hook location is passed as a function because the hoop axis is only built inside the
        // core method.
        return CreateCircularStirrupCore(
            section, cover, diameter,
            axis => axis.Domain.ParameterAt(hookPosition),
            tolerance, mmToModel);
    }

    /// <summary>
    /// Builds a circular stirrup whose 90° hooks are placed at the point closest to
    /// <paramref name="hookToward"/> on the hoop axis.
    /// </summary>
    public static RebarShapeResult CreateCircularStirrup(
        Curve section,
        double cover,
        double diameter,
        Point3d hookToward,
        double tolerance,
        double mmToModel = 1.0)
    {
        if (!hookToward.IsValid)
            throw new ArgumentException("Hook point is not valid.");

        return CreateCircularStirrupCore(
            section, cover, diameter,
            axis =>
            {
                // Projects the given point onto the hoop axis; the parameter found becomes the
                // hook and seam position.
                if (!axis.ClosestPoint(hookToward, out var t))
                    throw new InvalidOperationException("Could not find the hook position on the hoop.");
                return t;
            },
            tolerance, mmToModel);
    }

    /// <summary>Shared bar-axis construction of the circular stirrup; the hook location is chosen by <paramref name="hookParameter"/>.</summary>
    private static RebarShapeResult CreateCircularStirrupCore(
        Curve section,
        double cover,
        double diameter,
        Func<Curve, double> hookParameter,
        double tolerance,
        double mmToModel)
    {
        if (section == null || !section.IsValid)
            throw new ArgumentException("Section curve is missing or invalid.");
        if (!section.IsClosed)
            throw new ArgumentException("Section curve must be closed.");
        if (diameter <= 0)
            throw new ArgumentException("Bar diameter must be greater than zero.");
        if (cover < 0)
            throw new ArgumentException("Concrete cover cannot be negative.");
        if (tolerance <= 0)
            tolerance = 0.001;

        if (!section.TryGetPlane(out var plane, tolerance))
            throw new ArgumentException("Section curve must be planar.");
        // Only a true circle is accepted, so the offset axis can be re-read as a circle with a
        // known centre and radius.
        if (!section.TryGetCircle(out var sectionCircle, tolerance))
            throw new ArgumentException("Section curve must be a circle.");

        double bendRadius = BendRules.BendRadius(diameter) * mmToModel;
        double hookLength = BendRules.HookLength(diameter) * mmToModel;
        diameter *= mmToModel;
        cover *= mmToModel;

        var axisCurve = RebarGeometry.OffsetClosed(section, plane, cover + diameter / 2.0, true, tolerance);
        if (!axisCurve.TryGetCircle(out var circle, tolerance))
            throw new InvalidOperationException("Hoop axis is not a circle.");
        // The bend centre must lie strictly inside the hoop axis, otherwise the hook would bend
        // outside the ring.
        if (bendRadius >= circle.Radius)
            throw new InvalidOperationException("Bend radius is too large for the section.");

        double t = hookParameter(axisCurve);
        var hookPoint = axisCurve.PointAt(t);
        var tangent   = axisCurve.TangentAt(t);
        // The bend centre sits bendRadius inside the hook point toward the hoop centre, so each
        // hook arc leaves the hoop tangentially.
        var inward    = circle.Center - hookPoint; inward.Unitize();
        var bendCentre = hookPoint + inward * bendRadius;

        // Both hooks share the bend centre and start point but leave in opposite tangent
        // directions, which mirrors them about the radial line.
        var hook1 = Hook(hookPoint,  tangent, bendCentre, bendRadius, hookLength, tolerance);
        var hook2 = Hook(hookPoint, -tangent, bendCentre, bendRadius, hookLength, tolerance);

        var axis = axisCurve.DuplicateCurve();
        // The seam is moved only when t is not already at a domain end; if the duplicate refuses
        // the move, a NURBS copy is tried before giving up.
        if (!(Math.Abs(t - axisCurve.Domain.Min) < RhinoMath.ZeroTolerance || Math.Abs(t - axisCurve.Domain.Max) < RhinoMath.ZeroTolerance))
        {
            if (!axis.ChangeClosedCurveSeam(t))
            {
                axis = axisCurve.ToNurbsCurve();
                if (axis == null || !axis.ChangeClosedCurveSeam(t))
                    throw new InvalidOperationException("Could not open the hoop at the hook position.");
            }
        }

        // Start at hook end 1, run around the hoop to the seam, end in hook end 2.
        hook1.Reverse();
        axis.Reverse();
        var centerline = RebarGeometry.AppendInOrder(new List<Curve> { hook1, axis, hook2 }, tolerance);

        var result = new RebarShapeResult
        {
            Centerline = centerline,
            TotalLength = centerline.GetLength(),
        };
        // The inner boundary lies half a bar diameter inside the axis circle.
        result.InnerBoundary = new ArcCurve(new Circle(circle.Plane, circle.Radius - diameter / 2.0));
        result.DisplayCurves.Add(RebarGeometry.BarOutline(centerline, plane, diameter, tolerance, result.Warnings));
        // The single reported length is the outer diameter of the bar ring: an axis radius of 150
        // with d = 12 gives 2·156 = 312.
        result.SegmentLengths = new[] { 2.0 * (circle.Radius + diameter / 2.0) };
        return result.LengthsToMm(mmToModel);
    }

    /// <summary>Bend arc from the hoop axis followed by a straight leg along the arc's end tangent.</summary>
    private static Curve Hook(Point3d start, Vector3d direction, Point3d bendCentre, double bendRadius, double legLength, double tol)
    {
        // Because direction is the hoop tangent and so is perpendicular to the inward radius,
        // arcEnd is a quarter turn from start around bendCentre, giving a 90° arc tangent to the
        // hoop.
        direction.Unitize();
        var arcEnd = bendCentre + direction * bendRadius;
        var arc = new ArcCurve(new Arc(start, direction, arcEnd));
        var legDirection = arc.TangentAtEnd;
        var leg = new LineCurve(arcEnd, arcEnd + legDirection * legLength);
        return RebarGeometry.AppendInOrder(new List<Curve> { arc, leg }, tol);
    }

    public static RebarShapeResult CreateRebarFromCurve(
        Curve curve,
        double diameter,
        Plane referencePlane,
        double tolerance,
        double mmToModel = 1.0)
    {
        if (curve == null || !curve.IsValid)
            throw new ArgumentException("Input curve is missing or invalid.");
        if (curve.IsClosed)
            throw new ArgumentException("Input curve must be open.");
        if (diameter <= 0)
            throw new ArgumentException("Bar diameter must be greater than zero.");
        if (tolerance <= 0)
            tolerance = 0.001;

        // The outline plane is derived from the curve with the reference plane as a guide, for
        // flat or near-flat input.
        var plane = RebarGeometry.CurvePlane(curve, referencePlane, tolerance);

        double bendRadius = BendRules.BendRadius(diameter) * mmToModel;
        diameter *= mmToModel;

        var warnings = new List<string>();
        // When filleting yields nothing usable, such as fewer than two distinct vertices, the bar
        // falls back to the unfilleted input.
        var shaped = FilletCorners(curve, bendRadius, tolerance, warnings, mmToModel);
        if (shaped == null || !shaped.IsValid)
            shaped = curve.DuplicateCurve();

        var result = new RebarShapeResult
        {
            Centerline = shaped,
            TotalLength = shaped.GetLength(),
            DisplayCurves = { RebarGeometry.BarOutline(shaped, plane, diameter, tolerance, warnings) },
            SegmentLengths = LegLengths(curve, shaped, diameter, tolerance).ToArray(),
        };
        result.Warnings.AddRange(warnings.Distinct());
        return result.LengthsToMm(mmToModel);
    }

    /// <summary>Fillets the corners of a polyline centreline with bends of the given radius.</summary>
    private static Curve FilletCorners(Curve curve, double radius, double tol, List<string> warnings, double mmToModel)
    {
        // Curves that are not polylines go to Rhino's corner filleting with a 1° angle tolerance,
        // and to an unchanged copy if that fails.
        if (!curve.TryGetPolyline(out var polyline))
        {
            // Curved input: the native fillet tool handles arbitrary curves.
            var filleted = Curve.CreateFilletCornersCurve(curve, radius, tol, RhinoMath.ToRadians(1.0));
            return filleted ?? curve.DuplicateCurve();
        }

        // Drop duplicate vertices that would otherwise produce zero-length legs.
        var pts = new List<Point3d>();
        foreach (var p in polyline)
            if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > tol)
                pts.Add(p);
        // Fewer than two distinct points cannot form a bar; null makes the caller fall back to a
        // copy of the input.
        if (pts.Count < 2)
            return null;
        if (pts.Count == 2)
            return new LineCurve(pts[0], pts[1]);

        var parts = new List<Curve>();
        var cursor = pts[0];
        // Only interior vertices are filleted; the two bar ends stay as given.
        for (int i = 1; i < pts.Count - 1; i++)
        {
            var inDir = pts[i] - pts[i - 1];
            var outDir = pts[i + 1] - pts[i];
            double legIn = inDir.Length, legOut = outDir.Length;
            inDir.Unitize(); outDir.Unitize();

            double angle = Vector3d.VectorAngle(inDir, outDir);
            // Corners within 0.01° of straight or of a full reversal get no arc, and the cursor
            // stays put so the next line runs straight through them.
            if (angle < RhinoMath.ToRadians(0.01) || angle > Math.PI - RhinoMath.ToRadians(0.01))
                continue;

            double tangent = Math.Tan(angle / 2.0);
            // The setback r·tan(θ/2) is capped at half the shorter leg so neighbouring bends
            // cannot overlap. A 90° corner with legs 100 and 60 and radius 40 gives min(40, 30/1)
            // = 30, and a warning.
            double r = Math.Min(radius, Math.Min(legIn, legOut) / 2.0 / tangent);
            if (r < radius - tol)
                warnings.Add($"Corner {i}: legs too short for the bend radius {radius / mmToModel:0.#} mm, reduced to {r / mmToModel:0.#} mm.");

            double setback = r * tangent;
            var tIn  = pts[i] - inDir * setback;
            var tOut = pts[i] + outDir * setback;

            // If the previous bend already reaches this tangent point, no zero-length line is
            // added and the arc starts at the cursor so the chain stays joined.
            if (cursor.DistanceTo(tIn) > tol)
                parts.Add(new LineCurve(cursor, tIn));
            else
                tIn = cursor;

            // The arc starts tangent to the incoming leg and ends at the outgoing tangent point.
            parts.Add(new ArcCurve(new Arc(tIn, inDir, tOut)));
            cursor = tOut;
        }

        if (cursor.DistanceTo(pts[pts.Count - 1]) > tol)
            parts.Add(new LineCurve(cursor, pts[pts.Count - 1]));

        return parts.Count == 1 ? parts[0] : RebarGeometry.AppendInOrder(parts, tol);
    }

    /// <summary>
    /// Fillets the corners of a closed centreline with bends of the given radius.
    /// Each returned curve joins the previous one so the whole chain is contiguous.
    /// </summary>
    private static Curve FilletClosedCorners(
        List<Point3d> corners,
        double radius,
        double tol,
        List<string> warnings,
        double mmToModel)
    {
        // Drop duplicate vertices, including a closing duplicate of the first one.
        var pts = new List<Point3d>();
        foreach (var p in corners)
            if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > tol)
                pts.Add(p);
        // Closed input often repeats the first corner at the end; that point is dropped so corner
        // indices wrap with % n.
        if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= tol)
            pts.RemoveAt(pts.Count - 1);

        int n = pts.Count;
        if (n < 3)
            throw new InvalidOperationException("Could not fillet the bar axis (section has fewer than 3 corners).");

        var startPts   = new Point3d[n];
        var endPts     = new Point3d[n];
        var inDir      = new Vector3d[n];
        var filleted   = new bool[n];

        for (int i = 0; i < n; i++)
        {
            var prev = pts[(i + n - 1) % n];
            var next = pts[(i + 1) % n];
            var inv  = pts[i] - prev;
            var outv = next - pts[i];
            double legIn = inv.Length, legOut = outv.Length;
            inv.Unitize(); outv.Unitize();
            inDir[i] = inv;

            startPts[i] = endPts[i] = pts[i];
            double angle = Vector3d.VectorAngle(inv, outv);
            // Corners under 1° are treated as straight, so their start and end points stay on the
            // corner and no arc is made there.
            if (angle < RhinoMath.ToRadians(1.0))
                continue; // straight — no bend needed
            // A near-reversal at a corner cannot be filleted in a ring, so it is an error here
            // instead of being skipped as in the open case.
            if (angle > Math.PI - RhinoMath.ToRadians(0.01))
                throw new InvalidOperationException("Could not fillet the bar axis (the section folds back on itself).");

            double tangent = Math.Tan(angle / 2.0);
            // The same half-leg cap as the open case applies, but a radius collapsing to tolerance
            // is fatal because the ring would lose its bend.
            double r = Math.Min(radius, Math.Min(legIn, legOut) / 2.0 / tangent);
            if (r < radius - tol)
                warnings.Add($"Corner {i}: sides too short for the bend radius {radius / mmToModel:0.#} mm, reduced to {r / mmToModel:0.#} mm.");
            if (r <= tol)
                throw new InvalidOperationException("Could not fillet the bar axis (bend radius too large for the section?).");

            double setback = r * tangent;
            startPts[i] = pts[i] - inv  * setback;
            endPts[i]   = pts[i] + outv * setback;
            filleted[i] = true;
        }

        var parts = new List<Curve>();
        // idx runs 1..n-1 then 0, so the chain starts with the side entering corner 1 and ends
        // with the arc at corner 0; each step adds the side from the previous bend end, then this
        // corner's arc.
        for (int k = 1; k <= n; k++)
        {
            int idx = k % n;
            int prev = (idx + n - 1) % n;
            var lineStart = endPts[prev];
            var lineEnd   = startPts[idx];
            // Sides shorter than tolerance are skipped, and the arc then starts where the previous
            // bend ended.
            if (lineStart.DistanceTo(lineEnd) > tol)
                parts.Add(new LineCurve(lineStart, lineEnd));
            else
                lineEnd = lineStart;

            if (filleted[idx])
                parts.Add(new ArcCurve(new Arc(lineEnd, inDir[idx], endPts[idx])));
        }

        if (parts.Count == 0)
            throw new InvalidOperationException("Could not fillet the bar axis.");

        return RebarGeometry.AppendInOrder(parts, tol);
    }

    private static List<double> LegLengths(Curve input, Curve centerline, double diameter, double tol)
    {
        // Polyline input: each leg is the distance between its corners plus
        // (d/2) * tan(theta/2) for each bend at its ends. Other input: the centreline segment lengths.
        var legs = new List<double>();
        if (input.TryGetPolyline(out var polyline))
        {
            // The polyline is simplified at tol before measuring, so legs are counted between the
            // remaining vertices.
            polyline.ReduceSegments(tol);
            int count = polyline.Count;
            for (int i = 0; i < count - 1; i++)
            {
                double leg = polyline[i].DistanceTo(polyline[i + 1]);
                if (i > 0)
                    leg += diameter / 2.0 * Math.Tan(Deflection(polyline[i - 1], polyline[i], polyline[i + 1]) / 2.0);
                if (i + 2 < count)
                    leg += diameter / 2.0 * Math.Tan(Deflection(polyline[i], polyline[i + 1], polyline[i + 2]) / 2.0);
                legs.Add(leg);
            }
        }
        else
        {
            // Curved input has no corners to measure, so the filleted centreline's own pieces,
            // arcs included, are reported.
            foreach (var c in centerline.DuplicateSegments())
                legs.Add(c.GetLength());
        }
        return legs;
    }

    /// <summary>Turn angle (radians) at <paramref name="b"/> between the legs a-b and b-c.</summary>
    private static double Deflection(Point3d a, Point3d b, Point3d c)
    {
        // VectorAngle returns 0 to π, so a straight continuation yields 0 and adds nothing to the
        // leg length.
        var inDir = b - a;
        var outDir = c - b;
        return Vector3d.VectorAngle(inDir, outDir);
    }
}
