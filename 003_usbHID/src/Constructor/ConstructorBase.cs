using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;

namespace usbHID.Constructor
{
    /// <summary>
    /// Base for headset drivers. It owns the HID device, the background read thread and the table
    /// of attribute-tagged handler methods.
    /// </summary>
    public abstract class ConstructorBase : IConstructor
    {
        public delegate void ReceiveOpcodeDelegate(byte[] report);
        public delegate void ReceiveStateChangeDelegate(bool isPressed, byte[] report);
        private delegate void ConditionToRun();
        public event ReceiveOpcodeDelegate OnReceiveOpcode;
        public event ReceiveStateChangeDelegate OnStateChange;
        public List<Tuple<DeviceAttribute, MethodInfo>> m_handleFunctions;
        private Thread m_ThreadReadData;
        public HIDDev Device { get; private set; }
        public HIDInfo m_deviceInfo { get; set; }
        public dynamic m_configFile;
        /// <summary>
        /// True keeps the read loop running. It is set only in the constructor.
        /// </summary>
        public bool m_stopReadStream { get ; private set; }
        public bool m_inCommunication;
        public ConstructorBase()
        {
            Device = new HIDDev();
            m_stopReadStream = true;
            m_handleFunctions = new List<Tuple<DeviceAttribute, MethodInfo>>();
            // The thread is started in Open. It is a background thread, so a read still waiting on
            // the device does not keep the process alive.
            m_ThreadReadData = new Thread(new ThreadStart(ReadStream));
            m_ThreadReadData.Name = "HidDeviceThread";
            m_ThreadReadData.IsBackground = true;
        }

        public abstract void Ring();
        public abstract void StopRing(bool inRinging = false);
        /// <summary>
        /// Generate the list of functions to handle hid streams
        /// </summary>
        /// <param name="classFunctions">Hid functions class</param>
        public virtual void GetStaticFunctions(Type classFunctions)
        {
            // Only public static methods carrying DeviceAttribute are collected. Calling this
            // again appends the same entries a second time.
            foreach (var method in classFunctions?.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                foreach (var attribute in method.GetCustomAttributes(typeof(DeviceAttribute), false))
                {
                    if (attribute != null)
                    {
                        m_handleFunctions.Add(new Tuple<DeviceAttribute, MethodInfo>((DeviceAttribute)attribute, method));
                    }
                }
            }
        }
        /// <summary>
        /// Read the stream until a device is connected
        /// </summary>
        private void ReadStream()
        {
            // Each pass reads one two-byte report and raises OnReceiveOpcode. The loop ends after
            // the first read made once the device reports disconnected.
            while (m_stopReadStream)
            {
                byte[] report = new byte[2];
                Device.Read(report);
                ReceiveOpcode(report);
                if (!Device.IsConnected)
                    break;
            }
        }
        /// <summary>
        /// When a packet is received
        /// </summary>
        /// <param name="report">packet data</param>
        private void ReceiveOpcode( byte[] report)
        {
            if (OnReceiveOpcode != null)
                OnReceiveOpcode(report);
        }
        /// <summary>
        /// When a new Hid state is received
        /// </summary>
        /// <param name="state">true = pressed, false = not pressed</param>
        /// <param name="report">packet data</param>
        public void ReceiveStateChange(bool state, byte[] report)
        {
            if (OnStateChange!=null)
                OnStateChange(state, report);
        }
        /// <summary>
        /// Open device and scan the stream
        /// </summary>
        /// <returns>state of the connection</returns>
        public virtual bool Open()
        {
            // The read thread is started whatever the open result is. A Thread can be started only
            // once, so a reopen after the read loop has ended starts a new one; a loop still
            // running goes on reading the reopened device.
            var result = Device.Open(m_deviceInfo);
            if (m_ThreadReadData.ThreadState.HasFlag(ThreadState.Stopped))
            {
                m_ThreadReadData = new Thread(new ThreadStart(ReadStream));
                m_ThreadReadData.Name = "HidDeviceThread";
                m_ThreadReadData.IsBackground = true;
            }
            if (!m_ThreadReadData.IsAlive)
                m_ThreadReadData.Start();
            return result;
        }
    }
}
