/*
 * Stand-in for the app's launcher 旺店黑盒.exe and its panel service, which are not in this source.
 * It holds the launcher lock that the installer checks while it runs, starts app/DesktopHost.exe
 * with a loopback panel address, a data folder beside the Program folder (an install swaps Program
 * out) and its own process id, and waits for the desktop host to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

class Launcher {
  static int Main() {
    bool created;
    using (Mutex mutex = new Mutex(true, "Local\\ValleRiaBlackBoxLauncher", out created)) {
      if (!created) return 1;
      string program = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
      string data = Path.Combine(Path.GetDirectoryName(program), "Data");
      // The port that the panel service would listen on: any free one on loopback.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      string arguments = "http://127.0.0.1:" + port + "/ \"" + data + "\" " + Process.GetCurrentProcess().Id;
      using (Process host = Process.Start(new ProcessStartInfo(Path.Combine(program, "app", "DesktopHost.exe"), arguments) { UseShellExecute = false })) {
        host.WaitForExit();
        return host.ExitCode;
      }
    }
  }
}
