/* Stand-in for the vendor's native live-streaming SDK (NativeSDK) and its cloud, which cannot be had
 * here. It exports the functions valrolia.Rvs_Streamer calls, keeps every callback and setting it is
 * given, and answers a login at once as if the cloud had accepted it. Media written to it is dropped:
 * nothing leaves this process. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*login_cb)(int state, unsigned int progress, int err);
typedef void (*vcollect_cb)(unsigned int cam, unsigned int stream, unsigned int video_type, int flag);
typedef void (*acollect_cb)(unsigned int mic, int flag);
typedef void (*fn)(void);
typedef int (*notify_cb)(int type, unsigned int status);

typedef struct { login_cb login; fn update_cid, name_change, user_change, session, watch, beep, alarm_rec; notify_cb notify; } streamer_callback;
typedef struct { vcollect_cb video_flag; acollect_cb audio_flag; fn key_frame, get_yuv, get_jpeg; } av_callback;
typedef struct { unsigned int video_type, quality, width, height, bitrate, framerate, iframe_interval; } stream_info;
typedef struct { unsigned int audio_type, sample_rate, channel, depth; } mic_info;
typedef struct { unsigned int ptz, torch, rotate, stream_mode, definition; } camera_capacity;
typedef struct { unsigned int run, record, time_zone, echo, wlan, sound, object, face, behavior, vibration; } capacity;
typedef struct { fn audio, video; } rev_callback;
typedef struct { fn callbacks[16]; } cmd_callback;
typedef struct { fn start, stop, alarm_out, buzzer; } motion_callback;
/* ST_RVS_STREAMER_DETECT_SETTING and ST_RVS_STREAMER_TIMERECORD_SETTING: a schedule and one value */
typedef struct { uint32_t seq; int32_t enable; char res[3]; uint32_t start, end, week_flag, value; } schedule;

enum { MOTION, SOUND, BEHAVIOR, RECORD, SCHEDULE_KINDS, MAX_CAMERAS = 8, MAX_SCHEDULES = 32 };

static struct {
    char work_path[512], cache_path[512], app_version[64], company_id[128], app_id[128], symbol[128];
    char record_path[512], device_name[256], user_name[128], password[128];
    uint64_t cid;
    capacity capacity;
    streamer_callback callback;
    av_callback av;
    rev_callback rev;
    cmd_callback cmd;
    motion_callback motion;
    fn disk_info, audio_detect, motion_switch, record_settings, jpg_merge;
    fn face[3], object[3], object_status, behavior[3], gif[4], encoder[3];
    unsigned int camera_count, stream_count, mic_count, record_inited;
    stream_info stream;
    camera_capacity camera;
    mic_info mic;
    unsigned int sound_detect_flag, sound_detect_db, behavior_detect_flag, memory_push_flag;
    unsigned int schedule_count[SCHEDULE_KINDS][MAX_CAMERAS];
    schedule schedules[SCHEDULE_KINDS][MAX_CAMERAS][MAX_SCHEDULES];
} sdk;

static void copy(char *dst, size_t size, const char *src) {
    if (src) { strncpy(dst, src, size - 1); dst[size - 1] = 0; } else dst[0] = 0;
}

int Rvs_Streamer_Init(const char *work, const char *cache, const char *version, const char *company_id,
                      const char *company_key, const char *app_id, const char *license, const char *symbol) {
    (void)company_key; (void)license;
    copy(sdk.work_path, sizeof sdk.work_path, work);
    copy(sdk.cache_path, sizeof sdk.cache_path, cache);
    copy(sdk.app_version, sizeof sdk.app_version, version);
    copy(sdk.company_id, sizeof sdk.company_id, company_id);
    copy(sdk.app_id, sizeof sdk.app_id, app_id);
    copy(sdk.symbol, sizeof sdk.symbol, symbol);
    return 0;
}

int Rvs_Streamer_SetCapacity(const capacity *c) { sdk.capacity = *c; return 0; }
int Rvs_Streamer_SetCallback(streamer_callback c) { sdk.callback = c; return 0; }
uint64_t Rvs_Streamer_GetCID(void) { return sdk.cid; }

/* The first login gives the device a CID; the answer comes at once: connected, 100 %, no error,
 * then the cloud tells the push switch (EN_RVS_NTF_PUSH_SWITCH) as last set. */
int Rvs_Streamer_Login(void) {
    if (sdk.cid == 0) {
        srand((unsigned int)time(NULL));
        sdk.cid = 1000000000ULL + (uint64_t)(rand() % 900000000);
    }
    if (sdk.callback.login) sdk.callback.login(2, 100, 0);
    if (sdk.callback.notify) sdk.callback.notify(0, sdk.memory_push_flag);
    return 0;
}

