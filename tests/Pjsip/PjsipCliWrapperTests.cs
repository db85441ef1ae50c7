/*
 * Exercises PjsipCliWrapper end to end. Each test opens a PjsipSession, which initializes, runs
 * and registers the wrapper on a free loopback UDP port and records every event raised as a name
 * and sender pair under a lock. The tests then drive calls and inspect the recorded senders. An
 * outgoing call counts as ready once its media state reaches 1; an incoming call is produced by
 * sending a raw SIP INVITE datagram to the transport port. Every wait goes through Wait.Until, so
 * a step that never happens fails its assertion after the timeout instead of hanging. Dispose
 * shuts the wrapper down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PjsipWrapper;
using Xunit;

namespace Tests.Pjsip
{
    /// <summary>
    /// A PjsipCliWrapper over the pjsua stand-in, initialized, started and registered as SipEngine
    /// does it, recording every event it raises.
    /// </summary>
    public sealed class PjsipSession : IDisposable
    {
        public readonly PjsipCliWrapper Wrapper = new PjsipCliWrapper();
        public readonly List<KeyValuePair<string, object>> Events = new List<KeyValuePair<string, object>>();
        public readonly int TransportPort;

        public PjsipSession(string password = "secret")
        {
            // Binding to port 0 makes the system pick a free UDP port. That port is read, the
            // socket is released, and the port is then handed to Init as the transport port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                TransportPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            // Only the sender of each event is kept, and the tests read their data from it: a
            // status string for Registration, a DataWrapper for incoming calls, the call id for
            // CallState, a MediaStateInfo for MediaState, and an int or a string for Error.
            Wrapper.OnRegistrationChange += (s, e) => Record("Registration", s);
            Wrapper.OnIncomingCall += (s, e) => Record("IncomingCall", s);
            Wrapper.OnIncomingCallForced += (s, e) => Record("IncomingCallForced", s);
            Wrapper.OnCallStateChange += (s, e) => Record("CallState", s);
            Wrapper.OnMediaStateChange += (s, e) => Record("MediaState", s);
            Wrapper.OnError += (s, e) => Record("Error", s);
            Wrapper.Init("1001", password, "sip.example.test", "proxy.example.test", 5060, "Tests/1.0", 1, "main", TransportPort);
            Wrapper.Run();
            Wrapper.CreateAccount();
            // Waits for any registration status other than "inprogress". On timeout, the assertion
            // message lists every recorded event.
            Assert.True(Wait.Until(() => Has("Registration", s => !"inprogress".Equals(s))), string.Join("\n", Events.Select(e => e.Key + " " + e.Value)));
        }

        /// <summary>
        /// Events is locked on each read and write because handlers may add to it while a test
        /// thread reads it.
        /// </summary>
        private void Record(string name, object sender)
        {
            lock (Events)
                Events.Add(new KeyValuePair<string, object>(name, sender));
        }

        public bool Has(string name, Func<object, bool> match)
        {
            lock (Events)
                return Events.Any(e => e.Key == name && match(e.Value));
        }

        public object[] Senders(string name)
        {
            lock (Events)
                return Events.Where(e => e.Key == name).Select(e => e.Value).ToArray();
        }

        /// <summary>
        /// The tests expect state 1 after a call is confirmed or resumed, and state 4 after a hold.
        /// </summary>
        public bool MediaState(int callId, int state) => Has("MediaState", s => ((MediaStateInfo)s).callId == callId && ((MediaStateInfo)s).state == state);

        /// <summary>
        /// A call counts as ended once GetCallInfo returns null for its id within the wait's
        /// timeout.
        /// </summary>
        public bool Ended(int callId) => Wait.Until(() => Wrapper.GetCallInfo(callId) == null);

        public DataWrapper Info(int callId) => (DataWrapper)Wrapper.GetCallInfo(callId);

        /// <summary>
        /// MakeCall returns the id at once. The call is only treated as set up after a MediaState
        /// of 1 is recorded for that id.
        /// </summary>
        public int ConfirmedCall(string number)
        {
            int callId = Wrapper.MakeCall(number);
            Assert.True(Wait.Until(() => MediaState(callId, 1)));
            return callId;
        }

        public DataWrapper Invite(string contactHost)
        {
            // Both kinds of incoming event are counted before sending, so the wait below passes
            // only after a new one arrives.
            int before = Senders("IncomingCall").Length + Senders("IncomingCallForced").Length;
            using (var udp = new UdpClient())
            {
                // The From header carries the display name Alice and the number 3003, which the
                // tests expect back as Name and Number. The Contact host is the only part that
                // varies between calls.
                byte[] invite = Encoding.ASCII.GetBytes("INVITE sip:1001@sip.example.test SIP/2.0\r\nFrom: \"Alice\" <sip:3003@sip.example.test>;tag=7\r\nContact: <sip:3003@" + contactHost + ":5070>\r\n\r\n");
                udp.Send(invite, invite.Length, new IPEndPoint(IPAddress.Loopback, TransportPort));
            }
            Assert.True(Wait.Until(() => Senders("IncomingCall").Length + Senders("IncomingCallForced").Length > before));
            // Concat followed by Last gives the latest IncomingCallForced sender whenever one was
            // recorded, and otherwise the latest IncomingCall sender.
            return (DataWrapper)Senders("IncomingCall").Concat(Senders("IncomingCallForced")).Last();
        }

        public void Dispose()
        {
            Wrapper.Shutdown();
        }
    }

    public class PjsipCliWrapperTests
    {
        [Fact]
        public void RegistrationGoesInProgressThenOk()
        {
            // The constructor already waited for a status past "inprogress", so both statuses are
            // recorded by now.
            using (var session = new PjsipSession())
                Assert.Equal(new object[] { "inprogress", "ok" }, session.Senders("Registration"));
        }

        [Fact]
        public void RegistrationWithoutPasswordIsABadLogin()
        {
            using (var session = new PjsipSession(password: ""))
                Assert.Equal(new object[] { "inprogress", "badlogin" }, session.Senders("Registration"));
        }

        [Fact]
        public void OutgoingCallGoesThroughItsStatesToActiveMedia()
        {
            using (var session = new PjsipSession())
            {
                int callId = session.ConfirmedCall("2002");
                // Exactly three CallState events are recorded for the call, each with the call id
                // as sender, and the call ends up confirmed with early as its previous state.
                Assert.Equal(new object[] { callId, callId, callId }, session.Senders("CallState"));
                DataWrapper info = session.Info(callId);
                Assert.Equal("confirmed", info.CallState.ToLower());
                Assert.Equal("early", info.LastCallState.ToLower());
                Assert.Equal("<sip:2002@sip.example.test>", info.Uri);
                Assert.Equal("2002", info.Number);
                // The dialled number carries no display name, so Name is empty.
                Assert.Equal("", info.Name);
                Assert.Equal("OK", info.StatusMessage);
                Assert.False(string.IsNullOrEmpty(info.CallIdStr));
                // GetActiveCalls must return a List<DataWrapper> for this cast to succeed.
                Assert.Equal(new[] { callId }, ((List<DataWrapper>)session.Wrapper.GetActiveCalls()).Select(c => c.CallId));
            }
        }

        [Fact]
        public void IncomingCallRingsUnlessItsContactIsTheServer()
        {
            using (var session = new PjsipSession())
            {
                // Here dorrivelServerIp is null, so this call is not forced: it rings and waits in
                // the EARLY state.
                DataWrapper ringing = session.Invite("127.0.0.2");
                Assert.Equal("Alice", ringing.Name);
                Assert.Equal("3003", ringing.Number);
                Assert.Equal(ringing.CallIdStr, ringing.dorrivelCallId);
                Assert.True(Wait.Until(() => session.Info(ringing.CallId).CallState == "EARLY"));

                // The field is static and is reset to null in finally, so later tests see the
                // default. An invite whose Contact host matches this value must raise
                // IncomingCallForced and reach CONFIRMED with active media without any Answer
                // call.
                PjsipCliWrapper.dorrivelServerIp = "127.0.0.3";
                try
                {
                    DataWrapper forced = session.Invite("127.0.0.3");
                    Assert.Contains(forced, session.Senders("IncomingCallForced"));
                    Assert.True(Wait.Until(() => session.MediaState(forced.CallId, 1)));
                    Assert.Equal("CONFIRMED", session.Info(forced.CallId).CallState);
                }
                finally
                {
                    PjsipCliWrapper.dorrivelServerIp = null;
                }
            }
        }

        [Fact]
        public void AnswerConfirmsAndRejectEnds()
        {
            using (var session = new PjsipSession())
            {
                DataWrapper first = session.Invite("127.0.0.2");
                // Answering with 200 returns 0 and confirms the call. Answering the second call
                // with 486 ends it, while the first call stays confirmed.
                Assert.Equal(0, session.Wrapper.Answer(first.CallId, 200));
                Assert.True(Wait.Until(() => session.MediaState(first.CallId, 1)));
                DataWrapper second = session.Invite("127.0.0.2");
                Assert.Equal(0, session.Wrapper.Answer(second.CallId, 486));
                Assert.True(session.Ended(second.CallId));
                Assert.Equal("CONFIRMED", session.Info(first.CallId).CallState);
            }
        }

        [Fact]
        public void HoldAndResumeGiveLocalHoldThenActiveMedia()
        {
            using (var session = new PjsipSession())
            {
                int callId = session.ConfirmedCall("2002");
                Assert.Equal(0, session.Wrapper.Call_Hold(callId));
                // Hold must give media state 4, and the re-invite must make 1 the latest recorded
                // media state.
                Assert.True(Wait.Until(() => session.MediaState(callId, 4)));
                Assert.Equal(0, session.Wrapper.Call_ReInvite(callId));
                Assert.True(Wait.Until(() => session.Senders("MediaState").Cast<MediaStateInfo>().Last().state == 1));
            }
        }

        [Fact]
        public void HoldAllExceptHoldsOnlyTheOtherActiveCalls()
        {
            using (var session = new PjsipSession())
            {
                int kept = session.ConfirmedCall("2002");
                int other = session.ConfirmedCall("2003");
                session.Wrapper.Call_hold_all_except(kept);
                Assert.True(Wait.Until(() => session.MediaState(other, 4)));
                // The pause gives a wrong hold on the kept call time to be recorded before the
                // check that none happened.
                Thread.Sleep(100);
                Assert.False(session.MediaState(kept, 4));
            }
        }

        [Fact]
        public void EndCallEndsOneAndEndAllCallTheRest()
        {
            using (var session = new PjsipSession())
            {
                int first = session.ConfirmedCall("2002");
                int second = session.ConfirmedCall("2003");
                int third = session.ConfirmedCall("2004");
                Assert.Equal(0, session.Wrapper.EndCall(first));
                Assert.True(session.Ended(first));
                // After the first call ends, the other two calls stay listed in the order they
                // were made.
                Assert.Equal(new[] { second, third }, ((List<DataWrapper>)session.Wrapper.GetActiveCalls()).Select(c => c.CallId));
                session.Wrapper.EndAllCall();
                Assert.True(Wait.Until(() => ((List<DataWrapper>)session.Wrapper.GetActiveCalls()).Count == 0));
            }
        }

        [Fact]
        public void TransfersEndTheirCallsAndAFailedOneNamesTheCall()
        {
            using (var session = new PjsipSession())
            {
                int transferred = session.ConfirmedCall("2002");
                // TransferTo to a number must end the transferred call.
                session.Wrapper.TransferTo(transferred, "3003");
                Assert.True(session.Ended(transferred));

                int first = session.ConfirmedCall("2003");
                int second = session.ConfirmedCall("2004");
                session.Wrapper.BlindTransfer(first, second, "tb-1");
                Assert.True(session.Ended(first) && session.Ended(second));
                Assert.Empty(session.Senders("Error"));

                // Both calls are already gone, so this second attempt raises exactly one Error,
                // whose sender is a string containing the given transfer id.
                session.Wrapper.BlindTransfer(first, second, "tb-2");
                Assert.Contains("tb-2", (string)session.Senders("Error").Single());
            }
        }

        [Fact]
        public void DtmfIsSentOnlyOnAConfirmedCall()
        {
            using (var session = new PjsipSession())
            {
                int callId = session.ConfirmedCall("2002");
                session.Wrapper.DTMF(callId, "123#");
                Assert.Empty(session.Senders("Error"));
                DataWrapper ringing = session.Invite("127.0.0.2");
                // DTMF on a call that is still ringing raises exactly one Error, unlike on the
                // confirmed call above.
                session.Wrapper.DTMF(ringing.CallId, "5");
                Assert.Single(session.Senders("Error"));
            }
        }

        [Fact]
        public void DevicesAreListedAndChosen()
        {
            using (var session = new PjsipSession())
            {
                List<DeviceInfo> devices = session.Wrapper.UpdateDevicesId();
                Assert.Equal(new[] { 0, 1 }, devices.Select(d => d.m_idPjsip));
                Assert.Equal(new[] { DeviceType.INPUT, DeviceType.OUTPUT }, devices.Select(d => d.m_deviceType).ToArray());
                Assert.Equal("Stand-in microphone", devices[0].m_name);
                Assert.Equal(1, devices[0].m_inputCount);
                Assert.Equal(2, devices[1].m_outputCount);
                // The pair (1, 0) is accepted and the reversed pair (0, 1) is refused. The refusal
                // raises one Error whose sender is an int.
                Assert.True(session.Wrapper.SetAudioDevice(1, 0));
                Assert.False(session.Wrapper.SetAudioDevice(0, 1));
                Assert.IsType<int>(session.Senders("Error").Single());
            }
        }

        [Fact]
        public void VolumesAreSetAndReadBack()
        {
            using (var session = new PjsipSession())
            {
                Assert.Equal(0, session.Wrapper.SetVolumeAudioOutput(80));
                Assert.Equal(0, session.Wrapper.SetVolumeAudioInput(35));
                // Volumes are read back as unsigned values equal to those just set.
                Assert.Equal(80u, session.Wrapper.GetVolumeAudioOutput());
                Assert.Equal(35u, session.Wrapper.GetVolumeAudioInput());
            }
        }

        [Fact]
        public void BadCallIdRaisesAnError()
        {
            using (var session = new PjsipSession())
            {
                // Call id 9 was never made, so GetCallInfo gives null, EndCall returns non-zero,
                // and one Error with an int sender is raised.
                Assert.Null(session.Wrapper.GetCallInfo(9));
                Assert.NotEqual(0, session.Wrapper.EndCall(9));
                Assert.IsType<int>(session.Senders("Error").Single());
            }
        }

        [Fact]
        public void ThreadsAreRegisteredOnlyOncePjsuaExists()
        {
            var wrapper = new PjsipCliWrapper();
            int registered = -1;
            // This wrapper was never initialized, so registering a thread before pjsua exists must
            // leave LibIsThreadRegistered at 0. Each registration runs on its own thread because
            // the check is made for the calling thread.
            var before = new Thread(() => { wrapper.RegisterThread("before"); registered = wrapper.LibIsThreadRegistered(); });
            before.Start();
            before.Join();
            Assert.Equal(0, registered);
            using (var session = new PjsipSession())
            {
                var after = new Thread(() => { session.Wrapper.RegisterThread("after"); registered = session.Wrapper.LibIsThreadRegistered(); });
                after.Start();
                after.Join();
                Assert.Equal(1, registered);
            }
        }
    }
}
