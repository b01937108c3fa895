/* Stand-in for the Windows kernel32 library: the few kernel32 calls the programs make, for
   machines that have no Windows. build.sh builds it to libkernel32.so. Errors are reported
   through errno, which the runtimes read as the last Win32 error. */
#include <errno.h>
#include <fcntl.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* UTF-16 (as the runtimes pass Unicode strings) to a new UTF-8 string. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* The libraries "loaded" here are stand-ins whose work is done by managed code: a load
   succeeds for a readable file and gives a handle to its path. 2 = ERROR_FILE_NOT_FOUND,
   193 = ERROR_BAD_EXE_FORMAT. */
void *LoadLibraryExW(const uint16_t *file, void *reserved, uint32_t flags)
{
    (void)reserved; (void)flags;
    char *path = utf8(file);
    struct stat st;
    if (stat(path, &st) != 0 || access(path, R_OK) != 0) { free(path); errno = 2; return NULL; }
    if (!S_ISREG(st.st_mode)) { free(path); errno = 193; return NULL; }
    return path;
}

static uint32_t error_mode;

uint32_t SetErrorMode(uint32_t mode)
{
    uint32_t old = error_mode;
    error_mode = mode;
    return old;
}

/* MoveFileEx: a rename that replaces the target only with MOVEFILE_REPLACE_EXISTING (1); with
   MOVEFILE_WRITE_THROUGH (8) the file and its folder are synced before it returns. A failure
   leaves the errno of the rename (EEXIST for a target that is there), which .NET reads as the
   last error here. */

static void sync_path(const char *path, int folder)
{
    char *copy = strdup(path);
    int fd = open(folder ? dirname(copy) : copy, O_RDONLY);
    if (fd >= 0) { fsync(fd); close(fd); }
    free(copy);
}

int MoveFileEx(const uint16_t *existing, const uint16_t *target, uint32_t flags)
{
    char *from = utf8(existing), *to = utf8(target);
    struct stat st;
    int ok;
    if (!(flags & 1) && lstat(to, &st) == 0) { errno = EEXIST; ok = 0; }
    else ok = rename(from, to) == 0;
    if (ok && (flags & 8)) { sync_path(to, 0); sync_path(to, 1); }
    int saved = errno;
    free(from); free(to);
    errno = saved;
    return ok;
}
