/*
 * Obtains database credentials and server names from native libraries for installations at version
 * 3.2.0 and later. Credentials fall back to the registry's default user and the decrypted default
 * password when the native call fails or throws. Server names use two calls: the first, with a
 * null buffer, returns the entry count, and the second fills unmanaged memory. That memory is
 * copied into ClientServerSetConnection structures and freed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace PRMZINSTPIA
{
  class PrmSettingsConfigFile
  {
    [DllImport("LibPRMCrypt.dll")]
    static extern int PRMC_DecryptPasswordDBUser(string input, StringBuilder output);

    [DllImport("LibPRMLogin.dll")]
    private static extern PrmLoginResult PRML_GetPRMServerSetConnectionList(PrmServerSetConnectionType serverSetConnectionType, IntPtr clientServerSetConnection, ref int length);

    [DllImport("LibPRMLogin.dll")]
    private static extern PrmLoginResult PRML_GetPRMDBConnectUser(StringBuilder prmDbUserId, StringBuilder prmDbPassword);

    /// <summary>
    /// Sizes in characters; the StringBuilder capacities and the SizeConst values below add one for
    /// the terminator, so the user id buffer holds 73.
    /// </summary>
    internal const int PRMLOGIN_MAX_DB_NAME            = 248 + 8; 
    internal const int PRMLOGIN_MAX_SERVER_SET_NAME    = 56 + 7;  
    internal const int PRMLOGIN_MAX_USER_ID            = 64 + 8;  
    internal const int PRMLOGIN_MAX_PASSWORD           = 24 + 8;  

    public static void GetPrmDbCredential(out string prmDbUserId, out string prmDbPassword)
    {
      bool isSucceeded = false;
      StringBuilder userId
        = new StringBuilder(PRMLOGIN_MAX_USER_ID + 1);
      StringBuilder password = new StringBuilder(PRMLOGIN_MAX_PASSWORD + 1);

      // Exceptions such as a missing library are swallowed and treated the same as a failed call.
      try
      {
        if (PRML_GetPRMDBConnectUser(userId, password) == PrmLoginResult.Success)
        {
          isSucceeded = true;
        }
      }
      catch (Exception)
      {
      }
  
      if (!isSucceeded)
      {
        userId = new StringBuilder(PrmSettingsRegistry.DEFAULT_DB_USERID);
        password = new StringBuilder(PrmSettingsRegistry.DEFAULT_DB_PASSWORD_ENCRYPTED);

        // Same decryption as the registry path: the buffer's capacity is the encrypted default's
        // length.
        StringBuilder decryptedPassword = new StringBuilder(password.Length);        
        PRMC_DecryptPasswordDBUser(password.ToString(), decryptedPassword);
        password = decryptedPassword;
      }

      prmDbUserId = userId.ToString();
      prmDbPassword = password.ToString();
    }

    public static string[] GetPrmServerNames()
    {
      List<string> serverNameList = new List<string>();
      IntPtr serverSetConnectionAddress = IntPtr.Zero;
      try
      {
        int length = 0;
        // length is passed by reference; this first call, with a zero pointer, returns the number
        // of entries in it.
        PrmLoginResult result = PRML_GetPRMServerSetConnectionList(PrmServerSetConnectionType.All, IntPtr.Zero, ref length);
        if ((result == PrmLoginResult.Success) && (length > 0))
        {
          ClientServerSetConnection[] clientServerSetConnectionList = new ClientServerSetConnection[length];
          // For example, with 2 entries the buffer is twice the marshalled struct size, and entry
          // i starts at i times that size.
          int structureLength = Marshal.SizeOf(typeof(ClientServerSetConnection));
          int totalSize = structureLength * length;

          serverSetConnectionAddress = Marshal.AllocCoTaskMem(totalSize);
          // This call may change length again, but the copy loop uses the array size taken from
          // the first call.
          result = PRML_GetPRMServerSetConnectionList(PrmServerSetConnectionType.All, serverSetConnectionAddress, ref length);

          if (result == PrmLoginResult.Success)
          {
            for (int i = 0; i < clientServerSetConnectionList.Length; ++i)
            {
              clientServerSetConnectionList[i] 
                = (ClientServerSetConnection) Marshal.PtrToStructure(
                    new IntPtr(serverSetConnectionAddress.ToInt64() + (structureLength * i)), 
                    typeof(ClientServerSetConnection));
              // Same rule as the registry source: upper-cased, empty names skipped, duplicates
              // dropped.
              string serverName = clientServerSetConnectionList[i].PrmServerName.ToUpper();
              if ((serverName != String.Empty) &&
                  (serverNameList.IndexOf(serverName) < 0))
              {
                serverNameList.Add(serverName);
              }
            }                    
          }
        }
      }
      catch (Exception e)
      {
        // Any exception is reported to stderr, and the names collected so far are still returned.
        Console.Error.WriteLine();
        Console.Error.WriteLine(e.Message);
      }
      finally
      {
        if (serverSetConnectionAddress != IntPtr.Zero)
        {
          Marshal.FreeCoTaskMem(serverSetConnectionAddress);
          serverSetConnectionAddress = IntPtr.Zero;
        }
      }
      return (serverNameList.ToArray());
    }

    internal enum PrmLoginResult
    {
      Success = 0,
      Error
    }

    internal enum PrmServerSetConnectionType
    {
      Single = 0,
      Multi,
      All  
    }

    /// <summary>
    /// Field order and fixed sizes must match the native layout: two inline character arrays, the
    /// server-set name first, then the server name.
    /// </summary>
    internal struct ClientServerSetConnection
    {
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PRMLOGIN_MAX_SERVER_SET_NAME + 1)]
      public string ServerSetName;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PRMLOGIN_MAX_DB_NAME + 1)]
      public string PrmServerName;
    }
  }
}
