using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SennheiserSdk;
using usbHID.Constructor;
using Xunit;

namespace Tests.UsbHid
{
    /// <summary>
    /// A Sennheiser driver connected to the SDK helper stand-in, past the handshake.
    /// </summary>
    public sealed class SdkSession : IDisposable
    {
        /// <summary>
        /// Field initializers run in declaration order, so console capture begins before the helper
        /// starts and the handshake lines are recorded.
        /// </summary>
        public readonly ConsoleCapture Console = new ConsoleCapture();
        public readonly SdkHelper Helper = new SdkHelper();
        public readonly Sennheiser Headset = new Sennheiser();

        public SdkSession()
        {
            // The helper is started before Connect so that the driver has something to connect to.
            Helper.Start(ConstructorFiles.SENNHEISER_SDK_CONFIG);
            Headset.Init();
            Headset.Connect();
            // The session is ready only once the login acknowledgement has been printed; until
            // then, later requests could reach the helper before the handshake is done.
            Assert.True(Wait.Until(() => Console.Text.Contains("ACK for : On indique au SDK que l'user est connecté")), Console.Text);
        }

        public string[] Received()
        {
            // Returns a copy taken under the list's lock, so the caller compares a fixed array
            // while the helper may keep adding to the list.
            lock (Helper.Received)
                return Helper.Received.ToArray();
        }

        public void Dispose()
        {
            // The order is the reverse of construction: the console is released last, so lines
            // printed during shutdown are still captured.
            Headset.Dispose();
            Helper.Dispose();
            Console.Dispose();
        }
    }

    public class SennheiserTests
    {
        private static void WriteSdkConfig(string xml)
        {
            // The configured path uses backslashes; replacing them with the platform separator
            // lets the file be written on any OS. The directory is created first because
            // File.WriteAllText does not create it.
            var path = ConstructorFiles.SENNHEISER_SDK_CONFIG.Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
        }

        [Fact]
        public void HandshakeRegistersThenLogsIn()
        {
            using (var session = new SdkSession())
            {
                var text = session.Console.Text;
                int connected = text.IndexOf("Le socket est connecté au SDK Sennheiser");
                int registered = text.IndexOf("Le Softphone est enregistré auprès du SDK Sennheiser");
                int loggedIn = text.IndexOf("ACK for : On indique au SDK que l'user est connecté");
                // Checks the three steps in order: socket connected, then softphone registered,
                // then login acknowledged.
                Assert.True(connected >= 0 && connected < registered && registered < loggedIn, text);
                Assert.Equal(new[] { "ReqEstablishConnection", "ReqSFLoggedIn" }, session.Received());
            }
        }

        [Fact]
        public void SoftphoneRequestsReachTheSdkAndTheirAcknowledgementsTheirHandlers()
        {
            using (var session = new SdkSession())
            {
                var headset = session.Headset;
                // The caller name holds XML-special characters, so the request must be escaped
                // correctly for the helper to parse it and send an acknowledgement.
                headset.DoIncomingCall(1, "Alice <&>");
                headset.CallAcceptedFromSF(1);
                headset.EndCallFromSF(1);
                headset.StopRingingFromSF(2);
                headset.OugoingCallFromSF(3, "Bob");
                headset.OutgoingCallAccepted(3);
                headset.OutgoingCallRejected(4);
                headset.UserLogout();
                headset.CloseConnection();
                string[] expected =
                {
                    "callId:1;ACK for : sonnerie lancé", "callId:1;ACK for : l'appel est accépté depuis le softphone",
                    "callId:1;ACK for : l'appel a été raccroché depuis le softphone", "callId:2;ACK for : Un appel a été rejeté",
                    "callId:3;ACK for : Un appel sortant est lancé", "callId:3;ACK for : Un appel sortant a été accepté",
                    "callId:4;ACK for : Un appel sortant a été refusé", "Le Softphone est déconnecté du SDK Sennheiser",
                };
                // The acknowledgements come back asynchronously, so the test polls until every
                // expected line has appeared.
                Assert.True(Wait.Until(() => expected.All(session.Console.Text.Contains)), session.Console.Text);
                // One request per call, in call order, after the two handshake requests.
                Assert.Equal(new[]
                {
                    "ReqEstablishConnection", "ReqSFLoggedIn", "ReqIncomingCall", "ReqInCallAccepted", "ReqCallEnded", "ReqInCallRejected",
                    "ReqOutgoingCall", "ReqOutCallAccepted", "ReqOutCallRejected", "ReqSFLoggedOut", "ReqTerminateConnection",
                }, session.Received());
            }
        }

