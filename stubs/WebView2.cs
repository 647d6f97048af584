/*
 * Stand-in for the WebView2 runtime, a renderer that does not run under Mono. DesktopHost is built
 * against it where WebView2 can't run (not Windows), and it holds only the members that
 * DesktopHost.cs and MarketplaceBrowser.cs call. It loads and renders nothing: a view paints its
 * current address, a navigation that is not cancelled always succeeds, and scripts answer "null".
 * What the panel page would post reaches the first page that loads with web messages enabled on
 * standard input, one JSON message a line; what is posted to the page goes to standard output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public sealed class CoreWebView2Environment {
        /// <summary>
        /// Ignores the browser folder and the options, and only creates the user data folder.
        /// WebView2 uses these to find and configure its runtime, and fails where no runtime is
        /// installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null) {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }
    }

    public sealed class CoreWebView2ControllerOptions { public string ProfileName { get; set; } }

    public sealed class CoreWebView2Settings {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public ulong NavigationId { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public ulong NavigationId { get; internal set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public bool SavesInProfile { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public sealed class CoreWebView2 {
        static ulong lastNavigation;
        static int listening;
        readonly Control view;
        readonly List<string> history = new List<string>();
        int current = -1;
        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get { return current < 0 ? "about:blank" : history[current]; } }
        internal bool CanGoBack { get { return current > 0; } }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 67 // Only a loaded page raises these.
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
#pragma warning restore 67

        /// <summary>
        /// Raises NavigationStarting and NavigationCompleted before returning, and every navigation
        /// that is not cancelled succeeds. In WebView2, Navigate returns first and the events
        /// follow as the page loads.
        /// </summary>
        public void Navigate(string uri) { Load(uri, current + 1); }
        internal void GoBack() { if (CanGoBack) Load(history[current - 1], current - 1); }
        internal void Reload() { if (current >= 0) Load(history[current], current); }

        // A new entry (index past the current one) drops the forward history.
        void Load(string uri, int index) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = ++lastNavigation };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            bool moved = index != current;
            if (index > current) {
                history.RemoveRange(index, history.Count - index);
                history.Add(uri);
            }
            current = index;
            view.Invalidate();
            if (moved) {
                SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
                HistoryChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true, HttpStatusCode = 200, NavigationId = starting.NavigationId });
            if (Settings.IsWebMessageEnabled && Interlocked.Exchange(ref listening, 1) == 0) new Thread(Listen) { IsBackground = true }.Start();
        }

        // Each line of standard input is raised on the window's thread as a message from this page.
        void Listen() {
            try {
                string line;
                while ((line = Console.In.ReadLine()) != null) {
                    string message = line;
                    view.BeginInvoke(new Action(() => {
                        if (Settings.IsWebMessageEnabled) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = message });
                    }));
                }
            } catch (InvalidOperationException) {
                // The view is gone; nothing is left to receive messages.
            }
        }

        /// <summary>
        /// Writes the message to standard output instead of posting it to a page.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { Console.Out.WriteLine(webMessageAsJson); }

        /// <summary>
        /// Always answers "null" without running the script, unlike WebView2, which returns the
        /// script's result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
            using (var image = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height))) {
                view.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                image.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Ignores the environment and the controller options, and completes at once.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public Uri Source {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
            // Before initialization this throws NullReferenceException, whereas WebView2's Source
            // setter starts initialization itself.
            set { CoreWebView2.Navigate(value.AbsoluteUri); }
        }
        public bool CanGoBack { get { return CoreWebView2 != null && CoreWebView2.CanGoBack; } }
        public void GoBack() { CoreWebView2?.GoBack(); }
        public void Reload() { CoreWebView2?.Reload(); }

        /// <summary>
        /// Fixed at 1 and has no setter, while WebView2's zoom factor can be set.
        /// </summary>
        public double ZoomFactor { get { return 1; } }
#pragma warning disable 67 // The zoom never changes here.
        public event EventHandler<EventArgs> ZoomFactorChanged;
#pragma warning restore 67

        // Mono's Control has no DeviceDpi.
        public new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)graphics.DpiX; } }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.Gray, ButtonBorderStyle.Solid);
            if (CoreWebView2 != null) TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, ClientRectangle, ForeColor);
        }
    }
}
