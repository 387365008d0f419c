/*
 * Stand-in for Windows drives, paths and shares, loaded with LD_PRELOAD by stubs/winrun. It wraps
 * the libc calls that Mono makes with a path. A path is Windows-style when it holds a backslash or
 * a component that is a drive ("X:"); such a path has every backslash turned into a slash (runs of
 * them fold into one, so \\host\share is /host/share), drive X: is the folder named "X:" in the
 * working directory, and each component that exists in another case is matched without regard to
 * case, as on Windows. mkdir first creates the missing parents. Other paths pass untouched.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>
#include <utime.h>

#define REAL(name) static __typeof__(name) *real_##name; \
    if (!real_##name) real_##name = (__typeof__(name) *)dlsym(RTLD_NEXT, #name)

static int is_drive(const char *component, size_t length)
{
    return length == 2 && component[1] == ':' &&
           ((component[0] >= 'A' && component[0] <= 'Z') || (component[0] >= 'a' && component[0] <= 'z'));
}

static int is_windows_path(const char *path)
{
    const char *component = path;
    if (strchr(path, '\\'))
        return 1;
    while (*component) {
        size_t length = strcspn(component, "/");
        if (is_drive(component, length))
            return 1;
        component += length;
        while (*component == '/')
            component++;
    }
    return 0;
}

static int exists(const char *path)
{
    REAL(lstat);
    struct stat st;
    return real_lstat(path, &st) == 0;
}

/* Replaces the last component of buf (which starts at name) by an entry of its folder that
 * differs only in case; returns 0 where there is none. */
static int match_case(char *buf, char *name)
{
    REAL(opendir);
    char saved = *name;
    struct dirent *entry;
    DIR *dir;
    int found = 0;
    *name = '\0';
    dir = real_opendir(name == buf ? "." : (name == buf + 1 ? "/" : buf));
    *name = saved;
    if (!dir)
        return 0;
    while ((entry = readdir(dir)) != NULL) {
        if (strcasecmp(entry->d_name, name) == 0) {
            memcpy(name, entry->d_name, strlen(name));
            found = 1;
            break;
        }
    }
    closedir(dir);
    return found;
}

/* Returns the path to hand to libc: path itself, or its mapped form in buf. */
static const char *map(const char *path, char *buf)
{
    char *out = buf;
    char *component;
    if (!path || !is_windows_path(path) || strlen(path) >= PATH_MAX)
        return path;
    for (; *path; path++) {
        char c = *path == '\\' ? '/' : *path;
        if (c == '/' && out > buf && out[-1] == '/')
            continue;
        *out++ = c;
    }
    *out = '\0';
    component = buf[0] == '/' ? buf + 1 : buf;
    while (*component) {
        char *end = component + strcspn(component, "/");
        char saved = *end;
        *end = '\0';
        if (!exists(buf) && !match_case(buf, component)) {
            *end = saved;
            break;
        }
        *end = saved;
        component = *end ? end + 1 : end;
    }
    return buf;
}

static void make_parents(char *path)
{
    REAL(mkdir);
    char *slash;
    for (slash = strchr(path + 1, '/'); slash; slash = strchr(slash + 1, '/')) {
        *slash = '\0';
        if (!exists(path))
            real_mkdir(path, 0777);
        *slash = '/';
    }
}

/* A wrapper that hands the mapped path (or paths) on to libc's own function. */
#define WRAP(type, name, params, args) \
    type name params \
    { \
        REAL(name); \
        char buf[PATH_MAX], to_buf[PATH_MAX]; \
        (void)to_buf; \
        return real_##name args; \
    }

/* open and open64 take a mode only with O_CREAT or O_TMPFILE; reading it anyway is harmless. */
#define WRAP_OPEN(name) \
    int name(const char *path, int flags, ...) \
    { \
        REAL(name); \
        char buf[PATH_MAX]; \
        va_list args; \
        mode_t mode; \
        va_start(args, flags); \
        mode = va_arg(args, mode_t); \
        va_end(args); \
        return real_##name(map(path, buf), flags, mode); \
    }

WRAP_OPEN(open)
WRAP_OPEN(open64)
WRAP(FILE *, fopen, (const char *path, const char *mode), (map(path, buf), mode))
WRAP(int, stat, (const char *path, struct stat *st), (map(path, buf), st))
WRAP(int, lstat, (const char *path, struct stat *st), (map(path, buf), st))
WRAP(int, rmdir, (const char *path), (map(path, buf)))
WRAP(int, unlink, (const char *path), (map(path, buf)))
WRAP(int, rename, (const char *from, const char *to), (map(from, buf), map(to, to_buf)))
WRAP(int, link, (const char *from, const char *to), (map(from, buf), map(to, to_buf)))
WRAP(DIR *, opendir, (const char *path), (map(path, buf)))
WRAP(int, access, (const char *path, int mode), (map(path, buf), mode))
WRAP(int, chmod, (const char *path, mode_t mode), (map(path, buf), mode))
WRAP(int, utime, (const char *path, const struct utimbuf *times), (map(path, buf), times))
WRAP(int, utimes, (const char *path, const struct timeval times[2]), (map(path, buf), times))
WRAP(char *, realpath, (const char *path, char *resolved), (map(path, buf), resolved))
WRAP(ssize_t, readlink, (const char *path, char *target, size_t size), (map(path, buf), target, size))
WRAP(int, inotify_add_watch, (int fd, const char *path, uint32_t mask), (fd, map(path, buf), mask))

int mkdir(const char *path, mode_t mode)
{
    REAL(mkdir);
    char buf[PATH_MAX];
    const char *mapped = map(path, buf);
    if (mapped == buf)
        make_parents(buf);
    return real_mkdir(mapped, mode);
}
