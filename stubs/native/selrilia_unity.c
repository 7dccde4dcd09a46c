/* Stand-in for selrilia_unity.dll, the native streaming plugin. It holds up to 8 sessions (one per
 * player slot), each connected to its controller's pipe, an abstract Unix socket named by the pipe
 * string. There is no GPU and no encoder: the render event counts the queued frames and, while a
 * headset is connected, sends the controller a `frame PTS W H` line for each. The controller's
 * `client-connected`/`client-disconnected` lines move the session's state, its `input` lines become
 * the input events polled by the player. The non-session calls act on session 0. */
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

#define SESSIONS 8
#define EVENT_ID 0x5E1
#define QUEUE 256

/* The C# VideoState. */
enum { NOT_STARTED, CONNECTING, CONNECTED, STREAMING, FAILED, STOPPING };
static const char *stateNames[] = { "NotStarted", "Connecting", "Connected", "Streaming", "Error", "Stopping" };

/* The C# SelriliaInputEvent, field for field. */
typedef struct {
    uint32_t eventType, key, scancode, button, pressed, displayId;
    float x, y, dx, dy, wheelDeltaX, wheelDeltaY;
    uint32_t unicodeCodepoint;
} InputEvent;

typedef struct {
    int state, fd, hasTexture, pending;
    char addr[108];
    pthread_t thread;
    int64_t next, pts;
    uint32_t displayW, displayH, frameW, frameH, bitrate;
    /* Since the last stats line: frames, their raw bytes, and when the first came. */
    uint32_t frames;
    double bytes, since;
} Session;

static Session sessions[SESSIONS];
static InputEvent queue[QUEUE];
static uint32_t queued;
/* Guards everything above and below; the log callback is called with it held. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char error[256], encoder[8] = "hevc";
static void (*logCallback)(int level, const char *msg, uint32_t len);

static void say(int level, const char *format, ...) {
    char line[512];
    va_list args;
    va_start(args, format);
    int n = vsnprintf(line, sizeof line, format, args);
    va_end(args);
    if (logCallback) logCallback(level, line, (uint32_t)(n < (int)sizeof line ? n : (int)sizeof line - 1));
}

/* The text selrilia_get_error returns; -1 for the caller to return. */
static int fail(const char *format, ...) {
    va_list args;
    va_start(args, format);
    vsnprintf(error, sizeof error, format, args);
    va_end(args);
    return -1;
}

static Session *session(uint32_t s) { return s < SESSIONS ? &sessions[s] : NULL; }
static int active(const Session *x) { return x && x->state >= CONNECTING && x->state <= STREAMING; }

static int state_of(Session *x) {
    pthread_mutex_lock(&lock);
    int state = x->state;
    pthread_mutex_unlock(&lock);
    return state;
}

static double now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* One line from the controller. */
static void handle(Session *x, const char *line) {
    char peer[64];
    InputEvent e = { 0 };
    pthread_mutex_lock(&lock);
    int index = (int)(x - sessions);
    if (x->state == STOPPING) {
    } else if (sscanf(line, "client-connected %63s", peer) == 1) {
        x->state = STREAMING;
        say(2, "session %d: client %s connected, streaming", index, peer);
    } else if (sscanf(line, "client-disconnected %63s", peer) == 1) {
        x->state = CONNECTED;
        say(2, "session %d: client %s gone", index, peer);
    } else if (sscanf(line, "input key %u %u", &e.scancode, &e.pressed) == 2) e.eventType = 1;
    else if (sscanf(line, "input char %u", &e.unicodeCodepoint) == 1) e.eventType = 2;
    else if (sscanf(line, "input pos %f %f", &e.x, &e.y) == 2) e.eventType = 3;
    else if (sscanf(line, "input move %f %f", &e.dx, &e.dy) == 2) e.eventType = 4;
    else if (sscanf(line, "input button %u %u", &e.button, &e.pressed) == 2) e.eventType = 5;
    else if (sscanf(line, "input wheel %f %f", &e.wheelDeltaX, &e.wheelDeltaY) == 2) e.eventType = 6;
    if (e.eventType && queued < QUEUE) queue[queued++] = e;
    pthread_mutex_unlock(&lock);
}

