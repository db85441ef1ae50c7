/*
 * Stand-in for PJSIP's pjsua library (libpjsua), which no package serves here. It is not a SIP
 * stack: it exports only the functions that PjsipCliWrapper declares, its structures are written
 * from the wrapper's own declarations, and it keeps accounts and calls in memory. Calls progress
 * and the registered callbacks run on a thread of its own. A text datagram beginning "INVITE " on
 * the UDP transport's port, with From and Contact lines, arrives as an incoming call.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define SUCCESS 0
#define E_INVAL 70004
#define E_TOOMANY 70010
#define E_INVALIDOP 70013
#define E_SYS_BASE 120000
#define E_AUD_INVDEV 420004
#define E_AUD_INVCAP 420005

#define MAX_CALLS 32
#define MAX_ACCS 8
#define TEXT 256

enum { STATE_NULL, STATE_CREATED, STATE_INIT, STATE_STARTING, STATE_RUNNING };
enum { INV_NULL, INV_CALLING, INV_INCOMING, INV_EARLY, INV_CONNECTING, INV_CONFIRMED, INV_DISCONNECTED };
enum { MEDIA_NONE, MEDIA_ACTIVE, MEDIA_LOCAL_HOLD, MEDIA_REMOTE_HOLD };
enum { ROLE_UAC, ROLE_UAS };
enum { CAP_INPUT_VOLUME = 8, CAP_OUTPUT_VOLUME = 16 };
#define CALL_UNHOLD 1
#define TRANSPORT_UDP 1

/* Structures, as PjsipCliWrapper declares them. */
typedef struct { char *ptr; intptr_t slen; } pj_str_t;
typedef struct { unsigned min_se, sess_expires; } pjsip_timer_setting;
typedef struct {
    pj_str_t realm, scheme, username;
    int data_type;
    pj_str_t data;
    pj_str_t ext_aka_k, ext_aka_op, ext_aka_amf;
    void *ext_aka_cb;
} pjsip_cred_info;
typedef struct {
    void (*on_call_state)(int call_id, void *e);
    void (*on_incoming_call)(int acc_id, int call_id, void *rdata);
    void *on_call_tsx_state;
    void (*on_call_media_state)(int call_id);
    void *unused_a[17];
    void (*on_reg_started)(int acc_id, int renew);
    void *on_reg_started2;
    void (*on_reg_state)(int acc_id);
    void *unused_b[27];
} pjsua_callback;
typedef struct {
    unsigned max_calls, thread_cnt, nameserver_count;
    pj_str_t nameserver[4];
    int force_lr;
    unsigned outbound_proxy_cnt;
    pj_str_t outbound_proxy[4];
    pj_str_t stun_domain, stun_host;
    unsigned stun_srv_cnt;
    pj_str_t stun_srv[8];
    int stun_try_ipv6, stun_ignore_failure, stun_map_use_stun2, nat_type_in_sdp;
    int require_100rel, use_timer, enable_unsolicited_mwi;
    pjsip_timer_setting timer_setting;
    unsigned cred_count;
    pjsip_cred_info cred_info[8];
    pjsua_callback cb;
    pj_str_t user_agent;
} pjsua_config;
typedef struct {
    unsigned clock_rate, snd_clock_rate, channel_count, audio_frame_ptime, max_media_ports;
    int has_ioqueue;
    unsigned thread_cnt, quality, ptime;
    int no_vad;
    unsigned ilbc_mode, tx_drop_pct, rx_drop_pct, ec_options;
} pjsua_media_config;
typedef struct { unsigned port; } pjsua_transport_config;
typedef struct {
    void *prev, *next;
    int type;
    pj_str_t name, sname;
    void *vptr;
} pjsip_hdr;
typedef struct { int initial_auth; pj_str_t algorithm; } pjsip_auth_clt_pref;
typedef struct {
    void *user_data;
    int priority;
    pj_str_t id, reg_uri;
    pjsip_hdr reg_hdr_list;
    pj_str_t reg_contact_params, reg_contact_uri_params;
    pjsip_hdr sub_hdr_list;
    int mwi_enabled;
    unsigned mwi_expires;
    int publish_enabled, publish_opt_queue_request;
    unsigned unpublish_max_wait_time_msec;
    pjsip_auth_clt_pref auth_pref;
    pj_str_t pidf_tuple_id, force_contact, contact_params, contact_uri_params;
    int require_100rel, use_timer;
    pjsip_timer_setting timer_setting;
    unsigned proxy_cnt;
    pj_str_t proxy[8];
    unsigned lock_codec, reg_timeout, reg_delay_before_refresh, unreg_timeout, cred_count;
    pjsip_cred_info cred_info0;
} pjsua_acc_config;
typedef struct {
    int id, is_default;
    pj_str_t acc_uri;
    int has_registration;
    unsigned expires;
    int status, reg_last_err;
    pj_str_t status_text;
} pjsua_acc_info;
typedef struct {
    unsigned flag, req_keyframe_method, aud_cnt, vid_cnt;
    int media_dir[16];
} pjsua_call_setting;
typedef struct {
    int id, role, acc_id;
    pj_str_t local_info, local_contact, remote_info, remote_contact, call_id;
    pjsua_call_setting setting;
    int state;
    pj_str_t state_text;
    int last_status;
    pj_str_t last_status_text;
    int media_status, media_dir, conf_slot;
} pjsua_call_info;
typedef struct {
    char name[64];
    unsigned input_count, output_count, default_samples_per_sec;
} pjmedia_snd_dev_info;

