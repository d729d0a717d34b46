using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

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
    /// The command line is split at spaces, as the shell splits an unquoted variable, so that its
    /// embedded quotes reach the program's own splitter as written.
    /// </summary>
    public static int Run(string registryFolder, string commandLine, out string output)
    {
      ProcessStartInfo info = new ProcessStartInfo("mono");
      info.Arguments = "PRMZINSTPIA.exe" + String.Concat(
        commandLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => " '" + t + "'"));
      info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryFolder;
      info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(STUBS_DIR, "lib");
      using (Process process = Process.Start(info))
      {
        output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode);
      }
    }
  }
}
