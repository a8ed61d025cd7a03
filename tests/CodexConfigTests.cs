/*
 * ToolboxCodex.Update turns Codex config text plus a site, model and key into new text. The tests
 * parse a fresh result with Tomlyn, compare an edited file character by character, run the update
 * again to see that nothing more changes, and expect a throw when the text can't be parsed or the
 * provider table can't be edited.
 */
using System;
using Tomlyn;
using Tomlyn.Model;
using Xunit;

namespace ObteRel.Tests {
  public class CodexConfigTests {
    [Fact]
    public void EmptyFileGetsRootKeysAndProviderTable() {
      TomlTable config = Toml.ToModel(ToolboxCodex.Update("", "https://x.example", "gpt-5-codex", "sk-secret"));
      Assert.Equal("dalritra_toolbox", config["model_provider"]);
      Assert.Equal("gpt-5-codex", config["model"]);
      var provider = (TomlTable)((TomlTable)config["model_providers"])["dalritra_toolbox"];
      Assert.Equal(ProviderTemplate.ProviderName, provider["name"]);
      Assert.Equal("https://x.example/v1", provider["base_url"]);
      Assert.Equal("responses", provider["wire_api"]);
      Assert.Equal("sk-secret", provider["experimental_bearer_token"]);
    }

    [Fact]
    public void ExistingConfigChangesOnlyItsValuesAndSettles() {
      string before = "# my settings\r\nmodel = 'o3' # old\r\napproval_policy = \"never\"\r\n\r\n"
        + "[model_providers.other]\r\nname = \"Other\"\r\n\r\n[model_providers.dalritra_toolbox]\r\nname = \"old\"\r\nenv_key = \"X\"\r\n";
      string after = ToolboxCodex.Update(before, "https://x.example", "gpt-5-codex", "sk-secret");
      // Values change in place and 'o3' becomes a double-quoted string, while the "# old" comment
      // and the CRLF endings stay. The missing model_provider goes after the last root key, the
      // other provider is left untouched, and the tool's own table keeps env_key, gets a new name
      // and has its missing keys appended.
      Assert.Equal("# my settings\r\nmodel = \"gpt-5-codex\" # old\r\napproval_policy = \"never\"\r\nmodel_provider = \"dalritra_toolbox\"\r\n\r\n"
        + "[model_providers.other]\r\nname = \"Other\"\r\n\r\n[model_providers.dalritra_toolbox]\r\nname = \"灌木 New API\"\r\nenv_key = \"X\"\r\n"
        + "base_url = \"https://x.example/v1\"\r\nwire_api = \"responses\"\r\nexperimental_bearer_token = \"sk-secret\"\r\n", after);
      Assert.Equal(after, ToolboxCodex.Update(after, "https://x.example", "gpt-5-codex", "sk-secret"));
    }

    [Theory]
    [InlineData("model = \n[broken")]
    [InlineData("model_providers = { dalritra_toolbox = { name = \"x\" } }\n")]
    public void UnplaceableConfigThrows(string text) {
      Assert.ThrowsAny<Exception>(() => ToolboxCodex.Update(text, "https://x.example", "gpt-5-codex", "sk-secret"));
    }
  }
}
