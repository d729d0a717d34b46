/*
 * Asserts that the Oracle upsert and delete script resources each contain the expected
 * colon-prefixed names, checking only that each name's text occurs somewhere in the script.
 */
using Xunit;

namespace PRMZINSTPIA.Tests
{
  public class ResourcesTests
  {
    /// <summary>
    /// The Oracle scripts (PRM before 3.1.0) take every value that PrmPiaRegistration binds.
    /// </summary>
    [Fact]
    public void OracleScriptsNameEveryBoundVariable()
    {
      string upsert = Properties.Resources.PRMZINSTPIA_UPSERT_HELPERDET_Oracle;
      foreach (string name in new[] { ":I_TOOLNAME", ":I_LINK", ":I_WORK_FOLDER", ":I_PARAMETER", ":I_USER_ID", ":O_RESULT_CODE" })
      {
        // A substring match, so a name also passes when it appears inside a longer identifier or a
        // comment.
        Assert.Contains(name, upsert);
      }
      string delete = Properties.Resources.PRMZINSTPIA_DELETE_HELPERDET_Oracle;
      Assert.Contains(":I_TOOLNAME", delete);
      Assert.Contains(":O_RESULT_CODE", delete);
    }
  }
}
