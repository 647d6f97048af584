/*
 * Places one WebView2 per marketplace platform over a rectangle that the host page in `shell`
 * reports, and keeps each browser state in step with that page. Receive parses the page's JSON
 * messages and dispatches them. Open reads the catalog once, keeps one Scope per owner with a
 * shared environment, and creates a BrowserTab per platform that StartTab initializes. Navigation
 * events change tab status, and SendState reports it back through Post. The fields scope,
 * selected, showing and active are shared state: every async continuation rechecks them through
 * reference comparisons or IsSelection, so results for a browser that is no longer selected are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class MarketplaceBrowser : IDisposable {
    /// <summary>
    /// Longest serialized inspector result that is accepted; the serializer allows 8192 more so
    /// that the envelope wrapping a full snapshot in Post still fits.
    /// </summary>
    private const int SnapshotLimit = 786432;
    /// <summary>
    /// The owner becomes a folder name in the profile path; 64 lowercase hex characters keep it a
    /// single path segment.
    /// </summary>
    private static readonly Regex OwnerFormat = new Regex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Five to twenty-two digits with no leading zero, e.g. "12345" passes and "01234" fails.
    /// </summary>
    private static readonly Regex ProductIdFormat = new Regex("^[1-9][0-9]{4,21}$", RegexOptions.CultureInvariant);
    // ASCII hostnames only.
    private static readonly Regex HostFormat = new Regex("^[a-z0-9](?:[a-z0-9.-]*[a-z0-9])?$", RegexOptions.CultureInvariant);
    private readonly Form window;
    private readonly WebView2 shell;
    /// <summary>
    /// Root folder that holds each owner's profile under "marketplace-profiles".
    /// </summary>
    private readonly string data;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = SnapshotLimit + 8192 };
    /// <summary>
    /// Loaded on the first Open and kept afterwards; if ReadCatalog throws it stays null, so the
    /// next Open tries again.
    /// </summary>
    private Dictionary<string, PlatformPolicy> catalog;
    /// <summary>
    /// State for the current owner; Reset replaces it, and async code compares references to notice
    /// that.
    /// </summary>
    private Scope scope;
    private BrowserTab active;
    /// <summary>
    /// Platform key last requested; it survives Hide so a later bounds message can reopen it.
    /// </summary>
    private string selected;
    /// <summary>
    /// Whether the host page wants the browser visible; SendState and Position do nothing while it
    /// is false.
    /// </summary>
    private bool showing;
    private bool disposed;
    /// <summary>
    /// Rectangle in host-page units; Position scales it to device pixels.
    /// </summary>
    private RectangleF bounds;

    internal MarketplaceBrowser(Form window, WebView2 shell, string data) {
        this.window = window;
        this.shell = shell;
        this.data = data;
        // Resizing and zooming both change the pixel mapping, so the view is placed again.
        window.Resize += (sender, value) => Position();
        shell.ZoomFactorChanged += (sender, value) => Position();
    }

    /// <summary>
    /// One owner's browsers: every tab awaits the same Environment task, so all share one user data
    /// folder, and Tabs is keyed by platform.
    /// </summary>
    private sealed class Scope {
        internal readonly string Owner;
        internal Task<CoreWebView2Environment> Environment;
        internal readonly Dictionary<string, BrowserTab> Tabs = new Dictionary<string, BrowserTab>(StringComparer.Ordinal);
        internal Scope(string owner) { Owner = owner; }
    }

    /// <summary>
    /// Started is set once the home navigation is issued. Navigation holds the id of the latest
    /// allowed top-level navigation. Revision grows on every navigation start and source change, so
    /// ReadProduct can tell that the page moved on.
    /// </summary>
    private sealed class BrowserTab {
        internal readonly PlatformPolicy Policy;
        internal readonly WebView2 View = new WebView2 { Visible = false };
        internal Task Initialize;
        internal bool Started;
        // Updated only on the UI thread.
        internal string Status = "loading";
        internal ulong Navigation;
        internal long Revision;
        internal string Message;
        internal BrowserTab(PlatformPolicy policy) { Policy = policy; }
    }

    /// <summary>
    /// The blocked list is checked before the allowed list, so a blocked subdomain of an allowed
    /// domain is refused.
    /// </summary>
    internal sealed class PlatformPolicy {
        internal readonly string Key;
        internal readonly Uri Home;
        private readonly string[] domains;
        private readonly string[] blocked;
        internal PlatformPolicy(string key, string home, string[] domains, string[] blocked) {
            Key = key;
            Home = new Uri(home, UriKind.Absolute);
            this.domains = domains;
            this.blocked = blocked;
            // Rejects a home address that its own domain rules would refuse.
            if (!Allows(Home.AbsoluteUri)) throw new InvalidDataException("商城首页配置无效。");
        }
        private static bool DomainMatch(string host, string domain) {
            // Matches the domain itself or any subdomain; the leading dot keeps "otherexample.com"
            // from matching "example.com".
            return host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);
        }
        internal bool Allows(string address) {
            Uri uri;
            // Only https on port 443 with no user info and a DNS name passes, so IP literals and
            // loopback are refused.
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort ||
              uri.IsLoopback || uri.UserInfo.Length != 0 || uri.HostNameType != UriHostNameType.Dns) return false;
            // Compares the ASCII form of the host, lowercased and without a trailing dot.
            string host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
            foreach (string denied in blocked) if (DomainMatch(host, denied)) return false;
            foreach (string allowed in domains) if (DomainMatch(host, allowed)) return true;
            return false;
        }
    }

    internal void Receive(string serialized) {
        // Oversized or empty messages and malformed JSON are ignored without a reply.
        if (disposed || string.IsNullOrEmpty(serialized) || serialized.Length > 4096) return;
        Dictionary<string, object> message;
        try { message = json.Deserialize<Dictionary<string, object>>(serialized); }
        catch (ArgumentException) { return; }
        catch (InvalidOperationException) { return; }
        // StringValue yields "" for a missing key, so unknown or absent types fall through the
        // switch.
        switch (StringValue(message, "type")) {
            case "marketplace:open":
                RectangleF value;
                if (ReadBounds(message, out value)) Open(StringValue(message, "owner"), StringValue(message, "platform"), value);
                break;
            case "marketplace:bounds":
                if (ReadBounds(message, out value)) UpdateBounds(value);
                break;
            case "marketplace:hide": Hide(); break;
            case "marketplace:reset": Reset(); break;
            case "marketplace:back":
                // Back, reload and home act only on a visible, initialized browser.
                if (ActiveBrowserReady && active.View.CanGoBack) active.View.GoBack();
                break;
            case "marketplace:reload": if (ActiveBrowserReady) active.View.Reload(); break;
            case "marketplace:home": if (ActiveBrowserReady) active.View.CoreWebView2.Navigate(active.Policy.Home.AbsoluteUri); break;
            case "marketplace:read": ReadProduct(StringValue(message, "requestId")); break;
        }
    }
    private bool ActiveBrowserReady { get { return showing && active != null && active.View.CoreWebView2 != null; } }

    /// <summary>
    /// Bounds are always stored, even with nothing open, so a later Open uses them.
    /// </summary>
    private void UpdateBounds(RectangleF area) {
        bounds = area;
        if (scope == null || selected == null || area.IsEmpty) return;
        bool opening = !showing;
        // Hidden before any tab became active, so the whole open is run again.
        if (opening && active == null) Open(scope.Owner, selected, area);
        else {
            showing = true;
            Position();
            // SendState drops messages while hidden, so the page gets the current state again when
            // the view reappears.
            if (opening && active != null) SendState(active);
        }
    }

    /// <summary>
    /// All four platform keys must be present, each with at least one domain; blockedHosts is
    /// optional. Any gap throws, and Open turns that into an error state.
    /// </summary>
    private Dictionary<string, PlatformPolicy> ReadCatalog() {
        string serialized = File.ReadAllText(DesktopHost.AppFile("marketplace-catalog.json"));
        Dictionary<string, Dictionary<string, object>> configured = json.Deserialize<Dictionary<string, Dictionary<string, object>>>(serialized);
        Dictionary<string, PlatformPolicy> values = new Dictionary<string, PlatformPolicy>(StringComparer.Ordinal);
        foreach (string key in new[] { "pdd", "jd", "taobao", "douyin" }) {
            Dictionary<string, object> entry;
            if (configured == null || !configured.TryGetValue(key, out entry)) throw new InvalidDataException("商城入口配置不完整。");
            string[] domains = HostList(entry, "domains");
            if (domains.Length == 0) throw new InvalidDataException("商城域名配置为空。");
            values.Add(key, new PlatformPolicy(key, StringValue(entry, "home"), domains, HostList(entry, "blockedHosts")));
        }
        return values;
    }

    private static string[] HostList(Dictionary<string, object> entry, string key) {
        object value;
        // A missing key means an empty list; a value that is not a list is an error.
        if (!entry.TryGetValue(key, out value)) return new string[0];
        System.Collections.IList values = value as System.Collections.IList;
        if (values == null) throw new InvalidDataException("商城域名配置无效。");
        List<string> hosts = new List<string>();
        foreach (object item in values) {
            string host = item as string;
            // Each entry must be a lowercase ASCII host of at most 253 characters containing a
            // dot.
            if (host == null || host.Length > 253 || !HostFormat.IsMatch(host) || host.IndexOf('.') < 0 || Uri.CheckHostName(host) != UriHostNameType.Dns) throw new InvalidDataException("商城域名配置无效。");
            hosts.Add(host);
        }
        return hosts.ToArray();
    }

    // Concurrent launch/resize messages may yield here; only the Scope still
    // selected by the latest UI state may hide or show this long-lived WebView.
    private async void Open(string owner, string platform, RectangleF area) {
        // Invalid owners and unknown platforms get no reply.
        if (!OwnerFormat.IsMatch(owner) ||
          (platform != "pdd" && platform != "jd" && platform != "taobao" && platform != "douyin")) return;
        // A different owner discards every tab of the previous owner.
        if (scope != null && scope.Owner != owner) Reset();
        if (scope == null) scope = new Scope(owner);
        // Captured so the checks after each await can tell whether Reset or another owner replaced
        // the scope.
        Scope current = scope;
        selected = platform;
        bounds = area;
        showing = true;
        BrowserTab tab = null;
        try {
            // The previous tab is hidden before any awaiting, so it never shows over the new
            // selection.
            if (active != null) active.View.Visible = false;
            active = null;
            if (catalog == null) catalog = ReadCatalog();
            if (!current.Tabs.TryGetValue(platform, out tab)) {
                tab = new BrowserTab(catalog[platform]);
                current.Tabs.Add(platform, tab);
                tab.Initialize = StartTab(current, tab);
            }
            // A started tab gets its real status from SendState(tab) below; only a tab still
            // starting is reported as loading.
            if (!tab.Initialize.IsCompleted || !tab.Started) SendState(platform, "loading", false, false, null);
            await tab.Initialize;
            // Another Open, Hide or Reset may have run during the await.
            if (!IsSelection(current, platform)) return;
            active = tab;
            Position();
            if (!tab.Started) {
                // Mark only after the accepted Navigate call, before
                // any continuation that may yield to a hide/resize message.
                tab.View.CoreWebView2.Navigate(tab.Policy.Home.AbsoluteUri);
                tab.Started = true;
            }
            SendState(tab);
        } catch (Exception) {
            // A failed start may be retried; do not leave its unused
            // window cached.
            if (tab != null && !tab.Started) {
                current.Tabs.Remove(platform);
                tab.View.Dispose();
                if (ReferenceEquals(active, tab)) active = null;
            }
            // A faulted environment task is cleared so the next StartTab creates a new one instead
            // of awaiting the same failure again.
            if (current.Environment != null && current.Environment.IsFaulted) current.Environment = null;
            // The error is reported only if the user still has this platform selected.
            if (IsSelection(current, platform)) SendState(platform, "error", false, false, "无法打开商城页面，请重新选择商城后重试。");
        }
    }

    /// <summary>
    /// Each owner has one profile folder, and each platform's ProfileName inside it keeps cookies
    /// apart per platform.
    /// </summary>
    private async Task StartTab(Scope current, BrowserTab tab) {
        string profile = Path.Combine(data, "marketplace-profiles", current.Owner);
        if (current.Environment == null)
            current.Environment = CoreWebView2Environment.CreateAsync(null, profile, null);
        CoreWebView2Environment environment = await current.Environment;
        // Stops if the owner's scope was replaced while the environment was being created.
        if (disposed || !ReferenceEquals(scope, current)) return;
        // The view is a child of the form, sitting beside the shell rather than inside it, which
        // is why Position adds the shell's offset.
        window.Controls.Add(tab.View);
        CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
        options.ProfileName = tab.Policy.Key;
        await tab.View.EnsureCoreWebView2Async(environment, options);
        if (disposed || !ReferenceEquals(scope, current)) return;
        CoreWebView2 web = tab.View.CoreWebView2;
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.AreHostObjectsAllowed = false;
        web.Settings.IsStatusBarEnabled = false;
        // With web messages off, marketplace pages cannot post to this app.
        web.Settings.IsWebMessageEnabled = false;
        web.Settings.AreBrowserAcceleratorKeysEnabled = false;
        web.Settings.IsGeneralAutofillEnabled = false;
        web.Settings.IsPasswordAutosaveEnabled = false;
        // Every permission is denied and nothing is saved in the profile.
        web.PermissionRequested += (sender, permission) => {
            permission.SavesInProfile = false;
            permission.State = CoreWebView2PermissionState.Deny;
        };
        web.DownloadStarting += (sender, download) => {
            download.Cancel = true;
            download.Handled = true;
        };
        web.LaunchingExternalUriScheme += (sender, request) => request.Cancel = true;
        // Every top-level start increases Revision; an allowed one becomes the tracked navigation,
        // and any other is canceled with an error status.
        web.NavigationStarting += (sender, request) => {
            tab.Revision++;
            if (tab.Policy.Allows(request.Uri)) {
                tab.Navigation = request.NavigationId;
                tab.Status = "loading";
                tab.Message = null;
            } else {
                request.Cancel = true;
                tab.Status = "error";
                tab.Message = "该链接不属于当前商城，可返回或回到商城首页。";
            }
            SendState(tab);
        };
        // Subframes are not limited to the shop domains, only to https, about, blob and data
        // addresses that are not loopback.
        web.FrameNavigationStarting += (sender, request) => {
            Uri uri;
            if (!Uri.TryCreate(request.Uri, UriKind.Absolute, out uri) || uri.IsLoopback || (
              uri.Scheme != "https" && uri.Scheme != "about" && uri.Scheme != "blob" && uri.Scheme != "data")) request.Cancel = true;
        };
        // No new window ever opens; allowed popups load in this view once the handler has
        // returned, if the scope is still current.
        web.NewWindowRequested += (sender, request) => {
            request.Handled = true;
            if (tab.Policy.Allows(request.Uri)) {
                // Open allowed popups in this tab instead.
                string destination = request.Uri;
                window.BeginInvoke(new Action(() => {
                    if (!disposed && ReferenceEquals(scope, current)) web.Navigate(destination);
                }));
                return;
            }
            tab.Status = "error";
            tab.Message = "该链接不属于当前商城，可返回或回到商城首页。";
            SendState(tab);
        };
        web.NavigationCompleted += (sender, result) => {
            // Completions of other navigations, including canceled ones whose ids were never
            // recorded, are ignored.
            if (tab.Navigation != result.NavigationId) return;
            // An HTTP status of 400 or more counts as an error even when the load succeeded.
            if (!result.IsSuccess || result.HttpStatusCode >= 400) {
                tab.Status = "error";
                tab.Message = "商城页面暂时无法打开，可刷新或回到商城首页。";
            } else { tab.Status = "ready"; tab.Message = null; }
            SendState(tab);
        };
        // Also increases Revision for same-document changes, which raise SourceChanged without
        // NavigationStarting.
        web.SourceChanged += (sender, changed) => {
            tab.Revision++;
            SendState(tab);
        };
        web.HistoryChanged += (sender, changed) => SendState(tab);
    }

    // Public PDD IDs contain only decimal digits; no redirect is followed.
    internal static string ProductId(Uri uri) {
        // Accepts only one fixed host over https on the default port, with no user info, and one
        // of three paths.
        if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != "https" || uri.IdnHost != "mobile.yangkeduo.com" ||
          !uri.IsDefaultPort || uri.UserInfo.Length != 0 || (uri.AbsolutePath != "/goods.html" && uri.AbsolutePath != "/goods1.html" && uri.AbsolutePath != "/goods2.html")) return null;
        string[] values = HttpUtility.ParseQueryString(uri.Query).GetValues("goods_id");
        // Exactly one goods_id is required, e.g. "?goods_id=1&goods_id=2" yields null.
        if (values == null || values.Length != 1 || !ProductIdFormat.IsMatch(values[0])) return null;
        return values[0];
    }

    // The product id is serialized so that it is parsed as data, not
    // executed as script.
    private async void ReadProduct(string requestId) {
        Guid id;
        // Without a hyphenated GUID the reply could not be matched to the request, so nothing is
        // posted.
        if (!Guid.TryParseExact(requestId, "D", out id)) return;
        BrowserTab tab = active;
        // The source at request time is kept to compare after the script runs.
        Uri origin = tab == null ? null : tab.View.Source;
        string productId = tab != null && ActiveBrowserReady && tab.Policy.Key == "pdd" &&
          tab.Status == "ready" ? ProductId(origin) : null;
        if (productId == null) {
            ProductFailure(requestId, "请先进入拼多多商品详情页。");
            return;
        }
        Scope current = scope;
        // The revision before the script runs; any navigation or source change while awaiting
        // alters it.
        long revision = tab.Revision;
        try {
            string source = File.ReadAllText(DesktopHost.AppFile("product-media-inspector.mjs")).Trim();
            // The inspector is read fresh on each request and must be short and start with the
            // expected export.
            if (source.Length > 131072 || !source.StartsWith("export function inspectProduct(", StringComparison.Ordinal)) throw new InvalidDataException();
            // The inspector is a module export. ExecuteScriptAsync runs classic
            // script, so evaluate only its equivalent function body.
            string serializedId = json.Serialize(productId);
            // E.g. "export function inspectProduct(id) {…}" becomes "(function inspectProduct(id)
            // {…})(\"12345\")".
            string expression = "(" + source.Substring("export ".Length) + ")(" + serializedId + ")";
            string serialized = await tab.View.CoreWebView2.ExecuteScriptAsync(expression);
            // If the user switched away, nothing is posted at all.
            if (!IsSelection(current, "pdd") || !ReferenceEquals(active, tab)) return;
            if (tab.Revision != revision || tab.View.Source != origin) {
                ProductFailure(requestId, "商品页面已切换，请在当前商品页重新读取。");
                return;
            }
            // ExecuteScriptAsync returns JSON text; an empty or oversized result counts as a
            // failure.
            if (string.IsNullOrEmpty(serialized) || serialized.Length > SnapshotLimit) throw new InvalidDataException();
            // A JavaScript result that is not an object is rejected.
            Dictionary<string, object> snapshot = json.Deserialize<Dictionary<string, object>>(serialized);
            if (snapshot == null) throw new InvalidDataException();
            // The url is the address that was checked before the script ran.
            Post(new { type = "marketplace:product", requestId = requestId, url = origin.AbsoluteUri, snapshot = snapshot });
        } catch (Exception) {
            // Any failure, including a missing or invalid inspector file, gets one generic reply
            // while the pdd browser is still selected.
            if (IsSelection(current, "pdd")) ProductFailure(requestId, "暂时无法读取当前商品素材，请刷新商品页后重试。");
        }
    }

    private void ProductFailure(string requestId, string message) {
        Post(new { type = "marketplace:product", requestId = requestId, message = message });
    }

    // The user may switch browsers while a read is pending. Its result only
    // counts while its own browser remains selected.
    private bool IsSelection(Scope current, string platform) {
        return !disposed && showing && ReferenceEquals(scope, current) && selected == platform;
    }

    /// <summary>
    /// Reports only the visible active tab; canReadProduct is recomputed from the current source.
    /// </summary>
    private void SendState(BrowserTab tab) {
        if (disposed || !showing || !ReferenceEquals(active, tab) || tab.View.CoreWebView2 == null) return;
        bool canRead = tab.Policy.Key == "pdd" && tab.Status == "ready" && ProductId(tab.View.Source) != null;
        SendState(tab.Policy.Key, tab.Status, tab.View.CanGoBack, canRead, tab.Message);
    }

    private void SendState(string platform, string status, bool canGoBack, bool canReadProduct, string message) {
        Post(new {
            type = "marketplace:state",
            platform = platform,
            status = status,
            canGoBack = canGoBack,
            canReadProduct = canReadProduct,
            message = message,
        });
    }

    private void Post(object value) {
        // Nothing is sent before the host page's WebView is initialized.
        if (disposed || shell.CoreWebView2 == null) return;
        try { shell.CoreWebView2.PostWebMessageAsJson(json.Serialize(value)); }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    private void Position() {
        // Nothing is placed until a tab is active.
        if (active == null) return;
        WebView2 view = active.View;
        // Never leave the browser painted while the window is minimized.
        if (!showing || window.WindowState == FormWindowState.Minimized) {
            view.Visible = false;
            return;
        }
        // E.g. zoom 1.25 at 144 DPI gives 1.875; left 10.3 becomes ceil(19.3125)=20 and right
        // 100.5 becomes floor(188.4375)=188, rounding inward so the view stays inside the reported
        // area.
        double scale = shell.ZoomFactor * shell.DeviceDpi / 96.0;
        var physical = Rectangle.FromLTRB(
            (int)Math.Ceiling(bounds.Left * scale),
            (int)Math.Ceiling(bounds.Top * scale),
            (int)Math.Floor(bounds.Right * scale),
            (int)Math.Floor(bounds.Bottom * scale));
        // Clipped to the host view; an area lying wholly outside it hides the browser.
        physical.Intersect(shell.ClientRectangle);
        if (physical.Width <= 0 || physical.Height <= 0) { view.Visible = false; return; }
        view.Bounds = new Rectangle(shell.Left + physical.Left, shell.Top + physical.Top, physical.Width, physical.Height);
        // Raised so that it paints above the sibling host view.
        view.BringToFront();
        view.Visible = true;
    }

    private static bool ReadBounds(Dictionary<string, object> message, out RectangleF bounds) {
        bounds = RectangleF.Empty;
        object value;
        Dictionary<string, object> raw = message.TryGetValue("bounds", out value) ? value as Dictionary<string, object> : null;
        double x, y, width, height;
        // Every coordinate must be a number and the size must not be negative.
        if (raw == null || !ReadNumber(raw, "x", out x) || !ReadNumber(raw, "y", out y) ||
          !ReadNumber(raw, "width", out width) || !ReadNumber(raw, "height", out height) ||
          width < 0 || height < 0) return false;
        bounds = new RectangleF((float)x, (float)y, (float)width, (float)height);
        return true;
    }

    private static bool ReadNumber(Dictionary<string, object> values, string name, out double result) {
        result = 0;
        object value;
        // The serializer turns JSON numbers into int, long, decimal or double, so strings and
        // other values are rejected.
        if (!values.TryGetValue(name, out value) || !(value is int || value is decimal || value is double || value is long)) return false;
        result = Convert.ToDouble(value);
        // NaN is rejected, and the ±32768 limit also rules out infinities.
        return !double.IsNaN(result) && Math.Abs(result) <= 32768;
    }
    private static string StringValue(Dictionary<string, object> values, string key) {
        // A missing key or a value that is not a string yields "".
        object value; return values != null && values.TryGetValue(key, out value) ? value as string ?? "" : "";
    }

    private void Hide() {
        showing = false;
        // Cookies and browsing history survive a temporary platform switch.
        if (active != null) active.View.Visible = false;
    }

    /// <summary>
    /// The scope and its environment are dropped and every tab is disposed; the catalog is kept for
    /// the next owner.
    /// </summary>
    internal void Reset() {
        Hide();
        active = null;
        selected = null;
        Scope previous = scope;
        scope = null;
        if (previous != null) foreach (BrowserTab tab in previous.Tabs.Values) tab.View.Dispose();
    }

    /// <summary>
    /// Handlers and pending continuations check disposed, so later events do nothing.
    /// </summary>
    public void Dispose() { Reset(); disposed = true; }
}
