/*
 * Adds a 22-pixel button strip under a Grasshopper component and runs a supplied action when it is
 * clicked. Layout grows the bounds and records the strip, and Render draws it. The mouse-down and
 * mouse-up handlers share the _pressed flag as a press-release pair, so a click counts only if the
 * left button goes down and comes up inside the strip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Beltelor.Grasshopper.Helpers
{
    /// <summary>
    /// Custom attributes that add a clickable button below a component on the
    /// Grasshopper canvas; clicking it invokes the given action.
    /// </summary>
    public class WizardButtonAttributes : GH_ComponentAttributes
    {
        private readonly string _label;
        private readonly Action _onClick;
        private RectangleF _buttonBounds;
        private bool _pressed;

        public WizardButtonAttributes(IGH_Component owner, string label, Action onClick) : base(owner)
        {
            _label = label;
            _onClick = onClick;
        }

        protected override void Layout()
        {
            base.Layout();
            var rec = GH_Convert.ToRectangle(Bounds);
            var buttonRect = new Rectangle(rec.X, rec.Bottom, rec.Width, 22);
            // Growing Bounds after base.Layout makes the canvas count the strip as part of the
            // component.
            rec.Height += 22;
            Bounds = rec;
            _buttonBounds = buttonRect;
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects) return;
            // Black while pressed gives feedback between mouse-down and mouse-up.
            var palette = _pressed ? GH_Palette.Black : GH_Palette.Grey;
            using (var capsule = GH_Capsule.CreateTextCapsule(_buttonBounds, _buttonBounds, palette, _label, 2, 0))
            {
                capsule.Render(graphics, Selected, Owner.Locked, false);
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button == MouseButtons.Left && _buttonBounds.Contains(e.CanvasLocation))
            {
                _pressed = true;
                RefreshCanvas(sender);
                // Capture routes the matching mouse-up back here even if the pointer leaves the
                // strip.
                return GH_ObjectResponse.Capture;
            }
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_pressed)
            {
                _pressed = false;
                RefreshCanvas(sender);
                // Releasing outside the strip cancels the click.
                if (_buttonBounds.Contains(e.CanvasLocation))
                {
                    // A throwing action is reported on the Rhino command line rather than escaping
                    // into the canvas's event handling.
                    try { _onClick?.Invoke(); }
                    catch (Exception ex) { Rhino.RhinoApp.WriteLine($"Beltelor wizard launch failed: {ex.Message}"); }
                }
                return GH_ObjectResponse.Release;
            }
            return base.RespondToMouseUp(sender, e);
        }

        private static void RefreshCanvas(GH_Canvas canvas)
        {
            canvas.Refresh();
        }
    }
}