/* State kept in memory. */
typedef struct {
    int in_use, generation, role, acc_id, state, last_status, media;
    char local[TEXT], remote[TEXT], contact[TEXT], call_id[128];
} call_t;
typedef struct {
    int in_use, is_default, status, has_password;
    char id[TEXT];
} acc_t;
typedef enum { EV_REG_STARTED, EV_REG_STATE, EV_INCOMING, EV_CALL_STATE, EV_MEDIA } ev_type;
typedef struct ev { ev_type type; int id, generation, value, status; struct ev *next; } ev_t;

static const pjmedia_snd_dev_info SND_DEVS[] = {
    { "Stand-in microphone", 1, 0, 16000 },
    { "Stand-in speaker", 0, 2, 48000 },
};
static const char *INV_NAMES[] = { "NULL", "CALLING", "INCOMING", "EARLY", "CONNECTING", "CONFIRMED", "DISCONNCTD" };

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static int g_state = STATE_NULL;
static pjsua_callback g_cb;
static unsigned g_max_calls;
static call_t g_calls[MAX_CALLS];
static acc_t g_accs[MAX_ACCS];
static ev_t *g_events_head, *g_events_tail;
static int g_udp = -1;
static pthread_t g_worker;
static volatile int g_running;
static int g_call_counter;
static unsigned g_volume[2] = { 100, 100 };
static __thread int t_registered;

static int copy_str(char *dst, size_t size, const pj_str_t *src)
{
    size_t len = (src && src->ptr && src->slen > 0) ? (size_t)src->slen : 0;
    if (len >= size)
        len = size - 1;
    if (len)
        memcpy(dst, src->ptr, len);
    dst[len] = 0;
    return (int)len;
}

static pj_str_t as_str(char *text)
{
    pj_str_t s = { text, (intptr_t)strlen(text) };
    return s;
}

static const char *status_text(int code)
{
    switch (code) {
    case 0: return "";
    case 180: return "Ringing";
    case 200: return "OK";
    case 401: return "Unauthorized";
    case 486: return "Busy Here";
    case 487: return "Request Terminated";
    case 603: return "Decline";
    default: return code < 300 ? "Success" : "Failure";
    }
}

/* Queues an event for the worker thread; the caller holds g_lock. */
static void queue(ev_type type, int id, int value, int status)
{
    ev_t *ev = calloc(1, sizeof(ev_t));
    ev->type = type;
    ev->id = id;
    ev->value = value;
    ev->status = status;
    if (type != EV_REG_STARTED && type != EV_REG_STATE)
        ev->generation = g_calls[id].generation;
    if (g_events_tail)
        g_events_tail->next = ev;
    else
        g_events_head = ev;
    g_events_tail = ev;
}

static int valid_call(int call_id)
{
    return call_id >= 0 && call_id < MAX_CALLS && g_calls[call_id].in_use;
}

