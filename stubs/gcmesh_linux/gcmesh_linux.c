/*
 * Stand-in for GCmesh's Secret Service and logind access (libgcmesh_linux.so).
 *
 * Secrets: each key is one owner-only file under $XDG_DATA_HOME/gcmesh/secrets (default
 * ~/.local/share), written to a temporary file and renamed. Session lock: the session counts as
 * unlocked while the X display answers and its screen saver is not on, in place of logind's state.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

static int secret_path(const char *key, char *out, size_t cap, int create) {
    if (!key || !*key || strchr(key, '/') || key[0] == '.') return 0;
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    char folder[4096];
    if (data && *data) snprintf(folder, sizeof folder, "%s", data);
    else if (home && *home) snprintf(folder, sizeof folder, "%s/.local/share", home);
    else return 0;
    if (create) {
        for (char *p = folder + 1; *p; p++)
            if (*p == '/') { *p = 0; mkdir(folder, 0700); *p = '/'; }
        mkdir(folder, 0700);
    }
    size_t used = strlen(folder);
    snprintf(folder + used, sizeof folder - used, "/gcmesh");
    if (create) mkdir(folder, 0700);
    used = strlen(folder);
    snprintf(folder + used, sizeof folder - used, "/secrets");
    if (create && mkdir(folder, 0700) != 0 && errno != EEXIST) return 0;
    if (create) chmod(folder, 0700);
    return snprintf(out, cap, "%s/%s", folder, key) < (int)cap;
}

int gcm_secret_load(const char *key, unsigned char *output, size_t capacity, void *cancellable) {
    (void)cancellable;
    char path[4400];
    if (!secret_path(key, path, sizeof path, 0)) return -1;
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return errno == ENOENT ? 0 : -1;
    size_t size = 0;
    for (;;) {
        if (size == capacity) { char extra; ssize_t more = read(fd, &extra, 1); close(fd); return more == 0 ? (int)size : -1; }
        ssize_t n = read(fd, output + size, capacity - size);
        if (n < 0) { if (errno == EINTR) continue; close(fd); return -1; }
        if (n == 0) break;
        size += (size_t)n;
    }
    close(fd);
    return (int)size;
}

int gcm_secret_save(const char *key, const unsigned char *data, size_t size, void *cancellable) {
    (void)cancellable;
    char path[4400], temporary[4500];
    if (!secret_path(key, path, sizeof path, 1)) return 0;
    snprintf(temporary, sizeof temporary, "%s.%d.tmp", path, (int)getpid());
    int fd = open(temporary, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0600);
    if (fd < 0) return 0;
    size_t written = 0;
    while (written < size) {
        ssize_t n = write(fd, data + written, size - written);
        if (n <= 0) { close(fd); unlink(temporary); return 0; }
        written += (size_t)n;
    }
    int ok = fsync(fd) == 0;
    close(fd);
    if (!ok || rename(temporary, path) != 0) { unlink(temporary); return 0; }
    return 1;
}

unsigned long long gcm_boot_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (unsigned long long)t.tv_sec * 1000 + (unsigned long long)t.tv_nsec / 1000000;
}

int gcm_session_unlocked(const char *session, unsigned int uid) {
    (void)session; (void)uid;
    Display *display = XOpenDisplay(NULL);
    if (!display) return 0;
    int event, error, unlocked = 1;
    XScreenSaverInfo *info = XScreenSaverAllocInfo();
    if (info && XScreenSaverQueryExtension(display, &event, &error) &&
        XScreenSaverQueryInfo(display, DefaultRootWindow(display), info) && info->state == ScreenSaverOn) unlocked = 0;
    if (info) XFree(info);
    XCloseDisplay(display);
    return unlocked;
}
