/*
 * Drives the sync settings dialog through its controls. Without Pro, the plan, elevation and
 * vertical-extent options show unchecked and disabled whatever the settings hold. The OK and
 * Cancel buttons decide whether edits reach the settings object.
 */
using System.Windows.Forms;
using ViewSync.Licensing;
using Xunit;

namespace ViewSync.Tests
{
    public class SyncSettingsTests
    {
        [Fact]
        public void ShowsTheSettingsWithProOnlyOnesOffAndDisabledWithoutPro()
        {
            // SyncingPlanViews is true here, yet the dialog must show it unchecked because the
            // licence is not Pro.
            var settings = new ViewSyncSettingsStorage { Syncing3DViews = false, DoNotSyncViewsOnSheets = true, SyncingPlanViews = true, delay = 3 };
            Assert.False(ViewSyncLicenseService.IsPro);

            using (var dialog = new SyncSettings(settings, ViewSyncLicenseService.IsPro))
            {
                dialog.Show();
                Assert.False(Box(dialog, "chkSyncing3DViews").Checked);
                Assert.True(Box(dialog, "chkSyncing3DViews").Enabled);
                Assert.True(Box(dialog, "chkDoNotSyncViewsOnSheets").Checked);
                Assert.Equal(3, Find<TrackBar>(dialog, "trackBarDelay").Value);
                foreach (string name in new[] { "chkSyncingPlanViews", "chkSyncingElevationViews", "chkSyncingElevationsWithPlans", "chkDoNotChange3DVerticalExtents" })
                {
                    Assert.False(Box(dialog, name).Checked);
                    Assert.False(Box(dialog, name).Enabled);
                }
                dialog.Close();
            }
        }

        [Fact]
        public void OkHandsBackTheChangesAndCancelLeavesTheSettingsAlone()
        {
            foreach (string button in new[] { "btnCancel", "btnOK" })
            {
                var settings = new ViewSyncSettingsStorage { Syncing3DViews = true, delay = 1 };
                // Passing true as the licence flag enables the Pro-only boxes, so the plan option
                // can be edited.
                using (var dialog = new SyncSettings(settings, true))
                {
                    dialog.Show();
                    Box(dialog, "chkSyncing3DViews").Checked = false;
                    Box(dialog, "chkSyncingPlanViews").Checked = false;
                    Find<TrackBar>(dialog, "trackBarDelay").Value = 6;
                    // The same three edits are made before each button; only OK copies them to the
                    // settings, and neither button changes DoNotSyncViewsOnSheets.
                    Find<Button>(dialog, button).PerformClick();

                    bool ok = button == "btnOK";
                    Assert.Equal(ok ? DialogResult.OK : DialogResult.Cancel, dialog.DialogResult);
                    Assert.Equal(!ok, settings.Syncing3DViews);
                    Assert.Equal(!ok, settings.SyncingPlanViews);
                    Assert.Equal(ok ? 6 : 1, settings.delay);
                    Assert.True(settings.DoNotSyncViewsOnSheets);
                    dialog.Close();
                }
            }
        }

        private static CheckBox Box(Form form, string name) => Find<CheckBox>(form, name);

        /// <summary>
        /// Controls.Find with true also searches nested containers; taking [0] throws if no control
        /// has that name, failing the test.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];
    }
}
