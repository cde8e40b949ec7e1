/*
 * Registers with the SIP engine, prints its sound devices, places one call and prints the call's
 * events. The event handlers print each event and set the three ManualResetEvents that Main waits
 * on, each for up to 10 seconds. Main runs in order: register, wait, dial, wait for the
 * connection, talk, hang up, wait, unregister, close. The exit code is 2 for wrong arguments, 1
 * when the engine, the registration or the dial fails, and 0 otherwise.
 */
using System;
using System.Threading;

using PELDEBEX.Library.SIP;
using PELDEBEX.Library.SIP.CallEventArgs;

namespace PELDEBEX.Example
{
    /// <summary>
    /// Registers with a registrar, calls a number for a few seconds and prints the call's events.
    /// Usage: Example REGISTRAR USER PASSWORD NUMBER
    /// </summary>
    class Program
    {
        /// <summary>
        /// Each flag is set once by its handler and never reset, so a signal that arrives before
        /// Main starts waiting is still seen.
        /// </summary>
        private static ManualResetEvent m_registered = new ManualResetEvent(false);
        private static ManualResetEvent m_connected = new ManualResetEvent(false);
        private static ManualResetEvent m_disconnected = new ManualResetEvent(false);

        static int Main(string[] args)
        {
            // Exit code 2 keeps a usage error apart from the runtime failures, which return 1.
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: Example REGISTRAR USER PASSWORD NUMBER");
                return 2;
            }

            SIPManager sip = SIPManager.instanceOf();
            if (!sip.IfInitSuccessful)
            {
                Console.WriteLine("The SIP engine did not start.");
                return 1;
            }

            foreach (SoundDevice device in sip.GetAllSoundDevices())
                Console.WriteLine("Sound device {0}: {1} (in {2}, out {3}, {4} Hz)", device.id, device.name, device.input_count, device.output_count, device.sample_rate);

            // Only code 200 releases the wait; any other code is printed and leaves the flag
            // unset, so the 10-second wait below runs out.
            sip.OnRegisterState += (sender, code) =>
            {
                Console.WriteLine("Register: {0}", code);
                if (code == 200) m_registered.Set();
            };
            sip.OnCallBegin += (sender, e) => Console.WriteLine("Begin: call {0} to {1}", e.CallId, e.CallInfo.CalledId);
            sip.OnCallRingBack += (sender, e) => Console.WriteLine("Ring-back: call {0}", e.CallId);
            sip.OnCallConnected += (sender, e) =>
            {
                Console.WriteLine("Connected: call {0} with {1}", e.CallId, e.CallInfo.CalledId);
                m_connected.Set();
            };
            sip.OnCallDisconnected += (sender, e) =>
            {
                Console.WriteLine("Disconnected: call {0}", e.CallId);
                m_disconnected.Set();
            };

            Configuration cfg = new Configuration();
            cfg.SIPProxy = args[0];
            cfg.UserAccount = args[1];
            cfg.Password = args[2];
            cfg.MicGainLevel = 1.0f;
            cfg.SpeakerGainLevel = 1.0f;
            // The handlers are attached above, before this call, so an early answer from the
            // registrar is not lost.
            sip.Register(cfg);
            if (!m_registered.WaitOne(10000))
            {
                Console.WriteLine("Not registered.");
                sip.Close();
                return 1;
            }

            int callId = sip.CallDial(args[3]);
            // -1 means the dial failed. A call that does not connect within 10 seconds is not hung
            // up here, and Main still returns 0 for it.
            if (callId != -1 && m_connected.WaitOne(10000))
            {
                // Talk for a few seconds
                Thread.Sleep(5000);
                sip.CallHangup(callId);
                // The result of this wait is ignored: cleanup goes ahead after at most 10 seconds.
                m_disconnected.WaitOne(10000);
            }

            // Unregister comes before Close.
            sip.Unregister();
            sip.Close();
            return callId != -1 ? 0 : 1;
        }
    }
}
