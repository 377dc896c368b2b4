// Stand-in for the WebView2 control and runtime (package Microsoft.Web.WebView2), which exist only on
// Windows. It has only the members that src/ calls, and hands them on to Debian's Chromium, run headless
// and driven over its DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        internal string BrowserPath { get; private set; }

        /// <summary>
        /// Fails, as the real one does with no runtime installed, when there is no chromium in the
        /// folder given, else in WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, else in /usr/bin.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // userDataFolder and options are ignored: the profile is always a fresh temporary
            // folder that Close deletes, while the real runtime keeps its data in userDataFolder
            // from run to run.
            string folder = browserExecutableFolder
                ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? "/usr/bin";
            string path = Path.Combine(folder, "chromium");
            if (!File.Exists(path))
                throw new FileNotFoundException("No browser was found.", path);
            return Task.FromResult(new CoreWebView2Environment { BrowserPath = path });
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
        /// <summary>
        /// Handled is never read in this stub, whereas in the real control setting it to true hides
        /// the default download dialog.
        /// </summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _owner;
        private readonly SynchronizationContext _ui;
        private readonly string _profile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _downloadFolder;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _calls
            = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private readonly ConcurrentDictionary<string, CoreWebView2DownloadStartingEventArgs> _downloads
            = new ConcurrentDictionary<string, CoreWebView2DownloadStartingEventArgs>();
        private Process _browser;
        private int _lastId;
        private string _mainFrameId;

        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        internal CoreWebView2(WinForms.WebView2 owner)
        {
            _owner = owner;
            _downloadFolder = Path.Combine(_profile, "downloads");
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        internal async Task StartAsync(CoreWebView2Environment environment)
        {
            var info = new ProcessStartInfo(environment.BrowserPath,
                "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking"
                + " --disable-component-update --disable-sync --disable-quic --remote-debugging-port=0"
                + " \"--user-data-dir=" + _profile + "\" --window-size=" + _owner.Width + "," + _owner.Height
                + " " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            var address = new TaskCompletionSource<string>();
            _browser = Process.Start(info);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Close();
            _browser.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null)
                    address.TrySetException(new InvalidOperationException("The browser ended."));
                else if (e.Data.StartsWith("DevTools listening on "))
                    address.TrySetResult(e.Data.Substring("DevTools listening on ".Length));
            };
            _browser.BeginErrorReadLine();

            string list = await new WebClient().DownloadStringTaskAsync(
                "http://" + new Uri(await address.Task).Authority + "/json/list");
            JToken page = JArray.Parse(list).First(t => (string)t["type"] == "page");
            await _socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None);
            Task receiving = ReceiveAsync();
            await CallAsync("Page.enable");
            await CallAsync("Page.setDownloadBehavior",
                new { behavior = "allowAndName", downloadPath = _downloadFolder });
        }

        internal void Close()
        {
            try
            {
                _browser.Kill();
                _browser.WaitForExit(5000);
                Directory.Delete(_profile, true);
            }
            catch { /* already ended */ }
        }

        public void Navigate(string uri)
        {
            Task navigating = CallAsync("Page.navigate", new { url = uri });
        }

        /// <summary>
        /// The script's result as JSON, "null" where it is undefined.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            JObject result = await CallAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            JToken value = result["result"]["value"];
            return value == null ? "null" : value.ToString(Formatting.None);
        }

        internal async Task ClickAsync(int x, int y)
        {
            foreach (string type in new[] { "mousePressed", "mouseReleased" })
            {
                await CallAsync("Input.dispatchMouseEvent", new { type, x, y, button = "left", clickCount = 1 });
            }
            await Task.Delay(500);
            await ShowScreenshotAsync();
        }

        private async Task ShowScreenshotAsync()
        {
            JObject shot = await CallAsync("Page.captureScreenshot");
            _owner.BackgroundImage = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)shot["data"])));
        }

        private async Task<JObject> CallAsync(string method, object parameters = null)
        {
            int id = Interlocked.Increment(ref _lastId);
            var call = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _calls[id] = call;
            var message = new JObject { ["id"] = id, ["method"] = method, ["params"] = JObject.FromObject(parameters ?? new object()) };
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            await _sending.WaitAsync();
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sending.Release();
            }
            return await call.Task;
        }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult received = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, received.Count);
                    if (!received.EndOfMessage) continue;
                    JObject json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    TaskCompletionSource<JObject> call;
                    if (json["id"] != null && _calls.TryRemove((int)json["id"], out call))
                    {
                        if (json["error"] != null)
                            call.SetException(new InvalidOperationException((string)json["error"]["message"]));
                        else
                            call.SetResult((JObject)json["result"]);
                    }
                    else if (json["method"] != null)
                    {
                        _ui.Post(_ => OnEvent((string)json["method"], (JObject)json["params"]), null);
                    }
                }
            }
            catch { /* the browser ended */ }
        }

        private async void OnEvent(string method, JObject args)
        {
            try
            {
                switch (method)
                {
                    case "Page.frameNavigated":
                        if (args["frame"]["parentId"] != null) return;
                        _mainFrameId = (string)args["frame"]["id"];
                        Source = (string)args["frame"]["url"] + (string)args["frame"]["urlFragment"];
                        break;
                    case "Page.navigatedWithinDocument":
                        if ((string)args["frameId"] == _mainFrameId) Source = (string)args["url"];
                        break;
                    case "Page.loadEventFired":
                        _owner.OnNavigationCompleted(!Source.StartsWith("chrome-error:"));
                        await ShowScreenshotAsync();
                        break;
                    case "Page.downloadWillBegin":
                        var download = new CoreWebView2DownloadStartingEventArgs
                        {
                            ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                "Downloads", (string)args["suggestedFilename"])
                        };
                        _downloads[(string)args["guid"]] = download;
                        DownloadStarting?.Invoke(this, download);
                        break;
                    case "Page.downloadProgress":
                        CoreWebView2DownloadStartingEventArgs done;
                        if ((string)args["state"] == "completed" && _downloads.TryRemove((string)args["guid"], out done))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(done.ResultFilePath));
                            File.Move(Path.Combine(_downloadFolder, (string)args["guid"]), done.ResultFilePath);
                        }
                        break;
                }
            }
            catch { /* the browser ended */ }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// The control shows a screenshot of the page and passes clicks on it to the page.
    /// </summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public WebView2()
        {
            BackgroundImageLayout = ImageLayout.None;
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // A second call returns at once whatever environment it gets, while the real control
            // throws when the environment differs; a null environment fails in StartAsync, where
            // the real control would make a default one.
            if (CoreWebView2 != null) return;
            var core = new CoreWebView2(this);
            await core.StartAsync(environment);
            CoreWebView2 = core;
        }

        internal void OnNavigationCompleted(bool isSuccess)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = isSuccess });
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (CoreWebView2 != null)
            {
                // Any button arrives at the page as a left click, and keys, wheel and moves are
                // not passed on at all, unlike the real control, which gets all input.
                Task clicking = CoreWebView2.ClickAsync(e.X, e.Y);
            }
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
