/*
 * Stand-in for WScript.Shell, the Windows shell's COM shortcut maker: Mono has no COM. It is
 * compiled into Setup only where COM is absent and holds the members that Setup.Shortcut calls.
 * Save writes the shortcut's fields to its file as "Name=value" lines, not as a binary .lnk.
 */
using System.IO;

namespace WScript {
  public class Shell {
    public Link CreateShortcut(string path) { return new Link(path); }

    public class Link {
      readonly string path;
      internal Link(string path) { this.path = path; }
      public string TargetPath { get; set; }
      public string WorkingDirectory { get; set; }
      public string Arguments { get; set; }
      public string IconLocation { get; set; }
      public string Description { get; set; }
      public void Save() {
        File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "Arguments=" + Arguments, "IconLocation=" + IconLocation, "Description=" + Description });
      }
    }
  }
}
