/*
 * Gathers the COM HRESULT codes that the automation and event code compares against or throws,
 * together with a success test that reads only the sign of the value.
 */
namespace torneTec.Common.Automation.Events.Com
{
  /// <summary>
  /// HRESULT values needed from native interfaces.
  /// </summary>
  internal static class Hresult
  {
    internal const int S_OK = 0;
    internal const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);
    internal const int DISP_E_UNKNOWNINTERFACE = unchecked((int)0x80020001);
    internal const int DISP_E_MEMBERNOTFOUND = unchecked((int)0x80020003);
    internal const int DISP_E_PARAMNOTFOUND = unchecked((int)0x80020004);
    internal const int DISP_E_TYPEMISMATCH = unchecked((int)0x80020005);
    internal const int DISP_E_UNKNOWNNAME = unchecked((int)0x80020006);
    internal const int DISP_E_NONAMEDARGS = unchecked((int)0x80020007);
    internal const int DISP_E_BADVARTYPE = unchecked((int)0x80020008);
    internal const int DISP_E_EXCEPTION = unchecked((int)0x80020009);
    internal const int DISP_E_OVERFLOW = unchecked((int)0x8002000a);
    internal const int DISP_E_BADINDEX = unchecked((int)0x8002000b);
    internal const int DISP_E_UNKNOWNLCID = unchecked((int)0x8002000c);
    internal const int DISP_E_ARRAYISLOCKED = unchecked((int)0x8002000d);
    internal const int DISP_E_BADPARAMCOUNT = unchecked((int)0x8002000e);
    internal const int DISP_E_PARAMNOTOPTIONAL = unchecked((int)0x8002000f);
    internal const int E_NOINTERFACE = unchecked((int)0x80004002);
    internal const int E_FAIL = unchecked((int)0x80004005);
    internal const int E_NOTIMPL = unchecked((int)0x80004001);
    internal const int TYPE_E_LIBNOTREGISTERED = unchecked((int)0x8002801d);
    internal const int RPC_E_DISCONNECTED = unchecked((int)0x80010108);
    internal const int CLASS_E_NOTLICENSED = unchecked((int)0x80040112);

    /// <summary>
    /// Tests whether an HRESULT returned by a native interface indicates success.
    /// </summary>
    /// <param name="hresult">HRESULT to test.</param>
    /// <returns><b>true</b> if hresult tells about a success, <b>false</b> otherwise.</returns>
    internal static bool IsSuccess(int hresult)
    {
      // The severity bit of an HRESULT is the sign bit of an int. For example, S_OK (0) gives
      // true, while E_FAIL, which is negative once cast with unchecked, gives false.
      return 0 <= hresult;
    }
  }
}
