/*
 * Checks how RhinoRebar makes bars. Full command runs in the console host cover stirrups, hoops,
 * curve bars, straight and longitudinal bars, distribution lengths and metre models. Direct calls
 * to the shape rules cover bend radii, hook lengths, short legs, placement sides, end lengths and
 * quantities. The command tests read each bar's metadata by key from the listed objects and match
 * the printed messages. The rule tests call BendRules, RebarShapeBuilder, RebarFactory and
 * RebarMetadata with fixed geometry in the world XY plane and a 0.001 tolerance.
 */
using Rhino;
using Rhino.Geometry;
using RhinoRebar.Core;

namespace RhinoRebar.Tests;

public class BarCommandTests
{
    [Fact]
    public void StirrupFollowsItsSectionWithHooksAndADistributedQuantity()
    {
        // #1 is the rectangle and #2 the circle. The stirrup on #1 becomes #3, with 11 bars over
        // 1500 mm, and the hoop on #2 becomes #4. Picking #3 itself is refused, and the stirrup in
        // the 100 mm square (#5) fails, so nothing is numbered 6.
        string output = Host.Run(
            "_Rectangle 0,0 300,500\n_Circle 1000,0 200\n" +
            "-_rrStirrup #1 Hooks=Hook90 290,490 PickDistributionLength 0,0 1500,0\n" +
            "-_rrStirrup #2 Diameter=12 Cover=25 1200,0 3\n_SelNone\n-_rrStirrup #3\n" +
            "_Rectangle 2000,0 2100,100\n-_rrStirrup #5 Cover=60 2005,5 1\n_List\n");
        var objects = Host.Objects(output);

        var stirrup = objects[3];
        Assert.Contains("layer=RhinoRebar::rr_Stirrup", stirrup.Line);
        Assert.Equal("Stirrup", stirrup["ShapeType"]);
        Assert.Equal("11", stirrup["Quantity"]);
        // HookType 1 is the value the Hook90 option stores.
        Assert.Equal("1", stirrup["HookType"]);
        Assert.Equal("[240, 440, 240, 440]", stirrup["SegmentLengths"]);
        // Axis ring 230 x 430 with 20 mm bends, both 90° hook bends and two 70 mm legs.
        Assert.Equal("1457.08", Math.Round(double.Parse(stirrup["TotalLength"]), 2).ToString(System.Globalization.CultureInfo.InvariantCulture));

        var hoop = objects[4];
        Assert.Equal("CircularStirrup", hoop["ShapeType"]);
        Assert.Equal("[350]", hoop["SegmentLengths"]);
        Assert.Equal("3", hoop["Quantity"]);
        Assert.Contains("Hoop hooks at 0°.", output);
        // A bar outline is closed but has bends, not corners.
        Assert.Contains("Stirrups need a circle or a closed polyline boundary", output);
        // Cover and half the bar take more than half the 100 mm section.
        Assert.Contains("Inward offset failed (cover + phi/2 too large for the section?).", output);
        Assert.False(objects.ContainsKey(6));
    }

    [Fact]
    public void CurveBarMovesToItsSideAndTakesItsEndLengths()
    {
        string output = Host.Run(
            "_Polyline 0,1000 1000,1000 1000,2000 _Enter\n" +
            "-_rrCurveToBar #1 LeftSide Diameter=12 Cover=25 StartLength=100 EndLength=-50 _Enter 2\n_List\n");
        var objects = Host.Objects(output);

        // The picked polyline stays as a helper line and becomes the bar's host; its id is the
        // second word of its listed line.
        Assert.Contains("layer=RhinoRebar::rrRebarHelperLines", objects[1].Line);
        var bar = objects[2];
        Assert.Equal("FreeBar", bar["ShapeType"]);
        // Legs of the centreline moved 31 mm left: 1069 + 6 and 919 + 6 for the 90° bend.
        Assert.Equal("[1075, 925]", bar["SegmentLengths"]);
        Assert.Equal("2", bar["Quantity"]);
        Assert.Equal(objects[1].Line.Split(' ')[1], bar["HostCurveId"]);
    }

    [Fact]
    public void StraightBarRunsBetweenTwoDifferentPoints()
    {
        string output = Host.Run("-_rrStraightBar 0,0 0,0\n-_rrStraightBar 0,0 500,0 _Enter _Enter\n_List\n");
        Assert.Contains("RhinoRebar: the two points are the same, the bar needs a length.", output);
        var bar = Host.Objects(output)[2];
        Assert.Equal("[500]", bar["SegmentLengths"]);
        // 0 is also the value an AlongLine placement stores, while FlipSide gives 2.
        Assert.Equal("0", bar["PlacementSide"]);
    }

    [Fact]
    public void LongitudinalBarsAreLaidByCountBySpacingAndAroundACircle()
    {
        string output = Host.Run(
            "-_rrLongitudinal 0,0 Distribution=Spacing Spacing=70 FlipSide 300,0\n" +
            "-_rrLongitudinal 0,100 Count=3 AlongLine 400,100\n" +
            "_Circle 1000,0 200\n-_rrLongitudinal Layout=Circular #9 Outside Count=6 _Enter\n_List\n");
        var objects = Host.Objects(output);

        // Five bars at 70 mm span 280 mm, which leaves 4 mm of the usable length.
        Assert.Contains("5 bars at 70 mm, 4 mm left after the last bar.", output);
        Assert.Equal("2", objects[1]["PlacementSide"]);
        Assert.Equal("0", objects[6]["PlacementSide"]);
        Assert.Equal("3", objects[8]["Quantity"]);
        // The six bars laid around circle #9 each keep the circle as their host.
        var around = objects.Values.Where(o => o.Data.TryGetValue("ShapeType", out var t) && t == "CircularBars").ToList();
        Assert.Equal(6, around.Count);
        Assert.All(around, b => Assert.Equal(objects[9].Line.Split(' ')[1], b["HostCurveId"]));
    }

