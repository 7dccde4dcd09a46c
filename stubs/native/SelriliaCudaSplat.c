/* Stand-in for the native CUDA splat rasterizer (SelriliaCudaSplat). There is no GPU: it keeps copies
 * of the scenes and views handed to it, walks what it holds when a view's render event comes (the
 * LoD cut of streamed trees included), and answers its stats from that. Views hand out blank
 * textures of their size. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { float m[16]; } Matrix;
typedef struct { float x, y, z, w; } Float4;

/* The C# ViewParams, field for field. */
typedef struct {
    int view, shDegree, gammaToLinear, depthEnabled;
    float depthAlpha, p00;
    int frame, rig;
    Matrix worldToView, projGpu, rigCullVP;
    Float4 rigCenter;
    int foveated; float tanHalfFov, pad0, pad1;
    int pairView; float pairP00, pad2, pad3;
    Matrix pairWorldToView, pairProjGpu;
    int portalSide; float portalPad0, portalPad1, portalPad2;
    Float4 portalCenter, portalNormal;
} ViewParams;

#define SLOTS 256
typedef struct {
    int used, count, shStride, hasLod, uploaded, visible, side;
    float *pos, *scale, *rot, *color, *sh;
    int *childCount, *childStart;
    Matrix localToWorld;
    float revealPos[3], revealDir[3], revealTanHalf;
} Scene;
typedef struct { int used, width, height; void *color, *depth; } View;

static Scene scenes[SLOTS];
static View views[SLOTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char error[256];
static int lodBudget = 4000000, revealOnLoad = 1;
/* Since the last kcs_get_stats: renders, distinct frames, time and splats walked. */
static int renders, frames, lastFrame = -1;
static double renderMs, keys;
static float cutMs, cutSplats;
static int cutSeen;

static double now_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1e3 + t.tv_nsec / 1e6;
}

static int fail(const char *message) {
    snprintf(error, sizeof error, "%s", message);
    return 0;
}

static Scene *scene(int id) { return id > 0 && id <= SLOTS && scenes[id - 1].used ? &scenes[id - 1] : NULL; }

static void copy_range(float *dst, const float *src, int width, int start, int n) {
    if (dst && src) memcpy(dst + (size_t)start * width, src + (size_t)start * width, (size_t)n * width * sizeof(float));
}

/* The number of nodes in the cut: from the root, each node is replaced by its children, breadth
 * first, while they have arrived and the cut stays within the budget. */
static int lod_cut(const Scene *s) {
    if (s->uploaded == 0) return 0;
    int *queue = malloc(sizeof(int) * (size_t)s->uploaded), head = 0, tail = 0, cut = 1;
    queue[tail++] = 0;
    while (head < tail) {
        int node = queue[head++], n = s->childCount[node], first = s->childStart[node];
        if (n == 0 || first + n > s->uploaded || cut - 1 + n > lodBudget) continue;
        cut += n - 1;
        for (int c = 0; c < n && tail < s->uploaded; c++) queue[tail++] = first + c;
    }
    free(queue);
    return cut;
}

static void render_event(int eventId, void *data) {
    (void)eventId;
    const ViewParams *vp = data;
    double start = now_ms();
    pthread_mutex_lock(&lock);
    if (vp && vp->view > 0 && vp->view <= SLOTS && views[vp->view - 1].used) {
        for (int i = 0; i < SLOTS; i++) {
            Scene *s = &scenes[i];
            if (!s->used || !s->visible) continue;
            if (s->hasLod) {
                double cutStart = now_ms();
                int cut = lod_cut(s);
                cutMs = (float)(now_ms() - cutStart);
                cutSplats = (float)cut;
                cutSeen = 1;
                keys += cut;
            } else keys += s->uploaded;
        }
        renders++;
        if (vp->frame != lastFrame) { frames++; lastFrame = vp->frame; }
        renderMs += now_ms() - start;
    }
    pthread_mutex_unlock(&lock);
}

int kcs_init(void) { return 1; }

int kcs_get_error(char *buf, int size) {
    int n = (int)strlen(error);
    if (size > 0) snprintf(buf, (size_t)size, "%s", error);
    return n;
}

void *kcs_get_render_event_func(void) { return (void *)render_event; }
int kcs_get_event_id(void) { return 1; }
int kcs_get_params_size(void) { return (int)sizeof(ViewParams); }

static int add(int count, int shStride, int hasLod) {
    if (count <= 0 || shStride < 0) return fail("empty scene");
    for (int i = 0; i < SLOTS; i++) {
        Scene *s = &scenes[i];
        if (s->used) continue;
        memset(s, 0, sizeof *s);
        s->count = count; s->shStride = shStride; s->hasLod = hasLod; s->visible = 1;
        s->pos = malloc(sizeof(float) * 3 * (size_t)count);
        s->scale = malloc(sizeof(float) * 3 * (size_t)count);
        s->rot = malloc(sizeof(float) * 4 * (size_t)count);
        s->color = malloc(sizeof(float) * 4 * (size_t)count);
        s->sh = shStride > 0 ? malloc(sizeof(float) * (size_t)shStride * count) : NULL;
        s->childCount = calloc((size_t)count, sizeof(int));
        s->childStart = calloc((size_t)count, sizeof(int));
        if (!s->pos || !s->scale || !s->rot || !s->color || (shStride > 0 && !s->sh) || !s->childCount || !s->childStart)
            return fail("out of memory");
        s->used = 1;
        return i + 1;
    }
    return fail("too many scenes");
}

