/*
 * Places evenly distributed bars along a line (by count or by spacing) or along a section curve,
 * and returns their centres, display circles, spacing and distribution length. Diameter, spacing
 * and cover arrive in mm and are multiplied by mmToModel before any geometry is built; the
 * finished result passes through LengthsToMm with the same factor. Each public method validates
 * its input, builds the bar axis stored as Centerline, places centres with AddBar, then sets the
 * lengths with Finish. SideShift moves a line's axis by one bar radius to the chosen side.
 */
using System;
using Rhino.Geometry;

namespace RhinoRebar.Core
{
    public static class RebarLayoutBuilder
    {
        /// <summary>
        /// For example, a 1000 line with diameter 20, AlongLine and 5 bars gives an axis of 980,
        /// spacing 245 and clear spacing 225. A single bar sits at the midpoint with spacing 0.
        /// </summary>
        public static RebarShapeResult CreateBarLayout(Line line, int count, double diameter,
            PlacementMode side, Vector3d planeNormal, double mmToModel = 1.0)
        {
            if (!line.IsValid || line.Length <= 0)
                throw new ArgumentException("Line is missing or has zero length.");
            if (count < 1)
                throw new ArgumentException("Number of bars must be at least 1.");
            if (diameter <= 0)
                throw new ArgumentException("Bar diameter must be greater than zero.");

            // Validation ran on the mm value, while the line length is compared only after this
            // conversion to model units.
            diameter *= mmToModel;
            double radius = diameter / 2.0;
            Vector3d dir = line.Direction; dir.Unitize();
            Line barLine;
            if (side == PlacementMode.AlongLine)
            {
                if (line.Length <= diameter)
                    throw new ArgumentException("Line is too short for the bar diameter.");
                // The axis is pulled in by one radius at each end, so the end bars lie fully
                // within the line; this needs a line longer than one diameter.
                barLine = new Line(line.From + dir * radius, line.To - dir * radius);
            }
            else
            {
                Vector3d shift = SideShift(dir, planeNormal, side, radius);
                // A side placement keeps the full line length and moves the whole axis sideways by
                // one radius.
                barLine = new Line(line.From + shift, line.To + shift);
            }

            var result = new RebarShapeResult { Centerline = new LineCurve(barLine), Spacing = count > 1 ? barLine.Length / (count - 1) : 0 };
            result.ClearSpacing = count > 1 ? result.Spacing - diameter : 0;
            for (int i = 0; i < count; i++)
            {
                Point3d centre = count == 1 ? barLine.PointAt(0.5) : barLine.PointAt(i / (double)(count - 1));
                AddBar(result, centre, radius, planeNormal);
            }
            // The distribution length recorded is the original line length, not the shortened
            // axis.
            Finish(result, line.Length);
            return result.LengthsToMm(mmToModel);
        }

        public static RebarShapeResult CreateSpacedLayout(Line line, double spacing, double diameter,
            PlacementMode side, Vector3d planeNormal, double mmToModel = 1.0)
        {
            if (!line.IsValid || line.Length <= 0)
                throw new ArgumentException("Line is missing or has zero length.");
            if (spacing <= 0)
                throw new ArgumentException("Bar spacing must be greater than zero.");
            if (diameter <= 0)
                throw new ArgumentException("Bar diameter must be greater than zero.");

            spacing *= mmToModel;
            diameter *= mmToModel;
            if (line.Length <= diameter)
                throw new ArgumentException("Line is too short for the bar diameter.");
            double radius = diameter / 2.0;
            Vector3d dir = line.Direction; dir.Unitize();

            // Both ends are always pulled in by one radius; a side placement then also moves this
            // axis sideways.
            Line shifted = new Line(line.From + dir * radius, line.To - dir * radius);
            if (side != PlacementMode.AlongLine)
                shifted.Transform(Transform.Translation(SideShift(dir, planeNormal, side, radius)));
            LineCurve shiftedCurve = new LineCurve(shifted);

            var result = new RebarShapeResult { Centerline = shiftedCurve, Spacing = spacing, ClearSpacing = spacing - diameter };
            // Centres are spaced exactly 'spacing' apart from the axis start. If the division
            // gives nothing, one bar is placed at the start.
            if (shiftedCurve.DivideByLength(spacing, true, out Point3d[] centres) == null || centres == null || centres.Length == 0)
                centres = new[] { shifted.From };
            foreach (Point3d centre in centres)
                AddBar(result, centre, radius, planeNormal);
            // The leftover length past the last bar. For example, an axis of 980 whose last centre
            // is 800 from the start leaves 180. A straight distance is valid here because the axis
            // is a line.
            result.Remainder = shifted.Length - shifted.From.DistanceTo(result.BarCenters[result.BarCenters.Count - 1]);
            Finish(result, line.Length);
            return result.LengthsToMm(mmToModel);
        }

