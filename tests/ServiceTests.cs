/*
 * Checks how Service turns subscription text into per-country route lists, how Fetch guards its
 * target, and how the account calls behave against the test service. Lines are built with fresh
 * UUIDs, so repeated runs never collide. Parallel runs are switched off for the whole assembly
 * because its tests swap the process-wide Console.Out and look for engine processes in /proc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServiceTests {
  const string Reality = "type=tcp&security=reality&pbk=key&sni=vpn.example";
  const string Ws = "type=ws&security=tls&sni=vpn.example";

  /// <summary>
  /// Builds a vless URI with a random UUID user, the given port and query, and the name escaped
  /// into the fragment, so a space becomes %20.
  /// </summary>
  static string Line(string name, int port, string query) {
    return "vless://" + Guid.NewGuid() + "@vpn.example:" + port + "?" + query + "#" +
      Uri.EscapeDataString(name);
  }
  /// <summary>
  /// Returns server_port from each outbound dictionary in list order, so the assertions check
  /// ordering as well as content.
  /// </summary>
  static object[] Ports(List<object> outbounds) {
    return outbounds.Select(o => ((Dictionary<string, object>)o)["server_port"]).ToArray();
  }
  static async Task Refused(string message, Task call) {
    Assert.Equal(message, (await Assert.ThrowsAsync<ApplicationException>(() => call)).Message);
  }

  [Fact]
  public void RoutesFileAndSkipLines() {
    // Only DE, FI and SE come out of these lines, so DENMARK and both NL lines are skipped: NL-1
    // uses tls over tcp and NL-2 has no sni.
    string plain = string.Join("\n", Line("JalviTix DE-1", 443, Reality),
      Line("DENMARK", 443, Reality), Line("JalviTix SE-1", 443, Reality),
      Line("JalviTix SE-1 CDN", 443, Ws), Line("JalviTix SE-2", 443, Reality),
      Line("JalviTix NL-1", 443, "type=tcp&security=tls&pbk=key&sni=vpn.example"),
      Line("JalviTix NL-2", 443, "type=tcp&security=reality&pbk=key"));
    var routes = Service.Routes(plain);
    Assert.Equal(new[] { "DE", "FI", "SE" }, routes.Keys.OrderBy(k => k));
    Assert.Single(routes["DE"]);
    Assert.Equal(2, routes["FI"].Count);
    // The same text in base64 must serialize to identical routes, so both encodings are accepted.
    Assert.Equal(Service.Json.Serialize(routes), Service.Json.Serialize(
      Service.Routes(Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)))));
    // Input with no usable line throws rather than returning an empty map.
    var error = Assert.Throws<ApplicationException>(
      () => Service.Routes(Line("DENMARK", 443, Reality)));
    Assert.Equal("Доступные страны пока не найдены.", error.Message);
  }

  [Fact]
  public void RoutesOrderEntriesAndMirrorDe1() {
    var routes = Service.Routes(string.Join("\n", Line("JalviTix DE-2", 443, Reality),
      Line("JalviTix DE-1", 24443, Reality), Line("JalviTix DE-3", 8443, Ws),
      Line("JalviTix SE-1", 443, Reality), Line("JalviTix SE-1 CDN", 8443, Ws)));
    // The expected DE order is 8443, a 2083 entry with no input line of its own, then 443, with
    // DE-1's 24443 last. The test name ties the 2083 entry to DE-1 as its mirror.
    Assert.Equal(new object[] { 8443, 2083, 443, 24443 }, Ports(routes["DE"]));
    Assert.Equal(new object[] { 443, 8443 }, Ports(routes["FI"]));
  }

  [Fact]
  public async Task FetchRefusesOtherTargetsBeforeSending() {
    // Each URL differs from the service target in exactly one way: scheme, host, port or userinfo.
    // Fetch must throw InvalidDataException for every one of them.
    foreach (string url in new[] { "http://service.example/", "https://other.example/",
      "https://service.example:8443/", "https://user@service.example/" })
      await Assert.ThrowsAsync<InvalidDataException>(() => Service.Fetch(new Uri(url)));
  }

  [Fact]
  public async Task AccountsGiveTheSubscription() {
    string email = Guid.NewGuid().ToString("N") + "@example.com";
    var body = new { email = email, password = "password123" };
    var registered = await Service.Api("register", "", body);
    var login = await Service.Api("login", "", body);
    Assert.Equal("https://service.example/mobile/v1/subscription", registered["subscription"]);
    Assert.Equal(registered["subscription"], login["subscription"]);
    // Register and login return the same subscription URL but issue distinct tokens.
    Assert.NotEqual(registered["token"], login["token"]);
    await Refused("Такой аккаунт уже существует.", Service.Api("register", "", body));
    await Refused("Проверьте данные для входа.",
      Service.Api("login", "", new { email = email, password = "wrong password" }));
    await Refused("Проверьте почту и пароль (от 10 символов).",
      Service.Api("register", "", new { email = "new" + email, password = "short" }));
    var subscription = new Uri((string)login["subscription"]);
    // Fetching the subscription requires the login token, and a wrong one yields the sign-in-again
    // message.
    await Refused("Войдите в аккаунт ещё раз.", Service.Fetch(subscription, "wrong"));
    var routes = Service.Routes(await Service.Fetch(subscription, (string)login["token"]));
    Assert.Equal(new[] { "DE", "NL" }, routes.Keys);
  }
}
