// Stand-in for Grasshopper's canvas side (attributes, mouse events, capsules); it does only what the plug-in and the host call.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Objects }
    public enum GH_ObjectResponse { Ignore, Capture, Release }
    public enum GH_Palette { Grey, Black }

    /// <summary>The canvas is a plain Windows Forms control here; nothing is drawn on it but what attributes render.</summary>
    public class GH_Canvas : Control { }

    /// <summary>A rounded box with centred text, as component buttons draw.</summary>
    public class GH_Capsule : IDisposable
    {
        private RectangleF _box;
        private GH_Palette _palette;
        private string _text;

        /// <summary>
        /// The text box, radius and highlight are ignored here, and Render draws a square-cornered
        /// box, unlike Grasshopper, which uses them for the text area, corner rounding and
        /// highlight.
        /// </summary>
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textbox, GH_Palette palette, string text, int radius, int highlight)
            => new GH_Capsule { _box = box, _palette = palette, _text = text };

        public void Render(Graphics graphics, bool selected, bool locked, bool hidden)
        {
            var fill = _palette == GH_Palette.Black ? Color.FromArgb(40, 40, 40) : Color.FromArgb(locked ? 180 : 200, 200, 200);
            using (var brush = new SolidBrush(fill)) graphics.FillRectangle(brush, _box);
            using (var pen = new Pen(selected ? Color.DarkGreen : Color.Black)) graphics.DrawRectangle(pen, _box.X, _box.Y, _box.Width, _box.Height);
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                graphics.DrawString(_text, SystemFonts.DefaultFont, _palette == GH_Palette.Black ? Brushes.White : Brushes.Black, _box, format);
        }

        public void Dispose() { }
    }
}

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation) { Button = button; CanvasLocation = canvasLocation; }

        public MouseButtons Button { get; }
        public PointF CanvasLocation { get; }
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        void PerformLayout();
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    /// <summary>Where an object sits on the canvas and how it answers the mouse.</summary>
    public class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        public GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }
        public bool Selected { get; set; }

        public void PerformLayout() => Layout();

        protected virtual void Layout() => Bounds = new RectangleF(Pivot.X, Pivot.Y, 50, 20);
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>A component box: 20 units of height per parameter row.</summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        protected override void Layout()
        {
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            // Every component box is 120 units wide in this stub, unlike Grasshopper, which sizes
            // it from its parameter names and nickname.
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 120, 20 * rows);
        }
    }
}
