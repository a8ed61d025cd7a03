// Stand-in for the user's gateway site, which belongs to the site's owner: the device-login API under
// /api/toolbox/v1/ (pairing, tokens, users, keys, logout) and the OpenAI-style /v1/models, with its
// state in memory. Usage: site.exe <port> [model IDs...]; with no model IDs /v1/models answers 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace SiteStandIn {
  public sealed class Site : IDisposable {
    public sealed class User { public long Id; public string Username, DisplayName; public bool Disabled; }
    public sealed class Key { public long Id; public User Owner; public string Name, Secret, RequestId; public int Status = 1; public long ExpiredTime = -1, RemainQuota; public bool Unlimited = true; }
    private sealed class Pairing { public string Device, UserCode; public DateTime Until, LastPoll; public User Approved; public bool Denied; }
    private sealed class Token { public User User; public DateTime Until; }
    private sealed class Failure : Exception { public readonly int Status; public Failure(int status, string code) : base(code) { Status = status; } }

    private const int Interval = 1;
    public readonly List<User> Users = new List<User>();
    public readonly List<Key> Keys = new List<Key>();
    private readonly List<Pairing> pairings = new List<Pairing>();
    private readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly HttpListener listener = new HttpListener();
    private readonly string[] models;
    public readonly string Address;

    public Site(int port, params string[] modelIds) {
      models = modelIds;
      Address = "http://127.0.0.1:" + port;
      listener.Prefixes.Add(Address + "/");
      listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }

    private static void Main(string[] args) {
      using (var site = new Site(int.Parse(args[0]), args.Skip(1).ToArray())) {
        Console.WriteLine("Site stand-in at " + site.Address);
        Thread.Sleep(Timeout.Infinite);
      }
    }

    /// <summary>Revokes every access token, as the site's owner would.</summary>
    public void RevokeTokens() { lock (this) tokens.Clear(); }

    public void Dispose() { listener.Close(); }

    private static string Random(int bytes) {
      var data = new byte[bytes];
      using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
      return string.Concat(data.Select(b => b.ToString("x2")));
    }

    private void Serve() {
      while (listener.IsListening) {
        HttpListenerContext context;
        try { context = listener.GetContext(); } catch (Exception) { return; }
        ThreadPool.QueueUserWorkItem(_ => Answer(context));
      }
    }

    private void Answer(HttpListenerContext context) {
      var request = context.Request; var response = context.Response;
      string body, type = "application/json";
      using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
      try {
        lock (this) {
          string path = request.Url.AbsolutePath;
          if (path == "/device") { type = "text/html; charset=utf-8"; body = Device(request.HttpMethod == "POST" ? HttpUtility.ParseQueryString(body) : request.QueryString); }
          else if (path == "/v1/models") body = json.Serialize(Models(Bearer(request)));
          else if (path.StartsWith("/api/toolbox/v1/", StringComparison.Ordinal)) {
            var data = request.HttpMethod == "POST" ? json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>() : null;
            body = json.Serialize(Api(request.HttpMethod + " " + path.Substring(16), request, data));
          } else throw new Failure(404, "not_found");
        }
      } catch (Failure ex) { response.StatusCode = ex.Status; body = json.Serialize(new { error = ex.Message }); }
      catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException) {
        response.StatusCode = 400; body = json.Serialize(new { error = "invalid_request" });
      }
      byte[] bytes = Encoding.UTF8.GetBytes(body);
      response.ContentType = type;
      try { response.OutputStream.Write(bytes, 0, bytes.Length); response.Close(); } catch (Exception) { response.Abort(); }
    }

    private static string Bearer(HttpListenerRequest request) {
      string header = request.Headers["Authorization"] ?? "";
      return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : "";
    }

    private static object Shown(User user) { return new { id = user.Id, username = user.Username, display_name = user.DisplayName }; }

    private string Device(System.Collections.Specialized.NameValueCollection form) {
      string code = form["user_code"] ?? "", name = (form["name"] ?? "").Trim(), decision = form["decision"];
      Pairing pairing = pairings.FirstOrDefault(p => p.UserCode == code && p.Until > DateTime.UtcNow);
      string result = "";
      if (decision != null) {
        if (pairing == null) result = "授权码无效或已过期。";
        else if (decision == "deny") { pairing.Denied = true; result = "已拒绝此设备。"; }
        else if (name.Length == 0) result = "请填写用户名。";
        else {
          User user = Users.FirstOrDefault(u => u.Username == name);
          if (user == null) Users.Add(user = new User { Id = Users.Count + 1, Username = name, DisplayName = name });
          pairing.Approved = user; result = "已授权 " + name + "，可以回到应用。";
        }
      }
      return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>设备授权</title></head><body><h1>设备授权</h1><p>" + HttpUtility.HtmlEncode(result)
        + "</p><form method=\"post\" action=\"/device\"><label>授权码 <input name=\"user_code\" value=\"" + HttpUtility.HtmlAttributeEncode(code)
        + "\"></label><br><label>用户名 <input name=\"name\"></label><br><button name=\"decision\" value=\"approve\">授权</button> "
        + "<button name=\"decision\" value=\"deny\">拒绝</button></form></body></html>";
    }

    private object Models(string secret) {
      if (models.Length == 0) throw new Failure(404, "not_found");
      if (!Keys.Any(k => k.Secret == secret && k.Status == 1 && !k.Owner.Disabled)) throw new Failure(401, "invalid_api_key");
      return new { data = models.Select(id => new { id }).ToArray() };
    }

    private User Signed(HttpListenerRequest request) {
      Token token;
      if (!tokens.TryGetValue(Bearer(request), out token) || token.Until <= DateTime.UtcNow) throw new Failure(401, "invalid_token");
      if (token.User.Disabled) throw new Failure(403, "user_disabled");
      return token.User;
    }

    private object Api(string route, HttpListenerRequest request, Dictionary<string, object> data) {
      if (route == "POST device") {
        var pairing = new Pairing { Device = Random(32), UserCode = Random(4).ToUpperInvariant(), Until = DateTime.UtcNow.AddMinutes(10) };
        pairings.Add(pairing);
        return new { device_code = pairing.Device, user_code = pairing.UserCode, expires_in = 600, interval = Interval,
          verification_uri_complete = "/device?user_code=" + pairing.UserCode };
      }
      if (route == "POST token") {
        string device = Convert.ToString(data.ContainsKey("device_code") ? data["device_code"] : "");
        Pairing pairing = pairings.FirstOrDefault(p => p.Device == device);
        if (pairing == null) throw new Failure(400, "invalid_grant");
        if (pairing.Until <= DateTime.UtcNow) throw new Failure(400, "expired_token");
        if (pairing.Denied) throw new Failure(400, "access_denied");
        DateTime last = pairing.LastPoll; pairing.LastPoll = DateTime.UtcNow;
        // A small allowance absorbs timer jitter on the client's side.
        if ((pairing.LastPoll - last).TotalMilliseconds < Interval * 1000 - 100) throw new Failure(400, "slow_down");
        if (pairing.Approved == null) throw new Failure(400, "authorization_pending");
        pairings.Remove(pairing);
        string access = Random(32);
        tokens[access] = new Token { User = pairing.Approved, Until = DateTime.UtcNow.AddDays(1) };
        return new { access_token = access, expires_in = 86400, user = Shown(pairing.Approved) };
      }
      User user = Signed(request);
      if (route == "GET me") return new { user = Shown(user) };
      if (route == "GET keys") {
        int page = int.Parse(request.QueryString["page"] ?? "1"), size = int.Parse(request.QueryString["page_size"] ?? "10");
        var owned = Keys.Where(k => k.Owner == user).ToList();
        return new { items = owned.Skip((page - 1) * size).Take(size).Select(k => new { id = k.Id, name = k.Name, status = k.Status, expired_time = k.ExpiredTime,
          unlimited_quota = k.Unlimited, remain_quota = k.RemainQuota }).ToArray(), total = owned.Count };
      }
      if (route == "POST keys") {
        string requestId = Convert.ToString(data.ContainsKey("client_request_id") ? data["client_request_id"] : "");
        Key key = Keys.FirstOrDefault(k => k.Owner == user && requestId.Length > 0 && k.RequestId == requestId);
        if (key == null) Keys.Add(key = new Key { Id = Keys.Count + 1, Owner = user, Name = Convert.ToString(data.ContainsKey("name") ? data["name"] : ""), Secret = "sk-" + Random(24), RequestId = requestId });
        return new { id = key.Id };
      }
      if (route == "POST logout") { tokens.Remove(Bearer(request)); return new { }; }
      var match = System.Text.RegularExpressions.Regex.Match(route, @"\APOST keys/(\d+)/reveal\z");
      Key own = match.Success ? Keys.FirstOrDefault(k => k.Owner == user && k.Id.ToString() == match.Groups[1].Value) : null;
      if (own == null) throw new Failure(404, "not_found");
      return new { id = own.Id, key = own.Secret };
    }
  }
}
