using System;
using System.Diagnostics;
using System.IO;
using System.Text;

// The window tests share Windows Forms and standard output, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Runs a built program of this project beside the tests, as its caller starts it.
static class Run {
  internal static string Path(string file) { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file); }

  internal static string TemporaryFolder() {
    string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    return folder;
  }

  internal static int Program(string program, string arguments, string input, out string output, out string error) {
    var start = new ProcessStartInfo(Path(program), arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    using (Process process = Process.Start(start)) {
      byte[] bytes = new UTF8Encoding(false).GetBytes(input);
      process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
      process.StandardInput.Close();
      var errorText = process.StandardError.ReadToEndAsync();
      output = process.StandardOutput.ReadToEnd();
      error = errorText.Result;
      process.WaitForExit();
      return process.ExitCode;
    }
  }
}
