/*
 * Checks stream behaviour end to end through the Host vtable calls, with a Rig supplying the
 * device and a frame collection for each stream. Each test starts streams and checks frame
 * geometry, pixel values and video modes, or sets and reads properties by id through the stream
 * and device property slots. Disposing the rig at the end of each test tears it down.
 */
using System;
using Xunit;
using oni.driver;
using static OniSensorType;
using static OniStatus;

public unsafe class StreamTests {
  /// <summary>
  /// Stream vtable slot indices for the property calls, passed to Host.GetProperty and
  /// Host.SetProperty.
  /// </summary>
  const int Get = (int)StreamBase.Slot.getProperty, Set = (int)StreamBase.Slot.setProperty;

  [Fact]
  public void Depth_DeliversFilteredFramesUntilStopped() {
    using var rig = new Rig();
    StreamBase* depth = rig.Stream(ONI_SENSOR_DEPTH, out var frames);
    Assert.Equal(ONI_STATUS_OK, Host.Start(depth));
    HostFrame frame = Rig.Next(frames);
    // Depth frames are 640x480 at two bytes a pixel, so the stride is 640 * 2 = 1280, and the
    // cropping flag is off.
    Assert.Equal((3, 640, 480, 1280, 0), (frame.SensorType, frame.Width, frame.Height, frame.Stride, frame.Cropped));
    Assert.Equal(new[] { 100, 640, 480, 30 }, frame.VideoMode);
    Assert.Equal(205, frame.Pixel16(10, 5));
    Assert.Equal(0, frame.Pixel16(600, 5));
    Assert.Equal(frame.FrameIndex + 1, Rig.Next(frames).FrameIndex);
    Host.Stop(depth);
    // Drains frames already queued when Stop ran, waiting 200 ms each; after that, no new frame
    // may arrive within 300 ms.
    while (frames.TryTake(out _, 200)) { }
    Assert.False(frames.TryTake(out _, 300));
  }

  [Fact]
  public void Cropping_GivesTheWindow() {
    using var rig = new Rig();
    StreamBase* depth = rig.Stream(ONI_SENSOR_DEPTH, out var frames);
    // Cropping is five ints (enabled, origin X, origin Y, width, height), as the frame fields
    // checked below confirm.
    int* cropping = stackalloc[] { 1, 8, 4, 16, 10 };
    // A size of 16 bytes covers only four of the five ints and is rejected; the full 20 bytes is
    // accepted.
    Assert.Equal(ONI_STATUS_BAD_PARAMETER, Host.SetProperty(depth, Set, 0, cropping, 16));
    Assert.Equal(ONI_STATUS_OK, Host.SetProperty(depth, Set, 0, cropping, 20));
    Host.Start(depth);
    HostFrame frame = Rig.Next(frames);
    // A window 16 depth pixels wide gives a stride of 16 * 2 = 32.
    Assert.Equal((16, 10, 32, 1, 8, 4), (frame.Width, frame.Height, frame.Stride, frame.Cropped, frame.OriginX, frame.OriginY));
    Assert.Equal(8 * 20 + 4, frame.Pixel16(0, 0));
  }

  [Fact]
  public void ColourAndIR_ShareTheImplTakingTurns() {
    using var rig = new Rig();
    StreamBase* color = rig.Stream(ONI_SENSOR_COLOR, out var colorFrames), ir = rig.Stream(ONI_SENSOR_IR, out var irFrames);
    Host.Start(color);
    HostFrame frame = Rig.Next(colorFrames);
    // Colour is 640 pixels at 3 bytes each, a 1920-byte stride, in format 200.
    Assert.Equal((2, 1920, 200), (frame.SensorType, frame.Stride, frame.VideoMode[0]));
    // Bytes 9 to 11 of row 2 are pixel (3, 2).
    Assert.Equal(new byte[] { 7, 2, 3 }, new[] { frame.Data[2 * 1920 + 9], frame.Data[2 * 1920 + 10], frame.Data[2 * 1920 + 11] });
    Host.Start(ir);
    frame = Rig.Next(irFrames);
    Assert.Equal((1, 202, 1005), (frame.SensorType, frame.VideoMode[0], (int)frame.Pixel16(5, 0)));
    // With IR running, the emptied colour collection must stay empty across another IR frame, and
    // stopping IR brings colour frames back.
    while (colorFrames.TryTake(out _)) { }
    Rig.Next(irFrames);
    Assert.Empty(colorFrames);
    Host.Stop(ir);
    Assert.Equal(2, Rig.Next(colorFrames).SensorType);
  }

