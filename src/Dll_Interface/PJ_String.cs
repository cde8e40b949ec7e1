using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PELDEBEX.Library.SIP.Dll_Interface
{
    /// <summary>
    /// A native string and its length in bytes, as the engine's structures hold them. The
    /// marshaller copies the text in and out; setting StrValue keeps the length in step.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PJ_String
    {
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        private string ptr;
        private long slen;

        public PJ_String(string value)
        {
            ptr = null;
            slen = 0;
            StrValue = value;
        }

        public string StrValue
        {
            get { return ptr; }
            set
            {
                ptr = value;
                slen = value == null ? 0 : Encoding.UTF8.GetByteCount(value);
            }
        }
    }
}
