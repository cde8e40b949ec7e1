/*
 * Stand-in for SIPDLL.dll, the native SIP soft-phone engine that SIPManager drives through
 * P/Invoke. No registry serves that engine, so this file exports the same entry points with the
 * same signatures and hands the work on to Debian's liblinphone. It is built as SIPDLL.dll.so,
 * the name .NET looks for on Linux, and copied next to the assemblies that run.
 *
 * liblinphone is not thread-safe: every call into it is made under one recursive lock, and one
 * thread iterates the engine. liblinphone's callbacks only queue events; the iterate thread hands
 * them to the client callback after it has released the lock, so the client may call back in.
 */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#include <linphone/core.h>
#include <mediastreamer2/mssndcard.h>

/* A native string and its length, as PJ_String in Dll_Interface. */
typedef struct {
	char *ptr;
	long slen;
} pj_str;

/* The call structure of callback types 1 and 2, as CALL_INFO in Dll_Interface. */
typedef struct {
	int id;
	pj_str call_id;
	int state;
	int media_status;
	pj_str local_info;
	pj_str remote_info;
	pj_str remote_contact;
} CALL_INFO;

/* The account to register, as Register_Info in Dll_Interface. */
typedef struct {
	pj_str id;
	pj_str realm;
	pj_str reg_uri;
	pj_str username;
	pj_str password;
	pj_str stun_uri;
	int regTimeout;
} Register_Info;

typedef void (*client_callback)(int type, void *data);

/* PJSIP_CallBack_Type, PJSIP_INV_STATE and PJSUA_CALL_MEDIA_STATUS of SIP_Layer_Enum.cs. */
enum { CB_CALL_STATE = 1, CB_MEDIA_STATE = 2, CB_REGISTRATION = 3 };
enum { INV_NULL, INV_CALLING, INV_INCOMING, INV_EARLY, INV_CONNECTING, INV_CONFIRMED, INV_DISCONNECTED };
enum { MEDIA_NONE, MEDIA_ACTIVE, MEDIA_LOCAL_HOLD, MEDIA_REMOTE_HOLD };

#define MAX_CALLS 32

/* A live call: its ID for its whole life and the state last reported for it. */
typedef struct {
	int id;
	LinphoneCall *call;
	int state;
	int media_status;
} call_slot;

/* An event waiting for the client callback. */
typedef struct event {
	int type;
	int code;
	CALL_INFO info;
	struct event *next;
} event;

static pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static LinphoneCore *g_core;
static LinphoneAccount *g_account;
static client_callback g_callback;
static pthread_t g_thread;
static volatile int g_running;
static event *g_events;
static event **g_events_tail = &g_events;
static call_slot g_calls[MAX_CALLS];
static int g_next_call_id = 1;
static int g_last_call_count;
static int g_reg_timeout = 120;
static int g_mic_muted, g_speaker_muted;
static float g_mic_gain = 1.0f, g_speaker_gain = 1.0f;

static pj_str make_str(const char *s) {
	pj_str r;
	r.ptr = strdup(s ? s : "");
	r.slen = (long)strlen(r.ptr);
	return r;
}

static pj_str make_address_str(const LinphoneAddress *address) {
	char *s = address ? linphone_address_as_string(address) : NULL;
	pj_str r = make_str(s);
	bctbx_free(s);
	return r;
}

static char *copy_str(const pj_str *s) {
	return s->ptr && s->ptr[0] ? strdup(s->ptr) : NULL;
}

static void queue_event(event *e) {
	e->next = NULL;
	*g_events_tail = e;
	g_events_tail = &e->next;
}

/* Hands the events to the client callback; called without the lock. */
static void deliver_events(event *e) {
	while (e) {
		event *next = e->next;
		if (g_callback) g_callback(e->type, e->type == CB_REGISTRATION ? (void *)&e->code : (void *)&e->info);
		free(e->info.call_id.ptr);
		free(e->info.local_info.ptr);
		free(e->info.remote_info.ptr);
		free(e->info.remote_contact.ptr);
		free(e);
		e = next;
	}
}

