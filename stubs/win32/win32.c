/* Stand-in for the kernel32/advapi32 functions that GPS_SubService P/Invokes, over pthreads and inotify.
   GPS_SubService.dll.config maps both DLL names to this library. RegOpenKey on HKEY_LOCAL_MACHINE opens
   the key's folder in Mono's registry store ($MONO_REGISTRY_PATH/LocalMachine, names lower-cased). */
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define WAIT_TIMEOUT 0x102
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int manual, signalled, refs;
} Event;

typedef struct {
    int fd;
    int started;
    pthread_t thread;
    Event *armed; /* set once on the next change, then disarmed */
} Key;

static pthread_mutex_t keys_lock = PTHREAD_MUTEX_INITIALIZER;

static void release(Event *e)
{
    pthread_mutex_lock(&e->lock);
    int refs = --e->refs;
    pthread_mutex_unlock(&e->lock);
    if (refs == 0) {
        pthread_cond_destroy(&e->cond);
        pthread_mutex_destroy(&e->lock);
        free(e);
    }
}

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    Event *e = calloc(1, sizeof *e);
    pthread_mutex_init(&e->lock, NULL);
    pthread_cond_init(&e->cond, NULL);
    e->manual = manualReset;
    e->signalled = initialState;
    e->refs = 1;
    return e;
}

uint32_t SetEvent(Event *e)
{
    if (!e)
        return 0;
    pthread_mutex_lock(&e->lock);
    e->signalled = 1;
    pthread_cond_broadcast(&e->cond);
    pthread_mutex_unlock(&e->lock);
    return 1;
}

uint32_t WaitForSingleObject(Event *e, int32_t timeout)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout / 1000;
    until.tv_nsec += (long)(timeout % 1000) * 1000000;
    if (until.tv_nsec >= 1000000000) {
        until.tv_sec++;
        until.tv_nsec -= 1000000000;
    }
    pthread_mutex_lock(&e->lock);
    int rc = 0;
    while (!e->signalled && rc != ETIMEDOUT)
        rc = timeout < 0 ? pthread_cond_wait(&e->cond, &e->lock) : pthread_cond_timedwait(&e->cond, &e->lock, &until);
    int signalled = e->signalled;
    if (signalled && !e->manual)
        e->signalled = 0;
    pthread_mutex_unlock(&e->lock);
    return signalled ? 0 : WAIT_TIMEOUT;
}

uint32_t CloseHandle(Event *e)
{
    if (!e)
        return 0;
    release(e);
    return 1;
}

intptr_t RegOpenKey(intptr_t key, const char *subKey, Key **result)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    char path[4096];
    struct stat st;
    *result = NULL;
    if ((uint32_t)key != 0x80000002u)
        return ERROR_INVALID_HANDLE;
    size_t n = snprintf(path, sizeof path, "%s/LocalMachine/", store ? store : "/etc/mono/registry");
    for (; *subKey && n < sizeof path - 1; subKey++)
        path[n++] = *subKey == '\\' ? '/' : tolower((unsigned char)*subKey);
    path[n] = 0;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return ERROR_FILE_NOT_FOUND;
    Key *k = calloc(1, sizeof *k);
    k->fd = inotify_init1(IN_CLOEXEC);
    inotify_add_watch(k->fd, path, IN_CLOSE_WRITE | IN_MOVED_TO | IN_CREATE | IN_DELETE);
    *result = k;
    return 0;
}

static void *watch(void *arg)
{
    Key *k = arg;
    char buffer[4096];
    while (read(k->fd, buffer, sizeof buffer) > 0) {
        pthread_setcancelstate(PTHREAD_CANCEL_DISABLE, NULL);
        pthread_mutex_lock(&keys_lock);
        Event *e = k->armed;
        k->armed = NULL;
        pthread_mutex_unlock(&keys_lock);
        if (e) {
            SetEvent(e);
            release(e);
        }
        pthread_setcancelstate(PTHREAD_CANCEL_ENABLE, NULL);
    }
    return NULL;
}

/* Only async notification is supported: regEvent is set once when the key's values change.
   Calling it again re-arms the same watcher thread. */
int RegNotifyChangeKeyValue(Key *k, int watchSubTree, int notifyFilter, Event *regEvent, int async)
{
    if (!k || !regEvent)
        return ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&regEvent->lock);
    regEvent->refs++;
    pthread_mutex_unlock(&regEvent->lock);
    pthread_mutex_lock(&keys_lock);
    Event *old = k->armed;
    k->armed = regEvent;
    if (!k->started)
        k->started = pthread_create(&k->thread, NULL, watch, k) == 0;
    pthread_mutex_unlock(&keys_lock);
    if (old)
        release(old);
    return 0;
}

int RegCloseKey(Key *k)
{
    if (!k)
        return ERROR_INVALID_HANDLE;
    if (k->started) {
        pthread_cancel(k->thread);
        pthread_join(k->thread, NULL);
    }
    close(k->fd);
    if (k->armed)
        release(k->armed);
    free(k);
    return 0;
}
