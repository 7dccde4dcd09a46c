/* Stand-in for kyclient (libkyclient.so), the headset's native streaming client. Credentials and
 * configs are plain heap objects that keep what they are given; a function that receives one
 * takes it over (the caller frees none of them). A client connects over TCP, on its own thread, to
 * the controller's port (the controller stand-in has one port: the streamer port when set, else
 * 8080) and raises ControlPlaneConnected or ControlPlaneConnectFailed. Once streaming is started
 * it raises StreamingStarted, counts the controller's `frame PTS W H` lines each second, logs a gap
 * in the PTS sequence as "Missing packet A to B" (warn) and raises StreamerPipelineEvent when the
 * video size is first known or changes. The controller's `busy` answer or its closing the
 * connection raises DataPlaneClosed; the caller stopping a stream (stop_streaming, disconnect,
 * unref) closes the connection and raises StreamingStopped. There is no TLS and no login here: the
 * token and the fingerprint are kept and logged as set, never sent or checked. Events are raised
 * on the client's thread; log lines go to the kyclient_set_log_cb callback from any thread. */
#define _GNU_SOURCE /* pipe2 */
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define DEFAULT_PORT 8080
#define CONNECT_TIMEOUT_MS 5000
#define MAX_VIDEOS 8

/* The C# LogLevel and EventType. */
enum { LOG_ERROR, LOG_WARN, LOG_INFO, LOG_DEBUG, LOG_TRACE };
enum {
    CONTROL_PLANE_CONNECTED, CONTROL_PLANE_CONNECT_FAILED, AUTHENTICATION_REQUIRED, DATA_PLANE_CONNECT_FAILED,
    DATA_PLANE_CLOSED, RECONNECTING, RECONNECTED, RECONNECTION_FAILED, STOPPED, DISPLAY_LIST_UPDATED,
    INPUT_SERVICE_CONNECTED, INPUT_SERVICE_DISCONNECTED, STREAMING_STARTED, STREAMING_START_FAILED,
    STREAMING_STOPPED, STREAMER_PIPELINE_EVENT, AUDIO_VOLUME_CHANGED, AUDIO_MUTE_CHANGED, BITRATE_CHANGED,
};
/* Return codes: 0 is success. */
enum { OK, BAD_ARGUMENT, BAD_STATE, NO_RESOURCES };

static const char *videoProtocols[] = { "Reliable", "GopStream", "Unreliable", "UnreliableFec" };
static const char *audioProtocols[] = { "Reliable", "Unreliable", "UnreliableFec" };

typedef struct { int jwt; char *user, *password, *token; } Credentials;
typedef struct {
    char *host, *fingerprint;
    uint16_t port, streamerPort;
    Credentials *credentials;
} ConnectConfig;
typedef struct { int video, audio; } Protocol;
typedef struct { uint64_t hwnd; } WindowHandle;
typedef struct { WindowHandle *window; } PlayerConfig;
typedef struct { uint32_t displayId; PlayerConfig *player; } VideoConfig;
typedef struct {
    Protocol *protocol;
    uint32_t bitrate; /* bit/s, 0 for the server's choice */
    VideoConfig *videos[MAX_VIDEOS];
    int videoCount;
} SessionConfig;

typedef struct { int type; } Event;
typedef struct { void (*on_event)(const Event *ev, void *userdata); void *userdata; } EventHandler;

/* What the client's thread is told to do when woken. */
enum { RUN, STOP_STREAMING, DISCONNECT };
enum { NOT_STREAMING, STARTING, STREAMING };

typedef struct {
    ConnectConfig *config;
    bool metrics;
    pthread_mutex_t lock;
    EventHandler handler;
    SessionConfig *session;
    int wake[2];       /* a byte written to wake[1] wakes the thread's poll */
    pthread_t thread;
    bool running;      /* a thread was started and not joined yet */
    bool ended;        /* that thread has returned */
    bool connected;    /* the thread holds an open connection */
    int stop, streaming;
} Client;

/* ---- logging ---- */

static pthread_mutex_t logLock = PTHREAD_MUTEX_INITIALIZER;
static void (*logCallback)(int level, const char *target, const char *line, void *userdata);
static void *logUserdata;