    [Fact]
    public void DistributionLengthSetsTheQuantityOfADistributedBarOnly()
    {
        string output = Host.Run(
            "_Rectangle 0,0 300,500\n-_rrStirrup #1 10,10 1\n_SelNone\n" +
            "-_rrDistributionLength #2 0,0 1500,0\n_SelNone\n-_rrDistributionLength #2 0,0 0.5,0\n" +
            "-_rrLongitudinal 0,0 300,0\n_SelNone\n-_rrDistributionLength #3\n_List\n");

        // 1500 mm at 150 mm spacing gives 11, as with a picked length; the 0.5 mm run is refused
        // as the same point, and longitudinal bar #3 is refused with its own message.
        Assert.Equal("11", Host.Objects(output)[2]["Quantity"]);
        Assert.Contains("RhinoRebar: start and end of the distribution are the same point.", output);
        Assert.Contains("Longitudinal and circular bars are counted from their own picked points or typed quantity.", output);
    }

    [Fact]
    public void MetreModelsScaleMillimetreSizesAndQuestionLargeSections()
    {
        string output = Host.Run(
            "_Units Meters\n_Rectangle 0,0 3,5\n-_rrStirrup #1 No\n" +
            "_Rectangle 10,0 10.3,0.5\n-_rrStirrup #2 10.01,0.01 1\n_List\n");

        // After the answer No to this warning, the 3 x 5 m section gets no stirrup, so only the
        // two rectangles and one stirrup are listed.
        Assert.Contains("Warning: model units are meters and the section is 3 x 5 meters.", output);
        var objects = Host.Objects(output);
        Assert.Equal(3, objects.Count);
        // The 0.3 x 0.5 m section gives the same leg lengths as the 300 x 500 mm one, so sizes
        // given in millimetres were scaled to metres.
        Assert.Equal("[240, 440, 240, 440]", objects[3]["SegmentLengths"]);
    }
}

public class BarShapeRuleTests
{
    [Fact]
    public void BendRadiusAndHookLengthFollowTheDiameter()
    {
        // 24 and 32 are twice the diameter, 70 is 3.5 times 20, and the hook of a 12 mm bar is 7
        // times 12, which is 84.
        Assert.Equal(24, BendRules.BendRadius(12));
        Assert.Equal(32, BendRules.BendRadius(16));
        Assert.Equal(70, BendRules.BendRadius(20));
        Assert.Equal(84, BendRules.HookLength(12));
    }

    [Fact]
    public void ShortLegsGetASmallerBendWithAWarning()
    {
        var curve = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 30, 0) });
        var shape = RebarShapeBuilder.CreateRebarFromCurve(curve, 20, Plane.WorldXY, 0.001);
        // The 30 mm second leg cannot take a 70 mm radius; the radius used is 15 mm, half of that
        // leg.
        Assert.Contains("Corner 1: legs too short for the bend radius 70 mm, reduced to 15 mm.", shape.Warnings);
    }

    [Fact]
    public void SidesOffsetLeftAndRightOfTheTravelDirection()
    {
        var line = new LineCurve(new Point3d(0, 0, 0), new Point3d(1000, 0, 0));
        double Side(PlacementMode mode) =>
            RebarFactory.CreateCurveToBar(line, 12, mode, 30, Plane.WorldXY, 0.001).Centerline.PointAtStart.Y;
        // 36 is the 30 mm cover plus half of the 12 mm bar; when travelling along +X, left is +Y.
        Assert.Equal(36, Side(PlacementMode.LeftOrInside), 6);
        Assert.Equal(-36, Side(PlacementMode.RightOrOutside), 6);
        Assert.Equal(0, Side(PlacementMode.AlongLine), 6);
    }

    [Fact]
    public void EndLengthsThatShortenABarToNothingAreRefused()
    {
        var line = new LineCurve(new Point3d(0, 0, 0), new Point3d(100, 0, 0));
        // The start and end lengths of -60 and -40 shorten the 100 mm line by its whole length.
        var shape = RebarFactory.CreateCurveToBar(line, 12, PlacementMode.AlongLine, 30, Plane.WorldXY, 0.001, 1.0, -60, -40);
        Assert.Equal("Start and end length offsets shorten the bar to nothing.", shape.Error);
    }

    [Fact]
    public void QuantityCountsBothEndBars()
    {
        // 1500 / 150 = 10 spaces and so 11 bars; 1501 needs 11 spaces and so 12 bars; a zero
        // length still gives one bar.
        Assert.Equal(11, RebarMetadata.QuantityForLength(1500, 150));
        Assert.Equal(12, RebarMetadata.QuantityForLength(1501, 150));
        Assert.Equal(1, RebarMetadata.QuantityForLength(0, 150));
        Assert.Equal(11, RebarMetadata.QuantityForLength(10, 0));
    }
}
