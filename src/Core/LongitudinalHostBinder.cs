using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoRebar.Core
{
    /// <summary>
    /// Binds a longitudinal bar to a host curve so that, when the host is modified with standard
    /// commands, the clicked start/end points can be re-read from the modified curve.
    /// </summary>
    public static class LongitudinalHostBinder
    {
        /// <summary>Endpoint-to-curve tolerance (mm): accepts a small miss when clicking on a segment/vertex.</summary>
        public const double SnapToleranceMm = 2.0;

        /// <summary>
        /// Binds clicked P1 and P2 points to the nearest curve. When a single segment of the curve
        /// holds both points, the binding stores that segment index and the normalized parameters
        /// along it; otherwise the parameters along the whole curve.
        /// </summary>
        public static bool BindClickedPoints(RhinoDoc doc, Point3d pt1, Point3d pt2, RebarMetadata meta)
        {
            // The metadata is reset to an unbound state first, so any false return leaves no stale
            // host binding.
            if (meta == null) return false;
            meta.StartPoint = pt1;
            meta.EndPoint = pt2;
            meta.HostCurveId = Guid.Empty;
            meta.HostSegmentIndex = -1;
            meta.StartNormParam = 0;
            meta.EndNormParam = 1;
            if (doc == null || !pt1.IsValid || !pt2.IsValid) return false;

            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = false,
                HiddenObjects = false,
                ObjectTypeFilter = ObjectType.Curve
            };

            // Tolerances are given in millimetres and scaled to model units, so 2 mm is 0.002 in a
            // metre model.
            double tol = SnapToleranceMm * RebarUnits.MmToModel(doc);
            // Looser tolerance for matching the clicks against individual segments.
            double segmentTol = Math.Max(SnapToleranceMm, 25.0) * RebarUnits.MmToModel(doc);
            RhinoObject bestObj = null;
            int bestSegmentIndex = -1;
            double bestStart = 0;
            double bestEnd = 1;
            double bestScore = double.MaxValue;
            foreach (var rhObj in doc.Objects.GetObjectList(settings))
            {
                var crv = RebarUpdater.ResolveHostCurve(doc, rhObj);
                if (crv == null) continue;
                // Never bind to another longitudinal or circular bar.
                if (RebarMetadata.TryReadFrom(rhObj, out var hostMeta) &&
                    (hostMeta.GetShapeTypeEnum() == RebarShapeType.Longitudinal ||
                     hostMeta.GetShapeTypeEnum() == RebarShapeType.CircularBars))
                    continue;

                // Both clicks must lie on the curve within tolerance; then prefer a single segment
                // that holds both and map them along that segment independently.
                if (!crv.ClosestPoint(pt1, out double _, tol) || !crv.ClosestPoint(pt2, out double _, tol))
                    continue;
                // The distance is measured again from the closest parameter; without a hit it
                // falls back to the domain start, which fails the check below.
                double e1 = pt1.DistanceTo(crv.PointAt(crv.ClosestPoint(pt1, out double closest1, tol) ? closest1 : crv.Domain.Min));
                double e2 = pt2.DistanceTo(crv.PointAt(crv.ClosestPoint(pt2, out double closest2, tol) ? closest2 : crv.Domain.Min));
                if (e1 > tol || e2 > tol) continue;

                var segments = crv.DuplicateSegments();
                if (segments != null && segments.Length > 0)
                {
                    int segmentIndex = -1;
                    double segmentScore = double.MaxValue;
                    double bestSegmentStart = 0;
                    double bestSegmentEnd = 1;
                    for (int i = 0; i < segments.Length; i++)
                    {
                        // Use normalized copies so the stored parameters lie in [0,1].
                        var normalized = DuplicateWithNormalizedDomain(segments[i]);
                        if (!normalized.ClosestPoint(pt1, out double segmentStart) ||
                            !normalized.ClosestPoint(pt2, out double segmentEnd))
                            continue;
                        double score1 = pt1.DistanceTo(normalized.PointAt(segmentStart));
                        double score2 = pt2.DistanceTo(normalized.PointAt(segmentEnd));
                        if (score1 > segmentTol || score2 > segmentTol) continue;
                        double score = score1 + score2;
                        if (score >= segmentScore) continue;
                        segmentScore = score;
                        segmentIndex = i;
                        // Values are clamped so rounding noise cannot put a stored parameter
                        // outside [0,1].
                        bestSegmentStart = Math.Clamp(segmentStart, 0.0, 1.0);
                        bestSegmentEnd = Math.Clamp(segmentEnd, 0.0, 1.0);
                    }
                    // Curves are ranked by their whole-curve miss e1+e2, not by the segment score.
                    if (segmentIndex >= 0 && e1 + e2 < bestScore)
                    {
                        bestScore = e1 + e2;
                        bestObj = rhObj;
                        bestSegmentIndex = segmentIndex;
                        bestStart = bestSegmentStart;
                        bestEnd = bestSegmentEnd;
                        // A curve that yields a segment match skips the whole-curve fallback
                        // below.
                        continue;
                    }
                }

                // When no segment holds both clicks, the curve is still bound with parameters
                // along its full length if it scores better.
                if (e1 + e2 >= bestScore) continue;
                // Normalize so the stored parameters are interpreted against domain [0,1].
                var wrapped = DuplicateWithNormalizedDomain(crv);
                if (!wrapped.ClosestPoint(pt1, out double wholeCurveStart) ||
                    !wrapped.ClosestPoint(pt2, out double wholeCurveEnd))
                    continue;
                bestScore = e1 + e2;
                bestObj = rhObj;
                bestSegmentIndex = -1;
                bestStart = Math.Clamp(wholeCurveStart, 0.0, 1.0);
                bestEnd = Math.Clamp(wholeCurveEnd, 0.0, 1.0);
            }

            if (bestObj != null)
            {
                meta.HostCurveId = bestObj.Id;
                meta.HostSegmentIndex = bestSegmentIndex;
                meta.StartNormParam = bestStart;
                meta.EndNormParam = bestEnd;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the current start and end points of an already bound host curve and updates the metadata coordinates.
        /// Returns false if not bound / host missing / bound segment gone — old endpoints are preserved.
        /// </summary>
        public static bool TryGetUpdatedPoints(RhinoDoc doc, RebarMetadata meta, out Point3d newPt1, out Point3d newPt2)
        {
            // The outputs start as the stored points, so a false return hands back the last known
            // endpoints.
            newPt1 = meta?.StartPoint ?? Point3d.Origin;
            newPt2 = meta?.EndPoint ?? Point3d.Origin;
            if (doc == null || meta == null || meta.HostCurveId == Guid.Empty) return false;
            var hostObj = doc.Objects.FindId(meta.HostCurveId);
            var crv = RebarUpdater.ResolveHostCurve(doc, hostObj);
            if (crv == null) return false;

            // Prefer the recorded segment and reevaluate the same normalized parameters on it.
            // Without a recorded segment, the parameters are read on the whole curve.
            var segments = crv.DuplicateSegments();
            Curve readTarget;
            if (meta.HostSegmentIndex >= 0 && segments != null && meta.HostSegmentIndex < segments.Length)
            {
                var segment = DuplicateWithNormalizedDomain(segments[meta.HostSegmentIndex]);
                // Parameters are fractions of the segment, so 0.25 on a 400 mm segment lands 100
                // mm from its start whatever its new length.
                newPt1 = segment.PointAt(Math.Clamp(meta.StartNormParam, 0.0, 1.0));
                newPt2 = segment.PointAt(Math.Clamp(meta.EndNormParam, 0.0, 1.0));
                meta.StartPoint = newPt1;
                meta.EndPoint = newPt2;
                return true;
            }
            // A segment index beyond the current segment count, after the host lost segments,
            // gives false: the parameters belong to a segment that is gone.
            if (meta.HostSegmentIndex >= 0) return false;
            // The stored parameters are relative to a [0,1] domain.
            readTarget = DuplicateWithNormalizedDomain(crv);

            newPt1 = readTarget.PointAt(Math.Clamp(meta.StartNormParam, 0.0, 1.0));
            newPt2 = readTarget.PointAt(Math.Clamp(meta.EndNormParam, 0.0, 1.0));
            meta.StartPoint = newPt1;
            meta.EndPoint = newPt2;
            return true;
        }

        /// <summary>
        /// Duplicates the curve and normalizes its domain to [0,1].
        /// </summary>
        private static Curve DuplicateWithNormalizedDomain(Curve crv)
        {
            var copy = crv.DuplicateCurve();
            // Setting the domain reparametrises only the copy; the host curve in the document is
            // untouched.
            copy.Domain = new Interval(0.0, 1.0);
            return copy;
        }
    }
}