static int new_call(int role, int acc_id)
{
    for (unsigned i = 0; i < g_max_calls; i++) {
        call_t *c = &g_calls[i];
        if (!c->in_use) {
            int generation = c->generation + 1;
            memset(c, 0, sizeof(*c));
            c->in_use = 1;
            c->generation = generation;
            c->role = role;
            c->acc_id = acc_id;
            snprintf(c->call_id, sizeof(c->call_id), "stand-in-%d-%d@pjsua", (int)getpid(), ++g_call_counter);
            if (acc_id >= 0 && acc_id < MAX_ACCS)
                snprintf(c->local, sizeof(c->local), "<%.250s>", g_accs[acc_id].id);
            return (int)i;
        }
    }
    return -1;
}

static int default_acc(void)
{
    for (int i = 0; i < MAX_ACCS; i++)
        if (g_accs[i].in_use && g_accs[i].is_default)
            return i;
    for (int i = 0; i < MAX_ACCS; i++)
        if (g_accs[i].in_use)
            return i;
    return -1;
}

/* 1 with the value of a header line ("From: value") in out, else 0. */
static int header(const char *msg, const char *name, char *out, size_t size)
{
    size_t name_len = strlen(name);
    for (const char *line = msg; line && *line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : NULL) {
        if (strncasecmp(line, name, name_len) == 0 && line[name_len] == ':') {
            const char *value = line + name_len + 1;
            while (*value == ' ' || *value == '\t')
                value++;
            size_t len = strcspn(value, "\r\n");
            if (len >= size)
                len = size - 1;
            memcpy(out, value, len);
            out[len] = 0;
            return 1;
        }
    }
    return 0;
}

static void receive_invite(void)
{
    char msg[4096], from[TEXT], contact[TEXT];
    ssize_t len = recv(g_udp, msg, sizeof(msg) - 1, 0);
    if (len <= 0)
        return;
    msg[len] = 0;
    if (strncmp(msg, "INVITE ", 7) != 0 || !header(msg, "From", from, sizeof(from)) || !header(msg, "Contact", contact, sizeof(contact)))
        return;
    /* The From tag is a parameter of the header, not of the address. */
    char *end = strchr(from, '>');
    if (end)
        end[1] = 0;
    pthread_mutex_lock(&g_lock);
    int call_id = new_call(ROLE_UAS, default_acc());
    if (call_id >= 0) {
        call_t *c = &g_calls[call_id];
        snprintf(c->remote, sizeof(c->remote), "%s", from);
        snprintf(c->contact, sizeof(c->contact), "%s", contact);
        c->state = INV_INCOMING;
        queue(EV_INCOMING, call_id, 0, 0);
    }
    pthread_mutex_unlock(&g_lock);
}

/* Applies one event under the lock, then runs its callback without it. */
static void dispatch(ev_t *ev)
{
    int acc_id = 0;
    pthread_mutex_lock(&g_lock);
    if (ev->type == EV_REG_STARTED || ev->type == EV_REG_STATE) {
        if (!g_accs[ev->id].in_use) {
            pthread_mutex_unlock(&g_lock);
            return;
        }
        if (ev->type == EV_REG_STATE)
            g_accs[ev->id].status = g_accs[ev->id].has_password ? 200 : 401;
    } else {
        call_t *c = &g_calls[ev->id];
        if (!c->in_use || c->generation != ev->generation) {
            pthread_mutex_unlock(&g_lock);
            return;
        }
        acc_id = c->acc_id;
        if (ev->type == EV_CALL_STATE) {
            c->state = ev->value;
            c->last_status = ev->status;
            if (ev->value == INV_DISCONNECTED)
                c->media = MEDIA_NONE;
        } else if (ev->type == EV_MEDIA) {
            c->media = ev->value;
        }
    }
    pthread_mutex_unlock(&g_lock);

    switch (ev->type) {
    case EV_REG_STARTED: if (g_cb.on_reg_started) g_cb.on_reg_started(ev->id, 1); break;
    case EV_REG_STATE: if (g_cb.on_reg_state) g_cb.on_reg_state(ev->id); break;
    case EV_INCOMING: if (g_cb.on_incoming_call) g_cb.on_incoming_call(acc_id, ev->id, NULL); break;
    case EV_CALL_STATE: if (g_cb.on_call_state) g_cb.on_call_state(ev->id, NULL); break;
    case EV_MEDIA: if (g_cb.on_call_media_state) g_cb.on_call_media_state(ev->id); break;
    }

    if (ev->type == EV_CALL_STATE && ev->value == INV_DISCONNECTED) {
        pthread_mutex_lock(&g_lock);
        if (g_calls[ev->id].generation == ev->generation)
            g_calls[ev->id].in_use = 0;
        pthread_mutex_unlock(&g_lock);
    }
}

