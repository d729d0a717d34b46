using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRMZINSTPIA.Tests
{
  /// <summary>
  /// PRM 3.1.0: SQL Server procedures, with server names and credentials from the registry.
  /// </summary>
  public class SqlServerTests : IDisposable
  {
    /// <summary>
    /// The six arguments are title, link, parameter, work folder, revision and vendor. The program
    /// removes the parameter's outer quotes and keeps its inner ones, as the row checks below show.
    /// </summary>
    private const string DEVICE_VIEWER
      = "\"Device Viewer\" PrmDeviceViewer.exe \"/ct \"%X%\" /dp \"%Y%\"\" /opt/prm \"R3.02\" \"WELBETOR\"";

    private string m_registry = PrmProgram.NewRegistryFolder();
    private PrmDbServer.PrmDbServer m_server = new PrmDbServer.PrmDbServer(0, "PRMUSER", "pass1", new[] { "Busy Tool" });

    public SqlServerTests()
    {
      m_server.Start();
      PrmProgram.WriteKey(m_registry, "Common", "Version", 3, "Revision", 1, "SubRevision", 0);
      // The port is only known after Start, so the server must start before this key is written.
      PrmProgram.WriteKey(m_registry, "Common/ServerSetInfo/Single", "ServerName", "127.0.0.1," + m_server.Port);
      PrmProgram.WriteKey(m_registry, "Client/Database/PRMDB", "userid", "PRMUSER", "databasepassword", "pass1");
    }

    public void Dispose()
    {
      // Runs after each test; session threads are background threads and are not waited for.
      m_server.Stop();
    }

    [Fact]
    public void RegisterWritesRowAndPlugInKeyThenUpdates()
    {
      string output;
      Assert.Equal(0, PrmProgram.Run(m_registry, DEVICE_VIEWER, out output));
      Assert.Equal("Registering Device Viewer to 127.0.0.1," + m_server.Port + "...OK\n", output);
      PrmDbServer.HelperRow row = m_server.GetRow("Device Viewer");
      Assert.Equal("PrmDeviceViewer.exe", row.Link);
      Assert.Equal("/ct \"%X%\" /dp \"%Y%\"", row.Parameter);
      Assert.Equal("/opt/prm", row.WorkFolder);
      // No user is given on the command line, yet the row carries ADMINISTRATOR.
      Assert.Equal("ADMINISTRATOR", row.UserId);
      Assert.Equal("Device Viewer", PrmProgram.ReadValue(m_registry, "PlugIn/Device Viewer", "ProgramName"));
      Assert.Equal("R3.02", PrmProgram.ReadValue(m_registry, "PlugIn/Device Viewer", "Revison"));
      Assert.Equal("WELBETOR", PrmProgram.ReadValue(m_registry, "PlugIn/Device Viewer", "VendorName"));

      // Registering the same title again replaces the stored row's link rather than failing.
      Assert.Equal(0, PrmProgram.Run(m_registry, DEVICE_VIEWER.Replace("PrmDeviceViewer.exe", "Viewer2.exe"), out output));
      Assert.EndsWith("...OK\n", output);
      Assert.Equal("Viewer2.exe", m_server.GetRow("Device Viewer").Link);
    }

    [Fact]
    public void UnregisterRemovesRowAndKeyAndTreatsAbsentAsOk()
    {
      string output;
      PrmProgram.Run(m_registry, DEVICE_VIEWER, out output);
      // The second pass finds neither row nor key and must still print OK and exit with 0.
      for (int i = 0; i < 2; ++i)
      {
        Assert.Equal(0, PrmProgram.Run(m_registry, "\"Device Viewer\" /u", out output));
        Assert.Equal("Unregistering Device Viewer from 127.0.0.1," + m_server.Port + "... OK\n", output);
        Assert.Null(m_server.GetRow("Device Viewer"));
        Assert.False(Directory.Exists(PrmProgram.KeyFolder(m_registry, "PlugIn/Device Viewer")));
      }
    }

    [Fact]
    public void UnregisterOfToolInUseFailsButRemovesKey()
    {
      string output;
      PrmProgram.Run(m_registry, "\"Busy Tool\" busy.exe none /opt R1 V", out output);
      // Upper-case /U acts as /u. The exit code is 1 and the row stays on the server, but the
      // plug-in key is removed anyway.
      Assert.Equal(1, PrmProgram.Run(m_registry, "\"Busy Tool\" /U", out output));
      Assert.EndsWith("... ERROR - Tool is in use\n", output);
      Assert.NotNull(m_server.GetRow("Busy Tool"));
      Assert.False(Directory.Exists(PrmProgram.KeyFolder(m_registry, "PlugIn/Busy Tool")));
    }

    [Fact]
    public void EachDistinctServerOfSingleAndMultiGetsTheToolOnce()
    {
      PrmDbServer.PrmDbServer other = new PrmDbServer.PrmDbServer(0, "PRMUSER", "pass1", new string[0]);
      other.Start();
      try
      {
        PrmProgram.WriteKey(m_registry, "Common/ServerSetInfo/Multi/Set1", "ServerName", "localhost," + other.Port);
        PrmProgram.WriteKey(m_registry, "Common/ServerSetInfo/Multi/Set2", "ServerName", "LocalHost," + other.Port);
        string output;
        // NULL as the parameter leaves the row's Parameter null. Set1 and Set2 differ only in
        // letter case, so two registrations are made in all: the Single server and LOCALHOST.
        Assert.Equal(0, PrmProgram.Run(m_registry, "Tool t.exe NULL /opt R1 V", out output));
        Assert.Equal(2, Regex.Matches(output, "Registering").Count);
        Assert.Contains("Registering Tool to LOCALHOST," + other.Port + "...OK", output);
        Assert.Null(m_server.GetRow("Tool").Parameter);
        Assert.NotNull(other.GetRow("Tool"));
      }
      finally
      {
        other.Stop();
      }
    }

    [Fact]
    public void WrongPasswordFailsButWritesPlugInKey()
    {
      // Overwrites the password written by the constructor, so the login fails while the key is
      // still written.
      PrmProgram.WriteKey(m_registry, "Client/Database/PRMDB", "userid", "PRMUSER", "databasepassword", "wrong");
      string output;
      Assert.Equal(1, PrmProgram.Run(m_registry, DEVICE_VIEWER, out output));
      Assert.EndsWith("...ERROR\n", output);
      Assert.Null(m_server.GetRow("Device Viewer"));
      Assert.Equal("WELBETOR", PrmProgram.ReadValue(m_registry, "PlugIn/Device Viewer", "VendorName"));
    }
  }
}
