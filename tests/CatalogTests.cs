/*
 * Checks the desktop app catalog by reflecting on the objects DesktopCatalog returns: the order of
 * the apps, their install state, each app's action ids and labels, and the guide text that
 * RunAction fills in or refuses.
 */
using System;
using System.Linq;
using Xunit;

namespace ObteRel.Tests {
  public class CatalogTests {
    private static object Get(object item, string name) { return item.GetType().GetProperty(name).GetValue(item); }

    [Fact]
    public void GetAppsListsTheEightAppsWithTheirActions() {
      var apps = ((Array)DesktopCatalog.GetApps()).Cast<object>().ToList();
      Assert.Equal(new[] { "chatgpt", "claude", "workbuddy", "openworker", "zcode", "cherry", "codex", "ccswitch" }, apps.Select(a => (string)Get(a, "id")));
      Assert.All(apps, a => Assert.False((bool)Get(a, "installed")));
      Func<string, string> actions = id => string.Join(",", ((Array)Get(apps.First(a => (string)Get(a, "id") == id), "actions")).Cast<object>()
        .Select(action => Get(action, "id") + ":" + Get(action, "label")));
      Assert.Equal("install:一键安装,guide:使用说明", actions("chatgpt"));
      Assert.Equal("install:一键安装,guide:接入指南", actions("workbuddy"));
      Assert.Equal("install:一键安装,configure:配置供应商", actions("codex"));
      Assert.Equal("download:前往官网下载,configure:配置供应商", actions("ccswitch"));
    }

    [Fact]
    public void GuideIsFilledWithTheEndpointAndModel() {
      string guide = DesktopCatalog.RunAction("cherry", "guide", "https://x.example/guide/", "gpt-5-codex");
      Assert.Contains("API 地址填写 https://x.example/v1，", guide);
      Assert.Contains("添加 gpt-5-codex，", guide);
      Assert.Contains("\n", guide);
      string generic = DesktopCatalog.RunAction("cherry", "guide", " ", "");
      Assert.Contains("你的灌木站点地址加 /v1", generic);
      Assert.Contains("站点模型列表中的模型 ID", generic);
    }

    /// <summary>
    /// The refused cases are a site without a scheme, a model id shaped like a key, an unknown app,
    /// and codex, whose actions are install and configure with no guide.
    /// </summary>
    [Theory]
    [InlineData("cherry", "guide", "x.example", "")]
    [InlineData("cherry", "guide", "", "sk-123456")]
    [InlineData("nope", "guide", "", "")]
    [InlineData("codex", "guide", "", "")]
    public void InvalidGuideRequestsThrow(string app, string action, string site, string model) {
      Assert.Throws<ArgumentException>(() => DesktopCatalog.RunAction(app, action, site, model));
    }
  }
}
