using System;
using System.Collections.Generic;
using System.Threading;
using PELDEBEX.Library.SIP;
using PELDEBEX.Library.SIP.CallEventArgs;
using Xunit;

namespace PELDEBEX.Library.SIP.Tests
{
    /// <summary>
    /// Records the events SIPManager raises, as a client listening to them sees them, and lets a
    /// test wait for the next one that matches.
    /// </summary>
    public class EventLog
    {
        public class Entry
        {
            public string Name;
            public CallEvent Event;
            public int Code;
        }

        private readonly List<Entry> m_entries = new List<Entry>();

        public EventLog(SIPManager sip)
        {
            sip.OnCallBegin += (s, e) => Add("Begin", e);
            sip.OnCallRingBack += (s, e) => Add("RingBack", e);
            sip.OnCallConnected += (s, e) => Add("Connected", e);
            sip.OnCallHold += (s, e) => Add("Hold", e);
            sip.OnCallOffering += (s, e) => Add("Offering", e);
            sip.OnCallerId += (s, e) => Add("CallerId", e);
            sip.OnCallDisconnected += (s, e) => Add("Disconnected", e);
            sip.OnCallConferenced += (s, e) => Add("Conferenced", e);
            sip.OnRegisterState += (s, code) => Add("Register", null, code);
        }

        private void Add(string name, CallEvent e, int code = 0)
        {
            lock (m_entries)
            {
                m_entries.Add(new Entry { Name = name, Event = e, Code = code });
                Monitor.PulseAll(m_entries);
            }
        }

        /// <summary>
        /// Forgets what was recorded, so the next wait sees only what follows.
        /// </summary>
        public void Clear()
        {
            lock (m_entries) m_entries.Clear();
        }

        /// <summary>
        /// Waits for an event of that name (and call, when callId is not 0), removes it from the
        /// log and returns it; fails the test after 20 seconds.
        /// </summary>
        public Entry WaitFor(string name, int callId = 0)
        {
            DateTime deadline = DateTime.Now.AddSeconds(20);
            lock (m_entries)
            {
                while (true)
                {
                    Entry found = m_entries.Find(x => x.Name == name && (callId == 0 || x.Event.CallId == callId));
                    if (found != null)
                    {
                        m_entries.Remove(found);
                        return found;
                    }
                    TimeSpan left = deadline - DateTime.Now;
                    Assert.True(left > TimeSpan.Zero, String.Format("No {0} event for call {1}", name, callId));
                    Monitor.Wait(m_entries, left);
                }
            }
        }
    }
}
