using System;
using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.Events.Com
{
#pragma warning disable 618
    /// <summary>
    /// This IID is fixed by the COM interface definition and must not change. Only the first two
    /// methods are declared; they return the HRESULT.
    /// </summary>
    [GuidAttribute("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport]
    interface IDispatch
    {
        [PreserveSig]
        int TryGetTypeInfoCount(out uint count);

        [PreserveSig]
        int TryGetTypeInfo(uint index, int lcid, out IntPtr typeInfo);
    }
#pragma warning restore 618
}
