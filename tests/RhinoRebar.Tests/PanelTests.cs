using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using RhinoRebar.Core;

namespace RhinoRebar.Tests;

/// <summary>The host runs inside the test process here, so the panel's controls can be reached as a user's edits reach them.</summary>
[Collection("config folder")]
public class PanelTests
{
    /// <summary>
    /// Run reads only the text written after its starting length, so earlier tests' output is
    /// skipped.
    /// </summary>
    private static readonly StringWriter Output = new();
    /// <summary>
    /// Runs once for the class because it is a static field, so every test edits the same document.
    /// </summary>
    private static readonly Container Panel = StartHost();

    private static Container StartHost()
    {
        // Set before the host starts so it begins with a fresh licence and trial, and it is not
        // restored.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Host.NewConfigFolder());
        Console.SetOut(Output);
        RhinoHost.Program.Start(Path.Combine(AppContext.BaseDirectory, "RhinoRebar.dll"));
        return (Container)RhinoHost.Program.PanelInstances.Single();
    }

    /// <summary>Runs command lines; an action in the script is a user's edit made while the command waits for input.</summary>
    private static List<int> Run(params object[] script)
    {
        int from = Output.GetStringBuilder().Length;
        RhinoHost.Program.Execute(new Script(script));
        RhinoHost.Program.Idle();
        // A line such as "#7 added" yields 7, in the order objects were added.
        return Regex.Matches(Output.ToString()[from..], @"#(\d+) added").Select(m => int.Parse(m.Groups[1].Value)).ToList();
    }

    private sealed class Script(object[] items) : TextReader
    {
        /// <summary>
        /// Strings are split into lines with empty ones dropped, while actions stay as single items
        /// between the lines.
        /// </summary>
        private readonly Queue<object> _items = new(items.SelectMany(i => i is string s ? s.Split('\n', StringSplitOptions.RemoveEmptyEntries).Cast<object>() : new[] { i }));
        public override string ReadLine()
        {
            // Pending actions run when the host asks for its next line, so they act while the
            // command waits; null tells the host the script has ended.
            while (_items.Count > 0 && _items.Peek() is Action edit) { _items.Dequeue(); edit(); }
            return _items.Count > 0 ? (string)_items.Dequeue() : null;
        }
    }

    /// <summary>The control on the row whose label starts with the caption.</summary>
    private static T Field<T>(string caption) where T : Control
    {
        var children = Panel.Children.ToList();
        // The match is the first control of type T after the caption's label; when no label
        // matches, FindIndex gives -1 and the search starts at the first child.
        int at = children.FindIndex(c => c is Label l && l.Text?.StartsWith(caption) == true);
        return children.Skip(at + 1).OfType<T>().First();
    }

    private static Label Label(string startsWith) => Panel.Children.OfType<Label>().First(l => l.Text?.StartsWith(startsWith) == true);
    private static Button Button(string text) => Panel.Children.OfType<Button>().First(b => b.Text == text);

    private static RebarMetadata Bar(int number)
    {
        // The number printed as "#n added" is matched against the runtime serial number.
        var obj = RhinoDoc.ActiveDoc.Objects.First(o => o.RuntimeSerialNumber == number);
        Assert.True(RebarMetadata.TryReadFrom(obj, out var meta));
        return meta;
    }

    /// <summary>
    /// Draws a 1000-long bar at height y with the given quantity and clears the selection before
    /// and after, so it returns the last number added.
    /// </summary>
    private static int StraightBar(int y, int quantity = 2) => Run($"_SelNone\n-_rrStraightBar 0,{y} 1000,{y} _Enter {quantity}\n_SelNone\n").Last();