static void *worker(void *arg)
{
    (void)arg;
    t_registered = 1;
    while (g_running) {
        struct pollfd pfd = { g_udp, POLLIN, 0 };
        if (g_udp >= 0 && poll(&pfd, 1, 10) > 0)
            receive_invite();
        else if (g_udp < 0)
            usleep(10000);
        for (;;) {
            pthread_mutex_lock(&g_lock);
            ev_t *ev = g_events_head;
            if (ev) {
                g_events_head = ev->next;
                if (!g_events_head)
                    g_events_tail = NULL;
            }
            pthread_mutex_unlock(&g_lock);
            if (!ev || !g_running) {
                free(ev);
                break;
            }
            dispatch(ev);
            free(ev);
        }
    }
    return NULL;
}

/* Library. */

EXPORT int pjsua_create(void)
{
    if (g_state != STATE_NULL)
        return E_INVALIDOP;
    g_state = STATE_CREATED;
    t_registered = 1;
    return SUCCESS;
}

EXPORT void pjsua_config_default(pjsua_config *cfg)
{
    memset(cfg, 0, sizeof(*cfg));
    cfg->max_calls = 4;
    cfg->thread_cnt = 1;
}

EXPORT void pjsua_media_config_default(pjsua_media_config *cfg)
{
    memset(cfg, 0, sizeof(*cfg));
    cfg->clock_rate = 16000;
    cfg->channel_count = 1;
    cfg->audio_frame_ptime = 20;
    cfg->max_media_ports = 32;
    cfg->has_ioqueue = 1;
    cfg->thread_cnt = 1;
    cfg->quality = 8;
}

EXPORT int pjsua_init(const pjsua_config *ua_cfg, const void *log_cfg, const pjsua_media_config *media_cfg)
{
    (void)log_cfg;
    (void)media_cfg;
    if (g_state != STATE_CREATED)
        return E_INVALIDOP;
    if (ua_cfg) {
        g_cb = ua_cfg->cb;
        g_max_calls = ua_cfg->max_calls;
    } else {
        memset(&g_cb, 0, sizeof(g_cb));
        g_max_calls = 4;
    }
    if (g_max_calls == 0 || g_max_calls > MAX_CALLS)
        g_max_calls = MAX_CALLS;
    g_state = STATE_INIT;
    return SUCCESS;
}

EXPORT void pjsua_transport_config_default(pjsua_transport_config *cfg)
{
    memset(cfg, 0, sizeof(*cfg));
}

