using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Runtime.CompilerServices {
  /// <summary>net48 lacks it; the compiler only needs the name to emit the module initializer.</summary>
  [AttributeUsage(AttributeTargets.Method, Inherited = false)]
  internal sealed class ModuleInitializerAttribute : Attribute {
  }
}

namespace CrtImplementationDetails {
  internal static class Progress {
    internal enum State { Uninitialized, Started, Finished }
  }

  /// <summary>The first 4 bytes are the gcroot message slot.</summary>
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct LanguageSupport {
  }

  /// <summary>A 4-byte slot holding a GCHandle's value.</summary>
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct gcroot {
  }

  internal enum __enative_startup_state { __uninitialized, __initializing, __initialized }

  internal class ThisModule {
  }

  internal class ModuleUninitializer {
    internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
    private readonly List<EventHandler> handlers = new List<EventHandler>();

    private ModuleUninitializer() {
      AppDomain.CurrentDomain.DomainUnload += Uninitialize;
      AppDomain.CurrentDomain.ProcessExit += Uninitialize;
    }

    internal void AddHandler(EventHandler handler) {
      handlers.Add(handler);
    }

    /// <summary>The newest handler runs first, so uninitialization mirrors initialization.</summary>
    private void Uninitialize(object source, EventArgs arguments) {
      for (int i = handlers.Count - 1; i >= 0; i--) {
        handlers[i](source, arguments);
      }
    }
  }

  [Serializable]
  internal class ModuleLoadException : Exception {
    internal ModuleLoadException(string message) : base(message) {
    }

    internal ModuleLoadException(string message, Exception innerException) : base(message, innerException) {
    }
  }

  [Serializable]
  internal class ModuleLoadExceptionHandlerException : ModuleLoadException {
    internal Exception NestedException { get; }

    internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException) {
      NestedException = nestedException;
    }
  }
}

namespace oni.driver {
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  internal struct DriverBase {
    /// <summary>The slot order of every driver vtable.</summary>
    internal enum Slot { initialize, deviceOpen, deviceClose, shutdown, tryDevice, enableFrameSync, disableFrameSync }
  }

  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct DeviceBase {
    /// <summary>The slot order of every device vtable.</summary>
    internal enum Slot { destroy, getSensorInfoList, createStream, destroyStream, setProperty, getProperty, isPropertySupported, invoke, isCommandSupported, tryManualTrigger, notifyAllProperties, isImageRegistrationModeSupported }
  }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  internal struct StreamBase {
    /// <summary>The slot order of every stream vtable.</summary>
    internal enum Slot { destroy, setServices, start, stop, getProperty, setProperty, isPropertySupported, invoke, isCommandSupported, notifyAllProperties, convertDepthToColorCoordinates }
  }

  // The host's callbacks are managed function pointers of the types named beside them, kept in
  // void* fields: Mono 6.8 overflows its stack on a struct field of a function-pointer type.

  /// <summary>The host's part, given to the driver when it is made.</summary>
  internal unsafe struct DriverServices {
    internal void* cookie;
    internal void* deviceConnected; // delegate*<void*, OniDeviceInfo*, void>
    internal void* deviceDisconnected; // delegate*<void*, OniDeviceInfo*, void>
  }

  /// <summary>The host's part, given to a stream by StreamBase_setServices.</summary>
  internal unsafe struct StreamServices {
    internal void* cookie;
    internal void* acquireFrame; // delegate*<void*, OniFrame*>
    internal void* releaseFrame; // delegate*<void*, OniFrame*, void>
    internal void* newFrame; // delegate*<void*, StreamBase*, OniFrame*, void>
  }
}

namespace kinect_device {
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  internal struct KinectDriver {
  }

  /// <summary>Sensor at 12, depth impl at 16, colour/IR impl at 20, sensor infos from 24.</summary>
  [StructLayout(LayoutKind.Sequential, Size = 64)]
  internal struct KinectDevice {
  }

  /// <summary>Sensor at 0, running at 4, thread at 8, event at 12, streams (xnl.StreamArray) at 16,
  /// sensor type at 32, sensor stream at 36, registration at 40, video mode at 48..60.</summary>
  [StructLayout(LayoutKind.Sequential, Size = 68)]
  internal struct KinectStreamImpl {
  }

