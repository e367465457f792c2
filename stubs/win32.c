/*
 * Stand-in for the Win32 (KERNEL32.dll) and C runtime (MSVCR100.dll) functions that the module calls,
 * and for the OS layer (xnOS*) and allocator that were linked into it. Part of the stand-in library
 * that the assembly's .dll.config maps those DLL names to. Every block the module addresses through a
 * 32-bit int lies below 2 GiB, so the allocator hands out only such memory.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <time.h>

#define HEADER 16

void* NativeAlloc(uint32_t size) {
  size_t total = (size_t)size + HEADER;
#ifdef MAP_32BIT
  char* block = mmap(NULL, total, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
#else
  static uintptr_t hint = 0x10000000;
  char* block = MAP_FAILED;
  for (; block == MAP_FAILED && hint + total < 0x80000000u; hint += 0x10000) {
    block = mmap((void*)hint, total, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
  }
#endif
  if (block == MAP_FAILED) {
    return NULL;
  }
  *(size_t*)block = total;
  return block + HEADER;
}

void NativeFree(void* pointer) {
  if (pointer != NULL) {
    char* block = (char*)pointer - HEADER;
    munmap(block, *(size_t*)block);
  }
}

void* new(uint32_t size) { return NativeAlloc(size); }
void delete(void* pointer) { NativeFree(pointer); }

void xnOSMemCopy(void* destination, const void* source, uint32_t size) { memmove(destination, source, size); }
void xnOSMemSet(void* destination, uint8_t value, uint32_t size) { memset(destination, value, size); }

/* Pointers are kept XORed with a secret chosen when the library loads. */
static uintptr_t pointer_secret;
__attribute__((constructor)) static void choose_secret(void) {
  struct timespec now;
  clock_gettime(CLOCK_REALTIME, &now);
  pointer_secret = ((uintptr_t)now.tv_nsec * 2654435761u) ^ (uintptr_t)&now ^ 0x5a5a5a5a;
}
void* EncodePointer(void* pointer) { return (void*)((uintptr_t)pointer ^ pointer_secret); }
void* DecodePointer(void* pointer) { return (void*)((uintptr_t)pointer ^ pointer_secret); }
void* _encoded_null(void) { return EncodePointer(NULL); }

void _cexit(void) { fflush(NULL); }

/* Between the module's 2-byte char and 1-byte strings; count 0xFFFFFFFF truncates to fit. */
#define TRUNCATE 0xFFFFFFFFu
static int convert(uint32_t* converted, void* destination, int wide, uint32_t destinationSize, const void* source, uint32_t count) {
  uint32_t n = 0;
  int result = 0;
#define AT(text, wideText, i) ((wideText) ? ((const uint16_t*)(text))[i] : ((const unsigned char*)(text))[i])
  while (n < count && AT(source, !wide, n) != 0) n++;
  if (n >= destinationSize) {
    if (count != TRUNCATE || destinationSize == 0) n = 0, result = ERANGE;
    else n = destinationSize - 1, result = 80; /* STRUNCATE */
  }
  for (uint32_t i = 0; i <= n; i++) {
    unsigned c = i < n ? AT(source, !wide, i) : 0;
    if (wide) ((uint16_t*)destination)[i] = (uint16_t)c;
    else ((char*)destination)[i] = c < 0x80 ? (char)c : '?';
  }
  if (converted != NULL && result != ERANGE) *converted = n + 1;
  return result;
}
int mbstowcs_s(uint32_t* converted, uint16_t* destination, uint32_t destinationSize, const char* source, uint32_t count) {
  return convert(converted, destination, 1, destinationSize, source, count);
}
int wcstombs_s(uint32_t* converted, char* destination, uint32_t destinationSize, const uint16_t* source, uint32_t count) {
  return convert(converted, destination, 0, destinationSize, source, count);
}

/* Events and threads: handles that the module keeps in 4-byte slots, so they come from NativeAlloc. */
typedef struct {
  pthread_mutex_t mutex;
  pthread_cond_t cond;
  int manualReset;
  int signaled;
} event;

static void deadline_after(struct timespec* deadline, uint32_t milliseconds) {
  clock_gettime(CLOCK_REALTIME, deadline);
  deadline->tv_sec += milliseconds / 1000;
  deadline->tv_nsec += (long)(milliseconds % 1000) * 1000000;
  if (deadline->tv_nsec >= 1000000000) {
    deadline->tv_sec++;
    deadline->tv_nsec -= 1000000000;
  }
}