static event *take_events(void) {
	event *e = g_events;
	g_events = NULL;
	g_events_tail = &g_events;
	return e;
}

static call_slot *find_call(int id) {
	for (int i = 0; i < MAX_CALLS; i++)
		if (g_calls[i].id != 0 && g_calls[i].id == id) return &g_calls[i];
	return NULL;
}

/* The slot of a call, created the first time the engine shows the call. */
static call_slot *slot_of(LinphoneCall *call) {
	call_slot *slot = find_call((int)(intptr_t)linphone_call_get_user_data(call));
	if (slot) return slot;
	for (int i = 0; i < MAX_CALLS; i++) {
		if (g_calls[i].id != 0) continue;
		g_calls[i].id = g_next_call_id++;
		g_calls[i].call = linphone_call_ref(call);
		g_calls[i].state = INV_NULL;
		g_calls[i].media_status = MEDIA_NONE;
		linphone_call_set_user_data(call, (void *)(intptr_t)g_calls[i].id);
		return &g_calls[i];
	}
	return NULL;
}

static void free_slot(call_slot *slot) {
	linphone_call_set_user_data(slot->call, NULL);
	linphone_call_unref(slot->call);
	memset(slot, 0, sizeof(*slot));
}

static LinphoneCall *call_of(int id) {
	call_slot *slot = find_call(id);
	return slot ? slot->call : NULL;
}

/* Applies the mute flags and gains to a call whose streams run. */
static void apply_audio_settings(LinphoneCall *call) {
	linphone_call_set_microphone_muted(call, g_mic_muted);
	linphone_call_set_speaker_muted(call, g_speaker_muted);
	linphone_call_set_microphone_volume_gain(call, g_mic_gain);
	linphone_call_set_speaker_volume_gain(call, g_speaker_gain);
}

static void on_call_state(LinphoneCore *core, LinphoneCall *call, LinphoneCallState cstate, const char *message) {
	int state, media = MEDIA_NONE, type = CB_CALL_STATE;
	switch (cstate) {
	case LinphoneCallOutgoingInit:
	case LinphoneCallOutgoingProgress: state = INV_CALLING; break;
	case LinphoneCallOutgoingRinging:
	case LinphoneCallOutgoingEarlyMedia:
	case LinphoneCallIncomingEarlyMedia: state = INV_EARLY; break;
	case LinphoneCallIncomingReceived: state = INV_INCOMING; break;
	case LinphoneCallConnected: state = INV_CONNECTING; break;
	case LinphoneCallStreamsRunning: state = INV_CONFIRMED; media = MEDIA_ACTIVE; type = CB_MEDIA_STATE; break;
	case LinphoneCallPaused: state = INV_CONFIRMED; media = MEDIA_LOCAL_HOLD; type = CB_MEDIA_STATE; break;
	case LinphoneCallPausedByRemote: state = INV_CONFIRMED; media = MEDIA_REMOTE_HOLD; type = CB_MEDIA_STATE; break;
	case LinphoneCallEnd:
	case LinphoneCallError: state = INV_DISCONNECTED; break;
	default: return;
	}
	call_slot *slot = state == INV_DISCONNECTED ? find_call((int)(intptr_t)linphone_call_get_user_data(call)) : slot_of(call);
	if (!slot || (slot->state == state && slot->media_status == media)) return;
	slot->state = state;
	slot->media_status = media;
	if (cstate == LinphoneCallStreamsRunning) apply_audio_settings(call);

	event *e = calloc(1, sizeof(event));
	e->type = type;
	e->info.id = slot->id;
	e->info.call_id = make_str(linphone_call_log_get_call_id(linphone_call_get_call_log(call)));
	e->info.state = state;
	e->info.media_status = media;
	e->info.local_info = make_address_str(linphone_call_log_get_local_address(linphone_call_get_call_log(call)));
	e->info.remote_info = make_address_str(linphone_call_get_remote_address(call));
	e->info.remote_contact = make_str(linphone_call_get_remote_contact(call));
	queue_event(e);

	if (state == INV_DISCONNECTED) free_slot(slot);
}

