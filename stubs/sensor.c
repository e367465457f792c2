/*
 * Stand-in for the depth sensor's runtime (a device): NuiGetSensorCount, NuiCreateSensorByIndex,
 * NuiCreateSensorById, NuiSetDeviceStatusCallback and the sensor members that the driver calls.
 * Its sensors come from input: SENSOR_STUB_COUNT says how many there are, and each stream's frames
 * are read from raw files in the folder that SENSOR_STUB_FRAMES names: depth.raw and ir.raw (16 bits a
 * pixel), color.raw (BGRX), frame after frame at the stream's resolution, played in a loop. It keeps
 * each sensor's colour camera settings, computes the depth-to-colour mapping, and NuiStub_PlugSensor
 * plugs or unplugs a sensor as a test asks, firing the registered status callback.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NUI_NOTCONNECTED ((HRESULT)0x8007048F)
#define E_NUI_DEVICE_NOT_READY ((HRESULT)0x80070015)
#define MAX_SENSORS 8
#define FRAME_MILLISECONDS 33

void* NativeAlloc(uint32_t size);
void NativeFree(void* pointer);
int SetEvent(void* handle);

typedef void (*status_proc)(HRESULT hrStatus, const uint16_t* instanceName, const uint16_t* uniqueDeviceName, void* userData);

typedef struct { int32_t Pitch; int32_t size; void* pBits; } locked_rect;
typedef struct { int64_t timeStamp; uint32_t frameNumber; int32_t imageType; int32_t resolution; void* texture; uint32_t flags; } image_frame;

struct image_stream;
typedef struct { const void* const* vtable; struct image_stream* owner; } texture;
typedef struct image_stream {
  int open, imageType, resolution, width, height, bytesPerPixel;
  void* event;
  uint32_t frameNumber;
  int64_t startTime, nextDue;
  uint8_t* buffer;
  texture texture;
} image_stream;
typedef struct { const void* const* vtable; int32_t autoWhiteBalance, autoExposure; } camera_settings;
typedef struct {
  const void* const* vtable;
  int present, initialized;
  camera_settings settings;
  image_stream streams[3];
  uint16_t name[32];
} sensor;

static sensor* sensors[MAX_SENSORS];
static status_proc statusCallback;
static void* statusUserData;

static int64_t now_milliseconds(void) {
  struct timespec now;
  clock_gettime(CLOCK_MONOTONIC, &now);
  return (int64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

static int resolution_size(int resolution, int* width, int* height) {
  static const int widths[] = {80, 320, 640, 1280}, heights[] = {60, 240, 480, 960};
  if (resolution < 0 || resolution > 3) return 0;
  *width = widths[resolution];
  *height = heights[resolution];
  return 1;
}

static HRESULT texture_LockRect(texture* t, uint32_t level, locked_rect* rect, void* unusedRect, uint32_t flags) {
  image_stream* s = t->owner;
  rect->Pitch = s->width * s->bytesPerPixel;
  rect->size = rect->Pitch * s->height;
  rect->pBits = s->buffer;
  return S_OK;
}
static const void* const textureVtable[] = {(void*)texture_LockRect};

static HRESULT settings_SetAutoWhiteBalance(camera_settings* c, int32_t on) { c->autoWhiteBalance = on != 0; return S_OK; }
static HRESULT settings_GetAutoWhiteBalance(camera_settings* c, int32_t* on) { *on = c->autoWhiteBalance; return S_OK; }
static HRESULT settings_SetAutoExposure(camera_settings* c, int32_t on) { c->autoExposure = on != 0; return S_OK; }
static HRESULT settings_GetAutoExposure(camera_settings* c, int32_t* on) { *on = c->autoExposure; return S_OK; }
static const void* const settingsVtable[] = {(void*)settings_SetAutoWhiteBalance, (void*)settings_GetAutoWhiteBalance,
                                             (void*)settings_SetAutoExposure, (void*)settings_GetAutoExposure};

static uint32_t sensor_Release(sensor* s) { return 0; }
static HRESULT sensor_NuiInitialize(sensor* s, uint32_t flags) {
  if (!s->present) return E_NUI_NOTCONNECTED;
  s->initialized = 1;
  return S_OK;
}
static void sensor_NuiShutdown(sensor* s) {
  for (int i = 0; i < 3; i++) {
    free(s->streams[i].buffer);
    memset(&s->streams[i], 0, sizeof(image_stream));
  }
  s->initialized = 0;
}

/* Image types: 1 colour (BGRX), 4 depth, 5 infrared; each has one stream. */
static HRESULT sensor_NuiImageStreamOpen(sensor* s, int32_t imageType, int32_t resolution, uint32_t flags, uint32_t frameLimit, void* nextFrameEvent, void** streamHandle) {
  int slot = imageType == 4 ? 0 : imageType == 1 ? 1 : imageType == 5 ? 2 : -1;
  int width, height;
  if (slot < 0 || !resolution_size(resolution, &width, &height)) return E_INVALIDARG;
  if (!s->initialized || !s->present) return E_NUI_DEVICE_NOT_READY;
  image_stream* stream = &s->streams[slot];
  free(stream->buffer);
  stream->open = 1;
  stream->imageType = imageType;
  stream->resolution = resolution;
  stream->width = width;
  stream->height = height;
  stream->bytesPerPixel = imageType == 1 ? 4 : 2;
  stream->buffer = calloc((size_t)width * height, stream->bytesPerPixel);
  stream->event = nextFrameEvent;
  stream->frameNumber = 0;
  stream->startTime = stream->nextDue = now_milliseconds();
  stream->texture.vtable = textureVtable;
  stream->texture.owner = stream;
  *streamHandle = stream;
  SetEvent(nextFrameEvent);
  return S_OK;
}