static void say(int level, const char *format, ...) {
    char line[512];
    va_list args;
    va_start(args, format);
    vsnprintf(line, sizeof line, format, args);
    va_end(args);
    /* Held during the call, so a callback replaced by kyclient_set_log_cb is not called after. */
    pthread_mutex_lock(&logLock);
    if (logCallback) logCallback(level, "kyclient", line, logUserdata);
    pthread_mutex_unlock(&logLock);
}

void kyclient_set_log_cb(void (*cb)(int level, const char *target, const char *line, void *userdata), void *userdata) {
    pthread_mutex_lock(&logLock);
    logCallback = cb;
    logUserdata = userdata;
    pthread_mutex_unlock(&logLock);
}

/* No TLS is spoken here, so there is nothing to set up. */
void kyclient_init_crypto(void) { say(LOG_DEBUG, "crypto: nothing to initialize (no TLS in this client)"); }

/* ---- credentials and connect config ---- */

static char *copy(const char *s) { return s ? strdup(s) : NULL; }

static void credentials_free(Credentials *c) {
    if (!c) return;
    free(c->user);
    free(c->password);
    free(c->token);
    free(c);
}

Credentials *kyclient_auth_credentials_new_basic(const char *username, const char *password) {
    if (!username || !password) return NULL;
    Credentials *c = calloc(1, sizeof *c);
    if (!c) return NULL;
    c->user = copy(username);
    c->password = copy(password);
    say(LOG_INFO, "credentials: Basic login set for user \"%s\"", username);
    return c;
}

Credentials *kyclient_auth_credentials_new_jwt(const char *token) {
    if (!token || !*token) return NULL;
    Credentials *c = calloc(1, sizeof *c);
    if (!c) return NULL;
    c->jwt = 1;
    c->token = copy(token);
    say(LOG_INFO, "credentials: JWT token set (%zu bytes)", strlen(token));
    return c;
}

/* Takes over the credentials, which may be NULL. */
int kyclient_connect_config_default(const char *host, Credentials *credentials, ConnectConfig **out_config) {
    if (out_config) *out_config = NULL;
    if (!host || !*host || !out_config) {
        credentials_free(credentials);
        return BAD_ARGUMENT;
    }
    ConnectConfig *c = calloc(1, sizeof *c);
    if (!c || !(c->host = copy(host))) {
        free(c);
        credentials_free(credentials);
        return NO_RESOURCES;
    }
    c->port = DEFAULT_PORT;
    c->credentials = credentials;
    *out_config = c;
    return OK;
}

/* "sha256:" and 32 colon-separated hex pairs, as the caller provisions it. */
int kyclient_connect_config_set_tls_fingerprint(ConnectConfig *config, const char *fingerprint) {
    if (!config || !fingerprint) return BAD_ARGUMENT;
    const char *p = fingerprint;
    int ok = !strncmp(p, "sha256:", 7), pairs = 0;
    for (p += 7; ok && *p; pairs++) {
        ok = pairs < 32 && strchr("0123456789abcdefABCDEF", p[0]) && p[0] && p[1] && strchr("0123456789abcdefABCDEF", p[1]);
        if (!ok) break;
        p += 2;
        if (*p == ':' && p[1]) p++;
        else ok = !*p;
    }
    if (!ok || pairs != 32) {
        say(LOG_ERROR, "invalid TLS fingerprint \"%s\" (expected sha256: and 32 colon-separated hex pairs)", fingerprint);
        return BAD_ARGUMENT;
    }
    free(config->fingerprint);
    config->fingerprint = copy(fingerprint);
    say(LOG_INFO, "connect config: TLS fingerprint set (%s)", fingerprint);
    return OK;
}

void kyclient_connect_config_set_streamer_port(ConnectConfig *config, uint16_t port) {
    if (config) config->streamerPort = port;
}

static void connect_config_free(ConnectConfig *c) {
    if (!c) return;
    free(c->host);
    free(c->fingerprint);
    credentials_free(c->credentials);
    free(c);
}

/* ---- streaming configs ---- */

