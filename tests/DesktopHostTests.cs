/*
 * DesktopHostTests runs DesktopHost.exe as a child of a process it can kill, to check that the
 * host exits with its parent. It also builds a DesktopHost in-process through its single
 * non-public constructor (panel address, data folder, parent process id) and calls its private
 * Start handler. It tests the static PlatformPolicy.Allows and ProductId rules directly.
 * MarketplaceBrowserTests places a shell WebView2 on a form and feeds panel messages to
 * MarketplaceBrowser.Receive. It reads the answers back from Console.Out, which it redirects
 * because the view's PostWebMessageAsJson writes there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class DesktopHostTests {
  /// <summary>
  /// Single() throws unless there is exactly one non-public instance constructor, so adding an
  /// overload breaks every test here.
  /// </summary>
  static readonly ConstructorInfo Constructor = typeof(DesktopHost).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();

  static object Field(DesktopHost host, string name) { return typeof(DesktopHost).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host); }

  [Fact]
  public void TheHostShowsThePanelAndClosesWhenItsParentIsGone() {
    string data = Run.TemporaryFolder(), page = Path.Combine(data, "page.json");
    // The sleep process is the parent whose id the host is given, and killing it must end the
    // host.
    using (Process parent = Process.Start("sleep", "60")) {
      var start = new ProcessStartInfo(Run.Path("DesktopHost.exe"), "http://127.0.0.1:8080/ \"" + data + "\" " + parent.Id) { UseShellExecute = false };
      start.EnvironmentVariables["WDHH_DESKTOP_TEST_FILE"] = page;
      using (Process host = Process.Start(start)) {
        // Polls every 100 ms for up to 300 tries, about 30 seconds, until the host has written the
        // page's .png beside the file named in the environment variable.
        for (int wait = 0; wait < 300 && !File.Exists(page + ".png"); wait++) System.Threading.Thread.Sleep(100);
        Assert.True(File.Exists(page));
        Assert.False(host.HasExited);
        parent.Kill();
        // The host must notice its parent's exit and close within ten seconds.
        Assert.True(host.WaitForExit(10000));
      }
    }
  }

  [Fact]
  public void ThePanelKeepsToItsRootPageAndEachPanelNavigationResetsTheMarketplace() {
    string data = Run.TemporaryFolder();
    // The test process's own id is passed as the parent, so the host never sees its parent exit
    // during the test.
    var host = (DesktopHost)Constructor.Invoke(new object[] { new Uri("http://127.0.0.1:8080/"), data, Process.GetCurrentProcess().Id });
    try {
      host.Show();
      // Start has an event handler's signature, so it is invoked with the host as sender and empty
      // arguments.
      typeof(DesktopHost).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, new object[] { host, EventArgs.Empty });
      var shell = (WebView2)Field(host, "shell");
      ((MarketplaceBrowser)Field(host, "marketplace")).Receive(MarketplaceBrowserTests.Open(MarketplaceBrowserTests.Owner, "pdd"));
      WebView2 marketplace = host.Controls.OfType<WebView2>().Single(view => view != shell);
      // A path other than the root must be refused, leaving the shell at the root and the
      // marketplace view alive.
      shell.CoreWebView2.Navigate("http://127.0.0.1:8080/panel");
      Assert.Equal(new Uri("http://127.0.0.1:8080/"), shell.Source);
      Assert.False(marketplace.IsDisposed);
      // The root with a query is accepted, and that panel navigation disposes the open marketplace
      // view.
      shell.CoreWebView2.Navigate("http://127.0.0.1:8080/?tab=2");
      Assert.Equal(new Uri("http://127.0.0.1:8080/?tab=2"), shell.Source);
      Assert.True(marketplace.IsDisposed);
    } finally { host.Dispose(); }
  }

  [Theory]
  [InlineData("https://127.0.0.1/")]
  [InlineData("http://localhost/")]
  [InlineData("http://user@127.0.0.1/")]
  [InlineData("http://127.0.0.1/panel")]
  public void TheHostRefusesAPanelAddressThatIsNotTheLoopbackRoot(string address) {
    // Constructor.Invoke wraps the constructor's exception, so the message is read from
    // InnerException. The cases cover scheme, host name, user info and path.
    var error = Assert.Throws<TargetInvocationException>(() => Constructor.Invoke(new object[] { new Uri(address), Run.TemporaryFolder(), 1 }));
    Assert.Equal("软件服务地址无效。", error.InnerException.Message);
  }

  [Fact]
  public void APolicyRefusesBlockedAndForeignAddresses() {
    // The arguments are the platform, its home address, the allowed domains and the blocked
    // domains. A domain matches itself and its subdomains at any depth, but not a name that merely
    // ends in the same letters. Only https on the default port, with a domain host and no user
    // info, passes.
    var policy = new MarketplaceBrowser.PlatformPolicy("pdd", "https://mobile.yangkeduo.com/", new[] { "yangkeduo.com" }, new[] { "blocked.yangkeduo.com" });
    Assert.True(policy.Allows("https://mobile.yangkeduo.com/goods.html"));
    Assert.True(policy.Allows("https://a.b.yangkeduo.com/"));
    Assert.False(policy.Allows("https://notyangkeduo.com/"));
    Assert.False(policy.Allows("https://blocked.yangkeduo.com/"));
    Assert.False(policy.Allows("https://x.blocked.yangkeduo.com/"));
    Assert.False(policy.Allows("http://mobile.yangkeduo.com/"));
    Assert.False(policy.Allows("https://mobile.yangkeduo.com:8443/"));
    Assert.False(policy.Allows("https://1.2.3.4/"));
    Assert.False(policy.Allows("https://user@mobile.yangkeduo.com/"));
  }

  [Fact]
  public void AProductIdComesOnlyFromAGoodsPage() {
    // Only goods.html, goods1.html and goods2.html on mobile.yangkeduo.com qualify. A repeated
    // goods_id, a leading zero or the four-digit 1234 yields null.
    Assert.Equal("12345", MarketplaceBrowser.ProductId(new Uri("https://mobile.yangkeduo.com/goods.html?goods_id=12345")));
    Assert.Equal("12345", MarketplaceBrowser.ProductId(new Uri("https://mobile.yangkeduo.com/goods1.html?goods_id=12345&x=1")));
    Assert.Equal("12345", MarketplaceBrowser.ProductId(new Uri("https://mobile.yangkeduo.com/goods2.html?goods_id=12345")));
    Assert.Null(MarketplaceBrowser.ProductId(new Uri("https://mobile.yangkeduo.com/goods3.html?goods_id=12345")));
    Assert.Null(MarketplaceBrowser.ProductId(new Uri("https://yangkeduo.com/goods.html?goods_id=12345")));
    Assert.Null(MarketplaceBrowser.ProductId(new Uri("https://mobile.yangkeduo.com/goods.html?goods_id=12345&goods_id=23456")));
    Assert.Null(MarketplaceBrowser.ProductId(new Uri("https://mobile.yangkeduo.com/goods.html?goods_id=01234")));
    Assert.Null(MarketplaceBrowser.ProductId(new Uri("https://mobile.yangkeduo.com/goods.html?goods_id=1234")));
  }
}

// The marketplace browsers on a window as DesktopHost joins them; answers to the panel are read
// from standard output, where the panel's view writes them here.
public class MarketplaceBrowserTests : IDisposable {
  /// <summary>
  /// 64 hexadecimal characters. A shorter owner such as "ABC" gets no answer, and a valid owner
  /// names its profile folder under marketplace-profiles.
  /// </summary>
  internal const string Owner = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
  readonly string data = Run.TemporaryFolder();
  readonly Form window = new Form { ClientSize = new Size(800, 600) };
  readonly WebView2 shell = new WebView2 { Dock = DockStyle.Fill };
  readonly MarketplaceBrowser browser;
  readonly StringWriter answers = new StringWriter();
  readonly TextWriter console = Console.Out;

  public MarketplaceBrowserTests() {
    window.Controls.Add(shell);
    window.Show();
    shell.EnsureCoreWebView2Async().Wait();
    browser = new MarketplaceBrowser(window, shell, data);
    // Redirected only after the browser is built, and restored in Dispose before the browser is
    // disposed.
    Console.SetOut(answers);
  }

  public void Dispose() { Console.SetOut(console); browser.Dispose(); window.Dispose(); }

  List<Dictionary<string, object>> Send(string message) {
    // The buffer is emptied first, so the list holds only the answers to this message, one JSON
    // object per line.
    answers.GetStringBuilder().Clear();
    browser.Receive(message);
    var json = new JavaScriptSerializer();
    return answers.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => json.Deserialize<Dictionary<string, object>>(line)).ToList();
  }

  internal static string Open(string owner, string platform) {
    return "{\"type\":\"marketplace:open\",\"owner\":\"" + owner + "\",\"platform\":\"" + platform + "\",\"bounds\":{\"x\":10,\"y\":20,\"width\":300,\"height\":200}}";
  }

  /// <summary>
  /// Returns null when no marketplace view is shown, and throws if more than one is.
  /// </summary>
  WebView2 Visible() { return window.Controls.OfType<WebView2>().SingleOrDefault(view => view != shell && view.Visible); }

  [Fact]
  public void OpenPlacesOneBrowserOverTheBoundsAndReportsItReady() {
    var states = Send(Open(Owner, "pdd"));
    // Navigation completes within Receive, so both loading and ready arrive as answers to the
    // single open message.
    Assert.Equal("loading", states.First()["status"]);
    Assert.Equal("ready", states.Last()["status"]);
    Assert.All(states, state => Assert.Equal("pdd", state["platform"]));
    Assert.True(Directory.Exists(Path.Combine(data, "marketplace-profiles", Owner)));
    Assert.Equal(new Rectangle(10, 20, 300, 200), Visible().Bounds);
    Assert.Equal(new Uri("https://mobile.yangkeduo.com/"), Visible().Source);

    Assert.Empty(Send(Open("ABC", "pdd")));
    Assert.Empty(Send(Open(Owner, "amazon")));
  }

  [Fact]
  public void BoundsMoveAHiddenBrowserBackAndResetDropsIt() {
    Send(Open(Owner, "pdd"));
    WebView2 view = Visible();
    // Hiding sends no answer, and new bounds show the same view again with one ready answer.
    Assert.Empty(Send("{\"type\":\"marketplace:hide\"}"));
    Assert.Null(Visible());
    Assert.Equal("ready", Send("{\"type\":\"marketplace:bounds\",\"bounds\":{\"x\":50,\"y\":60,\"width\":100,\"height\":80}}").Single()["status"]);
    Assert.Same(view, Visible());
    Assert.Equal(new Rectangle(50, 60, 100, 80), view.Bounds);
    Send("{\"type\":\"marketplace:reset\"}");
    Assert.True(view.IsDisposed);
    // After reset there is no browser, so bounds show nothing and send no answer.
    Assert.Empty(Send("{\"type\":\"marketplace:bounds\",\"bounds\":{\"x\":50,\"y\":60,\"width\":100,\"height\":80}}"));
  }

  [Fact]
  public void HomeBackAndReloadActOnTheVisibleBrowser() {
    Send(Open(Owner, "jd"));
    // Home adds a history entry, so back becomes possible, and going back returns to the first
    // page with no earlier entry.
    Assert.Equal(true, Send("{\"type\":\"marketplace:home\"}").Last()["canGoBack"]);
    var back = Send("{\"type\":\"marketplace:back\"}").Last();
    Assert.Equal(false, back["canGoBack"]);
    Assert.Equal("ready", back["status"]);
    Assert.Equal("ready", Send("{\"type\":\"marketplace:reload\"}").Last()["status"]);
    Assert.Equal(new Uri("https://m.jd.com/"), Visible().Source);
  }

  [Fact]
  public void ReadAwayFromAGoodsPageAsksForOne() {
    Send(Open(Owner, "pdd"));
    // On the home page there is no product id, so the single answer carries an error message
    // instead of a product.
    var answer = Send("{\"type\":\"marketplace:read\",\"requestId\":\"2b1f0c8e-5d7a-4c39-9a55-0f1e2d3c4b5a\"}").Single();
    Assert.Equal("marketplace:product", answer["type"]);
    Assert.Equal("请先进入拼多多商品详情页。", answer["message"]);
  }
}
