/*
 * Finds which entries of a fixed desktop-app catalog are installed, lists them with their actions,
 * and runs those actions. InstalledApps builds a map from app Id to Target in three passes:
 * uninstall registry keys, then the shell Apps folder through late-bound COM, then per-app
 * fallbacks. Every candidate path goes through LocalExe via Executable, so a target always points
 * at an existing drive-letter file whose name is listed in the app's Files. Nothing is cached, so
 * GetApps, InstalledVersion and RunAction's "open" each rescan from scratch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObteRel {
  internal static class DesktopCatalog {
    /// <summary>
    /// RemoveEmptyEntries makes an empty shell-id string yield no ids, so FromShell skips that app.
    /// Files keeps empty entries.
    /// </summary>
    private sealed class App {
      public readonly string Id, Title, Publisher, Description, Download, Guide;
      public readonly string[] ShellIds, Files;
      public App(string id, string title, string publisher, string description, string download, string guide, string shellIds, string files) {
        Id = id; Title = title; Publisher = publisher; Description = description; Download = download; Guide = guide;
        ShellIds = shellIds.Split(new[]{'|'}, StringSplitOptions.RemoveEmptyEntries); Files = files.Split('|');
      }
      /// <summary>
      /// Managed entries get a "configure" action instead of a guide, and RunAction rejects "guide"
      /// for them.
      /// </summary>
      public bool Managed { get { return Id == "codex" || Id == "ccswitch"; } }
    }

    /// <summary>
    /// A target has either Path (started as a file) or ShellId (started through explorer). Version
    /// may be empty.
    /// </summary>
    private sealed class Target {
      public string Path, ShellId, Version;
    }

    /// <summary>
    /// The {endpoint} and {model} tokens in Guide are filled in by RunAction. ShellIds and Files
    /// are pipe-separated lists.
    /// </summary>
    private static readonly App[] Apps = new[] {
      new App("chatgpt", "ChatGPT", "OpenAI", "对话、写作与文件分析", "https://chatgpt.com/download/",
        "启动 ChatGPT，使用自己的 ChatGPT 账号登录，然后新建对话。常规 ChatGPT 对话通过该账号使用服务。"
        + "要使用灌木个人 API Key，可在应用中心选择 Codex CLI 或 Cherry Studio。",
        "OpenAI.ChatGPT-Desktop_2p2nqsd0c76g0!ChatGPT|OpenAI.Codex_2p2nqsd0c76g0!App", "ChatGPT.exe"),
      new App("claude", "Claude", "Anthropic", "桌面 AI 助手与协作空间", "https://claude.com/download",
        "启动 Claude，使用个人或组织的 Claude 账号登录，进入 Chat 开始对话。这里介绍的是 Claude 桌面应用；Claude Code 是单独的编程工具。",
        "Claude_pzs8sxrjxfjjc!Claude", "Claude.exe"),
      new App("workbuddy", "WorkBuddy", "腾讯", "面向办公任务的桌面 AI 助手", "https://www.workbuddy.cn/",
        "在对话框下方打开模型菜单，选择「配置自定义模型」→「添加模型」，供应商选「自定义」。\n"
        + "填写 {endpoint}、个人 API Key 和 {model}，保存后在对话的模型菜单中选择它。请选择支持 Chat Completions 的模型。", "", "WorkBuddy.exe"),
      new App("openworker", "OpenWorker", "OpenWorker", "开源本地桌面智能体", "https://openworker.com/",
        "在左下角账号菜单打开 Settings → Models & Keys → Add an OpenAI-compatible provider。\n"
        + "名称填写「灌木」，Endpoint 填 {endpoint}，输入个人 API Key 后保存。回到该供应商卡片，获取或手动添加 {model}，在会话中选择它。", "com.openworker.desktop", "openworker-desktop.exe|OpenWorker.exe"),
      new App("zcode", "ZCode", "智谱 Z.ai", "多模型 AI 开发工作台", "https://zcode.z.ai/",
        "在左下角设置中打开「模型供应商」或「模型设置」，点击「添加供应商」并选择自定义供应商。\n"
        + "选择与所用模型匹配的 OpenAI 兼容协议，接口地址填 {endpoint}，再输入个人 API Key、添加 {model}。保存后从模型菜单中切换。", "electron.app.ZCode", "ZCode.exe"),
      new App("cherry", "Cherry Studio", "Cherry Studio", "多模型桌面对话与知识库", "https://www.cherry-ai.com/download",
        "打开「设置」→「模型服务」→「添加」，选择 OpenAI 兼容类型，名称填写「灌木」。\n"
        + "API 地址填写 {endpoint}，API 密钥填写个人 Key。在模型列表获取或手动添加 {model}，启用服务商后在对话中选用。", "com.kangfenmao.CherryStudio", "Cherry Studio.exe|CherryStudio.exe"),
      new App("codex", "Codex CLI", "OpenAI", "在终端中使用灌木模型编程", "https://developers.openai.com/codex/cli/", "", "", "codex.exe"),
      new App("ccswitch", "CC Switch", "farion1231", "管理 Codex 等工具的供应商配置", "https://github.com/farion1231/cc-switch/releases", "", "com.ccswitch.desktop", "cc-switch.exe")
    };

    /// <summary>
    /// Accepts only an absolute path written as drive letter, colon and backslash, such as
    /// "C:\x\a.exe", after trimming spaces and quotes. UNC and relative paths return null. The file
    /// name must match an entry of app.Files case-insensitively, and the file must exist. Malformed
    /// paths that throw return null.
    /// </summary>
    private static string LocalExe(string candidate, App app) {
      if (string.IsNullOrWhiteSpace(candidate)) return null;
      try {
        string path = candidate.Trim().Trim('"');
        if (!Path.IsPathRooted(path) || path.Length < 3 || path[1] != ':' || path[2] != '\\') return null;
        if (!app.Files.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)) return null;
        return File.Exists(path) ? Path.GetFullPath(path) : null;
      } catch (ArgumentException) { return null; } catch (IOException) { return null; } catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// A registry version wins. Otherwise the file's ProductVersion is used, and a null becomes "".
    /// </summary>
    private static Target Executable(App app, string path, string version) {
      path = LocalExe(path, app);
      if (path == null) return null;
      if (string.IsNullOrWhiteSpace(version)) {
        try { version = FileVersionInfo.GetVersionInfo(path).ProductVersion; }
        catch (IOException) { }
      }
      return new Target { Path = path, Version = version ?? "" };
    }

    /// <summary>
    /// Releases the runtime callable wrapper right away, so shell objects do not wait for the
    /// garbage collector.
    /// </summary>
    private static void Release(object obj) {
      if (obj != null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
    }

    /// <summary>
    /// Reflection-based late binding lets Shell.Application be used without interop types. Failures
    /// inside the COM call surface as TargetInvocationException or COMException, which callers
    /// catch.
    /// </summary>
    private static object Call(object obj, string method, BindingFlags how, params object[] args) {
      return obj.GetType().InvokeMember(method, how, null, obj, args);
    }

    /// <summary>
    /// An Apps-folder item is accepted only if its AppUserModel.ID equals the requested id,
    /// ignoring case. Otherwise the next id is tried.
    /// </summary>
    private static Target FromShell(object folder, App app) {
      if (folder == null) return null;
      foreach (string id in app.ShellIds) {
        object item = null;
        try {
          item = Call(folder, "ParseName", BindingFlags.InvokeMethod, id);
          if (item == null) continue;
          string actual = Convert.ToString(Call(item, "ExtendedProperty", BindingFlags.InvokeMethod, "System.AppUserModel.ID"));
          if (!id.Equals(actual, StringComparison.OrdinalIgnoreCase)) continue;
          string name = Convert.ToString(Call(item, "Name", BindingFlags.GetProperty));
          // For the "chatgpt" entry, the item must also be displayed under that exact name, or it
          // is skipped.
          if (app.Id == "chatgpt" && !name.Equals("ChatGPT", StringComparison.OrdinalIgnoreCase)) continue;
          string package = Convert.ToString(Call(item, "ExtendedProperty", BindingFlags.InvokeMethod, "System.AppUserModel.PackageFullName"));
          if (!string.IsNullOrEmpty(package)) {
            Match version = Regex.Match(package, @"_(\d+\.\d+\.\d+\.\d+)_");
            return new Target { ShellId = id, Version = version.Groups[1].Value };
          }
          // An unpackaged item is resolved through its link target path and must still pass the
          // Files check.
          string target = Convert.ToString(Call(item, "ExtendedProperty", BindingFlags.InvokeMethod, "System.Link.TargetParsingPath"));
          var local = Executable(app, target, null);
          if (local != null) return local;
        } catch (TargetInvocationException) { }
        catch (COMException) { }
        finally { Release(item); }
      }
      return null;
    }

    private static string Read(RegistryKey key, string name) {
      return (Convert.ToString(key.GetValue(name)) ?? "").Trim();
    }

    private static Dictionary<string, Target> InstalledApps() {
      var found = new Dictionary<string, Target>();
      // Searches four places: current user and local machine, each in the 64-bit and 32-bit views.
      // The first match for an Id wins, because of the ContainsKey check.
      foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
      foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
      using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
      using (RegistryKey uninstall = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall")) {
        if (uninstall == null) continue;
        foreach (string child in uninstall.GetSubKeyNames()) {
          try {
            using (RegistryKey key = uninstall.OpenSubKey(child)) {
              if (key == null) continue;
              // Strips a trailing version suffix before comparing, so "Foo v1.2.3 (x64)" becomes
              // "Foo". That then matches Title or Title + " Desktop".
              string display = Regex.Replace(Read(key, "DisplayName"), @"\s+(?:v?\d+(?:\.\d+){1,3})(?:\s*\(x64\))?$", "", RegexOptions.IgnoreCase);
              App app = Apps.FirstOrDefault(candidate => display.Equals(candidate.Title, StringComparison.OrdinalIgnoreCase) || display.Equals(candidate.Title + " Desktop", StringComparison.OrdinalIgnoreCase));
              if (app == null || found.ContainsKey(app.Id)) continue;
              // DisplayIcon is often "path,index". Removing ",0" or ", -1" and then the quotes
              // turns "\"C:\A\a.exe\",0" into C:\A\a.exe.
              string icon = Regex.Replace(Read(key, "DisplayIcon"), @",\s*-?\d+$", "").Trim('"');
              string version = Read(key, "DisplayVersion");
              Target target = Executable(app, icon, version);
              string location = Read(key, "InstallLocation").Trim('"');
              // If the icon path fails, the code tries each accepted file name inside
              // InstallLocation.
              if (target == null && Path.IsPathRooted(location)) foreach (string file in app.Files) { target = Executable(app, Path.Combine(location, file), version); if (target != null) break; }
              if (target != null) found.Add(app.Id, target);
            }
          } catch (System.Security.SecurityException) { }
          catch (UnauthorizedAccessException) { }
          catch (ArgumentException) { }
          catch (IOException) { }
        }
      }
      object shell = null, windowsApps = null;
      try {
        // Any failure in the shell pass ends that pass but keeps every result already found.
        shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true));
        windowsApps = Call(shell, "NameSpace", BindingFlags.InvokeMethod, "shell:AppsFolder");
        // The shell is queried only for Ids the registry did not find.
        foreach (App app in Apps) { Target target; if (!found.TryGetValue(app.Id, out target)) target = FromShell(windowsApps, app); if (target != null) found[app.Id] = target; }
      } catch (TargetInvocationException) { }
      catch (COMException) { }
      catch (NotImplementedException) { }
      finally { Release(windowsApps); Release(shell); }
      // The last pass always tries cc-switch.exe beside this program and the CLI lookup for
      // "codex", replacing earlier results only on success. Other apps probe common folders only
      // when still missing.
      foreach (App app in Apps) {
        Target target = null;
        if (app.Id == "ccswitch") target = Executable(app, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cc-switch.exe"), null);
        else if (app.Id == "codex") target = CodexCli(app);
        else if (!found.ContainsKey(app.Id)) target = InCommonInstallDir(app);
        if (target != null) found[app.Id] = target;
      }
      return found;
    }

    private static Target InCommonInstallDir(App app) {
      string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      string[] bases = new[] { Path.Combine(local, "Programs"), local, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
      foreach (string dir in bases) foreach (string file in app.Files) { var target = Executable(app, Path.Combine(dir, app.Title, file), null); if (target != null) return target; }
      return null;
    }

    /// <summary>
    /// Checks two fixed LocalAppData locations first, then each PATH entry.
    /// </summary>
    private static Target CodexCli(App app) {
      string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      foreach (string relative in new[] { @"Microsoft\WinGet\Links\codex.exe", @"Dalritra\AppCenter\Tools\Codex\codex.exe" }) {
        var target = Executable(app, Path.Combine(local, relative), null);
        if (target != null) return target;
      }
      // Quoted entries are unwrapped and relative ones skipped. ArgumentException from invalid
      // characters skips only that entry.
      foreach (string entry in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)) {
        string dir = entry.Trim().Trim('"');
        if (!Path.IsPathRooted(dir)) continue;
        try {
          var direct = Executable(app, Path.Combine(dir, "codex.exe"), null);
          if (direct != null) return direct;
          // Where only a codex.cmd launcher exists, the native binary is looked for in the
          // vendored package folder under node_modules.
          if (File.Exists(Path.Combine(dir, "codex.cmd"))) {
            string vendor = Path.Combine(dir, @"node_modules\@openai\codex\node_modules\@openai\codex-win32-x64\vendor\x86_64-pc-windows-msvc");
            foreach (string relative in new[] { @"bin\codex.exe", @"codex\codex.exe" }) { var target = Executable(app, Path.Combine(vendor, relative), null); if (target != null) return target; }
          }
        } catch (ArgumentException) { }
      }
      return null;
    }

    /// <summary>
    /// Returns null when the app is not detected, and "" when it is detected without a version.
    /// </summary>
    internal static string InstalledVersion(string appId) {
      Target target;
      return InstalledApps().TryGetValue(appId, out target) ? target.Version ?? "" : null;
    }

    /// <summary>
    /// The first action is "open" when installed. Otherwise it is "install", or "download" for
    /// "ccswitch"; RunAction handles both the same way.
    /// </summary>
    public static object GetApps() {
      Dictionary<string, Target> inventory = InstalledApps();
      return Apps.Select(app => {
        Target target; bool installed = inventory.TryGetValue(app.Id, out target);
        var actions = new List<object> {
          new { id = installed ? "open" : (app.Id == "ccswitch" ? "download" : "install"), label = installed ? "启动应用" : (app.Id == "ccswitch" ? "前往官网下载" : "一键安装") }
        };
        if (app.Managed) actions.Add(new { id = "configure", label = "配置供应商" });
        else actions.Add(new { id = "guide", label = app.Id == "chatgpt" || app.Id == "claude" ? "使用说明" : "接入指南" });
        return new { id = app.Id, title = app.Title, publisher = app.Publisher, description = app.Description, installed, version = installed ? target.Version : "", actions = actions.ToArray() };
      }).ToArray();
    }

    public static string RunAction(string appId, string actionId, string site, string model) {
      App app = Apps.FirstOrDefault(candidate => candidate.Id == appId);
      if (app == null) throw new ArgumentException("未找到该应用。");
      if (actionId == "guide" && !app.Managed) {
        string endpoint = "你的灌木站点地址加 /v1";
        if (!string.IsNullOrWhiteSpace(site)) endpoint = ProviderTemplate.SiteRoot(site) + "/v1";
        string shownModel = string.IsNullOrWhiteSpace(model) ? "站点模型列表中的模型 ID" : ProviderTemplate.ModelId(model);
        return app.Guide.Replace("{endpoint}", endpoint).Replace("{model}", shownModel);
      }
      // Opens the Download URL with the shell's default handler. Disposing the Process releases
      // only the handle.
      if (actionId == "download" || actionId == "install") {
        using (Process.Start(new ProcessStartInfo(app.Download) { UseShellExecute = true })) { }
        return "已打开 " + app.Title + " 官方网站。";
      }
      if (actionId != "open") throw new ArgumentException("该应用不支持此操作。");
      Target target;
      // Rescans here, so a stale list shown earlier cannot launch a removed app.
      if (!InstalledApps().TryGetValue(app.Id, out target)) throw new InvalidOperationException("暂未检测到此应用。请安装后刷新应用列表。");
      ProcessStartInfo start;
      // Packaged apps start as explorer.exe shell:AppsFolder\<id>, because they have no executable
      // path to run.
      if (target.ShellId != null) {
        string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        start = new ProcessStartInfo(explorer, @"shell:AppsFolder\" + target.ShellId) { UseShellExecute = false };
      } else {
        start = new ProcessStartInfo(target.Path) { UseShellExecute = true };
        // The CLI starts in the user profile, while other apps start in their own executable's
        // folder.
        start.WorkingDirectory = app.Id == "codex" ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : Path.GetDirectoryName(target.Path);
      }
      using (Process.Start(start)) { }
      return "已请求启动 " + app.Title + "。";
    }
  }
}
