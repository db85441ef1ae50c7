// Stand-in for the headset maker's SDK helper, the local program that Sennheiser talks to over
// loopback TCP. It can't be had, so this plain replacement listens on a free loopback port, writes
// that port into the SDK config file, acknowledges each request and sends the headset's button
// events when told to (a line "EvtName CallID" on its standard input, or Press).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using usbHID.Constructor;

namespace SennheiserSdk
{
    public class SdkHelper : IDisposable
    {
        private static readonly HashSet<string> Acknowledged = new HashSet<string>
        {
            "ReqEstablishConnection", "ReqSFLoggedIn", "ReqIncomingCall", "ReqInCallAccepted", "ReqCallEnded",
            "ReqInCallRejected", "ReqOutgoingCall", "ReqOutCallAccepted", "ReqOutCallRejected", "ReqTerminateConnection",
        };
        private static readonly Regex RequestRegex = new Regex(@"<(Req[a-zA-Z]+)>(.*?)</\1>", RegexOptions.Singleline);
        private static readonly Regex CallIdRegex = new Regex(@"<CallID>(.*?)</CallID>", RegexOptions.Singleline);
        private static readonly Regex ReqIdRegex = new Regex(@"<ReqID>(.*?)</ReqID>", RegexOptions.Singleline);

        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly object m_sendLock = new object();
        private Socket m_client;

        /// <summary>Names of the requests received, in order.</summary>
        public List<string> Received { get; } = new List<string>();
        public int Disconnections { get; private set; }
        public int Port { get; private set; }

        public void Start(string configFile)
        {
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            string path = configFile.Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, $"<?xml version=\"1.0\" encoding=\"utf-8\"?><SDKCore><PortNumber>{Port}</PortNumber></SDKCore>");
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket client = m_listener.AcceptSocket();
                    m_client = client;
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(Socket client)
        {
            SendTo(client, "<EvtSocketConnected></EvtSocketConnected>");
            var pending = new StringBuilder();
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = client.Receive(buffer)) > 0)
                {
                    pending.Append(Encoding.UTF8.GetString(buffer, 0, count));
                    Match match;
                    while ((match = RequestRegex.Match(pending.ToString())).Success)
                    {
                        pending.Remove(0, match.Index + match.Length);
                        Answer(client, match.Groups[1].Value, match.Groups[2].Value);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was reset.
            }
            Console.WriteLine("client disconnected");
            lock (Received)
                Disconnections++;
        }

        private void Answer(Socket client, string request, string body)
        {
            Console.WriteLine("received " + request);
            lock (Received)
                Received.Add(request);
            if (!Acknowledged.Contains(request))
                return;
            string ack = "Ack" + request.Substring(3);
            Match callId = CallIdRegex.Match(body);
            SendTo(client, $"<{ack}><ReqID>{ReqIdRegex.Match(body).Groups[1].Value.Trim()}</ReqID><ReturnCode>{(int)SennheiserReturnCode.RETURNCODE_SUCCESS}</ReturnCode>"
                + (callId.Success ? callId.Value : "") + $"</{ack}>");
        }

        /// <summary>Sends a headset button event (EvtInCallAccepted, EvtCallEnded, EvtMuteSoftphone, EvtUnmuteSoftphone).</summary>
        public void Press(string evt, int callId)
        {
            SendTo(m_client, $"<{evt}><CallID>{callId}</CallID></{evt}>");
        }

        private void SendTo(Socket client, string message)
        {
            // One message per send: the client reads each chunk as one message, so sends are
            // spaced out.
            lock (m_sendLock)
            {
                client.Send(Encoding.UTF8.GetBytes("<?xml version='1.0' encoding='utf-8'?>" + message));
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
            m_client?.Close();
        }

        public static void Main(string[] args)
        {
            using (var helper = new SdkHelper())
            {
                helper.Start(args.Length > 0 ? args[0] : ConstructorFiles.SENNHEISER_SDK_CONFIG);
                Console.WriteLine("listening on " + helper.Port);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length == 2 && int.TryParse(parts[1], out int callId))
                        helper.Press(parts[0], callId);
                }
            }
        }
    }
}
