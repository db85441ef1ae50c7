/*
 * Maps Sennheiser SDK messages, each identified by an opcode string, to static handlers that
 * mostly log the message to the console. Each handler is tagged with a Device attribute carrying
 * the constructor, opcode and description, and all of them share the signature (headset,
 * xmlRequest, requestId), so a caller that matches on the opcode can invoke any of them the same
 * way. A few handlers also act on the headset object: they step it through the connection
 * handshake and forward headset-side call events.
 */
using System;

namespace usbHID
{
    /// <summary>
    /// Stateless: the handlers keep no data of their own, and any state lives in the Sennheiser
    /// headset instance passed to each call.
    /// </summary>
    public static class HidFunctions
    {

        #region "Gestion SDK Sennheiser For DesktopSuite"

        /// <summary>
        /// The Opcode value is what ties a message to this method, so it must match the SDK message
        /// name exactly. The method name and Description are not used for matching inside this
        /// class.
        /// </summary>
        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "EvtSocketConnected",
                Description = "Reception de l'ack de connexion")]
        public static void OnSocketConnected(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            Console.WriteLine("Le socket est connecté au SDK Sennheiser");
            // First step of the handshake: once the socket is up, the application registers with
            // the SDK before any login is attempted.
            headset.RegisterApp();
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckEstablishConnection",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnAckSocketConnected(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            Console.WriteLine("Le Softphone est enregistré auprès du SDK Sennheiser");
            // Second step: the login is requested only after the SDK acknowledges the connection,
            // so removing this call would leave the softphone registered but never logged in.
            headset.UserLogin();
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckTerminateConnection",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnAckTerminateConnection(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            // Only logs. Nothing here resets or releases the headset object after disconnection.
            Console.WriteLine("Le Softphone est déconnecté du SDK Sennheiser");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckSFLoggedIn",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnAckLogin(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            Console.WriteLine("ACK for : On indique au SDK que l'user est connecté");
        }

        /// <summary>
        /// Bound to the ReqSFLoggedOut opcode despite the method name. It only logs and sends no
        /// reply.
        /// </summary>
        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "ReqSFLoggedOut",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnAckLogout(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            Console.WriteLine("ACK for : On indique au SDK que l'user est déconnecté");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckIncomingCall",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnIncomingCall(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            // xmlRequest is dynamic, so CallID is resolved at run time. If the object has no such
            // member, a RuntimeBinderException is thrown here. A null CallID simply prints as
            // empty text.
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : sonnerie lancé");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckInCallAccepted",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnAcceptedCallFromSF(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            // Ack* handlers like this one only confirm an action started from the softphone, so
            // they log and leave the headset untouched.
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : l'appel est accépté depuis le softphone");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "EvtInCallAccepted",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnAcceptedCallFromHS(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            // Evt* variant: the call was accepted on the headset itself, so after logging, the
            // softphone side is notified through the headset object.
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : l'appel est accepté depuis le casque");
            // Without this call, answering on the headset would be logged but not acted on.
            headset.OnFunctionIncomingCall();
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckCallEnded",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnAckEndCall(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            // Acknowledgement for a hang-up done from the softphone. Logging alone is enough
            // because the softphone already knows.
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : l'appel a été raccroché depuis le softphone");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "EvtCallEnded",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnEndCall(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : l'appel a bien été raccroché depuis le casque");
            // The hang-up came from the headset, so the end of the call is passed on here,
            // mirroring OnAcceptedCallFromHS.
            headset.OnFunctionEndCall();
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckInCallRejected",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnAckInCallRejected(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            // Logs only, with the same requestId and CallID format as the other call handlers.
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : Un appel a été rejeté par le softphone (surement pour couper la sonnerie si l'appel etait en sonnerie)");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckOutgoingCall",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnAckOutgoingCall(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            // Outgoing-call acknowledgements here and in the next two handlers only log and never
            // call back into the headset.
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : Un appel sortant est lancé depuis le softphone");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckOutCallAccepted",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnOutCallAccepted(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : Un appel sortant a été accepté");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
                Opcode = "AckOutCallRejected",
                Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnOutCallRejected(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : Un appel sortant a été refusé");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
            Opcode = "EvtMuteSoftphone",
            Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnMute(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            // Although this is a headset-originated Evt message, it only logs, and the mute state
            // is not forwarded anywhere in this class.
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : Le micro est coupé");
        }

        [Device(Constructor = usbHID.Constructor.ConstructorList.Sennheiser,
             Opcode = "EvtUnmuteSoftphone",
             Description = "Quand le bouton du casque est préssé pour la deuxieme fois")]
        public static void OnUnmute(usbHID.Constructor.Sennheiser headset, dynamic xmlRequest, int requestId)
        {
            // Same as OnMute, for reopening the microphone.
            Console.WriteLine("rqId: " + requestId + ";callId:" + xmlRequest.CallID + ";ACK for : Le micro est ouvert");
        }
        #endregion
    }
}
