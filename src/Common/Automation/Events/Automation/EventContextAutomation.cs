/*
 * Exposes an EventContext to COM clients through IEmEventContext. Each member first asks its own
 * STAInvoker whether invoking is required. If so, it builds a delegate to the same accessor or
 * method by its compiled name and hands it to the invoker. Otherwise it does the work directly
 * inside an AutomationFlag scope. The Code setter and Resynchronize both call
 * EnsureMayConfigureEvents on the context before changing anything, while the getters only read
 * from it.
 */
using System;
using System.Runtime.InteropServices;
using torneTec.Common.Automation;
using torneTec.Common.Automation.EventManagement;
using torneTec.Common.Automation.Events.Context;

namespace torneTec.Common.Automation.Events.Automation
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach this
    /// object through IEmEventContext, which is named as the default interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IEmEventContext))]
    public class EventContextAutomation : IEmEventContext
    {
        /// <summary>
        /// Internal, so only code in this assembly creates the wrapper; the context passed in is
        /// the only one this object ever uses, as the field is not assigned anywhere else.
        /// </summary>
        internal EventContextAutomation(EventContext eventContext)
        {
            this.eventContext = eventContext;
        }

        #region IEmEventContext Members
        public string Code
        {
            get
            {
                if (staInvoker.InvokeRequired)
                {
                    // The string "get_Code" must match the compiled getter name. CreateDelegate
                    // looks it up at run time and throws ArgumentException if it is not found, so
                    // renaming the property fails only when this path runs, not at compile time.
                    STAInvoker.STACallWrapper<string> func =
                        (STAInvoker.STACallWrapper<string>)Delegate.CreateDelegate(
                        typeof(STAInvoker.STACallWrapper<string>), this, "get_Code");
                    return staInvoker.Call<string>(func);
                }
                else
                {
                    // The flag is disposed when the block exits, including when reading Code
                    // throws.
                    using (AutomationFlag automationFlag = new AutomationFlag(true))
                    {
                        return eventContext.Code;
                    }
                }
            }
            set
            {
                if (staInvoker.InvokeRequired)
                {
                    STAInvoker.STACallWrapperVoid<string> func = 
                        (STAInvoker.STACallWrapperVoid<string>)Delegate.CreateDelegate(
                        typeof(STAInvoker.STACallWrapperVoid<string>), this, "set_Code");
                    staInvoker.Call<string>(func, value);
                }
                else
                {
                    using (AutomationFlag automationFlag = new AutomationFlag(true))
                    {
                        EventContext ctx = this.eventContext;
                        // Called before SetCodeViaAutomation, so the configuration check comes
                        // ahead of any change to the code.
                        ctx.EnsureMayConfigureEvents();
                        ctx.SetCodeViaAutomation(value);
                    }
                }
            }
        }

        public IEmEventSource EventSource
        {
            get
            {
                if (staInvoker.InvokeRequired)
                {
                    STAInvoker.STACallWrapper<IEmEventSource> func =
                        (STAInvoker.STACallWrapper<IEmEventSource>)Delegate.CreateDelegate(
                        typeof(STAInvoker.STACallWrapper<IEmEventSource>), this, "get_EventSource");
                    return staInvoker.Call<IEmEventSource>(func);
                }
                else
                {
                    using (AutomationFlag automationFlag = new AutomationFlag(true))
                    {
                        return eventContext.RootEventSourceAutomationFacade;
                    }
                }
            }
        }

        public string Name
        {
            get
            {
                if (staInvoker.InvokeRequired)
                {
                    STAInvoker.STACallWrapper<string> func =
                        (STAInvoker.STACallWrapper<string>)Delegate.CreateDelegate(
                        typeof(STAInvoker.STACallWrapper<string>), this, "get_Name");
                    return staInvoker.Call<string>(func);
                }
                else
                {
                    using (AutomationFlag automationFlag = new AutomationFlag(true))
                    {
                        return eventContext.Name;
                    }
                }
            }
        }

        // Method name should remain Resynchronize for history reasons, although it is not
        // really reasonable:
        public void Resynchronize()
        {
            // Follows the same dispatch pattern as the Code setter: the delegate targets this
            // method by name, and the configuration check runs before ReloadEvents.
            if (staInvoker.InvokeRequired)
            {
                STAInvoker.STACallWrapperVoid func = 
                    (STAInvoker.STACallWrapperVoid)Delegate.CreateDelegate(
                    typeof(STAInvoker.STACallWrapperVoid), this, "Resynchronize");
                staInvoker.Call(func);
            }
            else
            {
                using (AutomationFlag automationFlag = new AutomationFlag(true))
                {
                    EventContext ctx = this.eventContext;
                    ctx.EnsureMayConfigureEvents();
                    ctx.ReloadEvents();
                }
            }
        }

        #endregion

        private EventContext eventContext;
        /// <summary>
        /// Each wrapper owns its own invoker, created with the object, and every member consults it
        /// before touching eventContext.
        /// </summary>
        private STAInvoker staInvoker = new STAInvoker();
    }
} // namespace torneTec.Common.Automation.Events.Automation