EXPORT int pjsua_transport_create(int type, const pjsua_transport_config *cfg, int *p_id)
{
    if (g_state < STATE_INIT || type != TRANSPORT_UDP || g_udp >= 0)
        return E_INVAL;
    int fd = socket(AF_INET, SOCK_DGRAM, 0);
    struct sockaddr_in addr;
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    addr.sin_port = htons((unsigned short)(cfg ? cfg->port : 0));
    if (fd < 0 || bind(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0) {
        int err = E_SYS_BASE + errno;
        if (fd >= 0)
            close(fd);
        return err;
    }
    g_udp = fd;
    if (p_id)
        *p_id = 0;
    return SUCCESS;
}

EXPORT int pjsua_start(void)
{
    if (g_state != STATE_INIT)
        return E_INVALIDOP;
    g_running = 1;
    if (pthread_create(&g_worker, NULL, worker, NULL) != 0) {
        g_running = 0;
        return E_INVALIDOP;
    }
    g_state = STATE_RUNNING;
    return SUCCESS;
}

EXPORT int pjsua_destroy(void)
{
    if (g_running) {
        g_running = 0;
        if (!pthread_equal(pthread_self(), g_worker))
            pthread_join(g_worker, NULL);
    }
    pthread_mutex_lock(&g_lock);
    while (g_events_head) {
        ev_t *next = g_events_head->next;
        free(g_events_head);
        g_events_head = next;
    }
    g_events_tail = NULL;
    for (int i = 0; i < MAX_CALLS; i++)
        g_calls[i].in_use = 0;
    memset(g_accs, 0, sizeof(g_accs));
    pthread_mutex_unlock(&g_lock);
    if (g_udp >= 0)
        close(g_udp);
    g_udp = -1;
    g_state = STATE_NULL;
    return SUCCESS;
}

EXPORT int pjsua_get_state(void)
{
    return g_state;
}

/* Accounts. */

EXPORT void pjsua_acc_config_default(pjsua_acc_config *cfg)
{
    memset(cfg, 0, sizeof(*cfg));
    cfg->reg_hdr_list.prev = cfg->reg_hdr_list.next = &cfg->reg_hdr_list;
    cfg->sub_hdr_list.prev = cfg->sub_hdr_list.next = &cfg->sub_hdr_list;
    cfg->reg_timeout = 300;
}

EXPORT int pjsua_acc_add(const pjsua_acc_config *cfg, int is_default, int *p_acc_id)
{
    if (g_state < STATE_INIT || !cfg || cfg->id.slen <= 0)
        return E_INVAL;
    pthread_mutex_lock(&g_lock);
    int id = -1;
    for (int i = 0; i < MAX_ACCS && id < 0; i++)
        if (!g_accs[i].in_use)
            id = i;
    if (id < 0) {
        pthread_mutex_unlock(&g_lock);
        return E_TOOMANY;
    }
    acc_t *acc = &g_accs[id];
    memset(acc, 0, sizeof(*acc));
    acc->in_use = 1;
    copy_str(acc->id, sizeof(acc->id), &cfg->id);
    acc->has_password = cfg->cred_count > 0 && cfg->cred_info0.data.slen > 0;
    if (is_default) {
        for (int i = 0; i < MAX_ACCS; i++)
            g_accs[i].is_default = 0;
        acc->is_default = 1;
    }
    if (cfg->reg_uri.slen > 0) {
        queue(EV_REG_STARTED, id, 0, 0);
        queue(EV_REG_STATE, id, 0, 0);
    }
    pthread_mutex_unlock(&g_lock);
    if (p_acc_id)
        *p_acc_id = id;
    return SUCCESS;
}

EXPORT int pjsua_acc_del(int acc_id)
{
    if (acc_id < 0 || acc_id >= MAX_ACCS || !g_accs[acc_id].in_use)
        return E_INVAL;
    pthread_mutex_lock(&g_lock);
    g_accs[acc_id].in_use = 0;
    pthread_mutex_unlock(&g_lock);
    return SUCCESS;
}

EXPORT int pjsua_acc_get_info(int acc_id, pjsua_acc_info *info)
{
    if (acc_id < 0 || acc_id >= MAX_ACCS || !g_accs[acc_id].in_use)
        return E_INVAL;
    acc_t *acc = &g_accs[acc_id];
    memset(info, 0, sizeof(*info));
    info->id = acc_id;
    info->is_default = acc->is_default;
    info->acc_uri = as_str(acc->id);
    info->has_registration = 1;
    info->expires = acc->status == 200 ? 300 : 0;
    info->status = acc->status;
    info->status_text = as_str((char *)status_text(acc->status));
    return SUCCESS;
}

/* Calls. */

EXPORT int pjsua_call_make_call(int acc_id, const pj_str_t *dst_uri, const void *opt, void *user_data, const void *msg_data, int *p_call_id)
{
    (void)opt;
    (void)user_data;
    (void)msg_data;
    if (g_state != STATE_RUNNING || acc_id < 0 || acc_id >= MAX_ACCS || !g_accs[acc_id].in_use || !dst_uri || dst_uri->slen <= 0)
        return E_INVAL;
    pthread_mutex_lock(&g_lock);
    int call_id = new_call(ROLE_UAC, acc_id);
    if (call_id < 0) {
        pthread_mutex_unlock(&g_lock);
        return E_TOOMANY;
    }
    call_t *c = &g_calls[call_id];
    char uri[TEXT];
    copy_str(uri, sizeof(uri), dst_uri);
    snprintf(c->remote, sizeof(c->remote), "<%.250s>", uri);
    snprintf(c->contact, sizeof(c->contact), "<%.250s>", uri);
    c->state = INV_CALLING;
    queue(EV_CALL_STATE, call_id, INV_CALLING, 0);
    queue(EV_CALL_STATE, call_id, INV_EARLY, 180);
    queue(EV_CALL_STATE, call_id, INV_CONFIRMED, 200);
    queue(EV_MEDIA, call_id, MEDIA_ACTIVE, 0);
    pthread_mutex_unlock(&g_lock);
    if (p_call_id)
        *p_call_id = call_id;
    return SUCCESS;
}

EXPORT int pjsua_call_get_info(int call_id, pjsua_call_info *info)
{
    pthread_mutex_lock(&g_lock);
    if (!valid_call(call_id)) {
        pthread_mutex_unlock(&g_lock);
        return E_INVAL;
    }
    call_t *c = &g_calls[call_id];
    memset(info, 0, sizeof(*info));
    info->id = call_id;
    info->role = c->role;
    info->acc_id = c->acc_id;
    info->local_info = as_str(c->local);
    info->local_contact = as_str(c->local);
    info->remote_info = as_str(c->remote);
    info->remote_contact = as_str(c->contact);
    info->call_id = as_str(c->call_id);
    info->state = c->state;
    info->state_text = as_str((char *)INV_NAMES[c->state]);
    info->last_status = c->last_status;
    info->last_status_text = as_str((char *)status_text(c->last_status));
    info->media_status = c->media;
    info->conf_slot = c->media == MEDIA_NONE ? -1 : call_id + 1;
    pthread_mutex_unlock(&g_lock);
    return SUCCESS;
}

EXPORT int pjsua_enum_calls(int ids[], unsigned *count)
{
    unsigned n = 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_CALLS && n < *count; i++)
        if (g_calls[i].in_use)
            ids[n++] = i;
    pthread_mutex_unlock(&g_lock);
    *count = n;
    return SUCCESS;
}

