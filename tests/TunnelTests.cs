/*
 * Exercises Tunnel against a stub engine in the repository's stubs directory, four levels above
 * the test binary folder. Germany fills stubs/servers.txt with a fresh UUID to get the DE route
 * list. EngineRunning looks for the engine path in every /proc cmdline, which ties these checks to
 * Linux.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class TunnelTests {
  internal static readonly string Engine = Path.GetFullPath(Path.Combine(
    AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/sing-box"));

  // The DE list of stubs/servers.txt: the 2083 mirror and 24443, where nothing listens, then the
  // live server.
  internal static List<object> Germany() {
    string servers = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Engine), "servers.txt"));
    return Service.Routes(servers.Replace("{uuid}", Guid.NewGuid().ToString()))["DE"];
  }
  internal static bool EngineRunning() {
    return Directory.GetDirectories("/proc").Any(d => {
      // Processes can exit or refuse access between listing and reading, so any read failure
      // counts as not running.
      try { return File.ReadAllText(d + "/cmdline").Contains(Engine); } catch { return false; }
    });
  }

  [Fact]
  public void InstallEngineRefusesThePlaceholder() {
    // The install must throw, and the versioned folder must still exist with no files in it.
    Assert.Throws<InvalidDataException>(() => Tunnel.InstallEngine());
    Assert.Empty(Directory.GetFiles(Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VPNBox", "1.12.22")));
  }

  [Fact]
  public async Task ProbeChecksThroughTheEngine() {
    var germany = Germany();
    using (var tunnel = new Tunnel()) {
      tunnel.Start(Engine, germany[2], false);
      Assert.True(await tunnel.Probe());
    }
    using (var tunnel = new Tunnel()) {
      tunnel.Start(Engine, germany[1], false);
      Assert.False(await tunnel.Probe());
      Assert.Equal("Сайт проверки недоступен.", tunnel.LastFailure);
    }
    var system = new Tunnel();
    // With the last argument true, the probe fails with the bypass message while the engine keeps
    // running until Dispose stops it.
    system.Start(Engine, germany[2], true);
    Assert.False(await system.Probe());
    Assert.Equal("Запрос прошёл мимо адаптера VPNBox.", system.LastFailure);
    Assert.True(system.Alive && EngineRunning());
    system.Dispose();
    Assert.False(system.Alive || EngineRunning());
  }
}
