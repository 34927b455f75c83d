using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// Opens the checkout page in the default browser: the licence manager's checkout URL, or the
    /// built-in store page when none is configured.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Purchase_Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Help_Command.OpenInBrowser(ViewSync.ResolvePurchaseCheckoutUrl());
            return Result.Succeeded;
        }
    }
}
