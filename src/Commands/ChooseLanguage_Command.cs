/*
 * Revit command that shows the language picker dialog and, only when the user changed the choice,
 * writes the selected language into the app settings kept under the local application data folder
 * for the active document's path.
 */
using System;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class ChooseLanguage_Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var chooseLanguage = new UI.ChooseLanguage();
            chooseLanguage.ShowDialog();
            // WasChanged is read after the modal dialog closes, so an unchanged choice leaves the
            // settings on disk untouched.
            if (chooseLanguage.WasChanged)
            {
                var localAppDataString = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var settings = new ViewSyncSettingsStorage();
                
                //must call load app settings in order to prevent overwriting the disk file.
                settings.LoadAppSettings(localAppDataString, commandData.Application.ActiveUIDocument.Document.PathName);
                settings.SavedLanguage = UI.TextLibrary.SelectedLanguage;
                settings.SaveAppSettings(localAppDataString, true, commandData.Application.ActiveUIDocument.Document.PathName);
            }
            return Result.Succeeded;
        }
    }
}
