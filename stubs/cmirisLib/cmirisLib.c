/*
 * Stand-in for the iris camera's native driver library (cmirisLib), which can't be had here.
 * It exports the functions that dalledex's CaltanorIris calls, with the C signatures that the
 * managed declarations in cmirislibDotNet.cs read as written, and plays one camera:
 * - The camera is plugged while the file named by CMIRIS_DEVICE exists (its first line is the
 *   serial number); with CMIRIS_DEVICE unset one camera is plugged from the start.
 * - After caltanor_startCapture a preview frame (Gray8, 640x480 per eye, left then right) comes
 *   about every 100 ms in a free slot of the caller's buffer. The chosen eyes are detected after
 *   a few frames; in AUTO and FAST_AUTO mode their images are selected a few frames later, in any
 *   mode at the next frame after caltanor_forceCapture.
 * Return codes of the read functions: 0 event, -1 timeout, -2 cancelled.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EYE_W 640
#define EYE_H 480
#define IMAGE_BYTES (EYE_W * EYE_H)
#define FRAME_BYTES (2 * IMAGE_BYTES)
#define MAX_SLOTS 16
#define QUEUE_MAX 64
#define DETECT_AFTER 3 /* frames without detection */
#define SELECT_AFTER 3 /* frames of detection before an automatic selection */

enum { DEVICE_ARRIVAL = 5, DEVICE_REMOVAL = 6 };
enum { PREVIEW_FRAME_INFO = 0, CAPTURE_DONE = 1, IRIS_IMAGES_SELECTED = 3 };
enum { MODE_AUTO = 0, MODE_MANUAL = 1, MODE_FAST_AUTO = 2 };

typedef struct { char serialNumber[32]; } CALTANOR_DEVICE_INFO;

typedef struct {
    int event;
    char model[32], hardwareRev[32], firmwareRev[32], serialNumber[32];
} CALTANOR_DM_EVENT;

typedef struct { /* ValriTra.IrisImage */
    void *pixels;
    int32_t width, height, imageLength;
    uint16_t imageFormat;
    int16_t rotation;
    uint16_t expectedIrisDiameter;
    uint8_t eye, quality, bppPerColor;
} IRIS_IMAGE;

typedef struct {
    int event;
    void *frame;
    int32_t frameWidth, frameHeight, frameLength, detectedEyes;
    char feedback[64];
    int32_t numImages;
    IRIS_IMAGE images[2];
} CALTANOR_EVENT;

typedef struct {
    pthread_mutex_t mu;
    pthread_cond_t cv;
    pthread_t worker;
    int quit;
    int reported, dmCancel;           /* plugging as last reported by caltanor_readDMEvent */
    char serial[32];
    int open, mode, whichEye;
    unsigned char *buf;
    int slots, slotTaken[MAX_SLOTS];
    int capturing, frameNo, detectedFor, force;
    CALTANOR_EVENT queue[QUEUE_MAX];
    int qHead, qCount, evCancel;
} CMIRIS;

static void deadline_after(struct timespec *ts, int ms) {
    clock_gettime(CLOCK_REALTIME, ts);
    ts->tv_sec += ms / 1000;
    ts->tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts->tv_nsec >= 1000000000L) { ts->tv_sec++; ts->tv_nsec -= 1000000000L; }
}

static int passed(const struct timespec *ts) {
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return now.tv_sec > ts->tv_sec || (now.tv_sec == ts->tv_sec && now.tv_nsec >= ts->tv_nsec);
}

/* Calls take (under the lock) until it gives an event (0), the read is cancelled (-2) or the
 * timeout in ms passes (-1; timeout < 0: no timeout), waking at least every 100 ms. */
static int read_until(CMIRIS *h, int *cancel, int (*take)(CMIRIS *, void *), void *e, int timeout) {
    struct timespec end, step;
    int rc;
    deadline_after(&end, timeout < 0 ? 0 : timeout);
    pthread_mutex_lock(&h->mu);
    for (;;) {
        if (*cancel) { *cancel = 0; rc = -2; break; }
        if (take(h, e)) { rc = 0; break; }
        if (timeout >= 0 && passed(&end)) { rc = -1; break; }
        deadline_after(&step, 100);
        if (timeout >= 0 && (step.tv_sec > end.tv_sec ||
                             (step.tv_sec == end.tv_sec && step.tv_nsec > end.tv_nsec)))
            step = end;
        pthread_cond_timedwait(&h->cv, &h->mu, &step);
    }
    pthread_mutex_unlock(&h->mu);
    return rc;
}

