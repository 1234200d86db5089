/*
 * Runs scripted sessions in the console host and checks RhinoRebar's annotations through the
 * listed objects and the printed messages. The annotations covered are bar tags, multi-rebar
 * dimensions, pull-out sketches, schedule tables and their scales. Host.Objects turns a _List dump
 * into numbered objects, and Texts pulls out the quoted text of each object that has one.
 * AnnotationRuleTests checks scale parsing and style names directly.
 */
using RhinoRebar.Core;

namespace RhinoRebar.Tests;

public class AnnotationCommandTests
{
    /// <summary>
    /// Objects are numbered in creation order, so the rectangle is #1 and the stirrup #2; 1500 mm
    /// at 150 mm spacing gives 10 spaces and so 11 stirrups.
    /// </summary>
    private const string Stirrup = "_Rectangle 0,0 300,500\n-_rrStirrup #1 10,10 PickDistributionLength 0,0 1500,0\n_SelNone\n";

    private static List<string> Texts(string output) =>
        Host.Objects(output).Values.Where(o => o.Line.Contains(" text=\"")).Select(o => o.Line[(o.Line.IndexOf(" text=\"") + 7)..^1]).ToList();

    [Fact]
    public void TagCarriesTheBarSpecification()
    {
        string output = Host.Run(Stirrup + "-_rrTag #2 400,600\n_List\n");
        // The tag is the third object, after the rectangle and the stirrup.
        var tag = Host.Objects(output)[3];
        Assert.Contains("leader layer=RhinoRebar::rr_Annotation text=\"[1] 11 Ø10/150\"", tag.Line);
    }

    [Fact]
    public void MultiRebarDimensionsADistributionAndRefusesPlainCurves()
    {
        // The bar is picked with a click on its bottom leg, where the tag's arrow then points.
        string output = Host.Run(Stirrup + "-_rrMultiRebar #1\n-_rrMultiRebar 150,35 0,-200 500,-300 0,-400 600,-500\n_List\n");
        // The first pick is the plain rectangle #1, which is refused before the stirrup is picked.
        Assert.Contains("Selected curve does not have RhinoRebar metadata.", output);
        Assert.Contains("data RhinoRebar_DistData ArrowParam=0.198", output);
        var objects = Host.Objects(output);
        Assert.Contains(" dimension ", objects[3].Line);
        Assert.Contains(" dimension ", objects[4].Line);
        Assert.Contains("text=\"[1] 11 Ø10/150\"", objects[5].Line);
        // groups=0 on all three shows that both dimensions and the tag share one group.
        Assert.All(new[] { 3, 4, 5 }, n => Assert.Contains("groups=0", objects[n].Line));
    }

    [Fact]
    public void PullOutSketchShowsLegsAndTotalButNotForSectionBars()
    {
        string output = Host.Run(Stirrup + "-_rrPullOut #2 1000,0\n-_rrLongitudinal 0,0 300,0\n_SelNone\n-_rrPullOut #16\n_List\n");
        var texts = Texts(output);
        Assert.Contains("[1] Ø10 L=1488", texts);
        // The first eleven texts are the sketch's pieces in order: 70 mm legs, 47 mm hook bends,
        // 31 mm corner bends and the 190 and 390 straight legs. They add up to 1487, the 1488
        // total less rounding.
        Assert.Equal(new[] { "70", "47", "190", "31", "390", "31", "190", "31", "390", "47", "70" }, texts.Take(11));
        Assert.Contains("RhinoRebar: a pull-out sketch is not available for longitudinal bars.", output);
    }

