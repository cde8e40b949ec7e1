/*
 * Tests the library's jobs through the SIPManager singleton, running them one at a time and in
 * name order. Tests S01 to S05 start the engine, list and choose the sound devices, and register.
 * The call and transfer tests come next, and S80 and S99 unregister and close. The Sip property
 * attaches the event log the first time it is read, so Events is null until some test has read
 * Sip. Only the name order guarantees that this happens before the tests that read Events first.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PELDEBEX.Client.Config;
using PELDEBEX.Library.SIP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.Library.SIP.Tests
{
    /// <summary>
    /// The jobs of the library, tried through SIPManager as a client uses it, against the
    /// stand-ins that stubs/stand-ins.sh starts. The tests run in the order of their names.
    /// </summary>
    [TestCaseOrderer("PELDEBEX.Library.SIP.Tests.ByNameOrderer", "PELDEBEX.Library.SIP.Tests")]
    public partial class SIPManagerTests
    {
        /// <summary>
        /// Devices are found with Single, which throws unless exactly one device has this exact
        /// name.
        /// </summary>
        public const string Microphone = "PulseAudio Unknown: Sine source at 440 Hz";
        public const string Speaker = "PulseAudio Unknown: Null Output";

        /// <summary>
        /// Created once, by the first read of Sip.
        /// </summary>
        private static EventLog s_events;

        /// <summary>
        /// The singleton, with the event log listening to it.
        /// </summary>
        private static SIPManager Sip
        {
            get
            {
                // The log is created only while it is null, so its handlers are attached to the
                // singleton just once.
                SIPManager sip = SIPManager.instanceOf();
                if (s_events == null) s_events = new EventLog(sip);
                return sip;
            }
        }

        private static EventLog Events
        {
            // Null until Sip has been read once. S04 and later tests call Events first and rely on
            // S01 to S03 having read Sip.
            get { return s_events; }
        }

        /// <summary>
        /// The default password registers. S04 first passes "wrong" to get the refusal.
        /// </summary>
        private static Configuration Alice(string password = "alice-secret")
        {
            return new Configuration
            {
                UserAccount = "alice",
                Password = password,
                SIPProxy = "127.0.0.1",
                MicGainLevel = 1.0f,
                SpeakerGainLevel = 1.0f
            };
        }

        /// <summary>
        /// Tries to bind the loopback port and frees it at once. Any SocketException counts as the
        /// port being in use.
        /// </summary>
        private static bool UdpPortInUse(int port)
        {
            try
            {
                new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Dispose();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        [Fact]
        public void S01_StartsTheEngine()
        {
            Assert.True(Sip.IfInitSuccessful);
            // The started engine is expected to hold local UDP port 5068.
            Assert.True(UdpPortInUse(5068));
        }

        [Fact]
        public void S02_ListsTheSoundDevices()
        {
            // GetAllSoundDevices returns an ArrayList, so its items are cast to SoundDevice here.
            SoundDevice[] devices = Sip.GetAllSoundDevices().Cast<SoundDevice>().ToArray();

            SoundDevice mic = devices.Single(d => d.name == Microphone);
            Assert.True(mic.input_count > 0);
            // output_count is unsigned, hence the 0u.
            Assert.Equal(0u, mic.output_count);
            Assert.True(mic.sample_rate > 0);
            SoundDevice speaker = devices.Single(d => d.name == Speaker);
            Assert.Equal(0u, speaker.input_count);
            Assert.True(speaker.output_count > 0);
            // IDs must run 0, 1, 2 and so on in list order, which S03 relies on.
            Assert.Equal(Enumerable.Range(0, devices.Length), devices.Select(d => d.id));
        }

        [Fact]
        public void S03_ChoosesTheSoundDevicesByName()
        {
            Telephony.RecordingDevice = Microphone;
            Telephony.PlaybackDevice = Speaker;

            // Reads the device names set in Telephony above.
            Sip.InitSoundDevices();

            // The engine was started again with both devices chosen, on the same local port.
            Assert.True(UdpPortInUse(5068));
            // After the restart, port 5068 must be bound again and 5066 must not be bound.
            Assert.False(UdpPortInUse(5066));

            ArrayList devices = Sip.GetAllSoundDevices();
            int mic = devices.Cast<SoundDevice>().Single(d => d.name == Microphone).id;
            int speaker = devices.Cast<SoundDevice>().Single(d => d.name == Speaker).id;
            // 0 means success. devices.Count is one past the highest ID, so that choice must fail.
            // A valid choice made right after the failure still returns 0.
            Assert.Equal(0, Sip.SetSoundDevice(mic, speaker));
            Assert.NotEqual(0, Sip.SetSoundDevice(devices.Count, speaker));
            Assert.Equal(0, Sip.SetSoundDevice(mic, speaker));
        }

        [Fact]
        public void S04_RegistersAndIsRefusedAWrongPassword()
        {
            Events.Clear();
            // Register returns 0 even for a wrong password; the refusal arrives later as code 403
            // through the event.
            Assert.Equal(0, Sip.Register(Alice("wrong")));
            Assert.Equal(403, Events.WaitFor("Register").Code);
            Assert.False(Sip.IfRegSuccessful);

            Assert.Equal(0, Sip.Register(Alice()));
            Assert.Equal(200, Events.WaitFor("Register").Code);
            Assert.True(Sip.IfRegSuccessful);
        }

        [Fact]
        public void S05_RegistersAgainFromTheStoredConfiguration()
        {
            Events.Clear();
            // Reconnect registers again with the configuration that S04 stored last, the one with
            // the right password.
            Assert.Equal(0, Sip.Reconnect());
            Assert.Equal(200, Events.WaitFor("Register").Code);
            Assert.True(Sip.IfRegSuccessful);
        }

        [Fact]
        public void S80_Unregisters()
        {
            Events.Clear();
            Sip.Unregister();
            // Unregistering also reports code 200 through the same event.
            Assert.Equal(200, Events.WaitFor("Register").Code);

            // The registrar no longer knows alice: a call to her fails.
            Bob.WaitFor("pop-event", "Size: 0");
            // Bob's event queue was drained first, so the next matching pop is the result of this
            // call.
            Bob.Send("call sip:alice@127.0.0.1");
            Bob.WaitFor("pop-event", "LinphoneCallError");
        }

        [Fact]
        public void S99_Closes()
        {
            SIPManager sip = Sip;
            // After Close, IfExit is true and the engine's port is free.
            sip.Close();
            Assert.True(sip.IfExit);
            // The engine is closed too: its port is free.
            Assert.False(UdpPortInUse(5068));
            // Any command sent after Close is expected to throw ApplicationException.
            Assert.Throws<ApplicationException>(() => sip.GetCallCount());
        }
    }
}