static void read_frame(image_stream* stream) {
  const char* folder = getenv("SENSOR_STUB_FRAMES");
  const char* file = stream->imageType == 4 ? "depth.raw" : stream->imageType == 1 ? "color.raw" : "ir.raw";
  size_t frameSize = (size_t)stream->width * stream->height * stream->bytesPerPixel;
  char path[4096];
  memset(stream->buffer, 0, frameSize);
  if (folder == NULL) return;
  snprintf(path, sizeof(path), "%s/%s", folder, file);
  FILE* input = fopen(path, "rb");
  if (input == NULL) return;
  fseek(input, 0, SEEK_END);
  long frames = ftell(input) / (long)frameSize;
  if (frames > 0) {
    fseek(input, (long)(stream->frameNumber % frames) * (long)frameSize, SEEK_SET);
    if (fread(stream->buffer, 1, frameSize, input) != frameSize) memset(stream->buffer, 0, frameSize);
  }
  fclose(input);
}

static HRESULT sensor_NuiImageStreamGetNextFrame(sensor* s, image_stream* stream, uint32_t milliseconds, image_frame* frame) {
  if (!s->present) return E_NUI_NOTCONNECTED;
  if (!stream->open) return E_FAIL;
  int64_t now = now_milliseconds();
  if (stream->nextDue > now) usleep((useconds_t)(stream->nextDue - now) * 1000);
  stream->nextDue += FRAME_MILLISECONDS;
  read_frame(stream);
  memset(frame, 0, sizeof(image_frame));
  frame->timeStamp = (int64_t)stream->frameNumber * FRAME_MILLISECONDS;
  frame->frameNumber = stream->frameNumber++;
  frame->imageType = stream->imageType;
  frame->resolution = stream->resolution;
  frame->texture = &stream->texture;
  return S_OK;
}

static HRESULT sensor_NuiImageStreamReleaseFrame(sensor* s, image_stream* stream, image_frame* frame) {
  if (!stream->open) return E_FAIL;
  SetEvent(stream->event); /* the next frame is ready when its time comes */
  return S_OK;
}

/* The colour camera sits 25 mm beside the depth camera, both with a focal length of 580 pixels at
   640 wide: a point at depth z mm shows in colour shifted by 25 * focal / z pixels. */
