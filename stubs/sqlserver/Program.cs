// Stand-in for Microsoft SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that speaks
// the part of TDS that Mono's SqlClient uses (prelogin without encryption, login, SQL batch, RPC) and hands
// all SQL to a MariaDB server through MySqlConnector. Columns and output parameters go back as nvarchar.
// Usage: dotnet SqlServerStandIn.dll [port (1433)] [MariaDB host (127.0.0.1)] [MariaDB port (3306)]
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

// Accepts TCP connections on the loopback address and runs one TdsSession per client on the thread
// pool. A session reads each whole TDS message and answers prelogin and login itself. At login it
// opens a MariaDB connection with the client's user, password and database, and it runs SQL
// batches and RPC calls on that connection. Each reply goes back as one message, split into
// packets of at most 4096 bytes.
int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string dbHost = args.Length > 1 ? args[1] : "127.0.0.1";
uint dbPort = args.Length > 2 ? uint.Parse(args[2]) : 3306;

TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, MariaDB at {dbHost}:{dbPort}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, dbHost, dbPort).Run());
}

class TdsSession
{
    const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Login = 0x10, Prelogin = 0x12;
    const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    const int PacketSize = 4096;

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string dbHost;
    readonly uint dbPort;
    MySqlConnection? db;

    public TdsSession(TcpClient client, string dbHost, uint dbPort)
    {
        this.client = client;
        stream = client.GetStream();
        this.dbHost = dbHost;
        this.dbPort = dbPort;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage() is (byte type, byte[] payload))
            {
                MemoryStream answer = new MemoryStream();
                BinaryWriter w = new BinaryWriter(answer, Encoding.Unicode);
                if (type == Prelogin) WritePrelogin(w);
                else if (type == Login) DoLogin(payload, w);
                else if (type == Batch) Execute(w, false, () => DoBatch(payload, w));
                else if (type == Rpc) Execute(w, true, () => DoRpc(payload, w));
                else WriteError(w, 50000, "Unsupported TDS message type 0x" + type.ToString("X2"), 16, DoneToken);
                WriteMessage(answer.ToArray());
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    // One message: its packets put together up to the one marked last; null once the client has gone.
    (byte, byte[])? ReadMessage()
    {
        MemoryStream payload = new MemoryStream();
        byte[] header = new byte[8];
        byte type;
        do
        {
            if (!ReadFully(header)) return null;
            type = header[0];
            byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(data)) return null;
            payload.Write(data);
        } while ((header[1] & 0x01) == 0);
        return (type, payload.ToArray());
    }

