/*
 * A modal-style Windows Forms dialog that shows the current license tier, activates a typed key,
 * deactivates the active Pro license and opens a checkout page. The constructor builds every
 * control first and then fills them from the license manager, because the refresh step writes into
 * those controls. Activation and deactivation follow the same sequence: call the injected
 * ILicenseManager, refresh the shared ViewSyncLicenseService state, redraw the tier display, and
 * then report in the status label. LicenseChanged records that a call changed the license, and the
 * Resize handler keeps the tier description wrapping to the window width.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ViewSync.Licensing;
using Solletro.Licensing;

namespace ViewSync
{
    internal sealed class LicenseManagementDialog : Form
    {
        /// <summary>
        /// The dialog opens at 680x460 and cannot be resized smaller than 600x420.
        /// </summary>
        private const int DefaultDialogWidth = 680;
        private const int DefaultDialogHeight = 460;
        private const int MinimumDialogWidth = 600;
        private const int MinimumDialogHeight = 420;
        /// <summary>
        /// The reserved width is subtracted from the client width to get the description wrap
        /// width, with 180 as the floor. For example, a 640-wide client gives 380, while a 400-wide
        /// client gives 140, which is raised to 180.
        /// </summary>
        private const int TierDescriptionReservedWidth = 260;
        private const int TierDescriptionMinimumWidth = 180;
        /// <summary>
        /// The activation group row has a fixed height, and the button column width equals the
        /// width given to both the Activate and Deactivate buttons.
        /// </summary>
        private const int ActivationGroupRowHeight = 104;
        private const int ActivationButtonColumnWidth = 96;

        /// <summary>
        /// Set once in the constructor and used for the product name, reloading, activation,
        /// deactivation and checkout configuration.
        /// </summary>
        private readonly ILicenseManager _licenseManager;
        private Label _tierValueLabel;
        private Label _tierDescriptionLabel;
        private Label _statusLabel;
        private TextBox _licenseKeyTextBox;
        private Button _activateButton;
        private Button _deactivateButton;
        private Button _purchaseButton;
        private Button _closeButton;

        /// <summary>
        /// Set to true only after a deactivation succeeds, or after an activation that both
        /// succeeds and leaves the service reporting paid Pro. A failed or non-persisting
        /// activation leaves it unchanged.
        /// </summary>
        public bool LicenseChanged { get; private set; }

        public LicenseManagementDialog(ILicenseManager licenseManager)
        {
            // Checked before any layout work, because InitializeLayout already reads
            // ProductDisplayName from the manager.
            if (licenseManager == null)
            {
                throw new ArgumentNullException("licenseManager");
            }

            _licenseManager = licenseManager;

            // The order matters: RefreshTierDisplay sets text and Enabled on controls that
            // InitializeLayout creates, so reversing these calls would dereference null fields.
            InitializeLayout();
            RefreshTierDisplay();
        }

        private void InitializeLayout()
        {
            // Layout is deferred until ResumeLayout at the end, so adding each control does not
            // trigger a separate layout pass.
            SuspendLayout();

            // A blank or whitespace product name falls back to "License", which gives the title
            // "License License Management".
            string productName = string.IsNullOrWhiteSpace(_licenseManager.ProductDisplayName)
                ? "License"
                : _licenseManager.ProductDisplayName;
            Text = productName + " License Management";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            Size = new Size(DefaultDialogWidth, DefaultDialogHeight);
            MinimumSize = new Size(MinimumDialogWidth, MinimumDialogHeight);

            // There is one column and six rows: header, tier line, purchase button, the
            // fixed-height activation group, the status text (which takes all remaining height),
            // and the Close row. AutoScroll lets the content scroll when the window is too small
            // for it.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                ColumnCount = 1,
                RowCount = 6
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ActivationGroupRowHeight));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.AutoScroll = true;

            var headerLabel = new Label
            {
                Text = "License Management",
                AutoSize = true,
                Font = new Font(Font.FontFamily, 14F, FontStyle.Bold)
            };
            root.Controls.Add(headerLabel, 0, 0);

            // The caption and the coloured tier badge size to their text, and the description
            // takes the rest of the width.
            var tierLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100F)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.AutoSize)
                }
            };
            tierLayout.Padding = new Padding(0, 8, 0, 8);
            tierLayout.Margin = new Padding(0, 0, 0, 0);

            var currentTierLabel = new Label
            {
                Text = "Current tier:",
                AutoSize = true,
                Margin = new Padding(0, 6, 8, 0)
            };
            tierLayout.Controls.Add(currentTierLabel);

            // The badge text and background colour are assigned later in RefreshTierDisplay
            // according to the tier; here only the white bold text and the padding are fixed.
            _tierValueLabel = new Label
            {
                AutoSize = true,
                Padding = new Padding(10, 4, 10, 4),
                ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 9F, FontStyle.Bold),
                Margin = new Padding(0, 0, 8, 0)
            };
            tierLayout.Controls.Add(_tierValueLabel);

            // A maximum height of 0 means the height is unlimited, so the label wraps at the given
            // width and grows downward. UpdateTierDescriptionWrapWidth replaces this starting
            // width of 180.
            _tierDescriptionLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 0),
                MaximumSize = new Size(TierDescriptionMinimumWidth, 0)
            };
            tierLayout.Controls.Add(_tierDescriptionLabel);

            root.Controls.Add(tierLayout, 0, 1);

            _purchaseButton = new Button
            {
                Text = "Purchase Pro License",
                AutoSize = true,
                Anchor = AnchorStyles.Left
            };
            _purchaseButton.Click += PurchaseButton_Click;
            root.Controls.Add(_purchaseButton, 0, 2);

            var activationGroup = new GroupBox
            {
                Text = "Activate existing key",
                Dock = DockStyle.Fill,
                Padding = new Padding(12)
            };

            // The key box fills the stretching column in row 0 with Activate beside it, and
            // Deactivate sits below Activate in the fixed column.
            var activationLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100F),
                    new ColumnStyle(SizeType.Absolute, ActivationButtonColumnWidth)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.AutoSize)
                }
            };

            _licenseKeyTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 6)
            };
            activationLayout.Controls.Add(_licenseKeyTextBox, 0, 0);

            _activateButton = new Button
            {
                Text = "Activate",
                AutoSize = false,
                Width = ActivationButtonColumnWidth,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            _activateButton.Click += ActivateButton_Click;
            activationLayout.Controls.Add(_activateButton, 1, 0);

            _deactivateButton = new Button
            {
                Text = "Deactivate",
                AutoSize = false,
                Width = ActivationButtonColumnWidth,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0, 0, 0, 0)
            };
            _deactivateButton.Click += DeactivateButton_Click;
            activationLayout.Controls.Add(_deactivateButton, 1, 1);

            activationGroup.Controls.Add(activationLayout);
            root.Controls.Add(activationGroup, 0, 3);

            // AutoSize is off and Dock is Fill, so long messages wrap inside the stretching row.
            // SetStatus sets the text colour.
            _statusLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = string.Empty,
                Padding = new Padding(0, 8, 0, 0),
                TextAlign = ContentAlignment.TopLeft
            };
            root.Controls.Add(_statusLabel, 0, 4);

            // The right-to-left flow keeps the Close button at the right edge of the row.
            var buttonRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Dock = DockStyle.Fill
            };

            // Because DialogResult is OK, clicking Close ends the dialog, and ShowDialog returns
            // OK.
            _closeButton = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.OK
            };
            buttonRow.Controls.Add(_closeButton);

            root.Controls.Add(buttonRow, 0, 5);

            // Enter triggers Activate and Escape triggers Close. When Activate is disabled for a
            // Pro license, Enter has no effect.
            AcceptButton = _activateButton;
            CancelButton = _closeButton;

            Controls.Add(root);
            ResumeLayout(performLayout: true);

            // The handler is attached only after all controls exist, and one call then sizes the
            // wrap width for the initial window.
            Resize += LicenseManagementDialog_Resize;
            UpdateTierDescriptionWrapWidth();
        }

        private void RefreshTierDisplay()
        {
            // Pro is detected from the license freshly reloaded from the manager, and requires a
            // non-null, valid license of type Pro. The trial state instead comes from the static
            // service.
            LicenseInfo info = _licenseManager.ReloadLicense();
            bool isProLicense = info != null && info.IsValid && info.LicenseType == LicenseType.Pro;
            LocalTrialStatus trialStatus = ViewSyncLicenseService.TrialStatus;
            bool isTrialActive = trialStatus.IsActive;
            bool isTrialExpired = trialStatus.IsExpired;

            // The tiers take precedence in this order: Pro, then an active trial, then an expired
            // trial, then plain Free. For example, a valid Pro license with a trial still running
            // shows PRO.
            if (isProLicense)
            {
                _tierValueLabel.Text = "PRO";
                _tierValueLabel.BackColor = Color.FromArgb(46, 125, 50);
                _tierDescriptionLabel.Text = "Advanced sync features are enabled.";
            }
            else if (isTrialActive)
            {
                _tierValueLabel.Text = "TRIAL";
                _tierValueLabel.BackColor = Color.FromArgb(49, 104, 181);
                _tierDescriptionLabel.Text =
                    "Pro trial active. " + trialStatus.DaysRemaining + " day(s) remaining.";
            }
            else if (isTrialExpired)
            {
                _tierValueLabel.Text = "FREE";
                _tierValueLabel.BackColor = Color.FromArgb(97, 97, 97);
                _tierDescriptionLabel.Text = "Trial expired. Upgrade to Pro for full feature access.";
            }
            else
            {
                _tierValueLabel.Text = "FREE";
                _tierValueLabel.BackColor = Color.FromArgb(97, 97, 97);
                _tierDescriptionLabel.Text =
                    "Plan/elevation/live-section advanced features are locked in Free tier. 3D sync is available.";
            }

            // With Pro, only Deactivate is usable. Otherwise, key entry and Activate are enabled
            // and Deactivate is not.
            _deactivateButton.Enabled = isProLicense;
            _licenseKeyTextBox.Enabled = !isProLicense;
            _activateButton.Enabled = !isProLicense;

            // The description text may have changed length, so the wrap width is re-applied.
            UpdateTierDescriptionWrapWidth();
        }

        /// <summary>
        /// This handler is async void because it is an event handler. ConfigureAwait(true) resumes
        /// on the UI thread, so the controls can be updated after the await.
        /// </summary>
        private async void ActivateButton_Click(object sender, EventArgs e)
        {
            // Trimming makes whitespace-only input count as empty. Only the masked form of the key
            // is ever written to the log.
            string licenseKey = _licenseKeyTextBox.Text == null ? string.Empty : _licenseKeyTextBox.Text.Trim();
            string maskedLicenseKey = MaskLicenseKey(licenseKey);
            ViewSyncLog.Normal("License dialog activation attempt started. Key=" + maskedLicenseKey);

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                ViewSyncLog.Normal("License dialog activation blocked: empty key.");
                SetStatus("Please enter a license key.", true);
                return;
            }

            // The controls are disabled during the await, so a second activation or a close cannot
            // start while the first is pending.
            ToggleBusyState(true);
            LicenseOperationResult result = await _licenseManager.ActivateLicenseAsync(licenseKey).ConfigureAwait(true);
            ToggleBusyState(false);

            if (!result.IsSuccess)
            {
                ViewSyncLog.Error("License dialog activation failed. Key=" + maskedLicenseKey + ", Message=" + (result.Message ?? string.Empty));
                SetStatus(result.Message, true);
                return;
            }

            // The service state is refreshed before the display is redrawn, and IsPaidPro is then
            // checked again. This catches a manager success that did not leave the service in paid
            // Pro, in which case LicenseChanged stays false.
            ViewSyncLicenseService.RefreshLicenseState();
            RefreshTierDisplay();

            if (!ViewSyncLicenseService.IsPaidPro)
            {
                ViewSyncLog.Error("License dialog activation completed validation but tier remained FREE after refresh. Key=" + maskedLicenseKey);
                SetStatus("License activation did not persist locally. Check ViewSync.log for details.", true);
                return;
            }

            LicenseChanged = true;
            ViewSyncLog.Normal("License dialog activation succeeded. Key=" + maskedLicenseKey);
            SetStatus("Pro license activated successfully.", false);
        }

        private void DeactivateButton_Click(object sender, EventArgs e)
        {
            ViewSyncLog.Normal("License dialog deactivation requested by user.");
            // The prompt wording depends on whether a trial is active before deactivation.
            string deactivateMessage = ViewSyncLicenseService.IsTrialActive
                ? "Deactivate your Pro license on this machine and continue in Trial mode (if still active)?"
                : "Deactivate your Pro license on this machine and switch to Free tier?";
            DialogResult answer = MessageBox.Show(
                deactivateMessage,
                "Deactivate License",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Any answer other than Yes, including closing the message box, cancels without
            // calling the manager.
            if (answer != DialogResult.Yes)
            {
                return;
            }

            LicenseOperationResult result = _licenseManager.DeactivateLicense();
            if (!result.IsSuccess)
            {
                ViewSyncLog.Error("License dialog deactivation failed. Message=" + (result.Message ?? string.Empty));
                SetStatus(result.Message, true);
                return;
            }

            LicenseChanged = true;
            ViewSyncLicenseService.RefreshLicenseState();
            RefreshTierDisplay();
            ViewSyncLog.Normal("License dialog deactivation succeeded.");
            // The success message is chosen after the refresh, so it reflects the tier that is now
            // in effect.
            if (ViewSyncLicenseService.IsTrialActive)
            {
                SetStatus("License deactivated. Trial mode is active.", false);
            }
            else
            {
                SetStatus("License deactivated. Free tier is active.", false);
            }
        }

        private void PurchaseButton_Click(object sender, EventArgs e)
        {
            try
            {
                // With no checkout URL, the status reports the missing configuration, naming the
                // product id when one is set, and no browser is launched.
                string checkoutUrl = _licenseManager.CheckoutUrl;
                if (string.IsNullOrWhiteSpace(checkoutUrl))
                {
                    string productId = _licenseManager.FastSpringProductId;
                    string configurationMessage = string.IsNullOrWhiteSpace(productId)
                        ? "FastSpring checkout configuration is missing."
                        : "FastSpring checkout configuration is missing for product '" + productId + "'.";
                    SetStatus(configurationMessage, true);
                    return;
                }

                // UseShellExecute lets the operating system open the URL with its default handler.
                // Any exception from starting it is shown in the status label instead of
                // propagating.
                var processStartInfo = new ProcessStartInfo(checkoutUrl) { UseShellExecute = true };
                Process.Start(processStartInfo);
            }
            catch (Exception exception)
            {
                SetStatus("Unable to open checkout URL: " + exception.Message, true);
            }
        }

        /// <summary>
        /// Enabled states combine the busy flag with the service's IsPaidPro. When not busy, Pro
        /// leaves only Deactivate usable, and otherwise Activate and the key box are usable.
        /// Purchase and Close are disabled only while busy.
        /// </summary>
        private void ToggleBusyState(bool isBusy)
        {
            bool isPaidPro = ViewSyncLicenseService.IsPaidPro;
            _activateButton.Enabled = !isBusy && !isPaidPro;
            _deactivateButton.Enabled = !isBusy && isPaidPro;
            _purchaseButton.Enabled = !isBusy;
            _closeButton.Enabled = !isBusy;
            _licenseKeyTextBox.Enabled = !isBusy && !isPaidPro;
            Cursor = isBusy ? Cursors.WaitCursor : Cursors.Default;
        }

        private void SetStatus(string message, bool isError)
        {
            _statusLabel.Text = message;
            // Errors are shown in dark red and successes in dark green.
            _statusLabel.ForeColor = isError ? Color.DarkRed : Color.DarkGreen;
        }

        private void LicenseManagementDialog_Resize(object sender, EventArgs e)
        {
            UpdateTierDescriptionWrapWidth();
        }

        private void UpdateTierDescriptionWrapWidth()
        {
            // If the description label has not been created yet, the method returns without
            // changing anything.
            if (_tierDescriptionLabel == null)
            {
                return;
            }

            // The wrap width is the client width minus the reserved space, clamped to at least
            // 180. For example, 664 minus 260 gives 404.
            int resolvedWidth = ClientSize.Width - TierDescriptionReservedWidth;
            if (resolvedWidth < TierDescriptionMinimumWidth)
            {
                resolvedWidth = TierDescriptionMinimumWidth;
            }

            _tierDescriptionLabel.MaximumSize = new Size(resolvedWidth, 0);
        }

        /// <summary>
        /// Only the last four characters stay visible, and each earlier character becomes an
        /// asterisk. For example, a 14-character key yields 10 asterisks followed by its final four
        /// characters. Keys of four or fewer characters appear unmasked, and empty or
        /// whitespace-only input yields "&lt;empty&gt;".
        /// </summary>
        private static string MaskLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return "<empty>";
            }

            int visibleSuffixLength = Math.Min(4, licenseKey.Length);
            string suffix = licenseKey.Substring(licenseKey.Length - visibleSuffixLength, visibleSuffixLength);
            return new string('*', Math.Max(0, licenseKey.Length - visibleSuffixLength)) + suffix;
        }

    }
}
