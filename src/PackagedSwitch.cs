/*
 * Starts the cc-switch.exe found next to this program, optionally passing a link as one quoted
 * argument. Before passing a link, it refuses to start if a cc-switch process from a different
 * file runs in the current session.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ObteRel {
  internal static class PackagedSwitch {
    public static void Launch(string link) {
      string root = AppDomain.CurrentDomain.BaseDirectory, exe = Path.Combine(root, "cc-switch.exe");
      if (!File.Exists(exe)) throw new FileNotFoundException("未找到 CC Switch 程序。请重新安装灌木 CC Switch。");
      if (link != null) CheckRunningCopy(exe);
      var start = new ProcessStartInfo(exe) { WorkingDirectory = root, UseShellExecute = false, Arguments = link == null ? "" : "\"" + link + "\"" };
      using (Process.Start(start)) { }
    }

    private static void CheckRunningCopy(string packagedPath) {
      int session;
      using (Process current = Process.GetCurrentProcess()) session = current.SessionId;
      foreach (Process process in Process.GetProcessesByName("cc-switch")) using (process) {
        try {
          // A process that has exited is skipped. When MainModule cannot be read, the process
          // counts as another copy.
          if (process.SessionId != session || string.Equals(process.MainModule.FileName, packagedPath, StringComparison.OrdinalIgnoreCase)) continue;
        } catch (InvalidOperationException) { continue; } catch (System.ComponentModel.Win32Exception) { }
        throw new InvalidOperationException("另一个 CC Switch 正在运行。请通过系统托盘菜单退出它，再次点击导入。");
      }
    }
  }
}
