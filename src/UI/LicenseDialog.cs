/*
 * Builds a modal activation dialog whose boolean result tells the caller whether RhinoRebar is
 * licensed. The constructor creates the controls, then calls RefreshStatus, which reads
 * LicenseManager.Current to set the status text, its colour and whether Remove is enabled.
 * Activate and Remove each change the stored license through LicenseManager and then call
 * RefreshStatus again, so the status label always follows the latest check. Three group boxes
 * below the key field cover free-license requests, commercial purchase and usage-data consent.
 */
using System;
using System.Diagnostics;
using Eto.Drawing;
using Eto.Forms;
using PluginLicensing;
using Rhino.UI;
using RhinoRebar.Analytics;
using RhinoRebar.Licensing;

namespace RhinoRebar.UI
{
    /// <summary>
    /// Shows license status and lets the user enter, check, or remove a key.
    /// </summary>
    public class LicenseDialog : Dialog<bool>
    {
        private readonly Label _statusLabel;
        private readonly TextArea _keyTextArea;
        private readonly Label _messageLabel;
        private readonly Button _removeButton;

        /// <summary>
        /// Shows the dialog. Returns true when RhinoRebar is licensed.
        /// </summary>
        public static bool ShowActivation()
        {
            // Disposing through using releases the dialog's native controls once ShowModal
            // returns.
            using (var dialog = new LicenseDialog())
            {
                // ShowModal blocks until Close is called and returns the bool passed to Close:
                // true after a successful activation, otherwise LicenseManager.IsLicensed at the
                // moment Close was pressed.
                return dialog.ShowModal(RhinoEtoApp.MainWindow);
            }
        }

        public LicenseDialog()
        {
            Title = "Activate RhinoRebar";
            Padding = new Padding(12);
            Resizable = true;

            _statusLabel = new Label
            {
                Font = SystemFonts.Bold()
            };

            // Wrap only changes how the long key is shown. AcceptsReturn is false so that Enter
            // reaches DefaultButton and activates instead of adding a line break.
            _keyTextArea = new TextArea
            {
                Size = new Size(460, 90),
                Wrap = true,
                AcceptsReturn = false
            };

            // A single space rather than empty text keeps the label taking up its row before any
            // message is shown.
            _messageLabel = new Label { Text = " " };

            // ---------------------------------------------------------
            // Buttons.
            // ---------------------------------------------------------

            var activateButton = new Button { Text = "Activate" };
            activateButton.Click += OnActivateClicked;

            _removeButton = new Button { Text = "Remove license" };
            _removeButton.Click += OnRemoveClicked;

            var closeButton = new Button { Text = "Close" };
            // Closing reports the license state at that moment, so a key that was already licensed
            // still makes ShowActivation return true.
            closeButton.Click += (s, e) => Close(LicenseManager.IsLicensed);

            // Enter runs Activate and Escape behaves like the Close button, returning the same
            // value.
            DefaultButton = activateButton;
            AbortButton = closeButton;

            // ---------------------------------------------------------
            // Layout.
            // ---------------------------------------------------------

            var layout = new DynamicLayout { DefaultSpacing = new Size(6, 8) };

            layout.AddRow(_statusLabel);

            layout.AddRow(new Label
            {
                Text = "Paste the license key you received by email:"
            });

            layout.AddRow(_keyTextArea);
            layout.AddRow(_messageLabel);

            // Keep action buttons side by side.
            layout.BeginVertical(spacing: new Size(6, 6));
            // The null cell is a stretching spacer, which keeps Remove on the left and Activate
            // and Close on the right.
            layout.AddRow(_removeButton, null, activateButton, closeButton);
            layout.EndVertical();

            layout.AddRow(CreateFreeLicenseGroup());
            layout.AddRow(CreateCommercialLicenseGroup());
            layout.AddRow(CreateUsageDataGroup());

            Content = layout;

            // This must come after _removeButton is created, because RefreshStatus sets its
            // Enabled state.
            RefreshStatus();
        }

        // ---------------------------------------------------------------------

        private void RefreshStatus()
        {
            var check = LicenseManager.Current;

            _statusLabel.Text = LicenseManager.StatusText();

            // Valid is green, otherwise orange during a trial, otherwise red. For example, an
            // expired key outside a trial shows red.
            _statusLabel.TextColor = check.IsValid
                ? Colors.DarkGreen
                : LicenseManager.IsInTrial ? Colors.DarkOrange : Colors.DarkRed;

            // Nothing to remove if no key is stored.
            _removeButton.Enabled = check.Status != LicenseStatus.Missing;
        }

