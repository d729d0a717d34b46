/*
 * Registers or unregisters a tool on every configured server by running one database command per
 * server, each inside its own transaction. The public Register and Unregister get the server list
 * from PrmSettings and put in the local machine when that list is empty. They then call the
 * private per-server overloads, which get a connection from CreatePrmConnection and bind typed
 * parameters through the AddParameter overloads. The constructor chooses the database kind and the
 * user-id width from the installed version and loads credentials once, and every later call shares
 * these fields. Each server's output result code decides commit or rollback, and the local
 * registry entry is written or removed afterwards whatever those codes were.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OracleClient;

namespace PRMZINSTPIA
{
  class PrmPiaRegistration
  {
    /// <summary>
    /// Placeholders are, in order, the server or connect descriptor, the user id and the password.
    /// </summary>
    private const string CONNECTION_STRING_FORMAT = "Data Source={0};User ID={1};Password={2};Persist Security Info=True;";
    /// <summary>
    /// Used as the Oracle Data Source only when the local sentinel is targeted; {0} takes the
    /// machine name, while the port and service name are fixed.
    /// </summary>
    private const string ANONYMOUS_TNS_FORMAT = "(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = 1521)))(CONNECT_DATA = (SERVICE_NAME = PRM)))";
    /// <summary>
    /// Sentinel meaning this machine; it is added when no servers are configured and is replaced by
    /// Environment.MachineName both in connections and in console messages.
    /// </summary>
    private const string DEFAULT_LOCAL_SERVER = ".";
    /// <summary>
    /// Passed as the acting user id to every SQL Server command and to the Oracle upsert.
    /// </summary>
    private const string ADMINISTRATOR = "ADMINISTRATOR";

    /// <summary>
    /// Values read back from the O_RESULT_CODE output parameter; any other number casts to an
    /// unnamed enum value, which the public methods report as an error.
    /// </summary>
    private enum PrmPiaRegistrationResult
    {
      Success = 1,
      UnexpectedError = -1,
      ToolNotFoundError = -25020,
      ToolExistingError = -25021,
      ToolInUseError = -25022,
    }

    /// <summary>
    /// SQL Server stored procedure names; the Oracle path runs SQL text from resources instead.
    /// </summary>
    private const string INSERT_HELPERDET = "INSERT_HELPERDET";
    private const string UPDATE_HELPERDET = "UPDATE_HELPERDET";
    private const string DELETE_HELPERDET = "DELETE_HELPERDET";

    private const string MSG_REGISTERING_FORMAT = "Registering {0} to {1}...";
    private const string MSG_UNREGISTERING_FORMAT = "Unregistering {0} from {1}... ";
    private const string MSG_OK = "OK";
    private const string MSG_ERROR = "ERROR";
    private const string MSG_ERROR_IN_USE = "ERROR - Tool is in use";

    private PrmSettings m_prmSettings;
    /// <summary>
    /// True for versions before 3.1.0; it selects the Oracle client types, the resource SQL and the
    /// TNS form of the local server name.
    /// </summary>
    private Boolean m_isOracle;
    /// <summary>
    /// Declared size of the user id parameter: 32 before version 3.2.0, otherwise
    /// PRMLOGIN_MAX_USER_ID, which is 72.
    /// </summary>
    private int m_userIdLength;
    /// <summary>
    /// Loaded once in the constructor and reused for every server connection.
    /// </summary>
    private string m_prmDbUserId;
    private string m_prmDbPassword;

    /// <summary>
    /// Returns an unopened connection; the callers open it and dispose it through their using
    /// blocks.
    /// </summary>
    private DbConnection CreatePrmConnection(string serverName)
    {
      string targetServerName;
      // For the local sentinel, Oracle gets a full connect descriptor and SQL Server gets the bare
      // machine name; for example, machine HOST1 yields (HOST = HOST1)(PORT = 1521) inside the
      // descriptor.
      if (serverName == DEFAULT_LOCAL_SERVER)
      {
        targetServerName = m_isOracle
          ? String.Format(ANONYMOUS_TNS_FORMAT, Environment.MachineName)
          : Environment.MachineName;
      }
      else
      {
        targetServerName = serverName;
      }

      string connectionString = String.Format(CONNECTION_STRING_FORMAT, targetServerName,
                                              m_prmDbUserId, m_prmDbPassword);

      DbConnection result;
      if (!m_isOracle)
      {
        result = new SqlConnection();
      }
      else
      {
        result = new OracleConnection();
      }
      result.ConnectionString = connectionString;
      return (result);
    }

    /// <summary>
    /// The literal string "NULL" (any case) becomes a database NULL. DBNull.Value, whose ToString
    /// is empty, is not matched and is passed through as-is.
    /// </summary>
    private DbParameter AddParameter(DbParameterCollection parameters, 
                                     string parameterName, 
                                     SqlDbType dbType, int size,
                                     object value)
    {
      SqlParameter parameter = new SqlParameter(parameterName, dbType, size);
      // value must be non-null because ToString is called on it; the comparison ignores case, so
      // "null" and "Null" also become a database NULL.
      if (String.Compare(value.ToString(), "NULL", true) == 0)
      {
        parameter.Value = DBNull.Value;
      }
      else
      {
        parameter.Value = value;
      }
      parameters.Add(parameter);
      return (parameter);
    }

    /// <summary>
    /// Oracle counterpart of the SQL Server overload, with the same literal-NULL rule.
    /// </summary>
    private DbParameter AddParameter(DbParameterCollection parameters, 
                                     string parameterName, 
                                     OracleType dbType, int size,
                                     object value)
    {
      OracleParameter parameter = new OracleParameter(parameterName, dbType, size);
      if (String.Compare(value.ToString(), "NULL", true) == 0)
      {
        parameter.Value = DBNull.Value;
      }
      else
      {
        parameter.Value = value;
      }
      parameters.Add(parameter);
      return (parameter);
    }

    /// <summary>
    /// Registers one tool on one server and returns the result code, or UnexpectedError if anything
    /// throws.
    /// </summary>
    private PrmPiaRegistrationResult Register(string serverName, 
                                              string toolName,
                                              string link,
                                              string parameter,
                                              string workFolder)
    {
      // Stays UnexpectedError when opening the connection, running the command or casting the
      // result throws; the exception message is written to stderr and not rethrown.
      PrmPiaRegistrationResult result = PrmPiaRegistrationResult.UnexpectedError;

      using (DbConnection connection = CreatePrmConnection(serverName))
      {
        try
        {
          connection.Open();
          using (DbTransaction transaction = connection.BeginTransaction())
          {
            using (DbCommand command = connection.CreateCommand())
            {
              DbParameter parameterResultCode = null;
              command.Transaction = transaction;
              if (m_isOracle)
              {
                // Line breaks in the resource SQL are replaced by spaces so the text is sent as a
                // single line; its parameters are bound by the colon names below.
                command.CommandText = Properties.Resources.PRMZINSTPIA_UPSERT_HELPERDET_Oracle.Replace(Environment.NewLine, " ");
                command.CommandType = CommandType.Text;
                AddParameter(command.Parameters, ":I_TOOLNAME", OracleType.VarChar, 64, toolName);
                AddParameter(command.Parameters, ":I_LINK", OracleType.VarChar, 256, link);
                AddParameter(command.Parameters, ":I_WORK_FOLDER", OracleType.VarChar, 256, workFolder);
                AddParameter(command.Parameters, ":I_PARAMETER", OracleType.VarChar, 1024, parameter);
                AddParameter(command.Parameters, ":I_USER_ID", OracleType.VarChar, m_userIdLength, ADMINISTRATOR);
                // The initial value 0 only fixes the type; Direction becomes Output further down.
                parameterResultCode = AddParameter(command.Parameters, ":O_RESULT_CODE", OracleType.Number, 10, 0);
              }
              else
              {
                command.CommandText = INSERT_HELPERDET;
                command.CommandType = CommandType.StoredProcedure;
                AddParameter(command.Parameters, "@I_TOOLNAME", SqlDbType.NVarChar, 64, toolName);
                AddParameter(command.Parameters, "@I_LINK", SqlDbType.NVarChar, 256, link);
                AddParameter(command.Parameters, "@I_WORK_FOLDER", SqlDbType.NVarChar, 256, workFolder);
                AddParameter(command.Parameters, "@I_PARAMETER", SqlDbType.NVarChar, 1024, parameter);
                // DBNull.Value passes through AddParameter unchanged, because its empty ToString
                // does not match "NULL", so the parameter is sent as NULL.
                AddParameter(command.Parameters, "@I_NO_CHECK_RUNNING", SqlDbType.Decimal, 1, DBNull.Value);
                AddParameter(command.Parameters, "@I_USER_ID", SqlDbType.NVarChar, m_userIdLength, ADMINISTRATOR);
                parameterResultCode = AddParameter(command.Parameters, "@O_RESULT_CODE", SqlDbType.Decimal, 10, 0);
              }
              // Set here because AddParameter always creates input parameters.
              parameterResultCode.Direction = ParameterDirection.Output;
              command.ExecuteNonQuery();

              // The boxed output is unboxed as decimal before it becomes the enum; for example,
              // -25021 maps to ToolExistingError, and a boxed value of any other type throws and
              // lands in the catch below.
              result = (PrmPiaRegistrationResult)(decimal)parameterResultCode.Value;
              // On SQL Server an existing tool is updated by rerunning the same command and
              // parameters as UPDATE_HELPERDET within the same transaction; the Oracle path has no
              // second step here.
              if (!m_isOracle &&
                  (result == PrmPiaRegistrationResult.ToolExistingError))
              {
                command.CommandText = UPDATE_HELPERDET;
                command.ExecuteNonQuery();
                result = (PrmPiaRegistrationResult)(decimal)parameterResultCode.Value;
              }

              // Only Success commits; any other code rolls back whatever the command did in this
              // transaction.
              if (result == PrmPiaRegistrationResult.Success)
              {
                transaction.Commit();
              }
              else
              {
                transaction.Rollback();
              }
            }
          }
        }
        catch (Exception e)
        {
          Console.Error.WriteLine();
          Console.Error.WriteLine(e.Message);
        }
        // Returned from inside the using block, so the connection is disposed after the result is
        // taken.
        return (result);
      }
    }

    /// <summary>
    /// Removes one tool from one server, following the same open, execute, commit-or-rollback
    /// pattern as the per-server Register.
    /// </summary>
    private PrmPiaRegistrationResult Unregister(string serverName,
                                                string toolName)
    {

      PrmPiaRegistrationResult result = PrmPiaRegistrationResult.UnexpectedError;

      using (DbConnection connection = CreatePrmConnection(serverName))
      {
        try
        {
          connection.Open();
          using (DbTransaction transaction = connection.BeginTransaction())
          {
            using (DbCommand command = connection.CreateCommand())
            {
              DbParameter parameterResultCode = null;
              command.Transaction = transaction;
              if (m_isOracle)
              {
                command.CommandText = Properties.Resources.PRMZINSTPIA_DELETE_HELPERDET_Oracle.Replace(Environment.NewLine, " ");
                command.CommandType = CommandType.Text;
                AddParameter(command.Parameters, ":I_TOOLNAME", OracleType.VarChar, 64, toolName);
                // The Oracle delete binds only the tool name and the result code, with no user id.
                parameterResultCode = AddParameter(command.Parameters, ":O_RESULT_CODE", OracleType.Number, 10, 0);
              }
              else
              {
                command.CommandText = DELETE_HELPERDET;
                command.CommandType = CommandType.StoredProcedure;
                AddParameter(command.Parameters, "@I_TOOLNAME", SqlDbType.NVarChar, 64, toolName);
                AddParameter(command.Parameters, "@I_USER_ID", SqlDbType.NVarChar, m_userIdLength, ADMINISTRATOR);
                parameterResultCode = AddParameter(command.Parameters, "@O_RESULT_CODE", SqlDbType.Decimal, 10, 0);
              }
              parameterResultCode.Direction = ParameterDirection.Output;
              command.ExecuteNonQuery();
              // The same decimal unboxing as in Register; a ToolNotFoundError result also rolls
              // back here, and the caller counts it as OK.
              result = (PrmPiaRegistrationResult)(decimal)parameterResultCode.Value;
              if (result == PrmPiaRegistrationResult.Success)
              {
                transaction.Commit();
              }
              else
              {
                transaction.Rollback();
              }
            }
          }
        }
        catch (Exception e)
        {
          Console.Error.WriteLine();
          Console.Error.WriteLine(e.Message);
        }
        return (result);
      }
    }

    /// <summary>
    /// Reads the version once; for example, 3.1.5 is not before 3.1.0, so SQL Server is used, but
    /// it is before 3.2.0, so the user id width is 32 and credentials come from the registry.
    /// </summary>
    public PrmPiaRegistration()
    {
      m_prmSettings = new PrmSettings();
      m_isOracle = m_prmSettings.PrmVersion.IsBefore(3, 1, 0);
      m_userIdLength = m_prmSettings.PrmVersion.IsBefore(3, 2, 0) ?
                       32 : PrmSettingsConfigFile.PRMLOGIN_MAX_USER_ID;
      m_prmSettings.GetPrmDbCredential(out m_prmDbUserId, out m_prmDbPassword);
    }

    /// <summary>
    /// Returns false if any server did not return Success; revision and vendor go only to the local
    /// registry entry, never to the servers.
    /// </summary>
    public Boolean Register(string toolName,
                            string link,
                            string parameter,
                            string workFolder,
                            string revision,
                            string vendor)
    {
      Boolean isSuccess = true;
      // Copied into a List so the local sentinel can be added when the array is empty.
      List<string> targetServerList
        = new List<string>(m_prmSettings.GetPrmServerNames());

      if (targetServerList.Count == 0)
      {
        targetServerList.Add(DEFAULT_LOCAL_SERVER);
      }

      foreach (string serverName in targetServerList)
      {
        // Writes without a newline, so the OK or ERROR below finishes the same console line.
        Console.Write(MSG_REGISTERING_FORMAT, toolName, 
          (serverName == DEFAULT_LOCAL_SERVER ? Environment.MachineName : serverName));

        PrmPiaRegistrationResult result = Register(serverName, toolName, link,
                                                   parameter, workFolder);
        if (result == PrmPiaRegistrationResult.Success)
        {
          Console.WriteLine(MSG_OK);
        }
        else
        {
          Console.WriteLine(MSG_ERROR);
          isSuccess = false;
        }
      }
      // Runs after the loop whatever the per-server results were, so the local entry exists even
      // when false is returned.
      m_prmSettings.CreatePiaRegistration(toolName, revision, vendor);
      return (isSuccess);
    }

    /// <summary>
    /// Returns false if any server reported the tool in use or any other failure.
    /// </summary>
    public Boolean Unregister(string toolName)
    {
      Boolean isSuccess = true;
      List<string> targetServerList
        = new List<string>(m_prmSettings.GetPrmServerNames());

      if (targetServerList.Count == 0)
      {
        targetServerList.Add(DEFAULT_LOCAL_SERVER);
      }

      foreach (string serverName in targetServerList)
      {
        Console.Write(MSG_UNREGISTERING_FORMAT, toolName, 
          (serverName == DEFAULT_LOCAL_SERVER ? Environment.MachineName : serverName));
        PrmPiaRegistrationResult result = Unregister(serverName, toolName);
        switch (result)
        {
          // A tool not found on a server counts as already unregistered and prints OK.
          case PrmPiaRegistrationResult.ToolNotFoundError:
          case PrmPiaRegistrationResult.Success:
            Console.WriteLine(MSG_OK);
            break;
          // A tool in use gets its own message but still counts as a failure.
          case PrmPiaRegistrationResult.ToolInUseError:
            Console.WriteLine(MSG_ERROR_IN_USE);
            isSuccess = false;
            break;
          default:
            Console.WriteLine(MSG_ERROR);
            isSuccess = false;
            break;
        }
      }

      // Removed after the loop even if some servers reported an error.
      m_prmSettings.DeletePiaRegistration(toolName);
      return (isSuccess);
    }
  }
}
