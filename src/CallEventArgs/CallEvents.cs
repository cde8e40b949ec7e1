/*
 * Defines the arguments of SIPManager's call events. The base class holds the call ID and a
 * CallInfo, and both are fixed once it is built. Each subclass only forwards those two values to
 * the base, so a handler knows which event it got from the class type or from the event it
 * subscribed to.
 */
using System;

namespace PELDEBEX.Library.SIP.CallEventArgs
{
    /// <summary>
    /// The arguments of every call event: the public call ID and a snapshot of the call.
    /// </summary>
    public class CallEvent : EventArgs
    {
        /// <summary>
        /// These fields are assigned only in the constructor, and the properties have no setters.
        /// The class keeps the CallInfo reference it is given and does not copy it.
        /// </summary>
        private int m_callId;
        private CallInfo m_callInfo;

        public CallEvent(int callId, CallInfo callInfo)
        {
            m_callId = callId;
            m_callInfo = callInfo;
        }

        /// <summary>
        /// Handlers compare this ID with the IDs that CallDial returns, as the tests and the
        /// example do.
        /// </summary>
        public int CallId { get { return m_callId; } }

        public CallInfo CallInfo { get { return m_callInfo; } }
    }

    /// <summary>
    /// Adds no members: the class exists so that an event's type shows which call event it is.
    /// </summary>
    public class CallBeginEvent : CallEvent
    {
        public CallBeginEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallEndEvent : CallEvent
    {
        public CallEndEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallHoldEvent : CallEvent
    {
        public CallHoldEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallHoldPendConfEvent : CallEvent
    {
        public CallHoldPendConfEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallHoldPendTransferEvent : CallEvent
    {
        public CallHoldPendTransferEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallInfoChangedEvent : CallEvent
    {
        public CallInfoChangedEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallOfferingEvent : CallEvent
    {
        public CallOfferingEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallConnectedEvent : CallEvent
    {
        public CallConnectedEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallDialtoneEvent : CallEvent
    {
        public CallDialtoneEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallBusyEvent : CallEvent
    {
        public CallBusyEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallRingBackEvent : CallEvent
    {
        public CallRingBackEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallDisconnectedEvent : CallEvent
    {
        public CallDisconnectedEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallConferencedEvent : CallEvent
    {
        public CallConferencedEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }

    public class CallerIdEvent : CallEvent
    {
        public CallerIdEvent(int callId, CallInfo callInfo) : base(callId, callInfo) { }
    }
}
