/* Stand-in for the two kernel32.dll functions PortableGame calls. Mono maps kernel32.dll to its
 * own internals, where neither exists; loaded with LD_PRELOAD, this library is found instead.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c */
#include <errno.h>
#include <fcntl.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 1
#define MOVEFILE_WRITE_THROUGH 8
#define PF_AVX_INSTRUCTIONS_AVAILABLE 39
#define PF_AVX2_INSTRUCTIONS_AVAILABLE 40

/* UTF-16 (the marshalled LPWSTR) to a UTF-8 path with '/' for '\'; free() the result. */
static char *utf8_path(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Renames source to target. Without MOVEFILE_REPLACE_EXISTING an existing target fails; with
 * MOVEFILE_WRITE_THROUGH the rename is flushed to disk. Returns 0 with errno set on failure. */
int MoveFileExW(const uint16_t *source, const uint16_t *target, uint32_t flags)
{
    char *from = utf8_path(source), *to = utf8_path(target);
    struct stat existing;
    int ok;
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(to, &existing) == 0) {
        errno = EEXIST;
        ok = 0;
    } else {
        ok = rename(from, to) == 0;
    }
    if (ok && (flags & MOVEFILE_WRITE_THROUGH)) {
        int folder = open(dirname(to), O_RDONLY | O_DIRECTORY);
        if (folder >= 0) {
            fsync(folder);
            close(folder);
        }
    }
    int error = errno;
    free(from);
    free(to);
    errno = error;
    return ok;
}

int MoveFileEx(const uint16_t *source, const uint16_t *target, uint32_t flags)
{
    return MoveFileExW(source, target, flags);
}

/* AVX and AVX2 are answered from the CPU on x86; elsewhere both are absent. */
int IsProcessorFeaturePresent(uint32_t feature)
{
#if defined(__x86_64__) || defined(__i386__)
    __builtin_cpu_init();
    if (feature == PF_AVX_INSTRUCTIONS_AVAILABLE) return __builtin_cpu_supports("avx");
    if (feature == PF_AVX2_INSTRUCTIONS_AVAILABLE) return __builtin_cpu_supports("avx2");
#endif
    (void)feature;
    return 0;
}
