/*
 * Call tests, run in name order on the single SIPManager, so each test starts in the state the one
 * before it left. s_bobCall carries bob's call from S09 through S14, and S17 dials it again. Most
 * tests clear the event log first and then wait for events by name and call ID. The far-end phones
 * are connected on first use and stay connected for the later tests.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace PELDEBEX.Library.SIP.Tests
{
    /// <summary>
    /// Calls between the library (registered as alice) and the far-end phones.
    /// </summary>
    public partial class SIPManagerTests
    {
        /// <summary>
        /// These are static because xUnit builds a new test class instance for each test, and the
        /// phone connections must outlive one test.
        /// </summary>
        private static Phone s_bob;
        private static Phone s_carol;
        private static Phone s_operator;
        /// <summary>
        /// Set by S09 and used by S11 to S14. S17 replaces it with a fresh call.
        /// </summary>
        private static int s_bobCall;

        private static Phone Bob
        {
            // Connects on first use only, so the same phone connection is reused.
            get { return s_bob ?? (s_bob = new Phone("bob")); }
        }

        private static Phone Carol
        {
            get { return s_carol ?? (s_carol = new Phone("carol")); }
        }

        /// <summary>
        /// Dials a phone and waits until the call is connected; returns its ID.
        /// </summary>
        private static int Dial(string number)
        {
            // -1 means the dial failed. WaitFor removes the matching Connected entry, so a later
            // wait for Connected on this call needs a new event.
            int callId = Sip.CallDial(number);
            Assert.NotEqual(-1, callId);
            Events.WaitFor("Connected", callId);
            return callId;
        }

        /// <summary>
        /// Waits until the levels the adjust thread last sampled meet the condition.
        /// </summary>
        private static void WaitForLevels(Func<int, int, bool> condition, string what)
        {
            // Polls every 20 ms for up to 20 seconds. The failure message gives the last sampled
            // tx and rx values.
            DateTime deadline = DateTime.Now.AddSeconds(20);
            int tx, rx;
            while (true)
            {
                Sip.GetSignalLevel(out tx, out rx);
                if (condition(tx, rx)) return;
                Assert.True(DateTime.Now < deadline, String.Format("{0}: tx = {1}, rx = {2}", what, tx, rx));
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void S08_RingsBackWhileTheFarEndRings()
        {
            Events.Clear();
            // The call is hung up while it is still ringing, so no Connected event is awaited.
            int callId = Sip.CallDial("999");

            Events.WaitFor("RingBack", callId);
            Sip.CallHangup(callId);
            Events.WaitFor("Disconnected", callId);
        }

        [Fact]
        public void S09_DialsANumber()
        {
            Events.Clear();
            // The test expects the CalledId of this dialled text to come out as "bob".
            s_bobCall = Sip.CallDial("+(b,ob)");

            Assert.NotEqual(-1, s_bobCall);
            Assert.Equal("bob", Events.WaitFor("Begin", s_bobCall).Event.CallInfo.CalledId);
            EventLog.Entry connected = Events.WaitFor("Connected", s_bobCall);
            Assert.Equal("bob", connected.Event.CallInfo.CalledId);
            Assert.Equal("alice", connected.Event.CallInfo.CallerId);
            // Bob's call is the only one in the table at this point.
            Assert.Equal(new[] { s_bobCall }, Sip.GetCalls());
            Assert.Equal(1, Sip.GetCallCount());
        }

        [Fact]
        public void S11_SendsDTMF()
        {
            // Pops bob's pending events until the queue is empty, so the pops below see only the
            // tones.
            Bob.WaitFor("pop-event", "Size: 0");
            // Given a call ID and digits, CallDial sends them as tones and returns that same ID.
            Assert.Equal(s_bobCall, Sip.CallDial(s_bobCall, "123"));

            // The digits are expected in order, each popped as its own event.
            foreach (char digit in "123") Bob.WaitFor("pop-event", "receiving-tone", "Tone: " + digit);
        }

        [Fact]
        public void S12_ReplaysACallsState()
        {
            Events.Clear();
            // Asking for an update of a connected call raises Connected again. For an ID the table
            // lacks, such as 4242, it raises Disconnected.
            Sip.CallRequestUpdate(s_bobCall);
            Assert.Equal(s_bobCall, Events.WaitFor("Connected", s_bobCall).Event.CallInfo.CallId);

            Sip.CallRequestUpdate(4242);
            Events.WaitFor("Disconnected", 4242);
        }

        [Fact]
        public void S13_HoldsAndResumes()
        {
            Events.Clear();
            // A result of 0 means the command succeeded.
            Assert.Equal(0, Sip.CallHold(s_bobCall));
            Events.WaitFor("Hold", s_bobCall);
            Assert.Equal(0, Sip.CallUnhold(s_bobCall));
            Events.WaitFor("Connected", s_bobCall);

            // Dialling holds the connected call; hanging the new one up resumes it.
            int carolCall = Dial("carol");
            // Bob's Hold may be logged before carol's Connected. WaitFor still finds it, because
            // entries stay in the log until they are matched.
            Events.WaitFor("Hold", s_bobCall);
            Assert.Equal(0, Sip.CallHangup(carolCall));
            Events.WaitFor("Disconnected", carolCall);
            Events.WaitFor("Connected", s_bobCall);
        }

        [Fact]
        public void S14_HangsUp()
        {
            Events.Clear();
            // Hanging up removes the call from the table, as GetCalls shows.
            Assert.Equal(0, Sip.CallHangup(s_bobCall));
            Events.WaitFor("Disconnected", s_bobCall);
            Assert.DoesNotContain(s_bobCall, Sip.GetCalls());

            // An ID the engine does not know is ended locally.
            Assert.Equal(0, Sip.CallHangup(4343));
            // 4343 is not a call the engine knows, yet hanging it up still gives 0 and a
            // Disconnected event.
            Events.WaitFor("Disconnected", 4343);
        }

        [Fact]
        public void S15_AnswersAnIncomingCall()
        {
            Events.Clear();
            Bob.Send("call sip:alice@127.0.0.1");

            // With no call ID, WaitFor matches any call, and the new call's ID is read from the
            // Offering event.
            EventLog.Entry offering = Events.WaitFor("Offering");
            int callId = offering.Event.CallId;
            EventLog.Entry callerId = Events.WaitFor("CallerId", callId);
            Assert.Equal("bob", callerId.Event.CallInfo.CallerId);
            Assert.Equal("Bob", callerId.Event.CallInfo.CallerIdName);
            Assert.True(callerId.Event.CallInfo.IfIncoming);

            // Answering returns 0, and the Connected event still carries bob as the caller.
            Assert.Equal(0, Sip.CallAnswer(callId));
            Assert.Equal("bob", Events.WaitFor("Connected", callId).Event.CallInfo.CallerId);
            Sip.CallHangup(callId);
            Events.WaitFor("Disconnected", callId);
        }

        [Fact]
        public void S16_ReportsA999CallerByTheThreeDigitsOfItsName()
        {
            Events.Clear();
            // The operator phone is connected only the first time this test needs it.
            s_operator = s_operator ?? new Phone("operator");
            s_operator.Send("call sip:alice@127.0.0.1");

            EventLog.Entry callerId = Events.WaitFor("CallerId");
            // The caller ID expected here is "123".
            Assert.Equal("123", callerId.Event.CallInfo.CallerId);
            Sip.CallHangup(callerId.Event.CallId);
            Events.WaitFor("Disconnected", callerId.Event.CallId);
        }

        [Fact]
        public void S17_MutesTheMicrophone()
        {
            s_bobCall = Dial("bob");
            // Both levels must rise above zero before muting, so that the checks below start from
            // a live call.
            WaitForLevels((tx, rx) => tx > 0 && rx > 0, "Levels both ways");

            Sip.MuteMic(true);
            // While muted, the test expects tx to stay above zero and rx to fall to zero.
            WaitForLevels((tx, rx) => tx > 0 && rx == 0, "Muted");
            Sip.MuteMic(false);
            WaitForLevels((tx, rx) => rx > 0, "Unmuted");

            // Each hold and resume confirms the call again; one adjust thread keeps sampling the
            // levels, so the command queue still answers at once.
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(0, Sip.CallHold(s_bobCall));
                Events.WaitFor("Hold", s_bobCall);
                Assert.Equal(0, Sip.CallUnhold(s_bobCall));
                Events.WaitFor("Connected", s_bobCall);
            }
            // After the five hold-and-resume rounds, three GetCallCount commands must finish
            // within 2000 ms.
            Stopwatch watch = Stopwatch.StartNew();
            for (int i = 0; i < 3; i++) Sip.GetCallCount();
            Assert.True(watch.ElapsedMilliseconds < 2000, watch.ElapsedMilliseconds + " ms for 3 commands");

            // The call is ended so that later tests start with an empty call table.
            Sip.CallHangup(s_bobCall);
            Events.WaitFor("Disconnected", s_bobCall);
        }
    }
}
