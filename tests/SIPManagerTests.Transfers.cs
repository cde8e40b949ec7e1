using System;
using Xunit;

namespace PELDEBEX.Library.SIP.Tests
{
    /// <summary>
    /// Transfers and the conference, with the far-end phones bob and carol.
    /// </summary>
    public partial class SIPManagerTests
    {
        /// <summary>
        /// Waits until carol talks with bob, then ends that call.
        /// </summary>
        private static void AssertCarolTalksWithBob()
        {
            Carol.WaitFor("call-status", "LinphoneCallStreamsRunning", "From: \"Bob\" <sip:bob@");
            Carol.Send("terminate");
        }

        [Fact]
        public void S20_TransfersACallBlind()
        {
            int bobCall = Dial("bob");

            Assert.Equal(0, Sip.CallBlindTransfer(bobCall, "carol"));

            AssertCarolTalksWithBob();
            Events.WaitFor("Disconnected", bobCall);
        }

        [Fact]
        public void S21_CompletesAnAttendedTransfer()
        {
            int bobCall = Dial("bob");
            int carolCall = Dial("carol");
            Events.WaitFor("Hold", bobCall);

            Assert.Equal(0, Sip.CallCompleteTransfer(bobCall, carolCall));

            Events.WaitFor("Disconnected", bobCall);
            Events.WaitFor("Disconnected", carolCall);
            AssertCarolTalksWithBob();
        }

        [Fact]
        public void S22_JoinsLeavesAndClearsAConference()
        {
            int bobCall = Dial("bob");
            int carolCall = Dial("carol");
            Events.WaitFor("Hold", bobCall);

            // The held call is resumed, then both join.
            Assert.Equal(0, Sip.CallJoinConference(new[] { bobCall, carolCall }));
            Events.WaitFor("Conferenced", bobCall);
            Events.WaitFor("Conferenced", carolCall);

            // Carol leaves (the engine holds her call); bob, the only one left, is no longer in a
            // conference either, so a join of bob alone is refused.
            Assert.Equal(0, Sip.CallLeaveConference(new[] { carolCall }));
            Events.WaitFor("Hold", carolCall);
            Assert.Equal(-1, Sip.CallJoinConference(new[] { bobCall }));

            // Clearing takes every member out; the calls stay up.
            Assert.Equal(0, Sip.CallJoinConference(new[] { bobCall, carolCall }));
            Events.WaitFor("Conferenced", bobCall);
            Events.WaitFor("Conferenced", carolCall);
            Assert.Equal(0, Sip.CallClearConference());
            Assert.Equal(-1, Sip.CallJoinConference(new[] { carolCall }));
            Assert.Equal(2, Sip.GetCallCount());

            Sip.CallHangup(carolCall);
            Sip.CallHangup(bobCall);
            Events.WaitFor("Disconnected", carolCall);
            Events.WaitFor("Disconnected", bobCall);
        }
    }
}