    [Fact]
    public void PanelShowsDefaultsEditsTheSelectedBarAndReachesARunningCommand()
    {
        Run("_SelNone\n");
        Assert.NotNull(Label("Defaults (No Rebar Selected)"));
        int section = Run("_Rectangle 0,0 300,500\n").Last();
        // The diameter is changed in the panel while the command waits for its pick.
        int stirrup = Run($"-_rrStirrup #{section}", (Action)(() => Field<NumericStepper>("Diameter").Value = 16), "10,10 5\n_SelNone\n").Last();
        Assert.Contains("RhinoRebar: applied from panel: Diameter=16", Output.ToString());
        Assert.Equal(16, Bar(stirrup).Diameter);

        Run($"_SelID #{stirrup}\n");
        // Selecting one bar switches the header from defaults to that bar's type and mark.
        Assert.StartsWith($"Selected: Stirrup [Mark {Bar(stirrup).Mark}]", Label("Selected:").Text);
        Field<NumericStepper>("Cover").Value = 40;
        Field<DropDown>("Stirrup Hooks").SelectedIndex = 1;
        Assert.Equal(40, Bar(stirrup).Cover);
        Assert.Equal(1, Bar(stirrup).HookType);
        // A cover of 40 on both sides of the 300 by 500 section gives 300-80=220 and 500-80=420.
        Assert.Equal(new[] { 220.0, 420, 220, 420 }, Bar(stirrup).SegmentLengths);
        Run("_SelNone\n");
    }

    [Fact]
    public void ManyBarsAreEditedTogetherInOneUndoRecord()
    {
        // The two quantities differ, so the shared Quantity row shows that its values vary.
        int a = StraightBar(3000), b = StraightBar(3200, 3);
        Run($"_SelID #{a}\n_SelID #{b}\n");
        Assert.Equal("Quantity (varies):", Label("Quantity").Text);
        Field<NumericStepper>("Spacing").Value = 200;
        Assert.Equal((200.0, 200.0), (Bar(a).Spacing, Bar(b).Spacing));
        // One undo restores the spacing of both bars, and the panel reloads the restored value.
        Run("_Undo\n");
        Assert.Equal(Bar(a).Spacing, Field<NumericStepper>("Spacing").Value);
        // The next edit keeps the restored spacing; a diameter below the stepper's minimum stays at 6.
        Field<NumericStepper>("Diameter").Value = 3;
        Assert.Equal((6, 6), (Bar(a).Diameter, Bar(b).Diameter));
        Assert.Equal((Bar(a).Spacing, Bar(a).Spacing), (Field<NumericStepper>("Spacing").Value, Bar(b).Spacing));
        Assert.NotEqual(200, Bar(b).Spacing);

        // An empty partition (shown for mixed values) is not written to every bar.
        Field<ComboBox>("Partition").Text = "";
        Assert.Equal("Default", Bar(a).Partition);
        Run("_SelNone\n");
    }

    [Fact]
    public void ScaleStyleHoldsTheScaledSettingsAndLeavesDefaultAlone()
    {
        // The tag is placed for the bar and the scale is then set on the tag.
        int bar = StraightBar(6000);
        int tag = Run($"-_rrTag #{bar} 500,6500\n_SelNone\n").Last();
        Run($"-_rrSetScale #{tag} _Enter 40\n_SelNone\n");
        var styles = RhinoDoc.ActiveDoc.DimStyles;
        // The scaled style takes factor 40 and a text height of 2.5, while Default keeps 1 for
        // both.
        Assert.Equal((40.0, 2.5), (styles.FindName("RhinoRebar 1:40").DimensionScale, styles.FindName("RhinoRebar 1:40").TextHeight));
        Assert.Equal((1.0, 1.0), (styles.FindName("Default").DimensionScale, styles.FindName("Default").TextHeight));
    }

