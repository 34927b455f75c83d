using System;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// Opens the Sync Settings dialog on the active document's settings. OK keeps them for the
    /// document and applies them to the running add-in; Cancel changes nothing.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ViewSyncSettings : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var localAppDataString = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string docPathName = commandData.Application.ActiveUIDocument.Document.PathName;
            var settings = new ViewSyncSettingsStorage();
            settings.LoadAppSettings(localAppDataString, docPathName);

            using (var dialog = new SyncSettings(settings, Licensing.ViewSyncLicenseService.IsPro))
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Restrictions are applied before saving, so a setting the tier does not allow
                    // is not written as enabled.
                    Licensing.ViewSyncLicenseService.ApplyRestrictionsForTier(settings);
                    settings.SaveAppSettings(localAppDataString, true, docPathName);
                    ViewSync.thisApp.SetAppSettings(settings);
                }
            }
            return Result.Succeeded;
        }
    }
}