/* Whether a camera is plugged now; fills serial from the device file. */
static int plugged(char *serial) {
    const char *path = getenv("CMIRIS_DEVICE");
    if (!path) { strcpy(serial, "CM000001"); return 1; }
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    char line[64] = "";
    if (!fgets(line, sizeof line, f)) line[0] = 0;
    fclose(f);
    line[strcspn(line, "\r\n")] = 0;
    snprintf(serial, 32, "%s", line);
    return 1;
}

static void enqueue(CMIRIS *h, const CALTANOR_EVENT *e) {
    if (h->qCount == QUEUE_MAX) return;
    h->queue[(h->qHead + h->qCount++) % QUEUE_MAX] = *e;
    pthread_cond_broadcast(&h->cv);
}

static void fill(unsigned char *p, int frameNo, int eye) {
    for (int y = 0; y < EYE_H; y++)
        for (int x = 0; x < EYE_W; x++)
            *p++ = (unsigned char)(frameNo * 7 + eye * 50 + x / 8 + y / 8);
}

/* Writes the chosen eyes' images after the frame slots and queues them, then CAPTURE_DONE. */
static void select_images(CMIRIS *h) {
    CALTANOR_EVENT e;
    memset(&e, 0, sizeof e);
    e.event = IRIS_IMAGES_SELECTED;
    for (int eye = 1; eye <= 2; eye++) {
        if (!(h->whichEye & eye)) continue;
        IRIS_IMAGE *im = &e.images[e.numImages];
        im->pixels = h->buf + (size_t)h->slots * FRAME_BYTES + (size_t)e.numImages * IMAGE_BYTES;
        fill(im->pixels, h->frameNo, eye);
        im->width = EYE_W;
        im->height = EYE_H;
        im->imageLength = IMAGE_BYTES;
        im->eye = (uint8_t)eye;
        im->quality = (uint8_t)(60 + (h->frameNo + eye) % 40);
        im->bppPerColor = 8;
        e.numImages++;
    }
    enqueue(h, &e);
    memset(&e, 0, sizeof e);
    e.event = CAPTURE_DONE;
    enqueue(h, &e);
    h->capturing = 0;
}

static void next_frame(CMIRIS *h) {
    int slot = 0;
    while (slot < h->slots && h->slotTaken[slot]) slot++;
    h->frameNo++;
    if (slot == h->slots) return; /* every slot is still held by the caller: frame dropped */
    h->slotTaken[slot] = 1;
    CALTANOR_EVENT e;
    memset(&e, 0, sizeof e);
    e.event = PREVIEW_FRAME_INFO;
    e.frame = h->buf + (size_t)slot * FRAME_BYTES;
    fill(e.frame, h->frameNo, 1);
    fill((unsigned char *)e.frame + IMAGE_BYTES, h->frameNo, 2);
    e.frameWidth = EYE_W;
    e.frameHeight = EYE_H;
    e.frameLength = FRAME_BYTES;
    if (h->frameNo > DETECT_AFTER) {
        e.detectedEyes = h->whichEye;
        h->detectedFor++;
    } else {
        strcpy(e.feedback, "Look into the camera");
    }
    enqueue(h, &e);
    if (h->force || (h->mode != MODE_MANUAL && h->detectedFor >= SELECT_AFTER))
        select_images(h);
}

static void *run(void *arg) {
    CMIRIS *h = arg;
    struct timespec next;
    pthread_mutex_lock(&h->mu);
    deadline_after(&next, 100);
    while (!h->quit) {
        pthread_cond_timedwait(&h->cv, &h->mu, &next);
        if (!passed(&next)) continue;
        if (h->capturing && h->open && h->buf) next_frame(h);
        deadline_after(&next, 100);
    }
    pthread_mutex_unlock(&h->mu);
    return NULL;
}

void *caltanor_createCMIris(int model) {
    (void)model;
    CMIRIS *h = calloc(1, sizeof *h);
    pthread_mutex_init(&h->mu, NULL);
    pthread_cond_init(&h->cv, NULL);
    h->whichEye = 3;
    pthread_create(&h->worker, NULL, run, h);
    return h;
}

void caltanor_destroyCMIris(CMIRIS *h) {
    pthread_mutex_lock(&h->mu);
    h->quit = 1;
    pthread_cond_broadcast(&h->cv);
    pthread_mutex_unlock(&h->mu);
    pthread_join(h->worker, NULL);
    pthread_cond_destroy(&h->cv);
    pthread_mutex_destroy(&h->mu);
    free(h);
}

