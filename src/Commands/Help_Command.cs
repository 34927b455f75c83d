using System;
using System.Diagnostics;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// Opens the help page, the one the ribbon's contextual help names, in the default browser.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Help_Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            OpenInBrowser(ViewSync.ViewSyncHelpWebsiteUrl);
            return Result.Succeeded;
        }

        /// <summary>
        /// Shared with Purchase_Command. A failure is logged and shown, never thrown to the host.
        /// </summary>
        internal static void OpenInBrowser(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser. With
                // false, Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                ViewSyncLog.Error(exception, "[ViewSync][Browser] Unable to open " + url);
                TaskDialog.Show(
                    UI.ViewSyncResources.Msg_Error,
                    ViewSync.GetLocalizedText("Msg_UnableToOpenUrl", "Unable to open the page:") + " " + url + Environment.NewLine + exception.Message);
            }
        }
    }
}
