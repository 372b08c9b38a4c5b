/* Stand-in for Windows' kernel32.dll on Linux (built as kernel32.dll.so, loaded by .NET for
 * DllImport("kernel32.dll")). Only what src/Memory/WindowsProcessMemory.cs calls:
 * OpenProcess, ReadProcessMemory, VirtualQueryEx, GetExitCodeProcess, CloseHandle.
 * A process handle holds the pid; reads go through process_vm_readv; regions come from
 * /proc/PID/maps (gaps = MEM_FREE, PROT_NONE = MEM_RESERVE, shared = MEM_MAPPED, file-backed
 * private = MEM_IMAGE, the rest MEM_PRIVATE). Failures set errno, which .NET's SetLastError reads. */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/uio.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define MEM_COMMIT 0x1000
#define MEM_RESERVE 0x2000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define MEM_MAPPED 0x40000
#define MEM_IMAGE 0x1000000
#define STILL_ACTIVE 259

typedef struct {
    void *BaseAddress;
    void *AllocationBase;
    DWORD AllocationProtect;
    uint16_t PartitionId;
    size_t RegionSize;
    DWORD State;
    DWORD Protect;
    DWORD Type;
} MEMORY_BASIC_INFORMATION;

/* Handles are the pid shifted left (Windows handles are multiples of 4, never 0). */
static pid_t pid_of(HANDLE h) { return (pid_t)((uintptr_t)h >> 2); }

static int alive(pid_t pid)
{
    char path[64], buf[512];
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *p = strrchr(buf, ')'); /* the state follows the command name */
    return p && p[1] == ' ' && p[2] != 'Z' && p[2] != 'X';
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)access; (void)inherit;
    if (pid == 0 || !alive((pid_t)pid)) { errno = ESRCH; return NULL; }
    return (HANDLE)((uintptr_t)pid << 2);
}

BOOL CloseHandle(HANDLE h) { return h != NULL; }

BOOL GetExitCodeProcess(HANDLE h, DWORD *code)
{
    /* The exit code of a process that is not our child is not known here: 0 once it is gone. */
    *code = alive(pid_of(h)) ? STILL_ACTIVE : 0;
    return 1;
}

BOOL ReadProcessMemory(HANDLE h, const void *addr, void *buf, size_t size, size_t *read)
{
    struct iovec local = { buf, size }, remote = { (void *)addr, size };
    ssize_t n = size ? process_vm_readv(pid_of(h), &local, 1, &remote, 1, 0) : 0;
    if (read) *read = n > 0 ? (size_t)n : 0;
    if (n < 0) return 0;
    if ((size_t)n != size) { errno = EFAULT; return 0; } /* ERROR_PARTIAL_COPY */
    return 1;
}

static DWORD protect_of(const char *perms)
{
    int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
    if (!r && !w && !x) return 0x01;                /* PAGE_NOACCESS */
    if (x) return w ? 0x40 : (r ? 0x20 : 0x10);     /* EXECUTE_READWRITE / _READ / EXECUTE */
    return w ? 0x04 : 0x02;                         /* READWRITE / READONLY */
}

size_t VirtualQueryEx(HANDLE h, const void *addr, MEMORY_BASIC_INFORMATION *mbi, size_t len)
{
    if (len < sizeof *mbi) { errno = EINVAL; return 0; }
    char path[64], line[4096];
    snprintf(path, sizeof path, "/proc/%d/maps", (int)pid_of(h));
    FILE *f = fopen(path, "r");
    if (!f) { errno = ESRCH; return 0; }
    uint64_t a = (uint64_t)(uintptr_t)addr & ~0xFFFULL, top = 1ULL << 47;
    int found = 0;
    while (fgets(line, sizeof line, f)) {
        unsigned long long start, end, off;
        char perms[8] = "", dev[16];
        unsigned long inode;
        int name_at = 0;
        if (sscanf(line, "%llx-%llx %7s %llx %15s %lu %n", &start, &end, perms, &off, dev, &inode,
                   &name_at) < 6)
            continue;
        if (start >= 1ULL << 63) continue; /* kernel-side entries such as [vsyscall] */
        while (top < end) top <<= 1;
        if (end <= a) continue;
        memset(mbi, 0, sizeof *mbi);
        if (a < start) { /* the gap before this mapping */
            mbi->BaseAddress = (void *)(uintptr_t)a;
            mbi->RegionSize = start - a;
            mbi->State = MEM_FREE;
            mbi->Protect = 0x01;
        } else {
            int shared = perms[3] == 's', none = !strncmp(perms, "---", 3);
            const char *name = name_at ? line + name_at : "";
            mbi->BaseAddress = (void *)(uintptr_t)a;
            mbi->AllocationBase = (void *)(uintptr_t)start;
            mbi->RegionSize = end - a;
            mbi->State = none ? MEM_RESERVE : MEM_COMMIT;
            mbi->Protect = none ? 0 : protect_of(perms);
            mbi->AllocationProtect = protect_of(perms);
            mbi->Type = shared ? MEM_MAPPED : (inode != 0 && name[0] == '/') ? MEM_IMAGE : MEM_PRIVATE;
        }
        found = 1;
        break;
    }
    fclose(f);
    if (!found) { /* past the last mapping: free up to the top of user space, then nothing */
        if (a >= top) { errno = EINVAL; return 0; }
        memset(mbi, 0, sizeof *mbi);
        mbi->BaseAddress = (void *)(uintptr_t)a;
        mbi->RegionSize = top - a;
        mbi->State = MEM_FREE;
        mbi->Protect = 0x01;
    }
    return sizeof *mbi;
}