Protocol *kyclient_streaming_protocol_kymux(int video_protocol, int audio_protocol) {
    if (video_protocol < 0 || video_protocol > 3 || audio_protocol < 0 || audio_protocol > 2) return NULL;
    Protocol *p = malloc(sizeof *p);
    if (p) *p = (Protocol){ video_protocol, audio_protocol };
    return p;
}

static void player_free(PlayerConfig *p) {
    if (!p) return;
    free(p->window);
    free(p);
}

static void video_free(VideoConfig *v) {
    if (!v) return;
    player_free(v->player);
    free(v);
}

static void session_free(SessionConfig *s) {
    if (!s) return;
    free(s->protocol);
    for (int i = 0; i < s->videoCount; i++) video_free(s->videos[i]);
    free(s);
}

/* Takes over the protocol. */
int kyclient_streaming_session_config_default(Protocol *protocol, SessionConfig **out_config) {
    if (out_config) *out_config = NULL;
    if (!protocol || !out_config) {
        free(protocol);
        return BAD_ARGUMENT;
    }
    SessionConfig *s = calloc(1, sizeof *s);
    if (!s) {
        free(protocol);
        return NO_RESOURCES;
    }
    s->protocol = protocol;
    *out_config = s;
    return OK;
}

void kyclient_streaming_session_config_set_bitrate(SessionConfig *config, uint32_t bitrate) {
    if (config) config->bitrate = bitrate;
}

WindowHandle *kyclient_windowshandle_from_hwnd(uint64_t hwnd) {
    WindowHandle *w = malloc(sizeof *w);
    if (w) w->hwnd = hwnd;
    return w;
}

/* Takes over the window handle; NULL plays without a window. */
int kyclient_video_player_config_default(WindowHandle *window_handle, PlayerConfig **out_config) {
    if (out_config) *out_config = NULL;
    PlayerConfig *p = out_config ? malloc(sizeof *p) : NULL;
    if (!p) {
        free(window_handle);
        return out_config ? NO_RESOURCES : BAD_ARGUMENT;
    }
    p->window = window_handle;
    *out_config = p;
    return OK;
}

/* Takes over the player config. */
int kyclient_video_session_config_default(uint32_t display_id, PlayerConfig *player, VideoConfig **out_config) {
    if (out_config) *out_config = NULL;
    VideoConfig *v = player && out_config ? malloc(sizeof *v) : NULL;
    if (!v) {
        player_free(player);
        return !player || !out_config ? BAD_ARGUMENT : NO_RESOURCES;
    }
    *v = (VideoConfig){ display_id, player };
    *out_config = v;
    return OK;
}

/* Takes over the video config. */
void kyclient_streaming_session_config_add_video(SessionConfig *config, VideoConfig *video) {
    if (!video) return;
    if (!config || config->videoCount == MAX_VIDEOS) {
        say(LOG_WARN, "streaming config: video for display %u dropped", video->displayId);
        video_free(video);
        return;
    }
    config->videos[config->videoCount++] = video;
}

/* ---- the client ---- */

static double now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static uint16_t port_of(const Client *c) { return c->config->streamerPort ? c->config->streamerPort : c->config->port; }

static void raise_event(Client *c, int type) {
    pthread_mutex_lock(&c->lock);
    EventHandler h = c->handler;
    pthread_mutex_unlock(&c->lock);
    Event ev = { type };
    if (h.on_event) h.on_event(&ev, h.userdata);
}

static void drain(int fd) {
    char b[64];
    while (read(fd, b, sizeof b) > 0) {}
}

static int stop_of(Client *c) {
    pthread_mutex_lock(&c->lock);
    int stop = c->stop;
    pthread_mutex_unlock(&c->lock);
    return stop;
}

