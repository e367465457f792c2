using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;
using System;

internal partial class Module1 {
  internal static unsafe void** KinectDriver_vtable;
  internal static unsafe void** KinectDevice_vtable;
  internal static unsafe void** ColorKinectStream_vtable;
  internal static unsafe void** DepthKinectStream_vtable;
  internal static unsafe void** IRKinectStream_vtable;
  internal static unsafe xnl.VideoModeArray* colorVideoModes;
  internal static unsafe xnl.VideoModeArray* depthVideoModes;
  internal static unsafe xnl.VideoModeArray* irVideoModes;
  /// <summary>Guards each impl's stream list and the streams' running flags against its thread.</summary>
  internal static readonly object streamListLock = new object();
  // Native code calls back through these; the fields keep the delegates alive.
  internal static readonly unsafe NuiStatusProc statusCallbackProc = KinectDriver_statusCallback;
  internal static readonly unsafe XN_THREAD_PROC threadProc = KinectStreamImpl_threadFunc;

  [DllImport("Kinect10.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void NuiSetDeviceStatusCallback(void* callback, void* pUserData);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int xnOSCreateThread(void* threadProc, void* threadParam, void** threadHandle);

  internal static unsafe void** NuiVtable(void* nuiObject) {
    return *(void***)nuiObject;
  }

  internal static unsafe kinect_device.KinectDriver* KinectDriver_construct(kinect_device.KinectDriver* t, oni.driver.DriverServices* driverServices) {
    *(int*)t = (int)Module1.KinectDriver_vtable;
    *(int*)((int)t + 4) = (int)driverServices;
    return t;
  }

  /// <summary>Registers for the sensors' plug and unplug events, then reports every sensor found.</summary>
  internal static unsafe OniStatus KinectDriver_initialize(kinect_device.KinectDriver* t) {
    NuiSetDeviceStatusCallback((void*)Marshal.GetFunctionPointerForDelegate(Module1.statusCallbackProc), t);
    int count = 0;
    if (NuiGetSensorCount(&count) < 0) {
      return OniStatus.ONI_STATUS_ERROR;
    }
    for (int i = 0; i < count; i++) {
      INuiSensor* sensor = null;
      if (NuiCreateSensorByIndex(i, &sensor) >= 0) {
        void** vtable = NuiVtable(sensor);
        KinectDriver_statusUpdate(t, ((delegate* unmanaged[Stdcall]<INuiSensor*, char*>)vtable[(int)INuiSensor.Slot.NuiDeviceConnectionId])(sensor), true);
        ((delegate* unmanaged[Stdcall]<INuiSensor*, uint>)vtable[(int)INuiSensor.Slot.Release])(sensor);
      }
    }
    return OniStatus.ONI_STATUS_OK;
  }

  internal static unsafe oni.driver.DeviceBase* KinectDriver_deviceOpen(kinect_device.KinectDriver* t, sbyte* uri) {
    char* instanceId = stackalloc char[256];
    uint converted;
    INuiSensor* sensor = null;
    if (mbstowcs_s(&converted, instanceId, 256u, uri, uint.MaxValue) != 0 || NuiCreateSensorById(instanceId, &sensor) < 0) {
      return null;
    }
    return (oni.driver.DeviceBase*)KinectDevice_construct((kinect_device.KinectDevice*)@new(64u), sensor);
  }

  internal static unsafe void KinectDriver_deviceClose(kinect_device.KinectDriver* t, oni.driver.DeviceBase* pDevice) {
    KinectDevice_destroy((kinect_device.KinectDevice*)pDevice);
    delete(pDevice);
  }

  /// <summary>Reports the sensor to the host, its instance name as the device's uri.</summary>
  internal static unsafe void KinectDriver_statusUpdate(kinect_device.KinectDriver* t, char* instanceName, bool connected) {
    OniDeviceInfo info;
    uint converted;
    xnOSMemSet(&info, 0, (uint)sizeof(OniDeviceInfo));
    wcstombs_s(&converted, (sbyte*)&info, 256u, instanceName, uint.MaxValue);
    oni.driver.DriverServices* services = (oni.driver.DriverServices*)*(int*)((int)t + 4);
    if (connected) {
      ((delegate*<void*, OniDeviceInfo*, void>)services->deviceConnected)(services->cookie, &info);
    } else {
      ((delegate*<void*, OniDeviceInfo*, void>)services->deviceDisconnected)(services->cookie, &info);
    }
  }

  /// <summary>Opens the sensor and lists colour, depth and IR with the modes of the static tables.</summary>
  internal static unsafe kinect_device.KinectDevice* KinectDevice_construct(kinect_device.KinectDevice* t, INuiSensor* sensor) {
    xnOSMemSet(t, 0, 64u);
    *(int*)t = (int)Module1.KinectDevice_vtable;
    *(int*)((int)t + 12) = (int)sensor;
    // Colour (which also carries IR) and depth.
    ((delegate* unmanaged[Stdcall]<INuiSensor*, uint, int>)NuiVtable(sensor)[(int)INuiSensor.Slot.NuiInitialize])(sensor, 0x22u);
    *(int*)((int)t + 24) = 3;
    int[] modes = { (int)Module1.colorVideoModes, (int)Module1.depthVideoModes, (int)Module1.irVideoModes };
    for (int i = 0; i < 3; i++) {
      // Sensor types colour 2, depth 3, IR 1.
      *(int*)((int)t + 28 + i * 12) = (i + 1) % 3 + 1;
      *(int*)((int)t + 32 + i * 12) = *(int*)(modes[i] + 8);
      *(int*)((int)t + 36 + i * 12) = *(int*)(modes[i] + 4);
    }
    return t;
  }

  internal static unsafe void KinectDevice_destroy(kinect_device.KinectDevice* t) {
    for (int offset = 16; offset <= 20; offset += 4) {
      kinect_device.KinectStreamImpl* impl = (kinect_device.KinectStreamImpl*)*(int*)((int)t + offset);
      if (impl != null) {
        if (*(int*)((int)impl + 4) != 0) {
          KinectStreamImpl_stop(impl);
        }
        NativeFree((void*)*(int*)((int)impl + 20));
        delete(impl);
        *(int*)((int)t + offset) = 0;
      }
    }
    INuiSensor* sensor = (INuiSensor*)*(int*)((int)t + 12);
    ((delegate* unmanaged[Stdcall]<INuiSensor*, void>)NuiVtable(sensor)[(int)INuiSensor.Slot.NuiShutdown])(sensor);
    ((delegate* unmanaged[Stdcall]<INuiSensor*, uint>)NuiVtable(sensor)[(int)INuiSensor.Slot.Release])(sensor);
  }

  internal static unsafe void KinectDevice_destroyStream(kinect_device.KinectDevice* t, oni.driver.StreamBase* pStream) {
    void** vtable = (void**)*(int*)pStream;
    ((delegate*<oni.driver.StreamBase*, void>)vtable[(int)oni.driver.StreamBase.Slot.destroy])(pStream);
    delete(pStream);
  }

  /// <summary>Property 5 is the image registration mode, kept at 4.</summary>
  internal static unsafe OniStatus KinectDevice_getProperty(kinect_device.KinectDevice* t, int propertyId, void* data, int* pDataSize) {
    if (propertyId != 5) {
      return DeviceBase_getProperty((oni.driver.DeviceBase*)t, propertyId, data, pDataSize);
    }
    if (*pDataSize != 4) {
      return OniStatus.ONI_STATUS_BAD_PARAMETER;
    }
    *(int*)data = *(int*)((int)t + 4);
    return OniStatus.ONI_STATUS_OK;
  }

  /// <summary>The registration mode also goes to the depth impl, whose frames it maps.</summary>
  internal static unsafe OniStatus KinectDevice_setProperty(kinect_device.KinectDevice* t, int propertyId, void* data, int dataSize) {
    if (propertyId != 5) {
      return DeviceBase_setProperty((oni.driver.DeviceBase*)t, propertyId, data, dataSize);
    }
    if (dataSize != 4) {
      return OniStatus.ONI_STATUS_BAD_PARAMETER;
    }
    if (KinectDevice_isImageRegistrationModeSupported(t, *(OniImageRegistrationMode*)data) == 0) {
      return OniStatus.ONI_STATUS_NOT_SUPPORTED;
    }
    *(int*)((int)t + 4) = *(int*)data;
    if (*(int*)((int)t + 16) != 0) {
      *(int*)(*(int*)((int)t + 16) + 40) = *(int*)data;
    }
    return OniStatus.ONI_STATUS_OK;
  }

  internal static unsafe kinect_device.KinectStreamImpl* KinectStreamImpl_construct(kinect_device.KinectStreamImpl* t, int sensor, OniSensorType sensorType) {
    xnOSMemSet(t, 0, 68u);
    *(int*)t = sensor;
    KinectStreamImpl_setSensorType(t, sensorType);
    return t;
  }

  internal static unsafe kinect_device.ColorKinectStream* ColorKinectStream_construct(kinect_device.ColorKinectStream* t, int impl) {
    return (kinect_device.ColorKinectStream*)BaseKinectStream_construct((kinect_device.BaseKinectStream*)t, impl, Module1.ColorKinectStream_vtable, OniSensorType.ONI_SENSOR_COLOR, 68u);
  }

  internal static unsafe kinect_device.DepthKinectStream* DepthKinectStream_construct(kinect_device.DepthKinectStream* t, int impl) {
    return (kinect_device.DepthKinectStream*)BaseKinectStream_construct((kinect_device.BaseKinectStream*)t, impl, Module1.DepthKinectStream_vtable, OniSensorType.ONI_SENSOR_DEPTH, 100u);
  }

  internal static unsafe kinect_device.IRKinectStream* IRKinectStream_construct(kinect_device.IRKinectStream* t, int impl) {
    return (kinect_device.IRKinectStream*)BaseKinectStream_construct((kinect_device.BaseKinectStream*)t, impl, Module1.IRKinectStream_vtable, OniSensorType.ONI_SENSOR_IR, 68u);
  }

  /// <summary>The base part: no services, the impl at 24 with its mode copied to 28..40, cropping
  /// off, and the stream attached to the impl's list.</summary>
  internal static unsafe kinect_device.BaseKinectStream* BaseKinectStream_construct(kinect_device.BaseKinectStream* t, int impl, void** vtable, OniSensorType sensorType, uint size) {
    xnOSMemSet(t, 0, size);
    *(int*)t = (int)vtable;
    *(int*)((int)t + 8) = (int)sensorType;
    *(int*)((int)t + 24) = impl;
    xnOSMemCopy((void*)((int)t + 28), (void*)(impl + 48), 16u);
    // Colour and IR share an impl, so the pixel format is the stream's own.
    *(int*)((int)t + 28) = sensorType == OniSensorType.ONI_SENSOR_IR ? 202 : sensorType == OniSensorType.ONI_SENSOR_COLOR ? 200 : 100;
    lock (Module1.streamListLock) {
      uint count = (uint)*(int*)(impl + 24);
      if (SetArraySize((xnl.StreamArray*)(impl + 16), count + 1) != 0) {
        throw new OutOfMemoryException();
      }
      *(int*)(*(int*)(impl + 20) + (int)count * 4) = (int)t;
    }
    return t;
  }

  /// <summary>The base destructor: stops the stream and detaches it from its impl.</summary>
  internal static unsafe void BaseKinectStream_destroy(kinect_device.BaseKinectStream* t) {
    BaseKinectStream_stop(t);
    int impl = *(int*)((int)t + 24);
    lock (Module1.streamListLock) {
      int count = *(int*)(impl + 24);
      int* streams = (int*)*(int*)(impl + 20);
      for (int i = 0; i < count; i++) {
        if (streams[i] == (int)t) {
          for (; i < count - 1; i++) {
            streams[i] = streams[i + 1];
          }
          SetArraySize((xnl.StreamArray*)(impl + 16), (uint)(count - 1));
        }
      }
    }
  }

  /// <summary>Gives the impl this stream's type and mode; a running impl of another type or mode
  /// is restarted for it, as colour and IR share one.</summary>
  internal static unsafe OniStatus BaseKinectStream_start(kinect_device.BaseKinectStream* t) {
    kinect_device.KinectStreamImpl* impl = (kinect_device.KinectStreamImpl*)*(int*)((int)t + 24);
    if (*(int*)((int)impl + 4) != 0 && (*(int*)((int)impl + 32) != *(int*)((int)t + 8) || *(long*)((int)impl + 48) != *(long*)((int)t + 28) || *(long*)((int)impl + 56) != *(long*)((int)t + 36))) {
      KinectStreamImpl_stop(impl);
    }
    KinectStreamImpl_setSensorType(impl, (OniSensorType)(*(int*)((int)t + 8)));
    KinectStreamImpl_setVideoMode(impl, (OniVideoMode*)((int)t + 28));
    *(int*)((int)t + 12) = 1;
    if (*(int*)((int)impl + 4) == 0) {
      OniStatus status = KinectStreamImpl_start(impl);
      if (status != OniStatus.ONI_STATUS_OK) {
        *(int*)((int)t + 12) = 0;
        return status;
      }
    }
    return OniStatus.ONI_STATUS_OK;
  }

  /// <summary>Stopping the last running stream stops the impl; when only streams of the other type
  /// still run, the impl switches back to them.</summary>
  internal static unsafe void BaseKinectStream_stop(kinect_device.BaseKinectStream* t) {
    kinect_device.KinectStreamImpl* impl = (kinect_device.KinectStreamImpl*)*(int*)((int)t + 24);
    kinect_device.BaseKinectStream* other = null;
    lock (Module1.streamListLock) {
      if (*(int*)((int)t + 12) == 0) {
        return;
      }
      *(int*)((int)t + 12) = 0;
      for (int i = 0; i < *(int*)((int)impl + 24); i++) {
        kinect_device.BaseKinectStream* stream = (kinect_device.BaseKinectStream*)*(int*)(*(int*)((int)impl + 20) + i * 4);
        if (*(int*)((int)stream + 12) != 0 && (other == null || *(int*)((int)stream + 8) == *(int*)((int)impl + 32))) {
          other = stream;
        }
      }
    }
    if (other == null) {
      if (*(int*)((int)impl + 4) != 0) {
        KinectStreamImpl_stop(impl);
      }
    } else if (*(int*)((int)other + 8) != *(int*)((int)impl + 32)) {
      BaseKinectStream_start(other);
    }
  }

  /// <summary>Opens the sensor stream at the impl's mode, with a next-frame event, and starts the
  /// thread that feeds the attached streams.</summary>
  internal static unsafe OniStatus KinectStreamImpl_start(kinect_device.KinectStreamImpl* t) {
    INuiSensor* sensor = (INuiSensor*)*(int*)t;
    int sensorType = *(int*)((int)t + 32);
    // The sensor's image types: colour 1, depth 4, infrared 5.
    int imageType = sensorType == (int)OniSensorType.ONI_SENSOR_DEPTH ? 4 : sensorType == (int)OniSensorType.ONI_SENSOR_IR ? 5 : 1;
    void* nextFrameEvent = CreateEventA(null, 0, 0, null);
    void* streamHandle = null;
    void* thread = null;
    int hr = ((delegate* unmanaged[Stdcall]<INuiSensor*, int, int, uint, uint, void*, void**, int>)NuiVtable(sensor)[(int)INuiSensor.Slot.NuiImageStreamOpen])(sensor, imageType, (int)GetNuiImageResolution(*(int*)((int)t + 52), *(int*)((int)t + 56)), 0u, 2u, nextFrameEvent, &streamHandle);
    if (hr < 0) {
      CloseHandle(nextFrameEvent);
      return OniStatus.ONI_STATUS_ERROR;
    }
    *(int*)((int)t + 12) = (int)nextFrameEvent;
    *(int*)((int)t + 36) = (int)streamHandle;
    *(int*)((int)t + 4) = 1;
    if (xnOSCreateThread((void*)Marshal.GetFunctionPointerForDelegate(Module1.threadProc), t, &thread) != 0) {
      *(int*)((int)t + 4) = 0;
      CloseHandle(nextFrameEvent);
      return OniStatus.ONI_STATUS_ERROR;
    }
    *(int*)((int)t + 8) = (int)thread;
    return OniStatus.ONI_STATUS_OK;
  }

  internal static unsafe void KinectStreamImpl_stop(kinect_device.KinectStreamImpl* t) {
    *(int*)((int)t + 4) = 0;
    void* thread = (void*)*(int*)((int)t + 8);
    xnOSWaitForThreadExit(thread, 5000u);
    xnOSCloseThread(&thread);
    CloseHandle((void*)*(int*)((int)t + 12));
    *(int*)((int)t + 8) = 0;
    *(int*)((int)t + 12) = 0;
  }

  /// <summary>The impl's loop while running: each frame goes to every running attached stream of
  /// the impl's sensor type.</summary>
  internal static unsafe void KinectStreamImpl_mainLoop(kinect_device.KinectStreamImpl* t) {
    INuiSensor* sensor = (INuiSensor*)*(int*)t;
    void** vtable = NuiVtable(sensor);
    _NUI_IMAGE_FRAME frame;
    while (*(int*)((int)t + 4) != 0) {
      if (WaitForSingleObject((void*)*(int*)((int)t + 12), 100u) != 0) {
        continue;
      }
      void* streamHandle = (void*)*(int*)((int)t + 36);
      if (((delegate* unmanaged[Stdcall]<INuiSensor*, void*, uint, _NUI_IMAGE_FRAME*, int>)vtable[(int)INuiSensor.Slot.NuiImageStreamGetNextFrame])(sensor, streamHandle, 0u, &frame) < 0) {
        continue;
      }
      lock (Module1.streamListLock) {
        for (int i = 0; i < *(int*)((int)t + 24); i++) {
          kinect_device.BaseKinectStream* stream = (kinect_device.BaseKinectStream*)*(int*)(*(int*)((int)t + 20) + i * 4);
          if (*(int*)((int)stream + 12) != 0 && *(int*)((int)stream + 8) == *(int*)((int)t + 32)) {
            BaseKinectStream_frameReceived(stream, &frame);
          }
        }
      }
      ((delegate* unmanaged[Stdcall]<INuiSensor*, void*, _NUI_IMAGE_FRAME*, int>)vtable[(int)INuiSensor.Slot.NuiImageStreamReleaseFrame])(sensor, streamHandle, &frame);
    }
  }

  /// <summary>
  /// Hands one sensor frame to the host as an OniFrame of the cropped window: depth through
  /// filterReliableDepthValue (mapped to colour coordinates when the impl registers depth to
  /// colour), colour from BGRX to RGB888, IR as 16 bits. A frame of another size than the
  /// stream's mode is skipped.
  /// </summary>
  internal static unsafe void BaseKinectStream_frameReceived(kinect_device.BaseKinectStream* t, _NUI_IMAGE_FRAME* nuiFrame) {
    oni.driver.StreamServices* services = (oni.driver.StreamServices*)*(int*)((int)t + 4);
    int impl = *(int*)((int)t + 24);
    int sensorType = *(int*)((int)t + 8);
    bool color = sensorType == (int)OniSensorType.ONI_SENSOR_COLOR;
    int sourceUnitSize = color ? 4 : 2;
    void* texture = *(void**)((byte*)nuiFrame + 24);
    byte* rect = stackalloc byte[16];
    ((delegate* unmanaged[Stdcall]<void*, uint, byte*, void*, uint, int>)NuiVtable(texture)[(int)INuiFrameTexture.Slot.LockRect])(texture, 0u, rect, null, 0u);
    int pitch = *(int*)rect;
    int width = pitch / sourceUnitSize;
    int height = *(int*)(rect + 4) / pitch;
    if (services == null || width != *(int*)((int)t + 32) || height != *(int*)((int)t + 36)) {
      return;
    }
    ushort[] registered = null;
    if (sensorType == (int)OniSensorType.ONI_SENSOR_DEPTH && *(int*)(impl + 40) == (int)OniImageRegistrationMode.ONI_IMAGE_REGISTRATION_DEPTH_TO_COLOR) {
      // Each depth pixel moves to where the colour camera sees it, at the depth frame's own size.
      registered = new ushort[width * height];
      ushort* depth = *(ushort**)(rect + 8);
      for (int y = 0; y < height; y++) {
        for (int x = 0; x < width; x++) {
          int colorX, colorY;
          ushort z = depth[y * width + x];
          if (z != 0 && KinectStreamImpl_convertDepthToColorCoordinates(impl, (oni.driver.StreamBase*)t, x, y, z, &colorX, &colorY) == OniStatus.ONI_STATUS_OK && (uint)colorX < (uint)width && (uint)colorY < (uint)height) {
            registered[colorY * width + colorX] = z;
          }
        }
      }
    }
    OniFrame* frame = ((delegate*<void*, OniFrame*>)services->acquireFrame)(services->cookie);
    if (frame == null) {
      return;
    }
    DepthKinectStream_populateFrameImageMetadata((kinect_device.DepthKinectStream*)t, frame, color ? 3 : 2);
    int stride = *(int*)((int)frame + 64);
    fixed (ushort* mapped = registered) {
      byte* bits = mapped != null ? (byte*)mapped : *(byte**)(rect + 8);
      for (int y = 0; y < *(int*)((int)frame + 32); y++) {
        byte* source = bits + (y + *(int*)((int)frame + 60)) * pitch + *(int*)((int)frame + 56) * sourceUnitSize;
        byte* target = (byte*)(*(int*)((int)frame + 4) + y * stride);
        for (int x = 0; x < *(int*)((int)frame + 28); x++) {
          if (color) {
            target[x * 3] = source[x * 4 + 2];
            target[x * 3 + 1] = source[x * 4 + 1];
            target[x * 3 + 2] = source[x * 4];
          } else if (sensorType == (int)OniSensorType.ONI_SENSOR_DEPTH) {
            ((ushort*)target)[x] = filterReliableDepthValue(((ushort*)source)[x]);
          } else {
            ((ushort*)target)[x] = ((ushort*)source)[x];
          }
        }
      }
    }
    *(int*)frame = *(int*)((int)frame + 32) * stride;
    *(int*)((int)frame + 8) = sensorType;
    // The sensor stamps in milliseconds, the host reads microseconds.
    *(long*)((int)frame + 16) = *(long*)nuiFrame * 1000;
    *(int*)((int)frame + 24) = *(int*)((byte*)nuiFrame + 8);
    ((delegate*<void*, oni.driver.StreamBase*, OniFrame*, void>)services->newFrame)(services->cookie, (oni.driver.StreamBase*)t, frame);
    ((delegate*<void*, OniFrame*, void>)services->releaseFrame)(services->cookie, frame);
  }

  /// <summary>Properties 0 cropping, 1 and 2 the fields of view in radians, 3 the video mode.</summary>
  internal static unsafe OniStatus BaseKinectStream_getProperty(kinect_device.BaseKinectStream* t, int propertyId, void* data, int* pDataSize) {
    bool color = *(int*)((int)t + 8) == (int)OniSensorType.ONI_SENSOR_COLOR;
    switch (propertyId) {
      case 0:
        if (*pDataSize != 20) {
          return OniStatus.ONI_STATUS_BAD_PARAMETER;
        }
        xnOSMemCopy(data, (void*)((int)t + 44), 20u);
        return OniStatus.ONI_STATUS_OK;
      case 1:
      case 2:
        if (*pDataSize != 4) {
          return OniStatus.ONI_STATUS_BAD_PARAMETER;
        }
        // The sensor's nominal fields of view: 58.5 x 45.6 degrees for depth and IR, 62.0 x 48.6 for colour.
        *(float*)data = (float)((propertyId == 1 ? (color ? 62.0 : 58.5) : (color ? 48.6 : 45.6)) * Math.PI / 180.0);
        return OniStatus.ONI_STATUS_OK;
      case 3:
        if (*pDataSize != 16) {
          return OniStatus.ONI_STATUS_BAD_PARAMETER;
        }
        xnOSMemCopy(data, (void*)((int)t + 28), 16u);
        return OniStatus.ONI_STATUS_OK;
      default:
        return StreamBase_getProperty((oni.driver.StreamBase*)t, propertyId, data, pDataSize);
    }
  }

  internal static unsafe OniStatus BaseKinectStream_setProperty(kinect_device.BaseKinectStream* t, int propertyId, void* data, int dataSize) {
    switch (propertyId) {
      case 0:
        // A window that leaves the frame is refused, as the frames are read through it.
        int* crop = (int*)data;
        if (dataSize != 20 || (crop[0] != 0 && (crop[1] < 0 || crop[2] < 0 || crop[3] <= 0 || crop[4] <= 0 || crop[1] + crop[3] > *(int*)((int)t + 32) || crop[2] + crop[4] > *(int*)((int)t + 36)))) {
          return OniStatus.ONI_STATUS_BAD_PARAMETER;
        }
        xnOSMemCopy((void*)((int)t + 44), data, 20u);
        return OniStatus.ONI_STATUS_OK;
      case 3:
        if (dataSize != 16) {
          return OniStatus.ONI_STATUS_BAD_PARAMETER;
        }
        xnOSMemCopy((void*)((int)t + 28), data, 16u);
        kinect_device.KinectStreamImpl* impl = (kinect_device.KinectStreamImpl*)*(int*)((int)t + 24);
        KinectStreamImpl_setVideoMode(impl, (OniVideoMode*)((int)t + 28));
        // A running impl reopens the sensor stream at the new mode.
        if (*(int*)((int)impl + 4) != 0) {
          KinectStreamImpl_stop(impl);
          return KinectStreamImpl_start(impl);
        }
        return OniStatus.ONI_STATUS_OK;
      default:
        return StreamBase_setProperty((oni.driver.StreamBase*)t, propertyId, data, dataSize);
    }
  }

  /// <summary>The sensor's colour camera settings object, and its member in the given slot.</summary>
  internal static unsafe void* KinectStreamImpl_cameraSetting(int impl, INuiColorCameraSettings.Slot slot, void** pSettings) {
    INuiSensor* sensor = (INuiSensor*)*(int*)impl;
    ((delegate* unmanaged[Stdcall]<INuiSensor*, void**, int>)NuiVtable(sensor)[(int)INuiSensor.Slot.NuiGetColorCameraSettings])(sensor, pSettings);
    return NuiVtable(*pSettings)[(int)slot];
  }

  internal static unsafe OniStatus KinectStreamImpl_getAutoWhiteBalance(int impl, int* pValue) {
    void* settings;
    void* get = KinectStreamImpl_cameraSetting(impl, INuiColorCameraSettings.Slot.GetAutoWhiteBalance, &settings);
    return ((delegate* unmanaged[Stdcall]<void*, int*, int>)get)(settings, pValue) < 0 ? OniStatus.ONI_STATUS_ERROR : OniStatus.ONI_STATUS_OK;
  }

  internal static unsafe OniStatus KinectStreamImpl_getAutoExposure(int impl, int* pValue) {
    void* settings;
    void* get = KinectStreamImpl_cameraSetting(impl, INuiColorCameraSettings.Slot.GetAutoExposure, &settings);
    return ((delegate* unmanaged[Stdcall]<void*, int*, int>)get)(settings, pValue) < 0 ? OniStatus.ONI_STATUS_ERROR : OniStatus.ONI_STATUS_OK;
  }

  internal static unsafe OniStatus KinectStreamImpl_setAutoWhiteBalance(int impl, int value) {
    void* settings;
    void* set = KinectStreamImpl_cameraSetting(impl, INuiColorCameraSettings.Slot.SetAutoWhiteBalance, &settings);
    return ((delegate* unmanaged[Stdcall]<void*, int, int>)set)(settings, value) < 0 ? OniStatus.ONI_STATUS_ERROR : OniStatus.ONI_STATUS_OK;
  }

  internal static unsafe OniStatus KinectStreamImpl_setAutoExposure(int impl, int value) {
    void* settings;
    void* set = KinectStreamImpl_cameraSetting(impl, INuiColorCameraSettings.Slot.SetAutoExposure, &settings);
    return ((delegate* unmanaged[Stdcall]<void*, int, int>)set)(settings, value) < 0 ? OniStatus.ONI_STATUS_ERROR : OniStatus.ONI_STATUS_OK;
  }

  /// <summary>Depth pixel to colour pixel through the sensor's mapping, at the impl's depth
  /// resolution and the colour stream's resolution.</summary>
  internal static unsafe OniStatus KinectStreamImpl_convertDepthToColorCoordinates(int impl, oni.driver.StreamBase* colorStream, int depthX, int depthY, ushort depthZ, int* pColorX, int* pColorY) {
    INuiSensor* sensor = (INuiSensor*)*(int*)impl;
    int colorResolution = (int)GetNuiImageResolution(*(int*)((int)colorStream + 32), *(int*)((int)colorStream + 36));
    int depthResolution = (int)GetNuiImageResolution(*(int*)(impl + 52), *(int*)(impl + 56));
    int hr = ((delegate* unmanaged[Stdcall]<INuiSensor*, int, int, void*, int, int, ushort, int*, int*, int>)NuiVtable(sensor)[(int)INuiSensor.Slot.NuiImageGetColorPixelCoordinatesFromDepthPixelAtResolution])(sensor, colorResolution, depthResolution, null, depthX, depthY, depthZ, pColorX, pColorY);
    return hr < 0 ? OniStatus.ONI_STATUS_ERROR : OniStatus.ONI_STATUS_OK;
  }
}
