/*
 * Shows the rebar metadata of the current Rhino selection in an Eto side panel and lets the user
 * edit it; with nothing selected, it edits the plugin's default metadata instead. BuildLayout
 * creates the controls and registers each editable one in _fieldRows with its caption, value
 * getter and applicability filter. LoadFromDocumentSelection copies the selected bars, fills and
 * enables the controls, and then calls ShowLinkState. Change events go to OnPropertyEdited: a
 * single bar or the defaults get every field written back, while a multi-selection goes to
 * ApplyToSelectedBars, which writes only the edited field. Guard flags stop the handlers from
 * reacting while the panel writes into its own controls, and document events are deferred with
 * AsyncInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using RhinoRebar.Commands;
using RhinoRebar.Core;
using RhinoRebar.Licensing;

namespace RhinoRebar.UI
{
    /// <summary>
    /// Side panel in Rhino's sidebar (Panels -> RhinoRebar). Doubles as an inspector/editor:
    /// reads the metadata of the selected rebar and writes changes back into that rebar.
    /// Shape and layout are chosen by the generation commands; everything else is edited here,
    /// either per rebar or, with several rebars selected, for the whole selection.
    /// </summary>
    [System.Runtime.InteropServices.Guid("D83F2B49-51C4-4A1E-9E71-3F8C2014B9A5")]
    public class RebarInspectorPanel : Panel
    {
        /// <summary>
        /// Set while the panel itself writes control values. OnPropertyEdited and OnPartitionPicked
        /// then ignore the change events those writes raise; without this, loading a selection
        /// would write the loaded values straight back into the bars.
        /// </summary>
        private bool _isLoadingSelection;
        /// <summary>
        /// When several bars are selected, this holds the first entry of _selectedBars, so
        /// single-value readouts such as quantity come from that bar.
        /// </summary>
        private RebarMetadata _selectedMetadata; // null -> defaults mode (editing new rebar defaults)

        // header and values
        private Label _modeHeaderLabel;
        private ComboBox _partitionComboBox;
        private TextBox _markTextBox;
        private TextBox _commentTextBox;
        private NumericStepper _diameterStepper;
        private NumericStepper _coverStepper;
        private NumericStepper _spacingStepper;
        private NumericStepper _quantityStepper;
        private NumericStepper _distributionStepper;
        private Button _pickDistributionButton;
        private NumericStepper _multiplierStepper;
        private NumericStepper _barLengthStepper;
        private NumericStepper _startLengthStepper;
        private NumericStepper _endLengthStepper;
        private DropDown _hookTypeDropDown;
        private Label _lengthInfoLabel;
        private Label _linkInfoLabel;
        private Button _unlinkButton;
        private CheckBox _helperLinesCheckBox;
        /// <summary>
        /// Set while SyncHelperLinesCheckBox changes Checked, so OnHelperLinesToggled does not push
        /// that change back to the layer.
        /// </summary>
        private bool _isSyncingHelperLines;
        private ComboBox _scaleComboBox;
        /// <summary>
        /// Set while the code rewrites the scale combo text or items, so OnScaleEdited does not
        /// treat it as user input.
        /// </summary>
        private bool _isSyncingScale;
        /// <summary>
        /// True between a queued reload and its run, so a burst of SelectionChanged events leads to
        /// one LoadFromDocumentSelection call.
        /// </summary>
        private bool _selectionReloadQueued;
        private Label _licenseLabel;
        private Button _licenseButton;

        /// <summary>
        /// Read from the Guid attribute on this class, so callers get the same id the class
        /// declares.
        /// </summary>
        public static Guid PanelId => typeof(RebarInspectorPanel).GUID;

        /// <summary>
        /// Copies of the selected bars' metadata, at most one per RebarGroupId. Edits change these
        /// copies, and RebarUpdater.UpdateRebarObject writes them to the document.
        /// </summary>
        private readonly List<RebarMetadata> _selectedBars = new List<RebarMetadata>();
        /// <summary>
        /// Filled by FieldLabel during BuildLayout. IsMixed, FirstWith and ApplyToSelectedBars look
        /// rows up by the edited control, and ShowSelectionInfo re-captions every registered row.
        /// </summary>
        private readonly Dictionary<Control, FieldRow> _fieldRows = new Dictionary<Control, FieldRow>();

        /// <summary>
        /// FromMaster rows skip linked bars in a multi-edit. AppliesTo limits a row to the bars
        /// that have the field. Value is compared with Distinct, so it must return values that
        /// compare by value, such as strings, numbers or enums.
        /// </summary>
        private sealed class FieldRow
        {
            public Label Label;
            public string Caption;
            public bool FromMaster;
            public Func<RebarMetadata, object> Value;
            public Func<RebarMetadata, bool> AppliesTo;
        }

        /// <summary>
        /// BuildLayout has to run first, because the event handlers and the loads below all touch
        /// the controls it creates.
        /// </summary>
        public RebarInspectorPanel()
        {
            BuildLayout();

            // Each subscription is skipped when the plugin instance or its event handler is null.
            // In that case the panel still builds but does not follow selection or layer changes.
            if (RhinoRebarPlugin.Instance?.EventHandler != null)
            {
                RhinoRebarPlugin.Instance.EventHandler.SelectionChanged += OnDocumentSelectionChanged;
                RhinoRebarPlugin.Instance.EventHandler.LayersChanged += OnLayersChanged;
            }
            if (RhinoRebarPlugin.Instance != null)
                RhinoRebarPlugin.Instance.DefaultsEditedByCommand += OnDefaultsEditedByCommand;
            AnnotationScales.CurrentScaleChanged += OnCurrentScaleChanged;
            LicenseManager.LicenseChanged += RefreshLicenseGroup;

            // Fills the panel once from the current document, since no selection or layer event
            // has fired yet.
            LoadFromDocumentSelection(RhinoDoc.ActiveDoc);
            SyncHelperLinesCheckBox(RhinoDoc.ActiveDoc);
            SyncScaleComboBox(RhinoDoc.ActiveDoc);
            RefreshLicenseGroup();
        }

        private void BuildLayout()
        {
            Padding = new Padding(10);

            _licenseLabel = new Label { VerticalAlignment = VerticalAlignment.Center, Wrap = WrapMode.Word };
            _licenseButton = new Button();
            // Opens the license command, the same way the command buttons run their macros.
            _licenseButton.Click += (s, e) => RhinoApp.RunScript("_rrLicense", false);

            var mainLayout = new DynamicLayout { DefaultSpacing = new Size(8, 10) };

            // licensing header, always visible
            var licenseGroup = new GroupBox
            {
                Text = "License",
                Content = new TableLayout
                {
                    Spacing = new Size(6, 0),
                    Padding = new Padding(6),
                    Rows =
                    {
                        new TableRow(new TableCell(_licenseLabel, true), _licenseButton)
                    }
                }
            };
            mainLayout.Add(licenseGroup);

            // one-click launchers for the generation and editing commands
            mainLayout.Add(CreateLauncherGroup("Rebar Generation",
                CreateCommandButton("Stirrup (rrStirrup)", "_rrStirrup"),
                CreateCommandButton("Longitudinal (rrLongitudinal)", "_rrLongitudinal"),
                CreateCommandButton("Curve to Bar (rrCurveToBar)", "_rrCurveToBar"),
                CreateCommandButton("Straight Bar (rrStraightBar)", "_rrStraightBar")));

            // Mirrors the visibility of the helper-lines layer. SyncHelperLinesCheckBox keeps it
            // in step with layer changes made elsewhere.
            _helperLinesCheckBox = new CheckBox
            {
                Text = "Show base curves (rrRebarHelperLines)",
                ToolTip = "Turns the rrRebarHelperLines layer on or off. Edit a base curve to reshape its Curve to Bar rebar."
            };
            _helperLinesCheckBox.CheckedChanged += OnHelperLinesToggled;

            mainLayout.Add(CreateLauncherGroupWithFooter("Editing", _helperLinesCheckBox,
                CreateCommandButton("Edit Rebar/Schedule (rrEdit)", "_rrEdit"),
                CreateCommandButton("Renumber (rrRenumber)", "_rrRenumber"),
                CreateCommandButton("Link Drawings (rrLink)", "_rrLink")));

            _scaleComboBox = new ComboBox
            {
                AutoComplete = true,
                ToolTip =
                    "Scale new annotations are drawn at. Each scale has its own " +
                    "\"RhinoRebar 1:N\" annotation style, so text prints the same size in " +
                    "a detail of that scale."
            };
            // Fires on every keystroke. OnScaleEdited applies the text only once
            // AnnotationScales.TryParse accepts it.
            _scaleComboBox.TextChanged += OnScaleEdited;
            // The list is rebuilt each time it opens, so scales used in the document since the
            // last opening appear.
            _scaleComboBox.DropDownOpening += (s, e) => RefreshScaleList(RhinoDoc.ActiveDoc);

            var annotationsLayout = new DynamicLayout { DefaultSpacing = new Size(6, 6) };
            annotationsLayout.AddRow(
                new Label { Text = "Drawing scale:", VerticalAlignment = VerticalAlignment.Center },
                _scaleComboBox);

            mainLayout.Add(CreateLauncherGroupWithFooter("Annotations", annotationsLayout,
                CreateCommandButton("Tag Bar (rrTag)", "_rrTag"),
                CreateCommandButton("Multi-Rebar (rrMultiRebar)", "_rrMultiRebar"),
                CreateCommandButton("Pull-Out (rrPullOut)", "_rrPullOut"),
                CreateCommandButton("Schedule (rrSchedule)", "_rrSchedule"),
                CreateCommandButton("Update Schedule (rrUpdateSchedule)", "_rrUpdateSchedule"),
                CreateCommandButton("Set Scale (rrSetScale)", "_rrSetScale")));

            _modeHeaderLabel = new Label { Text = "Defaults (No Rebar Selected)", Font = SystemFonts.Bold() };

            // The partition can be typed (TextChanged) or picked (SelectedIndexChanged). Both
            // paths end in OnPropertyEdited, and the list is refilled from the document each time
            // it opens.
            _partitionComboBox = new ComboBox { AutoComplete = true };
            _partitionComboBox.TextChanged += OnPropertyEdited;
            _partitionComboBox.SelectedIndexChanged += OnPartitionPicked;
            _partitionComboBox.DropDownOpening += (s, e) => RefreshPartitionList(RhinoDoc.ActiveDoc);

            _markTextBox = new TextBox();
            _markTextBox.TextChanged += OnPropertyEdited;

            _commentTextBox = new TextBox
            {
                PlaceholderText = "e.g. both sides",
                ToolTip = "Shown on a second line under the tag text. Leave empty for no second line."
            };
            _commentTextBox.TextChanged += OnPropertyEdited;

            // The stepper ranges here must match the Math.Clamp bounds used when values are loaded
            // in LoadFromDocumentSelection and after updates in OnPropertyEdited.
            _diameterStepper = new NumericStepper { MinValue = 6, MaxValue = 50, DecimalPlaces = 0, Increment = 2 };
            _diameterStepper.ValueChanged += OnPropertyEdited;

            _coverStepper = new NumericStepper { MinValue = 0, MaxValue = 200, DecimalPlaces = 1, Increment = 5 };
            _coverStepper.ValueChanged += OnPropertyEdited;

            _spacingStepper = new NumericStepper { MinValue = 25, MaxValue = 1000, DecimalPlaces = 0, Increment = 25 };
            _spacingStepper.ValueChanged += OnPropertyEdited;

            _quantityStepper = new NumericStepper { MinValue = 1, MaxValue = 500, DecimalPlaces = 0, Increment = 1 };
            _quantityStepper.ValueChanged += OnPropertyEdited;

            // A value of 0 marks a bar whose quantity is typed in. OnPropertyEdited and
            // ApplyEditedValue set it to 0 when the quantity is edited.
            _distributionStepper = new NumericStepper
            {
                MinValue = 0,
                MaxValue = 100000,
                DecimalPlaces = 0,
                Increment = 100,
                ToolTip =
                    "Length the bars are distributed over. Changing the spacing keeps it and " +
                    "recounts the bars.\n0 = the quantity is typed in (typing a quantity also clears the length)."
            };
            _distributionStepper.ValueChanged += OnPropertyEdited;
            _pickDistributionButton = new Button
            {
                Image = CreatePickTwoPointsIcon(),
                Width = 34,
                ToolTip = "Pick the distribution length on screen (2 points, rrDistributionLength)"
            };
            _pickDistributionButton.Click += (s, e) => RhinoApp.RunScript("_rrDistributionLength", false);
            // Puts the stepper and the pick button on one line; the stepper cell stretches and the
            // button keeps its fixed width.
            var distributionRow = new TableLayout
            {
                Spacing = new Size(4, 0),
                Rows = { new TableRow(new TableCell(_distributionStepper, true), _pickDistributionButton) }
            };

            _multiplierStepper = new NumericStepper { MinValue = 1, MaxValue = 100, DecimalPlaces = 0, Increment = 1 };
            _multiplierStepper.ValueChanged += OnPropertyEdited;

            // Applies only to section bars. For other bars the distribution length row is used
            // instead, so only one of the two rows is relevant to a given bar.
            _barLengthStepper = new NumericStepper
            {
                MinValue = 100,
                MaxValue = 50000,
                DecimalPlaces = 0,
                Increment = 100,
                ToolTip = "Length of one longitudinal bar (linear or circular layout)"
            };
            _barLengthStepper.ValueChanged += OnPropertyEdited;

            // Same range and handler for both ends; only the end named in the tooltip differs.
            _startLengthStepper = CreateLengthOffsetStepper("start");
            _endLengthStepper = CreateLengthOffsetStepper("end");

            _hookTypeDropDown = new DropDown
            {
                ToolTip = "Hooks of closed stirrups: 135° bends into the section, 90° legs run along the two sides of the corner"
            };
            // The item index is used directly as HookType and is read back through
            // (int)GetHookTypeEnum(), so the order of StirrupHookNames.Labels must match the hook
            // enum.
            foreach (var hookName in StirrupHookNames.Labels)
                _hookTypeDropDown.Items.Add(hookName);
            // Starts on the first hook so SelectedIndex is never -1 before a selection is loaded.
            _hookTypeDropDown.SelectedIndex = 0;
            _hookTypeDropDown.SelectedIndexChanged += OnPropertyEdited;

            _lengthInfoLabel = new Label { Text = "-" };

            _linkInfoLabel = new Label { Text = "-" };
            // Hidden until ShowLinkState finds that exactly one linked drawing is selected.
            _unlinkButton = new Button
            {
                Text = "Unlink",
                ToolTip = "Make this drawing a normal bar again: it is scheduled and gets its own mark",
                Visible = false
            };
            _unlinkButton.Click += OnUnlinkClicked;

            var propertyLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(8, 6),
                Padding = new Padding(6)
            };
            // The header text is replaced by ShowSelectionInfo on every load.
            propertyLayout.AddRow(_modeHeaderLabel);
            // The getter maps a null partition to "Default", so a null partition and "Default" do
            // not show as "(varies)" in the mixed check.
            propertyLayout.AddRow(FieldLabel(_partitionComboBox, "Partition", fromMaster: true, b => b.Partition ?? "Default"), _partitionComboBox);
            propertyLayout.AddRow(FieldLabel(_markTextBox, "Mark", fromMaster: true, b => b.Mark), _markTextBox);
            propertyLayout.AddRow(FieldLabel(_commentTextBox, "Comment", fromMaster: true, b => b.Comment ?? string.Empty), _commentTextBox);
            propertyLayout.AddRow(FieldLabel(_diameterStepper, "Diameter (mm)", fromMaster: true, b => b.Diameter), _diameterStepper);
            // Cover comes from the bar itself (fromMaster: false) and does not apply to
            // longitudinal bars, so those are ignored when checking for mixed values and when a
            // multi-edit is written.
            propertyLayout.AddRow(FieldLabel(_coverStepper, "Cover (mm)", fromMaster: false, b => b.Cover,
                    appliesTo: b => b.GetShapeTypeEnum() != RebarShapeType.Longitudinal),
                _coverStepper);
            propertyLayout.AddRow(FieldLabel(_spacingStepper, "Spacing (mm)", fromMaster: true, b => b.Spacing), _spacingStepper);
            propertyLayout.AddRow(FieldLabel(_quantityStepper, "Quantity", fromMaster: true, b => b.Quantity), _quantityStepper);
            // Section bars are excluded, so a selection mixing section and distributed bars
            // compares only the distributed ones.
            propertyLayout.AddRow(FieldLabel(_distributionStepper, "Distribution Length (mm)", fromMaster: true,
                    b => b.DistributionLength, appliesTo: b => !b.IsSectionBar),
                distributionRow);
            propertyLayout.AddRow(FieldLabel(_multiplierStepper, "Multiplier", fromMaster: true, b => b.Multiplier), _multiplierStepper);
            propertyLayout.AddRow(FieldLabel(_barLengthStepper, "Bar Length (mm)", fromMaster: true, b => b.BarLength,
                    appliesTo: b => b.IsSectionBar),
                _barLengthStepper);
            // Both offset rows apply only to FreeBar shapes, which IsCurveBar tests.
            propertyLayout.AddRow(FieldLabel(_startLengthStepper, "Start Length (mm)", fromMaster: false, b => b.StartLengthOffset, appliesTo: IsCurveBar), _startLengthStepper);
            propertyLayout.AddRow(FieldLabel(_endLengthStepper, "End Length (mm)", fromMaster: false, b => b.EndLengthOffset, appliesTo: IsCurveBar), _endLengthStepper);
            // Compared as the hook enum value; only stirrups take part.
            propertyLayout.AddRow(FieldLabel(_hookTypeDropDown, "Stirrup Hooks", fromMaster: false, b => b.GetHookTypeEnum(),
                    appliesTo: b => b.GetShapeTypeEnum() == RebarShapeType.Stirrup),
                _hookTypeDropDown);
            // Not registered through FieldLabel, so this row never gets the "(varies)" suffix;
            // ShowSelectionInfo writes "varies" into the value instead.
            propertyLayout.AddRow(new Label { Text = "Cutting Length:" }, _lengthInfoLabel);
            propertyLayout.AddRow(new Label { Text = "Linked:" }, _linkInfoLabel);
            // A null first cell leaves the caption column empty so the button lines up under the
            // value column.
            propertyLayout.AddRow(null, _unlinkButton);

            mainLayout.Add(new GroupBox { Text = "Rebar Properties / Defaults", Content = propertyLayout });
            mainLayout.Add(null); // vertical filler so the group boxes keep their natural height

            // Scrolls vertically when the panel is shorter than its content, while the content
            // stretches to the panel's width.
            Content = new Scrollable
            {
                ExpandContentWidth = true,
                Content = mainLayout
            };
        }

        /// <summary>
        /// The wide signed range allows both shortening (negative) and extending (positive) a base
        /// curve. The end name only changes the tooltip wording.
        /// </summary>
        private NumericStepper CreateLengthOffsetStepper(string end)
        {
            var stepper = new NumericStepper
            {
                MinValue = -100000,
                MaxValue = 100000,
                DecimalPlaces = 0,
                Increment = 10,
                ToolTip = $"Curve to bar: extends (+) or shortens (-) the base curve at its {end} " +
                          "before the bar is built. 0 = the whole curve."
            };
            stepper.ValueChanged += OnPropertyEdited;
            return stepper;
        }

        /// <summary>
        /// Serves as the AppliesTo filter of the start and end length rows, and also gates writing
        /// those offsets in OnPropertyEdited.
        /// </summary>
        private static bool IsCurveBar(RebarMetadata bar)
        {
            return bar.GetShapeTypeEnum() == RebarShapeType.FreeBar;
        }

        private static GroupBox CreateLauncherGroup(string title, params Button[] buttons)
        {
            return CreateLauncherGroupWithFooter(title, null, buttons);
        }

        /// <summary>
        /// Lays buttons out two per row in a vertical block, then adds the footer below it. For
        /// example, three buttons give rows (b0, b1) and (b2, empty); six buttons give three full
        /// rows.
        /// </summary>
        private static GroupBox CreateLauncherGroupWithFooter(string title, Control footer, params Button[] buttons)
        {
            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(6, 6),
                Padding = new Padding(6)
            };
            layout.BeginVertical();
            for (int i = 0; i < buttons.Length; i += 2)
                layout.AddRow(buttons[i], i + 1 < buttons.Length ? buttons[i + 1] : null);
            layout.EndVertical();
            if (footer != null)
                layout.AddRow(footer);
            return new GroupBox { Text = title, Content = layout };
        }

        /// <summary>
        /// "Pick on screen" icon for the distribution length: two red pick points joined by a
        /// dashed line -> pick the length over existing geometry.
        /// </summary>
        private static Bitmap CreatePickTwoPointsIcon()
        {
            // A 30x16 RGBA bitmap, cleared to transparent so it blends with the button background.
            var icon = new Bitmap(30, 16, PixelFormat.Format32bppRgba);
            using (var g = new Graphics(icon))
            {
                g.Clear(Colors.Transparent);
                g.AntiAlias = true;
                g.DrawLine(new Pen(Colors.Gray, 1f) { DashStyle = DashStyles.Dash }, 4, 12, 13, 4);
                g.FillEllipse(Colors.Red, 1, 9, 6, 6);
                g.FillEllipse(Colors.Red, 10, 1, 6, 6);
                g.DrawText(new Font(SystemFont.Bold, 7f), SystemColors.ControlText, 17, 2, "x2");
            }
            return icon;
        }

        // ---- licensing -------------------------------------------------------------------

        private void RefreshLicenseGroup()
        {
            // Also subscribed to LicenseManager.LicenseChanged. The label turns green when
            // licensed, orange during a trial and red otherwise, and the button caption switches
            // between Manage and Activate.
            bool licensed = LicenseManager.IsLicensed;
            _licenseLabel.Text = LicenseManager.StatusText();
            _licenseLabel.TextColor = licensed
                ? Colors.DarkGreen
                : LicenseManager.IsInTrial ? Colors.DarkOrange : Colors.DarkRed;
            _licenseButton.Text = licensed ? "Manage..." : "Activate...";
        }

        /// <summary>
        /// Each button runs its macro with echo off, so the command starts as if it had been typed.
        /// </summary>
        private Button CreateCommandButton(string caption, string macro)
        {
            var button = new Button { Text = caption };
            button.Click += (s, e) => RhinoApp.RunScript(macro, false);
            return button;
        }

        /// <summary>
        /// Registers the row for the control and returns the caption label to place in the layout.
        /// Without appliesTo the row applies to every bar, and registering the same control twice
        /// keeps the last row.
        /// </summary>
        private Label FieldLabel(Control control, string caption, bool fromMaster,
            Func<RebarMetadata, object> value, Func<RebarMetadata, bool> appliesTo = null)
        {
            var row = new FieldRow
            {
                Label = new Label { Text = caption + ":" },
                Caption = caption,
                FromMaster = fromMaster,
                Value = value,
                AppliesTo = appliesTo ?? (_ => true),
            };
            _fieldRows[control] = row;
            return row.Label;
        }

        /// <summary>True if the selected bars disagree on the row's value.</summary>
        private bool IsMixed(Control control)
        {
            // A single bar or the defaults are never mixed. Bars the row does not apply to are
            // left out of the comparison. For example, three bars with diameters 12, 12 and 16
            // give two distinct values, so the diameter row shows "(varies)".
            var row = _fieldRows[control];
            return _selectedBars.Count > 1 &&
                   _selectedBars.Where(row.AppliesTo).Select(row.Value).Distinct().Count() > 1;
        }

        /// <summary>The first selected bar the row applies to.</summary>
        private RebarMetadata FirstWith(Control control) =>
            _selectedBars.FirstOrDefault(_fieldRows[control].AppliesTo);

        private void ShowSelectionInfo()
        {
            // The three branches are multi-selection, one bar, and defaults; _selectedMetadata is
            // null only in the last.
            if (_selectedBars.Count > 1)
            {
                _modeHeaderLabel.Text = $"Selected: {_selectedBars.Count} rebars";
                // Lengths are formatted to one decimal before Distinct, so 1234.56 and 1234.61
                // both become "1234.6 mm" and count as one length.
                var lengths = _selectedBars.Select(b => $"{b.TotalLength:0.0} mm").Distinct().ToList();
                _lengthInfoLabel.Text = lengths.Count == 1 ? lengths[0] : "varies";
            }
            else if (_selectedMetadata != null)
            {
                _modeHeaderLabel.Text = $"Selected: {_selectedMetadata.ShapeType} [Mark {_selectedMetadata.Mark}]";
                _lengthInfoLabel.Text = $"{_selectedMetadata.TotalLength:0.0} mm";
            }
            else
            {
                _modeHeaderLabel.Text = "Defaults (No Rebar Selected)";
                _lengthInfoLabel.Text = "-";
            }

            // Runs after every load, so a label goes back to its plain caption once the selection
            // agrees again.
            foreach (var pair in _fieldRows)
                pair.Value.Label.Text = pair.Value.Caption + (IsMixed(pair.Key) ? " (varies):" : ":");
        }

        private void OnDocumentSelectionChanged(RhinoDoc doc)
        {
            // A click fires SelectionChanged several times (deselect, result of the command, etc.).
            // Merge into a single reload, and update only the header/values of the panel instead
            // of recreating all the controls.
            if (_selectionReloadQueued)
                return;
            // The flag is cleared inside the callback before the reload runs. A selection change
            // raised during the reload therefore queues one more reload rather than being lost.
            _selectionReloadQueued = true;
            Application.Instance.AsyncInvoke(() =>
            {
                _selectionReloadQueued = false;
                LoadFromDocumentSelection(doc);
            });
        }

        private void OnLayersChanged(RhinoDoc doc)
        {
            // Layer edits can change the helper layer's visibility and, by way of the annotation
            // styles, the current scale, so both controls are re-synced once the event has
            // finished.
            Application.Instance.AsyncInvoke(() =>
            {
                SyncHelperLinesCheckBox(RhinoDoc.ActiveDoc);
                SyncScaleComboBox(RhinoDoc.ActiveDoc);
            });
        }

        private void OnCurrentScaleChanged(RhinoDoc doc)
        {
            Application.Instance.AsyncInvoke(() => SyncScaleComboBox(RhinoDoc.ActiveDoc));
        }

        private void SyncScaleComboBox(RhinoDoc doc)
        {
            // Builds the same "1:N" text that RefreshScaleList puts in the list, so a plain text
            // comparison finds an unchanged value.
            string label = "1:" + AnnotationScales.Format(AnnotationScales.GetCurrentScale(doc));
            // Skips the write while the combo has focus, so the user's typing is not replaced
            // mid-edit; the next sync after focus leaves fills it in.
            if (_scaleComboBox.Text == label || _scaleComboBox.HasFocus) return;

            _isSyncingScale = true;
            try { _scaleComboBox.Text = label; }
            finally { _isSyncingScale = false; }
        }

        private void RefreshScaleList(RhinoDoc doc)
        {
            // Built in numeric order, so a typed "25" lands next to "1:20" and "1:50" instead of
            // after "1:200". The typed text itself is kept (the user may be mid-edit).
            string typed = _scaleComboBox.Text;
            // The SortedSet drops scales that appear in both sources and orders them numerically.
            // For example, 20, 25, 50 and 200 are listed in that order, whatever their string
            // order.
            var sorted = new SortedSet<double>(AnnotationScales.CommonScales);
            foreach (double s in AnnotationScales.DocumentScales(doc))
                sorted.Add(s);

            _isSyncingScale = true;
            try
            {
                _scaleComboBox.Items.Clear();
                foreach (double s in sorted)
                    _scaleComboBox.Items.Add("1:" + AnnotationScales.Format(s));
                // Clearing the items can change the text, so the user's typed text is put back
                // under the guard flag.
                _scaleComboBox.Text = typed;
            }
            finally { _isSyncingScale = false; }
        }

        private void OnScaleEdited(object sender, EventArgs e)
        {
            if (_isSyncingScale) return;
            // Text that does not parse, such as a partial entry, leaves the current scale
            // unchanged.
            if (AnnotationScales.TryParse(_scaleComboBox.Text, out double scale))
                AnnotationScales.SetCurrentScale(RhinoDoc.ActiveDoc, scale);
        }

        private void SyncHelperLinesCheckBox(RhinoDoc doc)
        {
            bool visible = LayerManager.IsHelperLinesVisible(doc);
            // Writing the same value is skipped, so no CheckedChanged event is raised when nothing
            // changed.
            if (_helperLinesCheckBox.Checked == visible) return;

            _isSyncingHelperLines = true;
            try { _helperLinesCheckBox.Checked = visible; }
            finally { _isSyncingHelperLines = false; }
        }

        private void OnHelperLinesToggled(object sender, EventArgs e)
        {
            if (_isSyncingHelperLines) return;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Checked is a nullable bool, so an indeterminate state counts as hidden. The re-sync
            // afterwards shows the layer's actual state, even if setting it did not take effect.
            LayerManager.SetHelperLinesVisible(doc, _helperLinesCheckBox.Checked == true);
            SyncHelperLinesCheckBox(doc);
        }

        private void OnDefaultsEditedByCommand()
        {
            Application.Instance.AsyncInvoke(() =>
            {
                // Reloads only in defaults mode; while a bar is selected, the shown values come
                // from that bar and not from the defaults.
                if (_selectedMetadata == null) LoadFromDocumentSelection(RhinoDoc.ActiveDoc);
            });
        }

        private void LoadFromDocumentSelection(RhinoDoc doc)
        {
            // The flag is reset in finally, so an exception while reading the selection cannot
            // leave the panel ignoring every later edit.
            _isLoadingSelection = true;
            try
            {
                _selectedBars.Clear();
                if (doc != null)
                {
                    // Several selected objects can carry the same RebarGroupId; only the first of
                    // them is kept, so a group counts once.
                    var seen = new HashSet<Guid>();
                    foreach (RhinoObject obj in doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false))
                    {
                        if (!RebarMetadata.TryReadFrom(obj, out var md) || !seen.Add(md.RebarGroupId)) continue;
                        _selectedBars.Add(md.Clone());
                    }
                }

                _selectedMetadata = _selectedBars.FirstOrDefault();
                // Fallback chain: the first selected bar, then the plugin defaults, then a fresh
                // RebarMetadata when the plugin instance is null.
                var shown = _selectedMetadata ?? RhinoRebarPlugin.Instance?.DefaultMetadata ?? new RebarMetadata();

                ShowSelectionInfo();

                // Mixed values show as empty text rather than one bar's value, so nothing is
                // written until the user types.
                _partitionComboBox.Text = IsMixed(_partitionComboBox) ? string.Empty : shown.Partition ?? "Default";
                _markTextBox.Text = IsMixed(_markTextBox) ? string.Empty : shown.Mark ?? "1";
                // Reads from _selectedMetadata rather than shown, so defaults mode always shows an
                // empty comment; OnPropertyEdited does not write Comment into the defaults either.
                _commentTextBox.Text = IsMixed(_commentTextBox) ? string.Empty : _selectedMetadata?.Comment ?? string.Empty;
                // Each value is clamped to its stepper's range, so stored values outside that
                // range are shown at the nearest bound.
                _diameterStepper.Value = Math.Clamp(shown.Diameter, 6, 50);
                // Taken from the first bar the cover row applies to, so a selection that begins
                // with a longitudinal bar shows a stirrup's cover instead.
                _coverStepper.Value = Math.Clamp((FirstWith(_coverStepper) ?? shown).Cover, 0, 200);
                _spacingStepper.Value = Math.Clamp(shown.Spacing, 25, 1000);
                _quantityStepper.Value = Math.Clamp(shown.Quantity, 1, 500);

                var firstDistribution = FirstWith(_distributionStepper);
                // The stepper is enabled only if at least one selected bar is distributed and
                // unlinked, which also disables it in defaults mode.
                bool distributionBars = _selectedBars.Any(b => !b.IsSectionBar && !b.IsLinked);
                _distributionStepper.Value = firstDistribution != null
                    ? Math.Clamp(firstDistribution.DistributionLength, 0, 100000)
                    : 0.0;
                _distributionStepper.Enabled = distributionBars;
                // Picking on screen is offered only for a single selection, because the pick
                // command works on one length.
                _pickDistributionButton.Enabled = distributionBars && _selectedBars.Count == 1;
                _multiplierStepper.Value = Math.Clamp(shown.Multiplier, 1, 100);
                var barForLength = FirstWith(_barLengthStepper) ?? shown;
                // A bar length of 0 or less is shown as 3000.
                double length = barForLength.BarLength > 0 ? barForLength.BarLength : 3000;
                _barLengthStepper.Value = Math.Clamp(length, 100, 50000);
                // Enabled in defaults mode, or when the selection holds an unlinked section bar.
                _barLengthStepper.Enabled = _selectedMetadata == null ||
                                            _selectedBars.Any(b => b.IsSectionBar && !b.IsLinked);
                var firstCurveBar = FirstWith(_startLengthStepper);
                _startLengthStepper.Value = Math.Clamp(firstCurveBar?.StartLengthOffset ?? 0, -100000, 100000);
                _endLengthStepper.Value = Math.Clamp(firstCurveBar?.EndLengthOffset ?? 0, -100000, 100000);
                _startLengthStepper.Enabled = firstCurveBar != null;
                _endLengthStepper.Enabled = firstCurveBar != null;
                // The dropdown index is set straight from the enum value, which relies on the item
                // order set up in BuildLayout.
                _hookTypeDropDown.SelectedIndex = (int)(FirstWith(_hookTypeDropDown) ?? shown).GetHookTypeEnum();
                _hookTypeDropDown.Enabled = _selectedMetadata == null ||
                                            _selectedBars.Any(b => b.GetShapeTypeEnum() == RebarShapeType.Stirrup);

                // Must run after the values are set, because it overrides the Enabled state of
                // several rows.
                ShowLinkState(doc);
            }
            finally
            {
                _isLoadingSelection = false;
            }
        }

        /// <summary>Link readout for the selection: master/drawing and the rows a drawing overrides.</summary>
        private void ShowLinkState(RhinoDoc doc)
        {
            bool many = _selectedBars.Count > 1;
            bool isDrawing = !many && _selectedMetadata != null && _selectedMetadata.IsLinked;
            // True when at least one bar is selected and every selected bar is linked. It disables
            // the partition, mark, comment, diameter, spacing, quantity and multiplier rows below.
            bool isMaster = _selectedBars.Count > 0 && _selectedBars.All(b => b.IsLinked);

            if (many)
            {
                int drawings = _selectedBars.Count(b => b.IsLinked);
                _linkInfoLabel.Text = drawings > 0
                    ? $"{drawings} of {_selectedBars.Count} are linked drawings"
                    : "-";
            }
            else if (isDrawing)
            {
                // When FindMaster returns null, the label falls back to the drawing's own mark.
                var master = RebarLinks.FindMaster(doc, _selectedMetadata);
                _linkInfoLabel.Text = master != null
                    ? $"Linked to [{master.Mark}]"
                    : $"Linked to [{_selectedMetadata.Mark}] (master not in the model)";
            }
            else if (_selectedMetadata != null && doc != null)
            {
                // Counts the linked drawings that share this bar's RebarGroupId.
                int drawings = RebarLinks.FindRepresentations(doc, _selectedMetadata.RebarGroupId).Count;
                _linkInfoLabel.Text = drawings > 0
                    ? $"Master of {drawings} linked drawing(s)"
                    : "-";
            }
            else
            {
                _linkInfoLabel.Text = "-";
            }

            _unlinkButton.Visible = isDrawing;
            _partitionComboBox.Enabled = !isMaster;
            // Mark is also disabled for a multi-selection; ApplyEditedValue has no mark branch.
            _markTextBox.Enabled = !isMaster && !many;
            // Disabled in defaults mode, matching OnPropertyEdited, which writes Comment only to a
            // selected bar.
            _commentTextBox.Enabled = _selectedMetadata != null && !isMaster;
            _diameterStepper.Enabled = !isMaster;
            _spacingStepper.Enabled = !isMaster;
            _quantityStepper.Enabled = !isMaster;
            _multiplierStepper.Enabled = !isMaster;
            // Enabled in defaults mode, or if any selected bar is not longitudinal.
            _coverStepper.Enabled = _selectedMetadata == null ||
                                    _selectedBars.Any(b => b.GetShapeTypeEnum() != RebarShapeType.Longitudinal);
        }

        private void OnUnlinkClicked(object sender, EventArgs e)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Only a single selected, linked drawing can be unlinked; this mirrors the button's
            // visibility.
            if (doc == null || _selectedMetadata == null || !_selectedMetadata.IsLinked) return;

            // Groups the unlink into one undo step. EndUndoRecord is called only when
            // BeginUndoRecord returned a nonzero id.
            uint undoRecord = doc.BeginUndoRecord("Unlink RhinoRebar Drawing");
            try
            {
                RebarLinks.Unlink(doc, _selectedMetadata);
            }
            finally
            {
                if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
            }

            RhinoApp.WriteLine("RhinoRebar: the drawing is now bar [" + _selectedMetadata.Mark + "].");
            doc.Views.Redraw();
            // Reloads from the document so the link readout, the button and the enabled rows show
            // the bar's new state.
            LoadFromDocumentSelection(doc);
        }

        private void RefreshPartitionList(RhinoDoc doc)
        {
            // Keeps the previous flag value, so a refresh that happens during a load does not
            // clear the flag before the load ends.
            bool wasLoading = _isLoadingSelection;
            _isLoadingSelection = true;
            try
            {
                string typedText = _partitionComboBox.Text;
                var partitions = doc != null
                    ? CmdRebarSchedule.DocumentPartitions(doc)
                    : new List<string>();
                // "Default" is always offered, first in the list, even when no bar in the document
                // uses it yet.
                if (!partitions.Contains("Default"))
                    partitions.Insert(0, "Default");

                _partitionComboBox.Items.Clear();
                foreach (string name in partitions)
                    _partitionComboBox.Items.Add(new ListItem { Text = name, Key = name });
                // Clearing the items can reset the text, so the user's typed text is put back.
                _partitionComboBox.Text = typedText;
            }
            finally
            {
                _isLoadingSelection = wasLoading;
            }
        }

        /// <summary>
        /// A row of the dropdown is being clicked. Handles the picked row directly so the value
        /// is applied even if the text box's TextChanged no longer fires.
        /// </summary>
        private void OnPartitionPicked(object sender, EventArgs e)
        {
            string partition = (_partitionComboBox.SelectedValue as ListItem)?.Text;
            RebarMetadata target = _selectedMetadata ?? RhinoRebarPlugin.Instance?.DefaultMetadata;
            // Returns during loads, when nothing is picked, when there is no target, or when the
            // pick would change nothing.
            if (_isLoadingSelection || partition == null || target == null ||
                !PartitionDiffers(target, partition))
                return;

            // Setting Text can raise TextChanged, which already applies the partition through
            // OnPropertyEdited. The second PartitionDiffers check then returns false, so the value
            // is not applied twice.
            _partitionComboBox.Text = partition;
            if (PartitionDiffers(target, partition))
                OnPropertyEdited(_partitionComboBox, e);
        }

        private bool PartitionDiffers(RebarMetadata target, string partition)
        {
            // One bar or the defaults: compares the target directly. Multi-selection: true if any
            // unlinked bar has another partition, since linked drawings are skipped when the
            // change is written.
            return _selectedBars.Count <= 1
                ? target.Partition != partition
                : _selectedBars.Any(b => !b.IsLinked && b.Partition != partition);
        }

        /// <summary>True for the defaults and for stirrups, the only bars with a hook type.</summary>
        private static bool HasHookType(RebarMetadata selected) =>
            selected == null || selected.GetShapeTypeEnum() == RebarShapeType.Stirrup;

        private void OnPropertyEdited(object sender, EventArgs e)
        {
            // Ignores change events raised by the panel's own writes.
            if (_isLoadingSelection) return;

            // A multi-selection writes only the edited field to each bar; the single-bar path
            // below writes every field.
            if (_selectedBars.Count > 1)
            {
                ApplyToSelectedBars(sender as Control);
                return;
            }

            // Edits the selected bar's copy, or the plugin defaults directly when nothing is
            // selected.
            RebarMetadata bar = _selectedMetadata ?? RhinoRebarPlugin.Instance?.DefaultMetadata;
            if (bar == null) return;

            // A blank partition becomes "Default" and a blank mark becomes "1", so a bar never
            // ends up without either.
            bar.Partition = string.IsNullOrWhiteSpace(_partitionComboBox.Text) ? "Default" : _partitionComboBox.Text.Trim();
            bar.Mark = string.IsNullOrWhiteSpace(_markTextBox.Text) ? "1" : _markTextBox.Text.Trim();
            if (_selectedMetadata != null)
                bar.Comment = _commentTextBox.Text?.Trim() ?? string.Empty;
            // The diameter is stored as a whole number; the stepper has no decimals anyway.
            bar.Diameter = (int)Math.Round(_diameterStepper.Value);
            bar.Cover = _coverStepper.Value;
            bar.Spacing = _spacingStepper.Value;
            bar.Quantity = Math.Max(1, (int)Math.Round(_quantityStepper.Value));
            if (_selectedMetadata != null && !_selectedMetadata.IsSectionBar)
            {
                // Distributed bars: whichever of the two is typed in is the driver, and the
                // other one follows.
                if (sender == _distributionStepper)
                    bar.DistributionLength = Math.Max(0, _distributionStepper.Value);
                else if (sender == _quantityStepper)
                    bar.DistributionLength = 0;
                bar.ApplyDistributionLength();
            }
            bar.Multiplier = Math.Max(1, (int)Math.Round(_multiplierStepper.Value));
            // BarLength is written only for section bars and the defaults, the cases where the row
            // is enabled.
            if (_selectedMetadata == null || _selectedMetadata.IsSectionBar)
                bar.BarLength = _barLengthStepper.Value;
            // An index of -1 means nothing is chosen, and the stored hook type is kept.
            if (HasHookType(_selectedMetadata) && _hookTypeDropDown.SelectedIndex >= 0)
                bar.HookType = _hookTypeDropDown.SelectedIndex;
            if (_selectedMetadata != null && IsCurveBar(_selectedMetadata))
            {
                bar.StartLengthOffset = _startLengthStepper.Value;
                bar.EndLengthOffset = _endLengthStepper.Value;
            }

            // Defaults mode has no document object to update, so other listeners are told through
            // the plugin event instead.
            if (_selectedMetadata == null)
                RhinoRebarPlugin.Instance?.RaiseDefaultsEditedInPanel();

            // When the update succeeds, the values it derives are written back into the controls
            // under the loading flag, so those writes do not re-enter this handler.
            if (_selectedMetadata != null && RhinoDoc.ActiveDoc != null &&
                RebarUpdater.UpdateRebarObject(RhinoDoc.ActiveDoc, _selectedMetadata))
            {
                // The update may recalculate cutting length, quantity, distribution length and mark.
                _isLoadingSelection = true;
                try
                {
                    _modeHeaderLabel.Text = $"Selected: {_selectedMetadata.ShapeType} [Mark {_selectedMetadata.Mark}]";
                    _lengthInfoLabel.Text = $"{_selectedMetadata.TotalLength:0.0} mm";
                    _quantityStepper.Value = Math.Clamp(_selectedMetadata.Quantity, 1, 500);
                    if (!_selectedMetadata.IsSectionBar)
                        _distributionStepper.Value = Math.Clamp(_selectedMetadata.DistributionLength, 0, 100000);
                    // The mark is written only when it differs, which avoids a needless
                    // TextChanged event.
                    if (_markTextBox.Text != _selectedMetadata.Mark)
                        _markTextBox.Text = _selectedMetadata.Mark;
                }
                finally
                {
                    _isLoadingSelection = false;
                }
            }
        }

        /// <summary>
        /// Edits a multi-bar selection: each changed field goes to every selected bar that has
        /// it, in a single undo record. Rows taken from the master skip linked drawings.
        /// </summary>
        private void ApplyToSelectedBars(Control edited)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Controls that are not registered in _fieldRows are ignored.
            if (doc == null || edited == null || !_fieldRows.TryGetValue(edited, out var row)) return;
            // In a multi-edit a blank partition is ignored rather than turned into "Default", so
            // clearing the box mid-edit does not reset every bar.
            if (edited == _partitionComboBox && string.IsNullOrWhiteSpace(_partitionComboBox.Text)) return;

            // All bars change in one undo step; each update passes recordUndo: false so it does
            // not open its own record.
            uint undoRecord = doc.BeginUndoRecord("Update RhinoRebar");
            try
            {
                foreach (var bar in _selectedBars)
                {
                    // Skips bars the field does not apply to, and skips linked drawings for rows
                    // taken from the master.
                    if (!row.AppliesTo(bar) || (row.FromMaster && bar.IsLinked)) continue;
                    ApplyEditedValue(edited, bar);
                    RebarUpdater.UpdateRebarObject(doc, bar, recordUndo: false);
                }
            }
            finally
            {
                if (undoRecord > 0) doc.EndUndoRecord(undoRecord);
            }

            _isLoadingSelection = true;
            try
            {
                ShowSelectionInfo();
                // Quantity is refreshed from the first bar, because updating a spacing or a
                // distribution length may have recounted the bars.
                if (edited != _quantityStepper) // the update may have recounted the bars
                    _quantityStepper.Value = Math.Clamp(_selectedMetadata.Quantity, 1, 500);
            }
            finally
            {
                _isLoadingSelection = false;
            }
        }

        private void ApplyEditedValue(Control edited, RebarMetadata bar)
        {
            // Writes only the field of the edited control, so each bar's other values stay as they
            // were.
            if (edited == _partitionComboBox) bar.Partition = _partitionComboBox.Text.Trim();
            else if (edited == _commentTextBox) bar.Comment = _commentTextBox.Text?.Trim() ?? string.Empty;
            else if (edited == _diameterStepper) bar.Diameter = (int)Math.Round(_diameterStepper.Value);
            else if (edited == _coverStepper) bar.Cover = _coverStepper.Value;
            else if (edited == _spacingStepper) bar.Spacing = _spacingStepper.Value;
            else if (edited == _quantityStepper)
            {
                bar.Quantity = Math.Max(1, (int)Math.Round(_quantityStepper.Value));
                // A chosen quantity overrides the length it was derived from.
                if (!bar.IsSectionBar) bar.DistributionLength = 0;
            }
            else if (edited == _distributionStepper)
                bar.DistributionLength = Math.Max(0, _distributionStepper.Value);
            else if (edited == _multiplierStepper) bar.Multiplier = Math.Max(1, (int)Math.Round(_multiplierStepper.Value));
            else if (edited == _barLengthStepper) bar.BarLength = _barLengthStepper.Value;
            else if (edited == _hookTypeDropDown) { if (_hookTypeDropDown.SelectedIndex >= 0) bar.HookType = _hookTypeDropDown.SelectedIndex; }
            else if (edited == _startLengthStepper) bar.StartLengthOffset = _startLengthStepper.Value;
            else if (edited == _endLengthStepper) bar.EndLengthOffset = _endLengthStepper.Value;
        }
    }
}