        [Fact]
        public void HeadsetButtonsRaiseTheSoftphoneEventsAndMuteIsPrinted()
        {
            using (var session = new SdkSession())
            {
                int accepted = 0, ended = 0;
                session.Headset.OnAcceptIncomingCall += () => accepted++;
                session.Headset.OnEndCall += () => ended++;
                // Press sends the named event for call 7, as a headset button would.
                session.Helper.Press("EvtInCallAccepted", 7);
                Assert.True(Wait.Until(() => accepted == 1));
                session.Helper.Press("EvtCallEnded", 7);
                Assert.True(Wait.Until(() => ended == 1));
                session.Helper.Press("EvtMuteSoftphone", 7);
                session.Helper.Press("EvtUnmuteSoftphone", 7);
                Assert.True(Wait.Until(() => session.Console.Text.Contains("callId:7;ACK for : Le micro est ouvert")), session.Console.Text);
                Assert.Contains("callId:7;ACK for : Le micro est coupé", session.Console.Text);
                // The accept handler has still run only once, so the mute and unmute events did
                // not raise it again.
                Assert.Equal(1, accepted);
            }
        }

        [Fact]
        public void MessagesSentTogetherOrInPiecesAreEachHandledOnce()
        {
            // Port 0 makes the OS pick a free port; it is written into the config so that Connect
            // reaches this listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            WriteSdkConfig($"<SDKCore><PortNumber>{((IPEndPoint)listener.LocalEndpoint).Port}</PortNumber></SDKCore>");
            using (var console = new ConsoleCapture())
            {
                var headset = new Sennheiser();
                int accepted = 0, ended = 0;
                headset.OnAcceptIncomingCall += () => accepted++;
                headset.OnEndCall += () => ended++;
                headset.Init();
                headset.Connect();
                using (var helper = listener.AcceptSocket())
                {
                    const string declaration = "<?xml version='1.0' encoding='utf-8'?>";
                    // Two messages in a single send, each with its own XML declaration; the driver
                    // must split them and handle each one.
                    helper.Send(Encoding.UTF8.GetBytes(declaration + "<EvtInCallAccepted><CallID>5</CallID></EvtInCallAccepted>"
                        + declaration + "<EvtCallEnded><CallID>5</CallID></EvtCallEnded>"));
                    Assert.True(Wait.Until(() => accepted == 1 && ended == 1), console.Text);
                    helper.Send(Encoding.UTF8.GetBytes(declaration + "<EvtCallEnded><Call"));
                    Thread.Sleep(200);
                    // One message split across two sends, with a pause between them; the driver
                    // must wait for the rest, so ended becomes 2 rather than rising once for each
                    // piece.
                    helper.Send(Encoding.UTF8.GetBytes("ID>6</CallID></EvtCallEnded>"));
                    Assert.True(Wait.Until(() => ended == 2), console.Text);
                    Assert.Contains("callId:6;ACK for : l'appel a bien été raccroché depuis le casque", console.Text);
                }
                headset.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void DisposeClosesTheSocketAndEndsTheListeningLoop()
        {
            using (var session = new SdkSession())
            {
                session.Headset.Dispose();
                // The helper counts one disconnection, showing that Dispose closed the socket.
                Assert.True(Wait.Until(() => session.Helper.Disconnections == 1));
                // The listening loop ends on an ObjectDisposedException, which it prints.
                Assert.True(Wait.Until(() => session.Console.Text.Contains("ObjectDisposedException")), session.Console.Text);
                Assert.False(session.Headset.Initialized);
            }
        }

        [Fact]
        public void MessageWithoutHandlerOnlyAdvancesTheRequestId()
        {
            using (var console = new ConsoleCapture())
            {
                var headset = new Sennheiser();
                // HandleEvent is driven directly with no socket; GetStaticFunctions is called
                // first, in place of Init.
                headset.GetStaticFunctions();
                headset.HandleEvent("<?xml version='1.0' encoding='utf-8'?><AckOutCallAccepted><CallID>3</CallID></AckOutCallAccepted>");
                headset.HandleEvent("<?xml version='1.0' encoding='utf-8'?><EvtUnknown><CallID>3</CallID></EvtUnknown>");
                headset.HandleEvent("<AckOutCallAccepted><CallID>3</CallID></AckOutCallAccepted>");
                // Three messages take request ids 1, 2 and 3. The second has no handler, so it
                // prints no line, yet it still uses id 2. The third has no XML declaration and is
                // still handled, with id 3.
                Assert.Equal(new[]
                {
                    "rqId: 1;callId:3;ACK for : Un appel sortant a été accepté",
                    "rqId: 3;callId:3;ACK for : Un appel sortant a été accepté",
                }, console.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Where(line => line.StartsWith("rqId")));
                headset.Dispose();
            }
        }

        [Fact]
        public void ConfigWithoutPortNumberMakesConnectPrintTheError()
        {
            WriteSdkConfig("<SDKCore><Version>1</Version></SDKCore>");
            using (var console = new ConsoleCapture())
            {
                var headset = new Sennheiser();
                headset.Init();
                headset.Connect();
                // The error printed for the missing element names it, and the socket is left
                // unconnected.
                Assert.Contains("PortNumber", console.Text);
                Assert.False(headset.m_socket.Connected);
                headset.Dispose();
            }
        }
    }
}
