/*
 * Reads installation settings: the version triple, database credentials, server names and plug-in
 * registry entries. PrmVersion holds a version triple read from the registry and compares it with
 * given versions. PrmSettings loads one PrmVersion at construction and uses it to route credential
 * and server-name lookups to PrmSettingsRegistry before 3.2.0 and to PrmSettingsConfigFile from
 * 3.2.0 on. Plug-in entries are written and removed through the registry whatever the version.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Xml.Serialization;

namespace PRMZINSTPIA
{
  class PrmVersion
  {
    private int m_version;
    public int Version
    {
      get { return m_version; }
    }
    private int m_revision;
    public int Revision
    {
      get { return m_revision; }
    }
    private int m_subrevision;
    public int SubRevision
    {
      get { return m_subrevision; }
    }

    /// <summary>
    /// true reads the installed version from the registry; false yields 0.0.0.
    /// </summary>
    public PrmVersion(bool initialize)
    {
      if (initialize)
      {
        PrmSettingsRegistry.GetPrmVersion(out m_version, out m_revision, out m_subrevision);
      }
      else
      {
        m_version = 0;
        m_revision = 0;
        m_subrevision = 0;
      }
    }
    public bool IsEqual(int version, int revision, int subrevision)
    {
      if ((m_version == version) &&
      (m_revision == revision) &&
      (m_subrevision == subrevision))
      {
        return (true);
      }
      return (false);
    }
    /// <summary>
    /// Lexicographic comparison, for example 3.1.5 is before 3.2.0 because the revisions differ,
    /// and the subrevision is consulted only when version and revision are equal.
    /// </summary>
    public bool IsBefore(int version, int revision, int subrevision)
    {
      if (m_version < version)
      {
        return (true);
      }
      else if (m_version == version)
      {
        if (m_revision < revision)
        {
          return (true);
        }
        else if (m_revision == revision)
        {
          if (m_subrevision < subrevision)
          {
            return (true);
          }
        }
      }
      return (false);
    }
    /// <summary>
    /// True only when strictly greater; for example, 3.2.0 compared with 3.1.9 is neither equal nor
    /// before, so it counts as after.
    /// </summary>
    public bool IsAfter(int version, int revision, int subrevision)
    {
      if (!IsEqual(version, revision, subrevision) &&
          !IsBefore(version, revision, subrevision))
      {
        return (true);
      }
      return (false);
    }
	}

  /// <summary>
  /// Static registry accessors; the constants used with Registry.GetValue include the
  /// HKEY_LOCAL_MACHINE hive name, while those used with OpenSubKey or CreateSubKey are relative to
  /// Registry.LocalMachine.
  /// </summary>
  class PrmSettingsRegistry 
  {
    private const string REGKEY_PRM_COMMON = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELBETOR\\PRM\\Common";
    private const string REGKEY_PRM_DATABASE = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELBETOR\\PRM\\Client\\Database\\PRMDB";
    private const string REGKEY_PRM_SERVERSET = "SOFTWARE\\WELBETOR\\PRM\\Common\\ServerSetInfo";
    private const string REGKEY_PRM_PLUGIN = "SOFTWARE\\WELBETOR\\PRM\\PlugIn";
    private const string REGKEY_SINGLE_SERVER_SET = "Single";
    private const string REGKEY_MULTI_SERVER_SET = "Multi";
    private const string REGVALUE_TOP = "Top";
    private const string REGVALUE_VERSION = "Version";
    private const string REGVALUE_REVISION = "Revision";
    private const string REGVALUE_SUBREVISION = "SubRevision";
    private const string REGVALUE_USERID = "userid";
    private const string REGVALUE_PASSWORD = "databasepassword";
    private const string REGVALUE_PRMSERVER_NAME = "ServerName";
    private const string REGVALUE_PLUGIN_PROGRAM_NAME = "ProgramName";
    private const string REGVALUE_PLUGIN_REVISION = "Revison";
    private const string REGVALUE_PLUGIN_VENDOR_NAME = "VendorName";

    /// <summary>
    /// Fallback credentials, also used by PrmSettingsConfigFile when its library call fails; the
    /// password is held encrypted and decrypted before use.
    /// </summary>
    public const string DEFAULT_DB_USERID = "PRMDB";
    public const string DEFAULT_DB_PASSWORD_ENCRYPTED = "ENCRYPTED_DEFAULT_PASSWORD";

    [DllImport("LibPRMCrypt.dll")]
    static extern int PRMC_DecryptPasswordDBUser(string input, StringBuilder output);

    public static void GetPrmDbCredential(out string prmDbUserId, out string prmDbPassword)
    {
        // Registry.GetValue returns null, not the default, when the key itself does not exist.
        prmDbUserId = (string)(Registry.GetValue(REGKEY_PRM_DATABASE, REGVALUE_USERID, DEFAULT_DB_USERID) ?? DEFAULT_DB_USERID);
        prmDbPassword = (string)(Registry.GetValue(REGKEY_PRM_DATABASE, REGVALUE_PASSWORD, DEFAULT_DB_PASSWORD_ENCRYPTED) ?? DEFAULT_DB_PASSWORD_ENCRYPTED);
    
        // The output buffer's capacity is the length of the encrypted text, and the native call's
        // return value is not checked.
        StringBuilder decryptedPassword = new StringBuilder(prmDbPassword.Length);
        PRMC_DecryptPasswordDBUser(prmDbPassword, decryptedPassword);
        prmDbPassword = decryptedPassword.ToString();
    }

    /// <summary>
    /// Collects upper-cased, non-empty names without duplicates: the Single set first, then each
    /// Multi subkey in enumeration order; a missing key yields an empty array. For example, srv1
    /// under Single and SRV1 under a Multi set produce one entry, SRV1.
    /// </summary>
    public static string[] GetPrmServerNames()
    {
      List<string> serverNameList = new List<string>();
      using (RegistryKey serverSetKey = Registry.LocalMachine.OpenSubKey(REGKEY_PRM_SERVERSET))
      {
        if (serverSetKey != null)
        {
          using (RegistryKey singleServerSetKey = serverSetKey.OpenSubKey(REGKEY_SINGLE_SERVER_SET))
          {
            if (singleServerSetKey != null)
            {
              // The cast throws if ServerName exists with a non-string type; a missing value reads
              // as empty and is skipped.
              string serverName = ((string)singleServerSetKey.GetValue(REGVALUE_PRMSERVER_NAME, String.Empty)).ToUpper();
              if ((serverName != String.Empty) && (serverNameList.IndexOf(serverName) < 0))
              {
                serverNameList.Add(serverName);
              }
            }
          }
          using (RegistryKey multiServerSetKey = serverSetKey.OpenSubKey(REGKEY_MULTI_SERVER_SET))
          {
            if (multiServerSetKey != null)
            {
              foreach (string multiServerSet in multiServerSetKey.GetSubKeyNames())
              {
                // The subkey is opened by a name just enumerated, and its GetValue result is used
                // without a null check.
                using (RegistryKey multiServerSetSubKey = multiServerSetKey.OpenSubKey(multiServerSet))
                {
                  string serverName = ((string) multiServerSetSubKey.GetValue(REGVALUE_PRMSERVER_NAME, String.Empty)).ToUpper();
                  if ((serverName != String.Empty) && (serverNameList.IndexOf(serverName) < 0))
                  {
                    serverNameList.Add(serverName);
                  }
                }
              }
            }
          }
        }
      }
      return (serverNameList.ToArray());
    }

    /// <summary>
    /// Returns the Top value, or empty when the key or the value is missing.
    /// </summary>
    public static string GetPrmInstallationPath()
    {
      return ((string)(Registry.GetValue(REGKEY_PRM_COMMON, REGVALUE_TOP, String.Empty) ?? String.Empty));
    }

    public static void GetPrmVersion(out int version, out int revision, out int subrevision)
    {
      // The cast to int throws if a value exists with a non-DWORD type. Missing values, or a missing
      // key, read as 0, giving version 0.0.0.
      version = (int)(Registry.GetValue(REGKEY_PRM_COMMON, REGVALUE_VERSION, 0) ?? 0);
      revision = (int)(Registry.GetValue(REGKEY_PRM_COMMON, REGVALUE_REVISION, 0) ?? 0);
      subrevision = (int)(Registry.GetValue(REGKEY_PRM_COMMON, REGVALUE_SUBREVISION, 0) ?? 0);
    }

    /// <summary>
    /// CreateSubKey opens or creates the key, so registering again overwrites the three values of
    /// an existing entry.
    /// </summary>
    public static void CreatePiaRegistration(string toolName, string revision, string vendorName)
    {
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REGKEY_PRM_PLUGIN))
      {
        using (RegistryKey subKey = key.CreateSubKey(toolName))
        {
          if (subKey != null)
          {
            subKey.SetValue(REGVALUE_PLUGIN_PROGRAM_NAME, toolName);
            subKey.SetValue(REGVALUE_PLUGIN_REVISION, revision);
            subKey.SetValue(REGVALUE_PLUGIN_VENDOR_NAME, vendorName);
          }
        }
      }
      return;
    }

    public static void DeletePiaRegistration(string toolName)
    {
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGKEY_PRM_PLUGIN, true))
      {
        // The tool entry is matched ignoring case, and a missing plug-in key or tool entry is left
        // alone without error.
        if ((key != null) && Array.Exists(key.GetSubKeyNames(), name => String.Equals(name, toolName, StringComparison.OrdinalIgnoreCase)))
        {
          key.DeleteSubKeyTree(toolName);
        }
      }
      return;
    }
  }

  /// <summary>
  /// Version-aware facade that the registration code uses instead of the two back ends directly.
  /// </summary>
  class PrmSettings
  {
    private PrmVersion m_prmVersion;
    public PrmVersion PrmVersion
    {
      get { return (m_prmVersion); }
    }

    public PrmSettings()
    {
      m_prmVersion = new PrmVersion(true);
    }

    public void GetPrmDbCredential(out string prmDbUserId, out string prmDbPassword)
    {
      // Version 3.2.0 is the switch point: earlier versions read credentials from the registry,
      // and later ones get them from the login library.
      if (m_prmVersion.IsBefore(3, 2, 0))
      {
        PrmSettingsRegistry.GetPrmDbCredential(out prmDbUserId, out prmDbPassword);
      }
      else
      {
        PrmSettingsConfigFile.GetPrmDbCredential(out prmDbUserId, out prmDbPassword);
      }
    }

    public string[] GetPrmServerNames()
    {
      string[] prmServerNames;
      if (m_prmVersion.IsBefore(3, 2, 0))
      {
        prmServerNames = PrmSettingsRegistry.GetPrmServerNames();
      }
      else
      {
        prmServerNames = PrmSettingsConfigFile.GetPrmServerNames();
      }
      return (prmServerNames);
    }

    public void CreatePiaRegistration(string toolName, string revision, string vendorName)
    {
      PrmSettingsRegistry.CreatePiaRegistration(toolName, revision, vendorName);
    }

    public void DeletePiaRegistration(string toolName)
    {
      PrmSettingsRegistry.DeletePiaRegistration(toolName);
    }
  }
}
