/*
 * Runs one scripted session against PjsipCliWrapper: registration, an outgoing call with hold,
 * re-invite, DTMF and transfer, an incoming call made by sending a raw INVITE to the transport
 * port, audio device and volume settings, and ending the calls. Every wrapper event handler
 * records its sender in a shared list. Each step blocks in WaitFor until a matching sender
 * appears, so the steps run in order and a missing event stops the program with a
 * TimeoutException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PjsipWrapper;

namespace PjsipExample
{
    /// <summary>
    /// Drives PjsipCliWrapper through pjsua (the stand-in on Linux) and prints every event.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The event handlers fill this list on the wrapper's threads and WaitFor empties it on the
        /// main thread, always under a lock on the list itself.
        /// </summary>
        private static readonly List<object> s_events = new List<object>();

        private static void Record(string name, object sender, string detail = null)
        {
            // A call sender prints its data and a media sender its call and state. Anything else,
            // such as a call id or the string ok, prints as text.
            string text = sender is DataWrapper data ? $"call {data.CallId} \"{data.Name}\" {data.Number} {data.CallState} (Call-ID {data.CallIdStr})"
                : sender is MediaStateInfo media ? $"call {media.callId} media {media.state}"
                : Convert.ToString(sender);
            Console.WriteLine($"  event {name}: {text}{detail}");
            lock (s_events)
                s_events.Add(sender);
        }

        private static void WaitFor(Func<object, bool> match)
        {
            var end = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < end)
            {
                lock (s_events)
                {
                    if (s_events.Any(match))
                    {
                        // Clearing drops every event recorded so far, so the next wait only
                        // matches events recorded after this match.
                        s_events.Clear();
                        return;
                    }
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("The expected event did not come.");
        }

        /// <summary>
        /// MakeCall and Call_ReInvite are followed by waits for media state 1, and Call_Hold by a
        /// wait for state 4.
        /// </summary>
        private static bool Media(object sender, int callId, int state) => sender is MediaStateInfo media && media.callId == callId && media.state == state;

        private static void PrintCall(PjsipCliWrapper wrapper, int callId)
        {
            var data = (DataWrapper)wrapper.GetCallInfo(callId);
            Console.WriteLine($"GetCallInfo({callId}): Uri {data.Uri}, Name \"{data.Name}\", Number {data.Number}, CallState {data.CallState}, LastCallState {data.LastCallState}, StatusMessage {data.StatusMessage}");
        }

        public static void Main()
        {
            int transportPort;
            // Port 0 lets the system choose a free UDP port. The probe is closed before Init so
            // the transport can take that port, and the INVITE below is sent to it.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                transportPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;

            var wrapper = new PjsipCliWrapper();
            wrapper.OnRegistrationChange += (s, e) => Record("RegistrationChange", s);
            wrapper.OnIncomingCall += (s, e) => Record("IncomingCall", s);
            wrapper.OnIncomingCallForced += (s, e) => Record("IncomingCallForced", s);
            // Here the sender is the call id, which is used to fetch the call's current state for
            // the printed line.
            wrapper.OnCallStateChange += (s, e) => Record("CallStateChange", s, " " + (wrapper.GetCallInfo((int)s) as DataWrapper)?.CallState);
            wrapper.OnMediaStateChange += (s, e) => Record("MediaStateChange", s);
            wrapper.OnError += (s, e) => Record("Error", s);

            Console.WriteLine("Init, Run, CreateAccount");
            wrapper.Init("1001", "secret", "sip.example.test", "proxy.example.test", 5060, "PjsipExample/1.0", 1, "main", transportPort);
            wrapper.Run();
            wrapper.CreateAccount();
            // The wait ends once an event carries the string ok as its sender.
            WaitFor(s => "ok".Equals(s));

            Console.WriteLine("MakeCall(2002)");
            int callId = wrapper.MakeCall("2002");
            WaitFor(s => Media(s, callId, 1));
            PrintCall(wrapper, callId);

            Console.WriteLine("Call_Hold");
            wrapper.Call_Hold(callId);
            WaitFor(s => Media(s, callId, 4));
            Console.WriteLine("Call_ReInvite");
            wrapper.Call_ReInvite(callId);
            WaitFor(s => Media(s, callId, 1));

            Console.WriteLine("DTMF(123#)");
            wrapper.DTMF(callId, "123#");

            Console.WriteLine("TransferTo(3003)");
            wrapper.TransferTo(callId, "3003");
            // The transfer step ends at an event whose sender is the call id, such as a call state
            // change.
            WaitFor(s => callId.Equals(s));
            Thread.Sleep(200);

            Console.WriteLine("An INVITE datagram on the transport's port");
            using (var udp = new UdpClient())
            {
                byte[] invite = Encoding.ASCII.GetBytes("INVITE sip:1001@127.0.0.1 SIP/2.0\r\nFrom: \"Alice\" <sip:3003@sip.example.test>;tag=42\r\nContact: <sip:3003@127.0.0.1:5070>\r\n\r\n");
                udp.Send(invite, invite.Length, new IPEndPoint(IPAddress.Loopback, transportPort));
            }
            DataWrapper incoming = null;
            // The match also stores the first call sender in incoming for the steps below.
            WaitFor(s => (incoming = s as DataWrapper) != null);
            Console.WriteLine("Answer(200)");
            wrapper.Answer(incoming.CallId, 200);
            WaitFor(s => Media(s, incoming.CallId, 1));
            PrintCall(wrapper, incoming.CallId);

            Console.WriteLine("UpdateDevicesId");
            foreach (var device in wrapper.UpdateDevicesId())
                Console.WriteLine($"  device {device.m_idPjsip}: {device.m_name} ({device.m_deviceType}, in {device.m_inputCount}, out {device.m_outputCount})");
            Console.WriteLine("SetAudioDevice(1, 0): " + wrapper.SetAudioDevice(1, 0));

            Console.WriteLine("SetVolumeAudioOutput(80): " + wrapper.SetVolumeAudioOutput(80) + ", GetVolumeAudioOutput: " + wrapper.GetVolumeAudioOutput());
            Console.WriteLine("SetVolumeAudioInput(60): " + wrapper.SetVolumeAudioInput(60) + ", GetVolumeAudioInput: " + wrapper.GetVolumeAudioInput());

            Console.WriteLine("MakeCall(2003), then EndCall on the answered call");
            int secondCall = wrapper.MakeCall("2003");
            WaitFor(s => Media(s, secondCall, 1));
            // EndCall is given the answered call; the second call is left for EndAllCall.
            Console.WriteLine("EndCall: " + wrapper.EndCall(incoming.CallId));
            WaitFor(s => incoming.CallId.Equals(s));
            Thread.Sleep(200);
            Console.WriteLine("EndAllCall");
            wrapper.EndAllCall();
            WaitFor(s => secondCall.Equals(s));
            Thread.Sleep(200);
            // The cast requires GetActiveCalls to return a List<DataWrapper>.
            Console.WriteLine("Active calls: " + ((List<DataWrapper>)wrapper.GetActiveCalls()).Count);

            Console.WriteLine("Shutdown");
            wrapper.Shutdown();
        }
    }
}
