/* Stand-in for the kernel32 calls the player makes (built as libkernel32.so and kernel32.dll, the
 * names .NET probes for "kernel32" and "kernel32.dll"). Libraries load through dlopen. A named pipe
 * is an abstract Unix socket named by the whole pipe string, so WaitNamedPipe tries to connect to
 * it. A job object only records its limit flags: the controller dies with its parent by itself. */
#include <dlfcn.h>
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <sys/un.h>
#include <unistd.h>

void *LoadLibrary(const char *path) { return dlopen(path, RTLD_NOW | RTLD_LOCAL); }
void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
int FreeLibrary(void *module) { return dlclose(module) == 0; }
int SetDllDirectory(const char *path) { (void)path; return 1; }

/* Waits up to timeoutMs (0: the default 50 ms, ~0: forever) for the pipe to take a connection. */
int WaitNamedPipe(const uint16_t *name, uint32_t timeoutMs) {
    struct sockaddr_un a = { .sun_family = AF_UNIX };
    size_t n = 1; /* sun_path[0] = 0: the abstract namespace */
    for (; *name; name++) {
        /* UTF-16 to UTF-8 */
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n + len > sizeof a.sun_path) { errno = 123; return 0; } /* ERROR_INVALID_NAME */
        for (int i = len - 1; i > 0; i--, c >>= 6) a.sun_path[n + i] = (char)(0x80 | (c & 0x3F));
        a.sun_path[n] = (char)((const uint8_t[]){ 0, 0, 0xC0, 0xE0, 0xF0 }[len] | c);
        n += len;
    }
    uint32_t ms = timeoutMs == 0 ? 50 : timeoutMs == UINT32_MAX ? 0 : timeoutMs;
    struct timeval wait = { ms / 1000, ms % 1000 * 1000 };
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    /* A full backlog makes connect wait up to the send timeout, then fail with EAGAIN. */
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &wait, sizeof wait);
    int ok = connect(fd, (struct sockaddr *)&a, (socklen_t)(offsetof(struct sockaddr_un, sun_path) + n)) == 0;
    int error = errno;
    close(fd);
    /* ERROR_SEM_TIMEOUT while every instance is busy, else ERROR_FILE_NOT_FOUND */
    if (!ok) errno = error == EAGAIN || error == ETIMEDOUT ? 121 : 2;
    return ok;
}

typedef struct { uint32_t limitFlags; } Job;

void *CreateJobObject(void *attributes, const uint16_t *name) { (void)attributes; (void)name; return calloc(1, sizeof(Job)); }

/* Class 9 is the extended limit information; its basic limit flags sit at offset 16. */
int SetInformationJobObject(Job *job, int infoClass, const void *info, int size) {
    if (!job || infoClass != 9 || size < 20) return 0;
    job->limitFlags = *(const uint32_t *)((const char *)info + 16);
    return 1;
}

int AssignProcessToJobObject(Job *job, void *process) { return job && process; }
