/*
 * Starts the bundled cc-switch with an import link and reads the line it appends to imports.log,
 * then checks that ProviderTemplate normalizes site addresses and refuses bad sites, model ids and
 * display names.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ObteRel.Tests {
  public class SwitchTests {
    [Fact]
    public void LaunchHandsTheImportLinkToTheBundledCcSwitch() {
      string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "imports.log");
      File.Delete(log);
      PackagedSwitch.Launch(ProviderTemplate.ImportLink("https://x.example/downloads/Dalritra-CC-Switch-Setup.exe", "gpt-5-codex"));
      // Waits for the started program for up to 100 tries of 100 ms, about 10 s, until the log
      // ends in a newline, which marks a finished line; deleting the log first keeps lines from
      // earlier runs out.
      for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).EndsWith(Environment.NewLine)); i++) Thread.Sleep(100);
      string line = File.ReadAllText(log);
      Assert.Contains("\tendpoint=https://x.example/v1\t", line);
      Assert.Contains("\tmodel=gpt-5-codex\t", line);
      // The link imports the provider disabled and with the placeholder key instead of a real one.
      Assert.Contains("\tenabled=false\t", line);
      Assert.Contains("\tplaceholderKey=true", line);
    }

    [Theory]
    [InlineData("https://x.example/v1/", "https://x.example")]
    [InlineData(" https://x.example/base/downloads/Dalritra-AI-Toolbox-Setup.msi", "https://x.example/base")]
    public void SiteRootNormalizes(string input, string root) {
      Assert.Equal(root, ProviderTemplate.SiteRoot(input));
    }

    [Theory]
    [InlineData("x.example")]
    [InlineData("https://user:pw@x.example")]
    [InlineData("https://x.example/?a=1")]
    [InlineData("https://x.example/#top")]
    [InlineData("https://x.example/a%2Cb")]
    public void SiteRootRefuses(string input) {
      Assert.Throws<ArgumentException>(() => ProviderTemplate.SiteRoot(input));
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("sk-123456")]
    [InlineData("https://x.example/v1")]
    public void ModelIdRefuses(string input) {
      Assert.Throws<ArgumentException>(() => ProviderTemplate.ModelId(input));
    }

    [Theory]
    [InlineData("")]
    [InlineData("sk-abc")]
    [InlineData("a\tb")]
    public void DisplayNameRefuses(string input) {
      Assert.Throws<ArgumentException>(() => ProviderTemplate.DisplayName(input));
    }
  }
}