/* A session's thread: connects to the pipe, retrying every 100 ms, then reads the controller. */
static void *run(void *arg) {
    Session *x = arg;
    struct sockaddr_un a = { .sun_family = AF_UNIX };
    size_t n = strlen(x->addr);
    memcpy(a.sun_path + 1, x->addr, n);
    int fd = -1;
    while (fd < 0 && state_of(x) == CONNECTING) {
        fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        if (connect(fd, (struct sockaddr *)&a, (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + n)) != 0) {
            close(fd);
            fd = -1;
            usleep(100000);
        }
    }
    pthread_mutex_lock(&lock);
    int index = (int)(x - sessions), connected = x->state == CONNECTING;
    if (connected) {
        x->fd = fd;
        x->state = CONNECTED;
        say(2, "session %d: connected to %s (%s, %ux%u)", index, x->addr, encoder, x->displayW, x->displayH);
    } else if (fd >= 0) close(fd);
    pthread_mutex_unlock(&lock);
    if (!connected) return NULL;

    char buf[4096];
    size_t have = 0;
    ssize_t got;
    while ((got = recv(fd, buf + have, sizeof buf - 1 - have, 0)) > 0) {
        have += (size_t)got;
        buf[have] = 0;
        char *line = buf, *end;
        for (; (end = strchr(line, '\n')); line = end + 1) {
            *end = 0;
            handle(x, line);
        }
        have -= (size_t)(line - buf);
        memmove(buf, line, have);
        if (have == sizeof buf - 1) have = 0; /* a line too long is dropped */
    }
    pthread_mutex_lock(&lock);
    if (x->state != STOPPING) {
        x->state = FAILED;
        fail("session %d: controller gone", index);
        say(4, "session %d: controller gone", index);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* "Encodes" the pending frame: counts it and, while a headset watches, sends its line to the
 * controller. Every 5 s of frames, logs the count. Called with the lock held. */
static void encode(Session *x) {
    if (!x->pending) return;
    x->pending = 0;
    double t = now();
    if (x->frames && t - x->since >= 5.0) {
        char rate[32] = "auto";
        if (x->bitrate) snprintf(rate, sizeof rate, "%g Mbit/s", x->bitrate / 1e6);
        say(2, "session %d (%s): %u frames of %ux%u in %.1f s, bitrate %s, %.0f MB raw", (int)(x - sessions),
            stateNames[x->state], x->frames, x->frameW, x->frameH, t - x->since, rate, x->bytes / 1e6);
        x->frames = 0;
        x->bytes = 0;
    }
    if (!x->frames) x->since = t;
    x->frames++;
    x->bytes += 4.0 * x->frameW * x->frameH;
    if (x->state == STREAMING) {
        char line[64];
        int n = snprintf(line, sizeof line, "frame %lld %u %u\n", (long long)x->pts, x->frameW, x->frameH);
        /* A controller that falls behind loses frames rather than stalling the render thread. */
        send(x->fd, line, (size_t)n, MSG_NOSIGNAL | MSG_DONTWAIT);
    }
}

static void render_event(int eventId) {
    if (eventId != EVENT_ID) return;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < SESSIONS; i++) encode(&sessions[i]);
    pthread_mutex_unlock(&lock);
}

int selrilia_session_init_d3d12(uint32_t s, void *texture, void *unityInterfaces) {
    (void)unityInterfaces; /* NULL here: there is no graphics device */
    pthread_mutex_lock(&lock);
    Session *x = session(s);
    int rc = !x ? fail("no session %u", s) : !texture ? fail("session %u: no texture", s) : 0;
    if (rc == 0) x->hasTexture = 1;
    pthread_mutex_unlock(&lock);
    return rc;
}

int selrilia_session_set_display_resolution(uint32_t s, uint32_t width, uint32_t height) {
    pthread_mutex_lock(&lock);
    Session *x = session(s);
    int rc = x ? 0 : fail("no session %u", s);
    if (x) {
        x->displayW = width;
        x->displayH = height;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int selrilia_session_init(uint32_t s, const char *addr) {
    pthread_mutex_lock(&lock);
    Session *x = session(s);
    int rc = !x ? fail("no session %u", s)
        : !addr || !*addr || strlen(addr) >= sizeof x->addr ? fail("session %u: bad pipe address", s)
        : x->state != NOT_STARTED ? fail("session %u is started already", s) : 0;
    if (rc == 0) {
        strcpy(x->addr, addr);
        x->state = CONNECTING;
        x->fd = -1;
        x->next = x->pending = x->frames = 0;
        if (pthread_create(&x->thread, NULL, run, x) != 0) {
            x->state = NOT_STARTED;
            rc = fail("session %u: no thread", s);
        }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

void selrilia_session_destroy(uint32_t s) {
    Session *x = session(s);
    if (!x) return;
    pthread_mutex_lock(&lock);
    int started = x->state != NOT_STARTED;
    if (started) {
        x->state = STOPPING;
        if (x->fd >= 0) shutdown(x->fd, SHUT_RDWR);
    }
    pthread_mutex_unlock(&lock);
    if (!started) return;
    pthread_join(x->thread, NULL);
    pthread_mutex_lock(&lock);
    if (x->fd >= 0) close(x->fd);
    x->fd = -1;
    x->state = NOT_STARTED;
    say(2, "session %u stopped", s);
    pthread_mutex_unlock(&lock);
}

int64_t selrilia_session_video_frame_begin(uint32_t s) {
    pthread_mutex_lock(&lock);
    Session *x = session(s);
    int64_t frame = active(x) ? x->next++ : -1;
    pthread_mutex_unlock(&lock);
    return frame;
}

void selrilia_session_queue_d3d12_frame(uint32_t s, void *texture, uint32_t width, uint32_t height, int64_t pts) {
    pthread_mutex_lock(&lock);
    Session *x = session(s);
    if (active(x) && x->hasTexture && texture) {
        x->pending = 1;
        x->frameW = width;
        x->frameH = height;
        x->pts = pts;
    }
    pthread_mutex_unlock(&lock);
}

int selrilia_session_get_state(uint32_t s) { Session *x = session(s); return x ? state_of(x) : NOT_STARTED; }

int selrilia_session_set_bitrate(uint32_t s, uint32_t bits) {
    pthread_mutex_lock(&lock);
    Session *x = session(s);
    int rc = x ? 0 : fail("no session %u", s);
    if (x && x->bitrate != bits) {
        x->bitrate = bits;
        if (bits) say(2, "session %u: bitrate %g Mbit/s", s, bits / 1e6);
        else say(2, "session %u: bitrate auto", s);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* For the host's `show` alone: bits/s, 0 for auto. */
int selrilia_session_get_bitrate(uint32_t s) {
    pthread_mutex_lock(&lock);
    Session *x = session(s);
    int bits = x ? (int)x->bitrate : -1;
    pthread_mutex_unlock(&lock);
    return bits;
}

int selrilia_set_encoder(const char *name) {
    pthread_mutex_lock(&lock);
    int rc = 0;
    if (name && (!strncasecmp(name, "hevc", 4) || !strncasecmp(name, "h264", 4))) {
        snprintf(encoder, sizeof encoder, "%s", (name[1] | 0x20) == 'e' ? "hevc" : "h264");
        say(2, "encoder %s", encoder);
    } else rc = fail("unknown encoder %s", name ? name : "(none)");
    pthread_mutex_unlock(&lock);
    return rc;
}

int selrilia_set_display_resolution(uint32_t width, uint32_t height) {
    return selrilia_session_set_display_resolution(0, width, height);
}
int selrilia_init(const char *addr) { return selrilia_session_init(0, addr); }
void selrilia_destroy(void) { selrilia_session_destroy(0); }
int selrilia_get_state(void) { return selrilia_session_get_state(0); }
int selrilia_init_d3d12(void *texture, void *unityInterfaces) {
    return selrilia_session_init_d3d12(0, texture, unityInterfaces);
}
int selrilia_init_d3d11(void *texture) { return selrilia_session_init_d3d12(0, texture, NULL); }
int64_t selrilia_video_frame_begin(void) { return selrilia_session_video_frame_begin(0); }
void selrilia_queue_d3d12_frame(void *texture, uint32_t width, uint32_t height, int64_t pts) {
    selrilia_session_queue_d3d12_frame(0, texture, width, height, pts);
}
void selrilia_queue_d3d11_frame(void *texture, uint32_t width, uint32_t height, int64_t pts) {
    selrilia_session_queue_d3d12_frame(0, texture, width, height, pts);
}
void *selrilia_get_render_event_func(void) { return (void *)render_event; }
int selrilia_get_d3d12_render_event_id(void) { return EVENT_ID; }

/* The CPU path: the queued frame of session 0 is read back and encoded now. */
void selrilia_video_frame_readback(int64_t pts) {
    pthread_mutex_lock(&lock);
    sessions[0].pts = pts;
    encode(&sessions[0]);
    pthread_mutex_unlock(&lock);
}

/* A frame in memory (BGRA), encoded now on session 0. */
int selrilia_submit_video_with_pts(const void *data, uint32_t len, uint32_t width, uint32_t height, int64_t pts) {
    pthread_mutex_lock(&lock);
    Session *x = &sessions[0];
    int rc = !active(x) ? fail("session 0 is not started")
        : !data || len < 4ull * width * height ? fail("video frame of %u bytes for %ux%u", len, width, height) : 0;
    if (rc == 0) {
        x->pending = 1;
        x->frameW = width;
        x->frameH = height;
        x->pts = pts < 0 ? x->next++ : pts;
        encode(x);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int selrilia_submit_video(const void *data, uint32_t len, uint32_t width, uint32_t height) {
    return selrilia_submit_video_with_pts(data, len, width, height, -1);
}

/* No audio goes to the headset: the samples are only checked. */
int selrilia_submit_audio(const float *data, uint32_t frames, uint32_t channels, uint32_t sampleRate) {
    pthread_mutex_lock(&lock);
    int rc = !active(&sessions[0]) ? fail("session 0 is not started")
        : !data || !frames || !channels || !sampleRate ? fail("bad audio buffer") : 0;
    pthread_mutex_unlock(&lock);
    return rc;
}

int selrilia_poll_input_events(InputEvent *out, uint32_t max) {
    pthread_mutex_lock(&lock);
    uint32_t n = queued < max ? queued : max;
    memcpy(out, queue, n * sizeof *queue);
    memmove(queue, queue + n, (queued - n) * sizeof *queue);
    queued -= n;
    pthread_mutex_unlock(&lock);
    return (int)n;
}

int selrilia_get_error(char *buf, uint32_t size) {
    pthread_mutex_lock(&lock);
    uint32_t n = (uint32_t)strlen(error);
    if (n >= size) n = size ? size - 1 : 0;
    if (size) {
        memcpy(buf, error, n);
        buf[n] = 0;
    }
    pthread_mutex_unlock(&lock);
    return (int)n;
}

void selrilia_set_log_callback(void (*cb)(int level, const char *msg, uint32_t len)) {
    pthread_mutex_lock(&lock);
    logCallback = cb;
    pthread_mutex_unlock(&lock);
}
