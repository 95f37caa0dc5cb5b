using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace torneTec.Common.Automation.Events.Tests
{
    /// <summary>
    /// The one thread with a WinForms message loop, as a host has. Mono's
    /// WindowsFormsSynchronizationContext sends every call through one static control, made on the
    /// first thread that uses WinForms, so all forms of the tests are shown on this thread.
    /// </summary>
    public static class UiThread
    {
        private static Control control;

        public static int Id { get; private set; }

        /// <summary>
        /// Runs the action on the UI thread and waits for it; rethrows what it throws.
        /// </summary>
        public static void Run(Action action)
        {
            if (control == null)
            {
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread thread = new Thread(() =>
                {
                    control = new Control();
                    control.CreateControl();
                    IntPtr handle = control.Handle;
                    Id = Thread.CurrentThread.ManagedThreadId;
                    ready.Set();
                    Application.Run();
                });
                thread.IsBackground = true;
                thread.Start();
                ready.WaitOne();
            }
            Exception failure = null;
            control.Invoke(new MethodInvoker(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
            }));
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
    }
}
