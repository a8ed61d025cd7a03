// Stand-in for the WebView2 runtime off Windows, where Microsoft's Edge WebView2 runtime can't load.
// It serves the page on 127.0.0.1 and shows it in Debian's chromium; the page's chrome.webview
// bridge is carried over HTTP (posts to the host, a long poll for what the host posts).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public sealed class CoreWebView2Environment {
    internal string UserDataFolder;
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
      // The browser folder is ignored, whereas WebView2 looks for its runtime there; only the user
      // data folder is kept.
      return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }
  }

  public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
    public string WebMessageAsJson { get; private set; }
  }

  public sealed class CoreWebView2 {
    private const string Bridge = "<script>(function(){var ls=[];window.chrome=window.chrome||{};"
      + "chrome.webview={postMessage:function(o){fetch('/post',{method:'POST',body:JSON.stringify(o)});},"
      + "addEventListener:function(t,f){if(t==='message')ls.push(f);}};"
      + "function poll(){fetch('/poll').then(function(r){return r.json();}).then(function(a){"
      + "a.forEach(function(m){ls.forEach(function(f){f({data:m});});});poll();},function(){setTimeout(poll,1000);});}"
      + "poll();})();</script>";
    private readonly Control owner;
    private readonly string dataFolder;
    private readonly HttpListener listener = new HttpListener();
    private readonly BlockingCollection<string> outbox = new BlockingCollection<string>();
    private string html = "";
    private Process browser;
    internal readonly string Address;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    internal CoreWebView2(Control owner, string dataFolder) {
      this.owner = owner;
      this.dataFolder = string.IsNullOrEmpty(dataFolder) ? Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N")) : dataFolder;
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
      Address = "http://127.0.0.1:" + port + "/";
      listener.Prefixes.Add(Address);
      listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
      AppDomain.CurrentDomain.ProcessExit += (s, e) => Close();
    }

    public void NavigateToString(string htmlContent) {
      // WebView2 navigates the control to the string on every call. Here only the first call opens
      // a window; later calls swap the served page without reloading it, and each page gets a
      // bridge script that WebView2 would not add.
      html = htmlContent.Contains("<head>") ? htmlContent.Replace("<head>", "<head>" + Bridge) : Bridge + htmlContent;
      if (browser != null) return;
      Directory.CreateDirectory(dataFolder);
      string extra = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
      browser = Process.Start(new ProcessStartInfo("chromium", "--app=" + Address + " --user-data-dir=\"" + dataFolder + "\""
        + " --no-first-run --no-sandbox --disable-background-networking --disable-component-update --disable-sync " + extra) { UseShellExecute = false });
    }

    public void PostWebMessageAsJson(string webMessageAsJson) { outbox.Add(webMessageAsJson); }

    internal void Close() {
      try { if (browser != null && !browser.HasExited) browser.Kill(); } catch (InvalidOperationException) { }
      try { listener.Close(); } catch (ObjectDisposedException) { }
    }

    private void Serve() {
      while (listener.IsListening) {
        HttpListenerContext context;
        try { context = listener.GetContext(); } catch (Exception) { return; }
        ThreadPool.QueueUserWorkItem(_ => Answer(context));
      }
    }

    private void Answer(HttpListenerContext context) {
      string path = context.Request.Url.AbsolutePath, body = "", type = "application/json";
      try {
        if (path == "/post") {
          string message; using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) message = reader.ReadToEnd();
          owner.BeginInvoke((Action)(() => { var handler = WebMessageReceived; if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(message)); }));
          body = "{}";
        } else if (path == "/poll") {
          // The poll waits up to 25 seconds for the first message, then takes all that are queued.
          string first; var taken = new System.Collections.Generic.List<string>();
          if (outbox.TryTake(out first, 25000)) { taken.Add(first); while (outbox.TryTake(out first)) taken.Add(first); }
          body = "[" + string.Join(",", taken) + "]";
        } else if (path == "/") { body = html; type = "text/html; charset=utf-8"; }
        else context.Response.StatusCode = 404;
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentType = type;
        context.Response.Headers["Cache-Control"] = "no-store";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
      } catch (Exception) { context.Response.Abort(); }
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
      // This completes at once and never shows the page inside the control, whereas WebView2
      // initializes asynchronously and renders within the control.
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment == null ? null : environment.UserDataFolder);
      return Task.FromResult(0);
    }

    protected override void Dispose(bool disposing) {
      if (disposing && CoreWebView2 != null) CoreWebView2.Close();
      base.Dispose(disposing);
    }
  }
}
