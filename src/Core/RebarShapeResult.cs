/*
 * Collects what a shape builder returns: display and boundary curves, segment lengths, bar
 * centres, spacing figures, and any warnings or error. A result counts as valid only when it has
 * no error and at least one display curve.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace RhinoRebar.Core
{
    public class RebarShapeResult
    {
        public List<Curve> DisplayCurves { get; set; } = new List<Curve>();
        public Curve Centerline { get; set; }
        public Curve InnerBoundary { get; set; }
        public double[] SegmentLengths { get; set; } = System.Array.Empty<double>();
        public double TotalLength { get; set; } = 0.0;
        public List<Point3d> BarCenters { get; set; } = new List<Point3d>();
        public double Spacing { get; set; } = 0.0;
        public double ClearSpacing { get; set; } = 0.0;
        public double Remainder { get; set; } = 0.0;
        public List<string> Warnings { get; set; } = new List<string>();
        public string Error { get; set; } = null;
        public bool IsValid => Error == null && DisplayCurves != null && DisplayCurves.Count > 0;

        internal RebarShapeResult LengthsToMm(double mmToModel)
        {
            // Divides the scalar lengths in place by the model units per millimetre, so 1.5 with a
            // factor of 0.001 becomes 1500. Points and curves stay in model units, and each
            // further call divides again.
            if (mmToModel == 1.0 || mmToModel <= 0) return this;
            SegmentLengths = System.Array.ConvertAll(SegmentLengths ?? System.Array.Empty<double>(), l => l / mmToModel);
            TotalLength /= mmToModel;
            Spacing /= mmToModel;
            ClearSpacing /= mmToModel;
            Remainder /= mmToModel;
            return this;
        }
    }
}