        private void OnActivateClicked(object sender, EventArgs e)
        {
            var check = LicenseManager.Activate(_keyTextArea.Text);

            // Refreshing before the branch updates the status label after both success and
            // failure.
            RefreshStatus();

            if (check.IsValid)
            {
                MessageBox.Show(
                    this,
                    "RhinoRebar is activated.\n\n" + LicenseManager.Describe(check),
                    "RhinoRebar");

                // Ends the modal with true, which ShowActivation then returns.
                Close(true);
            }
            else
            {
                // The pasted text stays in the box so the user can correct it. The message comes
                // from the check, such as the incomplete-key or wrong-product text.
                _messageLabel.TextColor = Colors.DarkRed;
                _messageLabel.Text = check.Message;
            }
        }

        // ---------------------------------------------------------------------
        // License group boxes.
        // ---------------------------------------------------------------------

        private static GroupBox CreateFreeLicenseGroup()
        {
            const string email = "licensing@rhinorebar.example";

            // A read-only text box still lets the user select and copy the address by hand.
            var emailBox = new TextBox
            {
                Text = email,
                ReadOnly = true,
                Width = 220
            };

            var copyButton = new Button { Text = "Copy email address" };
            copyButton.Click += (s, e) =>
            {
                new Clipboard().Text = email;
                // The button keeps the "Copied" text for as long as the dialog stays open.
                copyButton.Text = "Copied";
            };

            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(6, 6),
                Padding = new Padding(6)
            };

            layout.AddRow(new Label
            {
                Text = "For private projects, students and teaching. Send an email with your name\n"
                     + "and what you will use RhinoRebar for to:"
            });

            // Email address and copy button on one line.
            layout.BeginVertical(spacing: new Size(6, 6));
            // The trailing null cell takes up the spare width so the controls stay packed to the
            // left.
            layout.AddRow(
                new Label { Text = "Alex Morgan", VerticalAlignment = VerticalAlignment.Center },
                emailBox,
                copyButton,
                null);
            layout.EndVertical();

            return new GroupBox
            {
                Text = "Free license (non-commercial)",
                Content = layout
            };
        }

        private GroupBox CreateCommercialLicenseGroup()
        {
            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(6, 6),
                Padding = new Padding(6)
            };

            layout.AddRow(new Label
            {
                Text = "For paid work and companies."
            });

            // When no purchase address is configured, a text note replaces the buy button.
            if (string.IsNullOrEmpty(LicenseConfig.CommercialLicenseUrl))
            {
                layout.AddRow(new Label
                {
                    Text = "Online purchase is coming soon. Until then, write to the email address above."
                });
            }
            else
            {
                var buyButton = new Button { Text = "Buy a commercial license" };
                buyButton.Click += (s, e) => OpenWebsite(LicenseConfig.CommercialLicenseUrl);

                layout.BeginVertical(spacing: new Size(6, 6));
                layout.AddRow(buyButton, null);
                layout.EndVertical();
            }

            return new GroupBox { Text = "Commercial license", Content = layout };
        }

        private GroupBox CreateUsageDataGroup()
        {
            // The box starts from the stored consent. Each toggle writes the new consent at once;
            // Checked is a nullable bool, so an indeterminate state counts as no consent.
            var sendCheckBox = new CheckBox
            {
                Text = "Send usage data to help improve RhinoRebar",
                Checked = UsageAnalytics.IsEnabled
            };
            sendCheckBox.CheckedChanged += (s, e) =>
                UsageAnalytics.SetConsent(sendCheckBox.Checked == true);

            var whatButton = new Button { Text = "What is sent?" };
            // The dialog is passed as owner so the explanation opens over it.
            whatButton.Click += (s, e) =>
                MessageBox.Show(this, UsageAnalytics.ConsentText, "RhinoRebar usage data");

            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(6, 6),
                Padding = new Padding(6)
            };

            layout.BeginVertical(spacing: new Size(6, 6));
            layout.AddRow(sendCheckBox, null, whatButton);
            layout.EndVertical();

            return new GroupBox
            {
                Text = "Usage data",
                Content = layout
            };
        }

        // ---------------------------------------------------------------------

        private void OpenWebsite(string url)
        {
            try
            {
                // UseShellExecute must be true so the shell opens the address in the default
                // browser rather than trying to run it as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // If the browser cannot be started, the address is shown so the user can open it
                // by hand.
                MessageBox.Show(this, "Please open " + url + " in your browser.", "RhinoRebar");
            }
        }

        /// <summary>
        /// Removes the stored license. Asks first.
        /// </summary>
        private void OnRemoveClicked(object sender, EventArgs e)
        {
            DialogResult answer = MessageBox.Show(
                this,
                "Remove the RhinoRebar license from this computer?",
                "RhinoRebar",
                MessageBoxButtons.YesNo,
                MessageBoxType.Question);

            // Any answer other than Yes, including closing the box, leaves the license untouched.
            if (answer != DialogResult.Yes)
            {
                return;
            }

            LicenseManager.Remove();
            // This clears any earlier error text, since it no longer applies after removal.
            _messageLabel.Text = " ";
            RefreshStatus();
        }
    }
}
