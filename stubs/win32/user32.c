/* Stand-in for Windows' user32.dll on Linux (built as user32.dll.so, loaded by .NET for
 * DllImport("user32.dll")). Only what src/Input calls:
 * - GetAsyncKeyState: no key is ever down here (keys come through the remote pipe).
 * - GetForegroundWindow / GetWindowThreadProcessId / GetWindowTextW: the window in front is the
 *   Eden stand-in's: the first process named "eden" in /proc (handle = its pid, title = its name);
 *   none when no such process runs.
 * - SendInput: each keyboard event is appended to the file named by FE3H_KEYS_OUT as
 *   "vk HEX 1|0 scan HEX" (1 = down, 0 = up), the remote pipe's way of writing a key; without
 *   the variable the events go nowhere.
 * - MapVirtualKeyW: virtual key to scan code (PC set 1), the one mapping the code asks for.
 * - RegisterHotKey / UnregisterHotKey: a table of this process's hotkeys (a chord already held
 *   fails with ERROR_HOTKEY_ALREADY_REGISTERED); PeekMessageW: no hotkey message is ever posted,
 *   since no key goes down. Failures set errno, which .NET's SetLastError reads. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HWND;

#define ERROR_INVALID_PARAMETER 87
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED 1419
#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 2
#define MOD_NOREPEAT 0x4000

typedef struct { int32_t dx, dy; DWORD mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; DWORD dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

short GetAsyncKeyState(int vk) { (void)vk; return 0; }

/* The pid of the first process whose name is "eden", or 0. */
static long eden_pid(void)
{
    DIR *d = opendir("/proc");
    if (!d) return 0;
    long found = 0;
    struct dirent *e;
    while (!found && (e = readdir(d))) {
        char *end;
        long pid = strtol(e->d_name, &end, 10);
        if (*end || pid <= 0) continue;
        char path[64], name[64] = "";
        snprintf(path, sizeof path, "/proc/%ld/comm", pid);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        if (fgets(name, sizeof name, f)) name[strcspn(name, "\n")] = 0;
        fclose(f);
        if (strcmp(name, "eden") == 0) found = pid;
    }
    closedir(d);
    return found;
}

HWND GetForegroundWindow(void) { return (HWND)(intptr_t)eden_pid(); }

/* The window handle is the pid; its main thread's id is the pid too. */
DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    if (pid) *pid = (DWORD)(intptr_t)hwnd;
    return (DWORD)(intptr_t)hwnd;
}

/* The title is the process's name, as UTF-16. Returns the characters copied. */
int GetWindowTextW(HWND hwnd, uint16_t *text, int max)
{
    if (max <= 0) return 0;
    char path[64], name[64] = "";
    snprintf(path, sizeof path, "/proc/%ld/comm", (long)(intptr_t)hwnd);
    FILE *f = fopen(path, "r");
    if (f) { if (fgets(name, sizeof name, f)) name[strcspn(name, "\n")] = 0; fclose(f); }
    int n = 0;
    for (; name[n] && n < max - 1; n++) text[n] = (unsigned char)name[n];
    text[n] = 0;
    return n;
}

/* Virtual key -> set-1 scan code (US layout). */
DWORD MapVirtualKeyW(DWORD code, DWORD type)
{
    static const char *row = "1234567890";
    static const char *letters = "QWERTYUIOPASDFGHJKLZXCVBNM";
    static const uint8_t letter_scan[26] = { 0x10,0x11,0x12,0x13,0x14,0x15,0x16,0x17,0x18,0x19,
        0x1E,0x1F,0x20,0x21,0x22,0x23,0x24,0x25,0x26,0x2C,0x2D,0x2E,0x2F,0x30,0x31,0x32 };
    static const struct { uint8_t vk, scan; } keys[] = {
        {0x1B,0x01},{0xBD,0x0C},{0xBB,0x0D},{0x08,0x0E},{0x09,0x0F},{0xDB,0x1A},{0xDD,0x1B},{0x0D,0x1C},
        {0x11,0x1D},{0xBA,0x27},{0xDE,0x28},{0xC0,0x29},{0x10,0x2A},{0xDC,0x2B},{0xBC,0x33},{0xBE,0x34},
        {0xBF,0x35},{0x12,0x38},{0x20,0x39},{0x14,0x3A},{0x7A,0x57},{0x7B,0x58},
        {0x24,0x47},{0x26,0x48},{0x21,0x49},{0x25,0x4B},{0x27,0x4D},{0x23,0x4F},{0x28,0x50},{0x22,0x51},
        {0x2D,0x52},{0x2E,0x53},
    };
    if (type != 0) return 0;
    if (code >= '0' && code <= '9') return (DWORD)(strchr(row, (int)code) - row) + 2;
    if (code >= 'A' && code <= 'Z') return letter_scan[strchr(letters, (int)code) - letters];
    if (code >= 0x70 && code <= 0x79) return 0x3B + (code - 0x70);   /* F1-F10 */
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].vk == code) return keys[i].scan;
    return 0;
}

DWORD SendInput(DWORD count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    const char *out = getenv("FE3H_KEYS_OUT");
    FILE *f = out && *out ? fopen(out, "a") : NULL;
    for (DWORD i = 0; f && i < count; i++)
        if (inputs[i].type == INPUT_KEYBOARD)
            fprintf(f, "vk %02X %d scan %02X\n", inputs[i].u.ki.wVk,
                    (inputs[i].u.ki.dwFlags & KEYEVENTF_KEYUP) ? 0 : 1, inputs[i].u.ki.wScan);
    if (f) fclose(f);
    return count;
}

/* This process's hotkeys: id, modifiers, key; used = 0 for a free slot. */
static struct { int used, id; DWORD mods, vk; } hotkeys[64];

BOOL RegisterHotKey(HWND hwnd, int id, DWORD mods, DWORD vk)
{
    (void)hwnd;
    mods &= ~MOD_NOREPEAT;
    int free_slot = -1;
    for (int i = 0; i < 64; i++) {
        if (!hotkeys[i].used) { if (free_slot < 0) free_slot = i; continue; }
        if (hotkeys[i].mods == mods && hotkeys[i].vk == vk) { errno = ERROR_HOTKEY_ALREADY_REGISTERED; return 0; }
    }
    if (free_slot < 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    hotkeys[free_slot].used = 1;
    hotkeys[free_slot].id = id;
    hotkeys[free_slot].mods = mods;
    hotkeys[free_slot].vk = vk;
    return 1;
}

BOOL UnregisterHotKey(HWND hwnd, int id)
{
    (void)hwnd;
    for (int i = 0; i < 64; i++)
        if (hotkeys[i].used && hotkeys[i].id == id) { hotkeys[i].used = 0; return 1; }
    errno = ERROR_HOTKEY_NOT_REGISTERED;
    return 0;
}

BOOL PeekMessageW(void *msg, HWND hwnd, DWORD first, DWORD last, DWORD remove)
{
    (void)msg; (void)hwnd; (void)first; (void)last; (void)remove;
    return 0;
}
