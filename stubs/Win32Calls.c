/* Stand-in for the Windows calls of kernel32.dll and advapi32.dll that the plug-in's RegisterListener makes
 * (not this project's code), for Mono on Linux, where GenericDisplayPlugin.dll.config maps both DLLs here.
 * An event is an eventfd (auto-reset, the kind the plug-in creates); a wait ends when any one event is set, and
 * returns WAIT_FAILED when a signal interrupts it. A registry key handle names the folder of Mono's registry that
 * holds the key; RegNotifyChangeKeyValue watches that folder (or its subtree) with inotify and sets the event once,
 * at the first change (asynchronously, as the plug-in asks). */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define HKEY_CURRENT_USER 0x80000001u
#define HKEY_LOCAL_MACHINE 0x80000002u
#define REG_NOTIFY_CHANGE_NAME 0x1
#define REG_NOTIFY_CHANGE_ATTRIBUTES 0x2
#define REG_NOTIFY_CHANGE_LAST_SET 0x4
#define REG_NOTIFY_CHANGE_SECURITY 0x8
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

/* A handle is never 0, which Windows keeps for failure: an event's handle is its descriptor plus one. */
static int event_fd(intptr_t event) { return (int)event - 1; }

intptr_t CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    int fd = eventfd(initialState ? 1 : 0, EFD_CLOEXEC | EFD_NONBLOCK);
    return fd < 0 ? 0 : fd + 1;
}

int SetEvent(intptr_t event)
{
    uint64_t one = 1;
    return write(event_fd(event), &one, sizeof one) == sizeof one;
}

uint32_t WaitForMultipleObjects(uint32_t count, const intptr_t *events, int waitAll, uint32_t milliseconds)
{
    struct pollfd fds[64];
    if (count == 0 || count > 64)
        return WAIT_FAILED;
    for (uint32_t i = 0; i < count; i++)
        fds[i] = (struct pollfd){ .fd = event_fd(events[i]), .events = POLLIN };
    for (;;) {
        int ready = poll(fds, count, milliseconds == INFINITE ? -1 : (int)milliseconds);
        if (ready < 0)
            return WAIT_FAILED;
        if (ready == 0)
            return WAIT_TIMEOUT;
        for (uint32_t i = 0; i < count; i++) {
            uint64_t value;
            if ((fds[i].revents & POLLIN) && read(fds[i].fd, &value, sizeof value) == sizeof value)
                return i;
        }
    }
}

struct key {
    char folder[PATH_MAX];
    pthread_mutex_t lock;
    int armed;
};

/* The folder of Mono's registry for a hive: HKCU under ~/.mono/registry, HKLM under MONO_REGISTRY_PATH or /etc/mono/registry. */
static int hive_folder(uint32_t hive, char *folder, size_t size)
{
    const char *home = getenv("HOME"), *machine = getenv("MONO_REGISTRY_PATH");
    if (hive == HKEY_CURRENT_USER && home)
        return snprintf(folder, size, "%s/.mono/registry/CurrentUser", home) < (int)size;
    if (hive == HKEY_LOCAL_MACHINE)
        return snprintf(folder, size, "%s/LocalMachine", machine ? machine : "/etc/mono/registry") < (int)size;
    return 0;
}

int RegOpenKeyEx(uint32_t hive, const char *subKey, int options, int samDesired, intptr_t *result)
{
    struct key key = { .lock = PTHREAD_MUTEX_INITIALIZER };
    struct stat status;
    if (!hive_folder(hive, key.folder, sizeof key.folder))
        return ERROR_INVALID_HANDLE;
    size_t length = strlen(key.folder);
    if (subKey && *subKey) {
        if (length + 1 + strlen(subKey) >= sizeof key.folder)
            return ERROR_FILE_NOT_FOUND;
        key.folder[length++] = '/';
        for (const char *c = subKey; *c; c++)  /* Mono keeps a key as a lower-case folder */
            key.folder[length++] = *c == '\\' ? '/' : (char)tolower((unsigned char)*c);
        key.folder[length] = 0;
    }
    if (stat(key.folder, &status) != 0 || !S_ISDIR(status.st_mode))
        return ERROR_FILE_NOT_FOUND;
    struct key *opened = malloc(sizeof *opened);
    if (!opened)
        return ERROR_INVALID_HANDLE;
    *opened = key;
    *result = (intptr_t)opened;
    return ERROR_SUCCESS;
}

