/*
 * Shows a loopback web panel in a WebView2 window and closes itself once the launching process is
 * gone. Main checks three arguments (the panel address, a data folder and the parent process id)
 * and runs the form. Browser setup waits until the form is first shown. It keeps the browser on
 * the panel's root page, sends other web links to the system browser and forwards panel messages
 * to the marketplace helper. The ready and closing flags decide whether closing asks the user
 * first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class DesktopHost : Form {
	readonly WebView2 shell = new WebView2 { Dock = DockStyle.Fill };
	readonly Timer watchdog = new Timer { Interval = 1500 };
	readonly string data;
	readonly Uri home;
	readonly MarketplaceBrowser marketplace;
	bool ready;
	bool closing;
	DesktopHost(Uri home, string data, int parentPid) {
		if (home.Scheme != "http" || home.Host != "127.0.0.1" || home.UserInfo.Length != 0 || home.AbsolutePath != "/")
			throw new ArgumentException("软件服务地址无效。");
		this.home = home;
		this.data = Path.GetFullPath(data);
		Text = "旺店黑盒";
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(1320, 900);
		MinimumSize = new Size(1000, 700);
		AutoScaleMode = AutoScaleMode.Dpi;
		var icon = AppFile("app.ico");
		if (File.Exists(icon)) Icon = new Icon(icon);
		Controls.Add(shell);
		marketplace = new MarketplaceBrowser(this, shell, this.data);
		Shown += Start;
		watchdog.Tick += (sender, args) => {
			try {
				// If no process has that id or it can't be queried, the exception is swallowed and
				// the window closes, as it would for an exited parent.
				using (var parent = Process.GetProcessById(parentPid)) {
					if (!parent.HasExited) return;
				}
			} catch (ArgumentException) {
			} catch (InvalidOperationException) {
			}
			// Setting this before Close makes FormClosing skip the confirmation prompt.
			closing = true;
			Close();
		};
		watchdog.Start();
		FormClosing += (sender, args) => {
			// The prompt appears only for user closes after a page has loaded successfully.
			if (!ready || closing || args.CloseReason != CloseReason.UserClosing) return;
			if (MessageBox.Show("退出旺店黑盒将停止当前任务，是否退出？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) args.Cancel = true;
		};
		FormClosed += (sender, args) => { watchdog.Dispose(); marketplace.Dispose(); shell.Dispose(); };
	}
	internal static string AppFile(string file) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file); }
	async void Start(object sender, EventArgs args) {
		try {
			var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "desktop-profile"));
			// The form may have closed during the await, so setup stops before touching disposed
			// controls.
			if (IsDisposed) return;
			await shell.EnsureCoreWebView2Async(environment);
			if (IsDisposed) return;
			var panel = shell.CoreWebView2;
			panel.Settings.AreDefaultContextMenusEnabled = false;
			panel.Settings.IsStatusBarEnabled = false;
			panel.NavigationStarting += (origin, navigation) => {
				if (!IsPanel(navigation.Uri)) {
					navigation.Cancel = true;
					OpenExternal(navigation.Uri);
					return;
				}
				// Reset runs on every allowed navigation, including reloads.
				marketplace.Reset();
			};
			panel.NewWindowRequested += (origin, request) => {
				request.Handled = true;
				OpenExternal(request.Uri);
			};
			panel.WebMessageReceived += (origin, message) => {
				// Both the sending frame and the top-level page must pass IsPanel, so messages
				// from other-origin frames are ignored.
				if (IsPanel(message.Source) && IsPanel(panel.Source)) marketplace.Receive(message.WebMessageAsJson);
			};
			panel.NavigationCompleted += PanelReady;
			shell.Source = home;
		} catch (Exception error) {
			if (IsDisposed) return;
			try { File.WriteAllText(Path.Combine(data, "desktop-error.log"), error.ToString()); } catch (IOException) { }
			MessageBox.Show("软件窗口启动失败：" + error.Message + "\n如未安装微软 WebView2 Runtime，请从微软官网安装后重试。", Text);
			closing = true;
			Close();
		}
	}
	bool IsPanel(string source) {
		Uri address;
		return Uri.TryCreate(source, UriKind.Absolute, out address) && address.UserInfo.Length == 0 && address.AbsolutePath == "/" && address.GetLeftPart(UriPartial.Authority) == home.GetLeftPart(UriPartial.Authority);
	}
	async void PanelReady(object sender, CoreWebView2NavigationCompletedEventArgs args) {
		if (!args.IsSuccess) return;
		ready = true;
		// When this variable is set, each successful load writes the page title, text and URL as
		// JSON to that file, plus a PNG snapshot beside it.
		var test = Environment.GetEnvironmentVariable("WDHH_DESKTOP_TEST_FILE");
		if (string.IsNullOrEmpty(test)) return;
		try {
			var json = await shell.CoreWebView2.ExecuteScriptAsync("JSON.stringify({title:document.title,text:document.body.innerText,url:location.href})");
			File.WriteAllText(test, json);
			using (var image = File.Create(test + ".png")) await shell.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
		} catch (Exception) { }
	}
	static void OpenExternal(string address) {
		Uri target;
		// Non-web schemes and loopback addresses are dropped, so they never reach the shell.
		if (!Uri.TryCreate(address, UriKind.Absolute, out target) || (target.Scheme != "https" && target.Scheme != "http") || target.IsLoopback) return;
		try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); } catch (Win32Exception) { }
	}
	[STAThread]
	static void Main(string[] args) {
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		try {
			int parentPid;
			// Validation errors, including those thrown by the constructor, end in a message box
			// and exit code 1.
			if (args.Length != 3 || !int.TryParse(args[2], out parentPid) || parentPid <= 0) throw new ArgumentException("启动参数不完整。");
			Application.Run(new DesktopHost(new Uri(args[0]), args[1], parentPid));
		} catch (Exception error) {
			MessageBox.Show(error.Message, "旺店黑盒");
			Environment.ExitCode = 1;
		}
	}
}
