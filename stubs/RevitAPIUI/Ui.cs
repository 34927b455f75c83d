// Stand-in for the Revit host's API (assembly RevitAPIUI): written for the ViewSync add-in's build and
// tests from the add-in's own calls. Plain and in memory: the UI application, documents and open views,
// external commands and events, task dialogs (written to standard error).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded,
        Failed,
        Cancelled
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public UIDocument ActiveUIDocument { get; set; }
    }

    /// <summary>
    /// A document's UI: its open views and the active one. Making a view active opens it if it is not open.
    /// </summary>
    public class UIDocument
    {
        private readonly List<UIView> openViews = new List<UIView>();
        private View activeView;

        public UIDocument(Document document)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public Document Document { get; }

        public View ActiveView
        {
            get => activeView;
            set
            {
                if (value == null || value.Document != Document || Document.GetElement(value.Id) == null || value.IsTemplate)
                    throw new ArgumentException("The view is not a view of this document that can be shown.");
                if (openViews.All(u => u.ViewId != value.Id))
                    openViews.Add(new UIView(value));
                activeView = value;
            }
        }

        /// <summary>
        /// Views deleted from the document are closed.
        /// </summary>
        public IList<UIView> GetOpenUIViews()
        {
            openViews.RemoveAll(u => Document.GetElement(u.ViewId) == null);
            return openViews.ToList();
        }

        /// <summary>
        /// The host switches later; the stand-in switches at once.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;
    }

    /// <summary>
    /// An open view's zoom rectangle, kept as its lower and upper corners in model coordinates. It starts
    /// as the crop box's face when the view has one, otherwise as (-50, -50, 0) to (50, 50, 0).
    /// </summary>
    public class UIView
    {
        private XYZ lower;
        private XYZ upper;

        internal UIView(View view)
        {
            ViewId = view.Id;
            BoundingBoxXYZ crop = view.CropBox;
            if (crop != null)
                SetCorners(crop.Transform.OfPoint(new XYZ(crop.Min.X, crop.Min.Y, 0)), crop.Transform.OfPoint(new XYZ(crop.Max.X, crop.Max.Y, 0)));
            else
                SetCorners(new XYZ(-50, -50, 0), new XYZ(50, 50, 0));
        }

        public ElementId ViewId { get; }

        public IList<XYZ> GetZoomCorners() => new List<XYZ> { lower, upper };

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            if (viewCorner1 == null || viewCorner2 == null)
                throw new ArgumentNullException(viewCorner1 == null ? nameof(viewCorner1) : nameof(viewCorner2));
            SetCorners(viewCorner1, viewCorner2);
        }

        /// <summary>
        /// A factor above 1 zooms in: the rectangle shrinks about its centre by that factor.
        /// </summary>
        public void Zoom(double zoomFactor)
        {
            if (!(zoomFactor > 0) || double.IsInfinity(zoomFactor))
                throw new ArgumentOutOfRangeException(nameof(zoomFactor));
            XYZ centre = (lower + upper) / 2;
            XYZ half = (upper - lower) / (2 * zoomFactor);
            SetCorners(centre - half, centre + half);
        }

        private void SetCorners(XYZ a, XYZ b)
        {
            lower = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
            upper = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        }
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending
    }

    /// <summary>
    /// Raise marks the event pending; its handler runs when the host gets to it, which in the stand-in is
    /// when RunPending is called.
    /// </summary>
    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> created = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            this.handler = handler;
        }

        public bool IsPending { get; private set; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            var externalEvent = new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));
            created.Add(externalEvent);
            return externalEvent;
        }

        public ExternalEventRequest Raise()
        {
            if (IsPending)
                return ExternalEventRequest.Pending;
            IsPending = true;
            return ExternalEventRequest.Accepted;
        }

        /// <summary>
        /// Runs the handler of every pending event once, as the host would; returns how many ran.
        /// </summary>
        public static int RunPending(UIApplication app)
        {
            List<ExternalEvent> pending = created.Where(e => e.IsPending).ToList();
            foreach (ExternalEvent externalEvent in pending)
            {
                externalEvent.IsPending = false;
                externalEvent.handler.Execute(app);
            }
            return pending.Count;
        }
    }

    public enum TaskDialogResult
    {
        Close
    }

    /// <summary>
    /// Shows no window: Show writes the title and texts to standard error.
    /// </summary>
    public class TaskDialog
    {
        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }

        public TaskDialogResult Show()
        {
            Console.Error.WriteLine($"[TaskDialog] {Title}: {MainInstruction}");
            if (!string.IsNullOrEmpty(MainContent))
                Console.Error.WriteLine($"[TaskDialog]   {MainContent}");
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document, View previousActiveView, View currentActiveView)
        {
            Document = document;
            PreviousActiveView = previousActiveView;
            CurrentActiveView = currentActiveView;
        }

        public Document Document { get; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }

    public class IdlingEventArgs : EventArgs
    {
    }
}
