using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// Opens the Live Sections Settings dialog on the active document's settings. OK keeps and
    /// applies them, then starts or stops a live mode that was switched, as its toggle does.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ViewSyncLiveSectionsSettings : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            ViewSyncSettingsStorage settings = LiveSectionModes.LoadSettings(doc);
            // The running state, not the stored setting, is what the dialog's choice is compared
            // with after OK, so only a mode whose state would change is started or stopped.
            bool was2D = ViewSync.Live2DSection;
            bool was3D = ViewSync.Live3DSectionBox;

            // The form is disposed when the block ends, whichever button closed it.
            using (var dialog = new LiveSectionsSettings
            {
                Live2DSection = settings.SyncLive2Dsetting,
                Live3DSectionBox = settings.SyncSectionBox3D,
                Live2DNSSectionName = settings.TwoDNSViewName,
                Live2DEWSectionName = settings.TwoDEWViewName,
                LiveThreeDSectionName = settings.ThreeDSectionViewName,
                Live2DTopPercent = settings.Live2DTopPercent,
                Live2DBottomPercent = settings.Live2DBottomPercent,
                LiveThreeDLiveZoomFit = settings.ThreeDLiveZoomFit,
                LiveThreeDLiveZoomLevel = settings.ThreeDLiveZoomLevel,
                Live3DManuallySetCrop = settings.Live3DManuallySetCrop,
                liveSectionDelay = settings.LiveSectionDelay,
                Live2DSectionColor = System.Drawing.Color.FromArgb(settings.Live2DSectionColorArgb),
                Live2DSectionLineWeight = settings.Live2DSectionLineWeight,
                views2D = CollectViewNames(doc, ViewType.Section),
                views3D = CollectViewNames(doc, ViewType.ThreeD)
            })
            {
                // On Cancel nothing is written or saved and no mode changes; only the buttons are
                // refreshed.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    settings.SyncLive2Dsetting = dialog.Live2DSection;
                    settings.SyncSectionBox3D = dialog.Live3DSectionBox;
                    settings.TwoDNSViewName = dialog.Live2DNSSectionName;
                    settings.TwoDEWViewName = dialog.Live2DEWSectionName;
                    settings.ThreeDSectionViewName = dialog.LiveThreeDSectionName;
                    settings.Live2DTopPercent = dialog.Live2DTopPercent;
                    settings.Live2DBottomPercent = dialog.Live2DBottomPercent;
                    settings.ThreeDLiveZoomFit = dialog.LiveThreeDLiveZoomFit;
                    settings.ThreeDLiveZoomLevel = dialog.LiveThreeDLiveZoomLevel;
                    settings.Live3DManuallySetCrop = dialog.Live3DManuallySetCrop;
                    settings.LiveSectionDelay = dialog.liveSectionDelay;
                    System.Drawing.Color lineColor = dialog.Live2DSectionColor;
                    // ToArgb keeps alpha as well, so it round-trips with the FromArgb that filled
                    // the dialog and an unchanged colour is stored as the same number.
                    settings.Live2DSectionColorArgb = lineColor.ToArgb();
                    settings.Live2DSectionLineWeight = dialog.Live2DSectionLineWeight;

                    // SetAppSettings clears any pending start, so the switched modes are started
                    // after it. A start that fails (no plan active) leaves its mode off.
                    ViewSync.thisApp.SetAppSettings(settings);
                    if (settings.SyncLive2Dsetting != was2D)
                    {
                        // Start2D runs only when the mode was switched on. Stop2D runs when it was
                        // switched off or when its start returned false.
                        if (!settings.SyncLive2Dsetting || !LiveSectionModes.Start2D(uidoc, settings))
                        {
                            LiveSectionModes.Stop2D(settings);
                        }
                    }
                    if (settings.SyncSectionBox3D != was3D)
                    {
                        if (!settings.SyncSectionBox3D || !LiveSectionModes.Start3D(uidoc, settings))
                        {
                            LiveSectionModes.Stop3D(settings);
                        }
                    }
                    // Saved after the starts and stops, which are given this same settings object.
                    LiveSectionModes.SaveSettings(settings, doc);
                }
            }

            ViewSync.RefreshLiveSectionButtonStates();
            return Result.Succeeded;
        }

        /// <summary>
        /// Names of the document's views and view templates of one type, without the current
        /// user's own live views, which are not meant as templates.
        /// </summary>
        private static List<string> CollectViewNames(Document doc, ViewType viewType)
        {
            // OfClass(typeof(View)) also returns view templates. Distinct keeps one entry per
            // name, and the list is sorted in the current culture's string order.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.ViewType == viewType
                    && !LiveSectionViewService.IsCurrentUserLive2DSectionName(v.Name)
                    && !LiveSectionViewService.IsCurrentUserLive3DSectionName(v.Name))
                .Select(v => v.Name)
                .Distinct()
                .OrderBy(name => name)
                .ToList();
        }
    }
}
