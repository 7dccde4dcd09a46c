/* Stand-in for controller.exe, the streaming controller the player starts for each slot as
 * `controller.exe --config PATH`. From the [kycontroller] table of that TOML it takes
 * external_worker_pipe and port, then serves the pipe (an abstract Unix socket named by the pipe
 * string) to one plugin at a time and the TCP port to one headset at a time, passing lines on:
 * `client-connected IP:PORT`, `client-disconnected IP:PORT` and the headset's `input ...` lines to
 * the plugin, the plugin's `frame ...` lines to the headset. A second headset is told `busy`. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <signal.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

/* A connection and the start of a line it has not finished yet. */
typedef struct { int fd; size_t have; char buf[4096]; } Conn;

/* A peer that falls behind loses lines rather than stalling the loop. */
static void tell(int fd, const char *event, const char *peer) {
    char line[128];
    int n = snprintf(line, sizeof line, "%s %s\n", event, peer);
    if (fd >= 0) send(fd, line, (size_t)n, MSG_NOSIGNAL | MSG_DONTWAIT);
}

/* Reads what `from` sent and passes each whole line starting with `prefix` to `to`; 0 at its end. */
static int relay(Conn *from, const char *prefix, int to) {
    ssize_t got = recv(from->fd, from->buf + from->have, sizeof from->buf - from->have, 0);
    if (got <= 0) return 0;
    from->have += (size_t)got;
    char *line = from->buf, *end;
    for (; (end = memchr(line, '\n', (size_t)(from->buf + from->have - line))); line = end + 1)
        if (to >= 0 && !strncmp(line, prefix, strlen(prefix)))
            send(to, line, (size_t)(end + 1 - line), MSG_NOSIGNAL | MSG_DONTWAIT);
    from->have -= (size_t)(line - from->buf);
    memmove(from->buf, line, from->have);
    if (from->have == sizeof from->buf) from->have = 0; /* a line too long is dropped */
    return 1;
}

/* The text of a TOML basic string, escapes undone; 0 when the value is not one. */
static int basic_string(const char *v, char *out, size_t size) {
    size_t n = 0;
    if (*v++ != '"') return 0;
    for (; *v && *v != '"'; v++) {
        char c = *v;
        if (c == '\\') {
            c = *++v; /* \\ and \" stand for themselves */
            if (c == 'n') c = '\n';
            else if (c == 't') c = '\t';
            else if (!c) return 0;
        }
        if (n + 1 >= size) return 0;
        out[n++] = c;
    }
    out[n] = 0;
    return *v == '"';
}

int main(int argc, char **argv) {
    prctl(PR_SET_PDEATHSIG, SIGTERM);
    if (argc != 3 || strcmp(argv[1], "--config")) {
        fprintf(stderr, "usage: controller.exe --config PATH\n");
        return 1;
    }
    FILE *f = fopen(argv[2], "r");
    if (!f) {
        fprintf(stderr, "controller: cannot read %s\n", argv[2]);
        return 1;
    }
    char line[1024], table[128] = "", key[64], pipe[108] = "";
    long port = 0;
    while (fgets(line, sizeof line, f)) {
        int at = 0;
        if (sscanf(line, " [%127[^]]]", table) == 1 || strcmp(table, "kycontroller")) continue;
        if (sscanf(line, " %63[A-Za-z0-9_-] =%n", key, &at) != 1 || !at) continue;
        if (!strcmp(key, "port")) port = strtol(line + at, NULL, 10);
        else if (!strcmp(key, "external_worker_pipe") && !basic_string(line + at + strspn(line + at, " \t"), pipe, sizeof pipe)) {
            fprintf(stderr, "controller: external_worker_pipe is not a string of at most 107 bytes\n");
            return 1;
        }
    }
    fclose(f);
    if (!*pipe || port < 1 || port > 65535) {
        fprintf(stderr, "controller: %s needs external_worker_pipe and port in [kycontroller]\n", argv[2]);
        return 1;
    }

    struct sockaddr_un pipeAddress = { .sun_family = AF_UNIX };
    memcpy(pipeAddress.sun_path + 1, pipe, strlen(pipe));
    struct sockaddr_in tcpAddress = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port), .sin_addr.s_addr = htonl(INADDR_ANY) };
    int one = 1, pipeFd = socket(AF_UNIX, SOCK_STREAM, 0), tcpFd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(tcpFd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    /* One pipe instance: no plugin is accepted while one is connected, and the next waits in a
     * backlog of one, so WaitNamedPipe times out (busy) beyond that. */
    if (bind(pipeFd, (struct sockaddr *)&pipeAddress, (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + strlen(pipe)))
        || listen(pipeFd, 0) || bind(tcpFd, (struct sockaddr *)&tcpAddress, sizeof tcpAddress) || listen(tcpFd, 8)) {
        perror("controller");
        return 1;
    }
    setvbuf(stdout, NULL, _IOLBF, 0);
    printf("controller: pipe %s, port %ld\n", pipe, port);

    Conn plugin = { .fd = -1 }, client = { .fd = -1 };
    char peer[64] = "";
    for (;;) {
        /* The pipe is listened to only while no plugin is connected. */
        struct pollfd p[4] = { { plugin.fd < 0 ? pipeFd : -1, POLLIN, 0 }, { tcpFd, POLLIN, 0 },
                               { plugin.fd, POLLIN, 0 }, { client.fd, POLLIN, 0 } };
        if (poll(p, 4, -1) < 0) continue;
        if (p[0].revents && (plugin.fd = accept(pipeFd, NULL, NULL)) >= 0) {
            plugin.have = 0;
            printf("controller: plugin connected\n");
            if (client.fd >= 0) tell(plugin.fd, "client-connected", peer);
        }
        struct sockaddr_in from;
        socklen_t size = sizeof from;
        int fd = p[1].revents ? accept(tcpFd, (struct sockaddr *)&from, &size) : -1;
        if (fd >= 0) {
            char who[64];
            snprintf(who, sizeof who, "%s:%d", inet_ntoa(from.sin_addr), ntohs(from.sin_port));
            if (client.fd >= 0) {
                send(fd, "busy\n", 5, MSG_NOSIGNAL | MSG_DONTWAIT);
                close(fd);
                printf("controller: client %s refused, busy with %s\n", who, peer);
            } else {
                client = (Conn){ .fd = fd };
                strcpy(peer, who);
                printf("controller: client %s connected\n", peer);
                tell(plugin.fd, "client-connected", peer);
            }
        }
        if (p[2].revents && !relay(&plugin, "frame ", client.fd)) {
            close(plugin.fd);
            plugin.fd = -1;
            printf("controller: plugin gone\n");
        }
        if (p[3].revents && !relay(&client, "input ", plugin.fd)) {
            close(client.fd);
            client.fd = -1;
            printf("controller: client %s disconnected\n", peer);
            tell(plugin.fd, "client-disconnected", peer);
        }
    }
}
