/*
 * Installs a bundled program from a zip embedded in this executable into a fixed per-user folder,
 * then adds desktop and Start-menu shortcuts. A click on the install button takes a named mutex
 * and hands control to InstallDirectory. InstallDirectory extracts the payload into a temporary
 * sibling folder and checks its hashes and versions. It then swaps that folder in place of the
 * current one, restoring the old folder if the swap fails. The Progress delegate is shared state
 * that the window rebinds so its status label shows each step. Run with "--extract <dir>", the
 * executable only unpacks the payload and exits without any window.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.IO; using System.IO.Compression; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Web.Script.Serialization; using System.Windows.Forms;
class Setup {
 /// <summary>
 /// Sits under the per-user LocalApplicationData folder, and InstallDirectory refuses any target
 /// whose last segment is not "Program".
 /// </summary>
 static string Target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ValleRiaBlackBox","Program");
 /// <summary>
 /// Defaults to a no-op, so steps that report progress before the window rebinds it, or in the
 /// --extract path, print nothing.
 /// </summary>
 static Action<string> Progress=delegate(string message){};
 /// <summary>
 /// Moves the process's current directory out of the program folder, because a folder that is some
 /// process's current directory cannot be renamed.
 /// </summary>
 static void LeaveProgramDirectory(string target){
  string programDirectory=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
  string currentDirectory=Path.GetFullPath(Environment.CurrentDirectory).TrimEnd(Path.DirectorySeparatorChar);
  // The appended separator keeps a sibling such as "Program2" from matching. From
  // "...\Program\app", the current directory becomes the parent of "Program".
  if(currentDirectory.Equals(programDirectory,StringComparison.OrdinalIgnoreCase)||currentDirectory.StartsWith(programDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))Environment.CurrentDirectory=Path.GetDirectoryName(programDirectory);
 }
 /// <summary>
 /// Holds the form controls that InstallClick reads and updates; Main creates them.
 /// </summary>
 sealed class SetupWindow {
  public Form form;public Label status;public CheckBox run;public Button install;
  public void InstallClick(object sender,EventArgs args){
   try{
    string desktopDirectory=DesktopDirectory();
    // WaitOne(0) does not wait, so a running holder of this mutex makes the install fail at once.
    // ReleaseMutex sits in the inner finally, which is entered only after the lock was acquired.
    using(Mutex mutex=new Mutex(false,"Local\\ValleRiaBlackBoxLauncher")){if(!AcquireInstallLock(mutex))throw new Exception("旺店黑盒仍在运行。请先停止处理任务，退出旺店黑盒和它打开的商家窗口，再点击安装。无需卸载软件。");try{install.Enabled=false;install.Text="正在安装…";form.Refresh();Progress=delegate(string message){status.Text=message;status.Refresh();};InstallDirectory(Target);Shortcut(desktopDirectory,Target);Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"旺店黑盒"),Target);MessageBox.Show("版本 "+ReleaseVersion+" 安装完成，已自动创建桌面快捷方式。\n双击桌面的“旺店黑盒”即可打开。","旺店黑盒");}finally{mutex.ReleaseMutex();}}
    // Runs after the mutex is released. Setting the working directory keeps the launched program's
    // relative paths rooted in its own folder.
    if(run.Checked)Process.Start(new ProcessStartInfo(Path.Combine(Target,"旺店黑盒.exe")){WorkingDirectory=Target});form.Close();
   }catch(Exception error){try{File.AppendAllText(Path.Combine(Path.GetDirectoryName(Target),"install.log"),DateTime.Now.ToString("s")+" "+error+Environment.NewLine);}catch{}MessageBox.Show(error.Message,"安装未完成");status.Text="安装尚未完成。处理提示后可直接重试，原数据会保留。";install.Enabled=true;install.Text="安装";}
  }
 }
 /// <summary>
 /// Keeps the low 16 bits of the HRESULT as the Win32 code: 32 is a sharing violation, 33 a lock
 /// violation and 5 access denied.
 /// </summary>
 static bool IsRetryableMoveError(Exception error){int code=Marshal.GetHRForException(error)&65535;return code==32||code==33||code==5;}
 /// <summary>
 /// Retries every 250 ms until 15 seconds have passed. Access denied comes as an
 /// UnauthorizedAccessException, not an IOException, so both are caught. Any non-retryable one, or
 /// any other exception, goes straight to the caller.
 /// </summary>
 static void MoveWithRetry(string source,string destination,int timeoutMs=15000){Stopwatch stopwatch=Stopwatch.StartNew();while(true){try{Directory.Move(source,destination);return;}catch(Exception error) when(error is IOException||error is UnauthorizedAccessException){if(!IsRetryableMoveError(error))throw;if(stopwatch.ElapsedMilliseconds>=timeoutMs)throw new IOException("程序目录仍有进程占用或无法访问。请退出旺店黑盒和它打开的商家窗口，稍等后点击安装重试；如仍失败，请核对目录访问权限。账号、店铺和处理记录不会删除。",error);Progress("正在等待旧版释放文件…");Thread.Sleep(250);}}}
 /// <summary>
 /// An abandoned mutex means its previous owner exited without releasing it. Ownership still passes
 /// to this thread, so it counts as acquired.
 /// </summary>
 static bool AcquireInstallLock(Mutex mutex){try{return mutex.WaitOne(0);}catch(AbandonedMutexException){return true;}}
 static string ReleaseVersion{get{return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);}}
 /// <summary>
 /// The package.json "version" must equal this string exactly. The executable's version is cut to
 /// three parts before it is compared.
 /// </summary>
 static void VerifyVersions(string directory){Dictionary<string,object> package=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(directory,"app","package.json")));Version executableVersion=AssemblyName.GetAssemblyName(Path.Combine(directory,"旺店黑盒.exe")).Version;if(!package.ContainsKey("version") || (string)package["version"]!=ReleaseVersion || executableVersion.ToString(3)!=ReleaseVersion)throw new Exception("安装包内部版本不一致，已停止安装，请重新下载安装包。");}
 /// <summary>
 /// The manifest maps relative paths to lowercase hex SHA-256 digests, and only the listed files
 /// are hashed. A key that resolves outside the folder, such as "..\x", is rejected, and a listed
 /// file that is missing makes OpenRead throw.
 /// </summary>
 static void Verify(string directory){string root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;Dictionary<string,string> manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(root,"manifest.json")));using(SHA256 sha=SHA256.Create())foreach(var item in manifest){string file=Path.GetFullPath(Path.Combine(root,item.Key));if(!file.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new Exception("安装清单路径不合法。");using(FileStream stream=File.OpenRead(file))if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant()!=item.Value)throw new Exception("安装文件校验失败："+item.Key);}}
 /// <summary>
 /// The stage and backup folders get random names inside the same parent, so each Directory.Move
 /// below is a rename within one volume.
 /// </summary>
 static void InstallDirectory(string target){string targetFull=Path.GetFullPath(target);string parent=Path.GetDirectoryName(targetFull);string parentFull=parent.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(Path.GetFileName(targetFull)!="Program")throw new Exception("安装目录不正确。");string stage=Path.GetFullPath(Path.Combine(parent,"Program.new-"+Guid.NewGuid().ToString("N")));string backup=Path.GetFullPath(Path.Combine(parent,"Program.backup-"+Guid.NewGuid().ToString("N")));if(!targetFull.StartsWith(parentFull,StringComparison.OrdinalIgnoreCase)||!stage.StartsWith(parentFull,StringComparison.OrdinalIgnoreCase)||!backup.StartsWith(parentFull,StringComparison.OrdinalIgnoreCase))throw new Exception("安装路径检查失败。");LeaveProgramDirectory(targetFull);
   // The downgrade check compares all four version parts, so reinstalling the same version is
   // allowed. Everything is extracted and verified before the existing folder is touched. If the
   // swap fails after the old folder was moved and the target is absent, the backup is moved back;
   // the original error is still rethrown, or wrapped with the rollback error if restoring also
   // fails.
   string existingExecutable=Path.Combine(targetFull,"旺店黑盒.exe");if(File.Exists(existingExecutable) && AssemblyName.GetAssemblyName(existingExecutable).Version>Assembly.GetExecutingAssembly().GetName().Version)throw new Exception("已安装的版本更新，不能降级覆盖。");Progress("正在解压并校验…");Extract(stage);Verify(stage);VerifyVersions(stage);bool movedOldDirectory=false;try{Progress("正在更新程序文件…");if(Directory.Exists(targetFull)){MoveWithRetry(targetFull,backup);movedOldDirectory=true;}MoveWithRetry(stage,targetFull);}catch(Exception installationFailure){if(movedOldDirectory && !Directory.Exists(targetFull)){try{MoveWithRetry(backup,targetFull);}catch(Exception rollbackFailure){throw new AggregateException("更新中断，旧版仍保存在："+backup+"。请保留此目录并联系维护人员；账号数据未删除。",installationFailure,rollbackFailure);}}throw;}}
 /// <summary>
 /// Entries whose full path leaves the target root are rejected. An entry with an empty Name is a
 /// directory entry, so only a folder is created for it. File.Create overwrites any existing file.
 /// </summary>
 static void Extract(string target){Directory.CreateDirectory(target);string targetRoot=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))using(ZipArchive archive=new ZipArchive(stream,ZipArchiveMode.Read))foreach(ZipArchiveEntry entry in archive.Entries){string outputPath=Path.GetFullPath(Path.Combine(targetRoot,entry.FullName));if(!outputPath.StartsWith(targetRoot,StringComparison.OrdinalIgnoreCase))throw new Exception("安装包路径不合法。");if(entry.Name.Length==0){Directory.CreateDirectory(outputPath);continue;}Directory.CreateDirectory(Path.GetDirectoryName(outputPath));using(Stream input=entry.Open(),output=File.Create(outputPath))input.CopyTo(output);}}
 /// <summary>
 /// The Create option makes the desktop folder if it does not exist; an empty or relative result
 /// stops the install before anything is changed.
 /// </summary>
 static string DesktopDirectory(){string desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolderOption.Create);if(string.IsNullOrWhiteSpace(desktop)||!Path.IsPathRooted(desktop))throw new Exception("无法获取 Windows 桌面位置，请检查当前用户的桌面设置后重试安装。");return desktop;}
 /// <summary>
 /// Checks that the executable and icon exist, since a shortcut to them would otherwise be broken.
 /// It builds the .lnk through the WScript.Shell COM object and confirms the file exists after
 /// Save. Both COM objects are released in the finally block, even when Save fails.
 /// </summary>
 static void Shortcut(string directory,string program){Directory.CreateDirectory(directory);string target=Path.Combine(program,"旺店黑盒.exe"),icon=Path.Combine(program,"app","app.ico");if(!File.Exists(target)||!File.Exists(icon))throw new Exception("程序文件不完整，无法创建快捷方式，请重新安装。");dynamic shell=Activator.CreateInstance(Type.GetType("WScript.Shell")??Type.GetTypeFromProgID("WScript.Shell")),link=shell.CreateShortcut(Path.Combine(directory,"旺店黑盒.lnk"));try{link.TargetPath=target;link.WorkingDirectory=program;link.Arguments="";link.IconLocation=icon;link.Description="旺店黑盒 · 拼多多评价回复助手";link.Save();if(!File.Exists(Path.Combine(directory,"旺店黑盒.lnk")))throw new Exception("桌面快捷方式创建未完成，请重试安装。");}finally{if(Marshal.IsComObject(link))Marshal.FinalReleaseComObject(link);if(Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);}}
 /// <summary>
 /// The "--extract" mode returns exit code 0 or 1, skips hash checks and shows no UI. STAThread is
 /// required for Windows Forms and for the COM shell used by Shortcut.
 /// </summary>
 [STAThread] static int Main(string[] args){if(args.Length==2 && args[0]=="--extract"){try{Extract(Path.GetFullPath(args[1]));return 0;}catch{return 1;}}Application.EnableVisualStyles();SetupWindow window=new SetupWindow();window.form=new Form{Text="安装旺店黑盒 · "+ReleaseVersion,ClientSize=new Size(530,365),StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,Font=new Font("Microsoft YaHei",10)};window.form.Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);window.form.Controls.Add(new Label{Text="旺店黑盒",Font=new Font("Microsoft YaHei",24,FontStyle.Bold),Location=new Point(28,22),AutoSize=true});window.form.Controls.Add(new Label{Text="拼多多评价回复助手 · 内置运行环境\n需要本机安装 Microsoft Edge，首次使用请手动登录。",Location=new Point(30,82),Size=new Size(475,55)});window.form.Controls.Add(new Label{Text="安装位置："+Target,Location=new Point(30,145),Size=new Size(475,46)});window.status=new Label{Text="安装完成后自动创建桌面快捷方式\n桌面位置由 Windows 自动识别，无需选择。",Location=new Point(30,198),Size=new Size(475,55)};window.form.Controls.Add(window.status);window.run=new CheckBox{Text="安装完成后打开旺店黑盒",Checked=true,Location=new Point(30,267),AutoSize=true};window.form.Controls.Add(window.run);window.install=new Button{Text="安装",Location=new Point(365,309),Size=new Size(130,36),BackColor=Color.FromArgb(235,191,94)};window.form.Controls.Add(window.install);window.install.Click+=window.InstallClick;Application.Run(window.form);return 0;}
}