int Rvs_Streamer_SetDeviceName(const char *name) { copy(sdk.device_name, sizeof sdk.device_name, name); return 0; }
int Rvs_Streamer_GetDeviceName(const char **name) { *name = sdk.device_name; return 0; }
int Rvs_Streamer_SetUserNameAndPwd(const char *user, const char *pwd) {
    copy(sdk.user_name, sizeof sdk.user_name, user);
    copy(sdk.password, sizeof sdk.password, pwd);
    return 0;
}
int Rvs_Streamer_GetUserNameAndPwd(const char **user, const char **pwd) { *user = sdk.user_name; *pwd = sdk.password; return 0; }
int Rvs_Streamer_SetRecordPath(const char *path) { copy(sdk.record_path, sizeof sdk.record_path, path); return 0; }
int Rvs_Streamer_Media_InitRecord(void) { sdk.record_inited = 1; return 0; }

int Rvs_Streamer_Media_SetOnUsrGetDiskInfCallback(fn f) { sdk.disk_info = f; return 0; }
int Rvs_Streamer_Media_SetAudioDetectCallback(fn f) { sdk.audio_detect = f; return 0; }
int Rvs_Streamer_Media_SetRevCallback(const rev_callback *c) { sdk.rev = *c; return 0; }
unsigned int Rvs_Streamer_Cmd_SetCallback(const cmd_callback *c) { sdk.cmd = *c; return 0; }
int Rvs_Streamer_SetFaceFuns(fn create, fn process, fn destroy) {
    sdk.face[0] = create; sdk.face[1] = process; sdk.face[2] = destroy; return 0;
}
int Rvs_Streamer_SetObjectDetectFuns(fn create, fn process, fn destroy) {
    sdk.object[0] = create; sdk.object[1] = process; sdk.object[2] = destroy; return 0;
}
int Rvs_Streamer_SetObjectDetectStatusFuns(fn notify) { sdk.object_status = notify; return 0; }
int Rvs_Streamer_SetBehaviorDetectFuns(fn create, fn process, fn destroy) {
    sdk.behavior[0] = create; sdk.behavior[1] = process; sdk.behavior[2] = destroy; return 0;
}
int Rvs_Streamer_SetJpgMergeFuns(fn merge) { sdk.jpg_merge = merge; return 0; }
int Rvs_Streamer_SetGifObjectFuns(fn create, fn write, fn get_data, fn destroy) {
    sdk.gif[0] = create; sdk.gif[1] = write; sdk.gif[2] = get_data; sdk.gif[3] = destroy; return 0;
}
int Rvs_Streamer_Media_SetMotionDetectSwitchCallback(fn f) { sdk.motion_switch = f; return 0; }
int Rvs_Streamer_SetMediaMotionStatusFuns(motion_callback c) { sdk.motion = c; return 0; }
int Rvs_Streamer_Media_SetRecordSettingsCallback(fn f) { sdk.record_settings = f; return 0; }

int Rvs_Streamer_Media_SetCameraCount(unsigned int count) { sdk.camera_count = count; return 0; }
int Rvs_Streamer_Media_SetCameraStreamCount(int cam, unsigned int count) { (void)cam; sdk.stream_count = count; return 0; }
int Rvs_Streamer_Media_SetCameraStreamProperty(unsigned int cam, unsigned int stream, const stream_info *info) {
    (void)cam; (void)stream; sdk.stream = *info; return 0;
}
int Rvs_Streamer_Media_ChangeCameraStreamProperty(unsigned int cam, unsigned int stream, const stream_info *info) {
    (void)cam; (void)stream; sdk.stream = *info; return 0;
}
int Rvs_Streamer_Media_SetCameraCapacity(unsigned int cam, const camera_capacity *c) { (void)cam; sdk.camera = *c; return 0; }
int Rvs_Streamer_Media_SetMicCount(unsigned int count) { sdk.mic_count = count; return 0; }
int Rvs_Streamer_Media_SetMicProperty(unsigned int mic, const mic_info *info) { (void)mic; sdk.mic = *info; return 0; }
int Rvs_Streamer_Media_SetAVCallback(const av_callback *c) { sdk.av = *c; return 0; }
int Rvs_Streamer_Media_SetVideoEncoderCallback(fn create, fn encode, fn destroy) {
    sdk.encoder[0] = create; sdk.encoder[1] = encode; sdk.encoder[2] = destroy; return 0;
}

/* Collection opens for what was set up: a camera's callback is told the stream's video type, a mic's its mic. */
int Rvs_Streamer_Media_Start(void) {
    if (sdk.camera_count && sdk.av.video_flag) sdk.av.video_flag(0, 0, sdk.stream.video_type, 1);
    if (sdk.mic_count && sdk.av.audio_flag) sdk.av.audio_flag(0, 1);
    return 0;
}

int Add(int a, int b) { return a + b; }
uint32_t Rvs_Streamer_GetSymbol(const char **symbol) { *symbol = sdk.symbol; return 0; }

/* Logging out ends the login: the callback is told it is disconnected. */
int Rvs_Streamer_Logout(void) {
    if (sdk.callback.login) sdk.callback.login(3, 0, 0);
    return 0;
}

