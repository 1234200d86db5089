/*
 * Runs edit, link and renumber commands and document events in the console host, then checks the
 * listed metadata and messages. Tests that list twice split the output at the last command of one
 * kind, so each half is read as the state before or after that command. DocumentEventTests check
 * how bars respond to plain Rhino commands: moving a host, moving a bar itself, copying, deleting,
 * exploding and ungrouping. The typed answers to the dialogs these raise are part of each script.
 */
namespace RhinoRebar.Tests;

public class EditingTests
{
    /// <summary>
    /// The object id is the second word of a listed line.
    /// </summary>
    private static string Id(Host.Listed listed) => listed.Line.Split(' ')[1];

    [Fact]
    public void EditingAStirrupMovesItsHooksAndChangesItsHost()
    {
        // #1 is the rectangle, #2 the circle and #3 the stirrup. CycleCorner moves the hooks to
        // corner 1 and Hook90 sets HookType 1 before the first _List; re-picking #2 then turns the
        // stirrup into a hoop hosted on the circle.
        string output = Host.Run(
            "_Rectangle 0,0 300,500\n_Circle 1000,0 200\n-_rrStirrup #1 10,10 5\n_SelNone\n" +
            "-_rrEdit #3 CycleCorner\n_SelNone\n-_rrEdit #3 Hooks=Hook90\n_SelNone\n_List\n" +
            "-_rrEdit #3 RePickHost #2\n_SelNone\n_List\n");

        // Everything before the last edit holds the first _List, and everything after it holds the
        // second.
        var before = Host.Objects(output[..output.LastIndexOf("Command: -_rrEdit")]);
        Assert.Equal("1", before[3]["HookCornerIndex"]);
        Assert.Equal("1", before[3]["HookType"]);
        var after = Host.Objects(output[output.LastIndexOf("Command: -_rrEdit")..]);
        Assert.Contains("Stirrup changed to a circular hoop.", output);
        Assert.Equal("CircularStirrup", after[3]["ShapeType"]);
        Assert.Equal(Id(after[2]), after[3]["HostCurveId"]);
        Assert.Equal("[340]", after[3]["SegmentLengths"]);
    }

    [Fact]
    public void EditingBarsSchedulesAndMultiRebarAnnotations()
    {
        // #2 is the first longitudinal bar, #7 the straight bar, #15 the schedule table and #78
        // part of the multi-rebar annotation; RightSide is typed on its own line as the answer to
        // the edit's next prompt.
        string output = Host.Run(
            "_Rectangle 0,0 300,500\n-_rrLongitudinal 0,0 300,0\n_SelNone\n-_rrEdit #2 FlipSide\n_SelNone\n" +
            "-_rrStraightBar 0,2000 1000,2000 _Enter 1\n_SelNone\n-_rrEdit #7 StartLength=100\nRightSide\n_SelNone\n" +
            "-_rrSchedule * 3000,0\n_SelNone\n-_rrEdit #15 ChangePartition Default _Enter\n_SelNone\n" +
            "-_rrMultiRebar #7 0,2500 1000,2500 0,2600 500,2700\n_SelNone\n-_rrEdit #78 100,2500 800,2500\n_List\n");
        var objects = Host.Objects(output);

        Assert.Equal("2", objects[2]["PlacementSide"]);
        // Moved right by cover + radius (38 mm) and extended 100 mm at its start.
        Assert.Contains("box=-100,1954..1000,1970", objects[7].Line);
        // 1000 mm plus the 100 mm start extension.
        Assert.Equal("[1100]", objects[7]["SegmentLengths"]);
        Assert.Contains("REBAR SCHEDULE - PARTITION: Default", output);
        Assert.Contains("RhinoRebar: multi-rebar annotation ends changed.", output);
    }

