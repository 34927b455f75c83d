/*
 * Tests TextLibrary.SetLanguage and the ChooseLanguage dialog, which both work on the process-wide
 * cultures. xUnit disposes each test's instance, so Dispose puts English back in TextLibrary and
 * in ChooseLanguage.LastSetLanguage. A German culture set by one test therefore does not reach the
 * tests that follow.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ViewSync.UI;
using Xunit;

namespace ViewSync.Tests
{
    public class LanguageTests : IDisposable
    {
        public void Dispose()
        {
            TextLibrary.SetLanguage(ViewSyncLanguage.ENGLISH);
            ChooseLanguage.LastSetLanguage = ViewSyncLanguage.ENGLISH;
        }

        [Fact]
        public void SetLanguageSwitchesBothCulturesAndLoadsThatLanguagesTexts()
        {
            TextLibrary.SetLanguage(ViewSyncLanguage.GERMAN);

            Assert.Equal("de", CultureInfo.CurrentCulture.Name);
            Assert.Equal("de", CultureInfo.CurrentUICulture.Name);
            Assert.Equal(ViewSyncLanguage.GERMAN, TextLibrary.SelectedLanguage);
            // The same resource property reads "Sprache" here and "Language" after English is set,
            // so the loaded texts follow the language chosen.
            Assert.Equal("Sprache", ViewSyncResources.Ribbon_SelectLanguage);

            TextLibrary.SetLanguage(ViewSyncLanguage.ENGLISH);
            Assert.Equal("en", CultureInfo.CurrentUICulture.Name);
            Assert.Equal("Language", ViewSyncResources.Ribbon_SelectLanguage);
        }

        [Fact]
        public void LanguageDialogCancelOrOkOnTheSameLanguageChangesNothing()
        {
            // Starts from English so the dialog has a known language to preselect and to compare
            // against afterwards.
            TextLibrary.SetLanguage(ViewSyncLanguage.ENGLISH);
            foreach (string buttonText in new[] { "Cancel", "OK" })
            {
                using (var dialog = new ChooseLanguage())
                {
                    dialog.Show();
                    var list = dialog.Controls.OfType<ListBox>().Single();
                    // The list's indices match the enum's numeric values, so the current
                    // language's index is the one preselected.
                    Assert.Equal((int)ViewSyncLanguage.ENGLISH, list.SelectedIndex);
                    if (buttonText == "Cancel")
                    {
                        // Only the Cancel pass moves the selection to German, showing that Cancel
                        // drops a pending choice. The OK pass keeps English, so OK on the current
                        // language must not count as a change.
                        list.SelectedIndex = (int)ViewSyncLanguage.GERMAN;
                    }

                    // The button is found by its visible text, so each pass clicks Cancel or OK in
                    // turn.
                    dialog.Controls.OfType<Button>().Single(b => b.Text == buttonText).PerformClick();

                    Assert.Equal(buttonText == "OK" ? DialogResult.OK : DialogResult.Cancel, dialog.DialogResult);
                    Assert.False(dialog.WasChanged);
                    Assert.Equal(ViewSyncLanguage.ENGLISH, ChooseLanguage.LastSetLanguage);
                    Assert.Equal("en", CultureInfo.CurrentUICulture.Name);
                    dialog.Close();
                }
            }
        }
    }
}
