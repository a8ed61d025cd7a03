/*
 * Runs a desktop window that signs a user in to a site's toolbox API, lists the account's usable
 * keys and hands a chosen key and model to other tools. MainWindow hosts an embedded WebView2
 * page, turns each JSON message from it into a call on ToolboxAccount, and posts back a result, an
 * error text or a fresh account snapshot. ToolboxAccount pairs by device code, stores the
 * resulting session encrypted for the current Windows user, and reveals the selected key only into
 * memory. Account work goes through Operate, which allows one operation at a time, first checks
 * that the stored record has not changed on disk, and turns failures into a note the page
 * displays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObteRel {
/// <summary>
/// Only the session is written to disk; keys, models and the revealed key live only as long as this
/// object. Nothing here locks the fields: busy only rejects a second Operate call and does not
/// serialize the other members.
/// </summary>
internal sealed class ToolboxAccount : IDisposable {
  /// <summary>
  /// Extra entropy passed to both Protect and Unprotect, so a record sealed with other entropy
  /// fails to decrypt and LoadDisk reports it as unreadable.
  /// </summary>
  private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dalritra.Toolbox.Account.v1");
  /// <summary>
  /// Prefix for every account route; the model catalogue request in Refresh is the one call made
  /// outside it.
  /// </summary>
  private const string Prefix = "/api/toolbox/v1/";
  private readonly HttpClient http;
  private readonly string path;
  private readonly Action<string> browser;
  private readonly Action changed;
  private readonly string suggestedModel;
  /// <summary>
  /// Uses the same 2,097,152 limit that the constructor sets as the HTTP response buffer size.
  /// </summary>
  private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
  private Session session;
  private List<KeyInfo> keys = new List<KeyInfo>();
  private List<string> models = new List<string>();
  /// <summary>
  /// validated becomes true only when Refresh completes, with or without a usable key; ClearKey
  /// resets it, and SelectModel and the snapshot's active flag depend on it.
  /// </summary>
  private bool validated, busy;
  /// <summary>
  /// A non-empty device means a pairing is in progress. liveKey holds the revealed secret in memory
  /// only. manualKeysSite is set when a site has no device login.
  /// </summary>
  private string liveKey = "", pairingSite = "", device = "", code = "", verifyUrl = "", note = "", manualKeysSite = "";
  private DateTime pairUntil;
  private CancellationTokenSource running;
  /// <summary>
  /// Base64 SHA-256 of the encrypted file as this instance last read or wrote it, or empty when
  /// there is no file; CheckDisk compares the file against it.
  /// </summary>
  private string diskVersion = "";

  internal ToolboxAccount(string dir, string site, string preferredModel, Action<string> openBrowser, Action onChange) {
    Directory.CreateDirectory(dir);
    path = Path.Combine(dir, "toolbox-account.bin");
    browser = openBrowser;
    changed = onChange;
    suggestedModel = preferredModel;
    // The |= adds TLS 1.2 to the process-wide protocol set without removing protocols that are
    // already enabled.
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    // With automatic redirects off, a 3xx response reaches Request, which refuses it. With cookies
    // off, only the bearer header identifies the caller.
    http = new HttpClient(new HttpClientHandler {
      AllowAutoRedirect = false,
      UseCookies = false,
      UseDefaultCredentials = false
    });
    // When this timeout elapses the request is cancelled without the operation token being
    // cancelled, which Operate reports as a timeout and the pairing poll simply retries.
    http.Timeout = TimeSpan.FromSeconds(20);
    http.MaxResponseContentBufferSize = 2097152;
    // LoadDisk throws InvalidDataException for an oversized record, and that exception leaves the
    // constructor.
    LoadDisk();
    // A requested site that normalizes differently from the saved one, or fails validation and
    // becomes empty, drops the session from memory only; the file stays until the next Save.
    if (session != null && !string.IsNullOrWhiteSpace(site)) {
      string wanted;
      try { wanted = Site(site); } catch (ArgumentException) { wanted = ""; }
      if (session.Site != wanted) { session = null; note = "站点已变更，请核对地址并在当前站点登录。"; }
    }
  }

  /// <summary>
  /// Normalizes through ProviderTemplate.SiteRoot. An http address passes only when its host is
  /// loopback; any other non-https scheme throws ArgumentException, which the constructor and
  /// LoadDisk catch.
  /// </summary>
  internal static string Site(string value) {
    string site = ProviderTemplate.SiteRoot(value);
    var u = new Uri(site);
    if (u.Scheme != "https") {
      if (u.Scheme == "http" && u.IsLoopback) return site;
      throw new ArgumentException("账号连接需要 HTTPS；本机测试可使用 HTTP 回环地址。");
    }
    return site;
  }

  /// <summary>
  /// While a device code is set, status is pairing. An expired session shows as signed out and
  /// hides its keys and models, but it stays in memory until Login or Api handles it. Times use the
  /// round-trip "o" format.
  /// </summary>
  internal object Snapshot() {
    bool expired = session != null && session.Expires <= DateTime.UtcNow;
    bool signedIn = session != null && !expired;
    return new {
      status = device.Length > 0 ? "pairing" : signedIn ? "signedIn" : "signedOut",
      site = signedIn ? session.Site : pairingSite,
      user = signedIn ? session.UserId : "",
      name = signedIn ? session.Name : "",
      code,
      expires = device.Length > 0 ? pairUntil.ToString("o") : signedIn ? session.Expires.ToString("o") : "",
      keys = (signedIn ? keys : new List<KeyInfo>()).ToArray(),
      selected = signedIn ? session.KeyId : "",
      models = (signedIn ? models : new List<string>()).ToArray(),
      model = signedIn ? session.Model : "",
      active = signedIn && validated,
      busy, note, manualKeysSite
    };
  }

  /// <summary>
  /// True for an expired session as well, since this checks only for presence.
  /// </summary>
  internal bool HasSession { get { return session != null; } }
  internal bool IsBusy { get { return busy; } }
  internal string SessionSite { get { return session != null ? session.Site : ""; } }
  internal string CurrentKeyId { get { return session != null ? session.KeyId : ""; } }

  /// <summary>
  /// Lower-case property names become the JSON names the page reads. masked stays "••••" until the
  /// key is revealed; it then ends with the key's last four characters.
  /// </summary>
  internal sealed class KeyInfo {
    public string id { get; set; }
    public string name { get; set; }
    public string masked { get; set; }
  }
  /// <summary>
  /// Serialized whole to disk, bearer included. CreateId and CreateName persist a pending key
  /// creation so that a retry reuses the same request id.
  /// </summary>
  internal sealed class Session {
    public string Site { get; set; }
    public string Bearer { get; set; }
    public string UserId { get; set; }
    public string Name { get; set; }
    public DateTime Expires { get; set; }
    public string KeyId { get; set; }
    public string Model { get; set; }
    public string CreateId { get; set; }
    public string CreateName { get; set; }
  }

  /// <summary>
  /// Used only to detect changes, and computed over the encrypted bytes so that even an
  /// undecryptable file has a version.
  /// </summary>
  private static string Fingerprint(byte[] data) {
    using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(data));
  }

  /// <summary>
  /// The 64 KiB size check throws and is not caught here. The read shares Read and Delete, so other
  /// instances can still read the file or replace it. The decrypted plaintext is cleared as soon as
  /// it is parsed.
  /// </summary>
  private void LoadDisk() {
    diskVersion = "";
    session = null;
    if (!File.Exists(path)) return;
    if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("本机账号记录过大。");
    byte[] raw;
    using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
    using (var stored = new MemoryStream()) { input.CopyTo(stored); raw = stored.ToArray(); }
    diskVersion = Fingerprint(raw);
    try {
      byte[] data = ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser);
      try { session = json.Deserialize<Session>(Encoding.UTF8.GetString(data)); } finally { Array.Clear(data, 0, data.Length); }
      // An expired session, one missing its user or bearer, or one whose site is not in normalized
      // form is dropped without a note. Site can throw ArgumentException, which the handler below
      // catches.
      if (session == null || session.Expires.ToUniversalTime() <= DateTime.UtcNow || string.IsNullOrEmpty(session.UserId) ||
          string.IsNullOrEmpty(session.Bearer) || session.Site != Site(session.Site)) {
        session = null;
      } else session.Expires = session.Expires.ToUniversalTime();
    } catch (CryptographicException) { note = "登录记录无法解密，请重新登录。"; session = null; }
    catch (ArgumentException) { note = "登录记录已失效，请重新登录。"; session = null; }
    catch (InvalidOperationException) { note = "登录记录格式无效，请重新登录。"; session = null; }
    catch (FormatException) { note = "登录记录格式无效，请重新登录。"; session = null; }
  }

  /// <summary>
  /// Detects a write or delete by another instance since this one last read or wrote the file. It
  /// clears the in-memory key and session but leaves the file alone. It runs at the start of each
  /// Operate, inside Save under the lock, and in Apply just before the sink.
  /// </summary>
  private void CheckDisk() {
    string now = File.Exists(path) ? Fingerprint(File.ReadAllBytes(path)) : "";
    if (now != diskVersion) { ClearKey(); session = null; throw new InvalidOperationException("其他工具箱窗口已更换账号或选择了新密钥。请重新打开此窗口。"); }
  }

  /// <summary>
  /// The exclusive lock file serializes writers across processes, and running CheckDisk under it
  /// means this instance never overwrites a newer record. A null session deletes the file. The
  /// record is written to a unique temp file and then swapped in with Replace or Move; finally
  /// removes the temp file if the swap failed.
  /// </summary>
  private void Save() {
    using (new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
      CheckDisk();
      if (session == null) { File.Delete(path); diskVersion = ""; return; }
      byte[] data = Encoding.UTF8.GetBytes(json.Serialize(session));
      byte[] sealedBytes;
      try { sealedBytes = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser); }
      finally { Array.Clear(data, 0, data.Length); }
      string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        File.WriteAllBytes(tmp, sealedBytes);
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        diskVersion = Fingerprint(sealedBytes);
      } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
  }

  /// <summary>
  /// A missing key or a null value gives "". Other values are formatted with the invariant culture,
  /// and a JSON true becomes "True", which is why Refresh compares unlimited_quota
  /// case-insensitively.
  /// </summary>
  internal static string Value(Dictionary<string, object> data, string key) {
    object o;
    return data.TryGetValue(key, out o) ? Convert.ToString(o, CultureInfo.InvariantCulture) ?? "" : "";
  }

  /// <summary>
  /// Requires 1 to max characters with no control characters; otherwise it throws
  /// InvalidDataException.
  /// </summary>
  private static string Text(Dictionary<string, object> data, string key, int max) {
    string s = Value(data, key);
    if (s.Length == 0 || s.Length > max || s.Any(char.IsControl)) throw new InvalidDataException("站点响应缺少必要字段。");
    return s;
  }

  /// <summary>
  /// NumberStyles.None accepts digits only, with no sign or spaces, and the value must be positive
  /// and fit a long. The original text is returned, so "007" stays "007", while "0", "-1" and "1e3"
  /// throw.
  /// </summary>
  private static string Id(Dictionary<string, object> data) {
    string s = Text(data, "id", 20);
    long n;
    if (!long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n <= 0) throw new InvalidDataException("站点返回的账号或密钥编号无效。");
    return s;
  }

  /// <summary>
  /// Allows a sign and surrounding whitespace. A missing key gives "" and throws, and a fraction
  /// such as 1.5 formats as "1.5" and also throws.
  /// </summary>
  private static long Number(Dictionary<string, object> data, string key) {
    long n;
    if (!long.TryParse(Value(data, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) throw new InvalidDataException("站点响应中的数值无效。");
    return n;
  }

  private static Dictionary<string, object> Obj(Dictionary<string, object> data, string property) {
    object value;
    if (!data.TryGetValue(property, out value) || !(value is Dictionary<string, object>)) throw new InvalidDataException("站点响应格式错误。");
    return (Dictionary<string, object>)value;
  }

  /// <summary>
  /// The checks run lazily, so errors surface inside the caller's foreach. Strings are excluded
  /// because a string is itself enumerable.
  /// </summary>
  private static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> data, string property) {
    object value; if (!data.TryGetValue(property, out value) || !(value is IEnumerable) || value is string) throw new InvalidDataException("站点响应缺少列表。");
    foreach (object o in (IEnumerable)value) { if (!(o is Dictionary<string, object>)) throw new InvalidDataException("站点列表格式错误。"); yield return (Dictionary<string, object>)o; }
  }

  /// <summary>
  /// Code holds the response's "error" field, or "" when the body was not JSON.
  /// </summary>
  internal sealed class ApiError : Exception {
    public readonly int Status; public readonly string Code;
    public ApiError(int status, string code) : base("站点请求失败（HTTP " + status + "）。") { Status = status; Code = code; }
  }

  /// <summary>
  /// Sends GET when body is null and a JSON POST otherwise. The bearer is optional.
  /// </summary>
  private async Task<Dictionary<string, object>> Request(string site, string route, string bearer, object body, CancellationToken ct) {
    ct.ThrowIfCancellationRequested();
    var method = body == null ? HttpMethod.Get : HttpMethod.Post;
    using (var req = new HttpRequestMessage(method, site + route)) {
      if (!string.IsNullOrEmpty(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
      if (body != null) req.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
      using (var res = await http.SendAsync(req, ct)) {
        // Refuses any 3xx rather than trusting another address.
        if ((int)res.StatusCode >= 300 && (int)res.StatusCode < 400) throw new InvalidOperationException("站点接口返回了重定向。请核对实际网站地址后重新登录。");
        string text = await res.Content.ReadAsStringAsync();
        // The read above takes no token, so cancellation is checked again once it returns.
        ct.ThrowIfCancellationRequested();
        Dictionary<string, object> parsed;
        // Only parse failures become null, so a non-JSON error page still produces an ApiError
        // with its status. Any other exception is rethrown.
        try { parsed = json.Deserialize<Dictionary<string, object>>(text); }
        catch (Exception ex) { if (!(ex is ArgumentException || ex is InvalidOperationException)) throw; parsed = null; }
        if (!res.IsSuccessStatusCode) throw new ApiError((int)res.StatusCode, parsed == null ? "" : Value(parsed, "error"));
        if (parsed == null) throw new InvalidDataException("站点未返回有效 JSON。请确认已安装工具箱登录接口。");
        return parsed;
      }
    }
  }

  /// <summary>
  /// A missing or expired session produces a synthetic 401 "expired", which Operate treats as a
  /// revoked login and forgets.
  /// </summary>
  private Task<Dictionary<string, object>> Api(string route, object data, CancellationToken ct) {
    if (session == null || session.Expires <= DateTime.UtcNow) throw new ApiError(401, "expired");
    return Request(session.Site, Prefix + route, session.Bearer, data, ct);
  }

  private void ClearKey() { validated = false; liveKey = ""; models.Clear(); keys.Clear(); }
  private void ClearPair() { device = code = verifyUrl = pairingSite = ""; pairUntil = DateTime.MinValue; }
  /// <summary>
  /// Saving with a null session deletes the disk record. That Save can itself throw from CheckDisk
  /// if another instance changed the file.
  /// </summary>
  private void Forget() { ClearKey(); ClearPair(); session = null; Save(); }

  /// <summary>
  /// Called outside Operate while Login is polling; Operate's finally clears verifyUrl, so this
  /// works only during a pairing.
  /// </summary>
  internal void Reopen() {
    if (verifyUrl.Length == 0 || pairUntil <= DateTime.UtcNow) throw new InvalidOperationException("授权码已过期，请重新登录。");
    browser(verifyUrl);
  }

  /// <summary>
  /// Does nothing when no operation is running.
  /// </summary>
  internal void Cancel() { if (running != null) running.Cancel(); }

  /// <summary>
  /// A second call while busy is rejected. The first changed() lets the page show the busy state at
  /// once.
  /// </summary>
  internal async Task Operate(Func<CancellationToken, Task> action) {
    if (busy) throw new InvalidOperationException("当前操作仍在进行中。");
    busy = true; note = ""; manualKeysSite = ""; running = new CancellationTokenSource(); changed();
    // Kept as a local because finally sets running to null before disposing it.
    CancellationTokenSource token = running;
    try {
      CheckDisk();
      await action(token.Token);
    } catch (ApiError ex) {
      // A 401 or user_disabled with a session forgets the login and deletes the record. Other API
      // errors only invalidate the key. Either way the note is rethrown as
      // InvalidOperationException.
      if (session != null && (ex.Status == 401 || ex.Code == "user_disabled")) {
        Forget(); note = "登录已过期或已撤销，请重新登录。";
      } else { validated = false; liveKey = ""; note = ex.Status == 403 ? "账号或密钥没有此操作的权限。" : ex.Message; }
      throw new InvalidOperationException(note);
    } catch (OperationCanceledException) {
      // A user's cancel is swallowed and the call returns normally. An HttpClient timeout cancels
      // without the token and becomes a TimeoutException.
      note = token.IsCancellationRequested ? "操作已取消。" : "站点连接超时，请重试。";
      if (!token.IsCancellationRequested) throw new TimeoutException(note);
    } catch (HttpRequestException) {
      note = "无法连接到站点，请检查网络后重试。"; throw new InvalidOperationException(note);
    } catch (InvalidOperationException ex) { note = ex.Message; throw; }
    finally { busy = false; ClearPair(); running = null; token.Dispose(); changed(); }
  }

  /// <summary>
  /// Runs a device-code sign-in: requests a code, opens the verification page, then polls the token
  /// route until it is approved, refused or expired.
  /// </summary>
  internal async Task Login(string input, CancellationToken ct) {
    string site = Site(input);
    // An expired session is forgotten, deleting its record, before a new login; a live one blocks
    // the login.
    if (session != null && session.Expires <= DateTime.UtcNow) Forget();
    if (session != null) throw new InvalidOperationException("请先退出当前账号再登录其他账号。");

    Dictionary<string, object> start;
    try { start = await Request(site, Prefix + "device", null, new { }, ct); }
    catch (ApiError ex) {
      // Only 404 and 405 mean there is no device endpoint. manualKeysSite lets the page point the
      // user to manual key setup.
      if (ex.Status != 404 && ex.Status != 405) throw;
      manualKeysSite = site;
      throw new InvalidOperationException("此站点当前未提供工具箱设备登录（HTTP " + ex.Status + "）。可在网站登录并获取个人 API Key，然后到「网关接入」配置客户端。");
    }
    device = Text(start, "device_code", 512); code = Text(start, "user_code", 30);
    // Clamped to between 1 and 1800 seconds: expires_in 600 gives a ten-minute window, 0 gives one
    // second, and 5000 gives thirty minutes.
    pairUntil = DateTime.UtcNow.AddSeconds(Math.Min(1800d, Math.Max(1d, Number(start, "expires_in"))));
    string rawUrl = Text(start, "verification_uri_complete", 2048);
    // A relative verification address resolves against the site. The result must keep the site's
    // scheme, host and port and carry no user info, or it is rejected before the browser opens.
    Uri baseUri = new Uri(site + "/"), page = new Uri(baseUri, rawUrl);
    if (page.GetLeftPart(UriPartial.Authority) != baseUri.GetLeftPart(UriPartial.Authority) || page.UserInfo.Length != 0) throw new InvalidDataException("设备授权页面与登录站点来源不一致。");
    verifyUrl = page.AbsoluteUri;
    pairingSite = site;
    // changed() runs first so the page shows the user code before the browser opens.
    changed(); browser(verifyUrl);

    // Clamped to between 1 and 30 seconds. Each slow_down adds 3 seconds up to 30, so a start of 5
    // followed by two slow_downs polls every 11 seconds.
    int interval = (int)Math.Min(30d, Math.Max(1d, Number(start, "interval")));
    while (DateTime.UtcNow < pairUntil) {
      await Task.Delay(interval * 1000, ct);
      // The deadline is checked again after the wait, so no poll is sent after it has passed.
      if (DateTime.UtcNow >= pairUntil) break;
      Dictionary<string, object> token;
      try { token = await Request(site, Prefix + "token", null, new { device_code = device }, ct); }
      catch (HttpRequestException) { note = "网络暂时中断，正在继续等待授权。"; changed(); continue; }
      catch (TaskCanceledException) { ct.ThrowIfCancellationRequested(); continue; }
      catch (ApiError ex) {
        if (ex.Code == "authorization_pending") continue;
        if (ex.Code == "slow_down") { interval = Math.Min(30, interval + 3); continue; }
        if (ex.Code == "access_denied") throw new InvalidOperationException("本次设备授权已被拒绝。");
        // Leaves the loop for the expiry error below. Codes not handled here go to Operate.
        if (ex.Code == "expired_token") break;
        throw;
      }
      // When the display name is blank, username becomes required. The token lifetime is clamped
      // to between one second and one day, and the model starts from the preferred model.
      var user = Obj(token, "user"); string display = Value(user, "display_name");
      note = ""; session = new Session {
        Site = site, UserId = Id(user), Name = string.IsNullOrWhiteSpace(display) ? Text(user, "username", 200) : display,
        Bearer = Text(token, "access_token", 2048),
        Expires = DateTime.UtcNow.AddSeconds(Math.Max(1d, Math.Min(86400d, Number(token, "expires_in")))),
        KeyId = "", Model = suggestedModel ?? ""
      };
      // The session is saved before Refresh, so the login survives even if listing or revealing
      // keys fails.
      ClearPair(); Save();
      await Refresh(null, ct);
      return;
    }
    throw new InvalidOperationException("设备授权码已过期，请重新登录。");
  }

  /// <summary>
  /// With a null wantedId, Refresh keeps the saved key id or falls back to the first usable key; a
  /// non-null wantedId must be among the usable keys or it throws. ClearKey runs first so that a
  /// failure leaves no stale key behind.
  /// </summary>
  internal async Task Refresh(string wantedId, CancellationToken ct) {
    ClearKey();
    Dictionary<string, object> user = Obj(await Api("me", null, ct), "user");
    // A different user id behind the same bearer forgets the session rather than mixing accounts.
    if (Id(user) != session.UserId) { Forget(); throw new InvalidOperationException("站点账号已变更，请重新配对。"); }
    var all = new List<KeyInfo>();
    int seen = 0;
    for (int page = 1; ; page++) {
      Dictionary<string, object> result = await Api("keys?page=" + page + "&page_size=100", null, ct);
      int pageRows = 0;
      foreach (Dictionary<string, object> k in Rows(result, "items")) {
        pageRows++;
        long expires = Number(k, "expired_time");
        // Skips keys whose status is not 1 or that have expired; -1 means never expiring.
        if (Number(k, "status") != 1 || (expires != -1 && expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())) continue;
        // Keeps only keys with unlimited quota or a positive remaining quota.
        if (!string.Equals(Value(k, "unlimited_quota"), "true", StringComparison.OrdinalIgnoreCase) && Number(k, "remain_quota") <= 0) continue;
        // Keys are deduplicated by id across pages, in case the listing shifts between requests.
        string keyId = Id(k); if (all.Any(existing => existing.id == keyId)) continue;
        // A name starting with "sk-" is replaced with a fixed label so that a name resembling a
        // key is not shown.
        string name = Value(k, "name"); if (name.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)) name = "个人密钥";
        all.Add(new KeyInfo { id = keyId, name = name, masked = "••••" });
      }
      seen += pageRows;
      // seen counts every row, including filtered ones. With a total of 250, pages of 100, 100 and
      // 50 stop after the third request. An empty page also stops, and page 1000 is the cap.
      if (seen >= Number(result, "total") || pageRows == 0) break;
      if (page >= 1000) throw new InvalidDataException("账号密钥过多，请通过站点整理后刷新。");
    }
    keys = all;
    KeyInfo selected = keys.Find(k => k.id == (wantedId ?? session.KeyId));
    if (selected == null && wantedId != null) throw new InvalidOperationException("所选密钥已不可用，请刷新后重选。");
    if (selected == null) selected = keys.FirstOrDefault();
    string oldKey = session.KeyId, oldModel = session.Model;
    // With no usable key, the selection and model are cleared and validated is set true with no
    // live key. The record is saved only if something changed.
    if (selected == null) {
      session.KeyId = ""; session.Model = ""; validated = true;
      if (oldKey != "" || oldModel != "") Save();
      return;
    }

    // Sends a POST to reveal the secret. The returned id must match, and the key must start with
    // "sk-", contain no whitespace and be at least 8 characters, which also guarantees the
    // Substring below.
    Dictionary<string, object> reveal = await Api("keys/" + selected.id + "/reveal", new { }, ct);
    if (Id(reveal) != selected.id) throw new InvalidDataException("站点响应中的密钥编号不匹配。");
    string key = Text(reveal, "key", 4096);
    if (!key.StartsWith("sk-", StringComparison.Ordinal) || key.Any(char.IsWhiteSpace) || key.Length < 8) throw new InvalidDataException("站点返回的密钥格式错误。");
    var available = new List<string>();
    try {
      // The catalogue is read with the revealed key, not the session bearer. Its 401 is converted
      // here, so Operate does not treat it as a lost login. Ids that ProviderTemplate.ModelId
      // rejects are skipped, and duplicates are dropped.
      Dictionary<string, object> catalog = await Request(session.Site, "/v1/models", key, null, ct);
      foreach (Dictionary<string, object> m in Rows(catalog, "data")) {
        string id = Value(m, "id"); try { id = ProviderTemplate.ModelId(id); } catch (ArgumentException) { continue; }
        if (!available.Contains(id)) available.Add(id);
      }
    } catch (ApiError ex) {
      if (ex.Status == 401) throw new InvalidOperationException("站点拒绝了此 API Key，请刷新密钥。");
      if (ex.Status != 403 && ex.Status != 404 && ex.Status != 405) throw new InvalidOperationException("访问模型目录失败。请刷新账号后重试。");
      // A 403, 404 or 405 leaves the list empty, which allows any model id.
      note = "当前站点未开放模型列表。可填写有权限的模型 ID。";
    }
    // Cancellation is checked before any state is committed.
    ct.ThrowIfCancellationRequested();
    selected.masked = "•••• " + key.Substring(key.Length - 4);
    session.KeyId = selected.id;
    // The previous model is kept, or the preferred one if there was none. It stays when the
    // catalogue is empty or contains it; otherwise the first id passing the name test is chosen,
    // or else the first id. For example, a catalogue of ["a","b"] with no matching id and no
    // previous model gives "a".
    string preferred = string.IsNullOrEmpty(oldModel) ? (suggestedModel ?? "") : oldModel;
    session.Model = available.Count == 0 || available.Contains(preferred) ? preferred :
      (available.FirstOrDefault(v => v.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase) || v.IndexOf("codex", StringComparison.OrdinalIgnoreCase) >= 0) ?? available[0]);
    // The secret stays in memory only; the disk holds just the key id.
    liveKey = key; models = available; validated = true;
    if (session.KeyId != oldKey || session.Model != oldModel) Save();
  }

  /// <summary>
  /// A blank name gets a fixed label; otherwise ProviderTemplate.DisplayName normalizes it.
  /// </summary>
  internal async Task Create(string name, CancellationToken ct) {
    name = string.IsNullOrWhiteSpace(name) ? "灌木工具箱" : ProviderTemplate.DisplayName(name);
    if (session == null) throw new InvalidOperationException("请先登录。");
    // A request id is generated once per name and saved before the call, so a retry after a lost
    // response sends the same client_request_id. Changing the name starts a new one.
    if (session.CreateName != name || string.IsNullOrEmpty(session.CreateId)) {
      session.CreateId = Guid.NewGuid().ToString("N"); session.CreateName = name; Save();
    }
    Dictionary<string, object> created = await Api("keys", new { name = name, client_request_id = session.CreateId }, ct);
    string createdId = Id(created);
    // Refresh must find the new key among the usable keys. If it does not, the call throws and the
    // pending id is kept.
    await Refresh(createdId, ct);
    session.CreateId = session.CreateName = null; Save();
  }

  /// <summary>
  /// Allowed only after Refresh has revealed a key. When the catalogue is empty, any id that
  /// ModelId accepts is allowed. This runs outside Operate, but Save still runs CheckDisk.
  /// </summary>
  internal void SelectModel(string value) {
    string wanted = ProviderTemplate.ModelId(value);
    if (!validated || liveKey.Length == 0 || (models.Count > 0 && !models.Contains(wanted))) throw new InvalidOperationException("请选择该密钥可用的模型。");
    session.Model = wanted; Save();
  }

  /// <summary>
  /// Re-reveals the saved key through Refresh so the sink receives a key that is still valid. It
  /// optionally changes the model, then checks the disk again right before the sink, so a change by
  /// another window in the meantime aborts the write.
  /// </summary>
  internal async Task Apply(string wanted, Action<string, string, string> sink, CancellationToken ct) {
    string activeKeyId = session == null ? "" : session.KeyId;
    if (string.IsNullOrEmpty(activeKeyId)) throw new InvalidOperationException("请先启用一个密钥。");
    await Refresh(activeKeyId, ct);
    if (!string.IsNullOrWhiteSpace(wanted)) SelectModel(wanted);
    if (string.IsNullOrEmpty(session.Model)) throw new InvalidOperationException("请先选择或填写模型 ID。");
    CheckDisk(); ct.ThrowIfCancellationRequested();
    sink(session.Site, session.Model, liveKey);
  }

  /// <summary>
  /// A 401 from the logout route is ignored. Forget runs in every case, so the local record is
  /// deleted even when the request fails, and other errors still propagate afterwards.
  /// </summary>
  internal async Task Logout(CancellationToken ct) {
    if (session == null) return;
    try { await Api("logout", new { }, ct); } catch (ApiError ex) { if (ex.Status != 401) throw; }
    finally { Forget(); }
  }

  /// <summary>
  /// Cancels any running operation before disposing the client.
  /// </summary>
  public void Dispose() { Cancel(); http.Dispose(); }
}

/// <summary>
/// Runs the window on an STA thread, as WinForms requires.
/// </summary>
internal static class Program {
  [STAThread]
  private static void Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // The optional first argument is the user's site, its home page or installer link.
    Application.Run(new MainWindow(args.Length > 0 ? args[0] : ProviderTemplate.OfficialSite));
  }
}

/// <summary>
/// Account changes are pushed to the page as snapshots through the onChange callback.
/// </summary>
internal sealed class MainWindow : Form {
  private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
  private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
  private readonly ToolboxAccount account;

  internal MainWindow(string site) {
    // This folder holds both the account record and the WebView2 user data.
    string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalritra", "AppCenter");
    Text = "应用中心"; ClientSize = new System.Drawing.Size(1000, 720);
    Controls.Add(view);
    // changed() is raised only inside operations started by page messages, so CoreWebView2 exists
    // by the time Post runs.
    account = new ToolboxAccount(data, site, null, OpenBrowser, () => Post(new { type = "account", account = account.Snapshot() }));
    FormClosed += (sender, e) => account.Dispose();
    Load += async (sender, e) => {
      await view.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "WebView2")));
      // The handler is attached before navigation so that no early message from the page is lost.
      view.CoreWebView2.WebMessageReceived += OnMessage;
      // The quoted placeholder is replaced by a JSON string literal, so the site reaches the
      // page's script correctly escaped.
      using (var reader = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("ObteRel.index.html")))
        view.CoreWebView2.NavigateToString(reader.ReadToEnd().Replace("\"{{site}}\"", json.Serialize(site)));
    };
  }

  private void Post(object message) { view.CoreWebView2.PostWebMessageAsJson(json.Serialize(message)); }

  private void OpenBrowser(string url) {
    // Where the shell can't open the address, the page shows it as a link, so pairing goes on.
    try { using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } }
    catch (Win32Exception) { Post(new { type = "open", url }); }
  }

  /// <summary>
  /// Every exception is caught and posted as error text, so none escapes this async void handler.
  /// For account operations that text is the note.
  /// </summary>
  private async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
    try { Post(await Answer(json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson))); }
    catch (Exception ex) { Post(new { type = "error", text = ex.Message }); }
  }

  /// <summary>
  /// Message fields are read as strings, and a missing field gives "".
  /// </summary>
  private async Task<object> Answer(Dictionary<string, object> message) {
    Func<string, string> field = key => ToolboxAccount.Value(message, key);
    string type = field("type"), app = field("app"), action = field("action"), site = field("site"), model = field("model");
    switch (type) {
      case "apps": return new { type, apps = DesktopCatalog.GetApps() };
      case "action":
        // Hands a provider import link to the packaged switcher; no account key is involved on
        // this path.
        if (action == "configure" && app == "ccswitch") {
          PackagedSwitch.Launch(ProviderTemplate.ImportLink(site, model));
          return new { type = "result", text = "已将供应商交给 CC Switch 导入。请在 CC Switch 中编辑该供应商，把个人 API Key 填入 API Key 框后启用。" };
        }
        if (action == "configure" && app == "codex") {
          bool written = false;
          await account.Operate(ct => account.Apply(model, (s, m, key) => { ToolboxCodex.Apply(s, m, key); written = true; }, ct));
          // Operate swallows a user's cancel, so success is reported only when the sink ran.
          return written ? new { type = "result", text = "已将当前密钥和模型写入 Codex 配置。" } : (object)new { type = "account", account = account.Snapshot() };
        }
        // Other app actions are delegated to DesktopCatalog.RunAction.
        return new { type = "result", text = DesktopCatalog.RunAction(app, action, site, model) };
      // A state request falls through to the snapshot below.
      case "state": break;
      case "login": await account.Operate(ct => account.Login(site, ct)); break;
      // These run directly rather than through Operate, which would reject them while a login or
      // refresh is busy.
      case "cancel": account.Cancel(); break;
      case "reopen": account.Reopen(); break;
      case "refresh": await account.Operate(ct => account.Refresh(null, ct)); break;
      case "key": await account.Operate(ct => account.Refresh(field("id"), ct)); break;
      case "create": await account.Operate(ct => account.Create(field("name"), ct)); break;
      case "model": account.SelectModel(field("value")); break;
      // Logout already has the Func<CancellationToken, Task> shape that Operate takes.
      case "logout": await account.Operate(account.Logout); break;
      default: throw new ArgumentException("未知的消息类型。");
    }
    return new { type = "account", account = account.Snapshot() };
  }
}
}
