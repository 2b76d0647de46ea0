/* Stand-in for BrightnessMonitor.dll, the plug-in's native brightness monitor and mouse hook (not this project's
 * code), for Mono on Linux. RunBrightnessMonitor returns at once: there is no panel to watch. StartHook waits until
 * StopHook and, while it waits, calls the registered callback with WM_MOUSEMOVE when the pointer of the X display
 * named by DISPLAY moves (no DISPLAY: it only waits). StopHook may be called from inside the callback.
 * The wait is a blocking read, which Mono's garbage collector restarts and its thread abort (at exit) interrupts;
 * a thread of its own, which Mono does not know, watches the pointer. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/eventfd.h>
#include <unistd.h>

#define WM_MOUSEMOVE 0x0200

typedef void (*HookCallback)(int value);

static HookCallback callback;
static int wake = -1;
static atomic_int stopRequested, pointerMoved, watching;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void create_wake(void) { wake = eventfd(0, EFD_CLOEXEC); }

static void signal_wake(atomic_int *reason)
{
    uint64_t one = 1;
    atomic_store(reason, 1);
    if (write(wake, &one, sizeof one) != sizeof one)
        return;
}

static void *watch_pointer(void *display)
{
    int lastX = 0, lastY = 0, known = 0;
    while (atomic_load(&watching)) {
        Window root, child;
        int x, y, windowX, windowY;
        unsigned int buttons;
        if (XQueryPointer(display, DefaultRootWindow((Display *)display), &root, &child, &x, &y, &windowX, &windowY, &buttons)) {
            if (known && (x != lastX || y != lastY))
                signal_wake(&pointerMoved);
            lastX = x, lastY = y, known = 1;
        }
        usleep(100 * 1000);
    }
    return NULL;
}

void RunBrightnessMonitor(void *window, void *instance, const uint16_t *commandLine, int show) {}

void CallbackRegistry(HookCallback registered) { callback = registered; }

void StopHook(void *window, void *instance, const uint16_t *commandLine, int show)
{
    pthread_once(&once, create_wake);
    signal_wake(&stopRequested);
}

void StartHook(void *window, void *instance, const uint16_t *commandLine, int show)
{
    pthread_once(&once, create_wake);
    Display *display = getenv("DISPLAY") ? XOpenDisplay(NULL) : NULL;
    pthread_t watcher;
    atomic_store(&pointerMoved, 0);  /* a move seen by an earlier hook is not this one's */
    atomic_store(&watching, display != NULL);
    if (display && pthread_create(&watcher, NULL, watch_pointer, display) != 0)
        atomic_store(&watching, 0);
    int watched = atomic_load(&watching);
    uint64_t count;
    while (!atomic_exchange(&stopRequested, 0)) {
        if (read(wake, &count, sizeof count) < 0)
            break;
        if (atomic_exchange(&pointerMoved, 0) && callback)
            callback(WM_MOUSEMOVE);
    }
    atomic_store(&watching, 0);
    if (watched)
        pthread_join(watcher, NULL);
    if (display)
        XCloseDisplay(display);
}