/* A TCP connection to host:port, or -1 (errno set; ECANCELED when told to stop meanwhile). */
static int dial(Client *c) {
    char service[8];
    snprintf(service, sizeof service, "%u", port_of(c));
    struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM }, *list, *a;
    int rc = getaddrinfo(c->config->host, service, &hints, &list);
    if (rc) {
        say(LOG_WARN, "cannot resolve %s: %s", c->config->host, gai_strerror(rc));
        errno = EHOSTUNREACH;
        return -1;
    }
    int fd = -1, error = ECONNREFUSED;
    for (a = list; a && fd < 0; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype | SOCK_CLOEXEC | SOCK_NONBLOCK, a->ai_protocol);
        if (fd < 0) continue;
        if (connect(fd, a->ai_addr, a->ai_addrlen) != 0) {
            error = errno;
            /* Waits for the outcome, the timeout or the caller's stop. */
            for (double end = now() + CONNECT_TIMEOUT_MS / 1e3; error == EINPROGRESS;) {
                struct pollfd p[2] = { { fd, POLLOUT, 0 }, { c->wake[0], POLLIN, 0 } };
                int left = (int)((end - now()) * 1000), n = left > 0 ? poll(p, 2, left) : 0;
                socklen_t size = sizeof error;
                if (n < 0 && errno == EINTR) continue;
                if (n < 0) error = errno;
                else if (n == 0) error = ETIMEDOUT;
                else if (stop_of(c)) error = ECANCELED;
                else if (p[1].revents) drain(c->wake[0]);
                else if (getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &size) != 0) error = errno;
            }
            if (error) {
                close(fd);
                fd = -1;
                if (error == ECANCELED) break;
            }
        }
    }
    freeaddrinfo(list);
    if (fd >= 0) fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) & ~O_NONBLOCK);
    else errno = error;
    return fd;
}

/* Frames counted in the current one-second window, and the PTS sequence. */
typedef struct {
    double since;
    uint32_t frames, lost, w, h;
    long long last;
    int haveLast;
} Counter;

static void count_frame(Client *c, Counter *k, long long pts, uint32_t w, uint32_t h) {
    if (k->haveLast && pts > k->last + 1) {
        say(LOG_WARN, "Missing packet %lld to %lld", k->last + 1, pts - 1);
        k->lost += (uint32_t)(pts - 1 - k->last);
    } else if (k->haveLast && pts <= k->last)
        say(LOG_DEBUG, "video sequence restarts at %lld (after %lld)", pts, k->last);
    k->last = pts;
    k->haveLast = 1;
    k->frames++;
    if (w != k->w || h != k->h) {
        say(LOG_INFO, "video pipeline: %ux%u%s", w, h, k->w ? " (size changed)" : "");
        k->w = w;
        k->h = h;
        raise_event(c, STREAMER_PIPELINE_EVENT);
    }
}

/* Logs the window's count once a second has passed. */
static void window(Counter *k, double t) {
    if (t - k->since < 1.0) return;
    if (k->frames || k->lost)
        say(LOG_INFO, "video: %u frames in %.1f s (%.1f fps, %ux%u), %u lost", k->frames, t - k->since,
            k->frames / (t - k->since), k->w, k->h, k->lost);
    k->since = t;
    k->frames = k->lost = 0;
}

/* The client's thread: connects, then reads the controller's lines until the connection ends or it
 * is told to stop. */