  [Fact]
  public void VideoMode_DefaultsAndOpensAtTheSetResolution() {
    using var rig = new Rig();
    StreamBase* depth = rig.Stream(ONI_SENSOR_DEPTH, out var frames), color = rig.Stream(ONI_SENSOR_COLOR, out _);
    int* mode = stackalloc int[4];
    // Property 3 is the 16-byte video mode; colour defaults to format 200, 640x480 at 30.
    Host.GetProperty(color, Get, 3, mode, 16);
    Assert.Equal((200, 640, 480, 30), (mode[0], mode[1], mode[2], mode[3]));
    mode[0] = 100; mode[1] = 320; mode[2] = 240;
    Assert.Equal(ONI_STATUS_OK, Host.SetProperty(depth, Set, 3, mode, 16));
    // Clearing mode[1] before the read shows that the 320 comes from the stream.
    mode[1] = 0;
    Host.GetProperty(depth, Get, 3, mode, 16);
    Assert.Equal(320, mode[1]);
    Host.Start(depth);
    HostFrame frame = Rig.Next(frames);
    // The stride follows the set width: 320 * 2 = 640.
    Assert.Equal((320, 240, 640), (frame.Width, frame.Height, frame.Stride));
  }

  [Fact]
  public void FieldsOfView_PerType() {
    using var rig = new Rig();
    StreamBase* depth = rig.Stream(ONI_SENSOR_DEPTH, out _), color = rig.Stream(ONI_SENSOR_COLOR, out _);
    float angle;
    // Angles come back as float radians; the test converts them to degrees and compares to 3
    // places.
    Assert.Equal(ONI_STATUS_OK, Host.GetProperty(depth, Get, 1, &angle, 4));
    Assert.Equal(58.5, angle * 180 / Math.PI, 3);
    Host.GetProperty(color, Get, 2, &angle, 4);
    Assert.Equal(48.6, angle * 180 / Math.PI, 3);
    // A float property asked for with an 8-byte size is rejected.
    Assert.Equal(ONI_STATUS_BAD_PARAMETER, Host.GetProperty(depth, Get, 2, &angle, 8));
  }

  [Fact]
  public void AutoWhiteBalanceAndExposure_KeptByTheSensor() {
    using var rig = new Rig();
    StreamBase* color = rig.Stream(ONI_SENSOR_COLOR, out _);
    for (int value = 0; value < 2; value++) {
      // Starting read at -1 makes a get that writes nothing fail for both 0 and 1.
      int read = -1;
      Host.SetProperty(color, Set, 100, &value, 4);
      Host.GetProperty(color, Get, 100, &read, 4);
      Assert.Equal(value, read);
      Host.SetProperty(color, Set, 101, &value, 4);
      Host.GetProperty(color, Get, 101, &read, 4);
      Assert.Equal(value, read);
    }
  }

  [Fact]
  public void DepthToColour_ConvertsAndRegistersFrames() {
    using var rig = new Rig();
    StreamBase* depth = rig.Stream(ONI_SENSOR_DEPTH, out var frames), color = rig.Stream(ONI_SENSOR_COLOR, out _);
    // The converter is taken straight from the depth stream's vtable; it takes the colour stream,
    // depth x, y and a depth in mm, and writes colour x and y.
    var convert = (delegate*<StreamBase*, StreamBase*, int, int, ushort, int*, int*, OniStatus>)Host.Slot(depth, (int)StreamBase.Slot.convertDepthToColorCoordinates);
    int x, y;
    convert(depth, color, 100, 100, 1000, &x, &y);
    Assert.Equal((114, 100), (x, y));
    convert(depth, color, 200, 50, 2000, &x, &y);
    Assert.Equal((207, 50), (x, y));
    int registration = 1;
    // Property 5 is set on the device through the device's setProperty slot, not a stream's.
    Host.SetProperty(rig.Device, (int)DeviceBase.Slot.setProperty, 5, &registration, 4);
    Host.Start(depth);
    HostFrame frame = Rig.Next(frames);
    // (300, 5) at 6005 mm is seen 2 pixels to the right; nothing lands at (0, 5).
    Assert.Equal((6005, 0), (frame.Pixel16(302, 5), frame.Pixel16(0, 5)));
  }

  [Fact]
  public void StreamsOfOneImpl_AllFed_UntilDestroyed() {
    using var rig = new Rig();
    StreamBase* first = rig.Stream(ONI_SENSOR_DEPTH, out var firstFrames), second = rig.Stream(ONI_SENSOR_DEPTH, out var secondFrames);
    Host.Start(first);
    Host.Start(second);
    Rig.Next(firstFrames);
    Rig.Next(secondFrames);
    // Destroying one of two depth streams must leave the other still getting fresh frames.
    rig.Destroy(first);
    Assert.Equal(3, Rig.Fresh(secondFrames).SensorType);
  }
}
