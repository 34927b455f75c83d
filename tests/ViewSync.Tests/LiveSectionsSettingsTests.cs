/*
 * Fills the live-sections settings dialog the way stored document settings would, shows it, and
 * reads its private controls by reflection. It checks two things while no Pro licence is active:
 * how the template lists and their selections are built, and that the live options and their
 * controls are turned off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ViewSync.Licensing;
using Xunit;

namespace ViewSync.Tests
{
    public class LiveSectionsSettingsTests
    {
        [Fact]
        public void TemplateListsStartWithNoneAndLiveBoxesAreOffWithoutPro()
        {
            // The checks on unchecked, disabled controls below hold only while the licence service
            // reports no Pro, so this guard comes first.
            Assert.False(ViewSyncLicenseService.IsPro);
            // Filled as ViewSyncLiveSectionsSettings fills it from a document's stored settings.
            using (var dialog = new LiveSectionsSettings
            {
                Live2DSection = true,
                Live3DSectionBox = true,
                Live2DNSSectionName = "Section B",
                Live2DEWSectionName = string.Empty,
                LiveThreeDSectionName = "Deleted 3D",
                liveSectionDelay = 2,
                views2D = new List<string> { "Section A", "Section B" },
                views3D = new List<string> { "{3D}" }
            })
            {
                dialog.Show();
                // DoEvents lets pending window messages run before the controls are read.
                Application.DoEvents();

                var ns = Control<ComboBox>(dialog, "cmbNSSectionName");
                var ew = Control<ComboBox>(dialog, "cmbEWSectionName");
                var threeD = Control<ComboBox>(dialog, "cmbThreeDSectionName");
                // Each list gets "(None)" first, then the given view names in their given order;
                // the 3D list takes only views3D.
                Assert.Equal(new[] { "(None)", "Section A", "Section B" }, ns.Items.Cast<string>());
                Assert.Equal(new[] { "(None)", "{3D}" }, threeD.Items.Cast<string>());
                Assert.Equal("Section B", ns.SelectedItem);
                // An empty or missing template selects "(None)".
                Assert.Equal("(None)", ew.SelectedItem);
                Assert.Equal("(None)", threeD.SelectedItem);

                foreach (string name in new[] { "chkLiveSections", "chkLive3D" })
                {
                    Assert.False(Control<CheckBox>(dialog, name).Checked);
                    Assert.False(Control<CheckBox>(dialog, name).Enabled);
                }
                Assert.False(ns.Enabled);
                Assert.False(threeD.Enabled);
                Assert.False(Control<TrackBar>(dialog, "trackBar2").Enabled);
                dialog.Close();
            }
        }

        /// <summary>
        /// Reads a private instance field of the form by name; if no such field exists, GetField
        /// returns null and GetValue then throws, failing the test.
        /// </summary>
        private static T Control<T>(Form form, string field)
        {
            return (T)form.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }
    }
}
