/*
 * Declares a callback that receives a CALL_INFO and returns nothing.
 */
using PELDEBEX.Library.SIP.Dll_Interface;
using PELDEBEX.Library.SIP.Enum;

namespace PELDEBEX.Library.SIP
{
    public delegate void CallStateDlg(CALL_INFO callInfo);
}
