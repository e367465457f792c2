/*
 * Holds native interop declarations and the static functions behind a depth-camera driver's
 * device, stream and driver objects, together with startup, shutdown and exit-callback support for
 * a module that mixes managed and native code. Object functions take a raw pointer t and read or
 * write its fields at fixed byte offsets through int casts, so each offset must match the native
 * layout and each pointer is stored in 4 bytes. KinectDevice_createStream lazily builds shared
 * KinectStreamImpl objects and wraps them in color, depth or IR stream objects.
 * LanguageSupport_Initialize counts the domain in domainCount and reports failures through a
 * message held in a GCHandle slot, while DomainUnload and Cleanup undo that count and run the exit
 * callbacks. Exit callbacks live in growable arrays of encoded pointers that _initatexit_m and
 * _initatexit_app_domain allocate and _atexit_helper appends to under a reference-counted global
 * lock.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System;
using System.Diagnostics;
using System.Threading;
using CrtImplementationDetails;

internal partial class Module1 {
  /// <summary>
  /// FixedAddressValueType keeps this static at one address for the life of the domain, which lets
  /// Interlocked.Exchange in DomainUnload use it as a run-once flag: 0 means the domain has not
  /// been torn down yet.
  /// </summary>
  [FixedAddressValueType]
  internal static int domainUninitialized;
  [FixedAddressValueType]
  internal static Progress.State vtablesInitState;
  [FixedAddressValueType]
  internal static bool isDefaultDomain;
  [FixedAddressValueType]
  internal static Progress.State nativeInitState;
  /// <summary>
  /// DomainUnload tears down only while this is nonzero; InitDomainInitialized resets it to 0.
  /// </summary>
  [FixedAddressValueType]
  internal static int domainInitialized;
  [FixedAddressValueType]
  internal static Progress.State perProcessInitState;
  [FixedAddressValueType]
  internal static Progress.State perAppDomainInitState;
  [FixedAddressValueType]
  internal static uint __exit_list_size_app_domain;
  /// <summary>
  /// Begin and end of the per-domain exit list are stored encoded with EncodePointer and must be
  /// decoded before use; begin equal to end means an empty list.
  /// </summary>
  [FixedAddressValueType]
  internal static unsafe void** __onexitbegin_app_domain;
  [FixedAddressValueType]
  internal static unsafe void** __onexitend_app_domain;
  /// <summary>
  /// Holds the IntPtr value of a GCHandle to the monitor object, or null when no lock exists;
  /// GetLockHandle turns it back into a GCHandle.
  /// </summary>
  [FixedAddressValueType]
  internal static unsafe void* atExitLock;
  /// <summary>
  /// Counts AddLockRef calls not yet matched by RemoveLockRef; the lock is built when the first
  /// reference is added and destroyed when the count returns to zero.
  /// </summary>
  [FixedAddressValueType]
  internal static int atExitLockRefCount;

  /// <summary>
  /// DecodePointer and EncodePointer are a matched pair: every exit-list pointer written by this
  /// class is encoded, and _atexit_helper decodes begin and end before doing arithmetic on them.
  /// </summary>
  [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
  [SecurityCritical]
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* DecodePointer(void* Ptr);

  [DllImport("MSVCR100.dll", EntryPoint = "_encoded_null", CallingConvention = CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [SecurityCritical]
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  public static extern unsafe void* _encoded_null();

  [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
  [SuppressUnmanagedCodeSecurity]
  [SecurityCritical]
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  public static extern unsafe void* EncodePointer(void* Ptr);

  [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void delete(void* pointer);

  [DllImport("stubs", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void NativeFree(void* pointer);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void xnOSMemCopy(void* destination, void* source, uint size);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void xnOSMemSet(void* destination, byte value, uint size);

  [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int QueryPerformanceCounter(_LARGE_INTEGER* counter);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void* NativeAlloc(uint size);

  /// <summary>
  /// Allocates raw native memory of the given byte count; the stream code treats a null return as
  /// failure and leaves the result pointer null instead of throwing.
  /// </summary>
  [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void* @new(uint size);

  [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* criticalSection);

  [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int mbstowcs_s(uint* convertedCount, char* destination, uint destinationSize, sbyte* source, uint count);

  [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int wcstombs_s(uint* convertedCount, sbyte* destination, uint destinationSize, char* source, uint count);

  /// <summary>
  /// Both sensor-creation imports return an int status and write the sensor interface pointer
  /// through the second argument.
  /// </summary>
  [DllImport("Kinect10.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int NuiCreateSensorById(char* instanceId, INuiSensor** sensor);

  [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void _wassert(char* message, char* file, uint line);

  [DllImport("Kinect10.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int NuiGetSensorCount(int* count);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int xnOSStrCmp(sbyte* first, sbyte* second);

  [DllImport("Kinect10.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int NuiCreateSensorByIndex(int index, INuiSensor** sensor);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int xnOSStrCopy(sbyte* destination, sbyte* source, uint destinationSize);

  [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int CloseHandle(void* handle);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int xnOSCloseThread(void** threadHandle);

  [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void* CreateEventA(_SECURITY_ATTRIBUTES* attributes, int manualReset, int initialState, sbyte* name);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int xnOSWaitForThreadExit(void* threadHandle, uint milliseconds);

  [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe uint WaitForSingleObject(void* handle, uint milliseconds);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void* _getFiberPtrId();

  [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void _amsg_exit(int errorCode);

  [DllImport("stubs")]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void __security_init_cookie();

  [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void Sleep(uint milliseconds);

  [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void _cexit();

  [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

  [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void terminate();

  /// <summary>
  /// Stores the services pointer in the 4 bytes at offset 4 of the stream object; the int cast
  /// means the pointer must fit in 32 bits.
  /// </summary>
  internal static unsafe void StreamBase_setServices(oni.driver.StreamBase* t, oni.driver.StreamServices* pStreamServices) {
    *(int*)((int)t + 4) = (int)pStreamServices;
  }

  /// <summary>
  /// Base default for streams: no command is implemented, and isCommandSupported below reports 0
  /// for every id.
  /// </summary>
  internal static unsafe OniStatus StreamBase_invoke(oni.driver.StreamBase* t, int commandId, void* data, int dataSize) {
    return OniStatus.ONI_STATUS_NOT_IMPLEMENTED;
  }

  internal static unsafe int StreamBase_isCommandSupported(oni.driver.StreamBase* t, int commandId) {
    return 0;
  }

  internal static unsafe void StreamBase_notifyAllProperties(oni.driver.StreamBase* t) {
  }

  /// <summary>
  /// Base streams refuse coordinate conversion with NOT_SUPPORTED; the depth stream replaces this
  /// with a call into its KinectStreamImpl.
  /// </summary>
  internal static unsafe OniStatus StreamBase_convertDepthToColorCoordinates(oni.driver.StreamBase* t, oni.driver.StreamBase* peerStream, int peerX, int peerY, ushort peerZ, int* pColorX, int* pColorY) {
    return OniStatus.ONI_STATUS_NOT_SUPPORTED;
  }

  /// <summary>
  /// The color stream owns no extra state, so destroying it is just the base stream teardown.
  /// </summary>
  internal static unsafe void ColorKinectStream_destroy(kinect_device.ColorKinectStream* t) {
    BaseKinectStream_destroy((kinect_device.BaseKinectStream*)t);
  }

  /// <summary>
  /// Property 100 is served by KinectStreamImpl_getAutoWhiteBalance and 101 by
  /// KinectStreamImpl_getAutoExposure, both on the impl pointer stored at offset 24; any other id
  /// falls through to BaseKinectStream_getProperty.
  /// </summary>
  internal static unsafe OniStatus ColorKinectStream_getProperty(kinect_device.ColorKinectStream* t, int propertyId, void* data, int* pDataSize) {
    OniStatus returnValue;
    switch (propertyId) {
      case 100:
        // data is treated as a single int for ids 100 and 101, and pDataSize is passed on only in
        // the default branch.
        returnValue = KinectStreamImpl_getAutoWhiteBalance(*(int*)((int)t + 24), (int*)data);
        break;
      case 101:
        returnValue = KinectStreamImpl_getAutoExposure(*(int*)((int)t + 24), (int*)data);
        break;
      default:
        returnValue = BaseKinectStream_getProperty((kinect_device.BaseKinectStream*)t, propertyId, data, pDataSize);
        break;
    }
    return returnValue;
  }

  internal static unsafe OniStatus ColorKinectStream_setProperty(kinect_device.ColorKinectStream* t, int propertyId, void* data, int dataSize) {
    OniStatus returnValue;
    switch (propertyId) {
      case 100:
        // Reads one int from data as the new value; dataSize is forwarded only to the base setter.
        returnValue = KinectStreamImpl_setAutoWhiteBalance(*(int*)((int)t + 24), *(int*)data);
        break;
      case 101:
        returnValue = KinectStreamImpl_setAutoExposure(*(int*)((int)t + 24), *(int*)data);
        break;
      default:
        returnValue = BaseKinectStream_setProperty((kinect_device.BaseKinectStream*)t, propertyId, data, dataSize);
        break;
    }
    return returnValue;
  }

  internal static unsafe int ColorKinectStream_isPropertySupported(kinect_device.ColorKinectStream* t, int propertyId) {
    // Subtracting 100 and comparing unsigned accepts exactly 100 and 101: 99 becomes -1, which as
    // uint is 4294967295 and fails, while 102 gives 2 and fails.
    if ((uint)(propertyId - 100) <= 1u) {
      return 1;
    }
    return BaseKinectStream_isPropertySupported((kinect_device.BaseKinectStream*)t, propertyId);
  }

  /// <summary>
  /// Depth readings of 10000 or more are replaced by 0, so 9999 passes unchanged and 12000 becomes
  /// 0.
  /// </summary>
  internal static ushort filterReliableDepthValue(ushort value) {
    return value < 10000 ? value : (ushort)0;
  }

  /// <summary>
  /// Fills the frame's image fields from the stream object; the int at offset 44 of t selects which
  /// pair of stream values lands at frame offsets 28 and 32.
  /// </summary>
  internal static unsafe void DepthKinectStream_populateFrameImageMetadata(kinect_device.DepthKinectStream* t, OniFrame* pFrame, int dataUnitSize) {
    // When the flag is 0 the frame gets the stream's values from offsets 32 and 36 and frame
    // offsets 52, 56 and 60 are zeroed; otherwise it gets offsets 56 and 60, copies 48 and 52 into
    // 56 and 60, and sets frame offset 52 to 1.
    if (*(int*)((int)t + 44) == 0) {
      *(int*)((int)pFrame + 32) = *(int*)((int)t + 36);
      *(int*)((int)pFrame + 28) = *(int*)((int)t + 32);
      *(int*)((int)pFrame + 60) = 0;
      *(int*)((int)pFrame + 56) = 0;
      *(int*)((int)pFrame + 52) = 0;
    } else {
      *(int*)((int)pFrame + 32) = *(int*)((int)t + 60);
      *(int*)((int)pFrame + 28) = *(int*)((int)t + 56);
      *(int*)((int)pFrame + 56) = *(int*)((int)t + 48);
      *(int*)((int)pFrame + 60) = *(int*)((int)t + 52);
      *(int*)((int)pFrame + 52) = 1;
    }
    *(int*)((int)pFrame + 64) = *(int*)((int)pFrame + 28) * dataUnitSize;
    *(int*)((int)pFrame + 44) = *(int*)((int)t + 36);
    *(int*)((int)pFrame + 40) = *(int*)((int)t + 32);
    *(int*)((int)pFrame + 36) = *(int*)((int)t + 28);
    *(int*)((int)pFrame + 48) = *(int*)((int)t + 40);
  }

  /// <summary>
  /// Forwards to the KinectStreamImpl stored at offset 24 of the depth stream, passing the color
  /// stream and output pointers unchanged.
  /// </summary>
  internal static unsafe OniStatus DepthKinectStream_convertDepthToColorCoordinates(kinect_device.DepthKinectStream* t, oni.driver.StreamBase* colorStream, int depthX, int depthY, ushort depthZ, int* pColorX, int* pColorY) {
    return KinectStreamImpl_convertDepthToColorCoordinates(*(int*)((int)t + 24), colorStream, depthX, depthY, depthZ, pColorX, pColorY);
  }

  internal static unsafe int DepthKinectStream_isPropertySupported(kinect_device.DepthKinectStream* t, int propertyId) {
    return BaseKinectStream_isPropertySupported((kinect_device.BaseKinectStream*)t, propertyId);
  }

  internal static unsafe int SetArraySize(xnl.StreamArray* t, uint nSize) {
    unchecked {
      // Shrinking or keeping the count only rewrites the value at offset 8 and always succeeds.
      // Growing goes through ArrayReserve, and the count changes only when ArrayReserve returns 0.
      if (nSize <= (uint)(*(int*)((int)t + 8))) {
        *(int*)((int)t + 8) = (int)nSize;
        return 0;
      }
    }
    int returnValue = ArrayReserve(t, nSize);
    if (returnValue == 0) {
      *(int*)((int)t + 8) = (int)nSize;
      returnValue = 0;
    }
    return returnValue;
  }

  /// <summary>
  /// Works the same way as the StreamArray overload: with a count of 5, a request for 3 sets it to
  /// 3 and returns 0, while a request for 8 calls ArrayReserve and leaves the count at 5 unless
  /// that returns 0.
  /// </summary>
  internal static unsafe int SetArraySize(xnl.VideoModeArray* t, uint nSize) {
    unchecked {
      // The stored count at offset 8 is read as unsigned, so the comparison is done on uint
      // values.
      if (nSize <= (uint)(*(int*)((int)t + 8))) {
        *(int*)((int)t + 8) = (int)nSize;
        return 0;
      }
    }
    int returnValue = ArrayReserve(t, nSize);
    if (returnValue == 0) {
      *(int*)((int)t + 8) = (int)nSize;
      returnValue = 0;
    }
    return returnValue;
  }

  internal static unsafe void IRKinectStream_destroy(kinect_device.IRKinectStream* t) {
    BaseKinectStream_destroy((kinect_device.BaseKinectStream*)t);
  }

  /// <summary>
  /// Base device defaults: properties and commands report not implemented or unsupported, and
  /// tryManualTrigger succeeds without doing anything.
  /// </summary>
  internal static unsafe OniStatus DeviceBase_setProperty(oni.driver.DeviceBase* t, int property, void* data, int dataSize) {
    return OniStatus.ONI_STATUS_NOT_IMPLEMENTED;
  }

  internal static unsafe OniStatus DeviceBase_getProperty(oni.driver.DeviceBase* t, int property, void* data, int* pDataSize) {
    return OniStatus.ONI_STATUS_NOT_IMPLEMENTED;
  }

  internal static unsafe int DeviceBase_isPropertySupported(oni.driver.DeviceBase* t, int property) {
    return 0;
  }

  internal static unsafe OniStatus DeviceBase_invoke(oni.driver.DeviceBase* t, int command, void* data, int dataSize) {
    return OniStatus.ONI_STATUS_NOT_IMPLEMENTED;
  }

  internal static unsafe int DeviceBase_isCommandSupported(oni.driver.DeviceBase* t, int command) {
    return 0;
  }

  internal static unsafe OniStatus DeviceBase_tryManualTrigger(oni.driver.DeviceBase* t) {
    return OniStatus.ONI_STATUS_OK;
  }

  internal static unsafe void DeviceBase_notifyAllProperties(oni.driver.DeviceBase* t) {
  }

  /// <summary>
  /// The base device supports only registration mode OFF; KinectDevice adds DEPTH_TO_COLOR.
  /// </summary>
  internal static unsafe int DeviceBase_isImageRegistrationModeSupported(oni.driver.DeviceBase* t, OniImageRegistrationMode mode) {
    int returnValue;
    if (mode == OniImageRegistrationMode.ONI_IMAGE_REGISTRATION_OFF) {
      returnValue = 1;
    } else {
      returnValue = 0;
    }
    return returnValue;
  }

  /// <summary>
  /// Returns the count from offset 24 and a pointer into the device object itself at offset 28, so
  /// the list stays valid only while the device does and callers must not free it.
  /// </summary>
  internal static unsafe OniStatus KinectDevice_getSensorInfoList(kinect_device.KinectDevice* t, OniSensorInfo** pSensors, int* numSources) {
    *numSources = *(int*)((int)t + 24);
    *pSensors = (OniSensorInfo*)((int)t + 28);
    return OniStatus.ONI_STATUS_OK;
  }

  /// <summary>
  /// Returns a new stream for color, depth or IR, and null for any other sensor type or when an
  /// allocation returns null.
  /// </summary>
  internal static unsafe oni.driver.StreamBase* KinectDevice_createStream(kinect_device.KinectDevice* t, OniSensorType streamSource) {
    kinect_device.BaseKinectStream* streamImpl = null;
    if (streamSource == OniSensorType.ONI_SENSOR_COLOR) {
      // Color and IR share the impl slot at offset 20: whichever of them is requested first
      // constructs the impl with its own sensor type, and later color or IR streams reuse that
      // same impl.
      if (*(int*)((int)t + 20) == 0) {
        // Allocation and construction are separated so that if KinectStreamImpl_construct throws,
        // the finally block below frees the raw memory before the exception propagates.
        kinect_device.KinectStreamImpl* implMemory = (kinect_device.KinectStreamImpl*)@new(68u);
        kinect_device.KinectStreamImpl* impl = null;
        bool implConstructed = false;
        try {
          if (implMemory != null) {
            impl = KinectStreamImpl_construct(implMemory, *(int*)((int)t + 12), OniSensorType.ONI_SENSOR_COLOR);
          }
          // Reached only when no exception escaped the constructor, so the finally block deletes
          // the memory only on the throwing path.
          implConstructed = true;
        } finally {
          if (!implConstructed) {
            delete((void*)implMemory);
          }
        }
        *(int*)((int)t + 20) = (int)impl;
      }
      // Each call allocates a fresh 68-byte stream object around the shared impl; the depth stream
      // below needs 100 bytes.
      kinect_device.ColorKinectStream* streamMemory = (kinect_device.ColorKinectStream*)@new(68u);
      kinect_device.ColorKinectStream* stream = null;
      bool streamConstructed = false;
      try {
        if (streamMemory != null) {
          stream = ColorKinectStream_construct(streamMemory, *(int*)((int)t + 20));
        }
        streamConstructed = true;
      } finally {
        if (!streamConstructed) {
          delete((void*)streamMemory);
        }
      }
      streamImpl = (kinect_device.BaseKinectStream*)stream;
    } else if (streamSource == OniSensorType.ONI_SENSOR_DEPTH) {
      // Depth has its own impl slot at offset 16, so it never shares an impl with color or IR.
      if (*(int*)((int)t + 16) == 0) {
        kinect_device.KinectStreamImpl* implMemory = (kinect_device.KinectStreamImpl*)@new(68u);
        kinect_device.KinectStreamImpl* impl = null;
        bool implConstructed = false;
        try {
          // After construction the depth impl receives the device's int at offset 4, written into
          // its offset 40.
          if (implMemory != null) {
            impl = KinectStreamImpl_construct(implMemory, *(int*)((int)t + 12), OniSensorType.ONI_SENSOR_DEPTH);
            *(int*)((int)impl + 40) = *(int*)((int)t + 4);
          }
          implConstructed = true;
        } finally {
          if (!implConstructed) {
            delete((void*)implMemory);
          }
        }
        *(int*)((int)t + 16) = (int)impl;
      }
      kinect_device.DepthKinectStream* streamMemory = (kinect_device.DepthKinectStream*)@new(100u);
      kinect_device.DepthKinectStream* stream = null;
      bool streamConstructed = false;
      try {
        if (streamMemory != null) {
          stream = DepthKinectStream_construct(streamMemory, *(int*)((int)t + 16));
        }
        streamConstructed = true;
      } finally {
        if (!streamConstructed) {
          delete((void*)streamMemory);
        }
      }
      streamImpl = (kinect_device.BaseKinectStream*)stream;
    } else if (streamSource == OniSensorType.ONI_SENSOR_IR) {
      if (*(int*)((int)t + 20) == 0) {
        kinect_device.KinectStreamImpl* implMemory = (kinect_device.KinectStreamImpl*)@new(68u);
        kinect_device.KinectStreamImpl* impl = null;
        bool implConstructed = false;
        try {
          if (implMemory != null) {
            impl = KinectStreamImpl_construct(implMemory, *(int*)((int)t + 12), OniSensorType.ONI_SENSOR_IR);
          }
          implConstructed = true;
        } finally {
          if (!implConstructed) {
            delete((void*)implMemory);
          }
        }
        *(int*)((int)t + 20) = (int)impl;
      }
      kinect_device.IRKinectStream* streamMemory = (kinect_device.IRKinectStream*)@new(68u);
      kinect_device.IRKinectStream* stream = null;
      bool streamConstructed = false;
      try {
        if (streamMemory != null) {
          stream = IRKinectStream_construct(streamMemory, *(int*)((int)t + 20));
        }
        streamConstructed = true;
      } finally {
        if (!streamConstructed) {
          delete((void*)streamMemory);
        }
      }
      streamImpl = (kinect_device.BaseKinectStream*)stream;
    }
    // All three stream kinds are returned through the common StreamBase pointer; streamImpl stays
    // null for unknown sensor types.
    return (oni.driver.StreamBase*)streamImpl;
  }

  /// <summary>
  /// Only property id 5 is reported as supported on the device.
  /// </summary>
  internal static unsafe int KinectDevice_isPropertySupported(kinect_device.KinectDevice* t, int propertyId) {
    int returnValue;
    if (propertyId == 5) {
      returnValue = 1;
    } else {
      returnValue = 0;
    }
    return returnValue;
  }

  /// <summary>
  /// Returns 2 for every command id, whatever the id is.
  /// </summary>
  internal static unsafe int KinectDevice_isCommandSupported(kinect_device.KinectDevice* t, int commandId) {
    return 2;
  }

  /// <summary>
  /// Unlike the base device, which returns OK, a Kinect device reports manual triggering as not
  /// implemented.
  /// </summary>
  internal static unsafe OniStatus KinectDevice_tryManualTrigger(kinect_device.KinectDevice* t) {
    return OniStatus.ONI_STATUS_NOT_IMPLEMENTED;
  }

  internal static unsafe int KinectDevice_isImageRegistrationModeSupported(kinect_device.KinectDevice* t, OniImageRegistrationMode mode) {
    int returnValue;
    if (mode == OniImageRegistrationMode.ONI_IMAGE_REGISTRATION_OFF || mode == OniImageRegistrationMode.ONI_IMAGE_REGISTRATION_DEPTH_TO_COLOR) {
      returnValue = 1;
    } else {
      returnValue = 0;
    }
    return returnValue;
  }

  /// <summary>
  /// The base driver rejects every URI with ERROR; KinectDriver_tryDevice accepts any URI with OK.
  /// </summary>
  internal static unsafe OniStatus DriverBase_tryDevice(oni.driver.DriverBase* t, sbyte* uri) {
    return OniStatus.ONI_STATUS_ERROR;
  }

  internal static unsafe void* DriverBase_enableFrameSync(oni.driver.DriverBase* t, oni.driver.StreamBase** pStreams, int streamCount) {
    return null;
  }

  internal static unsafe void DriverBase_disableFrameSync(oni.driver.DriverBase* t, void* frameSyncGroup) {
  }

  /// <summary>
  /// Passes the address of StaticCleanup to _atexit_m so it runs with the module's other exit
  /// callbacks.
  /// </summary>
  internal static unsafe void RegisterStaticCleanup() {
    Module1._atexit_m(&StaticCleanup);
  }

  internal static unsafe void KinectDriver_shutdown(kinect_device.KinectDriver* t) {
  }

  internal static unsafe OniStatus KinectDriver_tryDevice(kinect_device.KinectDriver* t, sbyte* uri) {
    return OniStatus.ONI_STATUS_OK;
  }

  internal static unsafe void* KinectDriver_enableFrameSync(kinect_device.KinectDriver* t, oni.driver.StreamBase** pStreams, int streamCount) {
    return null;
  }

  internal static unsafe void KinectDriver_disableFrameSync(kinect_device.KinectDriver* t, void* frameSyncGroup) {
  }

  /// <summary>
  /// Status callback for sensor changes: pUserData must be the KinectDriver that registered it, and
  /// a non-negative HRESULT counts as connected while a negative one counts as not connected.
  /// </summary>
  internal static unsafe void KinectDriver_statusCallback(int hrStatus, char* instanceName, char* uniqueDeviceName, void* pUserData) {
    KinectDriver_statusUpdate((kinect_device.KinectDriver*)pUserData, instanceName, hrStatus >= 0);
  }

  internal static unsafe OniStatus StreamBase_setProperty(oni.driver.StreamBase* t, int property, void* data, int dataSize) {
    return OniStatus.ONI_STATUS_NOT_IMPLEMENTED;
  }

  internal static unsafe OniStatus StreamBase_getProperty(oni.driver.StreamBase* t, int property, void* data, int* pDataSize) {
    return OniStatus.ONI_STATUS_NOT_IMPLEMENTED;
  }

  internal static unsafe int StreamBase_isPropertySupported(oni.driver.StreamBase* t, int property) {
    return 0;
  }

  /// <summary>
  /// These initializers set the shared float constants: sqrt(2) is about 1.4142, sqrt(3) about
  /// 1.7321, and sqrt(2*PI) about 2.5066.
  /// </summary>
  internal static void InitSqrtTwo() {
    Module1.sqrtTwo = (float)System.Math.Sqrt(2);
  }

  internal static void InitSqrtThree() {
    Module1.sqrtThree = (float)System.Math.Sqrt(3);
  }

  internal static void InitSqrtTwoPi() {
    Module1.sqrtTwoPi = (float)System.Math.Sqrt(2 * System.Math.PI);
  }

  internal static void InitGoldenRatioConjugate() {
    // Computes (sqrt(5) - 1) / 2, about 0.618; the square root is rounded to float before the
    // subtraction.
    Module1.goldenRatioConjugate = (float)(((float)System.Math.Sqrt(5d) - 1d) * 0.5);
  }

  internal static unsafe int BaseKinectStream_isPropertySupported(kinect_device.BaseKinectStream* t, int propertyId) {
    int returnValue;
    unchecked {
      // Subtracting 0 and comparing unsigned accepts ids 0 through 3; any negative id wraps to a
      // large uint and is rejected.
      if ((uint)(propertyId - 0) <= 3u) {
        returnValue = 1;
      } else {
        returnValue = 0;
      }
    }
    return returnValue;
  }

  /// <summary>
  /// Copies the four ints of the video mode: its first int goes to offset 48, the second to 52, the
  /// third to 56 and the fourth to 60, the same offsets setDefaultVideoMode fills.
  /// </summary>
  internal static unsafe void KinectStreamImpl_setVideoMode(kinect_device.KinectStreamImpl* t, OniVideoMode* videoMode) {
    *(int*)((int)t + 60) = *(int*)((int)videoMode + 12);
    *(int*)((int)t + 48) = *(int*)videoMode;
    *(int*)((int)t + 52) = *(int*)((int)videoMode + 4);
    *(int*)((int)t + 56) = *(int*)((int)videoMode + 8);
  }

  /// <summary>
  /// Changing the sensor type resets the video mode to that type's default; setting the type it
  /// already has leaves any custom video mode in place.
  /// </summary>
  internal static unsafe void KinectStreamImpl_setSensorType(kinect_device.KinectStreamImpl* t, OniSensorType sensorType) {
    if (*(int*)((int)t + 32) != (int)sensorType) {
      *(int*)((int)t + 32) = (int)sensorType;
      KinectStreamImpl_setDefaultVideoMode(t);
    }
  }

  internal static unsafe void KinectStreamImpl_setDefaultVideoMode(kinect_device.KinectStreamImpl* t) {
    // Sensor types 1, 2 and 3 each get 640 and 480 at offsets 52 and 56 and 30 at offset 60, and
    // differ only in the value at offset 48; any other type leaves the fields untouched.
    switch (*(int*)((int)t + 32)) {
      case 1:
        *(int*)((int)t + 48) = 202;
        *(int*)((int)t + 60) = 30;
        *(int*)((int)t + 52) = 640;
        *(int*)((int)t + 56) = 480;
        break;
      case 2:
        *(int*)((int)t + 48) = 200;
        *(int*)((int)t + 60) = 30;
        *(int*)((int)t + 52) = 640;
        *(int*)((int)t + 56) = 480;
        break;
      case 3:
        *(int*)((int)t + 48) = 100;
        *(int*)((int)t + 60) = 30;
        *(int*)((int)t + 52) = 640;
        *(int*)((int)t + 56) = 480;
        break;
    }
  }

  /// <summary>
  /// Maps an exact width and height pair to a resolution value; any unmatched pair, such as 640x360
  /// or 80x61, falls back to 320x240.
  /// </summary>
  internal static _NUI_IMAGE_RESOLUTION GetNuiImageResolution(int resolutionX, int resolutionY) {
        _NUI_IMAGE_RESOLUTION result = _NUI_IMAGE_RESOLUTION.NUI_IMAGE_RESOLUTION_320x240;
        if (resolutionX == 80) {
            if (resolutionY == 60) {
                result = _NUI_IMAGE_RESOLUTION.NUI_IMAGE_RESOLUTION_80x60;
            }
        } else if (resolutionX == 320) {
            if (resolutionY == 240) {
                result = _NUI_IMAGE_RESOLUTION.NUI_IMAGE_RESOLUTION_320x240;
            }
        } else if (resolutionX == 640) {
            if (resolutionY == 480) {
                result = _NUI_IMAGE_RESOLUTION.NUI_IMAGE_RESOLUTION_640x480;
            }
        } else if (resolutionX == 1280 && resolutionY == 960) {
            result = _NUI_IMAGE_RESOLUTION.NUI_IMAGE_RESOLUTION_1280x960;
        }
        return result;
    }

  /// <summary>
  /// Thread entry point: pThreadParam must be the KinectStreamImpl, and the thread returns 0 once
  /// KinectStreamImpl_mainLoop returns.
  /// </summary>
  internal static unsafe uint KinectStreamImpl_threadFunc(void* pThreadParam) {
    KinectStreamImpl_mainLoop((kinect_device.KinectStreamImpl*)pThreadParam);
    return 0;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsSafeForManagedCode() {
    // A value of uint.MaxValue means no reason has been recorded.
    if (Module1.__native_dllmain_reason == uint.MaxValue) {
      return true;
    }
    if (Module1.__native_vcclrit_reason != uint.MaxValue) {
      return true;
    }
    // Returns false only when the vcclrit reason is unset and the dllmain reason is 0 or 1; every
    // other combination counts as safe.
    return Module1.__native_dllmain_reason != 1u && Module1.__native_dllmain_reason != 0u;
  }

  /// <summary>
  /// Wraps both the original load failure and the exception raised while cleaning up after it, so
  /// neither is lost.
  /// </summary>
  internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nestedException) {
    throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
  }

  internal static void ThrowModuleLoadException(string errorMessage) {
    throw new ModuleLoadException(errorMessage);
  }

  internal static void ThrowModuleLoadException(string errorMessage, Exception innerException) {
    throw new ModuleLoadException(errorMessage, innerException);
  }

  /// <summary>
  /// Handlers added here run when the module uninitializes; InitializeUninitializer uses it to hook
  /// DomainUnload.
  /// </summary>
  internal static void RegisterModuleUninitializer(System.EventHandler handler) {
    ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
  }

  [SecuritySafeCritical]
  internal static unsafe Guid FromGUID(_GUID* guid) {
    // Reads the native 16-byte GUID layout as one 4-byte value, two 2-byte values and eight single
    // bytes, in that order.
    Guid returnValue = new Guid(*(uint*)guid, *(ushort*)((int)guid + 4), *(ushort*)((int)guid + 6), *(byte*)((int)guid + 8), *(byte*)((int)guid + 9), *(byte*)((int)guid + 10), *(byte*)((int)guid + 11), *(byte*)((int)guid + 12), *(byte*)((int)guid + 13), *(byte*)((int)guid + 14), *(byte*)((int)guid + 15));
    return returnValue;
  }

  /// <summary>
  /// Ignores cookie and always returns 0; the KeepAlive call has no effect on the result.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe int DoNothing(void* cookie) {
    GC.KeepAlive(int.MaxValue);
    return 0;
  }

  [SecuritySafeCritical] [return: MarshalAs(UnmanagedType.U1)]
  internal static bool NeedsInitialization() {
    // True when the default domain has not done per-process setup, or when native code is present,
    // not yet initialized, and the native startup state is still uninitialized.
    return (IsDefaultDomain() && !initializedPerProcess) || (HasNative() && !initializedNative && Module1.__native_startup_state == __enative_startup_state.__uninitialized);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool NeedsUninitialization() {
    return entered;
  }

  internal static void InitDomainInitialized() {
    Module1.domainInitialized = 0;
  }

  internal static void InitDomainUninitialized() {
    Module1.domainUninitialized = 0;
  }

  internal static void InitIsDefaultDomain() {
    Module1.isDefaultDomain = false;
  }

  internal static void InitPerProcessInitState() {
    Module1.perProcessInitState = Progress.State.Uninitialized;
  }

  internal static void InitNativeInitState() {
    Module1.nativeInitState = Progress.State.Uninitialized;
  }

  internal static void InitPerAppDomainInitState() {
    Module1.perAppDomainInitState = Progress.State.Uninitialized;
  }

  internal static void InitVtablesInitState() {
    Module1.vtablesInitState = Progress.State.Uninitialized;
  }

  [SecurityCritical]
  internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* languageSupport) {
    // The message is set first so that, if DefaultDomain_Initialize throws,
    // LanguageSupport_Initialize reports this stage-specific text.
    SetMessage((gcroot*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
    DefaultDomain_Initialize();
  }

  [SecurityCritical, DebuggerStepThrough]
  internal static unsafe void InitializeUninitializer(LanguageSupport* languageSupport) {
    // As with default-domain setup, the message names this stage before registering DomainUnload,
    // in case registration fails.
    SetMessage((gcroot*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
    RegisterModuleUninitializer(DomainUnload);
  }

  [SecurityCritical]
  internal static void UninitializeAppDomain() {
    _app_exit_callback();
  }

  /// <summary>
  /// cookie is not used and the result is always 0.
  /// </summary>
  [SecurityCritical]
  internal static unsafe int UninitializeDefaultDomain(void* cookie) {
    _exit_callback();
    // Managed exit callbacks run before the native CRT is shut down. The CRT is shut down only if
    // initializedNativeFromCctor was set, and it is then cleared so it is not shut down twice.
    initializedPerProcess = false;
    if (initializedNativeFromCctor) {
      _cexit();
      Module1.__native_startup_state = __enative_startup_state.__uninitialized;
      initializedNativeFromCctor = false;
    }
    // Cleared whether or not _cexit ran, so NeedsInitialization can report that native setup is
    // needed again.
    initializedNative = false;
    return 0;
  }

  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success), SecurityCritical, PrePrepareMethod]
  internal static void DomainUnload(object source, System.EventArgs arguments) {
        // Runs at most once per domain: the domain must have been initialized, and only the first
        // caller to swap domainUninitialized from 0 to 1 gets through.
        if (Module1.domainInitialized != 0 && Interlocked.Exchange(ref Module1.domainUninitialized, 1) == 0) {
            // The decrement result is captured before the domain callbacks run. Only the caller
            // that takes domainCount to zero calls DefaultDomain_Uninitialize.
            bool decrementReached = Interlocked.Decrement(ref Module1.domainCount) == 0;
            Module1.UninitializeAppDomain();
            if (decrementReached) {
                Module1.DefaultDomain_Uninitialize();
            }
        }
    }

  /// <summary>
  /// Undoes the domain count taken by LanguageSupport_Initialize after a failed load; unlike
  /// DomainUnload it has no run-once guard, so callers must invoke it only when the increment
  /// happened.
  /// </summary>
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success), SecurityCritical, DebuggerStepThrough]
  internal static unsafe void Cleanup(LanguageSupport* languageSupport, System.Exception innerException) {
    try {
      bool decrementReached = Interlocked.Decrement(ref Module1.domainCount) == 0;
      Module1.UninitializeAppDomain();
      if (decrementReached) {
        Module1.DefaultDomain_Uninitialize();
      }
    } catch (System.Exception nestedException) {
      ThrowNestedModuleLoadException(innerException, nestedException);
    } catch {
      ThrowNestedModuleLoadException(innerException, null);
    }
  }

  /// <summary>
  /// Allocates the GCHandle behind the message slot; it must run before any SetMessage or
  /// GetMessage call on the same LanguageSupport.
  /// </summary>
  [SecurityCritical]
  internal static unsafe LanguageSupport* LanguageSupport_construct(LanguageSupport* languageSupport) {
    AllocMessageHandle((gcroot*)languageSupport);
    return languageSupport;
  }

  /// <summary>
  /// Frees the message handle and zeroes the slot, so the slot must not be read again afterwards.
  /// </summary>
  [SecurityCritical]
  internal static unsafe void LanguageSupport_destroy(LanguageSupport* languageSupport) {
    FreeMessageHandle((gcroot*)languageSupport);
  }

  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success), SecurityCritical, DebuggerStepThrough]
  internal static unsafe void LanguageSupport_Initialize(LanguageSupport* languageSupport) {
    bool incremented = false;
    // Prepares the constrained region so the increment inside the finally block cannot be split
    // from setting incremented by an asynchronous abort.
    RuntimeHelpers.PrepareConstrainedRegions();
    try {
      SetMessage((gcroot*)languageSupport, "The C++ module failed to load.\n");
      RuntimeHelpers.PrepareConstrainedRegions();
      try {
      } finally {
        // domainCount is raised before any stage runs; if a stage fails, Cleanup lowers it again.
        Interlocked.Increment(ref Module1.domainCount);
        incremented = true;
      }
      // Each stage may replace the message, so a failure reports the text of the stage that was
      // running.
      LanguageSupport_InitializeStages(languageSupport);
    } catch (System.Exception innerException) {
      if (incremented) {
        Cleanup(languageSupport, innerException);
      }
      ThrowModuleLoadException(GetMessage((gcroot*)languageSupport), innerException);
    } catch {
      if (incremented) {
        Cleanup(languageSupport, null);
      }
      ThrowModuleLoadException(GetMessage((gcroot*)languageSupport), (Exception)null);
    }
  }

  [DebuggerStepThrough, SecuritySafeCritical]
  internal static unsafe gcroot* AllocMessageHandle(gcroot* handleSlot) {
    // The slot holds the handle as a 32-bit int, and the handle starts with a null target until
    // SetMessage replaces it.
    IntPtr handle = (IntPtr)GCHandle.Alloc(null);
    *(int*)handleSlot = handle.ToInt32();
    return handleSlot;
  }

  [SecurityCritical, DebuggerStepThrough]
  internal static unsafe void FreeMessageHandle(gcroot* handleSlot) {
    // Rebuilds the GCHandle from the stored int; the slot must hold a handle from
    // AllocMessageHandle that has not yet been freed.
    GCHandle handle = (GCHandle)new IntPtr(*(int*)handleSlot);
    handle.Free();
    *(int*)handleSlot = 0;
  }

  /// <summary>
  /// Replaces the handle target in place, so the slot's stored value does not change.
  /// </summary>
  [SecurityCritical, DebuggerStepThrough]
  internal static unsafe gcroot* SetMessage(gcroot* handleSlot, string message) {
    GCHandle handle = (GCHandle)new IntPtr(*(int*)handleSlot);
    handle.Target = message;
    return handleSlot;
  }

  [SecuritySafeCritical]
  internal static unsafe string GetMessage(gcroot* handleSlot) {
    GCHandle handle = (GCHandle)new IntPtr(*(int*)handleSlot);
    return (string)handle.Target;
  }

  /// <summary>
  /// Returns the GCHandle boxed as a ValueType, or null when no lock handle has been stored.
  /// </summary>
  [DebuggerStepThrough, SecurityCritical]
  internal static unsafe ValueType GetLockHandle() {
    if (Module1.atExitLock != null) {
      return GCHandle.FromIntPtr(new IntPtr(Module1.atExitLock));
    }
    return null;
  }

  /// <summary>
  /// Clears the stored handle before SetLock stores the new object.
  /// </summary>
  [DebuggerStepThrough, SecurityCritical]
  internal static unsafe void ConstructLock(object value) {
    Module1.atExitLock = null;
    SetLock(value);
  }

  [SecuritySafeCritical, DebuggerStepThrough] [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsLockInitialized() {
    return GetLock() != null;
  }

  [SecurityCritical, DebuggerStepThrough]
  internal static void AddLockRef() {
    // The first reference creates the lock object and resets the count, so after the first call
    // the count is 1.
    if (!IsLockInitialized()) {
      ConstructLock(new object());
      Module1.atExitLockRefCount = 0;
    }
    Module1.atExitLockRefCount = Module1.atExitLockRefCount + 1;
  }

  [SecurityCritical, DebuggerStepThrough]
  internal static void RemoveLockRef() {
    // The count is not interlocked. When it reaches zero, DestructLock is called.
    Module1.atExitLockRefCount = Module1.atExitLockRefCount - 1;
    if (Module1.atExitLockRefCount == 0) {
      DestructLock();
    }
  }

  /// <summary>
  /// EnterLock and ExitLock assume the lock exists; GlobalLock and GlobalUnlock check first and
  /// report whether they acted.
  /// </summary>
  [DebuggerStepThrough, SecurityCritical]
  internal static void EnterLock() {
    Monitor.Enter(GetLock());
  }

  [SecurityCritical, DebuggerStepThrough]
  internal static void ExitLock() {
    Monitor.Exit(GetLock());
  }

  [SecurityCritical, DebuggerStepThrough] [return: MarshalAs(UnmanagedType.U1)]
  internal static bool GlobalLock() {
    bool hasLock = false;
    // With no lock created yet this returns false without locking, and _atexit_helper then refuses
    // to register.
    if (IsLockInitialized()) {
      EnterLock();
      hasLock = true;
    }
    return hasLock;
  }

  [DebuggerStepThrough, SecurityCritical] [return: MarshalAs(UnmanagedType.U1)]
  internal static bool GlobalUnlock() {
    bool hasLock = false;
    if (IsLockInitialized()) {
      ExitLock();
      hasLock = true;
    }
    return hasLock;
  }

  /// <summary>
  /// Each successful call adds one lock reference that DeallocGlobalLock must release; the result
  /// says whether a lock now exists.
  /// </summary>
  [SecurityCritical, DebuggerStepThrough] [return: MarshalAs(UnmanagedType.U1)]
  internal static bool AllocGlobalLock() {
    AddLockRef();
    return IsLockInitialized();
  }

  [DebuggerStepThrough, SecurityCritical]
  internal static void DeallocGlobalLock() {
    RemoveLockRef();
  }

  /// <summary>
  /// Appends func to the exit list described by the three pointers and returns 0, or returns -1
  /// when func is null, no global lock exists, or memory runs out.
  /// </summary>
  [SecurityCritical]
  internal static unsafe int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, void*** __ponexitend_e, void*** __ponexitbegin_e) {
    delegate*<void> registered = null;
    if (func == null) {
      return -1;
    }
    if (GlobalLock()) {
      try {
        try {
          // Begin and end are stored encoded, so they are decoded before computing how many bytes
          // are in use.
          void** begin = (void**)DecodePointer(*__ponexitbegin_e);
          void** end = (void**)DecodePointer(*__ponexitend_e);
          int usedBytes = (int)((byte*)end - (byte*)begin);
          unchecked {
            // Grows when the entries in use, usedBytes/4, reach the capacity: with capacity 32 and
            // 32 entries used, 31 < 32 triggers growth. The unsigned subtraction keeps the test in
            // uint arithmetic.
            if ((uint)(*__pexit_list_size - 1u) < (uint)(usedBytes >> 2)) {
              try {
                uint currentBytes = *__pexit_list_size * 4;
                // Growth adds as many bytes as are already allocated, capped at 2048: 32 entries
                // (128 bytes) become 256 bytes and 64 entries, while 1024 entries (4096 bytes)
                // grow by 2048 bytes to 1536 entries.
                uint growBytes = currentBytes < 2048u ? currentBytes : 2048u;
                IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(currentBytes + growBytes)));
                end = (void**)((byte*)block.ToPointer() + usedBytes);
                begin = (void**)block.ToPointer();
                uint listSize = *__pexit_list_size;
                *__pexit_list_size = listSize + (512u < listSize ? 512u : listSize);
              } catch (System.OutOfMemoryException) {
                // If the large growth runs out of memory, a second attempt adds only 16 bytes,
                // room for 4 more entries; end is rebuilt from its offset to the old begin.
                IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*__pexit_list_size * 4 + 16)));
                end = (void**)((byte*)block.ToPointer() + ((byte*)end - (byte*)begin));
                begin = (void**)block.ToPointer();
                *__pexit_list_size = *__pexit_list_size + 4;
              }
            }
          }
          *end = (void*)func;
          // The new entry is written before begin and end are re-encoded, and the encoded values
          // are written back only after the append succeeds.
          end++;
          // registered stays null if OutOfMemoryException is caught, and the result check below
          // then turns that into -1.
          registered = func;
          *__ponexitbegin_e = (void**)EncodePointer(begin);
          *__ponexitend_e = (void**)EncodePointer(end);
        } catch (System.OutOfMemoryException) {
        }
      } finally {
        // The lock is released before the result is decided, on both the success and exception
        // paths.
        GlobalUnlock();
      }
      if (registered != null) {
        return 0;
      }
    }
    return -1;
  }

  [DebuggerStepThrough, SecurityCritical]
  internal static unsafe int _initatexit_m() {
    int returnValue = 0;
    if (AllocGlobalLock()) {
      // The initial 128-byte block holds 32 four-byte entries, matching the list size of 32 set
      // below; begin and end start equal, meaning an empty list.
      IntPtr value = Marshal.AllocHGlobal(128);
      Module1.__onexitbegin_m = (void**)EncodePointer(value.ToPointer());
      Module1.__onexitend_m = Module1.__onexitbegin_m;
      Module1.__exit_list_size = 32u;
      returnValue = 1;
    }
    return returnValue;
  }

  /// <summary>
  /// Same setup as _initatexit_m for the per-domain list, but it returns 1 even when no lock could
  /// be created, in which case the list is left unallocated.
  /// </summary>
  [SecurityCritical, DebuggerStepThrough]
  internal static unsafe int _initatexit_app_domain() {
    if (AllocGlobalLock()) {
      IntPtr value = Marshal.AllocHGlobal(128);
      Module1.__onexitbegin_app_domain = (void**)EncodePointer(value.ToPointer());
      Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
      Module1.__exit_list_size_app_domain = 32u;
    }
    return 1;
  }

  /// <summary>
  /// Returns the handle of the module that defines ThisModule, which ResolveMethod uses to look up
  /// metadata tokens.
  /// </summary>
  [DebuggerStepThrough]
  internal static ModuleHandle GetThisModuleHandle() {
    return typeof(ThisModule).Module.ModuleHandle;
  }

  [SecurityCritical, DebuggerStepThrough]
  internal static unsafe delegate*<void*> ResolveMethod(delegate*<void*> methodToken) {
        var moduleHandle = Module1.GetThisModuleHandle();
        // The pointer value is treated as a method token in this module; the resolved method's
        // native entry point is returned as a function pointer.
        var methodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        IntPtr pFunc = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)pFunc.ToPointer();
    }
}