    [Fact]
    public void LinkedDrawingsCountOnceAndUnlinkGetsAMarkOfItsOwn()
    {
        // Bars #2 (Ø10, 1000 mm), #4 (Ø12, 1000 mm) and #6 (Ø10, 600 mm), two of each; #4 and #6
        // are linked to #2, and the second link meets one that is already linked.
        string output = Host.Run(
            "-_rrStraightBar 0,0 1000,0 _Enter 2\n_SelNone\n-_rrStraightBar 0,500 1000,500 Diameter=12 _Enter 2\n_SelNone\n" +
            "-_rrStraightBar 0,900 600,900 _Enter 2\n_SelNone\n" +
            "-_rrLink #2 #4 #6 _Enter\n_SelNone\n-_rrLink #2 #4 _Enter\n_SelNone\n-_rrSchedule * 0,-1000\n_List\n" +
            "-_rrLink Unlink #4 _Enter\n_SelNone\n_List\n");

        Assert.Contains("RhinoRebar: linked 2 drawing(s) to bar [1]; only [1] is counted in the schedule.", output);
        Assert.Contains("RhinoRebar: [1] not linked: it is already linked to this bar.", output);
        var linked = Host.Objects(output[..output.LastIndexOf("Command: -_rrLink")]);
        Assert.Equal(linked[2]["RebarGroupId"], linked[4]["MasterGroupId"]);
        // The linked drawing takes the master's 10 mm diameter in place of its own 12 mm.
        Assert.Equal("10", linked[4]["Diameter"]);
        // Only the master's two bars are scheduled.
        Assert.Contains("text=\"TOTAL STEEL MASS: 1.2 kg\"", output);
        var unlinked = Host.Objects(output[output.LastIndexOf("Command: -_rrLink")..]);
        Assert.False(unlinked[4].Data.ContainsKey("MasterGroupId"));
        Assert.Contains("now bar(s) [", output);
    }

    [Fact]
    public void RenumberOrdersMarksByDiameterThenLength()
    {
        string output = Host.Run(
            "-_rrStraightBar 0,0 1000,0 Diameter=16 _Enter 2\n_SelNone\n-_rrStraightBar 0,500 1000,500 Diameter=12 _Enter 2\n_SelNone\n" +
            "-_rrStraightBar 0,800 1000,800 Diameter=10 _Enter 2\n_SelNone\n-_rrRenumber _Enter\n-_rrRenumber _Enter\n_List\n" +
            "-_rrRenumber Default 10 \"Biggest to smallest\" _Enter\n_List\n");
        string[] Marks(Dictionary<int, Host.Listed> objects) => new[] { objects[2]["Mark"], objects[4]["Mark"], objects[6]["Mark"] };
        // The last renumber starts at 10 from the largest diameter, so Ø16, Ø12 and Ø10 get 10, 11
        // and 12.
        int last = output.LastIndexOf("Command: -_rrRenumber");
        // All three bars have the same length, so diameter decides: Ø10 gets 1, Ø12 gets 2 and Ø16
        // gets 3; the second renumber finds them already in order.
        Assert.Equal(new[] { "3", "2", "1" }, Marks(Host.Objects(output[..last])));
        // The dialog's start number and diameter order, typed as a user tabs through it.
        Assert.Equal(new[] { "10", "11", "12" }, Marks(Host.Objects(output[last..])));
        Assert.Contains("RhinoRebar: marks in 'Default' are already in order.", output);
    }
}

public class DocumentEventTests
{
    /// <summary>
    /// #1 is the rectangle, #2 a stirrup of five bars and #3 its tag.
    /// </summary>
    private const string Stirrup = "_Rectangle 0,0 300,500\n-_rrStirrup #1 10,10 5\n_SelNone\n-_rrTag #2 400,600\n";

    [Fact]
    public void BarsFollowTheirHostsAndResistDirectEdits()
    {
        // Moving host #1 carries the stirrup with it. Moving stirrup #2 itself raises a dialog,
        // answered OK, and is undone. Moving polyline #4 carries its curve bar #5 with it.
        string output = Host.Run(
            Stirrup + "_Move #1 _Enter 0,0 0,1000\n_Move #2 _Enter 0,0 50,0\nOK\n" +
            "_Polyline 0,3000 1000,3000 1000,4000 _Enter\n-_rrCurveToBar #4 _Enter 1\n_Move #4 _Enter 0,0 0,100\n_List\n");
        var objects = Host.Objects(output);
        // The stirrup's y-range of 1030..1470 follows the rectangle's 1000 mm move.
        Assert.Contains("box=30,1030..270,1470", objects[2].Line);
        Assert.Contains("You are trying to modify the geometry of stirrup [1] directly. The change was undone.", output);
        Assert.Contains("box=0,3095..1005,4100", objects[5].Line);

        // Bars bound to a segment the host no longer has keep their points.
        output = Host.Run("_Rectangle 0,0 300,500\n_Circle 1000,0 200\n-_rrStirrup #1 10,10 5\n_SelNone\n" +
            "-_rrLongitudinal 40,100 40,400\n_SelNone\n-_rrEdit #3 RePickHost #2\n_SelNone\n_List\n");
        // Longitudinal bar #4 keeps the start point it was picked at after its stirrup's host
        // changes to the circle.
        Assert.Equal("40,100,0", Host.Objects(output)[4]["StartPoint"]);
    }

