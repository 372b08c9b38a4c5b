/* Stand-in for the Eden emulator running the game (built as stubs/build/eden, so the process is
 * named eden). Like Eden it reserves a 2^39-byte guest arena (PROT_NONE) and maps guest memory
 * into it as shared views of one memfd: every 4 KiB guest page that the memory image declares is
 * its own view, so a game module of N pages gives N views. The image is a text file given on the
 * command line (format in the README, "Eden stand-in memory images"); it is re-read whenever it or
 * a file it includes changes, and every page is then rewritten in full.
 *
 *   usage: eden IMAGE
 *   prints "eden: pid P arena 0xA main 0xM views N" after each load (main 0 without a module). */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define PAGE 4096ULL
#define ARENA (1ULL << 39)

/* ---- a page table: guest page number -> index (open addressing, grows) ---- */
typedef struct { uint64_t *keys; long *vals; size_t cap, n; } table;

static long tget(const table *t, uint64_t k)
{
    if (!t->cap) return -1;
    for (size_t i = (k * 0x9E3779B97F4A7C15ULL) & (t->cap - 1);; i = (i + 1) & (t->cap - 1)) {
        if (t->vals[i] < 0) return -1;
        if (t->keys[i] == k) return t->vals[i];
    }
}

static void tput(table *t, uint64_t k, long v)
{
    if ((t->n + 1) * 2 > t->cap) {
        table g = { 0 };
        g.cap = t->cap ? t->cap * 2 : 64;
        g.keys = malloc(g.cap * sizeof *g.keys);
        g.vals = malloc(g.cap * sizeof *g.vals);
        for (size_t i = 0; i < g.cap; i++) g.vals[i] = -1;
        for (size_t i = 0; i < t->cap; i++)
            if (t->vals[i] >= 0) tput(&g, t->keys[i], t->vals[i]);
        free(t->keys); free(t->vals);
        *t = g;
    }
    size_t i = (k * 0x9E3779B97F4A7C15ULL) & (t->cap - 1);
    while (t->vals[i] >= 0 && t->keys[i] != k) i = (i + 1) & (t->cap - 1);
    if (t->vals[i] < 0) t->n++;
    t->keys[i] = k;
    t->vals[i] = v;
}

static void tfree(table *t) { free(t->keys); free(t->vals); memset(t, 0, sizeof *t); }

/* ---- the image being read: its pages and contents ---- */
typedef struct {
    table index;        /* guest page -> number in pages[] */
    uint64_t *gpages;   /* guest page numbers, in order of first use */
    uint8_t **data;     /* their 4 KiB contents */
    size_t n, cap;
    uint64_t main_base; /* 0 without a module */
    char **files; size_t nfiles; /* the files read, to watch */
    char *stamp;        /* how they looked when read */
    int errors;
} image;

static uint8_t *page_of(image *im, uint64_t gp)
{
    long i = tget(&im->index, gp);
    if (i >= 0) return im->data[i];
    if (im->n == im->cap) {
        im->cap = im->cap ? im->cap * 2 : 256;
        im->gpages = realloc(im->gpages, im->cap * sizeof *im->gpages);
        im->data = realloc(im->data, im->cap * sizeof *im->data);
    }
    im->gpages[im->n] = gp;
    im->data[im->n] = calloc(1, PAGE);
    tput(&im->index, gp, (long)im->n);
    return im->data[im->n++];
}

static void image_free(image *im)
{
    for (size_t i = 0; i < im->n; i++) free(im->data[i]);
    for (size_t i = 0; i < im->nfiles; i++) free(im->files[i]);
    free(im->gpages); free(im->data); free(im->files); free(im->stamp);
    tfree(&im->index);
    memset(im, 0, sizeof *im);
}

/* ---- parsing ---- */
typedef struct { const char *file; int line; image *im; const char *p; } cursor;

static int fail(cursor *c, const char *what)
{
    fprintf(stderr, "eden: %s:%d: %s\n", c->file, c->line, what);
    c->im->errors++;
    return 0;
}

static void skip_ws(cursor *c) { while (*c->p == ' ' || *c->p == '\t') c->p++; }

static int at_end(cursor *c) { skip_ws(c); return *c->p == 0 || *c->p == '#' || *c->p == '\r' || *c->p == '\n'; }

static int word(cursor *c, char *out, size_t max)
{
    skip_ws(c);
    size_t n = 0;
    while (*c->p && !isspace((unsigned char)*c->p) && *c->p != '#') {
        if (n + 1 < max) out[n++] = *c->p;
        c->p++;
    }
    out[n] = 0;
    return n > 0;
}

