/*
 * Runs Program end to end and checks what it prints, so each test points Console.Out at a
 * StringWriter before calling in.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class ProgramTests {
  [Fact]
  public void StartListsTheCountriesOfANewAccount() {
    var output = new StringWriter();
    Console.SetOut(output);
    Assert.Equal(0, Program.Main(new[] {
      "register", Guid.NewGuid().ToString("N") + "@example.com", "password123" }));
    Assert.Equal("DE Германия" + Environment.NewLine + "NL Нидерланды" + Environment.NewLine,
      output.ToString());
  }

  [Fact]
  public async Task ConnectPassesOverDeadServersAndStopsEveryEngine() {
    var output = new StringWriter();
    Console.SetOut(output);
    // A null result is required here, along with a proxy 0 HTTP 204 line, the bypass failure as
    // the last output line, and no engine process still running afterwards.
    Assert.Null(await Program.Connect(TunnelTests.Engine, TunnelTests.Germany()));
    Assert.Contains("proxy 0 HTTP 204", output.ToString());
    Assert.EndsWith("Запрос прошёл мимо адаптера VPNBox." + Environment.NewLine, output.ToString());
    Assert.False(TunnelTests.EngineRunning());
  }
}
