/*
 * Imports the COM IProvideClassInfo2 interface, through which an object gives its class type info
 * and, with GUIDKIND_DEFAULT_SOURCE_DISP_IID, its default source dispatch interface ID.
 */
using System;
using System.Runtime.InteropServices;

namespace torneTec.Common.Automation.Events.Com
{
#pragma warning disable 618
    [GuidAttribute("A6BC3AC0-DBAA-11CE-9DE3-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport]
    interface IProvideClassInfo2
    {
        void GetClassInfo(out IntPtr info);
        void GetGUID(int dwGuidKind, out Guid riid);
    }
#pragma warning restore 618

    enum GUIDKIND
    {
        GUIDKIND_DEFAULT_SOURCE_DISP_IID = 1
    }
}
