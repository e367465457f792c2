/*
 * Drives the Kinect driver the way a loading framework would: it creates the driver with host
 * callbacks, initializes it and opens a device. It then lists the device's sensors and runs a
 * depth stream and then a colour stream, printing a few frames from each. Every call into the
 * driver goes through Host.Slot, which fetches a function pointer from the object's vtable using
 * the slot order in DriverBase, DeviceBase and StreamBase. Frames come back through the
 * StreamServices callbacks: the driver acquires a host buffer, fills it and hands it to NewFrame,
 * which copies it into a HostFrame and adds it to that stream's collection. Teardown runs in
 * reverse order: stop, destroy stream, close device, shut down driver.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using oni.driver;
using kinect_device;

/// <summary>A frame as the host saw it when the stream handed it over.</summary>
internal sealed class HostFrame {
  internal int SensorType, FrameIndex, Width, Height, Stride, Cropped, OriginX, OriginY;
  internal int[] VideoMode;
  internal byte[] Data;

  /// <summary>
  /// Reads the 16-bit value at column x, row y in machine byte order; with Stride 1280, (10, 5)
  /// reads bytes 6420 and 6421. It fits two-byte pixels such as depth, not three-byte colour.
  /// </summary>
  internal ushort Pixel16(int x, int y) => BitConverter.ToUInt16(Data, y * Stride + x * 2);
}

/// <summary>
/// The host's part of the driver contract, which the framework that loads drivers plays: the
/// services it hands in (from the module's allocator) and the calls through the vtables.
/// </summary>
internal static unsafe class Host {
  /// <summary>
  /// Filled with each device's uri by the connect and disconnect callbacks; both callbacks lock on
  /// Connected, so that one object guards both lists.
  /// </summary>
  internal static readonly List<string> Connected = new List<string>();
  internal static readonly List<string> Disconnected = new List<string>();
  /// <summary>Frames hold the largest mode: 1280x960 at 3 bytes a pixel.</summary>
  private const uint FrameDataSize = 1280 * 960 * 3;

  /// <summary>
  /// Reads the vtable address from the object's first 4 bytes and returns the function pointer at
  /// index slot; callers cast it to that slot's signature and pass the object back as the first
  /// argument.
  /// </summary>
  internal static void* Slot(void* instance, int slot) => ((void**)*(int*)instance)[slot];

  internal static KinectDriver* CreateDriver() {
    // The services live in memory from the module's allocator rather than on the stack, so they
    // stay valid after this method returns; the null cookie is what the callbacks receive, and
    // they ignore it.
    DriverServices* services = (DriverServices*)Module1.NativeAlloc((uint)sizeof(DriverServices));
    services->cookie = null;
    services->deviceConnected = (delegate*<void*, OniDeviceInfo*, void>)&DeviceConnected;
    services->deviceDisconnected = (delegate*<void*, OniDeviceInfo*, void>)&DeviceDisconnected;
    // Allocates the driver with the module's operator new and runs its constructor in place,
    // handing it the services.
    return Module1.KinectDriver_construct((KinectDriver*)Module1.@new((uint)sizeof(KinectDriver)), services);
  }

  private static void DeviceConnected(void* cookie, OniDeviceInfo* info) {
    // The uri is the NUL-terminated ANSI text at offset 0 of OniDeviceInfo.
    lock (Connected) Connected.Add(new string((sbyte*)info));
  }

  private static void DeviceDisconnected(void* cookie, OniDeviceInfo* info) {
    lock (Connected) Disconnected.Add(new string((sbyte*)info));
  }

  internal static OniStatus Initialize(KinectDriver* driver) =>
    ((delegate*<KinectDriver*, OniStatus>)Slot(driver, (int)DriverBase.Slot.initialize))(driver);

  internal static DeviceBase* Open(KinectDriver* driver, string uri) {
    // The driver reads the uri as a NUL-terminated ANSI string; the unmanaged copy is freed in the
    // finally block even if the call throws, and Main treats a null result as not opened.
    sbyte* text = (sbyte*)Marshal.StringToHGlobalAnsi(uri);
    try {
      return ((delegate*<KinectDriver*, sbyte*, DeviceBase*>)Slot(driver, (int)DriverBase.Slot.deviceOpen))(driver, text);
    } finally {
      Marshal.FreeHGlobal((IntPtr)text);
    }
  }

  internal static void Close(KinectDriver* driver, DeviceBase* device) =>
    ((delegate*<KinectDriver*, DeviceBase*, void>)Slot(driver, (int)DriverBase.Slot.deviceClose))(driver, device);

  internal static void Shutdown(KinectDriver* driver) {
    ((delegate*<KinectDriver*, void>)Slot(driver, (int)DriverBase.Slot.shutdown))(driver);
    // After the vtable shutdown, frees the native block whose address the driver holds at offset
    // 4, then deletes the driver; reading that field needs the driver still allocated, so this
    // order must hold.
    Module1.NativeFree((void*)*(int*)((int)driver + 4));
    Module1.delete(driver);
  }

  internal static List<(OniSensorType type, int[][] modes)> SensorInfoList(DeviceBase* device) {
    OniSensorInfo* sensors;
    int count;
    ((delegate*<DeviceBase*, OniSensorInfo**, int*, OniStatus>)Slot(device, (int)DeviceBase.Slot.getSensorInfoList))(device, &sensors, &count);
    var list = new List<(OniSensorType, int[][])>();
    for (int i = 0; i < count; i++) {
      // Entry i starts i * 12 bytes in, with the type at info[0], the mode count at info[1] and
      // the modes pointer, a 32-bit address, at info[2].
      int* info = (int*)((byte*)sensors + i * 12);
      var modes = new int[info[1]][];
      for (int m = 0; m < modes.Length; m++) {
        // Each OniVideoMode is 16 bytes holding format, X, Y and fps, so mode 2 starts 32 bytes
        // past the modes pointer.
        int* mode = (int*)(info[2] + m * 16);
        modes[m] = new[] { mode[0], mode[1], mode[2], mode[3] };
      }
      list.Add(((OniSensorType)info[0], modes));
    }
    return list;
  }

  internal static StreamBase* CreateStream(DeviceBase* device, OniSensorType type) =>
    ((delegate*<DeviceBase*, OniSensorType, StreamBase*>)Slot(device, (int)DeviceBase.Slot.createStream))(device, type);

  internal static void DestroyStream(DeviceBase* device, StreamBase* stream) =>
    ((delegate*<DeviceBase*, StreamBase*, void>)Slot(device, (int)DeviceBase.Slot.destroyStream))(device, stream);

  /// <summary>Hands the stream services whose new-frame callback puts each frame into the sink.</summary>
  internal static void SetServices(StreamBase* stream, BlockingCollection<HostFrame> sink) {
    StreamServices* services = (StreamServices*)Module1.NativeAlloc((uint)sizeof(StreamServices));
    // The cookie is a GCHandle to the sink, which keeps the collection reachable while only native
    // memory refers to it; NewFrame turns it back into the collection.
    services->cookie = GCHandle.ToIntPtr(GCHandle.Alloc(sink)).ToPointer();
    services->acquireFrame = (delegate*<void*, OniFrame*>)&AcquireFrame;
    services->releaseFrame = (delegate*<void*, OniFrame*, void>)&ReleaseFrame;
    services->newFrame = (delegate*<void*, StreamBase*, OniFrame*, void>)&NewFrame;
    ((delegate*<StreamBase*, StreamServices*, void>)Slot(stream, (int)StreamBase.Slot.setServices))(stream, services);
  }

  private static OniFrame* AcquireFrame(void* cookie) {
    OniFrame* frame = (OniFrame*)Module1.NativeAlloc((uint)sizeof(OniFrame));
    *(int*)((int)frame + 4) = (int)Module1.NativeAlloc(FrameDataSize);
    return frame;
  }

  private static void ReleaseFrame(void* cookie, OniFrame* frame) {
    // Frees the data buffer before the frame, because the buffer's address is read from the frame.
    Module1.NativeFree((void*)*(int*)((int)frame + 4));
    Module1.NativeFree(frame);
  }

  private static void NewFrame(void* cookie, StreamBase* stream, OniFrame* frame) {
    // Reads OniFrame as 32-bit ints: f[0] is dataSize, f[1] data, f[2] sensor type, f[6] frame
    // index, f[7] and f[8] width and height, f[9..12] video mode, f[13] cropping flag, f[14] and
    // f[15] origin, f[16] stride; the timestamp at offset 16 is not copied.
    int* f = (int*)frame;
    var seen = new HostFrame {
      SensorType = f[2], FrameIndex = f[6], Width = f[7], Height = f[8],
      VideoMode = new[] { f[9], f[10], f[11], f[12] }, Cropped = f[13], OriginX = f[14], OriginY = f[15], Stride = f[16],
      Data = new byte[f[0]],
    };
    // Copies exactly dataSize bytes into managed memory, so the HostFrame stays usable after the
    // driver releases its frame.
    Marshal.Copy((IntPtr)f[1], seen.Data, 0, f[0]);
    ((BlockingCollection<HostFrame>)GCHandle.FromIntPtr((IntPtr)cookie).Target).Add(seen);
  }

  internal static OniStatus Start(StreamBase* stream) =>
    ((delegate*<StreamBase*, OniStatus>)Slot(stream, (int)StreamBase.Slot.start))(stream);

  internal static void Stop(StreamBase* stream) =>
    ((delegate*<StreamBase*, void>)Slot(stream, (int)StreamBase.Slot.stop))(stream);

  /// <summary>
  /// Passes the address of its own copy of size, so a size the driver writes back is not seen by
  /// the caller; the slot argument lets one helper serve both devices and streams.
  /// </summary>
  internal static OniStatus GetProperty(void* instance, int slot, int propertyId, void* data, int size) =>
    ((delegate*<void*, int, void*, int*, OniStatus>)Slot(instance, slot))(instance, propertyId, data, &size);

  internal static OniStatus SetProperty(void* instance, int slot, int propertyId, void* data, int size) =>
    ((delegate*<void*, int, void*, int, OniStatus>)Slot(instance, slot))(instance, propertyId, data, size);
}

internal static unsafe class Program {
  private static int Main(string[] args) {
    KinectDriver* driver = Host.CreateDriver();
    Host.Initialize(driver);
    foreach (string uri in Host.Connected) Console.WriteLine($"device connected: {uri}");
    // Opens the uri given on the command line, else the first connected device, else an empty uri.
    string wanted = args.Length > 0 ? args[0] : Host.Connected.Count > 0 ? Host.Connected[0] : "";
    DeviceBase* device = Host.Open(driver, wanted);
    // Shuts the driver down even when no device opened, and returns 1.
    if (device == null) {
      Console.WriteLine($"device {wanted}: not opened");
      Host.Shutdown(driver);
      return 1;
    }
    Console.WriteLine($"device {wanted}: opened");
    foreach (var (type, modes) in Host.SensorInfoList(device)) {
      // Each mode prints as XxY@fps followed by its format, read from the order format, X, Y, fps.
      Console.WriteLine($"  sensor {type}: " + string.Join(", ", Array.ConvertAll(modes, m => $"{m[1]}x{m[2]}@{m[3]} format {m[0]}")));
    }
    foreach (OniSensorType type in new[] { OniSensorType.ONI_SENSOR_DEPTH, OniSensorType.ONI_SENSOR_COLOR }) {
      // Each stream gets its own collection, so frames from the two sensors never mix.
      var frames = new BlockingCollection<HostFrame>();
      StreamBase* stream = Host.CreateStream(device, type);
      Host.SetServices(stream, frames);
      Console.WriteLine($"{type} stream: start {Host.Start(stream)}");
      // Takes up to three frames, waiting at most 5 seconds for each; a timeout ends the loop
      // early without an error.
      for (int i = 0; i < 3 && frames.TryTake(out HostFrame frame, 5000); i++) {
        int x = frame.Width / 2, y = frame.Height / 2;
        // Colour pixels are 3 bytes, so the centre offset is y * Stride + x * 3; depth uses
        // Pixel16, which for 640x480 with Stride 1280 reads at 240 * 1280 + 320 * 2 = 307,840.
        string centre = type == OniSensorType.ONI_SENSOR_COLOR ? "rgb " + BitConverter.ToString(frame.Data, y * frame.Stride + x * 3, 3) : $"{frame.Pixel16(x, y)}";
        Console.WriteLine($"  frame {frame.FrameIndex}: {frame.Width}x{frame.Height}, stride {frame.Stride}, centre {centre}");
      }
      // The stream is stopped before it is destroyed, and the device is closed before the driver
      // shuts down.
      Host.Stop(stream);
      Host.DestroyStream(device, stream);
      Console.WriteLine($"{type} stream: stopped");
    }
    Host.Close(driver, device);
    Host.Shutdown(driver);
    Console.WriteLine("device closed, driver shut down");
    return 0;
  }
}