    [Fact]
    public void ScheduleAggregatesBarsAndFollowsChanges()
    {
        string output = Host.Run(
            "-_rrSchedule *\n-_rrUpdateSchedule\n" + Stirrup +
            "-_rrStraightBar 0,2000 800,2000 _Enter 4\n_SelNone\n-_rrSchedule Nope 2000,0\n" +
            "-_rrDistributionLength #2 0,0 3000,0\n_SelNone\n-_rrUpdateSchedule\n_List\n");

        Assert.Contains("No RhinoRebar objects found in the document to schedule.", output);
        Assert.Contains("RhinoRebar: no schedule table found.", output);
        // An unknown partition name falls back to all partitions instead of failing the command.
        Assert.Contains("RhinoRebar: no bars in partition 'Nope', scheduling all partitions.", output);
        Assert.Contains("RhinoRebar: updated 1 schedule table(s).", output);
        var texts = Texts(output);
        int first = texts.IndexOf("REBAR SCHEDULE - ALL PARTITIONS");
        // Stirrup [1] now 21 x 1.488 m of Ø10; straight bar [2] 4 x 0.8 m; 0.6165 kg/m.
        Assert.Equal(new[] { "Default", "1", "Ø10", "21", "1488", "31.25", "19.3", "Default", "2", "Ø10", "4", "800", "3.20", "2.0", "TOTAL STEEL MASS: 21.2 kg" },
            texts.Skip(first + 8).Take(15));
    }

    [Fact]
    public void ScheduleOnALayoutIsDrawnInPaperMillimetres()
    {
        string output = Host.Run(Stirrup + "-_rrSchedule Default 0,0\n_Layout Sheet1\n-_rrSchedule * 10,280\n_List\n");
        var lines = Host.Objects(output).Values.Select(o => o.Line).ToList();
        // One partition: a 1:20 model table 107 mm of paper wide; all partitions on the page: 137 mm.
        Assert.Contains(lines, l => l.Contains("length=2140 open"));
        Assert.Contains(lines, l => l.Contains("space=page") && l.Contains("length=137 open"));
    }

    [Fact]
    public void SetScaleRestylesAnnotationsAndRefusesWhatIsNotAScale()
    {
        // #3 is the tag and #4 the first dimension of the multi-rebar annotation; "abc" is
        // refused, then 1:33 and a plain 50 are applied.
        string output = Host.Run(Stirrup + "-_rrTag #2 400,600\n_SelNone\n-_rrMultiRebar #2 0,-200 500,-300 0,-400 600,-500\n_SelNone\n" +
            "-_rrSetScale #3 _Enter abc\n_SelNone\n-_rrSetScale #3 _Enter 1:33\n_SelNone\n-_rrSetScale #4 _Enter 50\n");
        Assert.Contains("RhinoRebar: \"abc\" is not a scale. Type it as 1:20, 1:33 or 50.", output);
        Assert.Contains("set 1 annotation(s), 0 pull-out sketch(es) and 0 schedule table(s) to \"RhinoRebar 1:33\".", output);
        // One dimension picked takes its whole multi-rebar annotation: two dimensions and the tag.
        Assert.Contains("set 3 annotation(s), 0 pull-out sketch(es) and 0 schedule table(s) to \"RhinoRebar 1:50\".", output);
    }

    [Fact]
    public void PartitionListKeepsTheCurrentChoice()
    {
        // _Enter accepts the list dialog's current choice, and the schedule then uses it.
        string output = Host.Run(Stirrup + "-_rrSchedule ChooseFromList _Enter 3000,0\n_List\n");
        Assert.Contains("Dialog: Choose Partition [OK | Cancel]", output);
        // Quotes are stripped so the check holds whether or not the partition name is printed in
        // quotes.
        Assert.Contains("REBAR SCHEDULE - PARTITION: Default", output.Replace("\"", ""));
    }
}

public class AnnotationRuleTests
{
    [Fact]
    public void ScalesParseFromRatiosAndPlainNumbers()
    {
        Assert.True(AnnotationScales.TryParse("1:20", out double a)); Assert.Equal(20, a);
        // A ratio a/b or a:b gives b divided by a, so 50 / 2 = 25; spaces and a decimal comma are
        // accepted, and a zero first term is refused.
        Assert.True(AnnotationScales.TryParse("2/50", out double b)); Assert.Equal(25, b);
        Assert.True(AnnotationScales.TryParse(" 1 : 2,5 ", out double c)); Assert.Equal(2.5, c);
        Assert.False(AnnotationScales.TryParse("abc", out _));
        Assert.False(AnnotationScales.TryParse("0:20", out _));
        Assert.Equal("RhinoRebar 1:33.5", AnnotationScales.StyleName(33.5));
    }
}
