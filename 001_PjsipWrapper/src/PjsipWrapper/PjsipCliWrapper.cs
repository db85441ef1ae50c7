/*
 * Wraps PJSUA calls of the PJSIP library that hold, re-invite, hang up and answer calls, pick
 * sound devices and shut the library down, and turns outcomes into .NET events. Each constructor
 * stores its instance in the static c_wrapper, so the static DispatchEvent raises events on the
 * most recently built wrapper. Thrown exceptions are caught and sent to the Error event with a
 * message string as sender, and some methods also dispatch a failing numeric status that way.
 * EventIds picks which event DispatchEvent raises.
 */
using System;

namespace PjsipWrapper
{
    /// <summary>
    /// Each value selects one event in DispatchEvent's switch. Values are matched singly, so a
    /// combination such as 2|4 = 6 falls to default and raises nothing.
    /// </summary>
    internal static class EventIds
    {
        public const int IncomingCall = 0;
        public const int IncomingCallForced = 1;
        public const int CallStateChange = 2;
        public const int CallMediaStateChange = 4;
        public const int RegistrationStateChange = 8;
        public const int Error = 16;
    }

    public partial class PjsipCliWrapper
    {
        /// <summary>
        /// PJ_SUCCESS is the status pjsua calls return when they succeed.
        /// </summary>
        private const int PJ_SUCCESS = 0;
        private const int PJ_TRUE = 1;
        private const int PJ_FALSE = 0;

        public static String dorrivelServerIp = null;
        /// <summary>
        /// DispatchEvent reads this field, so a wrapper must be constructed before any event is
        /// dispatched, else the null dereference throws.
        /// </summary>
        public static PjsipCliWrapper c_wrapper = null;

        private string m_login;
        private string m_password;
        private string m_domaine;
        private string m_proxy;
        private int m_port;
        private int m_audioInput;
        private int m_audioOutput;
        private int m_audioRing;
        private int m_transportPort;
        /// <summary>
        /// Id of the PJSUA account that Shutdown deletes.
        /// </summary>
        private int m_accountId;
        private string m_userAgent;

        /// <summary>
        /// DispatchEvent passes its payload as sender with empty EventArgs, so subscribers read the
        /// data from sender.
        /// </summary>
        public event EventHandler OnIncomingCall;
        public event EventHandler OnIncomingCallForced;
        public event EventHandler OnCallStateChange;
        public event EventHandler OnMediaStateChange;
        public event EventHandler OnRegistrationChange;
        public event EventHandler OnError;

        public PjsipCliWrapper() 
        {
            // Replaces any earlier instance, so only the latest wrapper receives dispatched
            // events.
            c_wrapper = this;
        }

        public unsafe int Call_Hold(int callId)
        {
            // pjsua's status is returned as is; only a thrown exception becomes an Error event, so
            // a failing nonzero status reaches the caller without one.
            try
            {
                return pjsua_call_set_hold(callId, null);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't hold call : " + e, EventIds.Error);
                return PJ_FALSE;
            }
        }

        public unsafe int Call_ReInvite(int callId)
        {
            try
            {
                // PJ_TRUE (1) goes in the options argument, which pjsua reads as its unhold flag.
                return pjsua_call_reinvite(callId, PJ_TRUE, null);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't unhold call : " + e, EventIds.Error);
                return PJ_FALSE;
            }
        }

        public bool SetAudioDevice(int outDev, int inDev)
        {
            try
            {
                // Switching to the null sound device first means no real device is held open while
                // the new pair is selected.
                pjsua_set_null_snd_dev();

                // pjsua takes capture then playback, the reverse of this method's parameters:
                // SetAudioDevice(3, 1) calls pjsua_set_snd_dev(1, 3).
                int stateReturn = pjsua_set_snd_dev(inDev, outDev);
                if (stateReturn == PJ_SUCCESS)
                {
                    return true;
                }
                else
                {
                    // The boxed status code becomes the Error event's sender.
                    DispatchEvent(stateReturn, EventIds.Error);
                    return false;
                }
            }
            catch (Exception)
            {
                DispatchEvent("ERROR: Can't set pjsip device, see log", EventIds.Error);
                return false;
            }
        }

        public int LibIsThreadRegistered()
        {
            // Nonzero when the calling thread is registered with pjlib, which pjlib requires of
            // threads that call into it.
            return pj_thread_is_registered();
        }

        public unsafe int EndCall(int callId)
        {
            try
            {
                // Hangs up with code 0 and no reason or message data; a nonzero status is
                // dispatched as an Error event and still returned.
                int status = pjsua_call_hangup(callId, 0, null, null);

                if (status != PJ_SUCCESS)
                {
                    DispatchEvent(status, EventIds.Error);
                }
                return status;
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't hangup call : " + e, EventIds.Error);
                return PJ_FALSE;
            }
        }

        public void EndAllCall()
        {
            try
            {
                // pjsua gives no status here, so only an exception is reported.
                pjsua_call_hangup_all();
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't hangup all call: " + e, EventIds.Error);
            }
        }

        public unsafe int Answer(int callId, int code)
        {
            try
            {
                // A negative code wraps in the uint cast, so -1 becomes 4294967295.
                return pjsua_call_answer(callId, (uint)code, null, null);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Error when answer call " + callId + " :" + e, EventIds.Error);
                return PJ_FALSE;
            }
        }

        public void Shutdown()
        {
            try
            {
                // The account is deleted while the library still runs, then pjsua_destroy follows;
                // an exception in the first call skips the destroy as well.
                pjsua_acc_del(m_accountId);
                pjsua_destroy();
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Can't shutdown pjsip : " + e, EventIds.Error);
            }
        }

        public static void DispatchEvent(object callId, int eventId)
        {
            switch (eventId)
            {
                case EventIds.IncomingCall:
                    {
                        // Copying the delegate to a local before the null check keeps a concurrent
                        // unsubscribe from nulling it between check and call.
                        EventHandler handler = c_wrapper.OnIncomingCall;
                        if (handler != null)
                            handler(callId, new EventArgs());
                        break;
                    }
                case EventIds.IncomingCallForced:
                    {
                        EventHandler handler = c_wrapper.OnIncomingCallForced;
                        if (handler != null)
                            handler(callId, new EventArgs());
                        break;
                    }
                case EventIds.CallStateChange:
                    {
                        EventHandler handler = c_wrapper.OnCallStateChange;
                        if (handler != null)
                            handler(callId, new EventArgs());
                        break;
                    }
                case EventIds.CallMediaStateChange:
                    {
                        EventHandler handler = c_wrapper.OnMediaStateChange;
                        if (handler != null)
                            handler(callId, new EventArgs());
                        break;
                    }
                case EventIds.RegistrationStateChange:
                    {
                        EventHandler handler = c_wrapper.OnRegistrationChange;
                        if (handler != null)
                            handler(callId, new EventArgs());
                        break;
                    }
                case EventIds.Error:
                    {
                        EventHandler handler = c_wrapper.OnError;
                        if (handler != null)
                            handler(callId, new EventArgs());
                        break;
                    }
                // Unknown ids, combined ones included, are dropped silently.
                default:
                    break;
            }
        }
    }
}