    bool ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void WriteMessage(byte[] data)
    {
        byte packetId = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            byte[] header = { Reply, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, packetId++, 0 };
            stream.Write(header);
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    static void WritePrelogin(BinaryWriter w)
    {
        // options VERSION, ENCRYPTION (not supported), INSTOPT (no instance), then their data
        byte[] options = { 0x00, 0, 16, 0, 6, 0x01, 0, 22, 0, 1, 0x02, 0, 23, 0, 1, 0xFF };
        w.Write(options);
        w.Write(new byte[] { 16, 0, 0, 0, 0, 0 });
        w.Write((byte)0x02);
        w.Write((byte)0x00);
    }

    void DoLogin(byte[] login, BinaryWriter w)
    {
        string user = LoginField(login, 40);
        string database = LoginField(login, 68);
        int passwordOffset = BitConverter.ToUInt16(login, 44), passwordLength = BitConverter.ToUInt16(login, 46) * 2;
        byte[] password = new byte[passwordLength];
        for (int i = 0; i < passwordLength; i++)
        {
            int b = login[passwordOffset + i] ^ 0xA5;
            password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        MySqlConnectionStringBuilder settings = new MySqlConnectionStringBuilder
        {
            Server = dbHost, Port = dbPort, UserID = user, Password = Encoding.Unicode.GetString(password),
            Database = database, SslMode = MySqlSslMode.None,
        };
        try
        {
            db = new MySqlConnection(settings.ConnectionString);
            db.Open();
        }
        catch (MySqlException e)
        {
            WriteError(w, 18456, "Login failed for user '" + user + "'. " + e.Message, 14, DoneToken);
            return;
        }
        // After login only the collation change is reported, where SQL Server also sends changes
        // for the database, the language and the packet size.
        w.Write((byte)0xE3); // ENVCHANGE: the collation
        w.Write((ushort)8);
        w.Write((byte)7);
        w.Write((byte)5);
        w.Write(Collation);
        w.Write((byte)0);
        string program = "SQL Server stand-in";
        w.Write((byte)0xAD); // LOGINACK
        w.Write((ushort)(10 + program.Length * 2));
        w.Write((byte)0x01);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        WriteBVarChar(w, program);
        w.Write(new byte[] { 16, 0, 0, 0 });
        WriteDone(w, DoneToken, 0, 0);
    }

    static string LoginField(byte[] login, int at)
    {
        return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
    }

    void Execute(BinaryWriter w, bool inProc, Action run)
    {
        try
        {
            if (db == null) throw new InvalidOperationException("Not logged in");
            run();
        }
        catch (Exception e)
        {
            WriteError(w, e is MySqlException my ? my.Number : 50000, e.Message, 16, inProc ? DoneProcToken : DoneToken);
        }
    }

    void DoBatch(byte[] payload, BinaryWriter w)
    {
        int start = BitConverter.ToInt32(payload, 0); // ALL_HEADERS
        string sql = Encoding.Unicode.GetString(payload, start, payload.Length - start);
        using MySqlCommand command = new MySqlCommand(sql, db);
        using MySqlDataReader reader = command.ExecuteReader();
        WriteResultSets(w, reader, DoneToken);
        reader.Close();
        int affected = reader.RecordsAffected;
        WriteDone(w, DoneToken, (ushort)(affected >= 0 ? DoneCount : 0), Math.Max(affected, 0));
    }

    void DoRpc(byte[] payload, BinaryWriter w)
    {
        int pos = BitConverter.ToInt32(payload, 0); // ALL_HEADERS
        int nameLength = BitConverter.ToUInt16(payload, pos);
        // SQL Server also accepts a well-known procedure id in place of a name, such as the one
        // for sp_executesql; here such a call ends in an error.
        if (nameLength == 0xFFFF) throw new NotSupportedException("Procedure ids are not supported");
        string procedure = Encoding.Unicode.GetString(payload, pos + 2, nameLength * 2);
        pos += 2 + nameLength * 2 + 2; // name, option flags
        using MySqlCommand command = new MySqlCommand(procedure, db) { CommandType = CommandType.StoredProcedure };
        List<(int Ordinal, string Name, MySqlParameter Parameter)> outputs = new();
        for (int ordinal = 0; pos < payload.Length && payload[pos] != 0x80 && payload[pos] != 0xFF; ordinal++)
        {
            string name = Encoding.Unicode.GetString(payload, pos + 1, payload[pos] * 2);
            pos += 1 + payload[pos] * 2;
            byte status = payload[pos++];
            string? value = ReadParameterValue(payload, ref pos);
            MySqlParameter parameter = command.Parameters.AddWithValue(name.TrimStart('@'), (object?)value ?? DBNull.Value);
            if ((status & 0x01) != 0)
            {
                parameter.Direction = value == null ? ParameterDirection.Output : ParameterDirection.InputOutput;
                outputs.Add((ordinal, name, parameter));
            }
        }
        using (MySqlDataReader reader = command.ExecuteReader())
        {
            WriteResultSets(w, reader, DoneInProcToken);
        }
        w.Write((byte)0x79); // RETURNSTATUS: a MariaDB procedure has none, as one that ends without RETURN
        w.Write(0);
        foreach ((int ordinal, string name, MySqlParameter parameter) in outputs)
        {
            w.Write((byte)0xAC); // RETURNVALUE
            w.Write((ushort)ordinal);
            WriteBVarChar(w, name);
            w.Write((byte)0x01);
            WriteNVarCharInfo(w);
            WriteNVarChar(w, parameter.Value is null or DBNull ? null : Convert.ToString(parameter.Value, CultureInfo.InvariantCulture));
        }
        WriteDone(w, DoneProcToken, 0, 0);
    }

    // nvarchar (0xE7: UTF-16, up to 8000 bytes or PLP) and intn (0x26), the types the client sends
    static string? ReadParameterValue(byte[] payload, ref int pos)
    {
        byte type = payload[pos++];
        if (type == 0x26)
        {
            int length = payload[pos + 1];
            pos += 2 + length;
            return length == 0 ? null : length switch
            {
                1 => payload[pos - 1].ToString(),
                2 => BitConverter.ToInt16(payload, pos - 2).ToString(),
                4 => BitConverter.ToInt32(payload, pos - 4).ToString(),
                _ => BitConverter.ToInt64(payload, pos - 8).ToString(),
            };
        }
        if (type != 0xE7) throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
        int maxLength = BitConverter.ToUInt16(payload, pos);
        pos += 2 + 5; // max length, collation
        if (maxLength != 0xFFFF)
        {
            int length = BitConverter.ToUInt16(payload, pos);
            pos += 2;
            if (length == 0xFFFF) return null;
            pos += length;
            return Encoding.Unicode.GetString(payload, pos - length, length);
        }
        ulong total = BitConverter.ToUInt64(payload, pos);
        pos += 8;
        if (total == ulong.MaxValue) return null;
        MemoryStream value = new MemoryStream();
        for (int chunk; (chunk = BitConverter.ToInt32(payload, pos)) != 0; pos += chunk)
        {
            pos += 4;
            value.Write(payload, pos, chunk);
        }
        pos += 4;
        return Encoding.Unicode.GetString(value.ToArray());
    }

    static void WriteResultSets(BinaryWriter w, MySqlDataReader reader, byte doneToken)
    {
        do
        {
            if (reader.FieldCount == 0) continue;
            w.Write((byte)0x81); // COLMETADATA
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Every column is described as nullable nvarchar(max), whatever its MariaDB type,
                // and each value is sent as its invariant-culture text, where SQL Server sends
                // each column in its own type.
                WriteNVarCharInfo(w);
                WriteBVarChar(w, reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1); // ROW
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    WriteNVarChar(w, reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                }
            }
            WriteDone(w, doneToken, DoneMore | DoneCount, rows);
        } while (reader.NextResult());
    }

    // user type, flags (nullable), nvarchar(max) with the collation
    static void WriteNVarCharInfo(BinaryWriter w)
    {
        w.Write(0);
        w.Write((ushort)0x0001);
        w.Write((byte)0xE7);
        w.Write((ushort)0xFFFF);
        w.Write(Collation);
    }

    // a PLP value: total length (all ones for NULL), one chunk, the zero terminator
    static void WriteNVarChar(BinaryWriter w, string? value)
    {
        if (value == null)
        {
            w.Write(ulong.MaxValue);
            return;
        }
        byte[] bytes = Encoding.Unicode.GetBytes(value);
        w.Write((ulong)bytes.Length);
        if (bytes.Length > 0)
        {
            w.Write(bytes.Length);
            w.Write(bytes);
        }
        w.Write(0);
    }

    static void WriteBVarChar(BinaryWriter w, string value)
    {
        w.Write((byte)value.Length);
        w.Write(Encoding.Unicode.GetBytes(value));
    }

    static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void WriteError(BinaryWriter w, int number, string message, byte severity, byte doneToken)
    {
        string server = "sqlserver-stand-in";
        w.Write((byte)0xAA); // ERROR
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write(severity);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        WriteBVarChar(w, server);
        w.Write((byte)0);
        w.Write(1);
        WriteDone(w, doneToken, DoneError, 0);
    }
}
