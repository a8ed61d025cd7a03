/*
 * Runs ToolboxAccount end to end against in-process Site servers on free loopback ports, with one
 * temporary data folder per test instance that Dispose deletes after closing every site. Sign-in
 * is device pairing: the callback given to each account posts the site's /device form as alice
 * with the decision the test has set, so the account's token poll then meets approval or denial.
 * Account state is read from Snapshot by property name, and each operation runs through Operate as
 * a function of a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using SiteStandIn;
using Xunit;

namespace ObteRel.Tests {
  public sealed class AccountTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder; accounts made
    /// for the same site within one test share it, which is how a second account finds the saved
    /// session.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "obterel-" + Guid.NewGuid().ToString("N"));
    private readonly List<Site> sites = new List<Site>();
    /// <summary>
    /// Approve reads this when it answers the pairing page, so a test must set it before signing
    /// in, as the denial test does.
    /// </summary>
    private string decision = "approve";

    public void Dispose() { sites.ForEach(s => s.Dispose()); Directory.Delete(dir, true); }

    private Site Start(params string[] models) {
      // Binding port 0 lets the OS pick a free port; the probe is stopped so that the site's
      // listener can take that port.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
      var site = new Site(port, models); sites.Add(site); return site;
    }

    private ToolboxAccount Account(Site site) { return new ToolboxAccount(dir, site.Address, null, url => Approve(site, url), () => { }); }

    // The person at the verification page signs in as alice and approves or denies.
    private void Approve(Site site, string url) {
      // For a query such as "?user_code=3FA0C91B", splitting on '=' gives "?user_code" and
      // "3FA0C91B", and index 1 is the code.
      string code = new Uri(url).Query.Split('=')[1];
      var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "user_code", code }, { "name", "alice" }, { "decision", decision } });
      // The device page answers 200 even for an unknown or expired code, so this fails only on
      // transport or server errors; a bad code shows up later as a failed sign-in.
      using (var http = new HttpClient()) http.PostAsync(site.Address + "/device", form).Result.EnsureSuccessStatusCode();
    }

    private static object Get(ToolboxAccount account, string name) { object s = account.Snapshot(); return s.GetType().GetProperty(name).GetValue(s); }

    private async Task<ToolboxAccount> SignedIn(Site site) {
      var account = Account(site);
      await account.Operate(ct => account.Login(site.Address, ct));
      return account;
    }

    private static async Task<ToolboxAccount.KeyInfo> CreateKey(ToolboxAccount account) {
      await account.Operate(ct => account.Create("", ct));
      // Matching the snapshot's selected id also checks that Create selected the new key; Single
      // throws if no key or several keys match.
      return ((ToolboxAccount.KeyInfo[])Get(account, "keys")).Single(k => k.id == (string)Get(account, "selected"));
    }

    [Fact]
    public async Task SignInPairsAndTheSessionIsKeptForTheSameSiteOnly() {
      Site site = Start("gpt-5-codex");
      var account = await SignedIn(site);
      Assert.Equal("signedIn", Get(account, "status"));
      Assert.Equal("alice", Get(account, "name"));
      Assert.Empty((ToolboxAccount.KeyInfo[])Get(account, "keys"));
      account.Dispose();
      Assert.Equal("signedIn", Get(Account(site), "status"));
      var other = new ToolboxAccount(dir, "http://127.0.0.1:1", null, url => { }, () => { });
      Assert.False(other.HasSession);
      Assert.Equal("站点已变更，请核对地址并在当前站点登录。", Get(other, "note"));
    }

    [Fact]
    public async Task DeniedPairingEndsWithItsMessage() {
      Site site = Start("gpt-5-codex");
      decision = "deny";
      var account = Account(site);
      var error = await Assert.ThrowsAsync<InvalidOperationException>(() => account.Operate(ct => account.Login(site.Address, ct)));
      Assert.Equal("本次设备授权已被拒绝。", error.Message);
      Assert.Equal("signedOut", Get(account, "status"));
    }

    [Fact]
    public async Task CreatedKeyIsSelectedWithAModelAndUnusableKeysAreHidden() {
      Site site = Start("o3", "gpt-5-codex");
      var account = await SignedIn(site);
      var key = await CreateKey(account);
      // site.Keys[0] is the key Create just made, because the site is new; masked is four bullets,
      // a space and the last four characters of the secret.
      Assert.Equal("•••• " + site.Keys[0].Secret.Substring(site.Keys[0].Secret.Length - 4), key.masked);
      Assert.Equal("gpt-5-codex", Get(account, "model"));
      account.SelectModel("o3");
      Assert.Equal("o3", Get(account, "model"));
      Assert.Throws<InvalidOperationException>(() => account.SelectModel("gpt-unlisted"));
      Site.User alice = site.Users[0];
      // These keys are added without the API, and each is unusable in one way: status 2 instead of
      // 1, an expiry time set instead of -1, or limited quota with RemainQuota left at 0. After
      // Refresh, only the created key is listed.
      site.Keys.Add(new Site.Key { Id = 2, Owner = alice, Name = "disabled", Secret = "sk-disabled", Status = 2 });
      site.Keys.Add(new Site.Key { Id = 3, Owner = alice, Name = "expired", Secret = "sk-expired", ExpiredTime = 1 });
      site.Keys.Add(new Site.Key { Id = 4, Owner = alice, Name = "exhausted", Secret = "sk-exhausted", Unlimited = false });
      await account.Operate(ct => account.Refresh(null, ct));
      Assert.Equal(new[] { key.id }, ((ToolboxAccount.KeyInfo[])Get(account, "keys")).Select(k => k.id));
    }

    [Fact]
    public async Task WithoutAModelListAnyModelIdIsAccepted() {
      // With no model ids, the site answers /v1/models with 404; the account turns that into the
      // note below and accepts model ids as typed.
      var account = await SignedIn(Start());
      await CreateKey(account);
      Assert.Equal("当前站点未开放模型列表。可填写有权限的模型 ID。", Get(account, "note"));
      account.SelectModel("any-model");
      Assert.Equal("any-model", Get(account, "model"));
    }

    [Fact]
    public async Task ApplyHandsSiteModelAndKeyToTheCodexWriter() {
      Site site = Start("gpt-5-codex");
      var account = await SignedIn(site);
      await CreateKey(account);
      string config = null;
      await account.Operate(ct => account.Apply(null, (s, m, k) => config = ToolboxCodex.Update("", s, m, k), ct));
      Assert.Contains("base_url = \"" + site.Address + "/v1\"", config);
      Assert.Contains("model = \"gpt-5-codex\"", config);
      Assert.Contains("experimental_bearer_token = \"" + site.Keys[0].Secret + "\"", config);
    }

    [Fact]
    public async Task LogoutAndServerRevocationSignOut() {
      Site site = Start("gpt-5-codex");
      var account = await SignedIn(site);
      await account.Operate(account.Logout);
      Assert.Equal("signedOut", Get(account, "status"));
      Assert.False(File.Exists(Path.Combine(dir, "toolbox-account.bin")));
      account = await SignedIn(site);
      // Clearing the site's tokens makes the next Refresh get 401 invalid_token, so the account
      // throws, signs out and sets the expired-or-revoked note.
      site.RevokeTokens();
      await Assert.ThrowsAsync<InvalidOperationException>(() => account.Operate(ct => account.Refresh(null, ct)));
      Assert.Equal("signedOut", Get(account, "status"));
      Assert.Equal("登录已过期或已撤销，请重新登录。", Get(account, "note"));
    }
  }
}
