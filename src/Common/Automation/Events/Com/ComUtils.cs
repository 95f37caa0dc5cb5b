using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace torneTec.Common.Automation.Events.Com
{
    internal class ComUtils
    {
        //
        // Summary:
        //     Return ITypeInfo that describes the IDispatch interface of the COM object.
        // Params:
        //   dispatch:
        //         IDispatch interface of the COM object.
        // Returns:
        //     ITypeInfo if the object provides type information. The reference obtained 
        //     from IDispatch is released after the managed wrapper has been created.
        //     null otherwise.
        internal static ITypeInfo GetITypeInfoFromIDispatch(IDispatch dispatch)
        {
            ITypeInfo result = null;
            uint cTypeInfo = 0;
            // An IDispatch reports a count of 0 or 1. A count of 0 means there is no type
            // information, and the method returns null.
            int hr = dispatch.TryGetTypeInfoCount(out cTypeInfo);
            Marshal.ThrowExceptionForHR(hr);
            if (cTypeInfo != 0)
            {
                IntPtr ppTInfo = IntPtr.Zero;
                hr = dispatch.TryGetTypeInfo(0, 0, out ppTInfo);
                // A failing HRESULT throws here instead of producing a null result.
                Marshal.ThrowExceptionForHR(hr);

                if (ppTInfo != IntPtr.Zero)
                {
                    // The managed wrapper holds its own reference, so the raw pointer from
                    // GetTypeInfo is released in finally, even if wrapping fails.
                    try
                    {
                        result = Marshal.GetObjectForIUnknown(ppTInfo) as ITypeInfo;
                    }
                    finally
                    {
                        Marshal.Release(ppTInfo);
                    }
                }
            }
            return result;
        }
    }
}
