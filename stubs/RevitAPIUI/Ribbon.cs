// Stand-in for the Revit host's API (assembly RevitAPIUI): written for the ViewSync add-in's build, tests
// and host example from their own calls. The add-in's view of the host at startup: ribbon tabs, panels and
// buttons (kept in memory, drawn nowhere), and the application events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Nothing drives the stand-in's UI loop, so ViewActivated and Idling are never raised.
    /// </summary>
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

#pragma warning disable CS0067
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<IdlingEventArgs> Idling;
#pragma warning restore CS0067

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.ContainsKey(tabName))
                throw new ArgumentException($"The tab '{tabName}' already exists.");
            tabs.Add(tabName, new List<RibbonPanel>());
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => PanelsOf(tabName).ToList();

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            List<RibbonPanel> panels = PanelsOf(tabName);
            if (panels.Any(p => p.Name == panelName))
                throw new ArgumentException($"The panel '{panelName}' already exists on tab '{tabName}'.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        private List<RibbonPanel> PanelsOf(string tabName) =>
            tabs.TryGetValue(tabName, out List<RibbonPanel> panels) ? panels : throw new ArgumentException($"The tab '{tabName}' does not exist.");
    }

    public enum ContextualHelpType
    {
        Url
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        internal ContextualHelp ContextualHelp { get; private set; }

        public void SetContextualHelp(ContextualHelp contextualHelp) => ContextualHelp = contextualHelp;
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text)
            : base(name, text)
        {
        }

        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    /// <summary>
    /// ClassName is the full name of the IExternalCommand the host creates when the button is clicked.
    /// </summary>
    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class SplitButtonData : ButtonData
    {
        public SplitButtonData(string name, string text)
            : base(name, text)
        {
        }
    }

    public abstract class RibbonItem
    {
        private ContextualHelp contextualHelp;

        private protected RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            contextualHelp = data.ContextualHelp;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public ContextualHelp GetContextualHelp() => contextualHelp;
        public void SetContextualHelp(ContextualHelp help) => contextualHelp = help;

        internal static RibbonItem From(RibbonItemData data)
        {
            switch (data)
            {
                case PushButtonData push:
                    return new PushButton(push);
                case SplitButtonData split:
                    return new SplitButton(split);
                // Only push and split buttons can be built here. Revit's AddItem and
                // AddStackedItems also build pulldown buttons, combo boxes, text boxes and radio
                // button groups from their data.
                default:
                    throw new ArgumentException("Unsupported ribbon item data.", nameof(data));
            }
        }
    }

    public abstract class RibbonButton : RibbonItem
    {
        private protected RibbonButton(ButtonData data)
            : base(data)
        {
            Image = data.Image;
            LargeImage = data.LargeImage;
        }

        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data)
            : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class SplitButton : RibbonButton
    {
        private readonly List<PushButton> items = new List<PushButton>();

        internal SplitButton(SplitButtonData data)
            : base(data)
        {
        }

        public bool IsSynchronizedWithCurrentItem { get; set; } = true;

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (items.Any(i => i.Name == buttonData.Name))
                throw new ArgumentException($"An item named '{buttonData.Name}' already exists.");
            var button = new PushButton(buttonData);
            items.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => items.ToList();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData) => Add(itemData);

        public IList<RibbonItem> GetItems() => items.ToList();

        /// <summary>
        /// Returns the items in the order given.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => new List<RibbonItem> { Add(item1), Add(item2) };

        private RibbonItem Add(RibbonItemData data)
        {
            if (items.Any(i => i.Name == data.Name))
                throw new ArgumentException($"An item named '{data.Name}' already exists on panel '{Name}'.");
            RibbonItem item = RibbonItem.From(data);
            items.Add(item);
            return item;
        }
    }
}
