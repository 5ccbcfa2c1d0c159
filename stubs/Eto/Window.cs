// Stand-in for Eto.Forms/Eto.Drawing, drawn with Windows Forms: windows, modal dialogs and message boxes.
using System.ComponentModel;
using Eto.Drawing;
using WF = System.Windows.Forms;

namespace Eto.Forms
{
    public abstract class Window : Panel
    {
        internal Window() : base(new WF.Form { StartPosition = WF.FormStartPosition.CenterParent })
        {
            Form.Shown += (s, e) =>
            {
                OnNativeShown();
                Shown?.Invoke(this, EventArgs.Empty);
            };
            Form.FormClosing += (s, e) =>
            {
                var args = new CancelEventArgs(e.Cancel);
                Closing?.Invoke(this, args);
                e.Cancel = args.Cancel;
            };
            Form.FormClosed += (s, e) =>
            {
                OnNativeClosed();
                Closed?.Invoke(this, EventArgs.Empty);
            };
        }

        internal WF.Form Form => (WF.Form)Native;

        public event EventHandler<EventArgs> Shown;

        public event EventHandler<CancelEventArgs> Closing;

        public event EventHandler<EventArgs> Closed;

        public string Title
        {
            get => Form.Text;
            set => Form.Text = value ?? "";
        }

        public Size ClientSize
        {
            get => Size.FromNative(Form.ClientSize);
            set => Form.ClientSize = value.ToNative();
        }

        public bool Resizable
        {
            get => Form.FormBorderStyle == WF.FormBorderStyle.Sizable;
            set => Form.FormBorderStyle = value ? WF.FormBorderStyle.Sizable : WF.FormBorderStyle.FixedDialog;
        }

        public void Close() => Form.Close();

        internal virtual void OnNativeShown() { }

        internal virtual void OnNativeClosed() { }
    }

    // OpenDialogs lists the dialogs on screen, from just before Shown until just before Closed, so a host
    // or test can walk their Content and press a button from another thread:
    // Application.Instance.Invoke(() => button.PerformClick()).
    public class Dialog : Window
    {
        private static readonly List<Dialog> Open = new List<Dialog>();

        public Dialog()
        {
            Form.MinimizeBox = false;
            Form.MaximizeBox = false;
            Form.ShowInTaskbar = false;
            Resizable = false;
        }

        public static IReadOnlyList<Dialog> OpenDialogs
        {
            get { lock (Open) return Open.ToArray(); }
        }

        public void ShowModal(Control owner)
        {
            Application.Instance.DialogOpening();
            try
            {
                var ownerForm = owner?.Native.FindForm();
                if (ownerForm != null)
                    Form.ShowDialog(ownerForm);
                else
                    Form.ShowDialog();
            }
            finally
            {
                Application.Instance.DialogClosed();
            }
        }

        internal override void OnNativeShown()
        {
            lock (Open) Open.Add(this);
        }

        internal override void OnNativeClosed()
        {
            lock (Open) Open.Remove(this);
        }
    }

    /// <summary>
    /// Only Warning and Error exist in this stub; Eto's MessageBoxType also has Information and
    /// Question.
    /// </summary>
    public enum MessageBoxType
    {
        Warning,
        Error
    }

    // A message box is a plain Dialog with the text and an OK button, so it is listed in Dialog.OpenDialogs too.
    public static class MessageBox
    {
        /// <summary>
        /// Returns nothing in this stub, unlike Eto, whose MessageBox.Show returns the DialogResult
        /// of the button pressed.
        /// </summary>
        public static void Show(string text, string caption, MessageBoxType type) => Show(null, text, caption, type);

        public static void Show(Control parent, string text, string caption, MessageBoxType type)
        {
            var label = new Label { Text = text };
            label.Native.MaximumSize = new System.Drawing.Size(420, 0);
            var ok = new Button { Text = "OK" };
            var box = new Dialog
            {
                Title = caption,
                Padding = 12,
                Content = new StackLayout { Spacing = 12, Items = { label, ok } }
            };
            box.Form.Icon = type == MessageBoxType.Error ? System.Drawing.SystemIcons.Error : System.Drawing.SystemIcons.Warning;
            box.Form.AutoSize = true;
            box.Form.AutoSizeMode = WF.AutoSizeMode.GrowAndShrink;
            box.Form.AcceptButton = (WF.IButtonControl)ok.Native;
            ok.Click += (s, e) => box.Close();
            box.ShowModal(parent);
        }
    }
}
