using System;

namespace torneTec.Common.Types.Automation.Events
{
    /// <summary>
    /// Names the interface that describes the automation events of an event source class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CLRAutomationEventInterfaceAttribute : Attribute
    {
        private readonly Type value;

        public CLRAutomationEventInterfaceAttribute(Type value)
        {
            this.value = value;
        }

        public Type Value
        {
            get { return value; }
        }
    }
}
