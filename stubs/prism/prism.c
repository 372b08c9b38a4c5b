/*
 * Stand-in for the Prism speech library (prism.dll on Windows; built here as libprism.so, which
 * .NET loads for DllImport("prism")). It holds only the C functions of Prism's API (include/prism.h)
 * that the program calls, with two backends in priority order:
 *   - "Screen reader": a screen-reader-like backend. It runs while the file named by the
 *     PRISM_STUB_READER environment variable exists; otherwise it fails to initialize with
 *     PRISM_ERROR_BACKEND_NOT_AVAILABLE, and a started one answers that error once the file is gone.
 *   - "SAPI": the standalone voice, always available.
 * Each spoken line is written to standard output, or appended to the file named by PRISM_STUB_OUT:
 *   [SAPI] Hello.            (queued behind what is being spoken)
 *   [SAPI] (interrupt) Hello. (cuts off what is being spoken)
 *   [SAPI] (stop)
 * As Prism does, a thread polls the backends' availability and calls the configured
 * availability_callback when the screen reader comes or goes.
 */
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint64_t PrismBackendId;
typedef void (*PrismAvailabilityCallback)(void *userdata, PrismBackendId backend, const char *name, bool available);

/* Laid out as prism.h's PrismConfig, version 4. */
typedef struct {
  uint8_t version;
  void *registry;
  PrismAvailabilityCallback availability_callback;
  void *availability_userdata;
  uint32_t availability_poll_interval_ms;
  uint32_t availability_debounce_samples;
  uint32_t availability_backoff_max_ms;
  bool availability_auto_power_manage;
  void (*availability_baseline_callback)(void *userdata);
} PrismConfig;

enum { PRISM_OK = 0, PRISM_ERROR_NOT_INITIALIZED = 1, PRISM_ERROR_ALREADY_INITIALIZED = 15,
       PRISM_ERROR_BACKEND_NOT_AVAILABLE = 16, PRISM_ERROR_COUNT = 24 };

static const char *const errors[PRISM_ERROR_COUNT] = {
  "Success", "Not initialized", "Invalid parameter", "Not implemented", "No voices",
  "Voice not found", "Speak failure", "Memory failure", "Range out of bounds", "Internal error",
  "Not speaking", "Not paused", "Already paused", "Invalid UTF-8", "Invalid operation",
  "Already initialized", "Backend not available", "Unknown error", "Invalid audio format",
  "Internal backend limit exceeded", "Backend entered undefined state", "Library load failed",
  "Library invalid", "Incompatible ABI",
};

/* The ids are Prism's own for SAPI; the screen reader's is this stand-in's. */
static const struct { PrismBackendId id; const char *name; } backends[] = {
  { UINT64_C(0x5354414E44494E31), "Screen reader" },
  { UINT64_C(0x1D6DF72422CEEE66), "SAPI" },
};
enum { READER = 0, SAPI = 1, COUNT = 2 };

typedef struct {
  PrismAvailabilityCallback callback;
  void *userdata;
  uint32_t interval_ms;
  bool was;  /* the screen reader's state at init, the poller's baseline */
  volatile bool stopping;
  pthread_t poller;
  bool polling;
} PrismContext;

typedef struct { int which; bool initialized; } PrismBackend;

static pthread_mutex_t out_lock = PTHREAD_MUTEX_INITIALIZER;

static bool available(int which) {
  if (which != READER) return true;
  const char *marker = getenv("PRISM_STUB_READER");
  return marker && *marker && access(marker, F_OK) == 0;
}

static void say(const PrismBackend *b, const char *what, const char *text) {
  pthread_mutex_lock(&out_lock);
  const char *path = getenv("PRISM_STUB_OUT");
  FILE *f = path && *path ? fopen(path, "a") : stdout;
  if (f) {
    fprintf(f, "[%s] %s%s\n", backends[b->which].name, what, text);
    if (f == stdout) fflush(f); else fclose(f);
  }
  pthread_mutex_unlock(&out_lock);
}

static void *poll_availability(void *arg) {
  PrismContext *ctx = arg;
  bool was = ctx->was;
  while (!ctx->stopping) {
    usleep(ctx->interval_ms * 1000u);
    bool now = available(READER);
    if (now != was) ctx->callback(ctx->userdata, backends[READER].id, backends[READER].name, now);
    was = now;
  }
  return NULL;
}

PrismConfig prism_config_init(void) {
  PrismConfig cfg;
  memset(&cfg, 0, sizeof cfg);
  cfg.version = 4;
  return cfg;
}

PrismContext *prism_init(PrismConfig *cfg) {
  PrismContext *ctx = calloc(1, sizeof *ctx);
  if (!ctx || !cfg || !cfg->availability_callback) return ctx;
  ctx->callback = cfg->availability_callback;
  ctx->userdata = cfg->availability_userdata;
  ctx->interval_ms = cfg->availability_poll_interval_ms ? cfg->availability_poll_interval_ms : 100;
  ctx->was = available(READER);
  ctx->polling = pthread_create(&ctx->poller, NULL, poll_availability, ctx) == 0;
  return ctx;
}

void prism_shutdown(PrismContext *ctx) {
  if (!ctx) return;
  ctx->stopping = true;
  if (ctx->polling) pthread_join(ctx->poller, NULL);
  free(ctx);
}

size_t prism_registry_count(PrismContext *ctx) { (void)ctx; return COUNT; }

PrismBackendId prism_registry_id_at(PrismContext *ctx, size_t index) {
  (void)ctx;
  return index < COUNT ? backends[index].id : 0;
}

static int find(PrismBackendId id) {
  for (int i = 0; i < COUNT; i++)
    if (backends[i].id == id) return i;
  return -1;
}

const char *prism_registry_name(PrismContext *ctx, PrismBackendId id) {
  (void)ctx;
  int i = find(id);
  return i < 0 ? NULL : backends[i].name;
}

PrismBackend *prism_registry_create(PrismContext *ctx, PrismBackendId id) {
  (void)ctx;
  int i = find(id);
  if (i < 0) return NULL;
  PrismBackend *b = calloc(1, sizeof *b);
  if (b) b->which = i;
  return b;
}

int prism_backend_initialize(PrismBackend *b) {
  if (b->initialized) return PRISM_ERROR_ALREADY_INITIALIZED;
  if (!available(b->which)) return PRISM_ERROR_BACKEND_NOT_AVAILABLE;
  b->initialized = true;
  return PRISM_OK;
}

const char *prism_backend_name(PrismBackend *b) { return backends[b->which].name; }

int prism_backend_output(PrismBackend *b, const char *text, bool interrupt) {
  if (!b->initialized) return PRISM_ERROR_NOT_INITIALIZED;
  if (!available(b->which)) return PRISM_ERROR_BACKEND_NOT_AVAILABLE;
  say(b, interrupt ? "(interrupt) " : "", text);
  return PRISM_OK;
}

int prism_backend_stop(PrismBackend *b) {
  if (!b->initialized) return PRISM_ERROR_NOT_INITIALIZED;
  if (!available(b->which)) return PRISM_ERROR_BACKEND_NOT_AVAILABLE;
  say(b, "(stop)", "");
  return PRISM_OK;
}

void prism_backend_free(PrismBackend *b) { free(b); }

const char *prism_error_string(int error) {
  return error >= 0 && error < PRISM_ERROR_COUNT ? errors[error] : "Unknown error";
}
