/*
 * Asks for a partition name on the command line. It loops so that the ChooseFromList option can
 * open a dialog and come back to the prompt when that dialog is cancelled. Enter or blank input
 * gives the default, typed text is trimmed and returned as is, and "*" passes through as an
 * ordinary string. Any other getter result returns null, with cancelResult set to the getter's
 * result; every other path leaves it as Cancel.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// The command-line partition prompt shared by the schedule commands: the typed partition, or a list of
    /// every partition in the document including the virtual '*' entry for all of them.
    /// </summary>
    internal static class PartitionPrompt
    {
        /// <param name="cancelResult">The result to return from the command when no partition is chosen.</param>
        public static string Ask(RhinoDoc doc, string prompt, string defaultPartition, out Result cancelResult)
        {
            cancelResult = Result.Cancel;
            // A new getter is built on each pass, so the list option is added once per prompt.
            while (true)
            {
                var gs = new GetString();
                gs.SetCommandPrompt(prompt + " ('*' for all) <" + defaultPartition + ">");
                gs.SetDefaultString(defaultPartition);
                gs.AcceptNothing(true);
                int listOption = gs.AddOption("ChooseFromList");
                GetResult r = gs.Get();
                if (r == GetResult.Option && gs.OptionIndex() == listOption)
                {
                    // Cancelling the list returns to the prompt.
                    string chosen = ChooseFromList(doc, defaultPartition);
                    if (chosen != null)
                    {
                        return chosen;
                    }

                    continue;
                }

                if (r == GetResult.Nothing)
                {
                    return defaultPartition;
                }

                if (r == GetResult.String)
                {
                    // For example, "  B2 " returns B2, and whitespace-only input returns the
                    // default.
                    string typed = gs.StringResult()?.Trim();
                    return string.IsNullOrEmpty(typed) ? defaultPartition : typed;
                }

                // Reached on results such as Escape.
                cancelResult = gs.CommandResult();
                return null;
            }
        }

        /// <summary>The partition list dialog. Returns null on cancel.</summary>
        private static string ChooseFromList(RhinoDoc doc, string current)
        {
            List<string> partitions = CmdRebarSchedule.DocumentPartitions(doc);
            var dropDown = new DropDown();
            dropDown.Items.Add(new ListItem { Text = "All partitions (*)", Key = "*" });
            foreach (string name in partitions)
            {
                dropDown.Items.Add(new ListItem { Text = name, Key = name });
            }
            // A current value of "*" stays selected. An unknown name falls to the first document
            // partition, or to "*" when the document has none.
            dropDown.SelectedKey = current == "*" || partitions.Contains(current) ? current
                : partitions.Count > 0 ? partitions[0] : "*";

            var dialog = new Dialog<string>
            {
                Title = "Choose Partition",
                Padding = 10,
                Resizable = false
            };
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel" };
            // A null selected key closes like cancel, so Ask shows the prompt again.
            ok.Click += (s, e) => dialog.Close(dropDown.SelectedKey);
            cancel.Click += (s, e) => dialog.Close(null);
            dialog.DefaultButton = ok;
            dialog.AbortButton = cancel;

            var layout = new DynamicLayout { DefaultSpacing = new Size(8, 8) };
            layout.AddRow(new Label { Text = "Partition:" }, dropDown);
            layout.AddSeparateRow(null, ok, cancel);
            dialog.Content = layout;

            return dialog.ShowModal(RhinoEtoApp.MainWindow);
        }
    }
}
