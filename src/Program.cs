/*
 * Passes the login or register command with the email and password to Service.Api, fetches the
 * subscription with the returned token, and lets Service.Routes turn it into outbound lists keyed
 * by country. Without a country, or with an unlisted one, it prints the available countries;
 * otherwise it holds a tunnel open until Enter is pressed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal static class Program {
  internal static int Main(string[] args) {
    // Exactly three or four arguments are accepted; the optional fourth picks a country.
    if (args.Length < 3 || args.Length > 4 || (args[0] != "login" && args[0] != "register")) {
      Console.WriteLine("Использование: VPNBox.exe login|register ПОЧТА ПАРОЛЬ [СТРАНА]");
      return 2;
    }
    try {
      return Run(args).GetAwaiter().GetResult();
    } catch (Exception e) {
      // Service's messages are written for the user.
      Console.WriteLine(e.Message);
      return 1;
    }
  }
  static async Task<int> Run(string[] args) {
    var account = await Service.Api(args[0], "", new { email = args[1], password = args[2] });
    string payload = await Service.Fetch(new Uri((string)account["subscription"]),
      (string)account["token"]);
    var routes = Service.Routes(payload);
    // An unknown country prints the list but exits with 1, unlike a plain listing, which exits
    // with 0.
    if (args.Length == 3 || !routes.ContainsKey(args[3])) {
      foreach (string country in routes.Keys)
        Console.WriteLine(country + " " + Service.Names[country]);
      return args.Length == 3 ? 0 : 1;
    }
    using (Tunnel tunnel = await Connect(Tunnel.InstallEngine(), routes[args[3]])) {
      if (tunnel == null) return 1;
      Console.WriteLine("Подключено. Нажмите Enter, чтобы отключиться.");
      Console.ReadLine();
    }
    return 0;
  }
  // Each outbound is first checked through the engine's proxy; the first that passes is started as
  // the system tunnel, and the next one is tried if that tunnel's probe fails.
  internal static async Task<Tunnel> Connect(string exe, List<object> outbounds) {
    // Keeps only the latest probe failure; with an empty outbound list it stays null.
    string failure = null;
    foreach (object outbound in outbounds) {
      // The check tunnel is disposed whether or not it passed, before any system tunnel starts.
      using (var check = new Tunnel()) {
        check.Start(exe, outbound, false);
        bool passed = await check.Probe();
        failure = check.LastFailure;
        if (!passed) continue;
      }
      var tunnel = new Tunnel();
      tunnel.Start(exe, outbound, true);
      if (await tunnel.Probe()) return tunnel;
      failure = tunnel.LastFailure;
      tunnel.Dispose();
    }
    Console.WriteLine(failure);
    return null;
  }
}