static void serve(Client *c) {
    const char *host = c->config->host;
    uint16_t port = port_of(c);
    int fd = dial(c);
    if (fd < 0) {
        int error = errno;
        if (error == ECANCELED || stop_of(c)) return; /* the caller gave up on it */
        say(LOG_WARN, "cannot connect to %s:%u: %s", host, port, strerror(error));
        raise_event(c, CONTROL_PLANE_CONNECT_FAILED);
        return;
    }
    pthread_mutex_lock(&c->lock);
    int stop = c->stop;
    c->connected = !stop;
    pthread_mutex_unlock(&c->lock);
    if (stop) {
        close(fd);
        return;
    }
    say(LOG_INFO, "connected to %s:%u", host, port);
    raise_event(c, CONTROL_PLANE_CONNECTED);

    char buf[4096];
    size_t have = 0;
    Counter k = { 0 };
    int closedBy = 0; /* why the loop ended: DATA_PLANE_CLOSED, or the caller's stop */
    while (!closedBy) {
        pthread_mutex_lock(&c->lock);
        stop = c->stop;
        int streaming = c->streaming, started = 0;
        if (!stop && streaming == STARTING) c->streaming = streaming = STREAMING, started = 1;
        pthread_mutex_unlock(&c->lock);
        if (stop) {
            closedBy = stop;
            break;
        }
        double t = now();
        if (started) {
            SessionConfig *s = c->session;
            char rate[32] = "auto";
            if (s->bitrate) snprintf(rate, sizeof rate, "%g Mbit/s", s->bitrate / 1e6);
            say(LOG_INFO, "streaming: kymux video %s, audio %s, bitrate %s, %d video(s)%s",
                videoProtocols[s->protocol->video], audioProtocols[s->protocol->audio], rate, s->videoCount,
                s->videoCount ? "" : " (audio only)");
            k = (Counter){ .since = t };
            raise_event(c, STREAMING_STARTED);
        }
        if (streaming == STREAMING) window(&k, t);

        struct pollfd p[2] = { { fd, POLLIN, 0 }, { c->wake[0], POLLIN, 0 } };
        int timeout = streaming == STREAMING ? (int)((k.since + 1.0 - t) * 1000) + 1 : -1;
        if (poll(p, 2, timeout < 0 ? 0 : timeout) < 0 && errno != EINTR) {
            say(LOG_ERROR, "poll: %s", strerror(errno));
            closedBy = DATA_PLANE_CLOSED;
            break;
        }
        if (p[1].revents) drain(c->wake[0]);
        if (!p[0].revents) continue;
        ssize_t got = recv(fd, buf + have, sizeof buf - 1 - have, 0);
        if (got <= 0) {
            if (got < 0 && errno == EINTR) continue;
            say(LOG_WARN, "connection to %s:%u closed by the controller", host, port);
            closedBy = DATA_PLANE_CLOSED;
            break;
        }
        have += (size_t)got;
        buf[have] = 0;
        char *line = buf, *end;
        for (; !closedBy && (end = strchr(line, '\n')); line = end + 1) {
            *end = 0;
            long long pts;
            uint32_t w, h;
            if (!strcmp(line, "busy")) {
                say(LOG_WARN, "controller at %s:%u is busy with another headset", host, port);
                closedBy = DATA_PLANE_CLOSED;
            } else if (sscanf(line, "frame %lld %u %u", &pts, &w, &h) == 3) {
                if (streaming == STREAMING) count_frame(c, &k, pts, w, h);
            } else say(LOG_DEBUG, "ignored line from the controller: %.80s", line);
        }
        have -= (size_t)(line - buf);
        memmove(buf, line, have);
        if (have == sizeof buf - 1) have = 0; /* a line too long is dropped */
    }
    close(fd);
    pthread_mutex_lock(&c->lock);
    int wasStreaming = c->streaming == STREAMING;
    c->connected = false;
    c->streaming = NOT_STREAMING;
    pthread_mutex_unlock(&c->lock);
    if (closedBy == DATA_PLANE_CLOSED) raise_event(c, DATA_PLANE_CLOSED);
    else {
        say(LOG_INFO, "disconnected from %s:%u%s", host, port, wasStreaming ? ", streaming stopped" : "");
        if (wasStreaming) raise_event(c, STREAMING_STOPPED);
    }
}

static void *run(void *arg) {
    Client *c = arg;
    serve(c);
    pthread_mutex_lock(&c->lock);
    c->ended = true;
    pthread_mutex_unlock(&c->lock);
    return NULL;
}

/* Tells the thread to end with `how` and waits for it. Not from the client's own thread (an event
 * handler): that one is only told, and ends after the handler returns. */
static void finish(Client *c, int how) {
    pthread_mutex_lock(&c->lock);
    int running = c->running, self = running && pthread_equal(c->thread, pthread_self());
    if (running && !c->stop) c->stop = how;
    pthread_mutex_unlock(&c->lock);
    if (!running) return;
    if (write(c->wake[1], "x", 1) < 0) {} /* the pipe may be full: a wake is pending then */
    if (self) return;
    pthread_join(c->thread, NULL);
    pthread_mutex_lock(&c->lock);
    c->running = c->ended = false;
    c->stop = RUN;
    pthread_mutex_unlock(&c->lock);
}