/* A number (0x hex or decimal) or "main" (the module's base), joined by + and -. */
static int expr(cursor *c, uint64_t *out)
{
    uint64_t v = 0;
    int sign = 1, any = 0;
    skip_ws(c);
    if (*c->p == '-') { sign = -1; c->p++; }
    for (;;) {
        skip_ws(c);
        uint64_t term;
        if (!strncmp(c->p, "main", 4) && !isalnum((unsigned char)c->p[4])) {
            if (!c->im->main_base) return fail(c, "'main' used before the module line");
            term = c->im->main_base;
            c->p += 4;
        } else if (isdigit((unsigned char)*c->p)) {
            char *end;
            errno = 0;
            term = strtoull(c->p, &end, 0);
            if (errno || isalnum((unsigned char)*end)) return fail(c, "bad number");
            c->p = end;
        } else {
            return fail(c, any ? "a term must follow + or -" : "expected a number or 'main'");
        }
        v = sign > 0 ? v + term : v - term;
        any = 1;
        skip_ws(c);
        if (*c->p == '+') { sign = 1; c->p++; }
        else if (*c->p == '-') { sign = -1; c->p++; }
        else break;
    }
    *out = v;
    return 1;
}

/* Writes n bytes at a guest address, across pages as needed. */
static int put(cursor *c, uint64_t addr, const void *src, size_t n)
{
    if (addr == 0 || addr >= ARENA || n > ARENA - addr) return fail(c, "address outside the arena");
    const uint8_t *s = src;
    while (n) {
        size_t off = addr & (PAGE - 1), k = PAGE - off < n ? PAGE - off : n;
        memcpy(page_of(c->im, addr / PAGE) + off, s, k);
        addr += k; s += k; n -= k;
    }
    return 1;
}

static int hexval(int ch)
{
    if (ch >= '0' && ch <= '9') return ch - '0';
    ch = tolower(ch);
    return ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : -1;
}

/* A double-quoted string with \\ \" \n \r \t \0 \xHH (one byte) and \uHHHH (a code point)
 * escapes, as UTF-8 into out; returns its length or -1. */
static long quoted(cursor *c, uint8_t *out, size_t max)
{
    skip_ws(c);
    if (*c->p != '"') { fail(c, "a string must be in double quotes"); return -1; }
    c->p++;
    size_t n = 0;
    while (*c->p != '"') {
        if (!*c->p || *c->p == '\n') { fail(c, "unterminated string"); return -1; }
        if (n + 4 >= max) { fail(c, "string too long"); return -1; }
        if (*c->p != '\\') { out[n++] = (uint8_t)*c->p++; continue; }
        c->p++;
        char e = *c->p++;
        if (e == 'n') out[n++] = '\n';
        else if (e == 'r') out[n++] = '\r';
        else if (e == 't') out[n++] = '\t';
        else if (e == '0') out[n++] = 0;
        else if (e == '\\' || e == '"') out[n++] = (uint8_t)e;
        else if (e == 'x' || e == 'u') {
            int digits = e == 'x' ? 2 : 4;
            unsigned cp = 0;
            for (int i = 0; i < digits; i++) {
                int h = hexval((unsigned char)*c->p);
                if (h < 0) { fail(c, "bad escape"); return -1; }
                cp = cp * 16 + (unsigned)h;
                c->p++;
            }
            if (e == 'x' || cp < 0x80) out[n++] = (uint8_t)cp;
            else if (cp < 0x800) { out[n++] = 0xC0 | cp >> 6; out[n++] = 0x80 | (cp & 0x3F); }
            else { out[n++] = 0xE0 | cp >> 12; out[n++] = 0x80 | (cp >> 6 & 0x3F); out[n++] = 0x80 | (cp & 0x3F); }
        } else { fail(c, "bad escape"); return -1; }
    }
    c->p++;
    return (long)n;
}

/* UTF-8 to UTF-16LE (surrogate pairs above U+FFFF); returns the byte count. */
static size_t to_utf16(const uint8_t *s, size_t n, uint8_t *out)
{
    size_t o = 0;
    for (size_t i = 0; i < n;) {
        uint32_t cp = s[i];
        int more = cp >= 0xF0 ? 3 : cp >= 0xE0 ? 2 : cp >= 0xC0 ? 1 : 0;
        if (more) cp &= 0x3F >> more;
        i++;
        for (int k = 0; k < more && i < n; k++, i++) cp = cp << 6 | (s[i] & 0x3F);
        if (cp >= 0x10000) {
            cp -= 0x10000;
            uint16_t hi = 0xD800 | cp >> 10, lo = 0xDC00 | (cp & 0x3FF);
            out[o++] = hi & 0xFF; out[o++] = hi >> 8; out[o++] = lo & 0xFF; out[o++] = lo >> 8;
        } else {
            out[o++] = cp & 0xFF; out[o++] = cp >> 8;
        }
    }
    return o;
}

