/*
 * Provides a device class that opens the HID device given to its constructor and logs each
 * received opcode report to the console. Ring and StopRing only write a console line. Disposing it
 * closes the device once.
 */
using System;

namespace usbHID.Constructor
{
    public class Snom : ConstructorBase, IDisposable
    {
        public delegate void IncomingCall();
        public event IncomingCall OnAcceptIncomingCall;
        public delegate void EndCall();
        public event EndCall OnEndCall;
        private int m_requestId = 1;
        int m_port;
        HIDInfo m_deviceHid;
        public bool m_initialized;
        private bool disposedValue = false;
        public Snom(HIDInfo dev)
        {
            m_deviceHid = dev;
            OnReceiveOpcode += Snom_OnReceiveOpcode;
        }
        private void Snom_OnReceiveOpcode(byte[] report)
        {
            // Prints bytes 0 and 1, which fits the two-byte reports that the base read loop
            // delivers.
            Console.WriteLine("OPCODE RECEIVED : " + report[0] +" | "+ report[1]);
        }
        public override bool Open()
        {
            // Opens the HIDInfo from the constructor rather than m_deviceInfo. It returns true
            // whatever the open result is, and it does not start the base read thread.
            Device.Open(m_deviceHid);
            return true;
        }
        public override void Ring()
        {
            Console.WriteLine("Lancement de la sonnerie");
        }
        public override void StopRing(bool inRinging = false)
        {
            Console.WriteLine("Arret de la sonnerie");
        }
        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Device.Close();
                }
                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }
        #endregion

    }
}
