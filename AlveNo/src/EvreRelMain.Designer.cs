/*
 * The part of the add-in class that VSTO generates: the host's Application, the factory, the
 * ribbon objects handed to the runtime, and Globals, through which the rest of the add-in reaches
 * them.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;

namespace AlveNo
{
    public sealed partial class EvreRelMain : Microsoft.Office.Tools.AddInBase
    {
        internal Excel.Application Application;

        public EvreRelMain(Microsoft.Office.Tools.Excel.ApplicationFactory factory, Excel.Application application)
        {
            Globals.Factory = factory;
            this.Application = application;
            Globals.EvreRelMain = this;
            this.InternalStartup();
        }

        public override RibbonBase[] CreateRibbonObjects()
        {
            Globals.Ribbons.Ribbon1 = new EvreRelRibbon();
            return new RibbonBase[] { Globals.Ribbons.Ribbon1 };
        }

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(EvreRelMain_Startup);
            this.Shutdown += new System.EventHandler(EvreRelMain_Shutdown);
        }
    }

    internal sealed partial class Globals
    {
        internal static EvreRelMain EvreRelMain;
        internal static Microsoft.Office.Tools.Excel.ApplicationFactory Factory;
        internal static ThisRibbonCollection Ribbons = new ThisRibbonCollection();
    }

    internal sealed partial class ThisRibbonCollection
    {
        internal EvreRelRibbon Ribbon1;
    }
}
