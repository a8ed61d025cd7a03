using System;
using System.Text.RegularExpressions;

namespace ObteRel {
  internal static class ProviderTemplate {
    public const string ProviderName = "灌木 New API";
    public const string OfficialSite = "https://token.provider.example";
    public const string Placeholder = "REPLACE-WITH-YOUR-PERSONAL-KEY";

    public static string SiteRoot(string value) {
      string text = (value ?? "").Trim();
      Uri uri;
      if (!Uri.TryCreate(text, UriKind.Absolute, out uri)
        || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        || string.IsNullOrEmpty(uri.Host) || !text.StartsWith(uri.Scheme + "://", StringComparison.OrdinalIgnoreCase)) {
        throw new ArgumentException("请填写完整的站点首页地址，并包含 https:// 或 http://。");
      }
      if (text.Length > 2048 || Regex.IsMatch(text, @"[\s\\?#,@]") || uri.UserInfo.Length > 0
        || Regex.IsMatch(uri.AbsolutePath, @"%(?:2C|00|0A|0D)", RegexOptions.IgnoreCase)) {
        throw new ArgumentException("请使用站点首页地址，去掉登录信息、查询参数和片段。");
      }
      string path = uri.AbsolutePath.TrimEnd('/');
      path = Regex.Replace(path, @"/(?:v1|guide|pricing|keys|downloads/Dalritra-(?:CC-Switch|AI-Toolbox)-Setup\.(?:exe|msi))\z", "", RegexOptions.IgnoreCase);
      return uri.GetLeftPart(UriPartial.Authority) + path;
    }

    /// <summary>
    /// Rejects values that look like a key ("sk-" prefix), contain "://", exceed 256 characters, or
    /// contain control or format characters (\p{C}). Otherwise it returns the trimmed text.
    /// </summary>
    public static string ModelId(string value) {
      string text = (value ?? "").Trim();
      if (text.Length == 0) throw new ArgumentException("请填写站点模型列表中支持 Responses 接口的模型 ID。");
      if (text.StartsWith("sk-", StringComparison.OrdinalIgnoreCase) || text.Contains("://")
        || text.Length > 256 || Regex.IsMatch(text, @"[\p{C}]")) {
        throw new ArgumentException("请填写模型 ID。个人 API Key 稍后在 CC Switch 的 API Key 框中填写。");
      }
      return text;
    }

    /// <summary>
    /// Allows 1 to 100 characters, with no control or format characters and no "sk-" prefix.
    /// </summary>
    public static string DisplayName(string value) {
      string text = (value ?? "").Trim();
      if (text.Length == 0 || text.Length > 100 || Regex.IsMatch(text, @"[\p{C}]") || text.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)) {
        throw new ArgumentException("请填写 1 至 100 字的供应商名称。");
      }
      return text;
    }

    public static string ImportLink(string siteInput, string modelInput) {
      return NamedImportLink(ProviderName, siteInput, modelInput);
    }

    /// <summary>
    /// Every value is validated first, so bad input throws before any link is built. The endpoint
    /// is the site root plus "/v1". The provider is imported disabled, with Placeholder in place of
    /// a real key.
    /// </summary>
    public static string NamedImportLink(string name, string siteInput, string modelInput) {
      string site = SiteRoot(siteInput), model = ModelId(modelInput);
      return "ccswitch://v1/import?resource=provider&app=codex&enabled=false&apiFormat=openai_responses"
        + "&name=" + Uri.EscapeDataString(DisplayName(name))
        + "&homepage=" + Uri.EscapeDataString(site)
        + "&endpoint=" + Uri.EscapeDataString(site + "/v1")
        + "&model=" + Uri.EscapeDataString(model)
        + "&apiKey=" + Placeholder;
    }
  }
}
