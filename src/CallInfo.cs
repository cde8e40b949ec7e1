using System;
using PELDEBEX.Library.SIP.Enum;

namespace PELDEBEX.Library.SIP
{
    /// <summary>
    /// One call of the call table, keyed by its public call ID. Clone copies every field (strings
    /// are immutable), so the events carry a snapshot that later table changes do not touch.
    /// </summary>
    public class CallInfo : ICloneable
    {
        public int CallId;
        public CallState CallState = CallState.Idle;

        public bool IfIncoming;
        public bool IfOutgoing;
        public bool IfConferencing;
        /// <summary>
        /// Set when the call was held by the library itself, so it is resumed after a hangup.
        /// </summary>
        public bool IfNeedReInvite;

        public string CallerId;
        public string CalledId;
        public string CallerIdName;

        public CallInfo(int callId)
        {
            CallId = callId;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
