/*
 * Event argument types that carry data from the managers to their subscribers. One carries a call.
 * One carries a call with its ringing-mode flags. One carries a USB device id with its connection
 * state. Manager hands the ringing flags to RingingManager.MakeRinging and logs the USB and
 * ringing payloads through their ToString overrides.
 */
using System;

namespace DorleLia.Managers
{

    public class CallEventArgs : EventArgs
    {
        private Call m_call;

        public CallEventArgs(Call call)
        {
            m_call = call;
        }

        public Call Call
        { get { return m_call; } }
    }

    public class RingingEventArgs : EventArgs
    {
        private Call m_call;
        /// <summary>
        /// The simple-ringing flag has no public getter, so subscribers only see it in the ToString
        /// text.
        /// </summary>
        private bool m_isSimpleRinging;
        private bool m_isDoubleRinging;
        private bool m_isOneBip;

        public RingingEventArgs(Call call, bool isSimpleRinging, bool isDoubleRinging, bool isOneBip)
        {
            m_call = call;
            m_isSimpleRinging = isSimpleRinging;
            m_isDoubleRinging = isDoubleRinging;
            m_isOneBip = isOneBip;
        }

        public bool IsDoubleRinging
        { get { return m_isDoubleRinging; } }
        public bool IsOneBip
        { get { return m_isOneBip; } }

        public override string ToString()
        {
            // A null call prints as an empty id, because of the null-conditional access.
            return "\nCall : " + m_call?.UniqId + "\nSimple ringing : " + m_isSimpleRinging + "\nDouble ringing : " + m_isDoubleRinging + "\nOne bip : " + m_isOneBip;
        }
    }

    public class UsbChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Each member is a distinct bit, so states can be combined; All is 1|2|4|8 = 15.
        /// </summary>
        [Flags]
        public enum UsbConnected
        {
            Active = 1,
            Disabled = 2,
            NotPresent = 4,
            Unplugged = 8,
            All = 15
        };


        private string m_deviceId;
        private UsbConnected m_state;

        public UsbChangeEventArgs(string deviceId, UsbConnected state)
        {
            m_deviceId = deviceId;
            m_state = state;
        }

        public UsbConnected State
        { get { return m_state; } }
        public string DeviceId { get { return m_deviceId; } }

        public override string ToString()
        {
            // For a Flags enum, a combined state prints its names comma-separated, e.g. "Active,
            // Unplugged", while 15 prints "All".
            return "\nDevice Id : "+m_deviceId + "\nState : "+ m_state;
        }
    }

}