static void on_registration_state(LinphoneCore *core, LinphoneAccount *account, LinphoneRegistrationState rstate, const char *message) {
	if (account != g_account) return;
	if (rstate != LinphoneRegistrationOk && rstate != LinphoneRegistrationFailed && rstate != LinphoneRegistrationCleared) return;
	int code = linphone_error_info_get_protocol_code(linphone_account_get_error_info(account));
	event *e = calloc(1, sizeof(event));
	e->type = CB_REGISTRATION;
	e->code = rstate == LinphoneRegistrationFailed || code != 0 ? code : 200;
	queue_event(e);
}

static void *iterate_thread(void *arg) {
	while (g_running) {
		pthread_mutex_lock(&g_lock);
		linphone_core_iterate(g_core);
		event *e = take_events();
		pthread_mutex_unlock(&g_lock);
		deliver_events(e);
		usleep(20000);
	}
	return NULL;
}

/* The engine's sound device at an index of SIP_getSoundDevice's order, NULL if there is none. */
static const LinphoneAudioDevice *device_at(bctbx_list_t *devices, int index) {
	return index >= 0 ? bctbx_list_nth_data(devices, index) : NULL;
}

static int select_devices(int capture, int playback) {
	bctbx_list_t *devices = linphone_core_get_extended_audio_devices(g_core);
	int ret = 0;
	if (capture >= 0) {
		const LinphoneAudioDevice *device = device_at(devices, capture);
		ret |= device ? linphone_core_set_capture_device(g_core, linphone_audio_device_get_id(device)) : -1;
	}
	if (playback >= 0) {
		const LinphoneAudioDevice *device = device_at(devices, playback);
		ret |= device ? linphone_core_set_playback_device(g_core, linphone_audio_device_get_id(device)) : -1;
	}
	bctbx_list_free_with_data(devices, (bctbx_list_free_func)linphone_audio_device_unref);
	return ret;
}

/* --add-codec keeps only the listed codecs; --no-vad turns comfort noise off. */
static void select_codecs(const char **codecs, int codec_count, int no_vad) {
	bctbx_list_t *types = linphone_core_get_audio_payload_types(g_core);
	for (bctbx_list_t *it = types; it; it = it->next) {
		LinphonePayloadType *type = it->data;
		const char *mime = linphone_payload_type_get_mime_type(type);
		int listed = codec_count == 0;
		for (int i = 0; i < codec_count; i++)
			if (strcasecmp(codecs[i], mime) == 0) listed = 1;
		if (no_vad && strcasecmp(mime, "CN") == 0) listed = 0;
		linphone_payload_type_enable(type, listed);
	}
	bctbx_list_free_with_data(types, (bctbx_list_free_func)linphone_payload_type_unref);
	if (no_vad) linphone_core_enable_generic_comfort_noise(g_core, FALSE);
}

/*
 * Starts the engine from pjsua-style arguments: --local-port N (SIP UDP port), --capture-dev=N and
 * --playback-dev=N (index in SIP_getSoundDevice's order), --add-codec=NAME, --no-vad, --ec-tail=MS
 * (echo canceller tail), --reg-timeout N (expiry when Register gives none). 0 means started.
 */