int kcs_add_scene(const float *pos, const float *scale, const float *rot, const float *color, const float *sh, int count, int shStride) {
    pthread_mutex_lock(&lock);
    int id = add(count, shStride, 0);
    Scene *s = scene(id);
    if (s) {
        copy_range(s->pos, pos, 3, 0, count);
        copy_range(s->scale, scale, 3, 0, count);
        copy_range(s->rot, rot, 4, 0, count);
        copy_range(s->color, color, 4, 0, count);
        copy_range(s->sh, sh, shStride, 0, count);
        s->uploaded = count;
    }
    pthread_mutex_unlock(&lock);
    return id;
}

int kcs_add_scene_streaming(int count, int shStride, int hasLod) {
    pthread_mutex_lock(&lock);
    int id = add(count, shStride, hasLod);
    pthread_mutex_unlock(&lock);
    return id;
}

int kcs_upload_range(int id, const float *pos, const float *scale, const float *rot, const float *color, const float *sh,
                     const int *childCount, const int *childStart, int start, int n) {
    pthread_mutex_lock(&lock);
    Scene *s = scene(id);
    int ok = s && start >= 0 && n > 0 && start + n <= s->count;
    if (ok) {
        copy_range(s->pos, pos, 3, start, n);
        copy_range(s->scale, scale, 3, start, n);
        copy_range(s->rot, rot, 4, start, n);
        copy_range(s->color, color, 4, start, n);
        copy_range(s->sh, sh, s->shStride, start, n);
        memcpy(s->childCount + start, childCount + start, sizeof(int) * (size_t)n);
        memcpy(s->childStart + start, childStart + start, sizeof(int) * (size_t)n);
        if (start + n > s->uploaded) s->uploaded = start + n;
    } else fail(s ? "range outside the scene" : "no such scene");
    pthread_mutex_unlock(&lock);
    return ok;
}

void kcs_remove_scene(int id) {
    pthread_mutex_lock(&lock);
    Scene *s = scene(id);
    if (s) {
        free(s->pos); free(s->scale); free(s->rot); free(s->color); free(s->sh); free(s->childCount); free(s->childStart);
        memset(s, 0, sizeof *s);
    }
    pthread_mutex_unlock(&lock);
}

void kcs_set_scene(int id, const Matrix *localToWorld, int visible) {
    pthread_mutex_lock(&lock);
    Scene *s = scene(id);
    if (s) { s->localToWorld = *localToWorld; s->visible = visible; }
    pthread_mutex_unlock(&lock);
}

void kcs_set_scene_side(int id, int side) {
    pthread_mutex_lock(&lock);
    Scene *s = scene(id);
    if (s) s->side = side;
    pthread_mutex_unlock(&lock);
}

void kcs_set_reveal(int on) { revealOnLoad = on; }

void kcs_set_reveal_view(int id, const float *pos, const float *dir, float tanHalf) {
    pthread_mutex_lock(&lock);
    Scene *s = scene(id);
    if (s && revealOnLoad) {
        memcpy(s->revealPos, pos, sizeof s->revealPos);
        memcpy(s->revealDir, dir, sizeof s->revealDir);
        s->revealTanHalf = tanHalf;
    }
    pthread_mutex_unlock(&lock);
}

void kcs_set_lod(int budget, float pixelAngle) { (void)pixelAngle; lodBudget = budget; }

int kcs_create_view(int width, int height, void **colorTex, void **depthTex) {
    if (width <= 0 || height <= 0) return fail("bad view size");
    pthread_mutex_lock(&lock);
    int id = 0;
    for (int i = 0; i < SLOTS && !id; i++) {
        if (views[i].used) continue;
        /* RGBA half floats and one float of depth per pixel, blank. */
        views[i] = (View){ 1, width, height, calloc((size_t)width * height, 8), calloc((size_t)width * height, 4) };
        *colorTex = views[i].color;
        *depthTex = views[i].depth;
        id = i + 1;
    }
    pthread_mutex_unlock(&lock);
    return id ? id : fail("too many views");
}

void kcs_destroy_view(int id) {
    pthread_mutex_lock(&lock);
    if (id > 0 && id <= SLOTS && views[id - 1].used) {
        free(views[id - 1].color);
        free(views[id - 1].depth);
        memset(&views[id - 1], 0, sizeof(View));
    }
    pthread_mutex_unlock(&lock);
}

/* Per frame since the last call: views, frame and render time in ms, splats walked in millions. */
int kcs_get_stats(float *stats) {
    pthread_mutex_lock(&lock);
    int any = frames > 0;
    memset(stats, 0, sizeof(float) * 13);
    if (any) {
        stats[7] = (float)renders / frames;
        stats[0] = stats[4] = (float)(renderMs / frames);
        stats[5] = (float)(renderMs / renders);
        stats[6] = (float)(keys / frames / 1e6);
        stats[11] = (float)renders;
    }
    renders = frames = 0;
    renderMs = keys = 0;
    pthread_mutex_unlock(&lock);
    return any;
}

int kcs_get_lod_stats(float *stats) {
    pthread_mutex_lock(&lock);
    stats[0] = cutMs;
    stats[1] = cutSplats;
    int seen = cutSeen;
    cutSeen = 0;
    pthread_mutex_unlock(&lock);
    return seen;
}
