// Stand-in for the PRM database on SQL Server, which can't be had here. It speaks just enough TDS
// for System.Data.SqlClient (prelogin without encryption, LOGIN7, transaction manager requests and
// RPC) and serves the three procedures INSERT_HELPERDET, UPDATE_HELPERDET and DELETE_HELPERDET
// over a HELPERDET table kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PrmDbServer
{
  /// <summary>
  /// One HELPERDET row, keyed by tool name.
  /// </summary>
  public class HelperRow
  {
    public string ToolName;
    public string Link;
    public string WorkFolder;
    public string Parameter;
    public string UserId;
  }

  public class PrmDbServer
  {
    private const int RESULT_SUCCESS = 1;
    private const int RESULT_TOOL_NOT_FOUND = -25020;
    private const int RESULT_TOOL_EXISTING = -25021;
    private const int RESULT_TOOL_IN_USE = -25022;
    private const string SERVER_NAME = "PrmDbServer";

    private TcpListener m_listener;
    private string m_userId;
    private string m_password;
    private HashSet<string> m_toolsInUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, HelperRow> m_helperDet = new Dictionary<string, HelperRow>(StringComparer.OrdinalIgnoreCase);
    private long m_lastTransactionId;

    public int Port
    {
      get { return (((IPEndPoint)m_listener.LocalEndpoint).Port); }
    }

    /// <summary>
    /// Port 0 takes any free port; Port tells which one after Start.
    /// </summary>
    public PrmDbServer(int port, string userId, string password, IEnumerable<string> toolsInUse)
    {
      m_listener = new TcpListener(IPAddress.Any, port);
      m_userId = userId;
      m_password = password;
      m_toolsInUse.UnionWith(toolsInUse);
    }

    public void Start()
    {
      m_listener.Start();
      Thread thread = new Thread(() =>
      {
        try
        {
          for (; ; )
          {
            TcpClient client = m_listener.AcceptTcpClient();
            Thread session = new Thread(() => new Session(this, client).Run());
            session.IsBackground = true;
            session.Start();
          }
        }
        catch (SocketException)
        {
        }
      });
      thread.IsBackground = true;
      thread.Start();
    }

    public void Stop()
    {
      m_listener.Stop();
    }

    /// <summary>
    /// The committed row of a tool, or null.
    /// </summary>
    public HelperRow GetRow(string toolName)
    {
      lock (m_helperDet)
      {
        HelperRow row;
        return (m_helperDet.TryGetValue(toolName, out row) ? row : null);
      }
    }

    /// <summary>
    /// One client connection: its messages in order, and the changes of its open transaction.
    /// </summary>
    private class Session
    {
      private PrmDbServer m_server;
      private TcpClient m_client;
      private NetworkStream m_stream;
      private bool m_inTransaction;
      private byte[] m_transactionDescriptor = new byte[0];
      // Staged changes in order: procedure, tool name, new row (null for a delete).
      private List<Tuple<string, string, HelperRow>> m_pending = new List<Tuple<string, string, HelperRow>>();

      public Session(PrmDbServer server, TcpClient client)
      {
        m_server = server;
        m_client = client;
        m_stream = client.GetStream();
      }

      public void Run()
      {
        try
        {
          int type;
          byte[] message;
          while ((message = ReadMessage(out type)) != null)
          {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
            bool keepOpen = true;
            switch (type)
            {
              case 0x12:
                WritePrelogin(writer);
                break;
              case 0x10:
                keepOpen = Login(message, writer);
                break;
              case 0x0E:
                TransactionRequest(message, writer);
                break;
              case 0x03:
                Rpc(message, writer);
                break;
              default:
                // SQL batches, attention signals and other message types that SQL Server handles
                // get error 50000 here, and the connection stays open.
                WriteError(writer, 50000, "Message type " + type + " is not supported.");
                WriteDone(writer, 0xFD, 0x0002, 0);
                break;
            }
            WritePacket(reply.ToArray());
            if (!keepOpen)
            {
              break;
            }
          }
        }
        catch (IOException)
        {
        }
        finally
        {
          m_client.Close();
        }
      }

      /// <summary>
      /// Reads the packets of one message up to the one whose status marks it last; null at end of
      /// stream.
      /// </summary>
      private byte[] ReadMessage(out int type)
      {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
          if (!ReadFully(header))
          {
            return (null);
          }
          type = header[0];
          byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
          if (!ReadFully(payload))
          {
            return (null);
          }
          message.Write(payload, 0, payload.Length);
        } while ((header[1] & 0x01) == 0);
        return (message.ToArray());
      }

      private bool ReadFully(byte[] buffer)
      {
        for (int offset = 0; offset < buffer.Length; )
        {
          int count = m_stream.Read(buffer, offset, buffer.Length - offset);
          if (count <= 0)
          {
            return (false);
          }
          offset += count;
        }
        return (true);
      }

      /// <summary>
      /// Each reply goes out as one packet marked last, whatever packet size the client asked for,
      /// whereas SQL Server splits long replies into packets of the negotiated size.
      /// </summary>
      private void WritePacket(byte[] payload)
      {
        int length = payload.Length + 8;
        byte[] header = { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
        m_stream.Write(header, 0, header.Length);
        m_stream.Write(payload, 0, payload.Length);
      }

      /// <summary>
      /// VERSION, ENCRYPTION not supported, INSTOPT, THREADID and MARS off.
      /// </summary>
      private static void WritePrelogin(BinaryWriter writer)
      {
        byte[] options = { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF };
        writer.Write(options);
        writer.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 });
      }

      /// <summary>
      /// Checks the user name and the scrambled password of LOGIN7 against the server's own.
      /// </summary>
      private bool Login(byte[] message, BinaryWriter writer)
      {
        string userId = ReadLoginString(message, 40, false);
        string password = ReadLoginString(message, 44, true);
        // Only the user name and password are checked. The database, TDS version and packet size
        // in LOGIN7 are ignored, while SQL Server refuses a login to a database it cannot open.
        if ((userId != m_server.m_userId) || (password != m_server.m_password))
        {
          WriteError(writer, 18456, "Login failed for user '" + userId + "'.");
          WriteDone(writer, 0xFD, 0x0002, 0);
          return (false);
        }
        WriteEnvChange(writer, 7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[0]);
        writer.Write((byte)0xAD);
        writer.Write((ushort)(10 + (SERVER_NAME.Length * 2)));
        writer.Write((byte)1);
        writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        WriteBVarChar(writer, SERVER_NAME);
        writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        WriteDone(writer, 0xFD, 0, 0);
        return (true);
      }

      private static string ReadLoginString(byte[] message, int index, bool isScrambled)
      {
        int offset = BitConverter.ToUInt16(message, index);
        byte[] text = new byte[BitConverter.ToUInt16(message, index + 2) * 2];
        Array.Copy(message, offset, text, 0, text.Length);
        if (isScrambled)
        {
          for (int i = 0; i < text.Length; ++i)
          {
            int b = text[i] ^ 0xA5;
            text[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF);
          }
        }
        return (Encoding.Unicode.GetString(text));
      }

      /// <summary>
      /// Begin (5), commit (7) and rollback (8) after the ALL_HEADERS.
      /// </summary>
      private void TransactionRequest(byte[] message, BinaryWriter writer)
      {
        // Begin ignores the isolation level and transaction name. Every request other than 5 and
        // 7, such as save (9), is treated here as a rollback, which SQL Server does not do.
        int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
        if (request == 5)
        {
          m_inTransaction = true;
          m_transactionDescriptor = BitConverter.GetBytes(Interlocked.Increment(ref m_server.m_lastTransactionId));
          WriteEnvChange(writer, 8, m_transactionDescriptor, new byte[0]);
        }
        else
        {
          if (request == 7)
          {
            Commit();
          }
          m_pending.Clear();
          m_inTransaction = false;
          WriteEnvChange(writer, (request == 7) ? (byte)9 : (byte)10, new byte[0], m_transactionDescriptor);
        }
        WriteDone(writer, 0xFD, 0, 0);
      }

      private void Commit()
      {
        // Staged changes take no locks, so other sessions keep reading committed rows and may
        // stage conflicting changes. SQL Server instead holds locks on changed rows until the
        // transaction ends.
        lock (m_server.m_helperDet)
        {
          foreach (Tuple<string, string, HelperRow> change in m_pending)
          {
            HelperRow row = change.Item3;
            if (row == null)
            {
              m_server.m_helperDet.Remove(change.Item2);
              Console.WriteLine("{0} {1}", change.Item1, change.Item2);
            }
            else
            {
              m_server.m_helperDet[change.Item2] = row;
              Console.WriteLine("{0} {1}: link={2}, work folder={3}, parameter={4}",
                                change.Item1, change.Item2, row.Link, row.WorkFolder, row.Parameter);
            }
          }
        }
      }

      /// <summary>
      /// Calls one procedure with its NVARCHAR and NUMERIC/DECIMAL parameters, and returns the
      /// result code in its output parameter @O_RESULT_CODE.
      /// </summary>
      private void Rpc(byte[] message, BinaryWriter writer)
      {
        BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        reader.BaseStream.Position = reader.ReadInt32();
        string procedure = new string(reader.ReadChars(reader.ReadUInt16()));
        reader.ReadUInt16();
        Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        int outputOrdinal = -1;
        for (int ordinal = 0; reader.BaseStream.Position < message.Length; ++ordinal)
        {
          string name = new string(reader.ReadChars(reader.ReadByte()));
          if ((reader.ReadByte() & 0x01) != 0)
          {
            outputOrdinal = ordinal;
          }
          byte type = reader.ReadByte();
          if (type == 0xE7)
          {
            reader.ReadBytes(7);
            int length = reader.ReadUInt16();
            parameters[name] = (length == 0xFFFF) ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
          }
          else if ((type == 0x6C) || (type == 0x6A))
          {
            // NUMERIC and DECIMAL values are read past and dropped, so no procedure sees them,
            // unlike SQL Server, which passes every parameter to the procedure.
            reader.ReadBytes(3);
            reader.ReadBytes(reader.ReadByte());
          }
          else
          {
            WriteError(writer, 50000, "Parameter type " + type + " is not supported.");
            WriteDone(writer, 0xFE, 0x0002, 0xE0);
            return;
          }
        }

        int result;
        try
        {
          result = Execute(procedure, parameters);
        }
        catch (Exception e)
        {
          WriteError(writer, 50000, procedure + ": " + e.Message);
          WriteDone(writer, 0xFE, 0x0002, 0xE0);
          return;
        }
        if (!m_inTransaction)
        {
          Commit();
          m_pending.Clear();
        }

        // The return status is always 0, and the output value always goes back as NUMERIC(17,0)
        // named @O_RESULT_CODE, whatever the procedure declares. SQL Server returns the
        // procedure's own return value and declared types.
        writer.Write((byte)0x79);
        writer.Write(0);
        writer.Write((byte)0xAC);
        writer.Write((ushort)outputOrdinal);
        WriteBVarChar(writer, "@O_RESULT_CODE");
        writer.Write((byte)0x01);
        writer.Write(0);
        writer.Write((ushort)0);
        writer.Write(new byte[] { 0x6C, 17, 10, 0, 17, (byte)((result < 0) ? 0 : 1) });
        writer.Write((long)Math.Abs(result));
        writer.Write(0L);
        WriteDone(writer, 0xFE, 0, 0xE0);
      }

      private int Execute(string procedure, Dictionary<string, object> parameters)
      {
        string toolName = (string)parameters["@I_TOOLNAME"];
        HelperRow row = Find(toolName);
        HelperRow newRow = null;
        switch (procedure.ToUpperInvariant())
        {
          case "INSERT_HELPERDET":
            if (row != null)
            {
              return (RESULT_TOOL_EXISTING);
            }
            newRow = NewRow(toolName, parameters);
            break;
          case "UPDATE_HELPERDET":
            if (row == null)
            {
              return (RESULT_TOOL_NOT_FOUND);
            }
            newRow = NewRow(toolName, parameters);
            break;
          case "DELETE_HELPERDET":
            if (row == null)
            {
              return (RESULT_TOOL_NOT_FOUND);
            }
            if (m_server.m_toolsInUse.Contains(toolName))
            {
              return (RESULT_TOOL_IN_USE);
            }
            break;
          default:
            // An unknown procedure gives error 50000 with this text, where SQL Server reports
            // error 2812.
            throw new InvalidOperationException("Could not find stored procedure.");
        }
        m_pending.Add(Tuple.Create(procedure, toolName, newRow));
        return (RESULT_SUCCESS);
      }

      private static HelperRow NewRow(string toolName, Dictionary<string, object> parameters)
      {
        HelperRow row = new HelperRow();
        row.ToolName = toolName;
        row.Link = (string)parameters["@I_LINK"];
        row.WorkFolder = (string)parameters["@I_WORK_FOLDER"];
        row.Parameter = (string)parameters["@I_PARAMETER"];
        row.UserId = (string)parameters["@I_USER_ID"];
        return (row);
      }

      /// <summary>
      /// The row as this session sees it: its own staged changes first, then the committed table.
      /// </summary>
      private HelperRow Find(string toolName)
      {
        for (int i = m_pending.Count - 1; i >= 0; --i)
        {
          if (String.Equals(m_pending[i].Item2, toolName, StringComparison.OrdinalIgnoreCase))
          {
            return (m_pending[i].Item3);
          }
        }
        return (m_server.GetRow(toolName));
      }

      private static void WriteEnvChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue)
      {
        writer.Write((byte)0xE3);
        writer.Write((ushort)(3 + newValue.Length + oldValue.Length));
        writer.Write(type);
        writer.Write((byte)newValue.Length);
        writer.Write(newValue);
        writer.Write((byte)oldValue.Length);
        writer.Write(oldValue);
      }

      private static void WriteDone(BinaryWriter writer, byte token, ushort status, ushort command)
      {
        writer.Write(token);
        writer.Write(status);
        writer.Write(command);
        writer.Write(0L);
      }

      private static void WriteError(BinaryWriter writer, int number, string text)
      {
        writer.Write((byte)0xAA);
        writer.Write((ushort)(15 + ((text.Length + SERVER_NAME.Length) * 2)));
        writer.Write(number);
        writer.Write((byte)1);
        writer.Write((byte)14);
        writer.Write((ushort)text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
        WriteBVarChar(writer, SERVER_NAME);
        WriteBVarChar(writer, "");
        writer.Write(0);
      }

      /// <summary>
      /// B_VARCHAR: length in characters as one byte, then UTF-16LE.
      /// </summary>
      private static void WriteBVarChar(BinaryWriter writer, string text)
      {
        writer.Write((byte)text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
      }
    }

    /// <summary>
    /// PrmDbServer --user ID --password PASSWORD [--port N] [--in-use TOOL]...
    /// </summary>
    private static int Main(string[] args)
    {
      int port = 1433;
      string userId = null;
      string password = null;
      List<string> toolsInUse = new List<string>();
      for (int i = 0; i + 1 < args.Length; i += 2)
      {
        switch (args[i])
        {
          case "--port": port = Int32.Parse(args[i + 1]); break;
          case "--user": userId = args[i + 1]; break;
          case "--password": password = args[i + 1]; break;
          case "--in-use": toolsInUse.Add(args[i + 1]); break;
        }
      }
      if ((userId == null) || (password == null) || (args.Length % 2 != 0))
      {
        Console.Error.WriteLine("Usage: PrmDbServer --user ID --password PASSWORD [--port N] [--in-use TOOL]...");
        return (1);
      }
      PrmDbServer server = new PrmDbServer(port, userId, password, toolsInUse);
      server.Start();
      Console.WriteLine("PrmDbServer listening on port {0}", server.Port);
      Thread.Sleep(Timeout.Infinite);
      return (0);
    }
  }
}