int SIP_Initialize(int argc, char **argv) {
	int port = 5060, capture = -1, playback = -1, ec_tail = 0, no_vad = 0, codec_count = 0;
	const char *codecs[16];
	for (int i = 1; i < argc; i++) {
		const char *a = argv[i];
		if (strcmp(a, "--local-port") == 0 && i + 1 < argc) port = atoi(argv[++i]);
		else if (strcmp(a, "--reg-timeout") == 0 && i + 1 < argc) g_reg_timeout = atoi(argv[++i]);
		else if (strncmp(a, "--capture-dev=", 14) == 0) capture = atoi(a + 14);
		else if (strncmp(a, "--playback-dev=", 15) == 0) playback = atoi(a + 15);
		else if (strncmp(a, "--ec-tail=", 10) == 0) ec_tail = atoi(a + 10);
		else if (strncmp(a, "--add-codec=", 12) == 0 && codec_count < 16) codecs[codec_count++] = a + 12;
		else if (strcmp(a, "--no-vad") == 0) no_vad = 1;
	}

	pthread_mutex_lock(&g_lock);
	if (g_core) {
		pthread_mutex_unlock(&g_lock);
		return -1;
	}
	linphone_logging_service_set_log_level(linphone_logging_service_get(), LinphoneLogLevelError);
	LinphoneFactory *factory = linphone_factory_get();
	LinphoneConfig *config = linphone_factory_create_config(factory, NULL);
	linphone_config_set_string(config, "storage", "uri", ":memory:");
	linphone_config_set_string(config, "storage", "call_logs_db_uri", "null");
	linphone_config_set_string(config, "storage", "zrtp_secrets_db_uri", "null");
	linphone_config_set_string(config, "sip", "bind_address", "127.0.0.1");
	linphone_config_set_string(config, "rtp", "bind_address", "127.0.0.1");
	if (ec_tail > 0) linphone_config_set_int(config, "sound", "ec_tail_len", ec_tail);
	g_core = linphone_factory_create_core_with_config_3(factory, config, NULL);
	linphone_config_unref(config);

	LinphoneCoreCbs *cbs = linphone_factory_create_core_cbs(factory);
	linphone_core_cbs_set_call_state_changed(cbs, on_call_state);
	linphone_core_cbs_set_account_registration_state_changed(cbs, on_registration_state);
	linphone_core_add_callbacks(g_core, cbs);
	linphone_core_cbs_unref(cbs);

	LinphoneTransports *transports = linphone_factory_create_transports(factory);
	linphone_transports_set_udp_port(transports, port);
	linphone_transports_set_tcp_port(transports, 0);
	linphone_transports_set_tls_port(transports, 0);
	linphone_core_set_transports(g_core, transports);
	linphone_transports_unref(transports);

	LinphoneVideoActivationPolicy *policy = linphone_factory_create_video_activation_policy(factory);
	linphone_video_activation_policy_set_automatically_initiate(policy, FALSE);
	linphone_video_activation_policy_set_automatically_accept(policy, FALSE);
	linphone_core_set_video_activation_policy(g_core, policy);
	linphone_video_activation_policy_unref(policy);
	linphone_core_set_ring(g_core, NULL);
	linphone_core_set_ringback(g_core, NULL);
	/* The device stand-in's speaker is a null sink: nothing echoes into the microphone, and the
	 * canceller only distorted the microphone's level. --ec-tail sets its tail for a real device. */
	linphone_core_enable_echo_cancellation(g_core, FALSE);
	select_codecs(codecs, codec_count, no_vad);

	int ret = select_devices(capture, playback);
	if (ret == 0) ret = linphone_core_start(g_core);
	if (ret != 0) {
		linphone_core_unref(g_core);
		g_core = NULL;
		pthread_mutex_unlock(&g_lock);
		return ret;
	}
	g_running = 1;
	pthread_create(&g_thread, NULL, iterate_thread, NULL);
	pthread_mutex_unlock(&g_lock);
	return 0;
}

/* Stops the engine; the calls end and their DISCONNECTED events are still handed on. */
int SIP_Close(void) {
	if (!g_core) return 0;
	g_running = 0;
	pthread_join(g_thread, NULL);

	pthread_mutex_lock(&g_lock);
	linphone_core_terminate_all_calls(g_core);
	for (int i = 0; i < MAX_CALLS; i++)
		if (g_calls[i].id != 0) free_slot(&g_calls[i]);
	LinphoneAccount *account = g_account;
	g_account = NULL;
	linphone_core_stop(g_core);
	linphone_core_unref(g_core);
	g_core = NULL;
	if (account) linphone_account_unref(account);
	event *e = take_events();
	pthread_mutex_unlock(&g_lock);
	deliver_events(e);
	return 0;
}

