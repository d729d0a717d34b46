/*
 * Runs the program with no arguments and with three, and expects the usage text with exit code 0
 * in both cases.
 */
using Xunit;

namespace PRMZINSTPIA.Tests
{
  public class UsageTests
  {
    [Theory]
    [InlineData("")]
    [InlineData("\"Device Viewer\" PrmDeviceViewer.exe /opt/prm")]
    public void WrongArgumentCountShowsUsage(string commandLine)
    {
      string output;
      Assert.Equal(0, PrmProgram.Run(PrmProgram.NewRegistryFolder(), commandLine, out output));
      Assert.StartsWith("Registers/unregister a PLUG-IN Application to PRM.", output);
      Assert.Contains("or,      PRMZINSTPIA <program title> /u", output);
    }
  }
}
