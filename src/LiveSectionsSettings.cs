/*
 * Lets the user view and edit live section settings held in public fields. When the form is shown,
 * the template lists in views2D and views3D fill three combo boxes, each with a leading none
 * entry. UpdateControls then copies the fields into the controls, a color and line-weight row is
 * added under the vertical offset group, and license limits are applied. On OK, the percent inputs
 * are checked and the controls are copied back into the fields, or only the non-section settings
 * when the ArrangeViews flag is false. SetFeatureSettings and ApplyLicenseRestrictionsToUi both
 * set which controls are enabled, and a shared flag stops them from re-entering each other through
 * CheckedChanged events.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ViewSync.Licensing;
using ViewSync.UI;

namespace ViewSync
{
    public partial class LiveSectionsSettings : System.Windows.Forms.Form
    {
        /// <summary>
        /// Palette shared by the recursive control styling and the custom group box painting; the
        /// form background is also the fallback fill when a group box has no parent.
        /// </summary>
        private static readonly Color ModernFormBackgroundColor = Color.FromArgb(246, 248, 252);
        private static readonly Color ModernPanelBackgroundColor = Color.FromArgb(255, 255, 255);
        private static readonly Color ModernBorderColor = Color.FromArgb(214, 222, 233);
        private static readonly Color ModernPrimaryTextColor = Color.FromArgb(32, 38, 46);
        private static readonly Color ModernSecondaryTextColor = Color.FromArgb(78, 87, 99);
        private static readonly Color ModernAccentColor = Color.FromArgb(37, 99, 235);
        private static readonly Color ModernAccentBorderColor = Color.FromArgb(29, 78, 216);
        
        /// <summary>
        /// Bound to trackBar2, which has the designer range 0 to 8. UpdateControls assigns this
        /// value straight to trackBar2.Value, and TrackBar throws for out-of-range values, so it
        /// must stay within 0 to 8.
        /// </summary>
        public int liveSectionDelay = 4;
        
        // 2D live section template names
        public bool Live2DSection = false;
        /// <summary>
        /// Section template names matched against the combo items. On OK, an empty string stores
        /// the none choice, and a name not found in the list selects the none entry when the form
        /// is shown.
        /// </summary>
        public string Live2DNSSectionName = "ViewSyncSectionNS";
        public string Live2DEWSectionName = "ViewSyncSectionEW";
        
        // 3D live section template name
        public bool Live3DSectionBox = false;
        public string LiveThreeDSectionName = "ViewSyncSection3D";

        /// <summary>
        /// Written only after ValidatePercent accepts both text boxes, so values saved through OK
        /// lie in 0 to 100.
        /// </summary>
        public double Live2DTopPercent = 0;
        public double Live2DBottomPercent = 0;

        public bool LiveThreeDLiveZoomFit = false;
        /// <summary>
        /// Shown as a localized string in cmbThreeDLiveZoomLevel and converted back through
        /// ConvertToZoomLevel, which falls back to STANDARD.
        /// </summary>
        public ViewSyncZoomLevel LiveThreeDLiveZoomLevel = ViewSyncZoomLevel.STANDARD;
        public bool Live3DManuallySetCrop = false;

        /// <summary>
        /// Template names for the section combos; Settings_Shown treats a null list as empty,
        /// leaving only the none entry.
        /// </summary>
        public List<string> views2D;
        public List<string> views3D;

        private ToolTip _toolTipEWSectionName = new ToolTip();
        private ToolTip _toolTipNSSectionName = new ToolTip();
        private ToolTip _toolTipThreeDSectionName = new ToolTip();
        /// <summary>
        /// Replaced by the localized text in ApplyLocalizedText. The literal "(None)" is still
        /// matched elsewhere in case the list or a stored value uses it.
        /// </summary>
        private string _noneOptionText = "(None)";

        // 2D live section line appearance (color + weight). These are added at runtime
        // below the vertical offset group.
        public System.Drawing.Color Live2DSectionColor = System.Drawing.Color.FromArgb(255, 220, 0); // yellow
        /// <summary>
        /// Clamped to 1 to 16 whenever it is put into the NumericUpDown, and read back as an
        /// integer on OK.
        /// </summary>
        public int Live2DSectionLineWeight = 6;                                                       // 1-16
        /// <summary>
        /// Null until AddAppearanceControls runs on the first Shown event, so every use checks for
        /// null first.
        /// </summary>
        private Button _btn2DColor;
        private NumericUpDown _num2DWeight;

        /// <summary>
        /// Set while ApplyLicenseRestrictionsToUi changes checkboxes. Those changes raise
        /// CheckedChanged, which calls SetFeatureSettings, which calls back into the license pass;
        /// the flag makes both return early and breaks the loop.
        /// </summary>
        private bool _isApplyingLicenseRestrictions;

        public LiveSectionsSettings()
        {
            // Must run first, because every later step reads or restyles the designer controls.
            InitializeComponent();
            ApplyLocalizedText();
            // Delays are in milliseconds: the tip appears after 1 second, hides after 5, and
            // ShowAlways lets it show even when the form is inactive.
            _toolTipEWSectionName.AutoPopDelay = 5000;
            _toolTipEWSectionName.InitialDelay = 1000;
            _toolTipEWSectionName.ReshowDelay = 500;
            _toolTipEWSectionName.ShowAlways = true;

            _toolTipNSSectionName.AutoPopDelay = 5000;
            _toolTipNSSectionName.InitialDelay = 1000;
            _toolTipNSSectionName.ReshowDelay = 500;
            _toolTipNSSectionName.ShowAlways = true;

            _toolTipThreeDSectionName.AutoPopDelay = 5000;
            _toolTipThreeDSectionName.InitialDelay = 1000;
            _toolTipThreeDSectionName.ReshowDelay = 500;
            _toolTipThreeDSectionName.ShowAlways = true;

            // Runs last so the styling covers controls whose text has already been localized.
            ApplyModernUiStyling();
        }

        /// <summary>
        /// Returns the resource string, or the fallback when the key is missing (GetString returns
        /// null) or the value is blank. For example, an empty "LiveSectionsSettings_Title" yields
        /// "Live Sections Settings".
        /// </summary>
        internal static string UiText(string resourceKey, string fallbackValue)
        {
            string text = ViewSyncResources.ResourceManager.GetString(resourceKey);
            return string.IsNullOrWhiteSpace(text) ? fallbackValue : text;
        }

        private void ApplyLocalizedText()
        {
            // Must be set before the combos are filled, because EnsureNoneOption,
            // FindTemplateIndex and NormalizeTemplateSelection all compare against it.
            _noneOptionText = UiText("LiveSectionsSettings_NoneOption", "(None)");

            this.Text = UiText("LiveSectionsSettings_Title", "Live Sections Settings");

            groupBox9.Text = UiText("LiveSectionsSettings_Group2D", "2D Sections");
            chkLiveSections.Text = UiText("LiveSectionsSettings_EnableLiveSections", "Enable Live Sections");
            groupBoxVerticalOffset.Text = UiText("LiveSectionsSettings_GroupVerticalOffset", "Vertical Offset");
            label13.Text = UiText("LiveSectionsSettings_LabelTopPercent", "Top %:");
            label14.Text = UiText("LiveSectionsSettings_LabelBottomPercent", "Bottom %:");

            groupBox8.Text = UiText("LiveSectionsSettings_Group3D", "3D Section");
            chkLive3D.Text = UiText("LiveSectionsSettings_EnableLive3DSection", "Enable Live 3D Section");
            label3.Text = UiText("LiveSectionsSettings_LabelZoomLevel", "Zoom Level");
            chkLive3DManuallySetCrop.Text = UiText("LiveSectionsSettings_ManualSetCropRegion", "Manually Set Crop Region");
            chkLiveThreeDLiveZoomFit.Text = UiText("LiveSectionsSettings_UseZoomFit", "Use ZoomFit");

            groupBox7.Text = UiText("LiveSectionsSettings_GroupPerformance", "Live Section Performance Settings");
            label16.Text = UiText("LiveSectionsSettings_LabelFasterSync", "Faster Section Sync");
            label17.Text = UiText("LiveSectionsSettings_LabelBetterPerformance", "Better Model Performance");

            btnOK.Text = UiText("LiveSectionsSettings_ButtonOk", "OK");
            btnCancel.Text = UiText("LiveSectionsSettings_ButtonCancel", "Cancel");
        }

        private void ApplyModernUiStyling()
        {
            // Layout is suspended while fonts and colors change across the whole tree, then
            // resumed with one layout pass.
            SuspendLayout();

            DoubleBuffered = true;
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = ModernFormBackgroundColor;
            ForeColor = ModernPrimaryTextColor;

            foreach (Control control in Controls)
            {
                // The tree walk has no Button case, so the two buttons are styled separately
                // below.
                ApplyModernStyleToControlTree(control);
            }

            ApplyPrimaryButtonStyling(btnOK);
            ApplySecondaryButtonStyling(btnCancel);

            ResumeLayout(true);
        }

        /// <summary>
        /// Styles one control by its type, then recurses into its children whatever the type. This
        /// is how nested boxes, such as the vertical offset group inside the 2D group, and their
        /// text boxes get styled.
        /// </summary>
        private void ApplyModernStyleToControlTree(Control control)
        {
            if (control == null)
            {
                return;
            }

            if (control is GroupBox groupBox)
            {
                ApplyModernGroupBoxStyling(groupBox);
            }
            else if (control is Label label)
            {
                label.ForeColor = ModernSecondaryTextColor;
                label.BackColor = Color.Transparent;
            }
            else if (control is CheckBox checkBox)
            {
                checkBox.ForeColor = ModernPrimaryTextColor;
                checkBox.BackColor = Color.Transparent;
                checkBox.FlatStyle = FlatStyle.Flat;
                checkBox.FlatAppearance.BorderColor = ModernBorderColor;
            }
            else if (control is ComboBox comboBox)
            {
                comboBox.FlatStyle = FlatStyle.Flat;
                comboBox.BackColor = Color.White;
                comboBox.ForeColor = ModernPrimaryTextColor;
            }
            else if (control is TextBox textBox)
            {
                textBox.BorderStyle = BorderStyle.FixedSingle;
                textBox.BackColor = Color.White;
                textBox.ForeColor = ModernPrimaryTextColor;
            }
            else if (control is TrackBar trackBar)
            {
                trackBar.BackColor = ModernPanelBackgroundColor;
            }

            foreach (Control child in control.Controls)
            {
                ApplyModernStyleToControlTree(child);
            }
        }

        private void ApplyModernGroupBoxStyling(GroupBox groupBox)
        {
            groupBox.BackColor = ModernPanelBackgroundColor;
            groupBox.ForeColor = ModernSecondaryTextColor;
            // Removing the handler before adding it keeps a single subscription, since
            // AddAppearanceControls restyles groupBox9 a second time.
            groupBox.Paint -= DrawModernGroupBox;
            groupBox.Paint += DrawModernGroupBox;
        }

        /// <summary>
        /// Draws each group box as a white card with a thin border and a caption over the border.
        /// It first fills the whole client area with the parent's color, then draws the card, the
        /// border, a caption backdrop and the caption text, in that order.
        /// </summary>
        private void DrawModernGroupBox(object sender, PaintEventArgs e)
        {
            if (!(sender is GroupBox groupBox))
            {
                return;
            }

            Color parentBackgroundColor = ModernFormBackgroundColor;
            if (groupBox.Parent != null)
            {
                parentBackgroundColor = groupBox.Parent.BackColor;
            }

            using (SolidBrush parentBackgroundBrush = new SolidBrush(parentBackgroundColor))
            {
                e.Graphics.FillRectangle(parentBackgroundBrush, groupBox.ClientRectangle);
            }

            // Leaves a 10-pixel strip at the top in the parent color behind the caption; Math.Max
            // keeps sizes from going negative on tiny boxes. For a 400 by 162 box this gives (1,
            // 10, 398, 151).
            Rectangle cardRect = new Rectangle(1, 10, Math.Max(0, groupBox.Width - 2), Math.Max(0, groupBox.Height - 11));
            using (SolidBrush panelBrush = new SolidBrush(ModernPanelBackgroundColor))
            {
                e.Graphics.FillRectangle(panelBrush, cardRect);
            }

            SizeF textSize = e.Graphics.MeasureString(groupBox.Text, groupBox.Font);
            // Centres the border line on the caption text. A text height of 15 gives Ceiling(7.5)
            // = 8, so the border starts at y = 8.
            int captionHeight = (int)Math.Ceiling(textSize.Height / 2D);
            // Width and height are reduced by one because DrawRectangle outlines reach x + width,
            // which would otherwise fall outside the client area.
            Rectangle borderRect = new Rectangle(0, captionHeight, Math.Max(0, groupBox.Width - 1), Math.Max(0, groupBox.Height - captionHeight - 1));

            using (Pen borderPen = new Pen(ModernBorderColor))
            {
                e.Graphics.DrawRectangle(borderPen, borderRect);
            }

            // Starts 4 pixels left of the text drawn at x = 16 and is 8 pixels wider than the
            // text, so the border line is hidden behind the caption with 4 pixels of padding on
            // each side.
            RectangleF captionRect = new RectangleF(12, 0, textSize.Width + 8, textSize.Height);
            using (SolidBrush captionBackgroundBrush = new SolidBrush(ModernPanelBackgroundColor))
            {
                e.Graphics.FillRectangle(captionBackgroundBrush, captionRect);
            }

            using (SolidBrush textBrush = new SolidBrush(ModernSecondaryTextColor))
            {
                e.Graphics.DrawString(groupBox.Text, groupBox.Font, textBrush, 16, 0);
            }
        }

        private void ApplyPrimaryButtonStyling(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            // UseVisualStyleBackColor must be false, or the themed background hides the custom
            // BackColor.
            button.UseVisualStyleBackColor = false;
            button.BackColor = ModernAccentColor;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = ModernAccentBorderColor;
            button.FlatAppearance.BorderSize = 1;
            button.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Same flat styling as the primary button but white with a gray border, so OK stands out
        /// from Cancel.
        /// </summary>
        private void ApplySecondaryButtonStyling(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = Color.White;
            button.ForeColor = ModernPrimaryTextColor;
            button.FlatAppearance.BorderColor = ModernBorderColor;
            button.FlatAppearance.BorderSize = 1;
            button.Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Append a 2D section Color + Weight row beneath the vertical-offset group,
        /// growing the dialog/groups so OK/Cancel stay clear.
        /// </summary>
        private void AddAppearanceControls()
        {
            // Returns early on a later call, so a repeated Shown event does not add a second row.
            if (_btn2DColor != null || _num2DWeight != null)
            {
                return; // already added
            }

            // Row sits just under the vertical-offset group (which ends at Bottom = 154)
            // with a little breathing room.
            int rowTop = groupBoxVerticalOffset.Bottom + 8;

            // The swatch and the weight box get their first values here from the fields, because
            // UpdateControls has already run and skipped them while they were null.
            _btn2DColor = BuildColorRow(groupBox9, rowTop, Live2DSectionColor, out _num2DWeight, Live2DSectionLineWeight);

            // Grow the dialog so the appended row fits and OK/Cancel stay clear, shifting
            // the bottom groups and the buttons down by the amount the group grew.
            int growth = (Math.Max(_btn2DColor.Bottom, _num2DWeight.Bottom) + 12) - groupBox9.Height;
            // Clamped so the dialog only ever grows.
            if (growth < 0) { growth = 0; }
            if (growth > 0)
            {
                groupBox9.Height += growth;
                groupBox8.Top += growth;
                groupBox7.Top += growth;
                btnOK.Top += growth;
                btnCancel.Top += growth;
                this.ClientSize = new Size(this.ClientSize.Width, this.ClientSize.Height + growth);
            }

            // Restyle groupBox9's subtree so the appended controls match.
            ApplyModernStyleToControlTree(groupBox9);
        }

        /// <summary>
        /// Adds a color label, a swatch button, a weight label and a NumericUpDown at height y
        /// inside parent. It returns the swatch and passes the NumericUpDown out through numOut.
        /// The chosen color is kept only as the swatch's BackColor.
        /// </summary>
        private Button BuildColorRow(GroupBox parent, int y, Color initialColor, out NumericUpDown numOut, int initialWeight)
        {
            Label label = new Label { Text = UiText("LiveSectionsSettings_LabelColor", "Color:"), AutoSize = true, Left = 8, Top = y + 4 };

            Button btn = new Button
            {
                Left = 60,
                Top = y,
                Width = 28,
                Height = 22,
                BackColor = initialColor,
                FlatStyle = FlatStyle.Flat,
                Text = string.Empty
            };
            // A flat button with empty text shows only its BackColor, so the border keeps a pale
            // color visible.
            btn.FlatAppearance.BorderColor = ModernBorderColor;
            btn.Click += OnColorSwatchClicked;

            Label wLabel = new Label { Text = UiText("LiveSectionsSettings_LabelWeight", "Weight:"), AutoSize = true, Left = 98, Top = y + 4 };

            // The initializer sets Minimum and Maximum before Value, and Value is clamped, because
            // NumericUpDown throws when Value is outside its range. For example, a stored weight
            // of 20 shows as 16.
            NumericUpDown num = new NumericUpDown
            {
                Left = 156,
                Top = y,
                Width = 52,
                Height = 22,
                Minimum = 1,
                Maximum = 16,
                DecimalPlaces = 0,
                Value = Math.Max(1, Math.Min(16, initialWeight)),
                BackColor = Color.White
            };
            numOut = num;

            parent.Controls.AddRange(new Control[] { label, btn, wLabel, num });

            return btn;
        }

        /// <summary>
        /// Opens a color picker that starts from the swatch's current color; the swatch changes
        /// only when the dialog returns OK, so Cancel keeps the old color.
        /// </summary>
        private void OnColorSwatchClicked(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null)
            {
                return;
            }

            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.Color = btn.BackColor;
                dlg.FullOpen = true;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    btn.BackColor = dlg.Color;
                }
            }
        }

        /// <summary>
        /// The order matters here. The combos are filled first so UpdateControls can find items,
        /// the appearance row is added after UpdateControls, and the license pass runs last so it
        /// also covers the new row's controls.
        /// </summary>
        private void Settings_Shown(object sender, EventArgs e)
        {
            // Sets the localized none text again before EnsureNoneOption uses it to build the
            // lists.
            ApplyLocalizedText();

            List<string> resolvedViews2D = views2D ?? new List<string>();
            List<string> resolvedViews3D = views3D ?? new List<string>();

            cmbEWSectionName.Items.Clear();
            cmbEWSectionName.Items.AddRange(resolvedViews2D.ToArray());
            EnsureNoneOption(cmbEWSectionName);
            // Drop-down width is the larger of the combo width and the widest template name, plus
            // 22. A 195-pixel combo whose longest name measures 240 gets 262.
            cmbEWSectionName.DropDownWidth = (int)GetMaxComboWidth(resolvedViews2D, cmbEWSectionName) + 22;
            // Unsubscribing first keeps one handler even if Shown runs again.
            cmbEWSectionName.DropDownClosed -= cmbEWSectionName_DropDownClosed;
            cmbEWSectionName.DropDownClosed += cmbEWSectionName_DropDownClosed;
            // UpdateControls calls the DropDownClosed handler right after, which replaces this
            // text with the text of the selected item.
            _toolTipEWSectionName.SetToolTip(
                cmbEWSectionName,
                UiText("LiveSectionsSettings_TooltipSectionTemplate", "Section view template (optional — leave blank to create from defaults)"));

            cmbNSSectionName.Items.Clear();
            cmbNSSectionName.Items.AddRange(resolvedViews2D.ToArray());
            EnsureNoneOption(cmbNSSectionName);
            cmbNSSectionName.DropDownWidth = (int)GetMaxComboWidth(resolvedViews2D, cmbNSSectionName) + 22;
            cmbNSSectionName.DropDownClosed -= cmbNSSectionName_DropDownClosed;
            cmbNSSectionName.DropDownClosed += cmbNSSectionName_DropDownClosed;
            _toolTipNSSectionName.SetToolTip(
                cmbNSSectionName,
                UiText("LiveSectionsSettings_TooltipSectionTemplate", "Section view template (optional — leave blank to create from defaults)"));

            cmbThreeDSectionName.Items.Clear();
            cmbThreeDSectionName.Items.AddRange(resolvedViews3D.ToArray());
            EnsureNoneOption(cmbThreeDSectionName);
            cmbThreeDSectionName.DropDownWidth = (int)GetMaxComboWidth(resolvedViews3D, cmbThreeDSectionName) + 22;
            cmbThreeDSectionName.DropDownClosed -= cmbThreeDSectionName_DropDownClosed;
            cmbThreeDSectionName.DropDownClosed += cmbThreeDSectionName_DropDownClosed;
            _toolTipThreeDSectionName.SetToolTip(
                cmbThreeDSectionName,
                UiText("LiveSectionsSettings_Tooltip3DTemplate", "3D view template (optional — leave blank to create from defaults)"));

            cmbThreeDLiveZoomLevel.Items.Clear();
            // Items are the localized zoom strings; UpdateControls finds the index by text through
            // ConvertFromZoomLevel, so both must use the same resource values.
            cmbThreeDLiveZoomLevel.Items.AddRange(new string[] { ViewSyncResources.Zoom_VeryTight, ViewSyncResources.Zoom_Tight, ViewSyncResources.Zoom_Standard, ViewSyncResources.Zoom_Loose, ViewSyncResources.Zoom_VeryLoose });

            UpdateControls();

            // Append the 2D section color + line-weight row beneath the vertical offset.
            AddAppearanceControls();

            ApplyLicenseRestrictionsToUi();
        }

        /// <summary>
        /// Copies every field into its control. Setting a checkbox can raise CheckedChanged and run
        /// SetFeatureSettings before the other controls are set, so SetFeatureSettings runs again
        /// at the end, once all values are in place.
        /// </summary>
        public void UpdateControls()
        {
            chkLiveSections.Checked = Live2DSection;
            chkLive3D.Checked = Live3DSectionBox;
            cmbNSSectionName.SelectedIndex = FindTemplateIndex(cmbNSSectionName, Live2DNSSectionName);
            // Called directly so the tooltip shows the newly selected template without a drop-down
            // being opened.
            cmbNSSectionName_DropDownClosed(cmbNSSectionName, EventArgs.Empty);
            cmbEWSectionName.SelectedIndex = FindTemplateIndex(cmbEWSectionName, Live2DEWSectionName);
            cmbEWSectionName_DropDownClosed(cmbEWSectionName, EventArgs.Empty);
            cmbThreeDSectionName.SelectedIndex = FindTemplateIndex(cmbThreeDSectionName, LiveThreeDSectionName);
            cmbThreeDSectionName_DropDownClosed(cmbThreeDSectionName, EventArgs.Empty);
            cmbThreeDLiveZoomLevel.SelectedIndex = cmbThreeDLiveZoomLevel.Items.IndexOf(ConvertFromZoomLevel(LiveThreeDLiveZoomLevel));
            chkLiveThreeDLiveZoomFit.Checked = LiveThreeDLiveZoomFit;
            chkLive3DManuallySetCrop.Checked = Live3DManuallySetCrop;
            // ToString here and TryParse in ValidatePercent both use the current culture, so a
            // shown value such as 12.5 parses back unchanged.
            txtTopPercent.Text = Live2DTopPercent.ToString();
            txtBottomPercent.Text = Live2DBottomPercent.ToString();
            trackBar2.Value = liveSectionDelay;
            if (_btn2DColor != null)
            {
                _btn2DColor.BackColor = Live2DSectionColor;
            }
            if (_num2DWeight != null)
            {
                _num2DWeight.Value = Math.Max(1, Math.Min(16, Live2DSectionLineWeight));
            }

            // Because this runs after the checkboxes above are set, zoom fit and manual crop end
            // up unchecked whenever live 3D is off, even if their fields are true.
            SetFeatureSettings();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // When the ArrangeViews flag is false, percent validation and the section template
            // names are skipped; the other settings are still saved.
            if(ViewSync.ArrangeViews == false)
            {
                CaptureNonSectionSettings();
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // The || stops at the first failure, so a bad top value reports the error without
            // parsing the bottom value. The dialog stays open so the user can correct it.
            if (!ValidatePercent(txtTopPercent.Text, out double topPercent) ||
                !ValidatePercent(txtBottomPercent.Text, out double bottomPercent))
            {
                new TaskDialog(ViewSyncResources.Msg_Error)
                {
                    MainInstruction = UiText("LiveSectionsSettings_ValidationTitle", "Invalid Live Section Setting"),
                    MainContent = UiText("LiveSectionsSettings_ValidationMessage", "Top % and Bottom % must be numbers between 0 and 100.")
                }.Show();
                return;
            }

            Live2DTopPercent = topPercent;
            Live2DBottomPercent = bottomPercent;
            // The none entry, or no selection, is stored as an empty string.
            Live2DNSSectionName = NormalizeTemplateSelection(cmbNSSectionName.SelectedItem as string);
            Live2DEWSectionName = NormalizeTemplateSelection(cmbEWSectionName.SelectedItem as string);
            LiveThreeDSectionName = NormalizeTemplateSelection(cmbThreeDSectionName.SelectedItem as string);
            CaptureNonSectionSettings();
            // Runs after CaptureNonSectionSettings so a non-Pro license always saves both live
            // section switches as false, whatever the checkboxes showed.
            ApplyLicenseRestrictionsToSelections();

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Copies the zoom, crop, line appearance, both live switches and the delay. A missing zoom
        /// selection becomes STANDARD through ConvertToZoomLevel.
        /// </summary>
        private void CaptureNonSectionSettings()
        {
            LiveThreeDLiveZoomLevel = ConvertToZoomLevel(cmbThreeDLiveZoomLevel.SelectedItem as string);
            LiveThreeDLiveZoomFit = chkLiveThreeDLiveZoomFit.Checked;
            Live3DManuallySetCrop = chkLive3DManuallySetCrop.Checked;

            // 2D section line appearance controls (added at runtime for this dialog).
            if (_btn2DColor != null)
            {
                Live2DSectionColor = _btn2DColor.BackColor;
            }
            if (_num2DWeight != null)
            {
                Live2DSectionLineWeight = (int)_num2DWeight.Value;
            }

            Live3DSectionBox = chkLive3D.Checked;
            Live2DSection = chkLiveSections.Checked;
            liveSectionDelay = trackBar2.Value;
        }

        private void chkLiveSections_CheckedChanged(object sender, EventArgs e)
        {
            SetFeatureSettings();
        }

        private void chkLive3D_CheckedChanged(object sender, EventArgs e)
        {
            SetFeatureSettings();
        }

        /// <summary>
        /// Enables the 2D controls from the live sections checkbox and the 3D controls from the
        /// live 3D checkbox, and enables the delay slider when either is on. It then lets the
        /// license pass override these states.
        /// </summary>
        private void SetFeatureSettings()
        {
            // Returns during the license pass, whose own checkbox changes fire this handler; that
            // pass sets all enabled states itself.
            if (_isApplyingLicenseRestrictions)
            {
                return;
            }

            bool live2DEnabled = chkLiveSections.Checked;
            cmbEWSectionName.Enabled = live2DEnabled;
            cmbNSSectionName.Enabled = live2DEnabled;
            groupBoxVerticalOffset.Enabled = live2DEnabled;
            if (_btn2DColor != null) _btn2DColor.Enabled = live2DEnabled;
            if (_num2DWeight != null) _num2DWeight.Enabled = live2DEnabled;

            bool live3DEnabled = chkLive3D.Checked;
            cmbThreeDSectionName.Enabled = live3DEnabled;
            chkLive3DManuallySetCrop.Enabled = live3DEnabled;
            chkLiveThreeDLiveZoomFit.Enabled = live3DEnabled;
            cmbThreeDLiveZoomLevel.Enabled = live3DEnabled;
            // Clears dependent 3D options when live 3D is off, so disabled options are never saved
            // as checked.
            if (!live3DEnabled)
            {
                chkLive3DManuallySetCrop.Checked = false;
                chkLiveThreeDLiveZoomFit.Checked = false;
            }

            bool anyLiveSection = live2DEnabled || live3DEnabled;
            trackBar2.Enabled = anyLiveSection;

            ApplyLicenseRestrictionsToUi();
        }

        /// <summary>
        /// For a non-Pro license, both live switches are unchecked and disabled, and every control
        /// that depends on them is disabled. For Pro, it sets the same enabled states as
        /// SetFeatureSettings, since both derive them from the checkboxes.
        /// </summary>
        private void ApplyLicenseRestrictionsToUi()
        {
            if (_isApplyingLicenseRestrictions)
            {
                return;
            }

            bool isPro = ViewSyncLicenseService.IsPro;

            // Set before any checkbox change, and reset in finally even if an exception is thrown,
            // so the dialog's event handlers are not left blocked.
            _isApplyingLicenseRestrictions = true;
            try
            {
                if (!isPro)
                {
                    chkLiveSections.Checked = false;
                    chkLive3D.Checked = false;
                }

                chkLiveSections.Enabled = isPro;
                chkLive3D.Enabled = isPro;

                bool live2DEnabled = isPro && chkLiveSections.Checked;
                cmbEWSectionName.Enabled = live2DEnabled;
                cmbNSSectionName.Enabled = live2DEnabled;
                groupBoxVerticalOffset.Enabled = live2DEnabled;
                if (_btn2DColor != null) _btn2DColor.Enabled = live2DEnabled;
                if (_num2DWeight != null) _num2DWeight.Enabled = live2DEnabled;

                bool live3DEnabled = isPro && chkLive3D.Checked;
                cmbThreeDSectionName.Enabled = live3DEnabled;
                chkLive3DManuallySetCrop.Enabled = live3DEnabled;
                chkLiveThreeDLiveZoomFit.Enabled = live3DEnabled;
                cmbThreeDLiveZoomLevel.Enabled = live3DEnabled;

                trackBar2.Enabled = isPro && (chkLiveSections.Checked || chkLive3D.Checked);
            }
            finally
            {
                _isApplyingLicenseRestrictions = false;
            }
        }

        /// <summary>
        /// Only changes the fields, not the controls, so it affects saved values after OK.
        /// </summary>
        private void ApplyLicenseRestrictionsToSelections()
        {
            if (ViewSyncLicenseService.IsPro)
            {
                return;
            }

            Live3DSectionBox = false;
            Live2DSection = false;
        }

        private void cmbNSSectionName_DropDownClosed(object sender, EventArgs e)
        {
            // The sender is cast directly because UpdateControls passes the combo itself;
            // RemoveAll drops the previous tip before showing the text of the current selection.
            ComboBox cb = (ComboBox)sender;
            _toolTipNSSectionName.RemoveAll();
            _toolTipNSSectionName.SetToolTip(cb, cb.Text);
        }

        private void cmbEWSectionName_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            _toolTipEWSectionName.RemoveAll();
            _toolTipEWSectionName.SetToolTip(cb, cb.Text);
        }

        private void cmbThreeDSectionName_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            _toolTipThreeDSectionName.RemoveAll();
            _toolTipThreeDSectionName.SetToolTip(cb, cb.Text);
        }

        /// <summary>
        /// Removes any existing none entries, matching both the localized text and the literal,
        /// then inserts one at index 0. Walking backwards keeps indices valid during RemoveAt. For
        /// example, ["A", "(None)", "B"] becomes ["(None)", "A", "B"]. A template whose name equals
        /// either text is removed as well.
        /// </summary>
        private void EnsureNoneOption(ComboBox combo)
        {
            if (combo == null)
            {
                return;
            }

            for (int i = combo.Items.Count - 1; i >= 0; i--)
            {
                if (combo.Items[i] is string value && !string.IsNullOrWhiteSpace(value))
                {
                    if (value == _noneOptionText || value == "(None)")
                    {
                        combo.Items.RemoveAt(i);
                    }
                }
            }

            combo.Items.Insert(0, _noneOptionText);
        }

        /// <summary>
        /// Returns the index of the named template, or the none entry when the name is empty or not
        /// listed. For example, a stored "ViewSyncSectionNS" missing from the list selects index 0.
        /// </summary>
        private int FindTemplateIndex(ComboBox combo, string templateName)
        {
            if (!string.IsNullOrEmpty(templateName))
            {
                int index = combo.Items.IndexOf(templateName);
                if (index >= 0)
                {
                    return index;
                }
            }

            int noneIndex = combo.Items.IndexOf(_noneOptionText);
            // Checks the literal only if the localized text is not found; -1 clears the selection.
            return noneIndex >= 0 ? noneIndex : combo.Items.IndexOf("(None)");
        }

        /// <summary>
        /// Turns a missing selection or either form of the none text into an empty string; any
        /// other name is returned unchanged.
        /// </summary>
        private string NormalizeTemplateSelection(string selection)
        {
            if (string.IsNullOrEmpty(selection) || selection == "(None)" || selection == _noneOptionText)
            {
                return string.Empty;
            }

            return selection;
        }

        /// <summary>
        /// Accepts any number that parses in the current culture and lies in 0 to 100 inclusive.
        /// For example, "50" passes, while "-1", "101" and "abc" fail. NaN fails both comparisons.
        /// </summary>
        private static bool ValidatePercent(string text, out double result)
        {
            if (!double.TryParse(text, out result))
            {
                return false;
            }

            return result >= 0 && result <= 100;
        }

        /// <summary>
        /// Starts from the combo's own width, so the result is never narrower than the combo. Each
        /// string is measured in the combo's font, and the Graphics object is disposed afterwards.
        /// </summary>
        private static float GetMaxComboWidth(List<string> items, ComboBox cbox)
        {
            using (Graphics g = cbox.CreateGraphics())
            {
                float maxWidth = cbox.Width;

                foreach (string s in items)
                {
                    SizeF size = g.MeasureString(s, cbox.Font);
                    if (size.Width > maxWidth)
                        maxWidth = size.Width;
                }

                return maxWidth;
            }
        }

        /// <summary>
        /// Matches the text against the localized zoom strings; null or unknown text returns
        /// STANDARD, the same default ConvertFromZoomLevel uses for the other direction.
        /// </summary>
        private ViewSyncZoomLevel ConvertToZoomLevel(string zoomLevelText)
        {
            if (zoomLevelText == ViewSyncResources.Zoom_VeryLoose)
                return ViewSyncZoomLevel.VERY_LOOSE;
            else if (zoomLevelText == ViewSyncResources.Zoom_Loose)
                return ViewSyncZoomLevel.LOOSE;
            else if (zoomLevelText == ViewSyncResources.Zoom_Tight)
                return ViewSyncZoomLevel.TIGHT;
            else if (zoomLevelText == ViewSyncResources.Zoom_VeryTight)
                return ViewSyncZoomLevel.VERY_TIGHT;

            return ViewSyncZoomLevel.STANDARD;
        }

        private string ConvertFromZoomLevel(ViewSyncZoomLevel zoomLevel)
        {
            if (zoomLevel == ViewSyncZoomLevel.VERY_LOOSE)
                return ViewSyncResources.Zoom_VeryLoose;
            else if (zoomLevel == ViewSyncZoomLevel.LOOSE)
                return ViewSyncResources.Zoom_Loose;
            else if (zoomLevel == ViewSyncZoomLevel.TIGHT)
                return ViewSyncResources.Zoom_Tight;
            else if (zoomLevel == ViewSyncZoomLevel.VERY_TIGHT)
                return ViewSyncResources.Zoom_VeryTight;

            return ViewSyncResources.Zoom_Standard;
        }
    }
}
