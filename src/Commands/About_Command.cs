using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// Opens the licence dialog: the product, its tier, key activation and deactivation, and the
    /// checkout. The dialog refreshes the licence state, and with it the ribbon, itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class About_Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (var dialog = new LicenseManagementDialog(Licensing.ViewSyncLicenseService.LicenseManager))
            {
                dialog.ShowDialog();
            }
            return Result.Succeeded;
        }
    }
}