        public static RebarShapeResult CreateSectionLayout(Curve section, int count, double diameter,
            PlacementMode side, double tolerance, double cover = 0.0, double mmToModel = 1.0)
        {
            if (section == null || !section.IsValid)
                throw new ArgumentException("Section curve is missing or invalid.");
            if (count < 1)
                throw new ArgumentException("Number of bars must be at least 1.");
            if (diameter <= 0)
                throw new ArgumentException("Bar diameter must be greater than zero.");
            // A non-positive tolerance is replaced by 0.001 model units.
            if (tolerance <= 0) tolerance = 1e-3;

            diameter *= mmToModel;
            cover *= mmToModel;
            double radius = diameter / 2.0;
            if (!section.TryGetPlane(out Plane plane, tolerance))
                throw new ArgumentException("Section curve must be planar.");

            if (cover > 0)
            {
                if (!section.IsClosed)
                    throw new ArgumentException("Cover needs a closed section.");
                // Cover shrinks a closed section inward first, so the bar faces are offset from
                // the covered outline.
                section = RebarGeometry.OffsetClosed(section, plane, cover, true, tolerance);
            }

            Curve axis;
            if (side == PlacementMode.AlongLine)
            {
                axis = section.DuplicateCurve();
            }
            else if (section.IsClosed)
            {
                // A closed outline goes inward for LeftOrInside and outward otherwise, with
                // OffsetClosed choosing the side by area.
                axis = RebarGeometry.OffsetClosed(section, plane, radius, side == PlacementMode.LeftOrInside, tolerance);
            }
            else
            {
                // An open section uses Rhino's signed offset: +radius for LeftOrInside, -radius
                // otherwise.
                Curve[] offset = section.Offset(plane, side == PlacementMode.LeftOrInside ? radius : -radius,
                    tolerance, CurveOffsetCornerStyle.Sharp);
                if (offset == null || offset.Length != 1)
                    throw new InvalidOperationException("Offset of the section failed (bar too large for the section?).");
                axis = offset[0];
            }

            // On a closed axis DivideByCount gives count points with none doubled at the seam; an
            // open axis holds count points, ends included, in count - 1 segments.
            var dividedPts = axis.DivideByCount(axis.IsClosed ? count : count - 1, true);
            if (dividedPts == null)
                throw new InvalidOperationException("Could not divide the section into " + count + " bars.");
            var result = new RebarShapeResult { Centerline = axis };
            foreach (double p in dividedPts)
                AddBar(result, axis.PointAt(p), radius, plane.ZAxis);

            int barCount = result.BarCenters.Count;
            if (barCount > 1)
            {
                // A closed axis also counts the pair from the last bar back to the first; for
                // example, 4 bars give 4 pairs instead of 3.
                int pairs = axis.IsClosed ? barCount : barCount - 1;
                double minSpacing = double.MaxValue;
                for (int i = 0; i < pairs; i++)
                    minSpacing = Math.Min(minSpacing, result.BarCenters[i].DistanceTo(result.BarCenters[(i + 1) % barCount]));
                result.Spacing = minSpacing;
                result.ClearSpacing = minSpacing - diameter;
            }
            // The distribution length is the length of the bar axis after cover and side offsets.
            Finish(result, axis.GetLength());
            return result.LengthsToMm(mmToModel);
        }

        private static Vector3d SideShift(Vector3d dir, Vector3d planeNormal, PlacementMode side, double radius)
        {
            // normal × direction is zero when the line runs along the plane normal, so Unitize
            // fails and the method throws. For a direction +X and a normal +Z it gives +Y:
            // RightOrOutside shifts to -Y, and every other mode shifts to +Y.
            Vector3d right = Vector3d.CrossProduct(planeNormal, dir);
            if (!right.Unitize())
                throw new ArgumentException("The line is perpendicular to the section plane.");
            return (side == PlacementMode.RightOrOutside ? -right : right) * radius;
        }

        private static void AddBar(RebarShapeResult result, Point3d centre, double radius, Vector3d planeNormal)
        {
            // Centres and display circles are added together, so the same index refers to the same
            // bar in both lists.
            result.BarCenters.Add(centre);
            result.DisplayCurves.Add(new ArcCurve(new Circle(new Plane(centre, planeNormal), radius)));
        }

        private static void Finish(RebarShapeResult result, double distributionLength)
        {
            // The whole distribution is reported as a single segment whose length also serves as
            // the total.
            result.SegmentLengths = new[] { distributionLength };
            result.TotalLength = distributionLength;
        }
    }
}
