/*
 * Connects a HID headset to a helper program that listens on a loopback TCP port. The calls must
 * come in order: Init loads the configuration file into m_configFile and registers the
 * HidFunctions handlers, and Connect then reads the port, opens the socket and starts
 * ListenMessage on a task. The listener cuts the received text into whole XML messages.
 * HandleEvent passes each one, by its root tag, to the matching static handlers together with this
 * instance and m_requestId. The request methods send XML messages stamped with m_requestId. The
 * device region writes two-byte HID reports, and Dispose closes both the device and the socket.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;

namespace usbHID.Constructor
{
    public class Sennheiser : ConstructorBase, IDisposable
    {
        public delegate void IncomingCall();
        public event IncomingCall OnAcceptIncomingCall;
        public delegate void EndCall();
        public event EndCall OnEndCall;
        /// <summary>
        /// Starts at 1. Send advances it and so does HandleEvent, from the listener task and from
        /// calling threads, so both use Interlocked.
        /// </summary>
        private int m_requestId = 1;
        int m_port;
        public bool m_initialized;
        public Socket m_socket;
        private bool disposedValue = false;
        public Sennheiser()
        {
            // The socket is created only once, so after Dispose this instance can't connect again.
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_initialized = true;
        }
        public void OnFunctionEndCall()
        {
            // Public, so code holding the instance can raise the event, which C# allows only
            // inside the declaring class.
            OnEndCall?.Invoke();
        }
        public void OnFunctionIncomingCall()
        {
            OnAcceptIncomingCall?.Invoke();
        }
        public void Init()
        {
            // Must run before Connect, because GetSdkListenedPort reads PortNumber from the
            // ExpandoObject stored here. Each call appends the handlers again.
            m_configFile = XmlWrapper.ConvertFromFile(ConstructorFiles.SENNHEISER_SDK_CONFIG);
            GetStaticFunctions();
        }
        public void GetSdkListenedPort()
        {
            // PortNumber holds the trimmed element text. If the member is missing the dynamic
            // binder throws, and if the text is not numeric Convert.ToInt32 throws. Connect
            // catches both and returns false.
            m_port = Convert.ToInt32(m_configFile.PortNumber);
        }
        /// <returns>false when the port can't be read or the helper refuses the connection</returns>
        public bool Connect()
        {
            try
            {
                GetSdkListenedPort();
                // The IPv4 loopback address fits the InterNetwork socket created in the
                // constructor.
                m_socket.Connect("127.0.0.1", m_port);
                // The listener starts only after the connect succeeds and runs on a pool task
                // until a socket call throws.
                Task.Factory.StartNew(ListenMessage);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// One message: an optional XML declaration, then one whole or self-closed root element.
        /// </summary>
        private static readonly Regex MessageRegex = new Regex(@"^\s*(<\?xml[^>]*>)?\s*<([a-zA-Z]+)[^>]*?(/>|>.*?</\2>)", RegexOptions.Singleline);
        public void ListenMessage()
        {
            try
            {
                // Polls Available without blocking. A chunk can hold several messages or a part of
                // one, so the received text is kept until it holds a whole message, and each whole
                // message is handled on its own. The loop ends only when a socket call throws, for
                // example after Dispose.
                var decoder = Encoding.UTF8.GetDecoder();
                var pending = "";
                while (true)
                {
                    var nbBytesAvailable = 0;
                    // When nothing is waiting, the loop polls again at once with no delay.
                    if ((nbBytesAvailable = m_socket.Available) != 0)
                    {
                        var buffer = new Byte[nbBytesAvailable];
                        var received = m_socket.Receive(buffer);
                        // The decoder keeps an incomplete UTF-8 byte sequence from the end of one
                        // chunk and joins it to the next chunk, so a character split across two
                        // reads still decodes correctly.
                        var chars = new char[decoder.GetCharCount(buffer, 0, received)];
                        decoder.GetChars(buffer, 0, received, chars, 0);
                        pending += new string(chars);
                        Match message;
                        while ((message = MessageRegex.Match(pending)).Success)
                        {
                            // For example, with pending "<A/><B>x</B><C" the first pass takes
                            // "<A/>" (length 4) and the second takes "<B>x</B>". "<C" then waits
                            // for more data.
                            pending = pending.Substring(message.Length);
                            HandleEvent(message.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        /// <returns>false when the message could not be sent</returns>
        public bool Send(string data)
        {
            try
            {
                // The caller builds the message text before this call, so the message carries the
                // old ID. With the ID at 5, the message says 5 and the counter becomes 6.
                Interlocked.Increment(ref m_requestId);
                m_socket.Send(Encoding.UTF8.GetBytes(data));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }
        public void HandleEvent(string data)
        {
            // Matches the first '<' that is followed directly by letters, so an "<?xml"
            // declaration is skipped. "<?xml ...?><RespX>..." gives the tag "RespX".
            Regex tagRegex = new Regex(@"(\<){1}([a-zA-Z]+)+");
            var tag = tagRegex.Match(data).Groups[2].Value;
            foreach (var handledFunction in m_handleFunctions)
            {
                // The comparison is exact and case-sensitive. Every matching handler runs, in
                // registration order, so a handler registered twice runs twice.
                if (handledFunction.Item1.Opcode == tag)
                {
                    // The message is parsed again for each matching handler. The methods are
                    // invoked as statics with a null target. An exception from a handler reaches
                    // the catch in ListenMessage and ends the listener.
                    var p = new object[] { this, XmlWrapper.ConvertFromString(data), m_requestId };
                    handledFunction.Item2.Invoke(null,p);
                }
            }
            // Advances the request ID for every received message, whether or not a handler
            // matched. The listener task and the sending thread both advance it.
            Interlocked.Increment(ref m_requestId);
        }
        public void RegisterApp()
        {
            // Sends the connection request, which announces redial, off-hook and mute support.
            // HandleEvent dispatches the reply like any other message.
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqEstablishConnection><ReqID>{m_requestId}</ReqID><SFName>Dorrivel Phone</SFName><SFIconImage>icon48.ico</SFIconImage><RedialSupport>Yes</RedialSupport><OffHookSupport>Yes</OffHookSupport><MuteSupport>Yes</MuteSupport></ReqEstablishConnection>");
        }
        public void CloseConnection()
        {
            // This message and the requests below all carry the fixed SFID value 2 and the current
            // request ID.
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqTerminateConnection><ReqID>{m_requestId}</ReqID><SFID>2</SFID></ReqTerminateConnection>");
        }
        public void UserLogin()
        {
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqSFLoggedIn><SFID>2</SFID><ReqID>{m_requestId}</ReqID></ReqSFLoggedIn>");
        }
        public void UserLogout()
        {
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqSFLoggedOut><SFID>2</SFID><ReqID>{m_requestId}</ReqID></ReqSFLoggedOut>");
        }
        public void DoIncomingCall(int callId, string callerName)
        {
            // SecurityElement.Escape turns characters such as & and < into entities, so "A&B" is
            // sent as "A&amp;B" and the message stays well-formed XML.
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqIncomingCall><SFID>2</SFID><ReqID>{m_requestId} </ReqID><CallID>{callId}</CallID><CallerName>{System.Security.SecurityElement.Escape(callerName)}</CallerName></ReqIncomingCall>");
        }
        public void CallAcceptedFromSF(int callId)
        {
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqInCallAccepted><SFID>2</SFID><ReqID>{m_requestId}</ReqID><CallID>{callId}</CallID></ReqInCallAccepted>");
        }
        public void EndCallFromSF(int callId)
        {
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqCallEnded><ReqID>{m_requestId}</ReqID><SFID>2</SFID><CallID>{callId}</CallID></ReqCallEnded>");

        }
        public void StopRingingFromSF(int callId)
        {
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqInCallRejected><SFID>2</SFID><ReqID>{m_requestId}</ReqID><CallID>{callId}</CallID></ReqInCallRejected>");
        }
        public void OugoingCallFromSF(int callId, string callerName)
        {
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqOutgoingCall><SFID>2</SFID><ReqID>{m_requestId}</ReqID><CallID>{callId}</CallID><CallerName>{System.Security.SecurityElement.Escape(callerName)}</CallerName></ReqOutgoingCall>");
        }
        public void OutgoingCallAccepted(int callId)
        {
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqOutCallAccepted><SFID>2</SFID><ReqID>{m_requestId}</ReqID><CallID>{callId}</CallID></ReqOutCallAccepted>");
        }
        public void OutgoingCallRejected(int callId)
        {
            Send($"<?xml version='1.0' encoding='utf-8'?><ReqOutCallRejected><SFID>2</SFID><ReqID>{m_requestId}</ReqID><CallID>{callId}</CallID></ReqOutCallRejected>");
        }
        public void GetStaticFunctions()
        {
            // Collects every public static method of HidFunctions that has a DeviceAttribute. The
            // list is never cleared, so each call adds the same entries again.
            foreach (var method in typeof(HidFunctions)?.GetMethods(BindingFlags.Static | BindingFlags.Public))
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
        #region Communication with device
        /// <summary>
        /// Start communication
        /// </summary>
        public void RefreshCom()
        {
            // Each report in this region is two bytes with first byte 3. The methods differ only
            // in the second bytes and their order; here they are 0 and then 2.
            var report = new byte[2];
            report[0] = 3;
            report[1] = 0;
            Device.Write(report);
            report[0] = 3;
            report[1] = 2;
            Device.Write(report);
        }
        public void CloseAudio()
        {
            var report = new byte[2];
            report[0] = 3;
            report[1] = 0;
            Device.Write(report);
        }
        public void StartCom()
        {
            // Writes three reports whose second bytes are 1, 0 and 2, in that order.
            var report = new byte[2];
            report[0] = 3;
            report[1] = 1;
            Device.Write(report);
            report = new byte[2];
            report[0] = 3;
            report[1] = 0;
            Device.Write(report);
            report = new byte[2];
            report[0] = 3;
            report[1] = 2;
            Device.Write(report);

        }
        public void StopCom()
        {
            // Sends the same single report as CloseAudio, with second byte 0.
            var report = new byte[2];
            report[0] = 3;
            report[1] = 0;
            Device.Write(report);
        }
        public override void Ring()
        {
            // Writes second bytes 8 and then 9.
            var report = new byte[2];
            report[0] = 3;
            report[1] = 8;
            Device.Write(report);
            report = new byte[2];
            report[0] = 3;
            report[1] = 9;
            Device.Write(report);
        }
        public override void StopRing(bool inRinging = false)
        {
            // inRinging is not read. This writes second bytes 1 and then 0.
            var report = new byte[2];
            report[0] = 3;
            report[1] = 1;
            Device.Write(report);
            report = new byte[2];
            report[0] = 3;
            report[1] = 0;
            Device.Write(report);
        }
        public bool DoubleRing()
        {
            bool result;
            var report = new byte[2];
            report[0] = 3;
            report[1] = 10;
            // The result of this first write is overwritten, so the method returns only the
            // outcome of the second write.
            result = Device.Write(report);
            report = new byte[2];
            report[0] = 3;
            report[1] = 11;
            result = Device.Write(report);
            return result;
        }
        #endregion
        #region IDisposable Support

        /// <summary>
        /// True from construction until Dispose sets it false.
        /// </summary>
        public bool Initialized
        {
            get
            {
                return m_initialized;
            }
            set
            {
                m_initialized = value;
            }
        }

        public void Dispose()
        {
            // Passes true, so the HID device is closed as well as the socket.
            Dispose(true);
        }
        #endregion
        /// <summary>
        /// Runs once. It closes the HID device, clears subscribers and closes the socket, and the
        /// next socket call in ListenMessage then throws, which ends that loop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The device is closed only when disposing is true. Subscribers and the socket
                    // are released in both cases.
                    Device.Close();
                }
                m_initialized = false;
                OnAcceptIncomingCall = null;
                OnEndCall = null;
                m_socket.Dispose();
                disposedValue = true;
            }
        }
    }
}