int SIP_SetClientCallBack(client_callback func) {
	g_callback = func;
	return 0;
}

/* The lock serialises every call into the engine, so there is no thread to register. */
int SIP_RegisterAccountThread(const char *name) {
	return 0;
}

/*
 * Registers id at reg_uri with username/password for any realm; the answer comes back as callback
 * type 3. A later call replaces the account. 0 once the request is under way.
 */
int SIP_Register(Register_Info *reg) {
	pthread_mutex_lock(&g_lock);
	if (!g_core) {
		pthread_mutex_unlock(&g_lock);
		return -1;
	}
	LinphoneFactory *factory = linphone_factory_get();
	char *identity = copy_str(&reg->id), *server = copy_str(&reg->reg_uri);
	char *username = copy_str(&reg->username), *password = copy_str(&reg->password);
	char *stun = copy_str(&reg->stun_uri);
	char *realm = reg->realm.ptr && strcmp(reg->realm.ptr, "*") != 0 ? copy_str(&reg->realm) : NULL;
	LinphoneAddress *identity_address = identity ? linphone_factory_create_address(factory, identity) : NULL;
	LinphoneAddress *server_address = server ? linphone_factory_create_address(factory, server) : NULL;
	int ret = -1;

	if (identity_address && server_address) {
		if (!linphone_address_get_uri_param(server_address, "transport"))
			linphone_address_set_transport(server_address, LinphoneTransportUdp);
		LinphoneAccountParams *params = g_account ? linphone_account_params_clone(linphone_account_get_params(g_account))
		                                          : linphone_core_create_account_params(g_core);
		linphone_account_params_set_identity_address(params, identity_address);
		linphone_account_params_set_server_address(params, server_address);
		linphone_account_params_set_outbound_proxy_enabled(params, TRUE);
		linphone_account_params_set_register_enabled(params, TRUE);
		linphone_account_params_set_expires(params, reg->regTimeout > 0 ? reg->regTimeout : g_reg_timeout);
		if (stun) {
			LinphoneNatPolicy *nat = linphone_core_create_nat_policy(g_core);
			linphone_nat_policy_set_stun_server(nat, stun);
			linphone_nat_policy_enable_stun(nat, TRUE);
			linphone_account_params_set_nat_policy(params, nat);
			linphone_nat_policy_unref(nat);
		}

		linphone_core_clear_all_auth_info(g_core);
		LinphoneAuthInfo *auth = linphone_factory_create_auth_info(factory, username, NULL, password, NULL, realm, NULL);
		linphone_core_add_auth_info(g_core, auth);
		linphone_auth_info_unref(auth);

		if (g_account) {
			ret = linphone_account_set_params(g_account, params);
			linphone_account_refresh_register(g_account);
		} else {
			g_account = linphone_core_create_account(g_core, params);
			ret = linphone_core_add_account(g_core, g_account);
			linphone_core_set_default_account(g_core, g_account);
		}
		linphone_account_params_unref(params);
	}
	if (identity_address) linphone_address_unref(identity_address);
	if (server_address) linphone_address_unref(server_address);
	free(identity); free(server); free(username); free(password); free(stun); free(realm);
	pthread_mutex_unlock(&g_lock);
	return ret;
}

int SIP_UnRegister(void) {
	int ret = -1;
	pthread_mutex_lock(&g_lock);
	if (g_account) {
		LinphoneAccountParams *params = linphone_account_params_clone(linphone_account_get_params(g_account));
		linphone_account_params_set_register_enabled(params, FALSE);
		ret = linphone_account_set_params(g_account, params);
		linphone_account_params_unref(params);
	}
	pthread_mutex_unlock(&g_lock);
	return ret;
}

/* Dials a SIP URI; callId gets the new call's ID. */
int SIP_CallDial(const char *number, int *callId) {
	int ret = -1;
	pthread_mutex_lock(&g_lock);
	LinphoneCall *call = g_core ? linphone_core_invite(g_core, number) : NULL;
	call_slot *slot = call ? slot_of(call) : NULL;
	if (slot) {
		*callId = slot->id;
		ret = 0;
	}
	pthread_mutex_unlock(&g_lock);
	return ret;
}