/* A DM event when the plugging differs from what was last reported. */
static int take_dm_event(CMIRIS *h, void *out) {
    CALTANOR_DM_EVENT *e = out;
    char serial[32];
    int now = plugged(serial);
    if (now == h->reported) return 0;
    h->reported = now;
    if (now) memcpy(h->serial, serial, sizeof serial);
    memset(e, 0, sizeof *e);
    e->event = now ? DEVICE_ARRIVAL : DEVICE_REMOVAL;
    strcpy(e->model, "BMT-20");
    strcpy(e->hardwareRev, "1.2.0.0");
    strcpy(e->firmwareRev, "2.0.3.0");
    memcpy(e->serialNumber, h->serial, sizeof h->serial);
    return 1;
}

int caltanor_readDMEvent(CMIRIS *h, CALTANOR_DM_EVENT *e, int timeout) {
    return read_until(h, &h->dmCancel, take_dm_event, e, timeout);
}

int caltanor_cancelPendingReadDMEvent(CMIRIS *h) {
    pthread_mutex_lock(&h->mu);
    h->dmCancel = 1;
    pthread_cond_broadcast(&h->cv);
    pthread_mutex_unlock(&h->mu);
    return 0;
}

void caltanor_openDevice(CMIRIS *h, const CALTANOR_DEVICE_INFO *info) {
    char serial[32];
    pthread_mutex_lock(&h->mu);
    h->open = plugged(serial) && (!info || !info->serialNumber[0] || !strcmp(serial, info->serialNumber));
    pthread_mutex_unlock(&h->mu);
}

int caltanor_closeDevice(CMIRIS *h) {
    pthread_mutex_lock(&h->mu);
    h->open = h->capturing = 0;
    h->buf = NULL;
    h->qCount = 0;
    memset(h->slotTaken, 0, sizeof h->slotTaken);
    pthread_mutex_unlock(&h->mu);
    return 0;
}

int caltanor_getBufferSize(CMIRIS *h, int numPreviewFrames, int maxNumUnselectedImages) {
    (void)h;
    return numPreviewFrames * FRAME_BYTES + maxNumUnselectedImages * IMAGE_BYTES;
}

void caltanor_startCapture(CMIRIS *h, int bufferSize, unsigned char *buffer) {
    pthread_mutex_lock(&h->mu);
    if (h->open) {
        int slots = (bufferSize - 2 * IMAGE_BYTES) / FRAME_BYTES;
        if (h->buf != buffer) memset(h->slotTaken, 0, sizeof h->slotTaken);
        h->buf = buffer;
        h->slots = slots > MAX_SLOTS ? MAX_SLOTS : slots;
        h->capturing = 1;
        h->frameNo = h->detectedFor = h->force = 0;
    }
    pthread_mutex_unlock(&h->mu);
}

void caltanor_stopCapture(CMIRIS *h) {
    pthread_mutex_lock(&h->mu);
    h->capturing = 0;
    pthread_mutex_unlock(&h->mu);
}

void caltanor_forceCapture(CMIRIS *h) {
    pthread_mutex_lock(&h->mu);
    h->force = 1;
    pthread_mutex_unlock(&h->mu);
}

void caltanor_setWhichEye(CMIRIS *h, int whichEye) {
    pthread_mutex_lock(&h->mu);
    h->whichEye = whichEye;
    pthread_mutex_unlock(&h->mu);
}

void caltanor_setBMTMode(CMIRIS *h, int mode) {
    pthread_mutex_lock(&h->mu);
    h->mode = mode;
    pthread_mutex_unlock(&h->mu);
}

void caltanor_releasePreviewBuffer(CMIRIS *h, unsigned char *buffer) {
    pthread_mutex_lock(&h->mu);
    for (int i = 0; i < h->slots; i++)
        if (h->buf + (size_t)i * FRAME_BYTES == buffer) h->slotTaken[i] = 0;
    pthread_mutex_unlock(&h->mu);
}

static int take_event(CMIRIS *h, void *e) {
    if (!h->qCount) return 0;
    *(CALTANOR_EVENT *)e = h->queue[h->qHead];
    h->qHead = (h->qHead + 1) % QUEUE_MAX;
    h->qCount--;
    return 1;
}

int caltanor_readEvent(CMIRIS *h, CALTANOR_EVENT *e, int timeout) {
    return read_until(h, &h->evCancel, take_event, e, timeout);
}

int caltanor_cancelPendingReadEvent(CMIRIS *h) {
    pthread_mutex_lock(&h->mu);
    h->evCancel = 1;
    pthread_cond_broadcast(&h->cv);
    pthread_mutex_unlock(&h->mu);
    return 0;
}

int caltanor_clearEventQueue(CMIRIS *h) {
    pthread_mutex_lock(&h->mu);
    h->qCount = 0;
    pthread_mutex_unlock(&h->mu);
    return 0;
}
