// Stand-in for the Revit host's API (assembly RevitAPI): written for the ViewSync add-in's build and
// tests from the add-in's own calls. The command attributes, the application's DocumentOpened event.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    public enum RegenerationOption
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option)
        {
            Option = option;
        }

        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// Nothing opens documents in the stand-in, so DocumentOpened is never raised.
    /// </summary>
    public class ControlledApplication
    {
#pragma warning disable CS0067
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
#pragma warning restore CS0067
    }
}
