// Stand-in for the interfaces that the host application hands in to the library: only the
// members that the library calls. The host implements them; nothing here implements them.
using System;
using System.Drawing;

namespace torneTec.Common.LicenseManager
{
    public interface IDSLicenseManager
    {
        /// <summary>
        /// Returns 0 when the license is valid.
        /// </summary>
        int LicenseValid(string license);
    }
}

namespace torneTec.Common.FeatureManager
{
    public interface IDSFeatureManager
    {
        object GetFeatureValue(string featureName);
    }
}

namespace torneTec.Common.Configuration
{
    public interface IReadSettings
    {
        int ReadInt32(string key, string valueName, int defaultValue);
    }

    public interface IWriteSettings
    {
        void WriteInt32(string key, string valueName, int value);
    }
}

namespace torneTec.Common.HelpAccess
{
    public enum HelpCommands
    {
        HELP_CONTEXT = 1
    }

    public interface IHelpManager
    {
        void DisplayHelp(string helpFile, int helpId, HelpCommands command, int data);
    }
}

namespace torneTec.Common.Keyboard
{
    public interface IKeyboardManager
    {
    }
}

namespace torneTec.Common.ServiceProviderInterfaces
{
    public interface ISpServiceProvider
    {
    }
}

namespace torneTec.Common.Visualization
{
    public interface IIconProvider
    {
        Icon Icon { get; }
    }

    public interface IUnmanagedIconProvider
    {
        IntPtr IconHandle { get; }
        void HandleDetached(IntPtr iconHandle);
    }
}

namespace torneTec.Common.ManagedResources
{
    public static class Resource
    {
        public const string InvalidOperation = "The operation is not allowed.";
    }
}
