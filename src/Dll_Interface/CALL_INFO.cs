using System;
using System.Runtime.InteropServices;
using PELDEBEX.Library.SIP.Enum;

namespace PELDEBEX.Library.SIP.Dll_Interface
{
    /// <summary>
    /// The call structure the engine's callback points at. Field order and types must match the
    /// native structure; the strings are copied when the structure is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class CALL_INFO
    {
        /// <summary>
        /// The engine's call ID (the public ID less CallIdSeed).
        /// </summary>
        public int Id;
        /// <summary>
        /// The SIP Call-ID of the dialog.
        /// </summary>
        public PJ_String CallId;
        public PJSIP_INV_STATE State;
        public PJSUA_CALL_MEDIA_STATUS Media_Status;
        /// <summary>
        /// Our own address, as a From or To header gives it.
        /// </summary>
        public PJ_String LocalInfo;
        /// <summary>
        /// The far end's address, as a From or To header gives it: "Name" &lt;sip:user@host&gt;.
        /// </summary>
        public PJ_String RemoteInfo;
        /// <summary>
        /// The far end's Contact.
        /// </summary>
        public PJ_String RemoteContact;
    }
}
