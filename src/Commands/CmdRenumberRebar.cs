/*
 * Renumbers bar marks with options from a modal Eto dialog. It first resolves the active partition
 * so the dialog can preselect it, then asks for partition, start number and two sort orders, and
 * passes them to MarkManager.Renumber inside one undo record. The three static fields carry the
 * last accepted dialog values into the next run of the session, because they seed the stepper and
 * both order drop-downs. A cancelled dialog returns before they are written, so they keep their
 * old values. The count that Renumber returns picks the message, and zero is reported as marks
 * already in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using RhinoRebar.Core;
using RhinoRebar.Licensing;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Renumbers bar marks within a partition (or all partitions) after splitting or deleting leaves gaps or
    /// out-of-order numbers. The start number and ordering are remembered between runs.
    /// </summary>
    public class CmdRenumberRebar : LicensedCommand
    {
        public override string EnglishName => "rrRenumber";

        /// <summary>
        /// Static, so these values last for the session rather than being stored in the document.
        /// </summary>
        private static int _startNumber = 1;
        private static bool _diameterDescending;
        private static bool _lengthDescending;

        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            // Falls back to "Default" when the plugin instance or its default metadata is null;
            // the resolved name is only the dialog's preselection.
            string active = RebarMetadata.ResolveActivePartition(doc, RhinoRebarPlugin.Instance?.DefaultMetadata?.Partition ?? "Default");
            RenumberSettings settings = ShowDialog(doc, active);
            if (settings == null)
            {
                return Result.Cancel;
            }

            // Remember for the next run.
            _startNumber = settings.StartNumber;
            _diameterDescending = settings.DiameterDescending;
            _lengthDescending = settings.LengthDescending;

            // The undo record is opened only after the dialog, so a cancelled run adds no undo
            // step.
            uint undoRecordSerialNumber = doc.BeginUndoRecord("Renumber RhinoRebar Marks");
            int renumbered;
            try
            {
                renumbered = MarkManager.Renumber(doc, settings.Partition, settings.StartNumber,
                                                  settings.DiameterDescending, settings.LengthDescending);
            }
            finally
            {
                // Only a nonzero serial is ended; the finally closes the record even if Renumber
                // throws.
                if (undoRecordSerialNumber > 0)
                {
                    doc.EndUndoRecord(undoRecordSerialNumber);
                }
            }

            doc.Views.Redraw();

            // "*" is the key of the All partitions item; for example, partition Slab prints 'Slab'
            // and "*" prints all partitions.
            string scope = settings.Partition == "*" ? "all partitions" : "'" + settings.Partition + "'";
            RhinoApp.WriteLine(renumbered == 0
                ? "RhinoRebar: marks in " + scope + " are already in order."
                : $"RhinoRebar: renumbered {renumbered} bar(s) in {scope}.");
            return Result.Success;
        }

        /// <summary>Dialog with partition, start number and the two ordering keys. Returns null on cancel.</summary>
        private static RenumberSettings ShowDialog(RhinoDoc doc, string defaultPartition)
        {
            // The "*" entry is always added first, ahead of the document's partition names.
            List<string> partitions = CmdRebarSchedule.DocumentPartitions(doc);
            var partitionBox = new DropDown();
            partitionBox.Items.Add(new ListItem { Text = "All partitions (*)", Key = "*" });
            foreach (string name in partitions)
            {
                partitionBox.Items.Add(new ListItem { Text = name, Key = name });
            }
            // Preselects the resolved partition if the document has it, else the first document
            // partition, else "*". For example, active Wall with partitions A and B selects A.
            partitionBox.SelectedKey = partitions.Contains(defaultPartition) ? defaultPartition
                : partitions.Count > 0 ? partitions[0] : "*";

            // Range 1 to 9999 with no decimals, so the int cast in the click handler loses
            // nothing.
            var startBox = new NumericStepper { MinValue = 1, MaxValue = 9999, DecimalPlaces = 0, Increment = 1, Value = _startNumber };
            DropDown diameterBox = OrderDropDown(_diameterDescending);
            DropDown lengthBox = OrderDropDown(_lengthDescending);

            var dialog = new Dialog<RenumberSettings>
            {
                Title = "Renumber Rebar",
                Padding = 10,
                Resizable = false
            };
            var renumberBtn = new Button { Text = "Renumber" };
            var cancelBtn = new Button { Text = "Cancel" };
            // The settings object is built only here. Index 1 is the second entry OrderDropDown
            // adds, "Biggest to smallest", so it maps to descending. A null selected key falls
            // back to "*".
            renumberBtn.Click += (s, e) => dialog.Close(new RenumberSettings
            {
                Partition = partitionBox.SelectedKey ?? "*",
                StartNumber = (int)startBox.Value,
                DiameterDescending = diameterBox.SelectedIndex == 1,
                LengthDescending = lengthBox.SelectedIndex == 1
            });
            // Closing with null makes ShowModal return null, which RunLicensedCommand treats as
            // cancel; AbortButton routes Escape to this button.
            cancelBtn.Click += (s, e) => dialog.Close(null);
            dialog.DefaultButton = renumberBtn;
            dialog.AbortButton = cancelBtn;

            var layout = new DynamicLayout { DefaultSpacing = new Size(8, 8) };
            layout.AddRow(new Label { Text = "Partition:" }, partitionBox);
            layout.AddRow(new Label { Text = "Start number:" }, startBox);
            // The numbered labels show the order of the keys: diameter first, then bar length.
            layout.AddRow(new Label { Text = "1. Diameter:" }, diameterBox);
            layout.AddRow(new Label { Text = "2. Bar length:" }, lengthBox);
            layout.AddSeparateRow(null, renumberBtn, cancelBtn);
            dialog.Content = layout;

            return dialog.ShowModal(RhinoEtoApp.MainWindow);
        }

        /// <summary>
        /// Index 0 is ascending and 1 is descending; the click handler relies on this item order.
        /// </summary>
        private static DropDown OrderDropDown(bool descending)
        {
            var dropDown = new DropDown();
            dropDown.Items.Add("Smallest to biggest");
            dropDown.Items.Add("Biggest to smallest");
            dropDown.SelectedIndex = descending ? 1 : 0;
            return dropDown;
        }

        /// <summary>
        /// Carries the dialog values back to the command; a null instance stands for cancel.
        /// </summary>
        private sealed class RenumberSettings
        {
            public string Partition;
            public int StartNumber;
            public bool DiameterDescending;
            public bool LengthDescending;
        }
    }
}