static void load_file(image *im, const char *path, int depth);

static void parse_line(cursor *c, const char *dir, int depth)
{
    char first[64], type[16];
    if (at_end(c)) return;
    const char *start = c->p;
    word(c, first, sizeof first);
    if (!strcmp(first, "include")) {
        char name[4096], full[8192];
        if (!word(c, name, sizeof name)) { fail(c, "include needs a file"); return; }
        if (name[0] == '/') snprintf(full, sizeof full, "%s", name);
        else snprintf(full, sizeof full, "%s/%s", dir, name);
        if (depth >= 8) { fail(c, "includes nested too deep"); return; }
        load_file(c->im, full, depth + 1);
        return;
    }
    if (!strcmp(first, "module")) {
        uint64_t base, size;
        if (c->im->main_base) { fail(c, "only one module"); return; }
        if (!expr(c, &base) || !expr(c, &size)) return;
        if (!base || base & (PAGE - 1) || !size || base >= ARENA || size > ARENA - base) {
            fail(c, "the module needs a nonzero page-aligned base and a size inside the arena");
            return;
        }
        c->im->main_base = base;
        for (uint64_t gp = base / PAGE; gp < (base + size + PAGE - 1) / PAGE; gp++) page_of(c->im, gp);
        if (!at_end(c)) fail(c, "unexpected text after the module line");
        return;
    }
    uint64_t addr;
    c->p = start; /* the address is an expression: read it again */
    if (!expr(c, &addr)) return;
    if (!word(c, type, sizeof type)) { fail(c, "missing type"); return; }
    uint8_t buf[8192];
    size_t n = 0;
    if (!strcmp(type, "utf8") || !strcmp(type, "utf16")) {
        uint8_t s[4096];
        long len = quoted(c, s, sizeof s);
        if (len < 0) return;
        if (type[3] == '8') { memcpy(buf, s, (size_t)len); n = (size_t)len; buf[n++] = 0; }
        else { n = to_utf16(s, (size_t)len, buf); buf[n++] = 0; buf[n++] = 0; }
    } else if (!strcmp(type, "bytes")) {
        for (;;) {
            skip_ws(c);
            int hi = hexval((unsigned char)c->p[0]), lo = hi < 0 ? -1 : hexval((unsigned char)c->p[1]);
            if (hi < 0 || lo < 0) break;
            if (n == sizeof buf) { fail(c, "too many bytes on one line"); return; }
            buf[n++] = (uint8_t)(hi * 16 + lo);
            c->p += 2;
        }
        if (!n) { fail(c, "bytes needs hex digits"); return; }
    } else if (!strcmp(type, "f32") || !strcmp(type, "f64")) {
        char *end;
        skip_ws(c);
        double d = strtod(c->p, &end);
        if (end == c->p) { fail(c, "bad float"); return; }
        c->p = end;
        if (type[1] == '3') { float f = (float)d; memcpy(buf, &f, n = 4); }
        else memcpy(buf, &d, n = 8);
    } else {
        static const char *names[] = { "u8", "i8", "u16", "i16", "u32", "i32", "u64", "i64", "ptr" };
        static const size_t sizes[] = { 1, 1, 2, 2, 4, 4, 8, 8, 8 };
        for (size_t i = 0; i < sizeof names / sizeof *names; i++)
            if (!strcmp(type, names[i])) n = sizes[i];
        if (!n) { fail(c, "unknown type"); return; }
        uint64_t v;
        if (!expr(c, &v)) return;
        memcpy(buf, &v, n); /* little-endian, as the guest */
    }
    if (!at_end(c)) { fail(c, "unexpected text after the value"); return; }
    put(c, addr, buf, n);
}

/* A file's modification time, size and inode, to see it change. */
static void stamp_add(char **s, const char *path)
{
    struct stat st;
    if (stat(path, &st) != 0) memset(&st, 0, sizeof st);
    size_t len = *s ? strlen(*s) : 0;
    *s = realloc(*s, len + 96);
    snprintf(*s + len, 96, "%lld.%ld:%lld:%llu;", (long long)st.st_mtim.tv_sec, st.st_mtim.tv_nsec,
             (long long)st.st_size, (unsigned long long)st.st_ino);
}