EXPORT int pjsua_call_answer(int call_id, unsigned code, const pj_str_t *reason, const void *msg_data)
{
    (void)reason;
    (void)msg_data;
    int status = SUCCESS;
    pthread_mutex_lock(&g_lock);
    call_t *c = &g_calls[call_id];
    if (!valid_call(call_id) || c->role != ROLE_UAS || (c->state != INV_INCOMING && c->state != INV_EARLY) || code < 100 || code > 699) {
        status = E_INVALIDOP;
    } else if (code < 200) {
        c->state = INV_EARLY;
        queue(EV_CALL_STATE, call_id, INV_EARLY, (int)code);
    } else if (code < 300) {
        c->state = INV_CONNECTING;
        queue(EV_CALL_STATE, call_id, INV_CONNECTING, (int)code);
        queue(EV_CALL_STATE, call_id, INV_CONFIRMED, (int)code);
        queue(EV_MEDIA, call_id, MEDIA_ACTIVE, 0);
    } else {
        c->state = INV_DISCONNECTED;
        queue(EV_CALL_STATE, call_id, INV_DISCONNECTED, (int)code);
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

/* Ends a call; the caller holds g_lock. */
static void end_call(int call_id, int code)
{
    call_t *c = &g_calls[call_id];
    if (code == 0)
        code = c->state == INV_CONFIRMED ? 200 : (c->role == ROLE_UAS ? 603 : 487);
    c->state = INV_DISCONNECTED;
    queue(EV_CALL_STATE, call_id, INV_DISCONNECTED, code);
}

EXPORT int pjsua_call_hangup(int call_id, unsigned code, const pj_str_t *reason, const void *msg_data)
{
    (void)reason;
    (void)msg_data;
    int status = SUCCESS;
    pthread_mutex_lock(&g_lock);
    if (valid_call(call_id) && g_calls[call_id].state != INV_DISCONNECTED)
        end_call(call_id, (int)code);
    else
        status = E_INVAL;
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT void pjsua_call_hangup_all(void)
{
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_CALLS; i++)
        if (g_calls[i].in_use && g_calls[i].state != INV_DISCONNECTED)
            end_call(i, 0);
    pthread_mutex_unlock(&g_lock);
}

static int confirmed(int call_id)
{
    return valid_call(call_id) && g_calls[call_id].state == INV_CONFIRMED;
}

EXPORT int pjsua_call_set_hold(int call_id, const void *msg_data)
{
    (void)msg_data;
    int status = SUCCESS;
    pthread_mutex_lock(&g_lock);
    if (confirmed(call_id))
        queue(EV_MEDIA, call_id, MEDIA_LOCAL_HOLD, 0);
    else
        status = E_INVALIDOP;
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT int pjsua_call_reinvite(int call_id, unsigned options, const void *msg_data)
{
    (void)msg_data;
    int status = SUCCESS;
    pthread_mutex_lock(&g_lock);
    if (confirmed(call_id))
        queue(EV_MEDIA, call_id, (options & CALL_UNHOLD) ? MEDIA_ACTIVE : g_calls[call_id].media, 0);
    else
        status = E_INVALIDOP;
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT int pjsua_call_xfer(int call_id, const pj_str_t *dest, const void *msg_data)
{
    (void)msg_data;
    int status = SUCCESS;
    pthread_mutex_lock(&g_lock);
    if (confirmed(call_id) && dest && dest->slen > 0)
        end_call(call_id, 200);
    else
        status = E_INVALIDOP;
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT int pjsua_call_xfer_replaces(int call_id, int dest_call_id, unsigned options, const void *msg_data)
{
    (void)options;
    (void)msg_data;
    int status = SUCCESS;
    pthread_mutex_lock(&g_lock);
    if (call_id != dest_call_id && confirmed(call_id) && valid_call(dest_call_id) && g_calls[dest_call_id].state != INV_DISCONNECTED) {
        end_call(call_id, 200);
        end_call(dest_call_id, 200);
    } else {
        status = E_INVALIDOP;
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT int pjsua_call_dial_dtmf(int call_id, const pj_str_t *digits)
{
    char text[64];
    int status = SUCCESS;
    pthread_mutex_lock(&g_lock);
    int len = copy_str(text, sizeof(text), digits);
    if (!confirmed(call_id) || g_calls[call_id].media != MEDIA_ACTIVE || len == 0 || strspn(text, "0123456789*#ABCDabcd") != (size_t)len)
        status = E_INVALIDOP;
    pthread_mutex_unlock(&g_lock);
    return status;
}

/* Media: port 0 is the sound device, port call_id + 1 the call's audio while its media exists. */

EXPORT int pjsua_conf_connect(int source, int sink)
{
    int status = SUCCESS;
    pthread_mutex_lock(&g_lock);
    int ports[2] = { source, sink };
    for (int i = 0; i < 2; i++)
        if (ports[i] != 0 && (ports[i] < 1 || !valid_call(ports[i] - 1) || g_calls[ports[i] - 1].media == MEDIA_NONE))
            status = E_INVAL;
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT int pjsua_enum_snd_devs(pjmedia_snd_dev_info info[], unsigned *count)
{
    unsigned n = sizeof(SND_DEVS) / sizeof(SND_DEVS[0]);
    if (*count < n)
        n = *count;
    memcpy(info, SND_DEVS, n * sizeof(SND_DEVS[0]));
    *count = n;
    return SUCCESS;
}

EXPORT int pjsua_set_snd_dev(int capture_dev, int playback_dev)
{
    int devs = (int)(sizeof(SND_DEVS) / sizeof(SND_DEVS[0]));
    int capture_ok = capture_dev == -1 || (capture_dev >= 0 && capture_dev < devs && SND_DEVS[capture_dev].input_count > 0);
    int playback_ok = playback_dev == -1 || playback_dev == -2 || (playback_dev >= 0 && playback_dev < devs && SND_DEVS[playback_dev].output_count > 0);
    return capture_ok && playback_ok ? SUCCESS : E_AUD_INVDEV;
}

EXPORT int pjsua_set_null_snd_dev(void)
{
    return SUCCESS;
}

EXPORT int pjsua_snd_get_setting(int cap, void *pval)
{
    if (cap != CAP_INPUT_VOLUME && cap != CAP_OUTPUT_VOLUME)
        return E_AUD_INVCAP;
    *(unsigned *)pval = g_volume[cap == CAP_OUTPUT_VOLUME];
    return SUCCESS;
}

EXPORT int pjsua_snd_set_setting(int cap, const void *pval, int keep)
{
    (void)keep;
    if (cap != CAP_INPUT_VOLUME && cap != CAP_OUTPUT_VOLUME)
        return E_AUD_INVCAP;
    g_volume[cap == CAP_OUTPUT_VOLUME] = *(const unsigned *)pval;
    return SUCCESS;
}

/* Threads. */

EXPORT int pj_thread_register(const char *thread_name, void *desc, void **thread)
{
    (void)thread_name;
    if (!desc)
        return E_INVAL;
    t_registered = 1;
    if (thread)
        *thread = desc;
    return SUCCESS;
}

EXPORT int pj_thread_is_registered(void)
{
    return t_registered;
}
