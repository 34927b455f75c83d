/*
 * Wraps one open Revit view for zoom syncing: it resolves the view element, notes whether it is
 * the active lead view, classifies it by name and type, and captures its zoom corners. The lead
 * view turns its corners and the previously stored corners into a zoom ratio. Each non-lead
 * north/south or east/west view then applies that ratio through UIView.Zoom.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ViewSync.ViewGeometry
{
    public class AvailableView
    {
        public readonly bool IsLeadView;
        public readonly UIView UIView;
        public readonly View View;
        public readonly string Name;
        public List<XYZ> Corners = new List<XYZ>();
        public readonly ViewSync_ViewType Type;
        public CameraViewChange ViewChange;

        public AvailableView(UIView uiView, UIApplication uiApp)
        {
            UIView = uiView;
            View = uiApp.ActiveUIDocument.Document.GetElement(uiView.ViewId) as View;

            //the active view in Revit
            IsLeadView = uiApp.ActiveUIDocument.ActiveView.Id == View.Id;
            Name = View.Name;
            Type = ClassifyViewType();
            Corners = uiView.GetZoomCorners() as List<XYZ>;
        }

        public CameraViewChange? CalculateCameraViewChange()
        {
            if (!IsLeadView)
            {
                return null;
            }

            //does not take into account panning, just zoom
            var oldCornersDist = ViewSync.OldZoomCorners[0] - ViewSync.OldZoomCorners[1];
            var newCornersDist = Corners[0] - Corners[1];

            // Ratio of the new corner diagonal to the old one; for example, old length 100 and new
            // 50 give 0.5, so followers zoom by 2.
            var ratio = newCornersDist.GetLength() / oldCornersDist.GetLength();
            // absRatio is always at least 1 so zooming in and out compare alike; rounding to one
            // decimal means a ratio of 1.04 becomes 1.0 and counts as no change.
            var absRatio = ratio > 1 ? ratio : 1 / ratio;

            return new CameraViewChange()
            {
                ChangeInZoomRatio = 1 / ratio,
                HasChanged = Math.Round(Math.Abs(absRatio), 1) > 1
            };
        }

        public void ApplyViewSynchronisation(CameraViewChange leadCameraChange)
        {
            if (IsLeadView)
            {
                //If this view is the active(lead) view, then don't change.
                return;
            }

            // Only elevation-like types follow; level plans, 3D and unknown views are left alone
            // even when they are not the lead.
            bool typeMatch = Type == ViewSync_ViewType.NS || Type == ViewSync_ViewType.EW;

            if (typeMatch)
            {
                UIView.Zoom(leadCameraChange.ChangeInZoomRatio);
            }
        }

        private ViewSync_ViewType ClassifyViewType()
        {
            ViewSync_ViewType type;

            // Checks run in order and are case-sensitive, so a view named with both North and
            // Level is NS, and a lowercase north is not matched.
            if (Name.Contains("North") || Name.Contains("South"))
            {
                type = ViewSync_ViewType.NS;
            }
            else if (Name.Contains("East") || Name.Contains("West"))
            {
                type = ViewSync_ViewType.EW;
            }
            else if (Name.Contains("Level") && (View.ViewType == ViewType.FloorPlan || View.ViewType == ViewType.CeilingPlan))
            {
                type = ViewSync_ViewType.Level;
            }
            else if (View.ViewType == ViewType.ThreeD)
            {
                type = ViewSync_ViewType.View3D;
            }
            else
            {
                //all the other views.
                //potentially other floors, etc...
                type = ViewSync_ViewType.Unknown;
            }
            return type;
        }
    }
}