void* CreateEventA(void* attributes, int manualReset, int initialState, const char* name) {
  event* e = NativeAlloc(sizeof(event));
  if (e == NULL) return NULL;
  pthread_mutex_init(&e->mutex, NULL);
  pthread_cond_init(&e->cond, NULL);
  e->manualReset = manualReset;
  e->signaled = initialState;
  return e;
}

int SetEvent(void* handle) {
  event* e = handle;
  pthread_mutex_lock(&e->mutex);
  e->signaled = 1;
  pthread_cond_broadcast(&e->cond);
  pthread_mutex_unlock(&e->mutex);
  return 1;
}

#define WAIT_TIMEOUT 258u
/* With the mutex held: waits until *flag is set or the time runs out. */
static int wait_for(pthread_mutex_t* mutex, pthread_cond_t* cond, const int* flag, uint32_t milliseconds) {
  struct timespec deadline;
  int timedOut = 0;
  deadline_after(&deadline, milliseconds);
  while (!*flag && !timedOut) {
    timedOut = pthread_cond_timedwait(cond, mutex, &deadline) == ETIMEDOUT;
  }
  return *flag;
}

uint32_t WaitForSingleObject(void* handle, uint32_t milliseconds) {
  event* e = handle;
  pthread_mutex_lock(&e->mutex);
  int signaled = wait_for(&e->mutex, &e->cond, &e->signaled, milliseconds);
  if (signaled && !e->manualReset) e->signaled = 0;
  pthread_mutex_unlock(&e->mutex);
  return signaled ? 0 : WAIT_TIMEOUT;
}

int CloseHandle(void* handle) {
  event* e = handle;
  if (e == NULL) return 0;
  pthread_cond_destroy(&e->cond);
  pthread_mutex_destroy(&e->mutex);
  NativeFree(e);
  return 1;
}

typedef uint32_t (*thread_proc)(void*);
typedef struct {
  pthread_t thread;
  pthread_mutex_t mutex;
  pthread_cond_t cond;
  thread_proc proc;
  void* param;
  int done;
  int closed;
} thread;

static void* thread_main(void* argument) {
  thread* t = argument;
  t->proc(t->param);
  pthread_mutex_lock(&t->mutex);
  t->done = 1;
  int closed = t->closed;
  pthread_cond_broadcast(&t->cond);
  pthread_mutex_unlock(&t->mutex);
  if (closed) NativeFree(t); /* closed before it ended: the thread frees its own handle */
  return NULL;
}

#define XN_STATUS_OK 0
#define XN_STATUS_ERROR 0x10001
#define XN_STATUS_OS_THREAD_TIMEOUT 0x20045
int xnOSCreateThread(thread_proc proc, void* param, void** threadHandle) {
  thread* t = NativeAlloc(sizeof(thread));
  if (t == NULL) return XN_STATUS_ERROR;
  pthread_mutex_init(&t->mutex, NULL);
  pthread_cond_init(&t->cond, NULL);
  t->proc = proc;
  t->param = param;
  if (pthread_create(&t->thread, NULL, thread_main, t) != 0) {
    NativeFree(t);
    return XN_STATUS_ERROR;
  }
  pthread_detach(t->thread);
  *threadHandle = t;
  return XN_STATUS_OK;
}

int xnOSWaitForThreadExit(void* threadHandle, uint32_t milliseconds) {
  thread* t = threadHandle;
  pthread_mutex_lock(&t->mutex);
  int done = wait_for(&t->mutex, &t->cond, &t->done, milliseconds);
  pthread_mutex_unlock(&t->mutex);
  return done ? XN_STATUS_OK : XN_STATUS_OS_THREAD_TIMEOUT;
}

int xnOSCloseThread(void** threadHandle) {
  thread* t = *threadHandle;
  if (t == NULL) return XN_STATUS_ERROR;
  pthread_mutex_lock(&t->mutex);
  int done = t->done;
  t->closed = 1;
  pthread_mutex_unlock(&t->mutex);
  if (done) NativeFree(t);
  *threadHandle = NULL;
  return XN_STATUS_OK;
}