/* There is no cloud to send media, custom data or notices to: what is written is taken and dropped. */
int Rvs_Streamer_Media_WriteVideoData(uint32_t cam, uint32_t stream, const uint8_t *data, uint32_t len,
                                      uint32_t timestamp, int key_frame) {
    (void)cam; (void)stream; (void)data; (void)len; (void)timestamp; (void)key_frame; return 0;
}
int Rvs_Streamer_Media_WriteRawData(uint32_t cam, uint32_t stream, const uint8_t *data, uint32_t len, uint32_t timestamp) {
    (void)cam; (void)stream; (void)data; (void)len; (void)timestamp; return 0;
}
int Rvs_Streamer_Media_WriteAudioData(uint32_t mic, const uint8_t *data, uint32_t len, uint32_t timestamp) {
    (void)mic; (void)data; (void)len; (void)timestamp; return 0;
}
int Rvs_Streamer_Media_AddWatermark(uint32_t cam, uint32_t stream, const uint8_t *format) {
    (void)cam; (void)stream; (void)format; return 0;
}
uint32_t Rvs_Streamer_Cmd_SendCustomData(uint64_t cid, const char *data, uint32_t len) { (void)cid; (void)data; (void)len; return 0; }
int Rvs_Streamer_PushEgrNotice(void) { return 0; }
int Rvs_Streamer_ClearHistoryRecord(void) { return 0; }
int Rvs_Streamer_SetOsVersion(const char *version) { (void)version; return 0; }
int Rvs_Streamer_SetDeviceAbility(int ability) { (void)ability; return 0; }

/* No value-added service and no notice attachments here. */
int Rvs_BHaveService(int type) { (void)type; return 0; }
int Rvs_Streamer_Cmd_GetAttachmentPath(const char *notice_id, const char **path) { (void)notice_id; (void)path; return -1; }

int Rvs_SysSetMemoryPushFlag(uint32_t flag) { sdk.memory_push_flag = flag; return 0; }
uint32_t Rvs_SysGetMemoryPushFlag(void) { return sdk.memory_push_flag; }
int Rvs_Streamer_SetSoundDetectFlag(uint32_t flag) { sdk.sound_detect_flag = flag; return 0; }
int Rvs_Streamer_GetSoundDetectFlag(uint32_t *flag) { *flag = sdk.sound_detect_flag; return 0; }
int Rvs_Streamer_SetSoundDetectDb(uint32_t db) { sdk.sound_detect_db = db; return 0; }
int Rvs_Streamer_GetSoundDetectDb(uint32_t *db) { *db = sdk.sound_detect_db; return 0; }
int Rvs_Streamer_SetBehaviorDetectFlag(uint32_t flag) { sdk.behavior_detect_flag = flag; return 0; }
int Rvs_Streamer_GetBehaviorDetectFlag(uint32_t *flag) { *flag = sdk.behavior_detect_flag; return 0; }

/* Each camera keeps the schedules last set for it, up to the stand-in's room. */
static int set_schedules(int kind, uint32_t cam, uint32_t count, const schedule *values) {
    if (cam >= MAX_CAMERAS || count > MAX_SCHEDULES) return -1;
    sdk.schedule_count[kind][cam] = count;
    if (count) memcpy(sdk.schedules[kind][cam], values, count * sizeof(schedule));
    return 0;
}
static int get_schedules(int kind, uint32_t cam, uint32_t *count, schedule *values) {
    *count = cam < MAX_CAMERAS ? sdk.schedule_count[kind][cam] : 0;
    if (*count && values) memcpy(values, sdk.schedules[kind][cam], *count * sizeof(schedule));
    return 0;
}
int Rvs_Streamer_Media_SetMotionDetectSettings(uint32_t cam, uint32_t count, const schedule *v) { return set_schedules(MOTION, cam, count, v); }
int Rvs_Streamer_Media_GetMotionDetectSettings(uint32_t cam, uint32_t *count, schedule *v) { return get_schedules(MOTION, cam, count, v); }
int Rvs_Streamer_Media_SetSoundDetectSettings(uint32_t cam, uint32_t count, const schedule *v) { return set_schedules(SOUND, cam, count, v); }
int Rvs_Streamer_Media_GetSoundDetectSettings(uint32_t cam, uint32_t *count, schedule *v) { return get_schedules(SOUND, cam, count, v); }
int Rvs_Streamer_Media_SetBehaviorDetectSettings(uint32_t cam, uint32_t count, const schedule *v) { return set_schedules(BEHAVIOR, cam, count, v); }
int Rvs_Streamer_Media_GetBehaviorDetectSettings(uint32_t cam, uint32_t *count, schedule *v) { return get_schedules(BEHAVIOR, cam, count, v); }
int Rvs_Streamer_Media_SetScheduleRecordSettings(uint32_t cam, uint32_t count, const schedule *v) { return set_schedules(RECORD, cam, count, v); }
int Rvs_Streamer_Media_GetScheduleRecordSettings(int32_t cam, int32_t *count, schedule *v) {
    return get_schedules(RECORD, (uint32_t)cam, (uint32_t *)count, v);
}

/* Exit and free: the stand-in forgets its device, settings and callbacks. */
int Rvs_Streamer_Destroy(void) { memset(&sdk, 0, sizeof sdk); return 0; }
