/*
 * Binds the pjsua C library through P/Invoke and builds the wrapper's SIP operations on it. Init
 * creates and configures pjsua and a UDP transport, Run starts it, and CreateAccount adds the
 * stored login as the default account. The call, transfer, DTMF, device and volume methods then
 * act on the account and call ids pjsua hands back. pjsua reports back through five static
 * callbacks, which read call or account info into unmanaged buffers and raise events through
 * DispatchEvent. Strings passed to pjsua are UTF-8 copies tracked in a list and freed in a finally
 * block once the native call has returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PjsipWrapper
{
    /// <summary>
    /// The pjsua binding (pjsua.h of pjproject 2.14.1, default configuration) and the members built on
    /// it. Structures are declared up to the last field this class reads or writes; pjsua gets memory
    /// of at least its full size for each.
    /// </summary>
    public partial class PjsipCliWrapper
    {
        /// <summary>
        /// Library name every DllImport below resolves; the loader looks for the platform's file
        /// name for it, such as pjsua.dll on Windows.
        /// </summary>
        private const string PJSUA_LIB = "pjsua";

        /// <summary>
        /// Each constant mirrors a pjsua or pjmedia value and must keep that value, because it
        /// crosses the native boundary unchanged.
        /// </summary>
        private const int PJSIP_TRANSPORT_UDP = 1;
        private const int PJSIP_CRED_DATA_PLAIN_PASSWD = 0;
        private const uint PJMEDIA_ECHO_USE_GAIN_CONTROLLER = 256;
        private const int PJSUA_STATE_NULL = 0;
        private const int PJSUA_CALL_MEDIA_ACTIVE = 1;
        private const int PJSUA_CALL_MEDIA_LOCAL_HOLD = 2;
        private const int PJSUA_CALL_MEDIA_REMOTE_HOLD = 3;
        private const int PJMEDIA_AUD_DEV_CAP_INPUT_VOLUME_SETTING = 8;
        private const int PJMEDIA_AUD_DEV_CAP_OUTPUT_VOLUME_SETTING = 16;
        /// <summary>
        /// Capacity of the id buffer EnumCalls hands to pjsua_enum_calls; any calls beyond it are
        /// not listed.
        /// </summary>
        private const int MAX_CALLS = 32;
        /// <summary>
        /// Number of device entries UpdateDevicesId reserves; pjsua fills at most this many.
        /// </summary>
        private const int MAX_SND_DEVS = 64;

        // pjsua's full sizes (64-bit), rounded up.
        private const int PJSUA_CONFIG_SIZE = 4096;
        /// <summary>
        /// Each size is what Alloc or AllocHGlobal reserves for the matching structure, so pjsua
        /// can write fields past the ones declared here without leaving the block.
        /// </summary>
        private const int PJSUA_MEDIA_CONFIG_SIZE = 2048;
        private const int PJSUA_TRANSPORT_CONFIG_SIZE = 2048;
        private const int PJSUA_ACC_CONFIG_SIZE = 8192;
        private const int PJSUA_ACC_INFO_SIZE = 1024;
        private const int PJSUA_CALL_INFO_SIZE = 4096;
        /// <summary>
        /// Room for pjlib's opaque thread descriptor: 64 pointer-sized slots, 512 bytes on 64-bit.
        /// </summary>
        private const int PJ_THREAD_DESC_SIZE = 64 * 8;

        #region Structures

        [StructLayout(LayoutKind.Sequential)]
        private struct pj_str_t
        {
            /// <summary>
            /// Points at UTF-8 bytes that need not end in a zero; slen gives the byte count, so
            /// readers must go by slen and not by a terminator.
            /// </summary>
            public IntPtr ptr;
            /// <summary>
            /// IntPtr makes the length pointer-sized, which keeps every pj_str_t 16 bytes on 64-bit
            /// and the fields after it at pjsua's offsets.
            /// </summary>
            public IntPtr slen;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsip_timer_setting
        {
            public uint min_se;
            public uint sess_expires;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsip_cred_info
        {
            /// <summary>
            /// Field order and types follow the C struct so that cred_info0 in pjsua_acc_config and
            /// the cred_info array in pjsua_config land at the right offsets.
            /// </summary>
            public pj_str_t realm;
            public pj_str_t scheme;
            public pj_str_t username;
            /// <summary>
            /// Set to PJSIP_CRED_DATA_PLAIN_PASSWD by CreateAccount, which makes data hold the
            /// password in clear text.
            /// </summary>
            public int data_type;
            public pj_str_t data;
            public pj_str_t ext_aka_k, ext_aka_op, ext_aka_amf;
            /// <summary>
            /// The AKA fields are declared only so that the struct reaches its full size; nothing
            /// here reads or writes them.
            /// </summary>
            public IntPtr ext_aka_cb;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsua_callback
        {
            /// <summary>
            /// Every callback slot is listed in C order, because only the position of each slot
            /// matters when pjsua reads the function pointers; Init fills five of them and leaves
            /// the rest as pjsua_config_default set them.
            /// </summary>
            public IntPtr on_call_state, on_incoming_call, on_call_tsx_state, on_call_media_state, on_call_sdp_created;
            public IntPtr on_stream_precreate, on_stream_created, on_stream_created2, on_stream_destroyed;
            public IntPtr on_dtmf_digit, on_dtmf_digit2, on_dtmf_event;
            public IntPtr on_call_transfer_request, on_call_transfer_request2, on_call_transfer_status;
            public IntPtr on_call_replace_request, on_call_replace_request2, on_call_replaced;
            public IntPtr on_call_rx_offer, on_call_rx_reinvite, on_call_tx_offer;
            public IntPtr on_reg_started, on_reg_started2, on_reg_state, on_reg_state2;
            public IntPtr on_incoming_subscribe, on_srv_subscribe_state, on_buddy_state, on_buddy_evsub_state;
            public IntPtr on_pager, on_pager2, on_pager_status, on_pager_status2, on_typing, on_typing2;
            public IntPtr on_nat_detect, on_call_redirected, on_mwi_state, on_mwi_info;
            public IntPtr on_transport_state, on_call_media_transport_state, on_ice_transport_error;
            public IntPtr on_snd_dev_operation, on_call_media_event, on_create_media_transport;
            public IntPtr on_create_media_transport_srtp, on_acc_find_for_incoming, on_stun_resolution_complete;
            public IntPtr on_ip_change_progress, on_media_event, on_rejected_incoming_call;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsua_config
        {
            /// <summary>
            /// Declared up to user_agent, the last field Init writes; the fixed-size C arrays are
            /// spelled out as numbered fields to keep the offsets.
            /// </summary>
            public uint max_calls;
            public uint thread_cnt;
            public uint nameserver_count;
            public pj_str_t nameserver0, nameserver1, nameserver2, nameserver3;
            public int force_lr;
            public uint outbound_proxy_cnt;
            public pj_str_t outbound_proxy0, outbound_proxy1, outbound_proxy2, outbound_proxy3;
            public pj_str_t stun_domain;
            public pj_str_t stun_host;
            public uint stun_srv_cnt;
            public pj_str_t stun_srv0, stun_srv1, stun_srv2, stun_srv3, stun_srv4, stun_srv5, stun_srv6, stun_srv7;
            public int stun_try_ipv6;
            public int stun_ignore_failure;
            public int stun_map_use_stun2;
            public int nat_type_in_sdp;
            public int require_100rel;
            public int use_timer;
            public int enable_unsolicited_mwi;
            public pjsip_timer_setting timer_setting;
            public uint cred_count;
            /// <summary>
            /// Eight credential entries, matching the array length in the C struct; changing the
            /// count would shift cb and user_agent.
            /// </summary>
            public pjsip_cred_info cred_info0, cred_info1, cred_info2, cred_info3, cred_info4, cred_info5, cred_info6, cred_info7;
            public pjsua_callback cb;
            public pj_str_t user_agent;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsua_media_config
        {
            /// <summary>
            /// Only ec_options is written; the fields before it exist to place it at the right
            /// offset.
            /// </summary>
            public uint clock_rate;
            public uint snd_clock_rate;
            public uint channel_count;
            public uint audio_frame_ptime;
            public uint max_media_ports;
            public int has_ioqueue;
            public uint thread_cnt;
            public uint quality;
            public uint ptime;
            public int no_vad;
            public uint ilbc_mode;
            public uint tx_drop_pct;
            public uint rx_drop_pct;
            public uint ec_options;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsua_transport_config
        {
            /// <summary>
            /// First field of the C struct, so one field is enough for Init to set the listening
            /// port.
            /// </summary>
            public uint port;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsip_hdr
        {
            /// <summary>
            /// pjsip_hdr is embedded by value in pjsua_acc_config, so its full size matters for the
            /// offsets of the account fields after it.
            /// </summary>
            public IntPtr prev;
            public IntPtr next;
            public int type;
            public pj_str_t name;
            public pj_str_t sname;
            public IntPtr vptr;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsip_auth_clt_pref
        {
            /// <summary>
            /// Embedded by value in pjsua_acc_config; its two fields only serve to place
            /// pidf_tuple_id and the fields after it.
            /// </summary>
            public int initial_auth;
            public pj_str_t algorithm;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsua_acc_config
        {
            /// <summary>
            /// Declared up to cred_info0, the last field CreateAccount writes, with the proxy array
            /// spelled out as eight fields.
            /// </summary>
            public IntPtr user_data;
            public int priority;
            public pj_str_t id;
            public pj_str_t reg_uri;
            public pjsip_hdr reg_hdr_list;
            public pj_str_t reg_contact_params;
            public pj_str_t reg_contact_uri_params;
            public pjsip_hdr sub_hdr_list;
            public int mwi_enabled;
            public uint mwi_expires;
            public int publish_enabled;
            public int publish_opt_queue_request;
            public uint unpublish_max_wait_time_msec;
            public pjsip_auth_clt_pref auth_pref;
            public pj_str_t pidf_tuple_id;
            public pj_str_t force_contact;
            public pj_str_t contact_params;
            public pj_str_t contact_uri_params;
            public int require_100rel;
            public int use_timer;
            public pjsip_timer_setting timer_setting;
            public uint proxy_cnt;
            public pj_str_t proxy0, proxy1, proxy2, proxy3, proxy4, proxy5, proxy6, proxy7;
            public uint lock_codec;
            public uint reg_timeout;
            public uint reg_delay_before_refresh;
            public uint unreg_timeout;
            public uint cred_count;
            /// <summary>
            /// Only the first credential slot is declared; CreateAccount sets cred_count to 1, so
            /// pjsua reads no other slot.
            /// </summary>
            public pjsip_cred_info cred_info0;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsua_acc_info
        {
            /// <summary>
            /// Declared up to status_text, which OnPjsuaRegState reads along with status.
            /// </summary>
            public int id;
            public int is_default;
            public pj_str_t acc_uri;
            public int has_registration;
            public uint expires;
            /// <summary>
            /// Last SIP status of the registration, such as 200 on success or 401 on rejected
            /// credentials; OnPjsuaRegState maps it to an event text.
            /// </summary>
            public int status;
            public int reg_last_err;
            public pj_str_t status_text;
        }

        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct pjsua_call_setting
        {
            /// <summary>
            /// Embedded by value in pjsua_call_info; media_dir is a fixed buffer of 16 ints so the
            /// fields after setting keep their offsets.
            /// </summary>
            public uint flag;
            public uint req_keyframe_method;
            public uint aud_cnt;
            public uint vid_cnt;
            public fixed int media_dir[16];
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct pjsua_call_info
        {
            /// <summary>
            /// Declared up to conf_slot, the last field OnPjsuaCallMediaState reads; ReadCallInfo
            /// uses the string fields.
            /// </summary>
            public int id;
            public int role;
            public int acc_id;
            public pj_str_t local_info;
            public pj_str_t local_contact;
            public pj_str_t remote_info;
            public pj_str_t remote_contact;
            public pj_str_t call_id;
            public pjsua_call_setting setting;
            public int state;
            public pj_str_t state_text;
            public int last_status;
            public pj_str_t last_status_text;
            public int media_status;
            public int media_dir;
            /// <summary>
            /// Conference bridge slot of the call's audio, which OnPjsuaCallMediaState wires to
            /// slot 0 once media turns active.
            /// </summary>
            public int conf_slot;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Every function uses cdecl, which the C library exports; a status of PJ_SUCCESS from the
        /// int-returning ones means the call worked.
        /// </summary>
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pjsua_create();
        /// <summary>
        /// The *_default functions fill the whole structure, so callers run them on fresh unmanaged
        /// memory before setting any field.
        /// </summary>
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void pjsua_config_default(pjsua_config* cfg);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void pjsua_media_config_default(pjsua_media_config* cfg);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_init(pjsua_config* ua_cfg, void* log_cfg, pjsua_media_config* media_cfg);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void pjsua_transport_config_default(pjsua_transport_config* cfg);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_transport_create(int type, pjsua_transport_config* cfg, int* p_id);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pjsua_start();
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pjsua_destroy();
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pjsua_get_state();
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void pjsua_acc_config_default(pjsua_acc_config* cfg);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_acc_add(pjsua_acc_config* acc_cfg, int is_default, int* p_acc_id);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pjsua_acc_del(int acc_id);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_acc_get_info(int acc_id, pjsua_acc_info* info);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_call_make_call(int acc_id, pj_str_t* dst_uri, void* opt, void* user_data, void* msg_data, int* p_call_id);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_call_get_info(int call_id, pjsua_call_info* info);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_enum_calls(int* ids, uint* count);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_call_answer(int call_id, uint code, pj_str_t* reason, void* msg_data);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_call_hangup(int call_id, uint code, pj_str_t* reason, void* msg_data);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern void pjsua_call_hangup_all();
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_call_set_hold(int call_id, void* msg_data);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_call_reinvite(int call_id, uint options, void* msg_data);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_call_xfer(int call_id, pj_str_t* dest, void* msg_data);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_call_xfer_replaces(int call_id, int dest_call_id, uint options, void* msg_data);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_call_dial_dtmf(int call_id, pj_str_t* digits);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pjsua_conf_connect(int source, int sink);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_enum_snd_devs(byte* info, uint* count);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pjsua_set_snd_dev(int capture_dev, int playback_dev);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pjsua_set_null_snd_dev();
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_snd_get_setting(int cap, void* pval);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pjsua_snd_set_setting(int cap, void* pval, int keep);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int pj_thread_register(IntPtr thread_name, IntPtr desc, IntPtr* thread);
        [DllImport(PJSUA_LIB, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pj_thread_is_registered();

        #endregion

        #region Callbacks

        /// <summary>
        /// Each delegate signature matches the C callback slot it is stored in; a mismatch would
        /// corrupt the native stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnCallStateDelegate(int callId, IntPtr e);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnIncomingCallDelegate(int accId, int callId, IntPtr rdata);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnCallMediaStateDelegate(int callId);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnRegStartedDelegate(int accId, int renew);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnRegStateDelegate(int accId);

        // Kept in static fields so that the collector leaves the delegates pjsua calls.
        private static readonly OnCallStateDelegate s_onCallState = OnPjsuaCallState;
        /// <summary>
        /// Init takes function pointers from these fields; if a delegate were collected, pjsua
        /// would call into freed memory.
        /// </summary>
        private static readonly OnIncomingCallDelegate s_onIncomingCall = OnPjsuaIncomingCall;
        private static readonly OnCallMediaStateDelegate s_onCallMediaState = OnPjsuaCallMediaState;
        private static readonly OnRegStartedDelegate s_onRegStarted = OnPjsuaRegStarted;
        private static readonly OnRegStateDelegate s_onRegState = OnPjsuaRegState;

        /// <summary>
        /// Raises the same "inprogress" event for every registration start; the renew flag is
        /// ignored, so refreshes and unregistrations look alike.
        /// </summary>
        private static void OnPjsuaRegStarted(int accId, int renew)
        {
            DispatchEvent("inprogress", EventIds.RegistrationStateChange);
        }

        private static unsafe void OnPjsuaRegState(int accId)
        {
            // Unmanaged buffer of pjsua's full info size, freed in the finally block on every
            // path, including the early return.
            var info = (pjsua_acc_info*)Marshal.AllocHGlobal(PJSUA_ACC_INFO_SIZE);
            try
            {
                if (pjsua_acc_get_info(accId, info) != PJ_SUCCESS)
                    return;
                // Maps the SIP status to event text: 200 gives "ok", 401, 403 and 407 give
                // "badlogin", and any other status passes pjsua's own status text, such as a
                // timeout reason.
                switch (info->status)
                {
                    case 200:
                        DispatchEvent("ok", EventIds.RegistrationStateChange);
                        break;
                    case 401:
                    case 403:
                    case 407:
                        DispatchEvent("badlogin", EventIds.RegistrationStateChange);
                        break;
                    default:
                        DispatchEvent(FromPjStr(info->status_text), EventIds.RegistrationStateChange);
                        break;
                }
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)info);
            }
        }

        private static void OnPjsuaIncomingCall(int accId, int callId, IntPtr rdata)
        {
            string contact;
            // Also records the call's first state in m_callStates; a null result means pjsua had
            // no info for the id, and the call is then left unanswered here.
            DataWrapper data = c_wrapper.ReadCallInfo(callId, out contact);
            if (data == null)
                return;
            // Copies the SIP Call-ID into dorrivelCallId so that listeners of both incoming events
            // receive it.
            data.dorrivelCallId = data.CallIdStr;
            // Group 2 of SIP_URI is the contact's host; only an exact, case-sensitive match with
            // dorrivelServerIp counts, and a null dorrivelServerIp sends every call down the
            // ringing branch.
            if (dorrivelServerIp != null && SIP_URI.Match(contact).Groups[2].Value == dorrivelServerIp)
            {
                // Calls from that server are answered at once with 200 and reported as forced.
                c_wrapper.Answer(callId, 200);
                DispatchEvent(data, EventIds.IncomingCallForced);
            }
            else
            {
                // Every other call gets 180, so it rings until the application answers it.
                c_wrapper.Answer(callId, 180);
                DispatchEvent(data, EventIds.IncomingCall);
            }
        }

        private static void OnPjsuaCallState(int callId, IntPtr e)
        {
            string contact;
            // Reading the info records the state, so that LastCallState knows the one before.
            DataWrapper data = c_wrapper.ReadCallInfo(callId, out contact);
            // Listeners receive only the numeric call id, so they read the details themselves,
            // such as through GetCallInfo.
            DispatchEvent(callId, EventIds.CallStateChange);
            // Dropping the entry after a disconnect keeps m_callStates from growing, and a later
            // reuse of the same Call-ID starts with no previous state.
            if (data != null && data.CallState == "DISCONNCTD")
            {
                // The lock matches the one in ReadCallInfo, since callbacks and API calls can
                // touch the dictionary at the same time.
                lock (c_wrapper.m_callStates)
                    c_wrapper.m_callStates.Remove(data.CallIdStr);
            }
        }

        private static unsafe void OnPjsuaCallMediaState(int callId)
        {
            var info = (pjsua_call_info*)Marshal.AllocHGlobal(PJSUA_CALL_INFO_SIZE);
            try
            {
                if (pjsua_call_get_info(callId, info) != PJ_SUCCESS)
                    return;
                // Event codes: 1 for active, 2 for remote hold, 4 for local hold, and 0 for any
                // other media status.
                int mediaState = 0;
                switch (info->media_status)
                {
                    case PJSUA_CALL_MEDIA_ACTIVE:
                        // Slot 0 is the sound device in pjsua's conference bridge; these two calls
                        // route call audio to the speaker and the microphone into the call.
                        pjsua_conf_connect(info->conf_slot, 0);
                        pjsua_conf_connect(0, info->conf_slot);
                        mediaState = 1;
                        break;
                    case PJSUA_CALL_MEDIA_REMOTE_HOLD:
                        mediaState = 2;
                        break;
                    case PJSUA_CALL_MEDIA_LOCAL_HOLD:
                        mediaState = 4;
                        break;
                }
                DispatchEvent(new MediaStateInfo(callId, mediaState), EventIds.CallMediaStateChange);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)info);
            }
        }

        #endregion

        #region Strings

        /// <summary>
        /// Copies the text as UTF-8 into unmanaged memory with a trailing zero, so the buffer also
        /// works as a C string, while slen counts only the text bytes: "abc" takes 4 bytes with
        /// slen 3. A null text becomes an empty string with slen 0. The returned pj_str_t stays
        /// valid only until the caller passes the list to Free.
        /// </summary>
        private static pj_str_t ToPjStr(string text, List<IntPtr> allocations)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            Marshal.WriteByte(ptr, bytes.Length, 0);
            allocations.Add(ptr);
            return new pj_str_t { ptr = ptr, slen = (IntPtr)bytes.Length };
        }

        private static string FromPjStr(pj_str_t text)
        {
            // slen is pointer-sized, so the cast to int assumes a length below 2 GB.
            int length = (int)text.slen;
            // A null pointer or a zero or negative length gives "" without touching memory.
            if (text.ptr == IntPtr.Zero || length <= 0)
                return "";
            // Copies exactly slen bytes, because pjsua strings are not always zero-terminated.
            var bytes = new byte[length];
            Marshal.Copy(text.ptr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Frees every pointer in the list; callers run it in a finally block so that failed native
        /// calls and exceptions leak nothing.
        /// </summary>
        private static void Free(List<IntPtr> allocations)
        {
            foreach (IntPtr ptr in allocations)
                Marshal.FreeHGlobal(ptr);
        }

        /// <summary>
        /// AllocHGlobal memory is not zeroed, so each block must pass through its *_default
        /// function before use.
        /// </summary>
        private static IntPtr Alloc(int size, List<IntPtr> allocations)
        {
            IntPtr ptr = Marshal.AllocHGlobal(size);
            allocations.Add(ptr);
            return ptr;
        }

        /// <summary>
        /// The display name of a SIP name-addr: "Alice" in "\"Alice\" &lt;sip:1001@host&gt;", "" when none.
        /// </summary>
        private static string DisplayName(string uri)
        {
            // bracket <= 0 covers both a URI with no '<', at -1, and one that starts with '<', at
            // 0; both give "".
            int bracket = uri.IndexOf('<');
            return bracket <= 0 ? "" : uri.Substring(0, bracket).Trim().Trim('"');
        }

        /// <summary>
        /// The SIP URI inside a name-addr: group 1 its user part, group 2 its host.
        /// </summary>
        private static readonly Regex SIP_URI = new Regex(@"sips?:(?:([^@>;?]*)@)?(\[[^\]]*\]|[^>;?:]*)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Builds "sip:" + user + "@" + m_domaine, so Init must have stored the domain before any
        /// call, transfer or account is made.
        /// </summary>
        private string SipAddress(string user)
        {
            return "sip:" + user + "@" + m_domaine;
        }

        #endregion

        // The last two state texts seen for each SIP Call-ID: [0] the current one, [1] the one before.
        private readonly Dictionary<string, string[]> m_callStates = new Dictionary<string, string[]>();

        /// <summary>
        /// Reads a call's info into a fresh buffer and builds a DataWrapper from it; returns null
        /// when pjsua has no info for the id. On success remoteContact is the remote Contact text,
        /// never null; on failure it stays null.
        /// </summary>
        private unsafe DataWrapper ReadCallInfo(int callId, out string remoteContact)
        {
            remoteContact = null;
            var info = (pjsua_call_info*)Marshal.AllocHGlobal(PJSUA_CALL_INFO_SIZE);
            try
            {
                if (pjsua_call_get_info(callId, info) != PJ_SUCCESS)
                    return null;
                var data = new DataWrapper
                {
                    CallId = info->id,
                    CallIdStr = FromPjStr(info->call_id),
                    Uri = FromPjStr(info->remote_info),
                    CallState = FromPjStr(info->state_text),
                    StatusMessage = FromPjStr(info->last_status_text),
                };
                data.StateMessage = data.CallState;
                data.Name = DisplayName(data.Uri);
                // The caller's number is the user part of the remote URI, or "" when the URI has
                // none.
                data.Number = SIP_URI.Match(data.Uri).Groups[1].Value;
                remoteContact = FromPjStr(info->remote_contact);
                // Keeps the current and the previous state for each Call-ID. Example: a first read
                // in state "CALLING" stores {"CALLING", null} and LastCallState is null; a read in
                // "EARLY" stores {"EARLY", "CALLING"} and LastCallState is "CALLING"; another read
                // in "EARLY" changes nothing, so LastCallState stays "CALLING".
                lock (m_callStates)
                {
                    string[] states;
                    if (!m_callStates.TryGetValue(data.CallIdStr, out states))
                        m_callStates[data.CallIdStr] = states = new[] { data.CallState, null };
                    else if (states[0] != data.CallState)
                        states = m_callStates[data.CallIdStr] = new[] { data.CallState, states[0] };
                    data.LastCallState = states[1];
                }
                return data;
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)info);
            }
        }

        /// <summary>
        /// Must run before Run, CreateAccount and the call methods. The settings go into fields
        /// first, so CreateAccount and SipAddress can use them even when a later step fails. Each
        /// failure raises an Error event and returns early; all unmanaged blocks are freed in the
        /// finally block on every path.
        /// </summary>
        public unsafe void Init(string login, string password, string domaine, string proxy, int port, string userAgent, int enableAgc, string threadName, int transportPort)
        {
            m_login = login;
            m_password = password;
            m_domaine = domaine;
            m_proxy = proxy;
            m_port = port;
            m_userAgent = userAgent;
            m_transportPort = transportPort;
            var allocations = new List<IntPtr>();
            try
            {
                // pjsua_create must come first; the default and init calls below rely on the
                // instance it makes.
                int status = pjsua_create();
                if (status != PJ_SUCCESS)
                {
                    DispatchEvent("[ERROR] Pjsip can't be created, status " + status, EventIds.Error);
                    return;
                }

                var config = (pjsua_config*)Alloc(PJSUA_CONFIG_SIZE, allocations);
                // Defaults are applied before any field is set, since the call overwrites the
                // whole structure.
                pjsua_config_default(config);
                config->user_agent = ToPjStr(m_userAgent, allocations);
                // Registers the five static delegates; the other callback slots keep the values
                // pjsua_config_default set.
                config->cb.on_call_state = Marshal.GetFunctionPointerForDelegate(s_onCallState);
                config->cb.on_incoming_call = Marshal.GetFunctionPointerForDelegate(s_onIncomingCall);
                config->cb.on_call_media_state = Marshal.GetFunctionPointerForDelegate(s_onCallMediaState);
                config->cb.on_reg_started = Marshal.GetFunctionPointerForDelegate(s_onRegStarted);
                config->cb.on_reg_state = Marshal.GetFunctionPointerForDelegate(s_onRegState);

                var mediaConfig = (pjsua_media_config*)Alloc(PJSUA_MEDIA_CONFIG_SIZE, allocations);
                pjsua_media_config_default(mediaConfig);
                // Any nonzero enableAgc ORs the gain-controller flag into the echo canceller
                // options the default left in place.
                if (enableAgc != 0)
                    mediaConfig->ec_options |= PJMEDIA_ECHO_USE_GAIN_CONTROLLER;

                status = pjsua_init(config, null, mediaConfig);
                if (status != PJ_SUCCESS)
                {
                    DispatchEvent("[ERROR] Pjsip can't be initialized, status " + status, EventIds.Error);
                    return;
                }

                var transportConfig = (pjsua_transport_config*)Alloc(PJSUA_TRANSPORT_CONFIG_SIZE, allocations);
                pjsua_transport_config_default(transportConfig);
                // The port is passed as given, so a negative transportPort turns into a large
                // uint.
                transportConfig->port = (uint)m_transportPort;
                // A transport failure is the last step, so it only raises the error, with no early
                // return.
                status = pjsua_transport_create(PJSIP_TRANSPORT_UDP, transportConfig, null);
                if (status != PJ_SUCCESS)
                    DispatchEvent("[ERROR] Pjsip can't create the UDP transport on port " + m_transportPort + ", status " + status, EventIds.Error);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't be initialized : " + e, EventIds.Error);
            }
            finally
            {
                Free(allocations);
            }
        }

        /// <summary>
        /// Starts pjsua after Init; failures are reported as Error events and never thrown.
        /// </summary>
        public void Run()
        {
            try
            {
                int status = pjsua_start();
                if (status != PJ_SUCCESS)
                    DispatchEvent("[ERROR] Pjsip can't start, status " + status, EventIds.Error);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't start : " + e, EventIds.Error);
            }
        }

        /// <summary>
        /// Uses the login, password, domain, proxy and port Init stored. Example: with login 1001
        /// and port 5060 the account id is "sip:1001@" + domain, registration goes to "sip:" +
        /// domain, and a proxy P becomes "sip:P:5060;lr".
        /// </summary>
        public unsafe void CreateAccount()
        {
            var allocations = new List<IntPtr>();
            try
            {
                var config = (pjsua_acc_config*)Alloc(PJSUA_ACC_CONFIG_SIZE, allocations);
                pjsua_acc_config_default(config);
                config->id = ToPjStr(SipAddress(m_login), allocations);
                config->reg_uri = ToPjStr("sip:" + m_domaine, allocations);
                // With no proxy, proxy_cnt keeps its default from pjsua_acc_config_default.
                if (!string.IsNullOrEmpty(m_proxy))
                {
                    config->proxy_cnt = 1;
                    config->proxy0 = ToPjStr("sip:" + m_proxy + ":" + m_port + ";lr", allocations);
                }
                config->cred_count = 1;
                // Realm "*" offers this credential to any realm that challenges the account.
                config->cred_info0.realm = ToPjStr("*", allocations);
                config->cred_info0.scheme = ToPjStr("digest", allocations);
                config->cred_info0.username = ToPjStr(m_login, allocations);
                config->cred_info0.data_type = PJSIP_CRED_DATA_PLAIN_PASSWD;
                config->cred_info0.data = ToPjStr(m_password, allocations);

                int accountId;
                int status = pjsua_acc_add(config, PJ_TRUE, &accountId);
                if (status != PJ_SUCCESS)
                {
                    DispatchEvent("[ERROR] Pjsip can't add the account, status " + status, EventIds.Error);
                    return;
                }
                // m_accountId changes only when the add succeeds, so after a failure MakeCall
                // keeps using the previous value.
                m_accountId = accountId;
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't add the account : " + e, EventIds.Error);
            }
            finally
            {
                Free(allocations);
            }
        }

        /// <summary>
        /// Dials "sip:" + number + "@" + domain from the stored account and returns pjsua's call
        /// id, or -1 after an error or exception, which is also raised as an Error event.
        /// </summary>
        public unsafe int MakeCall(string number)
        {
            var allocations = new List<IntPtr>();
            try
            {
                pj_str_t uri = ToPjStr(SipAddress(number), allocations);
                int callId;
                int status = pjsua_call_make_call(m_accountId, &uri, null, null, null, &callId);
                if (status == PJ_SUCCESS)
                    return callId;
                DispatchEvent("[ERROR] Pjsip can't call " + number + ", status " + status, EventIds.Error);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't call " + number + " : " + e, EventIds.Error);
            }
            finally
            {
                Free(allocations);
            }
            return -1;
        }

        /// <summary>
        /// Returns the DataWrapper from ReadCallInfo as an object, or null when pjsua has no info
        /// or an exception was raised as an Error event; the read also updates the call's recorded
        /// state pair.
        /// </summary>
        public object GetCallInfo(int callId)
        {
            try
            {
                string contact;
                return ReadCallInfo(callId, out contact);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't read call " + callId + " : " + e, EventIds.Error);
                return null;
            }
        }

        private unsafe int[] EnumCalls()
        {
            // The ids live on the stack for this call only and are copied into a managed array
            // before returning.
            int* ids = stackalloc int[MAX_CALLS];
            uint count = MAX_CALLS;
            // A failed enumeration gives an empty array, so callers loop over no calls.
            if (pjsua_enum_calls(ids, &count) != PJ_SUCCESS)
                return new int[0];
            var result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = ids[i];
            return result;
        }

        /// <summary>
        /// Calls whose info can't be read are skipped; an exception during enumeration leaves the
        /// list with the calls collected so far.
        /// </summary>
        public object GetActiveCalls()
        {
            var calls = new List<DataWrapper>();
            try
            {
                foreach (int callId in EnumCalls())
                {
                    var data = GetCallInfo(callId) as DataWrapper;
                    if (data != null)
                        calls.Add(data);
                }
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't list the calls : " + e, EventIds.Error);
            }
            return calls;
        }

        /// <summary>
        /// Puts on hold every call other than callId whose media is currently active. Calls already
        /// on local or remote hold are left alone, and the status from pjsua_call_set_hold is not
        /// checked.
        /// </summary>
        public unsafe void Call_hold_all_except(int callId)
        {
            // One info buffer is reused for each call in the loop and freed once at the end.
            var info = (pjsua_call_info*)Marshal.AllocHGlobal(PJSUA_CALL_INFO_SIZE);
            try
            {
                foreach (int id in EnumCalls())
                {
                    if (id != callId && pjsua_call_get_info(id, info) == PJ_SUCCESS && info->media_status == PJSUA_CALL_MEDIA_ACTIVE)
                        pjsua_call_set_hold(id, null);
                }
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't hold the other calls : " + e, EventIds.Error);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)info);
            }
        }

        /// <summary>
        /// Transfers the call to "sip:" + number + "@" + domain; failures are raised as Error
        /// events, not returned.
        /// </summary>
        public unsafe void TransferTo(int callId, string number)
        {
            var allocations = new List<IntPtr>();
            try
            {
                pj_str_t dest = ToPjStr(SipAddress(number), allocations);
                int status = pjsua_call_xfer(callId, &dest, null);
                if (status != PJ_SUCCESS)
                    DispatchEvent("[ERROR] Pjsip can't transfer call " + callId + " to " + number + ", status " + status, EventIds.Error);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't transfer call " + callId + " : " + e, EventIds.Error);
            }
            finally
            {
                Free(allocations);
            }
        }

        /// <summary>
        /// Transfers callId to the party of destCallId through pjsua_call_xfer_replaces with no
        /// options; tbCallId is used only in the error texts.
        /// </summary>
        public unsafe void BlindTransfer(int callId, int destCallId, string tbCallId)
        {
            try
            {
                int status = pjsua_call_xfer_replaces(callId, destCallId, 0, null);
                if (status != PJ_SUCCESS)
                    DispatchEvent("[ERROR] Pjsip can't transfer call " + tbCallId + ", status " + status, EventIds.Error);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't transfer call " + tbCallId + " : " + e, EventIds.Error);
            }
        }

        /// <summary>
        /// Sends the digit string on the call as given; a null string is sent as empty.
        /// </summary>
        public unsafe void DTMF(int callId, string digits)
        {
            var allocations = new List<IntPtr>();
            try
            {
                pj_str_t text = ToPjStr(digits, allocations);
                int status = pjsua_call_dial_dtmf(callId, &text);
                if (status != PJ_SUCCESS)
                    DispatchEvent("[ERROR] Pjsip can't send dtmf " + digits + " on call " + callId + ", status " + status, EventIds.Error);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't send dtmf : " + e, EventIds.Error);
            }
            finally
            {
                Free(allocations);
            }
        }

        /// <summary>
        /// Lists pjsua's sound devices as DeviceInfo entries whose m_idPjsip is the index pjsua
        /// uses for the device. Errors are raised as events and give the devices read so far.
        /// </summary>
        public unsafe List<DeviceInfo> UpdateDevicesId()
        {
            var devices = new List<DeviceInfo>();
            // pjmedia_snd_dev_info: a name of PJMEDIA_AUD_DEV_INFO_NAME_LEN bytes (128 on Windows,
            // 64 elsewhere), then input_count, output_count and default_samples_per_sec.
            int nameLength = Environment.OSVersion.Platform == PlatformID.Win32NT ? 128 : 64;
            // Three uints follow the name: 128 + 12 = 140 bytes per entry on Windows, 64 + 12 = 76
            // elsewhere, so the buffer holds 64 × 140 = 8960 bytes on Windows.
            int entrySize = nameLength + 3 * sizeof(uint);
            var buffer = (byte*)Marshal.AllocHGlobal(entrySize * MAX_SND_DEVS);
            try
            {
                uint count = MAX_SND_DEVS;
                int status = pjsua_enum_snd_devs(buffer, &count);
                if (status != PJ_SUCCESS)
                {
                    DispatchEvent("[ERROR] Pjsip can't list the sound devices, status " + status, EventIds.Error);
                    return devices;
                }
                for (int i = 0; i < count; i++)
                {
                    byte* entry = buffer + i * entrySize;
                    int length = 0;
                    // The name ends at its first zero byte or at nameLength bytes, whichever comes
                    // first.
                    while (length < nameLength && entry[length] != 0)
                        length++;
                    var device = new DeviceInfo
                    {
                        m_idPjsip = i,
                        m_name = Encoding.UTF8.GetString(entry, length),
                        m_inputCount = (int)*(uint*)(entry + nameLength),
                        m_outputCount = (int)*(uint*)(entry + nameLength + sizeof(uint)),
                    };
                    // A device with any input channel is typed INPUT even if it also has outputs;
                    // only devices with no inputs are OUTPUT.
                    device.m_deviceType = device.m_inputCount > 0 ? DeviceType.INPUT : DeviceType.OUTPUT;
                    devices.Add(device);
                }
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't list the sound devices : " + e, EventIds.Error);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)buffer);
            }
            return devices;
        }

        /// <summary>
        /// Registers the calling thread with pjlib so it may call into pjsua. It does nothing
        /// before pjsua_create, while the state is still null, or when the thread is already
        /// registered, so repeat calls are harmless.
        /// </summary>
        public unsafe void RegisterThread(string name)
        {
            try
            {
                if (pjsua_get_state() == PJSUA_STATE_NULL || pj_thread_is_registered() != PJ_FALSE)
                    return;
                // pjlib keeps using the descriptor while the thread lives, so it is never freed.
                IntPtr desc = Marshal.AllocHGlobal(PJ_THREAD_DESC_SIZE);
                IntPtr threadName = Marshal.StringToHGlobalAnsi(name);
                IntPtr thread;
                int status = pj_thread_register(threadName, desc, &thread);
                // The name buffer is freed as soon as pj_thread_register returns.
                Marshal.FreeHGlobal(threadName);
                if (status != PJ_SUCCESS)
                    DispatchEvent("[ERROR] Pjsip can't register thread " + name + ", status " + status, EventIds.Error);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't register thread " + name + " : " + e, EventIds.Error);
            }
        }

        /// <summary>
        /// Returns the volume for the capability, or 0 when the read fails, so a failed read cannot
        /// be told apart from a real volume of 0 except by the Error event.
        /// </summary>
        private unsafe uint GetVolume(int capability)
        {
            uint volume = 0;
            try
            {
                int status = pjsua_snd_get_setting(capability, &volume);
                if (status != PJ_SUCCESS)
                    DispatchEvent("[ERROR] Pjsip can't read the volume, status " + status, EventIds.Error);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't read the volume : " + e, EventIds.Error);
            }
            return volume;
        }

        /// <summary>
        /// Returns pjsua's status, or -1 after an exception; PJ_TRUE is passed as the keep flag.
        /// </summary>
        private unsafe int SetVolume(int capability, uint volume)
        {
            try
            {
                return pjsua_snd_set_setting(capability, &volume, PJ_TRUE);
            }
            catch (Exception e)
            {
                DispatchEvent("[ERROR] Pjsip can't set the volume : " + e, EventIds.Error);
                return -1;
            }
        }

        /// <summary>
        /// Output and input volume go through the same two helpers, differing only in the
        /// capability passed.
        /// </summary>
        public uint GetVolumeAudioOutput()
        {
            return GetVolume(PJMEDIA_AUD_DEV_CAP_OUTPUT_VOLUME_SETTING);
        }

        public uint GetVolumeAudioInput()
        {
            return GetVolume(PJMEDIA_AUD_DEV_CAP_INPUT_VOLUME_SETTING);
        }

        public int SetVolumeAudioOutput(uint volume)
        {
            return SetVolume(PJMEDIA_AUD_DEV_CAP_OUTPUT_VOLUME_SETTING, volume);
        }

        public int SetVolumeAudioInput(uint volume)
        {
            return SetVolume(PJMEDIA_AUD_DEV_CAP_INPUT_VOLUME_SETTING, volume);
        }
    }
}
