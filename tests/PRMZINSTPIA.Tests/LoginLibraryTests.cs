using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PRMZINSTPIA.Tests
{
  /// <summary>
  /// PRM 3.2.0: server names and credentials from the login library.
  /// </summary>
  public class LoginLibraryTests
  {
    private string m_registry = PrmProgram.NewRegistryFolder();

    public LoginLibraryTests()
    {
      PrmProgram.WriteKey(m_registry, "Common", "Version", 3, "Revision", 2, "SubRevision", 0);
    }

    [Fact]
    public void EachDistinctServerOfTheSettingsFileGetsTheToolOnce()
    {
      PrmDbServer.PrmDbServer first = new PrmDbServer.PrmDbServer(0, "LOGINUSER", "login-pass", new string[0]);
      PrmDbServer.PrmDbServer second = new PrmDbServer.PrmDbServer(0, "LOGINUSER", "login-pass", new string[0]);
      first.Start();
      second.Start();
      try
      {
        string settings = Path.Combine(m_registry, "login.conf");
        // Set C names the same host and port as set B in other letter case, so only two
        // registrations are expected, and the program prints that server as LOCALHOST.
        File.WriteAllText(settings, String.Format(
          "UserId=LOGINUSER\nPassword=login-pass\nServerSet=A;127.0.0.1,{0}\nServerSet=B;localhost,{1}\nServerSet=C;LocalHost,{1}\n",
          first.Port, second.Port));
        string output;
        Assert.Equal(0, PrmProgram.Run(m_registry, "Tool t.exe x /opt R1 V", out output, settings));
        Assert.Equal(String.Format("Registering Tool to 127.0.0.1,{0}...OK\nRegistering Tool to LOCALHOST,{1}...OK\n",
                                   first.Port, second.Port), output);
        Assert.NotNull(first.GetRow("Tool"));
        Assert.NotNull(second.GetRow("Tool"));

        Assert.Equal(0, PrmProgram.Run(m_registry, "Tool /u", out output, settings));
        // Unregistering prints "... OK" with a space, unlike the "...OK" of registering, and does
        // so once per distinct server.
        Assert.Equal(2, Regex.Matches(output, @"\.\.\. OK").Count);
        Assert.Null(first.GetRow("Tool"));
        Assert.Null(second.GetRow("Tool"));
      }
      finally
      {
        first.Stop();
        second.Stop();
      }
    }

    [Fact]
    public void WithoutSettingsFileTheDefaultsReachTheLocalMachine()
    {
      PrmDbServer.PrmDbServer local = new PrmDbServer.PrmDbServer(1433, PrmSettingsRegistry.DEFAULT_DB_USERID,
        PrmSettingsRegistry.DEFAULT_DB_PASSWORD_ENCRYPTED, new string[0]);
      local.Start();
      try
      {
        string output;
        Assert.Equal(0, PrmProgram.Run(m_registry, "Tool t.exe x /opt R1 V", out output));
        // With no settings file the program names this machine as the server.
        Assert.Equal("Registering Tool to " + Environment.MachineName + "...OK\n", output);
        Assert.NotNull(local.GetRow("Tool"));
      }
      finally
      {
        local.Stop();
      }
    }
  }
}
