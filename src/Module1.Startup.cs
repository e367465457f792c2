/*
 * Loads the module in fixed stages and tears it down again. The module initializer builds a
 * LanguageSupport on the stack and runs the stages: vtables, native constants and video mode
 * tables, per-process flags, then the per-domain exit list. Each stage sets its message and marks
 * its state Started before its work and Finished after it, so a throw leaves the failing stage at
 * Started. Exit functions sit in encoded pointer lists, one per process and one per domain, which
 * _onexit_run calls newest first and then frees. ArrayReserve grows the xnl arrays that the video
 * mode tables are built on.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;
using System;
using System.Reflection;
using CrtImplementationDetails;

internal partial class Module1 {
  /// <summary>
  /// Both this flag and entered are set only by the process stage, after the native stage has
  /// finished.
  /// </summary>
  internal static bool initializedPerProcess;
  internal static bool entered;
  internal static bool initializedNative;
  internal static int domainCount;
  /// <summary>
  /// True only when this load found native startup still uninitialized, so that this load ran the
  /// native initialization itself.
  /// </summary>
  internal static bool initializedNativeFromCctor;
  /// <summary>
  /// Fixed address so that its address stays valid for native helpers. It moves from uninitialized
  /// to initializing to initialized across the native stage, and a throw there leaves it at
  /// initializing.
  /// </summary>
  [FixedAddressValueType]
  internal static __enative_startup_state __native_startup_state;
  /// <summary>
  /// Starts at uint.MaxValue. The failure test sets it to 1, and a later LanguageSupport_Initialize
  /// in that domain then ends in ModuleLoadException.
  /// </summary>
  [FixedAddressValueType]
  internal static uint __native_dllmain_reason = uint.MaxValue;
  [FixedAddressValueType]
  internal static uint __native_vcclrit_reason = uint.MaxValue;
  /// <summary>
  /// Begin and end of the per-process exit list, held encoded and decoded by _onexit_run. A null
  /// begin means there is no list to run.
  /// </summary>
  [FixedAddressValueType]
  internal static unsafe void** __onexitbegin_m;
  [FixedAddressValueType]
  internal static unsafe void** __onexitend_m;
  /// <summary>
  /// Handed by address to _atexit_helper together with both list bounds. The load test expects 32
  /// here once loading is done.
  /// </summary>
  [FixedAddressValueType]
  internal static uint __exit_list_size;
  /// <summary>
  /// These four floats are filled by the Init calls of the native stage. The load test compares
  /// them with sqrt(2), sqrt(3), sqrt(2π) and about 0.618.
  /// </summary>
  internal static float sqrtTwo;
  internal static float sqrtThree;
  internal static float sqrtTwoPi;
  internal static float goldenRatioConjugate;

  /// <summary>
  /// What a mixed assembly's module constructor does: the whole staged initialization on a
  /// LanguageSupport that lives on the stack.
  /// </summary>
  [ModuleInitializer]
  [SecurityCritical]
  internal static unsafe void cctor() {
    LanguageSupport languageSupport;
    LanguageSupport_construct(&languageSupport);
    try {
      LanguageSupport_Initialize(&languageSupport);
    } finally {
      LanguageSupport_destroy(&languageSupport);
    }
  }

  [SecurityCritical]
  internal static unsafe void LanguageSupport_InitializeStages(LanguageSupport* languageSupport) {
    InitDomainInitialized();
    InitDomainUninitialized();
    InitIsDefaultDomain();
    InitPerProcessInitState();
    InitNativeInitState();
    InitPerAppDomainInitState();
    InitVtablesInitState();
    // Checked before any stage is marked Started, so a refusal leaves every stage state as the
    // Init calls set it.
    if (!IsSafeForManagedCode()) {
      throw new InvalidOperationException("Managed code cannot run while the loader lock is held.");
    }
    Module1.isDefaultDomain = IsDefaultDomain();

    SetMessage((gcroot*)languageSupport, "The C++ module failed to load during vtable initialization.\n");
    Module1.vtablesInitState = Progress.State.Started;
    // A slot holds the most derived class's method of the slot's name, as a C++ vtable would.
    Module1.KinectDriver_vtable = Vtable(typeof(oni.driver.DriverBase.Slot), "KinectDriver", "DriverBase");
    Module1.KinectDevice_vtable = Vtable(typeof(oni.driver.DeviceBase.Slot), "KinectDevice", "DeviceBase");
    Module1.ColorKinectStream_vtable = Vtable(typeof(oni.driver.StreamBase.Slot), "ColorKinectStream", "BaseKinectStream", "StreamBase");
    Module1.DepthKinectStream_vtable = Vtable(typeof(oni.driver.StreamBase.Slot), "DepthKinectStream", "BaseKinectStream", "StreamBase");
    Module1.IRKinectStream_vtable = Vtable(typeof(oni.driver.StreamBase.Slot), "IRKinectStream", "BaseKinectStream", "StreamBase");
    Module1.vtablesInitState = Progress.State.Finished;

    InitializeDefaultAppDomain(languageSupport);

    SetMessage((gcroot*)languageSupport, "The C++ module failed to load during native initialization.\n");
    Module1.nativeInitState = Progress.State.Started;
    // Skipped when NeedsInitialization reports no work, which leaves constants and tables from an
    // earlier run in place.
    if (NeedsInitialization()) {
      // Read before the state moves to initializing, because afterwards the check could no longer
      // tell who started native startup.
      Module1.initializedNativeFromCctor = Module1.__native_startup_state == __enative_startup_state.__uninitialized;
      Module1.__native_startup_state = __enative_startup_state.__initializing;
      // A zero result means the exit list could not be set up. The load then fails as out of
      // memory before any constant or table is made.
      if (_initatexit_m() == 0) {
        throw new OutOfMemoryException();
      }
      InitSqrtTwo();
      InitSqrtThree();
      InitSqrtTwoPi();
      InitGoldenRatioConjugate();
      // The supported modes of each sensor, which every device's sensor info list points at.
      Module1.colorVideoModes = VideoModes(200, 640, 480, 30, 1280, 960, 12);
      // Each triple is width, height and fps. Depth therefore gets 640x480@30, 320x240@30 and
      // 80x60@30, all with pixel format 100, and the driver test reads the third back as {100, 80,
      // 60, 30}.
      Module1.depthVideoModes = VideoModes(100, 640, 480, 30, 320, 240, 30, 80, 60, 30);
      Module1.irVideoModes = VideoModes(202, 640, 480, 30);
      // Called only after all three tables exist, since StaticCleanup frees all three without
      // checking for null.
      RegisterStaticCleanup();
      // Marked initialized only after every step above has succeeded.
      Module1.__native_startup_state = __enative_startup_state.__initialized;
      Module1.initializedNative = true;
    }
    Module1.nativeInitState = Progress.State.Finished;

    SetMessage((gcroot*)languageSupport, "The C++ module failed to load during process initialization.\n");
    Module1.perProcessInitState = Progress.State.Started;
    Module1.initializedPerProcess = true;
    Module1.entered = true;
    Module1.perProcessInitState = Progress.State.Finished;

    SetMessage((gcroot*)languageSupport, "The C++ module failed to load during appdomain initialization.\n");
    Module1.perAppDomainInitState = Progress.State.Started;
    _initatexit_app_domain();
    Module1.perAppDomainInitState = Progress.State.Finished;

    // domainInitialized becomes 1 only when every stage has completed, and the load test checks
    // for that value.
    InitializeUninitializer(languageSupport);
    Module1.domainInitialized = 1;

    // Allocates one pointer per name in the slot enum. For each slot it tries classes in order,
    // looking for a static non-public Module1 method named Class_Slot, and the first one found is
    // stored. For example, slot X of DepthKinectStream takes DepthKinectStream_X, else
    // BaseKinectStream_X, else StreamBase_X. A slot no class implements is never written.
    static void** Vtable(Type slotOrder, params string[] classes) {
      string[] slotNames = Enum.GetNames(slotOrder);
      void** slots = (void**)NativeAlloc((uint)(slotNames.Length * sizeof(void*)));
      for (int i = 0; i < slotNames.Length; i++) {
        foreach (string className in classes) {
          MethodInfo method = typeof(Module1).GetMethod(className + "_" + slotNames[i], BindingFlags.Static | BindingFlags.NonPublic);
          if (method != null) {
            // The pointer is placed at the enum value of the name, not at the loop index.
            slots[(int)Enum.Parse(slotOrder, slotNames[i])] = method.MethodHandle.GetFunctionPointer().ToPointer();
            break;
          }
        }
      }
      return slots;
    }

    // Makes a 16-byte xnl.VideoModeArray and sizes it through SetArraySize to one element per
    // (width, height, fps) triple. It then writes each 16-byte element as pixel format, width,
    // height and fps. For example, (202, 640, 480, 30) gives the single element {202, 640, 480,
    // 30}, and a trailing partial triple is dropped by the division.
    static xnl.VideoModeArray* VideoModes(int pixelFormat, params int[] xyFps) {
      xnl.VideoModeArray* modes = (xnl.VideoModeArray*)NativeAlloc(16u);
      // A failed allocation and a nonzero SetArraySize result both end in OutOfMemoryException.
      if (modes == null || SetArraySize(modes, (uint)(xyFps.Length / 3)) != 0) {
        throw new OutOfMemoryException();
      }
      // The data pointer at offset 4 is read only after sizing, because ArrayReserve replaces that
      // block when it grows.
      int data = *(int*)((int)modes + 4);
      for (int i = 0; i < xyFps.Length / 3; i++) {
        *(int*)(data + i * 16) = pixelFormat;
        *(int*)(data + i * 16 + 4) = xyFps[i * 3];
        *(int*)(data + i * 16 + 8) = xyFps[i * 3 + 1];
        *(int*)(data + i * 16 + 12) = xyFps[i * 3 + 2];
      }
      return modes;
    }
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsDefaultDomain() {
    return AppDomain.CurrentDomain.IsDefaultAppDomain();
  }

  /// <summary>The module always has native initializers: the constants and the video mode tables.</summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool HasNative() {
    return true;
  }

  /// <summary>Mono has one domain, the default, so the callback runs here.</summary>
  [SecurityCritical]
  internal static unsafe void DefaultDomain_Initialize() {
    if (NeedsInitialization()) {
      DoNothing(null);
    }
  }

  [SecurityCritical]
  internal static unsafe void DefaultDomain_Uninitialize() {
    if (NeedsUninitialization()) {
      UninitializeDefaultDomain(null);
    }
  }

  [SecurityCritical]
  internal static unsafe void SetLock(object value) {
    Module1.atExitLock = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
  }

  [SecurityCritical]
  internal static object GetLock() {
    ValueType handle = GetLockHandle();
    return handle == null ? null : ((GCHandle)handle).Target;
  }

  [SecurityCritical]
  internal static unsafe void DestructLock() {
    // The null check and the reset make a repeated DestructLock a no-op.
    if (Module1.atExitLock != null) {
      GCHandle.FromIntPtr(new IntPtr(Module1.atExitLock)).Free();
      Module1.atExitLock = null;
    }
  }

  [SecurityCritical]
  internal static unsafe int _atexit_m(delegate*<void> func) {
    fixed (uint* size = &Module1.__exit_list_size)
    fixed (void*** end = &Module1.__onexitend_m)
    fixed (void*** begin = &Module1.__onexitbegin_m) {
      return _atexit_helper(func, size, end, begin);
    }
  }

  [SecurityCritical]
  internal static unsafe void _exit_callback() {
    fixed (void*** end = &Module1.__onexitend_m)
    fixed (void*** begin = &Module1.__onexitbegin_m) {
      _onexit_run(begin, end);
    }
  }

  [SecurityCritical]
  internal static unsafe void _app_exit_callback() {
    fixed (void*** end = &Module1.__onexitend_app_domain)
    fixed (void*** begin = &Module1.__onexitbegin_app_domain) {
      _onexit_run(begin, end);
    }
  }

  /// <summary>
  /// Runs an exit list's entries, the last registered first, frees the list and releases its lock
  /// reference. A run entry is set to the encoded null, so nothing runs twice.
  /// </summary>
  [SecurityCritical]
  internal static unsafe void _onexit_run(void*** __ponexitbegin_e, void*** __ponexitend_e) {
    // A list that was never set up, or was already run and freed, has a null begin, so a second
    // run does nothing.
    if (*__ponexitbegin_e == null) {
      return;
    }
    void** begin = (void**)DecodePointer(*__ponexitbegin_e);
    void** end = (void**)DecodePointer(*__ponexitend_e);
    void* encodedNull = _encoded_null();
    while (end > begin) {
      end--;
      void* func = *end;
      if (func != encodedNull) {
        *end = encodedNull;
        ((delegate*<void>)func)();
      }
    }
    // Freeing the storage and nulling both bounds is what lets the early return above catch a
    // later run.
    Marshal.FreeHGlobal(new IntPtr(begin));
    *__ponexitbegin_e = null;
    *__ponexitend_e = null;
    DeallocGlobalLock();
  }

  /// <summary>
  /// Frees each table's data block, the pointer at offset 4, before the table itself, then nulls
  /// the field. The unload test reads a null colorVideoModes as freed.
  /// </summary>
  internal static unsafe void StaticCleanup() {
    NativeFree((void*)*(int*)((int)Module1.colorVideoModes + 4));
    NativeFree(Module1.colorVideoModes);
    Module1.colorVideoModes = null;
    NativeFree((void*)*(int*)((int)Module1.depthVideoModes + 4));
    NativeFree(Module1.depthVideoModes);
    Module1.depthVideoModes = null;
    NativeFree((void*)*(int*)((int)Module1.irVideoModes + 4));
    NativeFree(Module1.irVideoModes);
    Module1.irVideoModes = null;
  }

  internal static unsafe int ArrayReserve(xnl.StreamArray* t, uint nSize) {
    return ArrayReserve(t, nSize, 4u);
  }

  /// <summary>
  /// 16 bytes per mode, the four ints that VideoModes writes.
  /// </summary>
  internal static unsafe int ArrayReserve(xnl.VideoModeArray* t, uint nSize) {
    return ArrayReserve(t, nSize, 16u);
  }

  /// <summary>
  /// Grows an xnl array's storage (data at 4, count at 8, allocated at 12) to hold nSize elements,
  /// keeping those it has. Returns 0, or 1 when the memory can't be had.
  /// </summary>
  internal static unsafe int ArrayReserve(void* t, uint nSize, uint elementSize) {
    // Never shrinks the storage. With 3 elements allocated, a request for 2 returns 0 and changes
    // nothing.
    if (nSize <= (uint)*(int*)((int)t + 12)) {
      return 0;
    }
    void* data = NativeAlloc(nSize * elementSize);
    if (data == null) {
      return 1;
    }
    void* old = (void*)*(int*)((int)t + 4);
    if (old != null) {
      // Only the used count is copied. With a count of 2 and 16-byte elements, that is 32 bytes
      // into the new block.
      xnOSMemCopy(data, old, (uint)*(int*)((int)t + 8) * elementSize);
      NativeFree(old);
    }
    *(int*)((int)t + 4) = (int)data;
    *(int*)((int)t + 12) = (int)nSize;
    return 0;
  }
}
