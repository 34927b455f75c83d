// Does the host's part for the ViewSync add-in, over the host API stand-in: reads the manifest, starts the
// add-in, presses Sync Views, shuts the add-in down.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace HostStart
{
    internal static class Program
    {
        [STAThread]
        private static int Main()
        {
            try
            {
                IExternalApplication application = CreateApplication(out Assembly addIn);
                var host = new UIControlledApplication();
                Start(application, host);
                PressSyncViews(addIn, host);
                Console.WriteLine($"OnShutdown: {application.OnShutdown(host)}");
                return 0;
            }
            catch (Exception ex)
            {
                for (Exception e = ex; e != null; e = e.InnerException)
                    Console.Error.WriteLine($"{e.GetType().FullName}: {e.Message}");
                return 1;
            }
        }

        /// <summary>
        /// As the host does: the manifest beside the add-in names its assembly and the class to create.
        /// </summary>
        private static IExternalApplication CreateApplication(out Assembly addIn)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            XElement manifest = XDocument.Load(Path.Combine(folder, "ViewSync.addin")).Root.Element("AddIn");
            string assemblyName = manifest.Element("Assembly").Value;
            string className = manifest.Element("FullClassName").Value;
            Console.WriteLine($"Read ViewSync.addin: assembly {assemblyName}, class {className}");
            addIn = Assembly.LoadFrom(Path.Combine(folder, assemblyName));
            Console.WriteLine($"Loaded {assemblyName}");
            return (IExternalApplication)Activator.CreateInstance(addIn.GetType(className, true));
        }

        /// <summary>
        /// The host is a WPF application: the add-in reads its icons through pack URIs, which only resolve
        /// once WPF's Application exists.
        /// </summary>
        private static void Start(IExternalApplication application, UIControlledApplication host)
        {
            new System.Windows.Application();
            Console.WriteLine($"OnStartup: {application.OnStartup(host)}");
            foreach (RibbonPanel panel in host.GetRibbonPanels("ViewSync"))
            {
                Console.WriteLine($"Panel {panel.Name}");
                foreach (RibbonItem button in ButtonsOf(panel))
                    Console.WriteLine($"  {button.ItemText} | {(button as PushButton)?.ClassName} | {(button.Enabled ? "enabled" : "disabled")}");
            }
        }

        /// <summary>
        /// A panel's buttons, with those of its split buttons in their place.
        /// </summary>
        private static IEnumerable<RibbonItem> ButtonsOf(RibbonPanel panel) =>
            panel.GetItems().SelectMany(item => item is SplitButton split ? split.GetItems() : (IEnumerable<RibbonItem>)new[] { item });

        /// <summary>
        /// As the host does when the button is pressed, with a floor plan open and active.
        /// </summary>
        private static void PressSyncViews(Assembly addIn, UIControlledApplication host)
        {
            PushButton button = host.GetRibbonPanels("ViewSync").SelectMany(ButtonsOf).OfType<PushButton>().First(b => b.Name == "btnSyncViews");
            var command = (IExternalCommand)Activator.CreateInstance(addIn.GetType(button.ClassName, true));
            var document = new Document(@"C:\Projects\Example.rvt");
            var uiDocument = new UIDocument(document);
            uiDocument.ActiveView = document.AddElement(new ViewPlan("Level 1", document.AddElement(new Level("Level 1", 0.0))));
            string message = null;
            Result result = command.Execute(new ExternalCommandData(new UIApplication(uiDocument)), ref message, new ElementSet());
            Console.WriteLine($"Sync Views pressed: {result} {message}");
        }
    }
}
