/* Stand-in for Windows' kernel32.dll on Linux: the three calls DxvkSelector.RunTest makes,
 * done for real with dlopen/dlsym. Built as kernel32.dll.so, the name .NET probes for
 * DllImport("kernel32.dll"). */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

static unsigned error_mode;

/* The path comes as UTF-16 (CharSet.Unicode); dlopen takes UTF-8. Returns 0 on failure. */
void *LoadLibraryW(const uint16_t *name)
{
    size_t n = 0;
    while (name[n]) n++;
    char *path = malloc(n * 3 + 1), *out = path;
    if (!path) return 0;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && name[i + 1] >= 0xDC00 && name[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c < 0x80) {
            *out++ = c;
        } else if (c < 0x800) {
            *out++ = 0xC0 | c >> 6;
            *out++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *out++ = 0xE0 | c >> 12;
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        } else {
            *out++ = 0xF0 | c >> 18;
            *out++ = 0x80 | (c >> 12 & 0x3F);
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        }
    }
    *out = 0;
    void *lib = dlopen(path, RTLD_NOW);
    free(path);
    return lib;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

unsigned SetErrorMode(unsigned mode)
{
    unsigned old = error_mode;
    error_mode = mode;
    return old;
}
