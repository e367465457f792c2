/*
 * Checks what loading leaves in Module1 and how teardown behaves. The unload and failure tests run
 * in a second AppDomain, start the module there with cctor, and pass a summary string back through
 * domain data, so the first domain keeps its state. The last test checks FromGUID and
 * ResolveMethod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using CrtImplementationDetails;

public unsafe class ModuleTests {
  [Fact]
  public void Load_RunsEveryStage() {
    Assert.Equal(new[] { Progress.State.Finished, Progress.State.Finished, Progress.State.Finished, Progress.State.Finished },
      new[] { Module1.vtablesInitState, Module1.nativeInitState, Module1.perProcessInitState, Module1.perAppDomainInitState });
    Assert.Equal(1, Module1.domainInitialized);
    Assert.Equal((float)Math.Sqrt(2), Module1.sqrtTwo);
    Assert.Equal((float)Math.Sqrt(3), Module1.sqrtThree);
    Assert.Equal((float)Math.Sqrt(2 * Math.PI), Module1.sqrtTwoPi);
    Assert.Equal(0.618f, Module1.goldenRatioConjugate, 3);
    // Both exit lists exist after load, and the per-process size reads 32.
    Assert.True(Module1.__onexitbegin_m != null && Module1.__onexitbegin_app_domain != null && Module1.__exit_list_size == 32u);
    Assert.True(Module1.KinectDevice_vtable[(int)oni.driver.DeviceBase.Slot.createStream] != null);
    Assert.False(Module1.NeedsInitialization());
    Assert.Equal(-1, Module1._atexit_m(null));
  }

  /// <summary>
  /// Statics are per domain, so in the second domain this list starts empty.
  /// </summary>
  static readonly List<string> ran = new List<string>();
  static void First() => ran.Add("first");
  static void Counted() => ran.Add("counted");
  static void Last() => ran.Add("last");

  static string InSecondDomain(CrossAppDomainDelegate callback) {
    // ApplicationBase points at the test assembly's folder so that the second domain can load it.
    AppDomain domain = AppDomain.CreateDomain("second", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(ModuleTests).Assembly.Location) });
    try {
      domain.DoCallBack(callback);
      return (string)domain.GetData("result");
    } finally {
      AppDomain.Unload(domain);
    }
  }

  // Mono runs a module constructor in the first domain only, so the second starts the module itself.
  static void UnloadTwice() {
    Module1.cctor();
    Module1._atexit_m(&First);
    // 42 entries are registered in all: First, 40 Counted, then Last. That is more than the 32
    // present after load.
    for (int i = 0; i < 40; i++) Module1._atexit_m(&Counted);
    Module1._atexit_m(&Last);
    Module1.DomainUnload(null, EventArgs.Empty);
    string once = string.Join(",", ran) + $" tables {(Module1.colorVideoModes == null ? "freed" : "kept")} initializedNative {Module1.initializedNative}";
    // The second unload runs nothing, so the count stays at 42.
    Module1.DomainUnload(null, EventArgs.Empty);
    AppDomain.CurrentDomain.SetData("result", once + $" then {ran.Count}");
  }

  [Fact]
  public void Unload_RunsExitFunctionsOnceLastFirst() {
    // Joining 40 nulls gives 39 commas, and each becomes "counted,"; the trailing "counted" makes
    // 40.
    string counted = string.Join(",", new string[40]).Replace(",", "counted,") + "counted";
    Assert.Equal($"last,{counted},first tables freed initializedNative False then 42", InSecondDomain(UnloadTwice));
    // The second domain freeing its tables leaves the first domain's tables in place.
    Assert.True(Module1.colorVideoModes != null);
  }

  static void FailAtAttach() {
    Module1.cctor();
    Module1.__native_dllmain_reason = 1;
    LanguageSupport languageSupport;
    Module1.LanguageSupport_construct(&languageSupport);
    try {
      Module1.LanguageSupport_Initialize(&languageSupport);
    } catch (ModuleLoadException e) {
      AppDomain.CurrentDomain.SetData("result", $"{e.Message.Trim()} domainCount {Module1.domainCount} list {(Module1.__onexitbegin_app_domain == null ? "freed" : "kept")}");
    }
  }

  [Fact]
  public void FailingStage_SurfacesAsModuleLoadExceptionAfterCleanup() {
    Assert.Equal("The C++ module failed to load. domainCount 1 list freed", InSecondDomain(FailAtAttach));
  }

  [Fact]
  public void FromGUID_And_ResolveMethod() {
    Guid guid = Guid.NewGuid();
    // A 16-byte native block gets the managed Guid's bytes, and FromGUID must read them back
    // equal.
    _GUID* native = (_GUID*)Module1.NativeAlloc(16u);
    *(Guid*)native = guid;
    Assert.Equal(guid, Module1.FromGUID(native));
    int token = typeof(Module1).GetMethod("filterReliableDepthValue", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).MetadataToken;
    // The metadata token is resolved to a callable pointer. That method passes 9999 through and
    // turns 10000 into 0.
    delegate*<void*> method = Module1.ResolveMethod((delegate*<void*>)token);
    Assert.Equal(9999, ((delegate*<ushort, ushort>)method)(9999));
    Assert.Equal(0, ((delegate*<ushort, ushort>)method)(10000));
  }
}