static void load_file(image *im, const char *path, int depth)
{
    im->files = realloc(im->files, (im->nfiles + 1) * sizeof *im->files);
    im->files[im->nfiles++] = strdup(path);
    stamp_add(&im->stamp, path); /* before reading, so a write during the read is seen later */
    FILE *f = fopen(path, "r");
    if (!f) { fprintf(stderr, "eden: cannot read %s: %s\n", path, strerror(errno)); im->errors++; return; }
    char dir[4096];
    snprintf(dir, sizeof dir, "%s", path);
    char *slash = strrchr(dir, '/');
    if (slash) *slash = 0; else strcpy(dir, ".");
    char *line = NULL;
    size_t cap = 0;
    cursor c = { path, 0, im, NULL };
    while (getline(&line, &cap, f) >= 0) {
        c.line++;
        c.p = line;
        parse_line(&c, dir, depth);
    }
    free(line);
    fclose(f);
}

/* ---- the arena and its views ---- */
static uint8_t *arena;
static int backing;             /* the memfd behind every view */
static table mapped;            /* guest page -> slot in the memfd */
static long *free_slots, nfree, next_slot;

/* Slot k sits at file offset 2k pages, so views of neighbouring guest pages never touch in the
 * file and stay separate mappings. */
static long take_slot(void)
{
    if (nfree) return free_slots[--nfree];
    long s = next_slot++;
    if (ftruncate(backing, (off_t)((2 * s + 1) * PAGE)) != 0) { perror("eden: ftruncate"); exit(1); }
    return s;
}

static size_t apply(image *im)
{
    table now = { 0 };
    for (size_t i = 0; i < im->n; i++) {
        uint64_t gp = im->gpages[i];
        uint8_t *host = arena + gp * PAGE;
        long slot = tget(&mapped, gp);
        if (slot < 0) {
            slot = take_slot();
            if (mmap(host, PAGE, PROT_READ | PROT_WRITE, MAP_SHARED | MAP_FIXED, backing,
                     (off_t)(2 * slot * PAGE)) == MAP_FAILED) { perror("eden: map view"); exit(1); }
        }
        memcpy(host, im->data[i], PAGE);
        tput(&now, gp, slot);
    }
    /* Pages the image no longer holds go back to the reservation. */
    for (size_t i = 0; i < mapped.cap; i++) {
        if (mapped.vals[i] < 0 || tget(&now, mapped.keys[i]) >= 0) continue;
        if (mmap(arena + mapped.keys[i] * PAGE, PAGE, PROT_NONE,
                 MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE | MAP_FIXED, -1, 0) == MAP_FAILED) {
            perror("eden: unmap view"); exit(1);
        }
        free_slots = realloc(free_slots, (nfree + 1) * sizeof *free_slots);
        free_slots[nfree++] = mapped.vals[i];
    }
    tfree(&mapped);
    mapped = now;
    return mapped.n;
}

/* How the files look now. */
static char *stamp(char **files, size_t n)
{
    char *s = strdup("");
    for (size_t i = 0; i < n; i++) stamp_add(&s, files[i]);
    return s;
}

int main(int argc, char **argv)
{
    if (argc != 2) { fprintf(stderr, "usage: eden IMAGE\n"); return 2; }
    arena = mmap(NULL, ARENA, PROT_NONE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE, -1, 0);
    if (arena == MAP_FAILED) { perror("eden: reserve the arena"); return 1; }
    backing = memfd_create("eden-guest", 0);
    if (backing < 0) { perror("eden: memfd_create"); return 1; }
    char **files = NULL, *last = NULL;
    size_t nfiles = 0;
    for (;;) {
        char *now = last ? stamp(files, nfiles) : NULL;
        if (!last || strcmp(now, last) != 0) {
            image im = { 0 };
            load_file(&im, argv[1], 0);
            size_t views = apply(&im);
            printf("eden: pid %d arena 0x%llx main 0x%llx views %zu%s\n", (int)getpid(),
                   (unsigned long long)(uintptr_t)arena, (unsigned long long)im.main_base, views,
                   im.errors ? " (with errors: see stderr)" : "");
            fflush(stdout);
            for (size_t i = 0; i < nfiles; i++) free(files[i]);
            free(files);
            free(last);
            files = im.files; nfiles = im.nfiles; last = im.stamp;
            im.files = NULL; im.nfiles = 0; im.stamp = NULL;
            image_free(&im);
            free(now);
        } else {
            free(now);
        }
        struct timespec nap = { 0, 50 * 1000 * 1000 };
        nanosleep(&nap, NULL);
    }
}
