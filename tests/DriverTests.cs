/*
 * Drives the driver through the Host helper against sensors configured by environment variables.
 * Rig creates and initializes a driver, opens sensor/0 and keeps a list of its streams. Dispose
 * destroys those streams, then closes the device, then shuts the driver down. One set of raw frame
 * files is written to a fresh temp folder and shared by every Rig. The tests cover connect and
 * disconnect reports, opening by URI, sensor info from the module's mode tables, property 5, and
 * stream creation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using oni.driver;
using kinect_device;
using static OniSensorType;
using static OniStatus;

/// <summary>A driver as the host makes it, on the stand-in sensors, with one device open.</summary>
unsafe sealed class Rig : IDisposable {
  static readonly string frames = MakeFrames();
  readonly List<IntPtr> streams = new List<IntPtr>();
  internal readonly KinectDriver* Driver;
  internal readonly DeviceBase* Device;

  /// <summary>One 640x480 frame each: depth x*20+y%20, IR 1000+x, colour BGRX (x, y, 7).</summary>
  static string MakeFrames() {
    string folder = Path.Combine(Path.GetTempPath(), "sensor-frames-" + Guid.NewGuid());
    Directory.CreateDirectory(folder);
    byte[] depth = new byte[640 * 480 * 2], ir = new byte[640 * 480 * 2], color = new byte[640 * 480 * 4];
    for (int y = 0; y < 480; y++) {
      for (int x = 0; x < 640; x++) {
        int i = y * 640 + x;
        // Example pixel at x=3, y=25: depth is 3*20+25%20 = 65, IR is 1003, and the colour bytes
        // are 3, 25, 7 with the fourth left at 0.
        BitConverter.GetBytes((ushort)(x * 20 + y % 20)).CopyTo(depth, i * 2);
        BitConverter.GetBytes((ushort)(1000 + x)).CopyTo(ir, i * 2);
        color[i * 4] = (byte)x; color[i * 4 + 1] = (byte)y; color[i * 4 + 2] = 7;
      }
    }
    File.WriteAllBytes(Path.Combine(folder, "depth.raw"), depth);
    File.WriteAllBytes(Path.Combine(folder, "ir.raw"), ir);
    File.WriteAllBytes(Path.Combine(folder, "color.raw"), color);
    return folder;
  }

  internal Rig(int sensors = 2) {
    // Set before CreateDriver so the driver reads them. The Host lists are cleared because they
    // are static and shared between rigs.
    Environment.SetEnvironmentVariable("SENSOR_STUB_COUNT", sensors.ToString());
    Environment.SetEnvironmentVariable("SENSOR_STUB_FRAMES", frames);
    Host.Connected.Clear();
    Host.Disconnected.Clear();
    Driver = Host.CreateDriver();
    Assert.Equal(ONI_STATUS_OK, Host.Initialize(Driver));
    // With zero sensors there is no device, and Dispose then skips Close.
    Device = sensors > 0 ? Host.Open(Driver, "sensor/0") : null;
  }

  internal StreamBase* Stream(OniSensorType type, out BlockingCollection<HostFrame> frames) {
    StreamBase* stream = Host.CreateStream(Device, type);
    Host.SetServices(stream, frames = new BlockingCollection<HostFrame>());
    streams.Add((IntPtr)stream);
    return stream;
  }

  internal void Destroy(StreamBase* stream) {
    // Removed from the list so that Dispose does not destroy it a second time.
    streams.Remove((IntPtr)stream);
    Host.DestroyStream(Device, stream);
  }

  internal static HostFrame Next(BlockingCollection<HostFrame> frames) {
    // Waits at most 5 seconds, so a missing frame fails the test instead of hanging it.
    Assert.True(frames.TryTake(out HostFrame frame, 5000));
    return frame;
  }

  /// <summary>Drops what is queued, then takes the next frame.</summary>
  internal static HostFrame Fresh(BlockingCollection<HostFrame> frames) {
    while (frames.TryTake(out _)) { }
    return Next(frames);
  }

  public void Dispose() {
    foreach (IntPtr stream in streams) Host.DestroyStream(Device, (StreamBase*)stream);
    if (Device != null) Host.Close(Driver, Device);
    Host.Shutdown(Driver);
  }
}

public unsafe class DriverTests {
  [DllImport("stubs")]
  static extern int NuiStub_PlugSensor(int index, int plugged);

  /// <summary>
  /// Slot indexes that Host.GetProperty and Host.SetProperty use to call through the device vtable.
  /// </summary>
  const int DeviceGet = (int)DeviceBase.Slot.getProperty, DeviceSet = (int)DeviceBase.Slot.setProperty;

  [Fact]
  public void Initialize_ReportsEverySensor() {
    using (new Rig(2)) Assert.Equal(new[] { "sensor/0", "sensor/1" }, Host.Connected);
    using (new Rig(0)) Assert.Empty(Host.Connected);
  }

  [Fact]
  public void PlugAndUnplug_ReachTheHost() {
    using var rig = new Rig();
    // Unplugging sensor 1 reports it disconnected and makes opening it fail. Plugging it back adds
    // a third Connected entry after the two from initialization.
    NuiStub_PlugSensor(1, 0);
    Assert.Equal(new[] { "sensor/1" }, Host.Disconnected);
    Assert.True(Host.Open(rig.Driver, "sensor/1") == null);
    NuiStub_PlugSensor(1, 1);
    Assert.Equal(new[] { "sensor/0", "sensor/1", "sensor/1" }, Host.Connected);
  }

  [Fact]
  public void Device_OpensOnReportedUriOnly() {
    using var rig = new Rig();
    Assert.True(rig.Device != null);
    Assert.True(Host.Open(rig.Driver, "sensor/9") == null);
    var sensors = Host.SensorInfoList(rig.Device);
    Assert.Equal(new[] { ONI_SENSOR_COLOR, ONI_SENSOR_DEPTH, ONI_SENSOR_IR }, sensors.ConvertAll(s => s.type).ToArray());
    // modes[1] of colour is its second triple and modes[2] of depth its third, both matching the
    // tables VideoModes builds at load.
    Assert.Equal(new[] { 200, 1280, 960, 12 }, sensors[0].modes[1]);
    Assert.Equal(new[] { 100, 80, 60, 30 }, sensors[1].modes[2]);
    Assert.Equal(new[] { 202, 640, 480, 30 }, sensors[2].modes[0]);
  }

  [Fact]
  public void Registration_IsTheDevicesProperty5() {
    using var rig = new Rig();
    int mode = 1;
    Assert.Equal(1, ((delegate*<DeviceBase*, int, int>)Host.Slot(rig.Device, (int)DeviceBase.Slot.isPropertySupported))(rig.Device, 5));
    Assert.Equal(ONI_STATUS_OK, Host.SetProperty(rig.Device, DeviceSet, 5, &mode, 4));
    mode = 2;
    // Only value 1 is accepted. Value 2 is refused and the stored value stays 1, while property 6
    // is reported as not implemented.
    Assert.Equal(ONI_STATUS_NOT_SUPPORTED, Host.SetProperty(rig.Device, DeviceSet, 5, &mode, 4));
    Assert.Equal(ONI_STATUS_OK, Host.GetProperty(rig.Device, DeviceGet, 5, &mode, 4));
    Assert.Equal(1, mode);
    Assert.Equal(ONI_STATUS_NOT_IMPLEMENTED, Host.GetProperty(rig.Device, DeviceGet, 6, &mode, 4));
  }

  [Fact]
  public void CreateStream_SharesColourAndIRImpl() {
    using var rig = new Rig();
    StreamBase* color = rig.Stream(ONI_SENSOR_COLOR, out _), ir = rig.Stream(ONI_SENSOR_IR, out _), depth = rig.Stream(ONI_SENSOR_DEPTH, out _);
    // Offset 24 of a stream is compared as its implementation pointer: colour and IR hold the same
    // one and depth a different one.
    Assert.Equal(*(int*)((int)color + 24), *(int*)((int)ir + 24));
    Assert.NotEqual(*(int*)((int)color + 24), *(int*)((int)depth + 24));
    // Sensor type 4 is not one the device creates, so it gets a null stream.
    Assert.True(Host.CreateStream(rig.Device, (OniSensorType)4) == null);
    int impl = *(int*)((int)color + 24);
    rig.Destroy(color);
    // After colour is destroyed, the int at offset 24 of the shared implementation reads 1.
    Assert.Equal(1, *(int*)(impl + 24));
  }
}
