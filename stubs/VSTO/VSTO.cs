/*
 * Stand-in for the VSTO runtime's add-in base, Excel application factory and ribbon controls
 * (Microsoft.Office.Tools, Microsoft.Office.Tools.Excel, Microsoft.Office.Tools.Ribbon), with only
 * the members the add-in uses. The Raise and Perform methods are the host's part: they raise the
 * events that Office raises when the ribbon loads and the user clicks or picks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Microsoft.Office.Tools
{
    public class AddInBase
    {
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>What the runtime calls once the add-in is loaded.</summary>
        public void OnStartup() { if (Startup != null) Startup(this, EventArgs.Empty); }

        /// <summary>What the runtime calls before the add-in is unloaded.</summary>
        public void OnShutdown() { if (Shutdown != null) Shutdown(this, EventArgs.Empty); }

        /// <summary>The add-in's ribbons, asked for by the runtime before start-up.</summary>
        public virtual Ribbon.RibbonBase[] CreateRibbonObjects() { return new Ribbon.RibbonBase[0]; }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public class ApplicationFactory
    {
        readonly Ribbon.RibbonFactory ribbonFactory = new Ribbon.RibbonFactory();
        public Ribbon.RibbonFactory GetRibbonFactory() { return ribbonFactory; }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public class RibbonUIEventArgs : EventArgs { }

    public class RibbonControlEventArgs : EventArgs
    {
        public RibbonControl Control { get; internal set; }
    }

    public class RibbonFactory
    {
        public RibbonTab CreateRibbonTab() { return new RibbonTab(); }
        public RibbonGroup CreateRibbonGroup() { return new RibbonGroup(); }
        public RibbonBox CreateRibbonBox() { return new RibbonBox(); }
        public RibbonButton CreateRibbonButton() { return new RibbonButton(); }
        public RibbonDropDown CreateRibbonDropDown() { return new RibbonDropDown(); }
        public RibbonDropDownItem CreateRibbonDropDownItem() { return new RibbonDropDownItem(); }
    }

    public class RibbonComponent
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class RibbonControl : RibbonComponent
    {
        internal RibbonControlEventArgs Args() { return new RibbonControlEventArgs { Control = this }; }
    }

    public class RibbonBase : Component
    {
        readonly RibbonFactory factory;
        public event RibbonUIEventHandler Load;
        public string RibbonType { get; set; }
        public string Name { get; set; }
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        public RibbonBase(RibbonFactory factory) { this.factory = factory; }
        public RibbonFactory Factory { get { return factory; } }

        public void RaiseLoad() { if (Load != null) Load(this, new RibbonUIEventArgs()); }

        /// <summary>Every control on the ribbon, depth first.</summary>
        public IEnumerable<RibbonControl> Controls()
        {
            return Tabs.SelectMany(t => t.Groups).SelectMany(g => Flatten(g.Items));
        }

        static IEnumerable<RibbonControl> Flatten(IEnumerable<RibbonControl> items)
        {
            foreach (RibbonControl c in items)
            {
                yield return c;
                if (c is RibbonBox)
                    foreach (RibbonControl inner in Flatten(((RibbonBox)c).Items)) yield return inner;
            }
        }
    }

    public class RibbonTab : RibbonComponent
    {
        public string ControlId { get; set; }
        public IList<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
    }

    public class RibbonGroup : RibbonControl
    {
        public IList<RibbonControl> Items { get; } = new List<RibbonControl>();
    }

    public class RibbonBox : RibbonControl
    {
        public IList<RibbonControl> Items { get; } = new List<RibbonControl>();
    }

    public class RibbonButton : RibbonControl
    {
        public event RibbonControlEventHandler Click;
        public System.Drawing.Image Image { get; set; }
        public bool ShowImage { get; set; }
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }

        public void PerformClick() { if (Click != null) Click(this, Args()); }
    }

    public class RibbonDropDownItem : RibbonComponent { }

    public class RibbonDropDown : RibbonControl
    {
        public event RibbonControlEventHandler SelectionChanged;
        public event RibbonControlEventHandler ButtonClick;
        public event RibbonControlEventHandler ItemsLoading;
        public IList<RibbonDropDownItem> Items { get; } = new List<RibbonDropDownItem>();
        public string SizeString { get; set; }
        RibbonDropDownItem selected;

        /// <summary>The picked item while it is listed, else the first item, as Office shows it.</summary>
        public RibbonDropDownItem SelectedItem
        {
            get { return Items.Contains(selected) ? selected : Items.FirstOrDefault(); }
            set { selected = value; }
        }

        /// <summary>The user opens the list (ItemsLoading), then picks the item with this label.</summary>
        public void Pick(string label)
        {
            if (ItemsLoading != null) ItemsLoading(this, Args());
            selected = Items.First(i => i.Label == label);
            if (SelectionChanged != null) SelectionChanged(this, Args());
        }

        public void PerformButtonClick() { if (ButtonClick != null) ButtonClick(this, Args()); }
    }
}
