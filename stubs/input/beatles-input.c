/*
 * Stand-in for the controller library (runtime/beatles-input.dll) and for the few Windows
 * functions the launcher calls that Mono lacks. Built with gcc into an ELF shared library that
 * keeps the DLL's file name; stubs/mono.config maps the DllImports here.
 *
 * Controllers come from runtime/controllers.txt beside this library, read afresh at every call,
 * one device a line:  id|name|pressed-button mask|axis values|hat values
 * e.g.  guitar-1|Stand-in Guitar|0x0|0,0|0   (lines starting with # are skipped).
 * Microphones come from runtime/microphones.txt, one ASCII name a line.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char id[128]; char name[256]; int32_t buttons, axes, hats; } NativeDevice;
typedef struct { uint64_t buttons; int32_t axes[16]; uint8_t hats[4]; int32_t axis_count, hat_count; } State;
typedef struct { uint16_t mid, pid; uint32_t driver_version; uint16_t name[32]; uint32_t formats; uint16_t channels, reserved; } WaveInCaps;

/* Opens a file that lies beside this library. */
static FILE *open_beside(const char *name) {
    Dl_info info; char path[4096];
    if (!dladdr((void *)open_beside, &info) || !info.dli_fname) return NULL;
    const char *slash = strrchr(info.dli_fname, '/');
    int folder = slash ? (int)(slash - info.dli_fname) : 1;
    snprintf(path, sizeof path, "%.*s/%s", folder, slash ? info.dli_fname : ".", name);
    return fopen(path, "r");
}

/* Splits a line in place at '|' into at most five fields; returns the number of fields. */
static int split(char *line, char *fields[5]) {
    int n = 0; line[strcspn(line, "\r\n")] = 0;
    if (line[0] == '#' || line[0] == 0) return 0;
    fields[n++] = line;
    for (char *p = line; *p && n < 5; p++) if (*p == '|') { *p = 0; fields[n++] = p + 1; }
    return n;
}

/* Reads comma-separated integers into values (at most max); returns how many were read. */
static int numbers(const char *text, int32_t *values, int max) {
    int n = 0; char *end;
    while (text && *text && n < max) {
        long v = strtol(text, &end, 0);
        if (end == text) break;
        values[n++] = (int32_t)v;
        text = *end == ',' ? end + 1 : end;
    }
    return n;
}

int BR_List(NativeDevice *devices, int capacity) {
    FILE *file = open_beside("controllers.txt"); char line[1024], *f[5]; int count = 0;
    if (!file) return 0;
    while (count < capacity && fgets(line, sizeof line, file)) {
        int n = split(line, f); int32_t values[16];
        if (n < 2) continue;
        NativeDevice *d = &devices[count++]; memset(d, 0, sizeof *d);
        strncpy(d->id, f[0], sizeof d->id - 1); strncpy(d->name, f[1], sizeof d->name - 1);
        d->buttons = 64;
        d->axes = n > 3 ? numbers(f[3], values, 16) : 0;
        d->hats = n > 4 ? numbers(f[4], values, 4) : 0;
    }
    fclose(file);
    return count;
}

int BR_Read(const char *id, State *state) {
    FILE *file = open_beside("controllers.txt"); char line[1024], *f[5]; int found = 0;
    memset(state, 0, sizeof *state);
    if (!file) return 0;
    while (!found && fgets(line, sizeof line, file)) {
        int n = split(line, f); int32_t hats[4];
        if (n < 2 || strcmp(f[0], id) != 0) continue;
        found = 1;
        state->buttons = n > 2 ? strtoull(f[2], NULL, 0) : 0;
        state->axis_count = n > 3 ? numbers(f[3], state->axes, 16) : 0;
        state->hat_count = n > 4 ? numbers(f[4], hats, 4) : 0;
        for (int i = 0; i < state->hat_count; i++) state->hats[i] = (uint8_t)hats[i];
    }
    fclose(file);
    return found;
}

/* kernel32 LoadLibraryW: a UTF-16 path in, the dlopen handle out, 0 when it cannot be loaded. */
void *LoadLibrary(const uint16_t *path) {
    char utf8[4096]; size_t n = 0;
    for (; *path && n + 4 < sizeof utf8; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (path[1] - 0xDC00); path++; }
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xC0 | c >> 6); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { utf8[n++] = (char)(0xE0 | c >> 12); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else { utf8[n++] = (char)(0xF0 | c >> 18); utf8[n++] = (char)(0x80 | (c >> 12 & 0x3F)); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    utf8[n] = 0;
    return dlopen(utf8, RTLD_NOW);
}

/* user32: nothing to do on X11, so each reports success. */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, intptr_t w, intptr_t l) { return 0; }
int DestroyIcon(void *icon) { return 1; }

/* winmm: the recording devices are the lines of microphones.txt. */
static int microphone(unsigned index, char *name, size_t size) {
    FILE *file = open_beside("microphones.txt"); char line[256]; unsigned n = 0; int found = 0;
    if (!file) return 0;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0]) continue;
        if (name && n == index) { snprintf(name, size, "%s", line); found = 1; break; }
        n++;
    }
    fclose(file);
    return name ? found : (int)n;
}

unsigned waveInGetNumDevs(void) { return (unsigned)microphone(0, NULL, 0); }

int waveInGetDevCaps(uintptr_t device, WaveInCaps *caps, int size) {
    char name[256];
    if (size < (int)sizeof *caps || !microphone((unsigned)device, name, sizeof name)) return 2; /* MMSYSERR_BADDEVICEID */
    memset(caps, 0, sizeof *caps);
    for (int i = 0; i < 31 && name[i]; i++) caps->name[i] = (unsigned char)name[i];
    caps->channels = 1;
    return 0;
}
