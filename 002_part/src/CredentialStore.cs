/*
 * Reads one JSON request from standard input, maps its service to a file in the directory given as
 * the first argument, then reads, deletes or writes that file as the "action" value says. Any
 * exception, including a missing key or argument, leads to exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

class CredentialStore {
  static int Main(string[] args) {
    try {
      Console.InputEncoding = Encoding.UTF8;
      Console.OutputEncoding = new UTF8Encoding(false);
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      Dictionary<string, string> input = serializer.Deserialize<Dictionary<string, string>>(Console.In.ReadToEnd());
      string directory = Path.GetFullPath(args[0]);
      Directory.CreateDirectory(directory);
      string service = input["service"];
      string fileName;
      // The name is the uppercase hex SHA-256 of the service, always 64 characters.
      using (SHA256 sha = SHA256.Create()) fileName = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(service))).Replace("-", "");
      string file = Path.Combine(directory, fileName + ".bin");
      // Unprotect needs the same entropy as Protect, so data saved for one service does not
      // decrypt under another.
      byte[] entropy = Encoding.UTF8.GetBytes("ValleriaRemember:" + service);
      if (input["action"] == "read") {
        // With no saved entry, this returns an empty JSON object instead of failing.
        if (!File.Exists(file)) { Console.Write("{}"); return 0; }
        Console.Write(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), entropy, DataProtectionScope.CurrentUser)));
        return 0;
      }
      if (input["action"] == "clear") {
        if (File.Exists(file)) File.Delete(file);
        Console.Write("{}");
        return 0;
      }
      if (input["action"] != "save") throw new Exception();
      var credentials = new Dictionary<string, string> { { "username", input["username"] }, { "password", input["password"] } };
      // Writing to a temporary file first leaves any existing entry untouched if encryption or
      // writing fails.
      File.WriteAllBytes(file + ".tmp", ProtectedData.Protect(Encoding.UTF8.GetBytes(serializer.Serialize(credentials)), entropy, DataProtectionScope.CurrentUser));
      if (File.Exists(file)) File.Replace(file + ".tmp", file, null); else File.Move(file + ".tmp", file);
      Console.Write("{}");
      return 0;
    } catch {
      Console.Error.Write("无法读取或保存本机记住密码，请重新输入密码。");
      return 1;
    }
  }
}
