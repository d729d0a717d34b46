using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;

namespace PRMZINSTPIA.Tests
{
  /// <summary>
  /// Starts the built PRMZINSTPIA.exe under mono as a child process, with HKLM kept in a registry
  /// folder of its own and the stand-in libraries of stubs/ on LD_LIBRARY_PATH.
  /// </summary>
  static class PrmProgram
  {
    public static readonly string STUBS_DIR
      = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

    public static string NewRegistryFolder()
    {
      string path = Path.Combine(Path.GetTempPath(), "prmreg-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(path);
      return (path);
    }

    /// <summary>
    /// Writes one key under HKLM\SOFTWARE\WELBETOR\PRM in Mono's layout: a folder a key, with its
    /// name and value pairs (int or string) in values.xml.
    /// </summary>
    public static void WriteKey(string registryFolder, string keyPath, params object[] namesAndValues)
    {
      string folder = KeyFolder(registryFolder, keyPath);
      Directory.CreateDirectory(folder);
      string values = "";
      for (int i = 0; i < namesAndValues.Length; i += 2)
      {
        values += String.Format("<value name=\"{0}\" type=\"{1}\">{2}</value>\n", namesAndValues[i],
                                (namesAndValues[i + 1] is int) ? "int" : "string",
                                SecurityElement.Escape(namesAndValues[i + 1].ToString()));
      }
      File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>\n" + values + "</values>\n");
    }

    /// <summary>
    /// A value of a key written by the program, or null when the key or the value is missing.
    /// </summary>
    public static string ReadValue(string registryFolder, string keyPath, string name)
    {
      string file = Path.Combine(KeyFolder(registryFolder, keyPath), "values.xml");
      return (File.Exists(file)
        ? XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name)
                   .Select(v => v.Value).FirstOrDefault()
        : null);
    }

    public static string KeyFolder(string registryFolder, string keyPath)
    {
      return (Path.Combine(registryFolder, "LocalMachine/software/welbetor/prm", keyPath.ToLowerInvariant()));
    }

    /// <summary>
    /// The command line is split at spaces, as the shell splits an unquoted variable, so that its
    /// embedded quotes reach the program's own splitter as written.
    /// </summary>
    public static int Run(string registryFolder, string commandLine, out string output,
                          string loginSettingsFile = null)
    {
      ProcessStartInfo info = new ProcessStartInfo("mono");
      info.Arguments = "PRMZINSTPIA.exe" + String.Concat(
        commandLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => " '" + t + "'"));
      info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryFolder;
      info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(STUBS_DIR, "lib");
      info.EnvironmentVariables.Remove("PRM_LOGIN_CONFIG");
      if (loginSettingsFile != null)
      {
        info.EnvironmentVariables["PRM_LOGIN_CONFIG"] = loginSettingsFile;
      }
      using (Process process = Process.Start(info))
      {
        output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode);
      }
    }
  }
}
