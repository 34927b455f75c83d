/*
 * Saves and loads the settings object under a temporary application-data root. The cases covered
 * are: a file per document named from a hash of its path, a shared file when the document is
 * missing, defaults when no file exists, no write when nothing changed, and an unchanged object
 * when the file is corrupt. The constructor creates the root, and Dispose deletes it with
 * everything beneath it.
 */
using System;
using System.IO;
using System.Linq;
using ViewSync;
using ViewSync.UI;
using Xunit;

namespace ViewSync.Tests
{
    public class SettingsStorageTests : IDisposable
    {
        private readonly string _appData = Path.Combine(Path.GetTempPath(), "vs-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The folder under the given root where SaveAppSettings and LoadAppSettings keep their
        /// files.
        /// </summary>
        private string SettingsDir => Path.Combine(_appData, "Solletro", "ViewSync");

        public SettingsStorageTests()
        {
            Directory.CreateDirectory(_appData);
        }

        public void Dispose()
        {
            Directory.Delete(_appData, true);
        }

        [Fact]
        public void DocumentSettingsRoundTripUnderTheFileNamedFromThePathHash()
        {
            string doc = Path.Combine(_appData, "Tower.rvt");
            // The document file has to exist; for a missing one the shared file is used instead,
            // as the next test shows.
            File.WriteAllText(doc, "");
            var saved = new ViewSyncSettingsStorage { SyncOn = true, delay = 3, TwoDNSViewName = "NS tpl", SavedLanguage = ViewSyncLanguage.GERMAN, Live2DTopPercent = 12.5 };

            Assert.True(saved.SaveAppSettings(_appData, false, doc));

            // The name must stay the same across sessions and versions, or a project's settings are lost.
            int hash = doc.Aggregate(23, (h, c) => unchecked(h * 31 + c));
            Assert.Equal(new[] { hash + ".config" }, Directory.GetFiles(SettingsDir).Select(Path.GetFileName));
            var loaded = new ViewSyncSettingsStorage();
            Assert.True(loaded.LoadAppSettings(_appData, doc));
            Assert.True(loaded.SyncOn);
            Assert.Equal(3, loaded.delay);
            Assert.Equal("NS tpl", loaded.TwoDNSViewName);
            Assert.Equal(ViewSyncLanguage.GERMAN, loaded.SavedLanguage);
            Assert.Equal(12.5, loaded.Live2DTopPercent);
        }

        [Fact]
        public void WithoutAnExistingDocumentTheSharedFileIsUsed()
        {
            // With no document path, the save writes the shared ViewSync.config.
            new ViewSyncSettingsStorage { SyncOn = true }.SaveAppSettings(_appData);
            Assert.True(File.Exists(Path.Combine(SettingsDir, "ViewSync.config")));

            // An unsaved or moved document (its file is missing) reads the shared file.
            var loaded = new ViewSyncSettingsStorage();
            // Because missing.rvt does not exist on disk, the load reads the shared file written
            // above.
            Assert.True(loaded.LoadAppSettings(_appData, Path.Combine(_appData, "missing.rvt")));
            Assert.True(loaded.SyncOn);
        }

        [Fact]
        public void WithoutAFileTheLoadResetsToTheDefaults()
        {
            string doc = Path.Combine(_appData, "New.rvt");
            File.WriteAllText(doc, "");
            var settings = new ViewSyncSettingsStorage { SyncOn = true, SyncingPlanViews = false, delay = 7, TwoDEWViewName = "x", SavedLanguage = ViewSyncLanguage.FRENCH, Live2DSectionLineWeight = 2 };

            // With neither a per-document file nor a shared file, the load still returns true and
            // resets the fields to the values a new object holds, dropping the ones set above.
            Assert.True(settings.LoadAppSettings(_appData, doc));

            var defaults = new ViewSyncSettingsStorage();
            Assert.False(settings.SyncOn);
            Assert.True(settings.SyncingPlanViews);
            Assert.Equal(defaults.delay, settings.delay);
            Assert.Equal(string.Empty, settings.TwoDEWViewName);
            Assert.Equal(ViewSyncLanguage.ENGLISH, settings.SavedLanguage);
            Assert.Equal(defaults.Live2DSectionLineWeight, settings.Live2DSectionLineWeight);
        }

        [Fact]
        public void AnUnchangedObjectWritesNothing()
        {
            var settings = new ViewSyncSettingsStorage { SyncOn = false };
            // SyncOn false equals its default, so nothing is pending; the save reports success
            // without even creating the folder.
            Assert.True(settings.SaveAppSettings(_appData));
            Assert.False(Directory.Exists(SettingsDir));

            settings.SyncOn = true;
            Assert.True(settings.SaveAppSettings(_appData));
            string file = Path.Combine(SettingsDir, "ViewSync.config");
            // Deleting the file lets the next save show whether it writes again.
            File.Delete(file);

            // The save cleared the pending change, and a load never marks one.
            Assert.True(settings.SaveAppSettings(_appData));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ACorruptFileLeavesTheObjectAsItWas()
        {
            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(Path.Combine(SettingsDir, "ViewSync.config"), "<ViewSyncSettingsStorage><SyncOn>maybe");
            var settings = new ViewSyncSettingsStorage { SyncOn = true, delay = 5, TwoDNSViewName = "kept" };

            // Load returns false for the truncated XML and leaves every field set above as it was.
            Assert.False(settings.LoadAppSettings(_appData));

            Assert.True(settings.SyncOn);
            Assert.Equal(5, settings.delay);
            Assert.Equal("kept", settings.TwoDNSViewName);
        }
    }
}
