using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

internal static class Service {
  internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  static readonly Uri Root = new Uri("https://service.example/mobile/v1/");
  /// <summary>
  /// A redirect is not followed, so it fails the status check and shows the generic message. Each
  /// request is limited to 18 seconds.
  /// </summary>
  static readonly HttpClient Client = new HttpClient(
    new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) {
    Timeout = TimeSpan.FromSeconds(18)
  };

  internal static readonly Dictionary<string, string> Names =
    new Dictionary<string, string> { { "FI", "Финляндия" }, { "DE", "Германия" },
      { "NL", "Нидерланды" }, { "SE", "Швеция" }, { "AT", "Австрия" } };

  internal static async Task<string> Fetch(Uri url, string token="",
    object body=null) {
    // Api resolves paths against Root, and an absolute path would resolve elsewhere. This check
    // stops the bearer token from going to any other host, scheme or port.
    if (url.Scheme != "https" || url.Host != Root.Host ||
        !url.IsDefaultPort || url.UserInfo != "") throw new InvalidDataException();
    using (var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url)) {
      if (token != "") req.Headers.Authorization =
        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
      if (body != null) req.Content = new StringContent(Json.Serialize(body),
        Encoding.UTF8, "application/json");
      using (var res = await Client.SendAsync(req)) {
        // Statuses are mapped in this order: 401, 403, 409, 429, then 400 or 422. Any other
        // failure gets the generic message.
        if (!res.IsSuccessStatusCode) throw new ApplicationException(
          res.StatusCode == System.Net.HttpStatusCode.Unauthorized
            ? "Войдите в аккаунт ещё раз." : res.StatusCode == System.Net.HttpStatusCode.Forbidden
            ? "Проверьте данные для входа."
            : res.StatusCode == System.Net.HttpStatusCode.Conflict
            ? "Такой аккаунт уже существует."
            : res.StatusCode == (System.Net.HttpStatusCode)429
              ? "Слишком много попыток. Попробуйте позже."
              : res.StatusCode == System.Net.HttpStatusCode.BadRequest ||
                res.StatusCode == (System.Net.HttpStatusCode)422
              ? "Проверьте почту и пароль (от 10 символов)."
              : "Сервис временно недоступен.");
        return await res.Content.ReadAsStringAsync();
      }
    }
  }
  internal static async Task<Dictionary<string, object>> Api(string path,
    string token="", object body=null) {
    // The reply must be a JSON object. Otherwise Deserialize throws.
    return Json.Deserialize<Dictionary<string, object>>(
      await Fetch(new Uri(Root, path), token, body));
  }
  internal static Dictionary<string, List<object>> Routes(string payload) {
    if (!payload.TrimStart().StartsWith("vless://"))
      payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
    var routes = new Dictionary<string, List<object>>();
    foreach (string row in payload.Split('\n')) {
      Uri u;
      Guid uuid;
      // A vless URI with no explicit port reports -1, so that row is dropped. The user part must
      // parse as a GUID.
      if (!Uri.TryCreate(row.Trim(), UriKind.Absolute, out u) ||
          u.Scheme != "vless" || u.Port < 1 || !Guid.TryParse(u.UserInfo, out uuid)) continue;
      // The code must stand alone: "#JalviTix DE-1" matches DE, "#DENMARK" does not.
      Match m = Regex.Match(Uri.UnescapeDataString(u.Fragment).ToUpperInvariant(),
        "(?<![A-Z])(FI|DE|NL|SE|AT)(?![A-Z])");
      var q = HttpUtility.ParseQueryString(u.Query);
      if (!m.Success || string.IsNullOrEmpty(q["sni"])) continue;
      string name = Uri.UnescapeDataString(u.Fragment).TrimStart('#');
      // These two exact names are filed under FI, whatever code matched.
      bool cdn = name == "JalviTix SE-1" || name == "JalviTix SE-1 CDN";
      string country = cdn ? "FI" : m.Value;
      var tls = new Dictionary<string, object> {
        { "enabled", true }, { "server_name", q["sni"] },
        { "utls", new { enabled = true, fingerprint = q["fp"] ?? "chrome" } }};
      var outbound = new Dictionary<string, object> {
        { "type", "vless" }, { "tag", "vpn" }, { "server", u.DnsSafeHost },
        { "server_port", u.Port }, { "uuid", uuid.ToString() }, { "tls", tls }};
      // For WebSocket over TLS, the path defaults to "/" and the Host header falls back to the sni
      // value.
      bool cloudflare = q["type"] == "ws" && q["security"] == "tls";
      if (cloudflare) outbound["transport"] = new { type = "ws",
        path = q["path"] ?? "/", headers = new { Host = q["host"] ?? q["sni"] }};
      else {
        // Every other row is kept only if it is TCP Reality with a public key.
        if (q["type"] != "tcp" || q["security"] != "reality" ||
            string.IsNullOrEmpty(q["pbk"])) continue;
        tls["reality"] = new {
          enabled = true, public_key = q["pbk"], short_id = q["sid"] ?? "" };
        if (!string.IsNullOrEmpty(q["flow"])) outbound["flow"] = q["flow"];
      }
      if (!routes.ContainsKey(country)) routes[country] = new List<object>();
      // WebSocket routes from other names go to the front, so a later one ends up ahead of an
      // earlier one. All other routes are appended.
      if (cloudflare && !cdn) routes[country].Insert(0, outbound);
      else routes[country].Add(outbound);
      if (!cloudflare && u.Port == 24443 && name == "JalviTix DE-1") {
        // The copy is shallow and shares the same tls dictionary. Only its port differs, and it
        // goes to the front of the list.
        var mirror = new Dictionary<string, object>(outbound);
        mirror["server_port"] = 2083;
        routes[country].Insert(0, mirror);
      }
    }
    // The method throws when no row survives the filters.
    if (routes.Count == 0) throw new ApplicationException(
      "Доступные страны пока не найдены.");
    return routes;
  }
}
