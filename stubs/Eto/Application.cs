// Stand-in for Eto.Forms/Eto.Drawing, drawn with Windows Forms: handing work to the UI thread.
using System.Runtime.ExceptionServices;
using WF = System.Windows.Forms;

namespace Eto.Forms
{
    // The UI thread is the thread that shows dialogs (Dialog.ShowModal). While a dialog is open, that
    // thread pumps messages, and AsyncInvoke/Invoke queue the action for it, one message per action, through
    // a hidden control made on it; Invoke waits for the action, or runs it at once when called on the UI
    // thread itself. When the last open dialog closes, whatever is still queued runs on the UI thread before
    // ShowModal returns. While no dialog is open nothing pumps messages, so both run the action at once on
    // the calling thread.
    public class Application
    {
        private readonly object _lock = new object();
        private readonly Queue<Action> _queue = new Queue<Action>();
        private WF.Control _ui;
        private Thread _uiThread;
        private int _openDialogs;

        private Application() { }

        public static Application Instance { get; } = new Application();

        // Never throws into its caller: an exception from the action is reported on standard error.
        public void AsyncInvoke(Action action)
        {
            Action reported = () =>
            {
                try { action(); }
                catch (Exception ex) { Console.Error.WriteLine("Unhandled exception in a UI action: " + ex); }
            };
            if (!Post(reported))
                reported();
        }

        public void Invoke(Action action)
        {
            if (Thread.CurrentThread == _uiThread)
            {
                action();
                return;
            }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Action wrapped = () =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                    finally { done.Set(); }
                };
                if (!Post(wrapped))
                {
                    action();
                    return;
                }
                done.Wait();
            }
            error?.Throw();
        }

        internal void DialogOpening()
        {
            lock (_lock)
            {
                if (_openDialogs++ == 0 && _uiThread != Thread.CurrentThread)
                {
                    _ui = new WF.Control();
                    _ = _ui.Handle;
                    _uiThread = Thread.CurrentThread;
                }
            }
        }

        internal void DialogClosed()
        {
            lock (_lock)
            {
                if (--_openDialogs > 0)
                    return;
            }
            while (RunNext()) { }
        }

        private bool Post(Action action)
        {
            WF.Control ui;
            lock (_lock)
            {
                if (_openDialogs == 0)
                    return false;
                _queue.Enqueue(action);
                ui = _ui;
            }
            ui.BeginInvoke(new Func<bool>(RunNext));
            return true;
        }

        private bool RunNext()
        {
            Action next;
            lock (_lock)
            {
                if (_queue.Count == 0)
                    return false;
                next = _queue.Dequeue();
            }
            next();
            return true;
        }
    }
}
