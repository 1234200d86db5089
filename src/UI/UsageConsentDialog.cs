/*
 * Shows UsageAnalytics.ConsentText in a resizable, read-only text area and asks whether to send
 * usage data. Ask opens the dialog modally over the Rhino main window and returns the result
 * passed to Close: true from the yes button and false from the no button.
 */
using Eto.Drawing;
using Eto.Forms;
using RhinoRebar.Analytics;

namespace RhinoRebar.UI
{
    public class UsageConsentDialog : Dialog<bool>
    {
        public static bool Ask()
        {
            using var dialog = new UsageConsentDialog();
            // The using declaration disposes the dialog once ShowModal has returned the choice.
            return dialog.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);
        }

        public UsageConsentDialog()
        {
            Title = "RhinoRebar usage data";
            Padding = new Padding(12);
            Resizable = true;
            MinimumSize = new Size(480, 360);

            var explanation = new TextArea
            {
                Text = UsageAnalytics.ConsentText,
                ReadOnly = true,
                Wrap = true,
                Size = new Size(540, 300),
            };

            var yesButton = new Button { Text = "Yes, send usage data" };
            yesButton.Click += (s, e) => Close(true);

            var noButton = new Button { Text = "No, thanks" };
            noButton.Click += (s, e) => Close(false);
            // As the abort button, pressing Escape closes the dialog the same way as "No, thanks",
            // with false.
            AbortButton = noButton;

            // The explanation row scales in height on resize, and the empty scaling cell pushes
            // both buttons to the right.
            Content = new TableLayout
            {
                Spacing = new Size(6, 10),
                Rows =
                {
                    new TableRow(new TableCell(explanation, true)) { ScaleHeight = true },
                    new TableRow(
                        new TableLayout
                        {
                            Spacing = new Size(6, 0),
                            Rows =
                            {
                                new TableRow(
                                    new TableCell(null, true),
                                    yesButton,
                                    noButton),
                            },
                        }),
                },
            };
        }
    }
}