/* Runs one call operation under the lock; -1 for an ID the engine does not know. */
#define WITH_CALL(id, expr)                          \
	int ret = -1;                                    \
	pthread_mutex_lock(&g_lock);                     \
	LinphoneCall *call = call_of(id);                \
	if (call) ret = (expr);                          \
	pthread_mutex_unlock(&g_lock);                   \
	return ret;

int SIP_CallAnswer(int callId) { WITH_CALL(callId, linphone_call_accept(call)) }

int SIP_CallHangup(int callId) { WITH_CALL(callId, linphone_call_terminate(call)) }

int SIP_CallHold(int callId) { WITH_CALL(callId, linphone_call_pause(call)) }

int SIP_CallUnhold(int callId) { WITH_CALL(callId, linphone_call_resume(call)) }

int SIP_CallSendDTMF(int callId, const char *digits) { WITH_CALL(callId, linphone_call_send_dtmfs(call, digits)) }

/* Sends the call to a SIP URI (REFER). */
int SIP_CallBlindTransfer(int callId, const char *number) {
	int ret = -1;
	pthread_mutex_lock(&g_lock);
	LinphoneCall *call = call_of(callId);
	LinphoneAddress *target = call ? linphone_core_interpret_url(g_core, number) : NULL;
	if (target) {
		ret = linphone_call_transfer_to(call, target);
		linphone_address_unref(target);
	}
	pthread_mutex_unlock(&g_lock);
	return ret;
}

/* Attended transfer: the far end of the parent call is sent to the far end of the consult call. */
int SIP_CallCompleteTransfer(int parentCallId, int consultCallId) {
	int ret = -1;
	pthread_mutex_lock(&g_lock);
	LinphoneCall *parent = call_of(parentCallId), *consult = call_of(consultCallId);
	if (parent && consult) ret = linphone_call_transfer_to_another(parent, consult);
	pthread_mutex_unlock(&g_lock);
	return ret;
}

/* Joins the calls into the engine's local conference; calls already in it stay. liblinphone may
 * answer 1 for an added call. */
int SIP_CallMakeConference(int *callIds, int count) {
	int ret = 0;
	pthread_mutex_lock(&g_lock);
	for (int i = 0; i < count && ret == 0; i++) {
		LinphoneCall *call = call_of(callIds[i]);
		if (!call) ret = -1;
		else if (!linphone_call_get_conference(call) && linphone_core_add_to_conference(g_core, call) < 0) ret = -1;
	}
	pthread_mutex_unlock(&g_lock);
	return ret;
}

/* Takes the listed calls out of the conference. liblinphone answers 1 for a removed call. */
int SIP_CallLeaveConference(int *callIds, int count, int *confCalls, int confCallCount) {
	int ret = 0;
	pthread_mutex_lock(&g_lock);
	for (int i = 0; i < count && ret == 0; i++) {
		LinphoneCall *call = call_of(callIds[i]);
		if (!call) ret = -1;
		else if (linphone_call_get_conference(call) && linphone_core_remove_from_conference(g_core, call) < 0) ret = -1;
	}
	pthread_mutex_unlock(&g_lock);
	return ret;
}

int SIP_GetCallCount(void) {
	int count = 0;
	pthread_mutex_lock(&g_lock);
	for (int i = 0; i < MAX_CALLS; i++)
		if (g_calls[i].id != 0) count++;
	g_last_call_count = count;
	pthread_mutex_unlock(&g_lock);
	return count;
}

/* Fills callIds, sized by the last SIP_GetCallCount, with the live calls' IDs. */
int SIP_GetCalls(int *callIds) {
	int n = 0;
	pthread_mutex_lock(&g_lock);
	for (int i = 0; i < MAX_CALLS && n < g_last_call_count; i++)
		if (g_calls[i].id != 0) callIds[n++] = g_calls[i].id;
	pthread_mutex_unlock(&g_lock);
	return 0;
}

