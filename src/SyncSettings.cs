/*
 * Builds a fixed-size dialog in code, with one checkbox per sync setting and a trackbar for the
 * sync delay, stacked top to bottom. Each checkbox registers a closure in _applyOnOk that writes
 * its state back to the settings object. OK runs those closures in order and then stores the
 * delay, so nothing is written before OK. Positions are computed from the number of boxes already
 * added, so the rows, the delay group and the buttons all move down together when a box is added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ViewSync
{
    /// <summary>
    /// The Sync Settings dialog: one box for each sync setting and the sync delay. It reads and, on
    /// OK, writes the settings object it was given; Cancel leaves that object untouched. It does not
    /// name class ViewSync, so it runs where that class cannot load.
    /// </summary>
    internal sealed class SyncSettings : Form
    {
        /// <summary>
        /// Edited in place, so the caller's own reference shows the changes made on OK.
        /// </summary>
        private readonly ViewSyncSettingsStorage _settings;
        /// <summary>
        /// One writer per checkbox, in the order the boxes were added. Its count also gives the row
        /// index of the next box.
        /// </summary>
        private readonly List<Action> _applyOnOk = new List<Action>();
        private readonly TrackBar _delayTrackBar;

        /// <summary>
        /// allowProSettings is false when the tier is not Pro: the settings that
        /// ViewSyncLicenseService.ApplyRestrictionsForTier clears then show as off and are disabled.
        /// </summary>
        public SyncSettings(ViewSyncSettingsStorage settings, bool allowProSettings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            _settings = settings;

            SuspendLayout();

            Text = LiveSectionsSettings.UiText("SyncSettings_Title", "Sync Settings");
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            // The last argument is allowed: true keeps a box usable on every tier, while
            // allowProSettings ties it to Pro.
            AddSettingBox("chkSyncing3DViews", "SyncSettings_Sync3DViews", "Sync 3D Views",
                settings.Syncing3DViews, value => settings.Syncing3DViews = value, true);
            AddSettingBox("chkSyncingPlanViews", "SyncSettings_SyncPlanViews", "Sync Plan Views",
                settings.SyncingPlanViews, value => settings.SyncingPlanViews = value, allowProSettings);
            AddSettingBox("chkSyncingElevationViews", "SyncSettings_SyncElevationViews", "Sync Elevation Views",
                settings.SyncingElevationViews, value => settings.SyncingElevationViews = value, allowProSettings);
            AddSettingBox("chkSyncingElevationsWithPlans", "SyncSettings_SyncElevationsWithPlans", "Sync Elevations with Plans",
                settings.SyncingElevationsWithPlans, value => settings.SyncingElevationsWithPlans = value, allowProSettings);
            AddSettingBox("chkSyncing3DWithPlans", "SyncSettings_Sync3DWithPlans", "Sync 3D Views with Plans",
                settings.Syncing3DWithPlans, value => settings.Syncing3DWithPlans = value, true);
            AddSettingBox("chkMaintainPlanViewZValue", "SyncSettings_MaintainPlanViewZValue", "Maintain Plan View Z Value",
                settings.MaintainPlanViewZValue, value => settings.MaintainPlanViewZValue = value, true);
            AddSettingBox("chkDoNotSyncViewsOnSheets", "SyncSettings_DoNotSyncViewsOnSheets", "Do Not Sync Views on Sheets",
                settings.DoNotSyncViewsOnSheets, value => settings.DoNotSyncViewsOnSheets = value, true);
            AddSettingBox("chkDoNotChange3DVerticalExtents", "SyncSettings_DoNotChange3DVerticalExtents", "Do Not Change 3D Vertical Extents",
                settings.DoNotChange3DVerticalExtents, value => settings.DoNotChange3DVerticalExtents = value, allowProSettings);

            // With eight boxes this is 16 + 8 * 24 + 8 = 216, placing the delay group 8 pixels
            // below the last row's slot.
            int delayTop = 16 + _applyOnOk.Count * 24 + 8;
            var delayGroup = new GroupBox
            {
                Name = "grpDelay",
                Text = LiveSectionsSettings.UiText("SyncSettings_GroupDelay", "Sync Delay"),
                Location = new Point(12, delayTop),
                Size = new Size(336, 90)
            };
            delayGroup.Controls.Add(new Label
            {
                Text = LiveSectionsSettings.UiText("SyncSettings_LabelFasterSync", "Faster Sync"),
                AutoSize = true,
                Location = new Point(10, 22)
            });
            delayGroup.Controls.Add(new Label
            {
                Text = LiveSectionsSettings.UiText("SyncSettings_LabelBetterPerformance", "Better Model Performance"),
                AutoSize = true,
                Location = new Point(170, 22)
            });
            // Each step is half a second of settle time (ViewSyncWorker). A stored value outside
            // the bar's range is clamped, because TrackBar throws on it.
            _delayTrackBar = new TrackBar
            {
                Name = "trackBarDelay",
                Minimum = 0,
                Maximum = 8,
                Value = Math.Max(0, Math.Min(8, settings.delay)),
                Location = new Point(10, 40),
                Size = new Size(316, 45)
            };
            delayGroup.Controls.Add(_delayTrackBar);
            Controls.Add(delayGroup);

            // delayGroup.Bottom is 216 + 90 = 306, so the buttons sit at 318. The client height
            // then becomes 355, leaving 12 pixels under the 25-pixel buttons.
            int buttonTop = delayGroup.Bottom + 12;
            var okButton = new Button
            {
                Name = "btnOK",
                Text = LiveSectionsSettings.UiText("SyncSettings_ButtonOk", "OK"),
                Location = new Point(192, buttonTop),
                Size = new Size(75, 25)
            };
            // OK has no DialogResult of its own, so the click handler can write the settings
            // before it sets the result that closes the dialog.
            okButton.Click += OkButton_Click;
            var cancelButton = new Button
            {
                Name = "btnCancel",
                Text = LiveSectionsSettings.UiText("SyncSettings_ButtonCancel", "Cancel"),
                Location = new Point(273, buttonTop),
                Size = new Size(75, 25),
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // Enter triggers OK. Escape triggers Cancel, which closes with DialogResult.Cancel and
            // runs no writer.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(360, buttonTop + 37);

            // false skips an immediate layout pass, since every position was set explicitly above.
            ResumeLayout(false);
        }

        /// <summary>
        /// Each row is 24 pixels below the previous one, placed by the count of boxes already
        /// added; the fourth box sits at y = 16 + 3 * 24 = 88.
        /// </summary>
        private void AddSettingBox(string name, string resourceKey, string fallbackText, bool value, Action<bool> apply, bool allowed)
        {
            // A box that is not allowed starts unchecked and disabled, so OK writes false to its
            // setting whatever it held before.
            var box = new CheckBox
            {
                Name = name,
                Text = LiveSectionsSettings.UiText(resourceKey, fallbackText),
                Checked = allowed && value,
                Enabled = allowed,
                AutoSize = true,
                Location = new Point(16, 16 + _applyOnOk.Count * 24)
            };
            Controls.Add(box);
            // The closure captures this box and reads Checked only when OK runs, so the state at
            // that moment is what gets saved.
            _applyOnOk.Add(() => apply(box.Checked));
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            foreach (Action apply in _applyOnOk)
            {
                apply();
            }
            // The trackbar value is always within 0 to 8, so OK also stores a clamped delay if the
            // old value was out of range.
            _settings.delay = _delayTrackBar.Value;
            // Setting DialogResult on a modal form closes it, and ShowDialog returns OK.
            DialogResult = DialogResult.OK;
        }
    }
}
