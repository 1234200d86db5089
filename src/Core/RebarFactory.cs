/*
 * Builds rebar shapes and layouts from section curves, drawn curves and picked points, and maps
 * cursor positions to hook corners and hook angles. Each Create method wraps its work in Run,
 * which turns a null result or an ArgumentException or InvalidOperationException into a
 * RebarShapeResult carrying only an Error message. Sizes in millimetres, such as cover and
 * diameter, are scaled by mmToModel before geometry is built. The actual shapes come from
 * RebarShapeBuilder and RebarLayoutBuilder.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace RhinoRebar.Core
{
    public static class RebarFactory
    {
        /// <summary>
        /// Hook angles are rounded to whole multiples of this step in degrees.
        /// </summary>
        public const double HookAngleStep = 1.0;

        /// <summary>
        /// Returns 0 for a null boundary, an invalid cursor or a boundary with no corners; on equal
        /// distances the lower index wins, since only a strictly smaller distance replaces it.
        /// </summary>
        public static int FindClosestCornerIndex(Curve boundary, Point3d cursorPoint)
        {
            if (boundary == null || !cursorPoint.IsValid) return 0;

            var corners = SectionCorners(boundary);
            int closest = 0;
            double closestDist = double.MaxValue;
            for (int i = 0; i < corners.Count; i++)
            {
                // Always use the full 3D distance so that the snap-point's height (Z) is factored into the choice.
                double d = corners[i].DistanceToSquared(cursorPoint);
                if (d < closestDist)
                {
                    closestDist = d;
                    closest = i;
                }
            }
            return closest;
        }

        public static int CornerCount(Curve boundary)
        {
            return boundary != null ? SectionCorners(boundary).Count : 0;
        }

        /// <summary>
        /// Only a boundary that converts to a polyline of more than one point yields corners; any
        /// other curve gives an empty list and so a corner count of 0.
        /// </summary>
        private static List<Point3d> SectionCorners(Curve boundary) =>
            boundary.TryGetPolyline(out var pl) && pl.Count > 1
                ? RebarGeometry.UniqueCorners(pl)
                : new List<Point3d>();

        public static double ComputeHookAngle(Curve section, Point3d cursor, double tolerance,
                                              double step = HookAngleStep)
        {
            if (section == null || !cursor.IsValid) return 0.0;

            // The cursor is expressed as x and y in the section's frame, so the angle is measured
            // from the frame's x axis.
            var plane = RebarGeometry.SectionFrame(section, tolerance);
            plane.ClosestParameter(cursor, out double px, out double py);

            double angle = RhinoMath.ToDegrees(Math.Atan2(py, px));
            // A step of 0 or less skips the rounding.
            if (step > 0.0)
                angle = Math.Round(angle / step) * step;

            // The result is brought into [0, 360): a cursor at px = -1, py = -1 gives -135, and
            // adding 360 yields 225.
            angle %= 360.0;
            return angle < 0.0 ? angle + 360.0 : angle;
        }

        public static Point3d HookAnglePoint(Curve section, double angleDegrees, double tolerance)
        {
            var plane = RebarGeometry.SectionFrame(section, tolerance);
            double radians = RhinoMath.ToRadians(angleDegrees);
            var bbox = section.GetBoundingBox(true);
            // A radius equal to the section's bounding-box diagonal places the point outside the
            // section; 1000 is used when the box is invalid.
            double radius = bbox.IsValid ? bbox.Diagonal.Length : 1000.0;

            return plane.Origin
                 + (plane.XAxis * Math.Cos(radians) + plane.YAxis * Math.Sin(radians)) * radius;
        }

        public static RebarShapeResult CreateClosedStirrup(
            Curve concreteBoundary,
            double cover, int diameter,
            int hookCornerIndex,
            double tolerance,
            StirrupHookType hookType = StirrupHookType.Hook135,
            double mmToModel = 1.0)
            => Run(() => RebarShapeBuilder.CreateStirrup(
                concreteBoundary, cover, diameter, hookCornerIndex, tolerance, hookType, mmToModel));

        public static RebarShapeResult CreateCircularStirrup(
            Curve circularBoundary,
            double cover, int diameter,
            double hookAngleDegrees,
            double tolerance,
            double mmToModel = 1.0)
            => Run(() =>
            {
                // Throwing inside Run turns this check into an Error result instead of an
                // exception.
                if (circularBoundary == null)
                    throw new ArgumentException("Section curve is missing.");

                var hookDirection = HookAnglePoint(circularBoundary, hookAngleDegrees, tolerance);
                return RebarShapeBuilder.CreateCircularStirrup(circularBoundary, cover, diameter, hookDirection, tolerance, mmToModel);
            });

        public static RebarShapeResult CreateCurveToBar(
            Curve inputCurve,
            int diameter,
            PlacementMode placementSide,
            double cover,
            Plane drawingPlane,
            double tolerance,
            double mmToModel = 1.0,
            double startLengthOffset = 0.0,
            double endLengthOffset = 0.0)
            => Run(() =>
            {
                if (inputCurve == null)
                    throw new ArgumentException("Input curve is missing.");

                // The end-length offsets are given in millimetres and scaled before the ends are
                // changed.
                inputCurve = RebarGeometry.AdjustEndLengths(
                    inputCurve, startLengthOffset * mmToModel, endLengthOffset * mmToModel, tolerance);

                Curve centerLine = inputCurve;

                if (placementSide != PlacementMode.AlongLine)
                {
                    var plane = RebarGeometry.CurvePlane(inputCurve, drawingPlane, tolerance);
                    // LeftOrInside gives a positive offset and the other non-AlongLine modes a
                    // negative one; for cover 25, diameter 12 and mmToModel 1, the distance is
                    // ±31.
                    double direction = placementSide == PlacementMode.LeftOrInside ? 1.0 : -1.0;
                    double distance = direction * (cover + diameter * 0.5) * mmToModel;

                    var offset = inputCurve.Offset(plane, distance, tolerance, CurveOffsetCornerStyle.Sharp);
                    // An offset that fails or splits into more than one curve is reported as an
                    // error instead of choosing a piece.
                    if (offset == null || offset.Length != 1)
                        throw new InvalidOperationException("Could not move the curve to the chosen side.");

                    centerLine = offset[0];
                }

                return RebarShapeBuilder.CreateRebarFromCurve(
                    centerLine, diameter, drawingPlane, tolerance, mmToModel);
            });

        public static RebarShapeResult CreateLongitudinalBars(
            Point3d pt1, Point3d pt2,
            int count, int diameter,
            PlacementMode side,
            Vector3d planeNormal,
            bool bySpacing = false, double spacing = 0.0,
            double mmToModel = 1.0)
            => Run(() =>
            {
                if (!pt1.IsValid || !pt2.IsValid) throw new ArgumentException("Pick two points.");

                // An invalid or zero normal falls back to the world Z axis.
                var normal = planeNormal.IsValid && !planeNormal.IsZero ? planeNormal : Vector3d.ZAxis;
                var line = new Line(pt1, pt2);

                // The spacing and count arguments are each read only by their own layout, so count
                // is ignored when bySpacing is true.
                return bySpacing
                    ? RebarLayoutBuilder.CreateSpacedLayout(line, spacing, diameter, side, normal, mmToModel)
                    : RebarLayoutBuilder.CreateBarLayout(line, count, diameter, side, normal, mmToModel);
            });

        public static RebarShapeResult CreateCircularBars(
            Curve section,
            int count, int diameter,
            PlacementMode side,
            double tolerance,
            double cover = 0.0,
            double mmToModel = 1.0)
            => Run(() => RebarLayoutBuilder.CreateSectionLayout(
                section, count, diameter, side, tolerance, cover, mmToModel));

        /// <summary>
        /// Exceptions of types other than these two pass through to the caller.
        /// </summary>
        private static RebarShapeResult Run(Func<RebarShapeResult> build)
        {
            try
            {
                return build() ?? new RebarShapeResult { Error = "No geometry was created." };
            }
            catch (ArgumentException ex)
            {
                return new RebarShapeResult { Error = ex.Message };
            }
            catch (InvalidOperationException ex)
            {
                return new RebarShapeResult { Error = ex.Message };
            }
        }
    }
}