/* A meter's dB value as 0-100 linear. */
static int linear_level(float db) {
	double level = 100.0 * pow(10.0, db / 20.0);
	return level > 100.0 ? 100 : (int)(level + 0.5);
}

/* tx is what the speaker plays, rx what the microphone takes, on the current call. */
int SIP_GetSignalLevel(int *tx_level, int *rx_level) {
	int ret = -1;
	*tx_level = *rx_level = 0;
	pthread_mutex_lock(&g_lock);
	LinphoneCall *call = g_core ? linphone_core_get_current_call(g_core) : NULL;
	if (call) {
		*tx_level = linear_level(linphone_call_get_play_volume(call));
		*rx_level = linear_level(linphone_call_get_record_volume(call));
		ret = 0;
	}
	pthread_mutex_unlock(&g_lock);
	return ret;
}

/* Sets a flag or gain and applies it to every call whose streams run. */
static void set_audio_setting(int *flag, int flag_value, float *gain, float gain_value) {
	pthread_mutex_lock(&g_lock);
	if (flag) *flag = flag_value;
	if (gain) *gain = gain_value;
	for (int i = 0; i < MAX_CALLS; i++)
		if (g_calls[i].id != 0 && g_calls[i].state == INV_CONFIRMED) apply_audio_settings(g_calls[i].call);
	pthread_mutex_unlock(&g_lock);
}

int SIP_MuteMic(int enable) {
	set_audio_setting(&g_mic_muted, enable != 0, NULL, 0);
	return 0;
}

int SIP_MuteSpeaker(int enable) {
	set_audio_setting(&g_speaker_muted, enable != 0, NULL, 0);
	return 0;
}

/* Gains are linear factors: 1.0 leaves the level as it is, 0 is silent. */
void SIP_SetSpeakerGainLevel(float level) {
	set_audio_setting(NULL, 0, &g_speaker_gain, level);
}

void SIP_SetMicGainLevel(float level) {
	set_audio_setting(NULL, 0, &g_mic_gain, level);
}

int SIP_getSoundDevicesCount(void) {
	pthread_mutex_lock(&g_lock);
	bctbx_list_t *devices = g_core ? linphone_core_get_extended_audio_devices(g_core) : NULL;
	int count = (int)bctbx_list_size(devices);
	bctbx_list_free_with_data(devices, (bctbx_list_free_func)linphone_audio_device_unref);
	pthread_mutex_unlock(&g_lock);
	return count;
}

/* The device's name (at most 63 bytes), channel counts (0 where it cannot record or play), rate. */
void SIP_getSoundDevice(int index, char *namebuf, unsigned *iCount, unsigned *oCount, unsigned *sRate) {
	*iCount = *oCount = *sRate = 0;
	namebuf[0] = '\0';
	pthread_mutex_lock(&g_lock);
	bctbx_list_t *devices = g_core ? linphone_core_get_extended_audio_devices(g_core) : NULL;
	const LinphoneAudioDevice *device = device_at(devices, index);
	if (device) {
		const char *id = linphone_audio_device_get_id(device);
		strncat(namebuf, id, 63);
		*iCount = linphone_audio_device_has_capability(device, LinphoneAudioDeviceCapabilityRecord) ? 1 : 0;
		*oCount = linphone_audio_device_has_capability(device, LinphoneAudioDeviceCapabilityPlay) ? 1 : 0;
		MSSndCard *card = ms_snd_card_manager_get_card(ms_factory_get_snd_card_manager(linphone_core_get_ms_factory(g_core)), id);
		int rate = card ? ms_snd_card_get_preferred_sample_rate(card) : 0;
		*sRate = rate > 0 ? (unsigned)rate : 8000; /* PCMU's rate where the card names none */
	}
	bctbx_list_free_with_data(devices, (bctbx_list_free_func)linphone_audio_device_unref);
	pthread_mutex_unlock(&g_lock);
}
