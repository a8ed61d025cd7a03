// Stand-in for CC Switch (cc-switch.exe), the separate desktop program that imports a provider from a
// ccswitch:// link. It records the provider it would import as one line in imports.log beside itself.
using System;
using System.IO;
using System.Linq;

namespace CcSwitch {
  internal static class Program {
    private static void Main(string[] args) {
      if (args.Length == 0 || !args[0].StartsWith("ccswitch://", StringComparison.Ordinal)) { Console.WriteLine("CC Switch started."); return; }
      var query = new Uri(args[0]).Query.TrimStart('?').Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
        .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
      string Field(string name) { string value; return query.TryGetValue(name, out value) ? value : ""; }
      string line = string.Join("\t", new[] { "name", "app", "homepage", "endpoint", "model", "apiFormat", "enabled" }.Select(name => name + "=" + Field(name)))
        + "\tplaceholderKey=" + (Field("apiKey") == "REPLACE-WITH-YOUR-PERSONAL-KEY").ToString().ToLowerInvariant();
      File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "imports.log"), line + Environment.NewLine);
      Console.WriteLine(line);
    }
  }
}
