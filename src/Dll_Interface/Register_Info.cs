using System;
using System.Runtime.InteropServices;

namespace PELDEBEX.Library.SIP.Dll_Interface
{
    /// <summary>
    /// The account the engine registers. Field order and types must match the native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class Register_Info
    {
        /// <summary>
        /// The account's identity, "sip:user@host".
        /// </summary>
        public PJ_String id;
        /// <summary>
        /// The realm the credentials are for; "*" means any realm.
        /// </summary>
        public PJ_String realm;
        /// <summary>
        /// The registrar, "sip:host".
        /// </summary>
        public PJ_String reg_uri;
        public PJ_String username;
        public PJ_String password;
        /// <summary>
        /// The STUN server; empty or null for none.
        /// </summary>
        public PJ_String stun_uri;
        /// <summary>
        /// The registration's expiry in seconds.
        /// </summary>
        public int regTimeout;
    }
}
