/*
 * Wraps a native SIP stack in a single shared object that places and controls calls and turns
 * stack notifications into .NET events. Every native call is queued by ExecuteCommand and run in
 * order on one background thread by RunCommandQueue, while the calling thread waits about ten
 * seconds at most; call IDs cross that boundary offset by CallIdSeed. Notifications arrive in
 * processSIPCallBack, which updates the shared call table keyed by public ID and queues each
 * CALL_INFO, and lineEventThread drains that queue and raises one event per state. Conference
 * changes and forced hangups feed the same queue with made-up entries, and while a call is
 * confirmed a further thread polls signal levels and steps the gains within fixed bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using System.Threading;
using System.Runtime.InteropServices;

using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.Library.SIP.Enum;
using PELDEBEX.Client.Config;
using PELDEBEX.Library.SIP.CallEventArgs;
using PELDEBEX.Library.SIP.Dll_Interface;
using log4net;
using System.Reflection;

namespace PELDEBEX.Library.SIP
{
    /// <summary>
    /// One instance exists, reached through instanceOf; its private constructor starts the command
    /// queue, initializes the stack and selects the audio devices before any caller can use it.
    /// </summary>
    public class SIPManager
    {
        /// <summary>
        /// Public call IDs are native stack IDs plus this seed: native call 0 is reported as 1000
        /// and native 5 as 1005, and each public method subtracts it again before a native call.
        /// The conference methods shift whole arrays by it in place.
        /// </summary>
        private const int CallIdSeed = 1000;
        /// <summary>
        /// Milliseconds allowed for each ReaderWriterLock acquire on the call table and the event
        /// queue; when it runs out, ReaderWriterLock throws an ApplicationException in the
        /// acquiring thread.
        /// </summary>
        private const int LockTimeOut = 60000;
        /// <summary>
        /// Milliseconds Close and stopLineEventThread wait in Join before they abort the thread
        /// they are stopping.
        /// </summary>
        private const int ThreadExitTimeout = 10000;
        /// <summary>
        /// Wait used by lineEventThread when its previous pass found no events, so an idle thread
        /// still checks the queue once a second even without a signal.
        /// </summary>
        private const int LineEventLongPeriod = 1000;
        /// <summary>
        /// Wait used right after a pass that handled events, so a burst that arrives without a
        /// signal is picked up within about 10 ms.
        /// </summary>
        private const int LineEventShortPeriod = 10;

        //******** 當訊號大於此數值時、要降低一格Gain ********							
        private const int MAXIMUM_TX_SIGNAL_LEVEL = 80;
        /// <summary>
        /// Receive thresholds sit 20 below the transmit ones: a receive level above 60 counts as
        /// too loud and one below 30 as too quiet, on the same scale the adjust thread reads.
        /// </summary>
        private const int MAXIMUM_RX_SIGNAL_LEVEL = 60;
        //******** 當訊號小於此數值時、要增加一格Gain ********
        private const int MINIMUM_TX_SIGNAL_LEVEL = 50;
        private const int MINIMUM_RX_SIGNAL_LEVEL = 30;
        //******** 最小有效Volume ********
        private const int MINUMUM_VALID_VOLUME = 20;
        //******** 音量Gain最大值 ********
        private const float MAXIMUM_TX_GAIN_LEVEL = 4.0f;	//Mic
        /// <summary>
        /// Steps clamp the mic gain to 1.0 through 4.0 and the speaker gain to 1.0 through 3.0; a
        /// speaker gain of 3.0 raised by one step gives 4.0, which is clamped back to 3.0.
        /// </summary>
        private const float MAXIMUM_RX_GAIN_LEVEL = 3.0f;	//Speaker
        //******** 音量Gain最小值 ********
        private const float MINIMUM_TX_GAIN_LEVEL = 1.0f;	//Mic
        private const float MINIMUM_RX_GAIN_LEVEL = 1.0f;	//Speaker
        //******** 音量Gain增減步幅 ********
        private const float GAIN_ADJUST_STEP = 1.0f;
        //******** 確認幾次音量需要Adjust ********
        private const int VOLUME_MONITOR_TIMES = 4;

        private static readonly ILog m_logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set true only when processSIPCallBack receives code 200, false on any other registrar
        /// code or when SIP_Register returns non-zero; it is written on the native callback thread
        /// and read through IfRegSuccessful.
        /// </summary>
        private bool m_ifRegSuccessful = false;
        /// <summary>
        /// Set by InitSIP from the first SIP_Initialize result only; the re-initialization that
        /// SetSoundDevice performs does not change it.
        /// </summary>
        private bool m_ifInitSuccessful = false;
        #region P/Invoke

        /// <summary>
        /// Every native entry point below is called only inside RunCommandQueue, so all calls into
        /// SIPDLL.dll run on the single command-queue thread; the rest of the class reaches them
        /// through the private wrappers further down.
        /// </summary>
        [DllImport("SIPDLL.dll", EntryPoint = "SIP_Initialize")]
        static extern internal int _SIP_Initialize(int argc, String[] argv);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_Register")]
        static extern internal int _SIP_Register(Register_Info regInfo);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_UnRegister")]
        static extern internal int _SIP_UnRegister();

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_Close")]
        static extern internal int _SIP_Close();

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_SetClientCallBack")]
        static extern internal int _SIP_SetClientCallBack(SIPCallBackDelegate func);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallAnswer")]
        static extern internal int _SIP_CallAnswer(int callId);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallHangup")]
        static extern internal int _SIP_CallHangup(int callId);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallHold")]
        static extern internal int _SIP_CallHold(int callId);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallUnhold")]
        static extern internal int _SIP_CallUnhold(int callId);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallDial")]
        static extern internal int _SIP_CallDial(string number, ref int callId);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_GetCallCount")]
        static extern internal int _SIP_GetCallCount();

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_GetCalls")]
        static extern internal int _SIP_GetCalls(int[] callIds);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallBlindTransfer")]
        static extern internal int _SIP_CallBlindTransfer(int callId, string number);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallCompleteTransfer")]
        static extern internal int _SIP_CallCompleteTransfer(int parentCallId, int consultCallId);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallMakeConference")]
        static extern internal int _SIP_CallMakeConference(int[] callIds, int count);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallLeaveConference")]
        static extern internal int _SIP_CallLeaveConference(int[] callIds, int count, int[] confCalls, int confCallCount);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_CallSendDTMF")]
        static extern internal int _SIP_CallSendDTMF(int callId, string dtmfString);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_GetSignalLevel")]
        static extern internal int _SIP_GetSignalLevel(ref int tx_level, ref int rx_level);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_MuteMic")]
        static extern internal int _SIP_MuteMic(bool enable);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_MuteSpeaker")]
        static extern internal int _SIP_MuteSpeaker(bool enable);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_RegisterAccountThread")]
        static extern internal int _SIP_RegisterAccountThread();

        /// <summary>
        /// Same native entry point as the overload above but with a name; RunCommandQueue picks
        /// this overload when the command carries one parameter.
        /// </summary>
        [DllImport("SIPDLL.dll", EntryPoint = "SIP_RegisterAccountThread")]
        static extern internal int _SIP_RegisterAccountThread(string name);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_SetSpeakerGainLevel")]
        static extern internal void _SIP_SetSpeakerGainLevel(float level);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_SetMicGainLevel")]
        static extern internal void _SIP_SetMicGainLevel(float level);

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_getSoundDevicesCount")]
        static extern internal int _SIP_getSoundDevicesCount();

        [DllImport("SIPDLL.dll", EntryPoint = "SIP_getSoundDevice")]
        static extern internal void _SIP_getSoundDevice(int index, StringBuilder namebuf, out uint iCount, out uint oCount, out uint sRate);
        #endregion

        #region Event

        /// <summary>
        /// Native notification signature: processSIPCallBack reads dwFuncType 3 as a registration
        /// status code behind the pointer and any other value as a CALL_INFO structure.
        /// </summary>
        internal delegate void SIPCallBackDelegate(int dwFuncType, IntPtr ppNotifyInfo);

        public delegate void CallBeginDlg(object sender, CallBeginEvent e);

        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does nothing.
        /// Call events are raised on the line event thread, except those from CallRequestUpdate,
        /// which run on its caller's thread.
        /// </summary>
        public event CallBeginDlg OnCallBegin = delegate { };

        public delegate void CallEndDlg(object sender, CallEndEvent e);

        public event CallEndDlg OnCallEnd = delegate { };

        public delegate void CallHoldDlg(object sender, CallHoldEvent e);

        public event CallHoldDlg OnCallHold = delegate { };

        public delegate void CallHoldPendConfDLg(object sender, CallHoldPendConfEvent e);

        public delegate void CallHoldPendTransgerDLg(object sender, CallHoldPendTransferEvent e);

        public delegate void CallInfoChangedDlg(object sender, CallInfoChangedEvent e);

        public delegate void CallOfferingDlg(object sender, CallOfferingEvent e);

        public event CallOfferingDlg OnCallOffering = delegate { };

        public delegate void CallConnectedDlg(object sender, CallConnectedEvent e);

        public event CallConnectedDlg OnCallConnected = delegate { };

        public delegate void CallDialtoneDlg(object sender, CallDialtoneEvent e);

        public event CallDialtoneDlg OnCallDialtone = delegate { };

        public delegate void CallBusyDlg(object sender, CallBusyEvent e);

        public event CallBusyDlg OnCallBusy = delegate { };

        public delegate void CallRingBackDlg(object sender, CallRingBackEvent e);

        public event CallRingBackDlg OnCallRingBack = delegate { };

        public delegate void CallDisconnectedDlg(object sender, CallDisconnectedEvent e);

        public event CallDisconnectedDlg OnCallDisconnected = delegate { };

        public delegate void CallConferencedDLg(object sender,CallConferencedEvent e);

        public event CallConferencedDLg OnCallConferenced = delegate { };

        public delegate void CallerIdDlg(object sender, CallerIdEvent e);

        public event CallerIdDlg OnCallerId = delegate { };

        public delegate void RegisterStateDlg(Object sender, int statusCode);

        /// <summary>
        /// Raised straight from the native callback thread with the raw registrar code, for example
        /// 200 when registration succeeds, without going through the line event queue.
        /// </summary>
        public event RegisterStateDlg OnRegisterState = delegate { };

        #endregion

        #region Thread Sync

        private bool m_ifExit = false;
        private Object m_ifExitLock = new Object();
        /// <summary>
        /// RunCommandQueue checks this on every pass; Close is the only writer of true, and the
        /// loop then ends after its current pass and sleep.
        /// </summary>
        public bool IfExit
        {
            get
            {
                using (TimedLock.Lock(m_ifExitLock)) { return m_ifExit; }
            }
            set
            {
                using (TimedLock.Lock(m_ifExitLock)) { m_ifExit = value; }
            }
        }

        private Object m_requestLock = new Object();

        private ReaderWriterLock m_callTableLock = new ReaderWriterLock();
        /// <summary>
        /// Maps a public call ID, boxed as an int, to its CallInfo. Lookups hand out the stored
        /// object itself, so callers that change fields after releasing m_callTableLock change the
        /// table's entry directly.
        /// </summary>
        private Hashtable m_callTable = new Hashtable();

        /// <summary>
        /// Copy of the last registration, kept so SetSoundDevice can re-register after restarting
        /// the stack; Unregister clears it.
        /// </summary>
        private Register_Info m_lastRegisterInfo = null;


        private ReaderWriterLock m_newCallInfosLock = new ReaderWriterLock();
        /// <summary>
        /// CALL_INFO entries waiting for lineEventThread, added by processSIPCallBack,
        /// setConferenceCalls and forceHangup; every access, the drain included, takes the writer
        /// lock.
        /// </summary>
        private Queue m_newCallInfos = new Queue();
        #endregion
        #region SIP Command Queue

        // Start the command queue thread
        private void StartCommandQueue()
        {
            // Queue, lock and thread are built here, not in field initializers, so
            // StartCommandQueue has to run before any wrapper; InitSIP calls it first. The thread
            // is a background thread, so it does not keep the process alive.
            m_sipQueue = new Queue<QueueObject>();
            m_sipQueueLock = new Object();
            m_sipQueueThread = new Thread(RunCommandQueue);
            m_sipQueueThread.Name = "SIP Command Queue";
            m_sipQueueThread.IsBackground = true;
            m_sipQueueThread.Start();
        }

        // Execute a queued command
        private object[] ExecuteCommand(string command,params Object[] parameters)
        {
            // The calling thread blocks until RunCommandQueue marks this object done; commands run
            // one at a time in the order they were queued, whichever thread queued them.
            QueueObject c = new QueueObject()
            {
                Command = command,
                Parameters = parameters,
            };

            using (TimedLock.Lock(m_sipQueueLock)) 
            { 
                // If the wait below times out, WaitForDone throws its own ApplicationException,
                // but the command stays queued and can still run later with nobody reading its
                // result.
                m_sipQueue.Enqueue(c); 
            }

            // Wait for the command to finish
            c.WaitForDone();

            // If the native call threw, its exception is handed on to the caller.
            if (c.Error != null) throw new ApplicationException(String.Format("'{0}' failed!", command), c.Error);
            // Returns stays null for the gain setters, whose native functions return nothing, and
            // their wrappers never index it; SIP_CallDial, SIP_GetSignalLevel and
            // SIP_getSoundDevice put extra out values into it.
            return c.Returns;
        }

        // SIP command queue processing thread
        private void RunCommandQueue()
        {
            // Each pass takes at most one command and then sleeps 100 ms in the outer finally,
            // even when the queue was empty, so three commands queued together finish roughly 100
            // ms apart and an idle queue is checked about ten times a second.
            while (!IfExit)
            {
                try
                {
                    QueueObject c;

                    using (TimedLock.Lock(m_sipQueueLock))
                    {
                        // The continue still leaves the lock and runs the outer finally, so the
                        // 100 ms sleep happens before the next check.
                        if (m_sipQueue.Count == 0) continue;
                        c = m_sipQueue.Dequeue();
                    }

                    // A native exception is stored in c.Error and rethrown, wrapped, by
                    // ExecuteCommand on the caller's thread; the finally marks the command done
                    // either way, so a failed call does not leave the caller waiting out the
                    // timeout.
                    try
                    {
                        switch (c.Command)
                        {
                            case "SIP_Initialize":
                                // Parameters are unboxed in the order the wrappers packed them; a
                                // mismatched type makes the cast throw, and that exception reaches
                                // the caller through Error like a native one.
                                c.Returns = new object[] { _SIP_Initialize((int)c.Parameters[0], (string[])c.Parameters[1]) };
                                break;

                            case "SIP_Register":
                                c.Returns = new object[] { _SIP_Register((Register_Info)c.Parameters[0]) };
                                break;

                            case "SIP_UnRegister":
                                c.Returns = new object[] { _SIP_UnRegister() };
                                break;
                            case "SIP_Close":
                                c.Returns = new object[] { _SIP_Close() };
                                break;

                            case "SIP_SetClientCallBack":
                                c.Returns = new object[] { _SIP_SetClientCallBack((SIPCallBackDelegate)c.Parameters[0]) };
                                break;

                            case "SIP_CallAnswer":
                                c.Returns = new object[] { _SIP_CallAnswer((int)c.Parameters[0]) };
                                break;

                            case "SIP_CallHangup":
                                c.Returns = new object[] { _SIP_CallHangup((int)c.Parameters[0]) };
                                break;

                            case "SIP_CallHold":
                                c.Returns = new object[] { _SIP_CallHold((int)c.Parameters[0]) };
                                break;

                            case "SIP_CallUnhold":
                                c.Returns = new object[] { _SIP_CallUnhold((int)c.Parameters[0]) };
                                break;

                            case "SIP_CallDial":
                                // A ref argument needs a local: the boxed input is copied in, the
                                // native call overwrites it, and Returns becomes [code, new
                                // callId].
                                int _SIP_CallDial_callId = (int)c.Parameters[1];
                                c.Returns = new object[] { _SIP_CallDial((string)c.Parameters[0], ref _SIP_CallDial_callId), _SIP_CallDial_callId };
                                break;

                            case "SIP_GetCallCount":
                                c.Returns = new object[] { _SIP_GetCallCount() };
                                break;

                            case "SIP_GetCalls":
                                c.Returns = new object[] { _SIP_GetCalls((int[])c.Parameters[0]) };
                                break;

                            case "SIP_CallBlindTransfer":
                                c.Returns = new object[] { _SIP_CallBlindTransfer((int)c.Parameters[0], (string)c.Parameters[1]) };
                                break;

                            case "SIP_CallCompleteTransfer":
                                c.Returns = new object[] { _SIP_CallCompleteTransfer((int)c.Parameters[0], (int)c.Parameters[1]) };
                                break;

                            case "SIP_CallMakeConference":
                                c.Returns = new object[] { _SIP_CallMakeConference((int[])c.Parameters[0], (int)c.Parameters[1]) };
                                break;

                            case "SIP_CallLeaveConference":
                                c.Returns = new object[] { _SIP_CallLeaveConference((int[])c.Parameters[0], (int)c.Parameters[1], (int[])c.Parameters[2], (int)c.Parameters[3]) };
                                break;

                            case "SIP_CallSendDTMF":
                                c.Returns = new object[] { _SIP_CallSendDTMF((int)c.Parameters[0], (string)c.Parameters[1]) };
                                break;

                            case "SIP_GetSignalLevel":
                                // Same pattern as SIP_CallDial with two refs; Returns becomes
                                // [code, tx_level, rx_level].
                                int _SIP_GetSignalLevel_tx_level = (int)c.Parameters[0];
                                int _SIP_GetSignalLevel_rx_level = (int)c.Parameters[1];

                                c.Returns = new object[] {
                                    _SIP_GetSignalLevel(ref _SIP_GetSignalLevel_tx_level, ref _SIP_GetSignalLevel_rx_level),
                                    _SIP_GetSignalLevel_tx_level,
                                    _SIP_GetSignalLevel_rx_level
                                };
                                break;

                            case "SIP_MuteMic":
                                c.Returns = new object[] { _SIP_MuteMic((bool)c.Parameters[0]) };
                                break;

                            case "SIP_MuteSpeaker":
                                c.Returns = new object[] { _SIP_MuteSpeaker((bool)c.Parameters[0]) };
                                break;

                            case "SIP_RegisterAccountThread":
                                // The overload is chosen by parameter count:
                                // SIP_RegisterAccountThread sends none, SIP_RegisterThread sends
                                // the thread name.
                                if (c.Parameters.Length == 0)
                                    c.Returns = new object[] { _SIP_RegisterAccountThread() };
                                else
                                    c.Returns = new object[] { _SIP_RegisterAccountThread((string)c.Parameters[0]) };
                                break;

                            // Nothing is stored in Returns, so ExecuteCommand returns null for
                            // this command and the next one.
                            case "SIP_SetSpeakerGainLevel":
                                _SIP_SetSpeakerGainLevel((float)c.Parameters[0]);
                                break;

                            case "SIP_SetMicGainLevel":
                                _SIP_SetMicGainLevel((float)c.Parameters[0]);
                                break;

                            case "SIP_getSoundDevicesCount":
                                c.Returns = new object[] { _SIP_getSoundDevicesCount() };
                                break;

                            case "SIP_getSoundDevice":
                                uint _SIP_getSoundDevice_iCount;
                                uint _SIP_getSoundDevice_oCount;
                                uint _SIP_getSoundDevice_sRate;

                                // The StringBuilder is the caller's own object, so the name
                                // written into it reaches the caller directly; only the three out
                                // values travel back in Returns.
                                _SIP_getSoundDevice((int)c.Parameters[0], (StringBuilder)c.Parameters[1], out _SIP_getSoundDevice_iCount, out _SIP_getSoundDevice_oCount, out _SIP_getSoundDevice_sRate);
                                c.Returns = new object[] {
                                    _SIP_getSoundDevice_iCount,
                                    _SIP_getSoundDevice_oCount,
                                    _SIP_getSoundDevice_sRate
                                };
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        c.Error = e;
                    }
                    finally
                    {
                        // Indicate the command is done
                        c.SetDone();
                    }
                }
                catch
                {
                }
                finally
                {
                    Thread.Sleep(100);
                }
            }
        }
        
        // SIP commands
        private int SIP_Initialize(int argc, String[] argv)
        {
            // The wrappers below pack their arguments in the order RunCommandQueue reads them and
            // unbox element 0 of the result as the native return code.
            return (int)ExecuteCommand("SIP_Initialize", argc, argv)[0];
        }

        private int SIP_Register(Register_Info regInfo)
        {
            return (int)ExecuteCommand("SIP_Register", regInfo)[0];
        }

        private int SIP_UnRegister()
        {
            return (int)ExecuteCommand("SIP_UnRegister", new object[0])[0];
        }

        private int SIP_Close()
        {
            return (int)ExecuteCommand("SIP_Close", new object[0])[0];
        }

        private int SIP_SetClientCallBack(SIPCallBackDelegate func)
        {
            return (int)ExecuteCommand("SIP_SetClientCallBack", func)[0];
        }

        private int SIP_CallAnswer(int callId)
        {
            return (int)ExecuteCommand("SIP_CallAnswer", callId)[0];
        }

        private int SIP_CallHangup(int callId)
        {
            return (int)ExecuteCommand("SIP_CallHangup", callId)[0];
        }

        private int SIP_CallHold(int callId)
        {
            return (int)ExecuteCommand("SIP_CallHold", callId)[0];
        }

        private int SIP_CallUnhold(int callId)
        {
            return (int)ExecuteCommand("SIP_CallUnhold", callId)[0];
        }

        private int SIP_CallDial(string number, ref int callId)
        {
            // The incoming callId is sent along and replaced by the value the native call wrote,
            // element 1 of the result.
            object[] result = ExecuteCommand("SIP_CallDial", number, callId);
            callId = (int)result[1];
            return (int)result[0];
        }

        private int SIP_GetCallCount()
        {
            return (int)ExecuteCommand("SIP_GetCallCount", new object[0])[0];
        }

        private int SIP_GetCalls(int[] callIds)
        {
            // The array travels by reference inside Parameters, so the IDs the native side writes
            // land in the caller's array.
            return (int)ExecuteCommand("SIP_GetCalls",callIds)[0];
        }

        private int SIP_CallBlindTransfer(int callId, string number)
        {
            return (int)ExecuteCommand("SIP_CallBlindTransfer", callId, number)[0];
        }

        private int SIP_CallCompleteTransfer(int parentCallId, int consultCallId)
        {
            return (int)ExecuteCommand("SIP_CallCompleteTransfer", parentCallId, consultCallId)[0];
        }

        private int SIP_CallMakeConference(int[] callIds, int count)
        {
            return (int)ExecuteCommand("SIP_CallMakeConference", callIds, count)[0];
        }

        private int SIP_CallLeaveConference(int[] callIds, int count, int[] confCalls, int confCallCount)
        {
            return (int)ExecuteCommand("SIP_CallLeaveConference", callIds, count, confCalls, confCallCount)[0];
        }

        private int SIP_CallSendDTMF(int callId, string dtmfString)
        {
            return (int)ExecuteCommand("SIP_CallSendDTMF", callId, dtmfString)[0];
        }

        private int SIP_GetSignalLevel(ref int tx_level, ref int rx_level)
        {
            object[] result = ExecuteCommand("SIP_GetSignalLevel", tx_level, rx_level);
            // tx_level and rx_level are overwritten with the levels the native call reported,
            // elements 1 and 2.
            tx_level = (int)result[1];
            rx_level = (int)result[2];
            return (int)result[0];
        }

        private int SIP_MuteMic(bool enable)
        {
            return (int)ExecuteCommand("SIP_MuteMic", enable)[0];
        }

        private int SIP_MuteSpeaker(bool enable)
        {
            return (int)ExecuteCommand("SIP_MuteSpeaker", enable)[0];
        }

        private int SIP_RegisterAccountThread()
        {
            // An empty array makes Parameters.Length zero, which selects the parameterless native
            // overload in RunCommandQueue.
            return (int)ExecuteCommand("SIP_RegisterAccountThread", new object[0])[0];
        }

        private int SIP_RegisterThread(string name)
        {
            // Uses the same command string as above; the single parameter selects the named native
            // overload.
            return (int)ExecuteCommand("SIP_RegisterAccountThread", name)[0];
        }

        private void SIP_SetSpeakerGainLevel(float level)
        {
            // The null result is ignored; this command has no return code.
            ExecuteCommand("SIP_SetSpeakerGainLevel", level);
        }

        private void SIP_SetMicGainLevel(float level)
        {
            ExecuteCommand("SIP_SetMicGainLevel", level);
        }

        private int SIP_getSoundDevicesCount()
        {
            return (int)ExecuteCommand("SIP_getSoundDevicesCount", new object[0])[0];
        }

        private void SIP_getSoundDevice(int index, StringBuilder namebuf, out uint iCount, out uint oCount, out uint sRate)
        {
            // The name arrives in namebuf itself; the result holds only the three unsigned values,
            // in the order RunCommandQueue packed them.
            object[] result = ExecuteCommand("SIP_getSoundDevice", index, namebuf);
            iCount = (uint)result[0];
            oCount = (uint)result[1];
            sRate= (uint)result[2];
        }

        // Queue state object
        class QueueObject
        {
            /// <summary>
            /// Shared by the waiting caller and the queue thread: the caller fills Command and
            /// Parameters before queueing, the queue thread fills Returns or Error before SetDone,
            /// and the caller reads them only after IfDone turns true.
            /// </summary>
            public string Command { get; set; }
            public object[] Parameters { get; set; }
            public object[] Returns { get; set; }
            public Exception Error { get; set; }

            #region IfDone

            private bool m_ifDone;

            /// <summary>
            /// Read by the waiting caller and written by the queue thread, so both sides go through
            /// m_ifDoneLock.
            /// </summary>
            public bool IfDone
            {
                get { using (TimedLock.Lock(m_ifDoneLock)) { return m_ifDone; } }
                set { using (TimedLock.Lock(m_ifDoneLock)) { m_ifDone = value; } }
            }

            /// <summary>
            /// Field initializers run before any member is used, so the lock exists even though it
            /// is declared after the property.
            /// </summary>
            private object m_ifDoneLock = new object();

            #endregion

            #region SetDone

            public void SetDone()
            {
                IfDone = true;
            }

            public void WaitForDone()
            {
                // Wait for IfDone for a maximum of 10 seconds
                int i = 0;
                // Polls every 100 ms and throws on the 101st sleep, so the limit is about 10.1
                // seconds plus lock time; the timed-out command is not removed from the queue.
                while (!IfDone)
                {
                    Thread.Sleep(100);
                    i++;
                    if (i>100) throw new ApplicationException(String.Format("'{0}' timed out!", Command));
                }
            }
            #endregion

        }

        #endregion
        private static SIPManager m_instance;
        private static Object m_instanceLock = new Object();
        /// <summary>
        /// Creates the instance lazily under m_instanceLock; the constructor runs inside that lock,
        /// so the first caller waits through stack start-up, including the one-second pause in
        /// SetSoundDevice, and concurrent callers wait with it.
        /// </summary>
        public static SIPManager instanceOf()
        {
            lock (m_instanceLock)
            {
                if (m_instance == null) m_instance = new SIPManager();
                return m_instance;
            }
        }

        /// <summary>
        /// Holding the delegate in a field keeps it reachable for the garbage collector while
        /// native code holds a pointer to it; Register, Reconnect and SetSoundDevice each replace
        /// it with a new delegate.
        /// </summary>
        private SIPCallBackDelegate m_callback;
        /// <summary>
        /// Clone of the configuration given to Register; CallDial and CallBlindTransfer read
        /// SIPProxy from it and Reconnect rebuilds the registration from it, so all three expect a
        /// Register with no Unregister since.
        /// </summary>
        private Configuration m_sipConfig;
        private Thread m_lineEventThread;
        /// <summary>
        /// Set by processSIPCallBack, forceHangup and stopLineEventThread to wake lineEventThread
        /// before its timeout; created in StartLineEventThread.
        /// </summary>
        private ManualResetEvent m_lineEventThreadMRE;

        // Variables for adjusting volume
        int lastTxSignalLevel;
        /// <summary>
        /// Last levels read by the adjust thread and returned by GetSignalLevel; each adjust-thread
        /// start resets both to 0.
        /// </summary>
        int lastRxSignalLevel;
        /// <summary>
        /// Loop condition of the adjust thread: startSipVioceVolumeAdjust sets it,
        /// stopSipVoiceVolumeAdjust clears it.
        /// </summary>
        bool is_sipVoiceVolumeAdjustNeeded = false;
        private Thread m_sipVoiceVolumeAdjustThread;
        /// <summary>
        /// Starting gains stored by SetMicGainLevel and SetSpeakerGainLevel; each adjust-thread
        /// start copies them into the current levels, so a new call begins from the configured gain
        /// rather than the last adjusted one.
        /// </summary>
        float initialMicGainLevel;
        float initialSpeakerGainLevel;
        float currentMicGainLevel;
        float currentSpeakerGainLevel;
        /// <summary>
        /// lineEventThread loops while this is false; StartLineEventThread clears it and
        /// stopLineEventThread sets it.
        /// </summary>
        private bool m_ifExitLineEventThread = true;

        private Queue<QueueObject> m_sipQueue;
        private Object m_sipQueueLock;
        /// <summary>
        /// All three are created by StartCommandQueue, so they are null until InitSIP runs.
        /// </summary>
        private Thread m_sipQueueThread;

        private SIPManager()
        {
            // InitSIP must come first because it starts the command queue that every native call
            // in InitSoundDevices goes through; InitSoundDevices then closes and re-initializes
            // the stack, so start-up initializes it twice, and with no registration yet nothing is
            // re-registered.
            InitSIP();
            InitSoundDevices();
        }

        public void InitSoundDevices()
        {
            ArrayList devices = GetAllSoundDevices();
            // Stays -1 when no device name matches; SetSoundDevice then leaves that direction on
            // the stack's default device.
            int deviceId_CaptureDev = -1;
            int deviceId_PlaybackDev = -1;
            foreach (var device in devices)
            {
                if ((device as SoundDevice).name.Equals(Telephony.RecordingDevice))
                {
                    deviceId_CaptureDev = (device as SoundDevice).id;
                    // A device whose name matches the recording device is not also checked against
                    // the playback name; if several devices match a name, the last one wins.
                    continue;
                }

                if ((device as SoundDevice).name.Equals(Telephony.PlaybackDevice))
                {
                    deviceId_PlaybackDev = (device as SoundDevice).id;
                }
            }

            // Public and callable again later; each call restarts the stack with the chosen
            // devices.
            SetSoundDevice(deviceId_CaptureDev, deviceId_PlaybackDev);
        }

        public bool IfInitSuccessful
        {
            get { return m_ifInitSuccessful; }
        }

        public bool IfRegSuccessful
        {
            get { return m_ifRegSuccessful; }
        }

        public ArrayList GetAllSoundDevices()
        {
            ArrayList devices = null;
            string name;
            uint iCount;
            uint oCount;
            uint sRate;
            SoundDevice device;

            // One buffer is reused for every device; ToString copies its current text, so each
            // SoundDevice keeps its own name.
            StringBuilder sd_namebuf = new StringBuilder(64);

            int deviceCount = SIP_getSoundDevicesCount();
            devices = new ArrayList(deviceCount);
            for (int i = 0; i < deviceCount; i++)
            {
                try
                {
                    SIP_getSoundDevice(i, sd_namebuf, out iCount, out oCount, out sRate);
                    name = sd_namebuf.ToString();
                    // The device ID is the loop index, the stack's own device index; a device that
                    // throws is logged and skipped, so IDs stay native indexes even with gaps in
                    // the list.
                    device = new SoundDevice(i, name, iCount, oCount, sRate);
                    devices.Add(device);
                }
                catch (Exception e)
                {
                    m_logger.Error("Error on get sound device", e);
                }
            }

            return devices;
        }

        /// <summary>
        /// Returns the code of the new SIP_Initialize; the result of the re-registration that
        /// follows is not checked, and calls in progress go down with the closed stack.
        /// </summary>
        public int SetSoundDevice(int captureDeviceId, int playbackDeviceId)
        {
            // 先暫時關閉sip, 再重新初始化drive (不重新啟動程式), 等同於reset soundDevice
            SIP_Close();
            Thread.Sleep(1000);
            
            int ret;
            int argc;
            string[] argv;
            // Default devices
            if ((captureDeviceId < 0) && (playbackDeviceId < 0))
            {
                // argc always equals the array length: 10 when both IDs are negative, 11 with one
                // device, 12 with both. The first ten entries are identical in every branch and
                // match the parameterless SIP_Initialize; capture 2 with playback -1 gives 11
                // entries ending in "--capture-dev=2".
                argc = 10;
                argv = new string[10];
                // Entry 0 fills the program-name slot of a usual command line; the options after
                // it are parsed by the native library.
                argv[0] = "pjsua.exe";
                argv[1] = "--local-port";
                argv[2] = "5068";
                argv[3] = "--quality=10";
                argv[4] = "--ec-tail=256";
                argv[5] = "--jb-max-size=512";
                argv[6] = "--reg-timeout";
                argv[7] = "120";
                argv[8] = "--add-codec=pcmu";
                argv[9] = "--no-vad";
            }
            else if (captureDeviceId < 0)
            {
                argc = 11;
                argv = new string[11];
                argv[0] = "pjsua.exe";
                argv[1] = "--local-port";
                argv[2] = "5068";
                argv[3] = "--quality=10";
                argv[4] = "--ec-tail=256";
                argv[5] = "--jb-max-size=512";
                argv[6] = "--reg-timeout";
                argv[7] = "120";
                argv[8] = "--add-codec=pcmu";
                argv[9] = "--no-vad";
                argv[10] = "--playback-dev=" + playbackDeviceId;
            }
            else if (playbackDeviceId < 0)
            {
                argc = 11;
                argv = new string[11];
                argv[0] = "pjsua.exe";
                argv[1] = "--local-port";
                argv[2] = "5068";
                argv[3] = "--quality=10";
                argv[4] = "--ec-tail=256";
                argv[5] = "--jb-max-size=512";
                argv[6] = "--reg-timeout";
                argv[7] = "120";
                argv[8] = "--add-codec=pcmu";
                argv[9] = "--no-vad";
                argv[10] = "--capture-dev=" + captureDeviceId;
            }
            else
            {
                argc = 12;
                argv = new string[12];
                argv[0] = "pjsua.exe";
                argv[1] = "--local-port";
                argv[2] = "5068";
                argv[3] = "--quality=10";
                argv[4] = "--ec-tail=256";
                argv[5] = "--jb-max-size=512";
                argv[6] = "--reg-timeout";
                argv[7] = "120";
                argv[8] = "--add-codec=pcmu";
                argv[9] = "--no-vad";
                argv[10] = "--capture-dev=" + captureDeviceId;
                argv[11] = "--playback-dev=" + playbackDeviceId;
            }
            // This code is returned but not stored in m_ifInitSuccessful.
            ret = SIP_Initialize(argc,argv);
            // Only a remembered registration is replayed; after Unregister a device change leaves
            // the account unregistered. The callback is installed again because the stack was
            // closed and re-initialized.
            if (m_lastRegisterInfo != null)
            {
                m_callback = new SIPCallBackDelegate(processSIPCallBack);
                SIP_SetClientCallBack(m_callback);
                SIP_Register(m_lastRegisterInfo);
            }
            return ret;
        }
        private int InitSIP()
        {
            // The queue has to exist before SIP_Initialize, since that call goes through
            // ExecuteCommand.
            StartCommandQueue();

            // The parameterless overload supplies the default option list with no device
            // selection.
            int ret = SIP_Initialize();
            if (ret != 0)
            {
                m_ifInitSuccessful = false;
                return ret;
            }
            else
            {
                m_ifInitSuccessful = true;
                // The line event thread starts only when initialization returned 0.
                StartLineEventThread();
                return ret;
            }
        }
        #region APIs
        public int Register(Configuration cfg)
        {
            // When the calling thread is not named "Main", its name, null for an unnamed thread,
            // is sent with SIP_RegisterAccountThread; like every command, that native call runs on
            // the command-queue thread.
            string name = Thread.CurrentThread.Name;
            if (name != "Main") SIP_RegisterThread(name);

            // The callback is installed before registering because the registrar's answer can
            // arrive before SIP_Register returns.
            m_callback = new SIPCallBackDelegate(processSIPCallBack);
            SIP_SetClientCallBack(m_callback);
            // A clone, so later changes to the caller's object do not affect dialing or Reconnect.
            m_sipConfig = (Configuration)cfg.Clone();

            Register_Info regInfo = new Register_Info();
            // For account A and proxy P, id becomes "sip:A@P" and reg_uri "sip:P".
            regInfo.id = new PJ_String(String.Format("sip:{0}@{1}", cfg.UserAccount, cfg.SIPProxy));
            regInfo.realm = new PJ_String("*");
            regInfo.reg_uri = new PJ_String(String.Format("sip:{0}", cfg.SIPProxy));
            regInfo.username = new PJ_String(cfg.UserAccount);
            regInfo.password = new PJ_String(cfg.Password);
            regInfo.stun_uri = new PJ_String(cfg.STUNDomain);
            // Register uses 3 here; Reconnect uses 5.
            regInfo.regTimeout = 3;

            // Adjust volume
            SetMicGainLevel(m_sipConfig.MicGainLevel);
            SetSpeakerGainLevel(m_sipConfig.SpeakerGainLevel);

            // The log line lists every field except the password.
            m_logger.Debug("first register: " + regInfo.id.StrValue + "," + regInfo.realm.StrValue + "," + regInfo.reg_uri.StrValue + "," + regInfo.username.StrValue + "," + regInfo.stun_uri.StrValue);
            int ret = SIP_Register(regInfo);
            // A separate Register_Info sharing the same string objects, kept for SetSoundDevice;
            // it is stored whatever SIP_Register returned.
            m_lastRegisterInfo = new Register_Info();
            m_lastRegisterInfo.id = regInfo.id;
            m_lastRegisterInfo.realm = regInfo.realm;
            m_lastRegisterInfo.reg_uri = regInfo.reg_uri;
            m_lastRegisterInfo.username = regInfo.username;
            m_lastRegisterInfo.password = regInfo.password;
            m_lastRegisterInfo.stun_uri = regInfo.stun_uri;
            m_lastRegisterInfo.regTimeout = regInfo.regTimeout;

            // Only the registrar's answer (processSIPCallBack) marks the account registered: it
            // can come back before SIP_Register returns.
            if (ret != 0)
                m_ifRegSuccessful = false;

            return ret;
        }

        public int Reconnect()
        {
            m_callback = new SIPCallBackDelegate(processSIPCallBack);
            SIP_SetClientCallBack(m_callback);
            // Unlike Register, no thread name is sent, and neither the gains nor
            // m_lastRegisterInfo are touched.
            SIP_RegisterAccountThread();

            Register_Info regInfo = new Register_Info();
            // Rebuilt from m_sipConfig, so Reconnect needs an earlier Register and no Unregister
            // since.
            regInfo.id = new PJ_String(String.Format("sip:{0}@{1}", m_sipConfig.UserAccount, m_sipConfig.SIPProxy));
            regInfo.realm = new PJ_String("*");
            regInfo.reg_uri = new PJ_String(String.Format("sip:{0}", m_sipConfig.SIPProxy));
            regInfo.username = new PJ_String(m_sipConfig.UserAccount);
            regInfo.password = new PJ_String(m_sipConfig.Password);
            regInfo.stun_uri = new PJ_String(m_sipConfig.STUNDomain);
            regInfo.regTimeout = 5;

            m_logger.Debug("first register: " + regInfo.id.StrValue + "," + regInfo.realm.StrValue + "," + regInfo.reg_uri.StrValue + "," + regInfo.username.StrValue + "," + regInfo.stun_uri.StrValue);
            int ret = SIP_Register(regInfo);

            // Only the registrar's answer (processSIPCallBack) marks the account registered: it
            // can come back before SIP_Register returns.
            if (ret != 0)
                m_ifRegSuccessful = false;

            return ret;
        }

        public void Unregister()
        {
            // The native return code is discarded; clearing both fields means dialing, transfer
            // and Reconnect need a new Register.
            SIP_UnRegister();
            m_lastRegisterInfo = null;
            m_sipConfig = null;
        }


        public int CallAnswer(int callId)
        {
            // validateCallId asks the stack for its call list, two extra queued commands, so the
            // ID must be one the stack reports right now, not merely one in the call table.
            if (!validateCallId(callId)) return -1;

            // Hold all calls
            holdAllCalls();

            // Every Connected call was put on hold and marked just before, so after answering only
            // this call is active.
            return SIP_CallAnswer(callId - CallIdSeed);
        }

        public int CallHangup(int callId)
        {
            // An ID the stack no longer reports is treated as gone: forceHangup queues a made-up
            // disconnect so listeners still get OnCallDisconnected, and 0 is returned.
            if (!validateCallId(callId))
            {
                forceHangup(callId);
                return 0;
            }

            int ret = SIP_CallHangup(callId - CallIdSeed);

            // Resumes at most one call that holdAllCalls put on hold, and only while the table
            // holds two calls or fewer; the hung-up call stays counted until its DISCONNECTED
            // event is processed.
            unholdCalls();
            
            return ret;
        }

        public int CallHold(int callId)
        {
            if (!validateCallId(callId)) return -1;

            // The table's CallState changes only when the stack reports the new media state
            // through process_confirm.
            return SIP_CallHold(callId - CallIdSeed);
        }

        public int CallUnhold(int callId)
        {
            if (!validateCallId(callId)) return -1;

            // Like CallHold, the new state reaches the table only through a later CONFIRMED
            // notification.
            int ret = SIP_CallUnhold(callId - CallIdSeed);

            return ret;
        }

        public int CallDial(string number)
        {
            // Hold all calls
            holdAllCalls();

            // formatNumber removes commas, brackets and plus signs but keeps spaces: "+1 (555)
            // 0102" becomes "1 555 0102" before it is wrapped as sip:number@proxy.
            number = formatNumber(number);

            // Starts at -1 so a dial that leaves it unset fails the check below.
            int callId = -1;
            string sipNumber = String.Format("sip:{0}@{1}", number, m_sipConfig.SIPProxy);

            int ret = SIP_CallDial(sipNumber, ref callId);

            // A call needs both a zero code and a non-negative native ID; native ID 2 is returned
            // as 1002. The table entry is created later, when the CALLING notification arrives.
            if (ret == 0 && callId >= 0)
            {
                return callId + CallIdSeed;
            }
            else
                return -1;
        }

        /// <summary>
        /// Sends the digits as DTMF on an existing call; it returns the given public ID whatever
        /// the native result.
        /// </summary>
        public int CallDial(int callId, string number)
        {
            if (!validateCallId(callId)) return -1;

            m_logger.DebugFormat("CallDial(sendDTMF) mehtod called callId = {0}, number = {1}", callId.ToString(), number);
              
             SIP_CallSendDTMF(callId - CallIdSeed, number); 
            
            return callId;           
        }


        public int CallBlindTransfer(int callId, string number)
        {
            // Only calls the stack reports can be transferred; the target number gets the same
            // formatting and sip:number@proxy wrapping as CallDial.
            if (!validateCallId(callId)) return -1;

            number = formatNumber(number);

            string sipNumber = String.Format("sip:{0}@{1}", number, m_sipConfig.SIPProxy);

            return SIP_CallBlindTransfer(callId - CallIdSeed, sipNumber);
        }

        public int CallCompleteTransfer(int callId1, int callId2)
        {

            // Both calls must be reported by the stack; each is converted to its native ID
            // separately.
            if (!validateCallId(callId1)) return -1;
            if (!validateCallId(callId2)) return -1;

            return SIP_CallCompleteTransfer(callId1 - CallIdSeed, callId2 - CallIdSeed);
        }

        public int CallJoinConference(int[] callIds)
        {
            int ret;
            int[] confCalls = getConferenceCalls();
            // Returns -1 when there is nothing to build: no current conference and fewer than two
            // calls given.
            if (confCalls.Length == 0 && callIds.Length <= 1) return -1;

            // Convert the callIds to a proper format of SIP call IDs
            ArrayList newList = new ArrayList();
            for (int i = 0; i < callIds.Length; i++)
            {
                // Unhold
                CallInfo info = getCallInfo(callIds[i]);
                // Held calls are resumed one by one before the conference is built; a failed
                // unhold returns -1 at once, leaving earlier unholds in place.
                if (info.CallState == CallState.Hold)
                {
                    int unholdRet = this.CallUnhold(info.CallId);
                    if (unholdRet != 0) return -1;
                }
            }

            // Shifts the caller's array to native IDs in place. With callIds {1001} and conference
            // members {1000, 1002} the list becomes {1, 0, 2}.
            for (int i = 0; i < callIds.Length; i++)
            {
                callIds[i] -= CallIdSeed;
                newList.Add(callIds[i]);
            }
            for (int i = 0; i < confCalls.Length; i++)
            {
                confCalls[i] -= CallIdSeed;
                // ArrayList.Contains compares boxed ints by value, so a call that is both
                // requested and already a member appears once.
                if (!newList.Contains(confCalls[i])) newList.Add(confCalls[i]);
            }

            // Join the callIds to form a conference
            ret = SIP_CallMakeConference((int[])newList.ToArray(typeof(int)), newList.Count);

            // On success the array is shifted back to public IDs before marking; only the
            // requested calls are marked, since existing members already carry the flag.
            if (ret == 0)
            {
                // success
                for (int i = 0; i < callIds.Length; i++) callIds[i] += CallIdSeed;
                // Besides setting the flag, setConferenceCalls queues CONFERENCED entries so
                // lineEventThread raises OnCallConferenced for each call.
                setConferenceCalls(callIds, true);
            }

            return ret;
        }

        public int CallLeaveConference(int[] callIds)
        {
            int ret;

            // The caller's array is shifted to native IDs for the native call and shifted back
            // right after it, whatever the result.
            for (int i = 0; i < callIds.Length; i++) callIds[i] -= CallIdSeed;
            int[] confCalls = this.getConferenceCalls();
            // getConferenceCalls returns a fresh array, so shifting it changes nothing in the
            // table.
            for (int i = 0; i < confCalls.Length; i++) confCalls[i] -= CallIdSeed;

            ret = SIP_CallLeaveConference(callIds, callIds.Length, confCalls, confCalls.Length);

            for (int i = 0; i < callIds.Length; i++) callIds[i] += CallIdSeed;
            // Only a zero code clears the flag on the leaving calls.
            if (ret == 0) setConferenceCalls(callIds, false);

            // If there is only one call left, it is not a conference call anymore
            confCalls = getConferenceCalls();
            // Unmarking the last member queues a CONFERENCED entry that process_conference reports
            // as OnCallConnected or OnCallHold, depending on its state.
            if (confCalls.Length == 1) setConferenceCalls(confCalls, false);

            return 0;
        }

        public int CallClearConference()
        {
            int ret;
            int[] confCalls = getConferenceCalls();
            if (confCalls.Length == 0) return 0;

            for (int i = 0; i < confCalls.Length; i++) confCalls[i] -= CallIdSeed;
            // Passing the same native list as both the leaving calls and the current members makes
            // every member leave.
            ret = SIP_CallLeaveConference(confCalls, confCalls.Length, confCalls, confCalls.Length);

            if (ret == 0)
            {
                // Shifted back before unmarking, because the table is keyed by public ID.
                for (int i = 0; i < confCalls.Length; i++) confCalls[i] += CallIdSeed;
                setConferenceCalls(confCalls, false);
            }

            return ret;
        }

        public int GetCallCount()
        {
            return SIP_GetCallCount();
        }

        public int[] GetCalls()
        {
            int callCnt = SIP_GetCallCount();
            // The array is sized from the count just read; the native list is read by a separate
            // queued command right after.
            int[] callIds = new int[callCnt];    // callCnt is the maximum number of calls
            for (int i = 0; i < callCnt; i++) callIds[i] = 0; // Call ID = 0 is an invalid will be assumed the end
            int retCode = SIP_GetCalls(callIds);
            // A non-zero code gives an empty array, never null.
            if (retCode != 0) return new int[0];

            // Every slot gets the seed added, whether the native call filled it or not.
            for (int i = 0; i < callCnt; i++) callIds[i] = callIds[i] + CallIdSeed;
            return callIds;
        }

        /// <summary>
        /// The adjust thread ends and the stack is closed while the command queue still runs; then
        /// IfExit stops the queue. From then on no native command runs, so any later command times
        /// out. If the join throws, the line event thread is left running.
        /// </summary>
        public void Close()
        {
            stopSipVoiceVolumeAdjust();
            if (m_sipVoiceVolumeAdjustThread != null) m_sipVoiceVolumeAdjustThread.Join(ThreadExitTimeout);
            SIP_Close();
            IfExit = true;
            try
            {
                if (m_sipQueueThread != null && m_sipQueueThread.IsAlive)
                    if (!m_sipQueueThread.Join(ThreadExitTimeout))m_sipQueueThread.Abort();
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to close SIP Manager!", ex);
                return;
            }
            
            try
            {
                stopLineEventThread();
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to close SIP Manager!", ex);
            }
        }

        /// <summary>
        /// Returns the values cached by the adjust thread without a native call; they keep the last
        /// polled levels after the thread stops.
        /// </summary>
        public void GetSignalLevel(out int tx_level, out int rx_level)
        {
            tx_level = lastTxSignalLevel;
            rx_level = lastRxSignalLevel;
        }

        public void MuteMic(bool ifMute)
        {
            // The native return code is discarded, so a failed mute is not reported.
            int ret = SIP_MuteMic(ifMute);
        }

        public void MuteSpeaker(bool ifMute)
        {
            int ret = SIP_MuteSpeaker(ifMute);
        }

        public void SetMicGainLevel(float level)
        {
            // Becomes the starting mic gain of the next adjust-thread run; a thread already
            // running steps from its own current level, so its next step overrides this value.
            initialMicGainLevel = level;
            SIP_SetMicGainLevel(level);
        }

        public void SetSpeakerGainLevel(float level)
        {
            // Same as SetMicGainLevel for the speaker: the value seeds the next adjust-thread run.
            initialSpeakerGainLevel = level;
            SIP_SetSpeakerGainLevel(level);
        }
        #endregion

        /// <summary>
        /// 當Request Update時由外部call進來
        /// </summary>
        /// <param name="callId"></param>
        public void CallRequestUpdate(int callId)
        {
            // Replays a call's present state as an event on the caller's thread. An ID missing
            // from the table is reported as Disconnected with a fresh CallInfo; conference members
            // get OnCallConferenced, and states other than Disconnected, Hold and Connected raise
            // nothing.
            CallInfo callInfo = getCallInfo(callId);
            if (callInfo == null)
            {
                callInfo = new CallInfo(callId);
                callInfo.CallState = CallState.Disconnected;
            }

            if (callInfo != null && callInfo.IfConferencing)
            {
                if (this.OnCallConferenced != null)
                    this.OnCallConferenced(this, new CallConferencedEvent(callId, (CallInfo)callInfo.Clone()));
            }
            else
            {
                // Each event carries a clone, so handlers never hold the table's own object.
                switch (callInfo.CallState)
                {
                    case CallState.Disconnected:
                        if (this.OnCallDisconnected != null)
                            this.OnCallDisconnected(this, new CallDisconnectedEvent(callId, (CallInfo)callInfo.Clone()));
                        break;

                    case CallState.Hold:
                        if (this.OnCallHold != null)
                            this.OnCallHold(this, new CallHoldEvent(callId, (CallInfo)callInfo.Clone()));
                        break;

                    case CallState.Connected:
                        if (this.OnCallConnected != null)
                            this.OnCallConnected(this, new CallConnectedEvent(callId, (CallInfo)callInfo.Clone()));
                        break;
                }
            }
        }

        #region Helper functions
        private void setConferenceCalls(int[] callIds, bool ifConferenceing)
        {
            // A reader lock is enough because the table itself is not changed; the flag is written
            // on the stored CallInfo objects.
            m_callTableLock.AcquireReaderLock(LockTimeOut);
            try
            {
                for (int i = 0; i < callIds.Length; i++)
                {
                    CallInfo callInfo = (CallInfo)m_callTable[callIds[i]];
                    callInfo.IfConferencing = ifConferenceing;
                }
            }
            finally
            {
                m_callTableLock.ReleaseLock();
            }

            // Queues one CONFERENCED entry per call carrying the public ID, unlike stack
            // notifications, which carry native IDs; process_conference looks it up without adding
            // the seed. The event is not signalled, so lineEventThread picks these up on its next
            // timed wake, within about a second.
            for (int i = 0; i < callIds.Length; i++)
            {
                CALL_INFO call_info = new CALL_INFO();
                call_info.Id = callIds[i];
                call_info.State = PJSIP_INV_STATE.PJSIP_INV_STATE_CONFERENCED;

                m_newCallInfosLock.AcquireWriterLock(LockTimeOut);
                try
                {
                    m_newCallInfos.Enqueue(call_info);
                }
                finally
                {
                    m_newCallInfosLock.ReleaseWriterLock();
                }
            }
        }

        private int[] getConferenceCalls()
        {
            ArrayList confCalls = new ArrayList();
            m_callTableLock.AcquireReaderLock(LockTimeOut);
            try
            {
                IDictionaryEnumerator ide = m_callTable.GetEnumerator();
                while (ide.MoveNext())
                {
                    CallInfo callInfo = (CallInfo)ide.Value;
                    // The collected IDs are public ones, in hashtable order, which carries no
                    // meaning.
                    if (callInfo.IfConferencing) confCalls.Add(callInfo.CallId);
                }
            }
            finally
            {
                m_callTableLock.ReleaseLock();
            }

            return (int[])confCalls.ToArray(typeof(int));
        }

        private bool validateCallId(int callId)
        {
            // An ID counts as valid only when it appears in the stack's current call list; the
            // call table is not consulted.
            int[] callIds = GetCalls();
            if (callIds == null) return false;

            for (int i = 0; i < callIds.Length; i++)
                if (callIds[i] == callId) return true;

            return false;
        }

        private void forceHangup(int callId)
        {
            // Check if hashTable contain this.
            m_callTableLock.AcquireWriterLock(LockTimeOut);

            // A bare CallInfo is added for an unknown ID so process_disconnected finds an entry to
            // report and then remove.
            if (!m_callTable.Contains(callId))
            {
                CallInfo callInfo = new CallInfo(callId);

                m_callTable[callId] = callInfo;
                m_logger.DebugFormat("in sipManager: add call {0} in forceHangup", callId);
            }

            m_callTableLock.ReleaseLock();

            CALL_INFO call_info = new CALL_INFO();
            call_info.State = PJSIP_INV_STATE.PJSIP_INV_STATE_DISCONNECTED;
            // Stored as a native ID because process_disconnected adds the seed back: public 1005
            // becomes 5 here and 1005 again there.
            call_info.Id = callId - CallIdSeed;

            m_newCallInfosLock.AcquireWriterLock(LockTimeOut);
            try
            {
                m_newCallInfos.Enqueue(call_info);
            }
            finally
            {
                m_newCallInfosLock.ReleaseWriterLock();
            }
            // Wakes lineEventThread at once instead of waiting for its timeout.
            m_lineEventThreadMRE.Set();
        }
        
        // Used before answer to make sure we have a clean line
        // And before dialing we still need hold other calls anyway
        private void holdAllCalls()
        {
            // Retrieve the conneceted calls
            ArrayList connectedCalls = new ArrayList();
            // Calls are collected under the reader lock and held after it is released, because
            // each CallHold validates the ID and waits on the command queue; holding the lock that
            // long would block the callback thread's writes.
            m_callTableLock.AcquireReaderLock(LockTimeOut);
            try
            {
                IDictionaryEnumerator de = m_callTable.GetEnumerator();
                while (de.MoveNext())
                {
                    CallInfo callInfo = (CallInfo)de.Value;
                    if (callInfo.CallState == CallState.Connected)
                    {
                        // IfNeedReInvite marks calls held here, the only ones unholdCalls resumes;
                        // the conference flag is cleared on each.
                        callInfo.IfNeedReInvite = true;
                        callInfo.IfConferencing = false;
                        connectedCalls.Add(callInfo.CallId);
                    }
                }
            }
            finally
            {
                m_callTableLock.ReleaseLock();
            }

            for (int i = 0; i < connectedCalls.Count; i++)
            {
                int callId = (int)connectedCalls[i];
                this.CallHold(callId);
            }
        }

        private void unholdCalls()
        {
            // Only unhold when we have 2 calls or less (only one line is in use)
            // There is a problem if unhold hangup line ( like both A & B held ,
            // then if user hangup A , we'll unhold B ,but sometime unhold action faster than
            // A hangup ,so we may get error.
            if (m_callTable.Count >2  ) 
                return;

            // Retrieve the hold calls
            ArrayList holdCalls = new ArrayList();
            m_callTableLock.AcquireReaderLock(LockTimeOut);
            try
            {
                IDictionaryEnumerator de = m_callTable.GetEnumerator();
                while (de.MoveNext())
                {
                    CallInfo callInfo = (CallInfo)de.Value;
                    // The break stops at the first match, so at most one call is resumed, chosen
                    // by hashtable order.
                    if (callInfo.CallState == CallState.Hold && callInfo.IfNeedReInvite)
                    {
                        holdCalls.Add(callInfo.CallId);
                        break;
                    }
                }
            }
            finally
            {
                m_callTableLock.ReleaseLock();
            }

            for (int i = 0; i < holdCalls.Count; i++)
            {
                int callId = (int)holdCalls[i];
                this.CallUnhold(callId);
            }
        }

        private CallInfo getCallInfo(int callId)
        {
            m_callTableLock.AcquireReaderLock(LockTimeOut);
            // The Hashtable indexer gives null for a missing key, and the object returned is the
            // shared table entry.
            CallInfo retInfo = (CallInfo)m_callTable[callId];
            m_callTableLock.ReleaseLock();
            return retInfo;
        }

        private void setCallInfo(int callId, CallInfo callInfo)
        {
            m_callTableLock.AcquireWriterLock(LockTimeOut);
            // Adds or replaces the entry under the writer lock.
            m_callTable[callId] = callInfo;
            m_logger.DebugFormat("in sipManager: add call {0} in setCallInfo", callId);
            m_callTableLock.ReleaseLock();
        }

        private void removeCallInfo(int callId)
        {
            m_callTableLock.AcquireWriterLock(LockTimeOut);
            // Removing a missing ID does nothing.
            if (m_callTable.Contains(callId))
            {
                m_callTable.Remove(callId);
                m_logger.DebugFormat("in sipManager: remove call {0} in removeCallInfo", callId);
            }
            m_callTableLock.ReleaseLock();
        }

        private bool ifContainCallInfo(int callId)
        {
            bool retVal = false;
            m_callTableLock.AcquireReaderLock(LockTimeOut);
            if (m_callTable.Contains(callId)) retVal = true;
            m_callTableLock.ReleaseLock();
            return retVal;
        }

        private string parseSIPNumber(string sipNumber)
        {
            // Null or blank input gives null. "\"Desk\" <SIP:1234@pbx>" is trimmed and
            // lower-cased, cut after "sip:" to "1234@pbx>", then before "@", giving "1234".
            if (sipNumber == null || sipNumber.Trim().Length == 0) return null;
            sipNumber = sipNumber.Trim();
            sipNumber = sipNumber.ToLower();
            int index;
            index = sipNumber.IndexOf("sip:");
            if (index >= 0) sipNumber = sipNumber.Substring(index + 4);
            index = sipNumber.IndexOf("@");
            if (index >= 0) sipNumber = sipNumber.Substring(0, index);
            return sipNumber;
        }

        private string parseSIPName(string sipNumber)
        {
            // Returns the text between the first two double quotes: "\"Desk\" <sip:1234@pbx>"
            // gives "Desk". No quotes, one quote or empty quotes give null.
            int idx1 = sipNumber.IndexOf("\"");
            if (idx1 == -1) return null;
            int idx2 = sipNumber.IndexOf("\"", idx1 + 1);
            if (idx2 == -1) return null;
            if (idx2 <= idx1 + 1) return null;
            return sipNumber.Substring(idx1 + 1, idx2 - idx1 - 1);
        }

        /// <summary>
        /// Runs on the thread the native stack calls back on; it only decodes the notification,
        /// updates the call table and queues the entry for lineEventThread, which raises the call
        /// events.
        /// </summary>
        private void processSIPCallBack(int dwFuncType, IntPtr ppData)
        {
            // 註冊資訊
            if (dwFuncType == 3)
            {
                // A registration notice carries only a 32-bit code: 200 marks the account
                // registered, any other value clears it, and nothing is queued for the line event
                // thread.
                int code = Marshal.ReadInt32(ppData);
                m_logger.DebugFormat("Register Info: code = {0}", code);  
                if (code == 200)
                    m_ifRegSuccessful = true;
                else
                    m_ifRegSuccessful = false;
                if (this.OnRegisterState != null) this.OnRegisterState(this, code);
                return;
            }

            // 通話資訊
            CALL_INFO callInfo = new CALL_INFO();
            // Copies the native structure into a new CALL_INFO object owned by managed code.
            Marshal.PtrToStructure(ppData, callInfo);

            // When the remote URI is "<sip:999@…" and the quoted display name is exactly three
            // characters, "999" in RemoteInfo and RemoteContact is replaced by that name: "\"123\"
            // <sip:999@pbx>" becomes "\"123\" <sip:123@pbx>".
            if (callInfo.RemoteInfo.StrValue.ToLower().IndexOf("<sip:999@") != -1)
            {
                int splitNo = callInfo.RemoteInfo.StrValue.IndexOf("\"");
                if (splitNo != -1)
                {
                    int splitNo2 = callInfo.RemoteInfo.StrValue.IndexOf("\"", splitNo + 1);
                    if (splitNo2 != -1 && splitNo2 - splitNo - 1 == 3)
                    {
                        string number = callInfo.RemoteInfo.StrValue.Substring(splitNo + 1, splitNo2 - splitNo - 1);

                        try
                        {
                            // Int32.Parse only checks that the three characters form an integer;
                            // any exception in this block is swallowed, and changes made before it
                            // stay.
                            Int32.Parse(number);
                            int idx = callInfo.RemoteInfo.StrValue.Trim().IndexOf("999@");
                            callInfo.RemoteInfo.StrValue = callInfo.RemoteInfo.StrValue.Trim().Remove(idx, 3);
                            callInfo.RemoteInfo.StrValue = callInfo.RemoteInfo.StrValue.Insert(idx, number);

                            idx = callInfo.RemoteContact.StrValue.Trim().IndexOf("999@");
                            callInfo.RemoteContact.StrValue = callInfo.RemoteContact.StrValue.Trim().Remove(idx, 3);
                            callInfo.RemoteContact.StrValue = callInfo.RemoteContact.StrValue.Insert(idx, number);
                        }
                        catch { }

                    }
                }
            }
            // Runs before queueing so entries for new calls exist before lineEventThread handles
            // them; its early returns only leave that method, and the entry is still queued below.
            preProcessCallState(callInfo);

            m_newCallInfosLock.AcquireWriterLock(LockTimeOut);
            try
            {
                m_newCallInfos.Enqueue(callInfo);
            }
            finally
            {
                m_newCallInfosLock.ReleaseWriterLock();
            }
            // Wakes lineEventThread so the new entry is handled without waiting for the timeout.
            m_lineEventThreadMRE.Set();
        }

        private void preProcessCallState(CALL_INFO callInfo)
        {
            m_logger.Info(string.Format("Call Id = {0} , State = {1}", callInfo.CallId.StrValue, callInfo.State.ToString()));
                         
            // Stack notifications carry native IDs; the table is keyed by public ID.
            int callId = Convert.ToInt32(callInfo.Id) + CallIdSeed;
            CallInfo info;
            switch (callInfo.State)
            {
                
                case PJSIP_INV_STATE.PJSIP_INV_STATE_CALLING:                                        
                    // CALLING creates an outgoing entry; a repeated CALLING for a known call
                    // leaves it as it is.
                    info = getCallInfo(callId);

                    if (info != null)
                    {
                        return;
                    }

                    info = new CallInfo(callId);
                    info.IfIncoming = false;
                    info.IfOutgoing = true;
                    
                    setCallInfo(callId, info);

                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_CONFIRMED:
                    // Each CONFIRMED state starts the adjust thread unless it runs, and
                    // DISCONNECTED clears the flag that it checks.
                    startSipVioceVolumeAdjust();
                    info = getCallInfo(callId);

                    // States after creation do not add entries: an unknown call gets no table
                    // entry here.
                    if (info == null) return;
                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_CONNECTING:
                    info = getCallInfo(callId);

                    if (info == null) return;
                    break;

                // Clearing the flag stops the adjust thread, even while another call is still
                // active.
                case PJSIP_INV_STATE.PJSIP_INV_STATE_DISCONNECTED:
                    stopSipVoiceVolumeAdjust();
                    info = getCallInfo(callId);

                    if (info == null) return;
                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_EARLY:
                    info = getCallInfo(callId);

                    if (info == null) return;
                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_INCOMING:

                    // INCOMING creates an incoming entry unless one exists; process_incoming later
                    // fills in its numbers and state.
                    info = getCallInfo(callId);

                    if (info != null) return;
                    
                    info = new CallInfo(callId);
                    info.IfIncoming = true;
                    info.IfOutgoing = false;                    
                    setCallInfo(callId, info);

                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_NULL:

                    // NULL creates an entry with neither direction flag set if none exists.
                    info = getCallInfo(callId);

                    if (info != null) return;
                    
                    info = new CallInfo(callId);                    
                    setCallInfo(callId, info);
                    break;

                

            }
        }

        private string formatNumber(string number)
        {
            // Null passes through unchanged; only commas, brackets and plus signs are removed.
            if (number != null)
            {
                number = number.Replace(",", "");
                number = number.Replace("(", "");
                number = number.Replace(")", "");
                number = number.Replace("+", "");
            }
            return number;
        }

        private void lineEventThread()
        {
            ArrayList infos = new ArrayList();
            while (!m_ifExitLineEventThread)
            {
                // Waits 10 ms after a pass that handled events and 1000 ms after an empty one; a
                // Set wakes it sooner in both cases.
                m_lineEventThreadMRE.WaitOne(infos.Count != 0 ? LineEventShortPeriod : LineEventLongPeriod, true);
                // Resetting before the drain means an entry added after this point leaves the
                // event set again for the next pass, so it waits no longer than one short pass.
                m_lineEventThreadMRE.Reset();

                if (m_ifExitLineEventThread) return;

                infos.Clear();
                // The drain changes the queue, so it takes the writer lock; the handlers run after
                // release, so slow subscribers do not block processSIPCallBack.
                m_newCallInfosLock.AcquireWriterLock(LockTimeOut);
                try
                {
                    if (m_newCallInfos.Count != 0)
                    {
                        // Returns a new array that contains copies of the elements
                        // of the Queue.
                        object[] temp = m_newCallInfos.ToArray();
                        infos.AddRange(temp);
                        m_newCallInfos.Clear();
                    }
                }
                finally
                {
                    m_newCallInfosLock.ReleaseLock();
                }

                if (infos.Count == 0)
                {
                }
                else
                {
                    for (int i = 0; i < infos.Count; i++)
                    {
                        CALL_INFO callInfo = (CALL_INFO)infos[i];
                        try
                        {
                            try
                            {
                                // Each entry's exceptions, subscriber exceptions included, are
                                // swallowed so one failing entry does not stop the batch or end
                                // the thread.
                                processCallInfo(callInfo);
                            }
                            catch { }
                        }
                        finally
                        {
                        }
                    }
                }
            }
        }
                        
        private void processCallInfo(CALL_INFO callInfo)
        {
            // CONNECTING and NULL raise nothing; a state without a case here is ignored.
            switch (callInfo.State)
            {
                case PJSIP_INV_STATE.PJSIP_INV_STATE_CALLING:
                    process_calling(callInfo);
                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_EARLY:
                    process_early(callInfo);
                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_CONFIRMED:
                    process_confirm(callInfo);
                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_CONNECTING:
                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_DISCONNECTED:
                    process_disconnected(callInfo);
                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_INCOMING:
                    process_incoming(callInfo);
                    break;

                case PJSIP_INV_STATE.PJSIP_INV_STATE_NULL:
                    break;
                case PJSIP_INV_STATE.PJSIP_INV_STATE_CONFERENCED:
                    process_conference(callInfo);
                    break;
            }
        }

        private void StartLineEventThread()
        {
            // Starts signalled, so the first WaitOne returns at once.
            m_lineEventThreadMRE = new ManualResetEvent(true);
            m_ifExitLineEventThread = false;
            m_lineEventThread = new Thread(lineEventThread);
            m_lineEventThread.IsBackground = true;
            m_lineEventThread.Name = "Call Event Processor";
            m_lineEventThread.Start();
        }

        private void stopLineEventThread()
        {
            // The flag is set before the wake-up, so the woken thread sees it and returns right
            // after WaitOne.
            m_ifExitLineEventThread = true;
            m_lineEventThreadMRE.Set();
            try
            {
                // A thread still busy after ThreadExitTimeout is aborted; failures of join and
                // abort are swallowed.
                if (!m_lineEventThread.Join(ThreadExitTimeout))
                {
                    try { m_lineEventThread.Abort(); }
                    catch { }
                }
            }
            catch { }
        }
        #endregion

        #region Process call states
        private void process_confirm(CALL_INFO callInfo)
        {
            int callId = Convert.ToInt32(callInfo.Id);

            callId += CallIdSeed;

            CallInfo info = getCallInfo(callId);

            // ACTIVE media means the call is Connected; any other media status is recorded as
            // Hold.
            if (callInfo.Media_Status == PJSUA_CALL_MEDIA_STATUS.PJSUA_CALL_MEDIA_ACTIVE)
                info.CallState = CallState.Connected;
            else
                info.CallState = CallState.Hold;

            // The direction flag decides which end is the caller: for an incoming call the remote
            // side, for an outgoing one the local side.
            if (info.IfIncoming)
            {
                info.CallerId = parseSIPNumber(callInfo.RemoteInfo.StrValue);
                info.CalledId = parseSIPNumber(callInfo.LocalInfo.StrValue);
            }
            else
            {
                info.CallerId = parseSIPNumber(callInfo.LocalInfo.StrValue);
                info.CalledId = parseSIPNumber(callInfo.RemoteInfo.StrValue);
            }
            // Exactly one of OnCallConnected and OnCallHold is raised, matching the state just
            // set.
            if (info.CallState == CallState.Connected && this.OnCallConnected != null)
            {
                this.OnCallConnected(this, new CallConnectedEvent(callId, (CallInfo)info.Clone()));
            }
            else if (info.CallState == CallState.Hold && this.OnCallHold != null)
                this.OnCallHold(this, new CallHoldEvent(callId, (CallInfo)info.Clone()));
        }

        /// <summary>
        /// The entry is written both directly and through setCallInfo, each under the writer lock.
        /// </summary>
        private void process_incoming(CALL_INFO callInfo)
        {
            int callId = Convert.ToInt32(callInfo.Id);

            callId += CallIdSeed;

            CallInfo info = getCallInfo(callId);

            info.IfIncoming = true;
            info.IfOutgoing = false;
            info.CallState = CallState.Offering;

            // CallerId is overwritten two lines later, so it ends as the parsed remote number;
            // CalledId is the parsed local number.
            info.CallerId = callInfo.LocalInfo.StrValue;
            info.CalledId = parseSIPNumber(callInfo.LocalInfo.StrValue);
            info.CallerId = parseSIPNumber(callInfo.RemoteInfo.StrValue);
            info.CallerIdName = parseSIPName(callInfo.RemoteInfo.StrValue);                    
            m_callTableLock.AcquireWriterLock(LockTimeOut);
            m_callTable[callId] = info;
            m_callTableLock.ReleaseLock();
            m_logger.DebugFormat("in sipManager: add call {0} in process_incoming", callId);
            setCallInfo(callId, info);

            // OnCallOffering and OnCallerId are raised in that order, each with its own clone.
            if (this.OnCallOffering != null)
                this.OnCallOffering(this, new CallOfferingEvent(callId, (CallInfo)info.Clone()));

            if (this.OnCallerId != null)
                this.OnCallerId(this, new CallerIdEvent(callId, (CallInfo)info.Clone()));
            
        }

        private void process_disconnected(CALL_INFO callInfo)
        {
            int callId = Convert.ToInt32(callInfo.Id);
            callId += CallIdSeed;

            CallInfo info = getCallInfo(callId);
            // The state is set on the shared entry, which is removed right after the event.
            info.CallState = CallState.Disconnected;

            if (info.IfIncoming)
            {
                info.CallerId = parseSIPNumber(callInfo.RemoteInfo.StrValue);
                info.CalledId = parseSIPNumber(callInfo.LocalInfo.StrValue);
            }
            else
            {
                info.CallerId = parseSIPNumber(callInfo.LocalInfo.StrValue);
                info.CalledId = parseSIPNumber(callInfo.RemoteInfo.StrValue);
            }

            // Raised before the entry is removed, so the event carries the final numbers and
            // handlers calling CallRequestUpdate still find the call.
            if (this.OnCallDisconnected != null)
                this.OnCallDisconnected(this, new CallDisconnectedEvent(callId, (CallInfo)info.Clone()));

            removeCallInfo(callId);

            // If there is only one call left, it is not a conference call anymore
            int[] confCalls = getConferenceCalls();
            if (confCalls.Length == 1) setConferenceCalls(confCalls, false);

        }

        private void process_early(CALL_INFO callInfo)
        {
            // 這邊做轉換動作+1000
           int callId = CallIdSeed +  Convert.ToInt32(callInfo.Id);

           CallInfo info = getCallInfo(callId);

            // An unknown call is skipped without an event.
            if (info == null) return;

            // Early media means Offering for incoming calls and Ringback for outgoing ones.
            if (info.IfIncoming)
                info.CallState = CallState.Offering;
            else
                info.CallState = CallState.Ringback;

            info.CallerId = callInfo.LocalInfo.StrValue;
            info.CallerId = parseSIPNumber(callInfo.LocalInfo.StrValue);
            info.CalledId = parseSIPNumber(callInfo.RemoteInfo.StrValue);

            // Only outgoing calls raise OnCallRingBack; an incoming call in early state raises
            // nothing here.
            if (info.IfOutgoing && this.OnCallRingBack != null)
            {
                this.OnCallRingBack(this, new CallRingBackEvent(callId, (CallInfo)info.Clone()));
            }
        }

        private void process_calling(CALL_INFO callInfo)
        {
            int callId = Convert.ToInt32(callInfo.Id);
            
            callId += CallIdSeed;

            CallInfo info = getCallInfo(callId);
           
            // CallerId is overwritten on the next lines by the parsed local number; CalledId is
            // the parsed remote number.
            info.CallState = CallState.Dialing;
            info.CallerId = callInfo.LocalInfo.StrValue;
            info.CallerId = parseSIPNumber(callInfo.LocalInfo.StrValue);
            info.CalledId = parseSIPNumber(callInfo.RemoteInfo.StrValue);

            // Writes the same object back, which also logs the add.
            setCallInfo(callId, info);

            // Open for call pop-up window
            if (this.OnCallBegin != null)
            {
                // OnCallBegin fires only for calls that reach CALLING, which preProcessCallState
                // creates as outgoing.
                OnCallBegin(this, new CallBeginEvent(callId, (CallInfo)info.Clone()));
            }
        }

        private void process_conference(CALL_INFO callInfo)
        {
            // CONFERENCED entries already carry public IDs, so no seed is added.
            CallInfo info = getCallInfo(callInfo.Id);
            if (info == null) return;

            if (info.IfConferencing)
            {
                if (this.OnCallConferenced != null)
                    this.OnCallConferenced(this, new CallConferencedEvent(info.CallId, (CallInfo)info.Clone()));
            }
            else
            {
                // An unmarked call is reported by its state: Connected or Hold raise their events,
                // other states raise nothing.
                if (info.CallState == CallState.Connected && this.OnCallConnected != null)
                    this.OnCallConnected(this, new CallConnectedEvent(info.CallId, (CallInfo)info.Clone()));
                else if (info.CallState == CallState.Hold && this.OnCallHold != null)
                    this.OnCallHold(this, new CallHoldEvent(info.CallId, (CallInfo)info.Clone()));
            }
        }
        #endregion


        #region Sip volume adjustment functions
        private int SIP_Initialize()
        {
            int ret;
            int argc = 10;
            // Default option list, the same ten entries SetSoundDevice uses when neither device is
            // chosen.
            String[] argv = {"pjsua.exe",
                            "--local-port", "5068",
                            "--quality=10",
                            "--ec-tail=256",
                            "--jb-max-size=512",
                            "--reg-timeout", "120",
                            "--add-codec=pcmu",
                            "--no-vad"};

            ret = SIP_Initialize(argc, argv);
            return ret;
        }

        /// <summary>
        /// Make a separated thread to adjust SIP volume dynamically. Only one runs: while it is
        /// alive, it goes on adjusting.
        /// </summary>
        private void startSipVioceVolumeAdjust()
        {
            // The flag is set before the alive check, so a thread still alive after a stop request
            // keeps looping instead of ending.
            is_sipVoiceVolumeAdjustNeeded = true;
            if (m_sipVoiceVolumeAdjustThread != null && m_sipVoiceVolumeAdjustThread.IsAlive) return;

            Thread th = new Thread(sipVioceVolumeAdjustThread);
            th.IsBackground = true;
            m_sipVoiceVolumeAdjustThread = th;
            th.Start();
        }

        /// <summary>
        /// stop the thread of adjust SIP volume dynamically
        /// </summary>
        private void stopSipVoiceVolumeAdjust()
        {
            // Only clears the flag; the thread ends after its current poll and sleep, and only
            // Close waits for it.
            is_sipVoiceVolumeAdjustNeeded = false;
        }

        /// <summary>
        /// Descrease 1 step for Mic
        /// </summary>
        private void decreaseOneStepForMic()
        {
            // Clamped at the minimum: a mic gain of 1.0 stepped down gives 0.0, which is set back
            // to 1.0 before it is applied.
            currentMicGainLevel -= GAIN_ADJUST_STEP;

            // If the level is too small, set the minimum value
            if (currentMicGainLevel < MINIMUM_TX_GAIN_LEVEL)
                currentMicGainLevel = MINIMUM_TX_GAIN_LEVEL;

            // Set the mic gain level
            SIP_SetMicGainLevel(currentMicGainLevel);
        }

        /// <summary>
        /// Increase one step for Mic
        /// </summary>
        private void increaseOneStepForMic()
        {
            // Clamped at the maximum: a mic gain of 4.0 stepped up gives 5.0, which is set back to
            // 4.0.
            currentMicGainLevel += GAIN_ADJUST_STEP;

            // If the level is too large, set the maximum value
            if (currentMicGainLevel > MAXIMUM_TX_GAIN_LEVEL)
                currentMicGainLevel = MAXIMUM_TX_GAIN_LEVEL;

            // Set the mic gain level
            SIP_SetMicGainLevel(currentMicGainLevel);
 
        }

        /// <summary>
        /// Descrease one step for Speaker
        /// </summary>
        private void decreaseOneStepForSpeaker()
        {
            // A speaker gain of 1.0 stepped down stays at 1.0.
            currentSpeakerGainLevel -= GAIN_ADJUST_STEP;
      
            // If the level is too small, set the minimum value
            if (currentSpeakerGainLevel < MINIMUM_RX_GAIN_LEVEL)
                currentSpeakerGainLevel = MINIMUM_RX_GAIN_LEVEL;

            // Set the speaker gai level
            SIP_SetSpeakerGainLevel(currentSpeakerGainLevel);
        }

        /// <summary>
        /// Increase one step for Speaker
        /// </summary>
        private void increaseOneStepForSpeaker()
        {
            // A speaker gain of 3.0 stepped up stays at 3.0.
            currentSpeakerGainLevel += GAIN_ADJUST_STEP;

            // If the level is too large, set the maximum value
            if (currentSpeakerGainLevel > MAXIMUM_RX_GAIN_LEVEL)
                currentSpeakerGainLevel = MAXIMUM_RX_GAIN_LEVEL;

            // Set the speaker gai level
            SIP_SetSpeakerGainLevel(currentSpeakerGainLevel);
 
        }

        /// <summary>
        /// The thread body of adjust SIP volume dynamically.
        /// </summary>
        private void sipVioceVolumeAdjustThread()
        {            
            // The two flags switch each direction between a normal mode and a too-quiet mode, and
            // the counters hold consecutive out-of-range polls within the current mode.
            bool is_txTooSmall = false;
            bool is_rxTooSmall = false;
            int ret;
            int tx_level = -1;
            int rx_level = -1;
            int waitTime = 100;
            int rxVolumeTooBigTimes = 0;
            int txVolumeTooBigTimes = 0;

            is_txTooSmall = is_rxTooSmall = false;
            tx_level = rx_level = -1;

            // The cached levels restart from 0 on every run, so GetSignalLevel reports 0 until the
            // first poll returns.
            lastTxSignalLevel = lastRxSignalLevel = 0;
         
            // Initial Mic & Speaker Gain level
            currentMicGainLevel = initialMicGainLevel;
            // Each run starts from the configured gains, not from where the previous call left
            // them.
            currentSpeakerGainLevel = initialSpeakerGainLevel;

            // Each pass makes one queued level read and then sleeps 100 ms, until
            // stopSipVoiceVolumeAdjust clears the flag.
            while (is_sipVoiceVolumeAdjustNeeded)
            {
                // Get Mic & Speaker Signal level (0~100)  
                ret = SIP_GetSignalLevel(ref tx_level, ref rx_level);
                // The cache is updated even when the read returned non-zero; only the adjustment
                // is skipped then.
                lastRxSignalLevel = rx_level;
                lastTxSignalLevel = tx_level;

                if (ret == 0)
                {
                    // Adjust Speaker Gain Level                   
                    if (is_rxTooSmall == false)
                    {
                        // Normal mode: receive levels 65, 70, 62 and 61 count 1 to 4, and the
                        // fourth poll steps one gain down and resets the count; an in-range level
                        // in between resets it to 0.
                        if (rx_level > MAXIMUM_RX_SIGNAL_LEVEL)
                        {
                            rxVolumeTooBigTimes++;

                            if (rxVolumeTooBigTimes >= VOLUME_MONITOR_TIMES)
                            {
                                decreaseOneStepForMic();
                                rxVolumeTooBigTimes = 0;
                            }
                        }
                        else if (rx_level < MINIMUM_RX_SIGNAL_LEVEL)
                        {
                            // A level between 21 and 29 switches to the too-quiet mode without a
                            // step; a level of 20 or less changes nothing.
                            if (rx_level > MINUMUM_VALID_VOLUME)
                            {
                                is_rxTooSmall = true;
                                rxVolumeTooBigTimes = 0;
                            }
                        }
                        else
                        {
                            // It is the correct volume, we do not need to adjust it.
                            rxVolumeTooBigTimes = 0;
                        }
                    }
                    else
                    {
                        // Too-quiet mode: a level above 60 returns to the normal mode without any
                        // step, and an in-range level only resets the count while the mode stays.
                        if (rx_level > MAXIMUM_RX_SIGNAL_LEVEL)
                        {
                            is_rxTooSmall = false;
                            rxVolumeTooBigTimes = 0;
                        }
                        else if (rx_level < MINIMUM_RX_SIGNAL_LEVEL)
                        {
                            if (rx_level > MINUMUM_VALID_VOLUME)
                            {
                                // Receive levels 25, 28, 22 and 29 in a row count 1 to 4, and the
                                // fourth poll steps one gain up.
                                rxVolumeTooBigTimes++;

                                if (rxVolumeTooBigTimes >= VOLUME_MONITOR_TIMES)
                                {
                                    increaseOneStepForMic();
                                    rxVolumeTooBigTimes = 0;
                                }
                            }
                        }
                        else
                        {
                            // It is the correct volume, we do not need to adjust it.
                            rxVolumeTooBigTimes = 0;
                        }
                    }

                    // Adjust Mic Gain Level
                    if (is_txTooSmall == false)
                    {
                        // The transmit side follows the same two-mode rules with its own counter,
                        // using 80 as the loud limit and 50 as the quiet one.
                        if (tx_level > MAXIMUM_TX_SIGNAL_LEVEL)
                        {
                            txVolumeTooBigTimes++;

                            if (txVolumeTooBigTimes >= VOLUME_MONITOR_TIMES)
                            {
                                this.decreaseOneStepForSpeaker();
                                txVolumeTooBigTimes = 0;
                            }
                        }
                        else if (tx_level < MINIMUM_TX_SIGNAL_LEVEL)
                        {
                            if (tx_level > MINUMUM_VALID_VOLUME)
                            {
                                is_txTooSmall = true;
                                txVolumeTooBigTimes = 0;
                            }
                        }
                        else
                        {
                            // It is the correct volume, we do not need to adjust it.
                            txVolumeTooBigTimes = 0;
                        }
                    }
                    else
                    {
                        if (tx_level > MAXIMUM_TX_SIGNAL_LEVEL)
                        {
                            is_txTooSmall = false;
                            txVolumeTooBigTimes = 0;
                        }
                        else if (tx_level < MINIMUM_TX_SIGNAL_LEVEL)
                        {
                            // Only levels between 21 and 49 count here; four in a row step one
                            // gain up and reset the count.
                            if (tx_level > MINUMUM_VALID_VOLUME)
                            {
                                txVolumeTooBigTimes++;

                                if (txVolumeTooBigTimes >= VOLUME_MONITOR_TIMES)
                                {
                                    increaseOneStepForSpeaker();
                                    txVolumeTooBigTimes = 0;
                                }
                            }
                        }
                        else
                        {
                            // It is the correct volume, we do not need to adjust it.
                            txVolumeTooBigTimes = 0;
                        }
                    }
                }
                // Fixed 100 ms pause; together with the queued read, each poll takes at least this
                // long.
                Thread.Sleep(waitTime);                
            }
        }
        #endregion




    }
}
