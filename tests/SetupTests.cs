/*
 * Tests the installer both as Setup.exe run with --extract and by reflecting into the Setup type's
 * non-public static methods Extract, Verify, VerifyVersions, InstallDirectory and Shortcut. Each
 * test works inside its own temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class SetupTests {
  /// <summary>
  /// Requires the Setup assembly to be loadable beside the tests.
  /// </summary>
  static readonly Type Setup = Assembly.Load("Setup").GetType("Setup");
  readonly string folder = Run.TemporaryFolder();

  /// <summary>
  /// Unwraps TargetInvocationException so the assertions see the installer's own exception and
  /// message.
  /// </summary>
  static void Call(string method, params object[] arguments) {
    try { Setup.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments); }
    catch (TargetInvocationException error) { throw error.InnerException; }
  }

  [Fact]
  public void ExtractUnpacksEveryFileOfTheManifestAndFailsWhereItCannotWrite() {
    string output, error, bundle = Path.Combine(folder, "bundle");
    Assert.Equal(0, Run.Program("Setup.exe", "--extract \"" + bundle + "\"", "", out output, out error));
    Assert.True(File.Exists(Path.Combine(bundle, "app", "DesktopHost.exe")));
    Call("Verify", bundle);
    File.WriteAllText(Path.Combine(folder, "file"), "");
    // A folder cannot be created under a regular file, so extraction there must exit 1.
    Assert.Equal(1, Run.Program("Setup.exe", "--extract \"" + Path.Combine(folder, "file", "bundle") + "\"", "", out output, out error));
  }

  [Fact]
  public void InstallReplacesAnExistingInstallAndMakesItsShortcut() {
    string target = Path.Combine(folder, "Program");
    Call("InstallDirectory", target);
    File.WriteAllText(Path.Combine(target, "old"), "");
    // An immutable folder can't be renamed, even by root: access denied, as for a file held open on
    // Windows. The install waits until it is let go.
    Process.Start("chattr", "+i \"" + target + "\"").WaitForExit();
    // The flag is cleared after one second, so the second install must keep retrying the swap.
    // Afterwards neither the old file nor a leftover Program.new-* folder may remain.
    new Thread(() => { Thread.Sleep(1000); Process.Start("chattr", "-i \"" + target + "\"").WaitForExit(); }).Start();
    Call("InstallDirectory", target);
    Call("Verify", target);
    Assert.False(File.Exists(Path.Combine(target, "old")));
    Assert.Empty(Directory.GetDirectories(folder, "Program.new-*"));
    Call("Shortcut", Path.Combine(folder, "Desktop"), target);
    Assert.True(File.Exists(Path.Combine(folder, "Desktop", "旺店黑盒.lnk")));
  }

  [Fact]
  public void InstallRefusesADowngradeAndABundleThatDoesNotMatch() {
    string target = Path.Combine(folder, "Program");
    Directory.CreateDirectory(target);
    // Any assembly of a higher version stands for a newer installed launcher.
    File.Copy(typeof(Assert).Assembly.Location, Path.Combine(target, "旺店黑盒.exe"));
    Assert.Equal("已安装的版本更新，不能降级覆盖。", Assert.ThrowsAny<Exception>(() => Call("InstallDirectory", target)).Message);

    string bundle = Path.Combine(folder, "bundle");
    Call("Extract", bundle);
    // One appended space changes the file's contents, and Verify names it by its forward-slash
    // path inside the bundle.
    File.AppendAllText(Path.Combine(bundle, "app", "marketplace-catalog.json"), " ");
    Assert.Equal("安装文件校验失败：app/marketplace-catalog.json", Assert.ThrowsAny<Exception>(() => Call("Verify", bundle)).Message);
    // A package.json whose version differs from the rest of the bundle must stop VerifyVersions.
    File.WriteAllText(Path.Combine(bundle, "app", "package.json"), "{\"version\":\"0.9.0\"}");
    Assert.Equal("安装包内部版本不一致，已停止安装，请重新下载安装包。", Assert.ThrowsAny<Exception>(() => Call("VerifyVersions", bundle)).Message);
  }
}
