using System;

namespace torneTec.Common.Automation
{
    /// <summary>
    /// Marks the current thread as inside an automation call until disposed.
    /// </summary>
    public sealed class AutomationFlag : IDisposable
    {
        [ThreadStatic]
        private static bool isSet;

        private readonly bool previous;

        public AutomationFlag(bool value)
        {
            previous = isSet;
            isSet = value;
        }

        public void Dispose()
        {
            isSet = previous;
        }
    }
}