int RegOpenKey(uint32_t hive, const char *subKey, intptr_t *result)
{
    return RegOpenKeyEx(hive, subKey, 0, 0, result);
}

struct watch {
    struct key *key;
    int inotify;
    int event;
};

static void watch_folder(int inotify, const char *folder, uint32_t mask, int subtree)
{
    inotify_add_watch(inotify, folder, mask);
    DIR *dir = subtree ? opendir(folder) : NULL;
    if (!dir)
        return;
    for (struct dirent *entry; (entry = readdir(dir));) {
        char child[PATH_MAX];
        if (entry->d_type == DT_DIR && strcmp(entry->d_name, ".") && strcmp(entry->d_name, "..")
            && snprintf(child, sizeof child, "%s/%s", folder, entry->d_name) < (int)sizeof child)
            watch_folder(inotify, child, mask, 1);
    }
    closedir(dir);
}

static void *wait_for_change(void *argument)
{
    struct watch *watch = argument;
    struct pollfd fd = { .fd = watch->inotify, .events = POLLIN };
    while (poll(&fd, 1, -1) < 0 && errno == EINTR)
        ;
    pthread_mutex_lock(&watch->key->lock);
    watch->key->armed = 0;
    pthread_mutex_unlock(&watch->key->lock);
    close(watch->inotify);
    SetEvent(watch->event);
    free(watch);
    return NULL;
}

int RegNotifyChangeKeyValue(intptr_t handle, int watchSubtree, int notifyFilter, intptr_t event, int asynchronous)
{
    struct key *key = (struct key *)handle;
    uint32_t mask = 0;
    if (!key)
        return ERROR_INVALID_HANDLE;
    if (notifyFilter & REG_NOTIFY_CHANGE_NAME)
        mask |= IN_CREATE | IN_DELETE | IN_MOVED_FROM | IN_MOVED_TO | IN_DELETE_SELF;
    if (notifyFilter & REG_NOTIFY_CHANGE_LAST_SET)
        mask |= IN_CREATE | IN_CLOSE_WRITE | IN_MOVED_TO;
    if (notifyFilter & (REG_NOTIFY_CHANGE_ATTRIBUTES | REG_NOTIFY_CHANGE_SECURITY))
        mask |= IN_ATTRIB;
    pthread_mutex_lock(&key->lock);
    if (key->armed) {  /* a notification is already pending for this key */
        pthread_mutex_unlock(&key->lock);
        return ERROR_SUCCESS;
    }
    struct watch *watch = malloc(sizeof *watch);
    int inotify = inotify_init1(IN_CLOEXEC);
    if (!watch || inotify < 0) {
        pthread_mutex_unlock(&key->lock);
        free(watch);
        return ERROR_INVALID_HANDLE;
    }
    *watch = (struct watch){ .key = key, .inotify = inotify, .event = event };
    watch_folder(inotify, key->folder, mask, watchSubtree);
    key->armed = 1;
    pthread_mutex_unlock(&key->lock);
    pthread_t thread;
    pthread_attr_t attributes;
    pthread_attr_init(&attributes);
    pthread_attr_setdetachstate(&attributes, PTHREAD_CREATE_DETACHED);
    int failed = pthread_create(&thread, &attributes, wait_for_change, watch);
    pthread_attr_destroy(&attributes);
    if (failed) {
        pthread_mutex_lock(&key->lock);
        key->armed = 0;
        pthread_mutex_unlock(&key->lock);
        close(inotify);
        free(watch);
        return ERROR_INVALID_HANDLE;
    }
    return ERROR_SUCCESS;
}
