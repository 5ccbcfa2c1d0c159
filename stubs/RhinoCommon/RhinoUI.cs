// Stand-in for RhinoCommon's Rhino.UI: there is no Rhino main window, so dialogs open without an owner.
namespace Rhino.UI
{
    public static partial class RhinoEtoApp
    {
        /// <summary>
        /// Always null here; inside Rhino this is its main window.
        /// </summary>
        public static Eto.Forms.Window MainWindow => null;
    }
}