    [Fact]
    public void CopiesBecomeBarsOfTheirOwnAndTakeTheirAnnotations()
    {
        // Copies stirrup #2 with its tag, multi-rebar annotation and sketch 2000 mm along X; the
        // original's distribution is then set to 1500 mm.
        string output = Host.Run(Stirrup + "_SelNone\n-_rrMultiRebar #2 0,-200 500,-300 0,-400 600,-500\n_SelNone\n-_rrPullOut #2 1000,0\n_SelNone\n" +
            "_Copy #2 #3 #4 #7 _Enter 0,0 2000,0 _Enter\n_SelNone\n-_rrEdit #2 DistributionLength 0,0 1500,0\n_SelNone\n_List\n");
        var objects = Host.Objects(output);
        // The copied multi-rebar annotation is a group of its own, so the original's follows the original.
        Assert.Contains("text=\"[1] 11 Ø10/150\"", objects[6].Line);
        Assert.Equal(2, objects.Values.Count(o => o.Line.Contains("text=\"[1] 5 Ø10/150\"")));
        var copy = objects.Values.Where(o => o.Data.ContainsKey("ShapeType")).Last();
        Assert.NotEqual(objects[2]["RebarGroupId"], copy["RebarGroupId"]);
        Assert.Contains("RhinoRebar: copied bar [1] is now a separate rebar.", output);
        Assert.Contains($"TargetRebarGroupId={copy["RebarGroupId"]}", output);
        // The copied sketch keeps the bar length its scale is read from.
        Assert.Equal(2, output.Split("data RhinoRebar_SketchData BarLength=1488.496").Length - 1);

        // A copy of one bar of four moves its group's points by its own offset.
        output = Host.Run("_Rectangle 0,0 300,500\n-_rrLongitudinal 0,0 300,0\n_SelNone\n_SelID #3\n_Copy 0,0 0,1000 _Enter\n_SelNone\n_List\n");
        // _SelID #3 picks one bar of the four; after the copy, bar #6 starts at 0,1000,0, which is
        // the group's first point moved 1000 up.
        Assert.Equal("0,1000,0", Host.Objects(output)[6]["StartPoint"]);
    }

    [Fact]
    public void DeletingAsksWhereItMattersAndTakesTagsAlong()
    {
        // Deleting stirrup #2 takes tag #3 along and keeps the rectangle. Bar #4 is then deleted
        // with the answer No. Finally drawing #5 is linked to bar #7, and #7 is deleted with No.
        string output = Host.Run(
            Stirrup + "_Delete #2 _Enter\n-_rrStraightBar 0,0 1000,0 _Enter 2\n_SelNone\n_Delete #4 _Enter\nNo\n" +
            "-_rrStraightBar 0,500 1000,500 _Enter 2\n_SelNone\n-_rrLink #7 #5 _Enter\n_SelNone\n_Delete #7 _Enter\nNo\n_List\n");
        var objects = Host.Objects(output);
        Assert.False(objects.ContainsKey(3));
        Assert.Contains("RhinoRebar: base curve kept.", output);
        Assert.True(objects.ContainsKey(4));
        Assert.Contains("The deleted rebar [1] has 1 linked drawing(s)", output);
        // Drawing #5 loses its MasterGroupId once its master #7 is deleted.
        Assert.False(objects[5].Data.ContainsKey("MasterGroupId"));
    }

    [Fact]
    public void ExplodeAndUngroupAreConfirmed()
    {
        // The exploded straight bar is answered Yes, and its pieces #3 to #6 end up with no
        // metadata; the multi-rebar annotation is then ungrouped and the dialog answered No.
        string output = Host.Run(
            "-_rrStraightBar 0,0 1000,0 _Enter 2\n_SelNone\n_Explode #2 _Enter\nYes\n" +
            "_Rectangle 0,1000 300,1500\n-_rrStirrup #7 0,1000 5\n_SelNone\n-_rrMultiRebar #8 0,800 1500,800 0,600 600,500\n_SelNone\n" +
            "_Ungroup #11 _Enter\nNo\n_List\n");
        var objects = Host.Objects(output);
        Assert.Contains("RhinoRebar: rebar [1] exploded; the pieces are plain objects.", output);
        Assert.False(objects.ContainsKey(1));
        Assert.All(new[] { 3, 4, 5, 6 }, n => Assert.Empty(objects[n].Data));
        Assert.Contains("RhinoRebar: ungroup cancelled, the multi-rebar annotation is grouped again.", output);
        // groups= on #11 shows that the group was restored.
        Assert.Contains("groups=", objects[11].Line);
    }
}