    [Fact]
    public void MultiRebarTagPointsAtTheRedrawnChain()
    {
        var bars = Run("_SelNone\n_Rectangle 0,8000 300,8500\n-_rrLongitudinal 0,8000 300,8000\n_SelNone\n");
        var parts = Run($"-_rrMultiRebar #{bars[1]} 150,7800 400,7700\n_SelNone\n");
        Run($"_Move #{bars[0]} _Enter 0,0 0,100\n_SelNone\n");
        // The chain was drawn at y 7800 from the bars and moved up with them; the tag's arrow stays at its start.
        var leader = (Rhino.Geometry.Leader)RhinoDoc.ActiveDoc.Objects.First(o => o.RuntimeSerialNumber == parts[1]).Geometry;
        // The chain drawn at y 7800 moved 100 up, so its start is at 7900.
        Assert.Equal(new Rhino.Geometry.Point3d(0, 7900, 0), leader.Points3D[0]);
    }

    [Fact]
    public void ManyBarEditsLeaveLinkedDrawingsToTheirMaster()
    {
        int master = StraightBar(4000), drawing = StraightBar(4200);
        Run($"-_rrLink #{master} #{drawing} _Enter\n_SelNone\n_SelID #{master}\n_SelID #{drawing}\n");
        // Both bars are selected, so each edit is checked on the master and the linked drawing.
        Field<NumericStepper>("Spacing").Value = 200;
        Assert.Equal(200, Bar(master).Spacing);
        Assert.Equal(200, Bar(drawing).Spacing);
        Field<NumericStepper>("Cover").Value = 45;
        Assert.Equal((45.0, 45.0), (Bar(master).Cover, Bar(drawing).Cover));

        Run($"_SelNone\n_SelID #{drawing}\n");
        Assert.Equal($"Linked to [{Bar(master).Mark}]", Field<Label>("Linked").Text);
        // Unlinking through the button clears the link stored in the drawing's data.
        Button("Unlink").PerformClick();
        Assert.False(Bar(drawing).IsLinked);
        Run("_SelNone\n");
    }

    [Fact]
    public void TypedQuantityClearsTheDistributionLength()
    {
        int bar = StraightBar(5000);
        Run($"_SelID #{bar}\n");
        Field<NumericStepper>("Distribution Length").Value = 1500;
        // Setting a distribution length of 1500 makes the bar compute a quantity of 11.
        Assert.Equal(11, Bar(bar).Quantity);
        Field<NumericStepper>("Quantity").Value = 4;
        // A quantity typed by hand is kept, and the distribution length is set to 0.
        Assert.Equal((4, 0.0), (Bar(bar).Quantity, Bar(bar).DistributionLength));
        Run("_SelNone\n");
    }

    [Fact]
    public void LaunchersHelperLinesScaleAndLicenceGroup()
    {
        // The config folder set at start is fresh, so the panel shows a trial, in dark orange.
        var licence = Label("Trial:");
        Assert.Equal(Colors.DarkOrange, licence.TextColor);
        // The click runs while the script is read, and the two cancels close what it opens.
        Run((Action)(() => Button("Activate...").PerformClick()), "_Cancel\n_Cancel\n");
        Assert.Contains("Dialog: Activate RhinoRebar", Output.ToString());

        // Launcher buttons are found by the command name in brackets in their text.
        var launchers = Panel.Children.OfType<Button>().Where(b => b.Text?.Contains("(rr") == true).ToList();
        Assert.NotEmpty(launchers);
        Run((Action)(() => launchers.First(b => b.Text.Contains("rrStraightBar")).PerformClick()), "0,6000 500,6000 _Enter 1\n");
        Assert.Contains("Command: _rrStraightBar", Output.ToString());

        var helper = Panel.Children.OfType<CheckBox>().First(c => c.Text.StartsWith("Show base curves"));
        helper.Checked = !helper.Checked;
        var layer = RhinoDoc.ActiveDoc.Layers.First(l => l.Name == "rrRebarHelperLines");
        // The helper layer's visibility follows the checkbox.
        Assert.Equal(helper.Checked, layer.IsVisible);

        Field<ComboBox>("Drawing scale").Text = "1:50";
        // Typing 1:50 makes the document's current annotation scale 50.
        Assert.Equal(50, AnnotationScales.GetCurrentScale(RhinoDoc.ActiveDoc));
    }
}
