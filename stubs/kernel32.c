/* Stand-in for Windows' kernel32.dll, so that the probe runs under Mono.
   Build: gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c
   Preload it (LD_PRELOAD) when mono starts the probe: Mono's config maps kernel32.dll
   to the process's own symbols. Only the five functions the probe calls.
   A failing call sets errno to the Windows error code, which Mono hands to
   Marshal.GetLastWin32Error. */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_BAD_EXE_FORMAT 193

static unsigned error_mode;

/* UTF-16 as Mono hands it over, to a UTF-8 path for the file system. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    size_t in = length * 2, out = length * 3;
    char *result = calloc(out + 1, 1), *source = (char *)text, *target = result;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    iconv(converter, &source, &in, &target, &out);
    iconv_close(converter);
    return result;
}

/* A PE image: "MZ", and at e_lfanew (offset 0x3C) the signature "PE\0\0". */
static int is_pe(int fd)
{
    unsigned char mz[0x40], pe[4];
    uint32_t offset;
    if (pread(fd, mz, sizeof mz, 0) != sizeof mz || mz[0] != 'M' || mz[1] != 'Z') return 0;
    offset = mz[0x3C] | mz[0x3D] << 8 | mz[0x3E] << 16 | (uint32_t)mz[0x3F] << 24;
    return pread(fd, pe, 4, offset) == 4 && memcmp(pe, "PE\0\0", 4) == 0;
}

/* The handle is the open image's descriptor plus one, so that it is never NULL. */
void *LoadLibraryExW(const uint16_t *file, void *reserved, unsigned flags)
{
    char *path = utf8(file);
    int fd = open(path, O_RDONLY);
    struct stat info;
    free(path);
    if (fd < 0 || fstat(fd, &info) != 0 || !S_ISREG(info.st_mode)) {
        if (fd >= 0) close(fd);
        errno = ERROR_MOD_NOT_FOUND;
        return NULL;
    }
    if (!is_pe(fd)) {
        close(fd);
        errno = ERROR_BAD_EXE_FORMAT;
        return NULL;
    }
    return (void *)(intptr_t)(fd + 1);
}

int FreeLibrary(void *module)
{
    return close((int)(intptr_t)module - 1) == 0;
}

/* The cookie is the directory's path, kept until RemoveDllDirectory. */
void *AddDllDirectory(const uint16_t *directory)
{
    char *path = utf8(directory);
    struct stat info;
    if (stat(path, &info) != 0 || !S_ISDIR(info.st_mode)) {
        free(path);
        errno = ERROR_FILE_NOT_FOUND;
        return NULL;
    }
    return path;
}

int RemoveDllDirectory(void *cookie)
{
    free(cookie);
    return 1;
}

unsigned SetErrorMode(unsigned mode)
{
    unsigned before = error_mode;
    error_mode = mode;
    return before;
}
