using System;
using System.Reflection;
using System.Threading;

namespace torneTec.Common.Automation
{
    /// <summary>
    /// Runs calls on the thread that created the invoker, through that thread's
    /// SynchronizationContext (for example a WinForms message loop).
    /// </summary>
    public class STAInvoker
    {
        public delegate TResult STACallWrapper<TResult>();
        public delegate TResult STACallWrapper<TResult, TArgument>(TArgument argument);
        public delegate void STACallWrapperVoid();
        public delegate void STACallWrapperVoid<TArgument>(TArgument argument);

        private readonly SynchronizationContext synchronizationContext;
        private readonly Thread thread;

        public STAInvoker()
        {
            synchronizationContext = SynchronizationContext.Current;
            thread = Thread.CurrentThread;
        }

        /// <summary>
        /// True on any thread but the creating one, while that thread has a SynchronizationContext.
        /// </summary>
        public bool InvokeRequired
        {
            get { return synchronizationContext != null && Thread.CurrentThread != thread; }
        }

        public TResult Call<TResult>(STACallWrapper<TResult> call)
        {
            return (TResult)Send(call);
        }

        public TResult Call<TResult, TArgument>(STACallWrapper<TResult, TArgument> call, TArgument argument)
        {
            return (TResult)Send(call, argument);
        }

        public void Call(STACallWrapperVoid call)
        {
            Send(call);
        }

        public void Call<TArgument>(STACallWrapperVoid<TArgument> call, TArgument argument)
        {
            Send(call, argument);
        }

        /// <summary>
        /// Runs the delegate on the creating thread and returns its result, or rethrows its exception.
        /// </summary>
        private object Send(Delegate call, params object[] arguments)
        {
            object result = null;
            Exception exception = null;
            synchronizationContext.Send(delegate
            {
                try
                {
                    result = call.DynamicInvoke(arguments);
                }
                catch (TargetInvocationException e)
                {
                    exception = e.InnerException;
                }
            }, null);
            if (exception != null)
            {
                throw exception;
            }
            return result;
        }
    }
}