/* Takes over the config. */
Client *kyclient_client_new(ConnectConfig *connect_config, bool metrics) {
    if (!connect_config) return NULL;
    Client *c = calloc(1, sizeof *c);
    if (!c || pipe2(c->wake, O_CLOEXEC | O_NONBLOCK) != 0) {
        free(c);
        connect_config_free(connect_config);
        return NULL;
    }
    c->config = connect_config;
    c->metrics = metrics;
    pthread_mutex_init(&c->lock, NULL);
    Credentials *cr = connect_config->credentials;
    say(LOG_INFO, "client for %s:%u (%s, %s)", connect_config->host, port_of(c),
        !cr ? "no credentials" : cr->jwt ? "JWT token set" : "Basic login set",
        connect_config->fingerprint ? "TLS fingerprint set" : "TLS defaults");
    return c;
}

int kyclient_client_set_event_handler(Client *client, EventHandler handler) {
    if (!client) return BAD_ARGUMENT;
    pthread_mutex_lock(&client->lock);
    client->handler = handler;
    pthread_mutex_unlock(&client->lock);
    return OK;
}

int kyclient_event_get_type(const Event *ev) { return ev ? ev->type : -1; }

/* Starts connecting and returns: the outcome comes as an event. */
int kyclient_client_connect(Client *client) {
    if (!client) return BAD_ARGUMENT;
    pthread_mutex_lock(&client->lock);
    int ended = client->running && client->ended;
    pthread_mutex_unlock(&client->lock);
    /* A thread that ended by itself (connection lost or failed) is joined first. */
    if (ended) finish(client, DISCONNECT);
    pthread_mutex_lock(&client->lock);
    int rc = OK;
    if (client->running) rc = BAD_STATE; /* connecting or connected already */
    else {
        drain(client->wake[0]);
        client->stop = RUN;
        client->streaming = NOT_STREAMING;
        if (pthread_create(&client->thread, NULL, run, client) != 0) rc = NO_RESOURCES;
        else client->running = true;
    }
    pthread_mutex_unlock(&client->lock);
    if (rc == OK) say(LOG_INFO, "connecting to %s:%u", client->config->host, port_of(client));
    else say(LOG_WARN, "connect: %s", rc == BAD_STATE ? "connecting or connected already" : "no thread");
    return rc;
}

/* Takes over the session config. Needs a connection; StreamingStarted follows. */
int kyclient_client_start_streaming(Client *client, SessionConfig *session_config) {
    if (!client || !session_config) {
        session_free(session_config);
        return BAD_ARGUMENT;
    }
    pthread_mutex_lock(&client->lock);
    const char *why = !client->connected || client->stop ? "not connected"
        : client->streaming != NOT_STREAMING ? "streaming already" : NULL;
    int rc = why ? BAD_STATE : OK;
    if (rc == OK) {
        session_free(client->session);
        client->session = session_config;
        client->streaming = STARTING;
    }
    pthread_mutex_unlock(&client->lock);
    if (rc != OK) {
        session_free(session_config);
        say(LOG_WARN, "start streaming: %s", why);
        return rc;
    }
    if (write(client->wake[1], "s", 1) < 0) {}
    return OK;
}

/* The controller streams to whoever is connected, so stopping closes the connection. */
int kyclient_client_stop_streaming(Client *client) {
    if (!client) return BAD_ARGUMENT;
    pthread_mutex_lock(&client->lock);
    int streaming = client->connected && client->streaming != NOT_STREAMING;
    pthread_mutex_unlock(&client->lock);
    if (!streaming) return BAD_STATE;
    finish(client, STOP_STREAMING);
    return OK;
}

int kyclient_client_disconnect(Client *client) {
    if (!client) return BAD_ARGUMENT;
    finish(client, DISCONNECT);
    return OK;
}

/* Not from an event handler: the client's thread must have ended before it is freed. */
void kyclient_client_unref(Client *client) {
    if (!client) return;
    finish(client, DISCONNECT);
    close(client->wake[0]);
    close(client->wake[1]);
    pthread_mutex_destroy(&client->lock);
    session_free(client->session);
    connect_config_free(client->config);
    free(client);
}