  /// <summary>Sensor type at 8, running at 12, impl at 24, video mode at 28..40, cropping at 44..60.</summary>
  [StructLayout(LayoutKind.Sequential, Size = 68)]
  internal struct BaseKinectStream {
  }

  [StructLayout(LayoutKind.Sequential, Size = 68)]
  internal struct ColorKinectStream {
  }

  [StructLayout(LayoutKind.Sequential, Size = 68)]
  internal struct IRKinectStream {
  }

  [StructLayout(LayoutKind.Sequential, Size = 100)]
  internal struct DepthKinectStream {
  }
}

namespace xnl {
  /// <summary>An array of BaseKinectStream*: data at 4, count at 8, allocated at 12.</summary>
  [StructLayout(LayoutKind.Sequential, Size = 16)]
  internal struct StreamArray {
  }

  /// <summary>An array of OniVideoMode: data at 4, count at 8, allocated at 12.</summary>
  [StructLayout(LayoutKind.Sequential, Size = 16)]
  internal struct VideoModeArray {
  }
}

internal enum OniStatus {
  ONI_STATUS_OK = 0,
  ONI_STATUS_ERROR = 1,
  ONI_STATUS_NOT_IMPLEMENTED = 2,
  ONI_STATUS_NOT_SUPPORTED = 3,
  ONI_STATUS_BAD_PARAMETER = 4,
}

internal enum OniSensorType {
  ONI_SENSOR_IR = 1,
  ONI_SENSOR_COLOR = 2,
  ONI_SENSOR_DEPTH = 3,
}

internal enum OniImageRegistrationMode {
  ONI_IMAGE_REGISTRATION_OFF = 0,
  ONI_IMAGE_REGISTRATION_DEPTH_TO_COLOR = 1,
}

internal enum _NUI_IMAGE_RESOLUTION {
  NUI_IMAGE_RESOLUTION_80x60 = 0,
  NUI_IMAGE_RESOLUTION_320x240 = 1,
  NUI_IMAGE_RESOLUTION_640x480 = 2,
  NUI_IMAGE_RESOLUTION_1280x960 = 3,
}

/// <summary>Pixel format at 0, X at 4, Y at 8, fps at 12.</summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct OniVideoMode {
}

/// <summary>Sensor type at 0, mode count at 4, modes pointer at 8.</summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct OniSensorInfo {
}

/// <summary>dataSize 0, data 4, sensorType 8, timestamp 16, frameIndex 24, width 28, height 32, video
/// mode 36..48, cropping flag 52, origin 56/60, stride 64.</summary>
[StructLayout(LayoutKind.Sequential, Size = 68)]
internal struct OniFrame {
}

/// <summary>uri at 0, vendor at 256, name at 512, USB ids at 768.</summary>
[StructLayout(LayoutKind.Sequential, Size = 772)]
internal struct OniDeviceInfo {
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _LARGE_INTEGER {
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _RTL_CRITICAL_SECTION {
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct _SECURITY_ATTRIBUTES {
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS {
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID {
}

/// <summary>The sensor runtime's sensor object: its vtable of full-width slots at 0.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct INuiSensor {
  internal enum Slot { Release, NuiInitialize, NuiShutdown, NuiImageStreamOpen, NuiImageStreamGetNextFrame, NuiImageStreamReleaseFrame, NuiImageGetColorPixelCoordinatesFromDepthPixelAtResolution, NuiGetColorCameraSettings, NuiDeviceConnectionId }
}

/// <summary>The sensor's colour camera settings, reached through NuiGetColorCameraSettings.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct INuiColorCameraSettings {
  internal enum Slot { SetAutoWhiteBalance, GetAutoWhiteBalance, SetAutoExposure, GetAutoExposure }
}

/// <summary>A frame's pixels: LockRect fills pitch at 0, size at 4 and the bits pointer at 8.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct INuiFrameTexture {
  internal enum Slot { LockRect }
}

/// <summary>The sensor runtime's frame, native 64-bit layout: timestamp at 0, frame number at 8,
/// texture at 24.</summary>
[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct _NUI_IMAGE_FRAME {
}

[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal unsafe delegate void NuiStatusProc(int hrStatus, char* instanceName, char* uniqueDeviceName, void* pUserData);

[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal unsafe delegate uint XN_THREAD_PROC(void* pThreadParam);