static HRESULT sensor_MapDepthToColor(sensor* s, int32_t colorResolution, int32_t depthResolution, void* viewArea, int32_t depthX, int32_t depthY, uint16_t depthValue, int32_t* colorX, int32_t* colorY) {
  int colorWidth, colorHeight, depthWidth, depthHeight;
  if (!resolution_size(colorResolution, &colorWidth, &colorHeight) || !resolution_size(depthResolution, &depthWidth, &depthHeight)) return E_INVALIDARG;
  double focal = 580.0 * colorWidth / 640.0;
  int shift = depthValue == 0 ? 0 : (int)(25.0 * focal / depthValue);
  *colorX = depthX * colorWidth / depthWidth + shift;
  *colorY = depthY * colorHeight / depthHeight;
  return S_OK;
}

static HRESULT sensor_NuiGetColorCameraSettings(sensor* s, camera_settings** settings) {
  *settings = &s->settings;
  return S_OK;
}

static const uint16_t* sensor_NuiDeviceConnectionId(sensor* s) { return s->name; }

static const void* const sensorVtable[] = {
  (void*)sensor_Release, (void*)sensor_NuiInitialize, (void*)sensor_NuiShutdown, (void*)sensor_NuiImageStreamOpen,
  (void*)sensor_NuiImageStreamGetNextFrame, (void*)sensor_NuiImageStreamReleaseFrame, (void*)sensor_MapDepthToColor,
  (void*)sensor_NuiGetColorCameraSettings, (void*)sensor_NuiDeviceConnectionId};

/* Sensor objects live as long as the process, so each keeps its settings; the driver keeps their
   addresses in 4-byte slots, so they come from NativeAlloc. */
static sensor* sensor_at(int index) {
  const char* count = getenv("SENSOR_STUB_COUNT");
  if (index < 0 || index >= MAX_SENSORS || count == NULL || index >= atoi(count)) return NULL;
  if (sensors[index] == NULL) {
    sensor* s = NativeAlloc(sizeof(sensor));
    char name[32];
    s->vtable = sensorVtable;
    s->present = 1;
    s->settings.vtable = settingsVtable;
    s->settings.autoWhiteBalance = s->settings.autoExposure = 1;
    snprintf(name, sizeof(name), "sensor/%d", index);
    for (int i = 0; name[i] != 0; i++) s->name[i] = (unsigned char)name[i];
    sensors[index] = s;
  }
  return sensors[index];
}

HRESULT NuiGetSensorCount(int32_t* count) {
  *count = 0;
  for (int i = 0; i < MAX_SENSORS; i++) {
    sensor* s = sensor_at(i);
    if (s != NULL && s->present) (*count)++;
  }
  return S_OK;
}

HRESULT NuiCreateSensorByIndex(int32_t index, sensor** result) {
  for (int i = 0, seen = 0; i < MAX_SENSORS; i++) {
    sensor* s = sensor_at(i);
    if (s != NULL && s->present && seen++ == index) {
      *result = s;
      return S_OK;
    }
  }
  return E_INVALIDARG;
}

HRESULT NuiCreateSensorById(const uint16_t* instanceId, sensor** result) {
  for (int i = 0; i < MAX_SENSORS; i++) {
    sensor* s = sensor_at(i);
    int same = s != NULL;
    for (int k = 0; same && k < 32; k++) {
      if (s->name[k] != instanceId[k]) same = 0;
      else if (instanceId[k] == 0) break;
    }
    if (same && s->present) {
      *result = s;
      return S_OK;
    }
  }
  return E_NUI_NOTCONNECTED;
}

void NuiSetDeviceStatusCallback(status_proc callback, void* userData) {
  statusCallback = callback;
  statusUserData = userData;
}

/* For tests: plugs (1) or unplugs (0) the sensor at index and reports it to the status callback. */
int NuiStub_PlugSensor(int index, int plugged) {
  sensor* s = sensor_at(index);
  if (s == NULL) return 0;
  s->present = plugged != 0;
  if (statusCallback != NULL) statusCallback(plugged ? S_OK : E_NUI_NOTCONNECTED, s->name, s->name, statusUserData);
  return 1;
}
