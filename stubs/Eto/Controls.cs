// Stand-in for Eto.Forms/Eto.Drawing, drawn with Windows Forms: the plain controls.
using Eto.Drawing;
using WF = System.Windows.Forms;

namespace Eto.Forms
{
    public abstract class Control : IDisposable
    {
        internal Control(WF.Control native)
        {
            Native = native;
        }

        internal WF.Control Native { get; }

        public void Dispose() => Native.Dispose();

        public bool Enabled
        {
            get => Native.Enabled;
            set => Native.Enabled = value;
        }
    }

    public class Label : Control
    {
        public Label() : base(new WF.Label { AutoSize = true }) { }

        public string Text
        {
            get => Native.Text;
            set => Native.Text = value ?? "";
        }

        public Color TextColor
        {
            get => Color.FromNative(Native.ForeColor);
            set => Native.ForeColor = value.ToNative();
        }
    }

    public class ProgressBar : Control
    {
        public ProgressBar() : base(new WF.ProgressBar { Minimum = 0, Maximum = 100, Style = WF.ProgressBarStyle.Continuous }) { }

        private WF.ProgressBar Bar => (WF.ProgressBar)Native;

        public int Value
        {
            get => Bar.Value;
            set => Bar.Value = value;
        }

        public int MinValue
        {
            get => Bar.Minimum;
            set => Bar.Minimum = value;
        }

        public int MaxValue
        {
            get => Bar.Maximum;
            set => Bar.Maximum = value;
        }
    }

    public class TextArea : Control
    {
        public TextArea() : base(new WF.TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            WordWrap = true,
            ScrollBars = WF.ScrollBars.Vertical,
            Size = new System.Drawing.Size(300, 120)
        }) { }

        private WF.TextBox Box => (WF.TextBox)Native;

        public string Text
        {
            get => Box.Text;
            set => Box.Text = value ?? "";
        }

        public bool ReadOnly
        {
            get => Box.ReadOnly;
            set => Box.ReadOnly = value;
        }

        public bool Wrap
        {
            get => Box.WordWrap;
            set => Box.WordWrap = value;
        }

        public void Append(string text, bool scrollToCursor = false)
        {
            int start = Box.SelectionStart, length = Box.SelectionLength;
            Box.AppendText(text ?? "");
            if (!scrollToCursor)
            {
                Box.Select(start, length);
            }
        }
    }

    public class TextBox : Control
    {
        public TextBox() : base(new WF.TextBox()) { }

        public string Text
        {
            get => Native.Text;
            set => Native.Text = value ?? "";
        }
    }

    // PerformClick is what a host or test calls to press a button of a shown dialog;
    // like a person's click it does nothing while the button is disabled or hidden.
    public class Button : Control
    {
        public Button() : base(new WF.Button { AutoSize = true, MinimumSize = new System.Drawing.Size(80, 0) })
        {
            Native.Click += (s, e) => Click?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> Click;

        public string Text
        {
            get => Native.Text;
            set => Native.Text = value ?? "";
        }

        public void PerformClick() => ((WF.Button)Native).PerformClick();
    }

    public class Panel : Control
    {
        private Control _content;

        public Panel() : this(new WF.Panel { AutoSize = true, AutoSizeMode = WF.AutoSizeMode.GrowAndShrink }) { }

        internal Panel(WF.Control native) : base(native) { }

        public Control Content
        {
            get => _content;
            set
            {
                Native.SuspendLayout();
                Native.Controls.Clear();
                _content = value;
                if (value != null)
                {
                    value.Native.Dock = WF.DockStyle.Fill;
                    Native.Controls.Add(value.Native);
                }
                Native.ResumeLayout(true);
            }
        }

        public Padding Padding
        {
            get => Padding.FromNative(Native.Padding);
            set => Native.Padding = value.ToNative();
        }
    }
}
