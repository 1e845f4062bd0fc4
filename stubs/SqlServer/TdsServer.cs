// Stand-in for SQL Server, not a SQL Server: it speaks enough TDS 7.4 for Microsoft.Data.SqlClient
// (Encrypt=False) and hands every statement to a local PostgreSQL, which does the real work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>
/// Listens on loopback and serves each client connection with a PostgreSQL connection of its own.
/// </summary>
public class TdsServer
{
    /// <summary>
    /// The PostgreSQL that stubs/postgres.sh starts, through its Unix socket as the current OS user.
    /// </summary>
    public const string DefaultPostgres = "Host=/var/run/postgresql;Database=postgres";

    private readonly TcpListener _listener;
    private readonly string _postgres;

    public TdsServer(int port, string postgres)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _postgres = postgres;
    }

    /// <summary>
    /// The port listened on, the one the system chose when the server was made with port 0.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, _postgres).Run()) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }
}

/// <summary>
/// One client connection: reads TDS requests, runs them on PostgreSQL and writes the replies.
/// </summary>
internal class TdsSession
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly TcpClient _client;
    private readonly NpgsqlConnection _pg;
    private readonly MemoryStream _reply = new MemoryStream();
    private readonly BinaryWriter _writer;
    private long _transaction;
    private long _lastTransaction;

    public TdsSession(TcpClient client, string postgres)
    {
        _client = client;
        _pg = new NpgsqlConnection(postgres);
        _writer = new BinaryWriter(_reply);
    }

    public void Run()
    {
        using (_client)
        using (_pg)
        {
            try
            {
                _pg.Open();
                while (true)
                {
                    var request = ReadMessage(out var type, out var reset);
                    if (reset && _transaction != 0)
                    {
                        RunSql("ROLLBACK");
                        _transaction = 0;
                    }
                    switch (type)
                    {
                        case 0x12: _writer.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 }); break;
                        case 0x10: Login(); break;
                        case 0x01: Batch(request); break;
                        case 0x03: Rpc(request); break;
                        case 0x0E: TransactionRequest(request); break;
                        default: Error($"TDS message type 0x{type:X2} is not supported", 0xFD); break;
                    }
                    Send();
                }
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                // The client went away, or sent what the stand-in cannot read: the connection ends.
            }
        }
    }

    /// <summary>
    /// Reads one request, which may span several packets; the last has the end-of-message bit.
    /// </summary>
    private byte[] ReadMessage(out byte type, out bool reset)
    {
        var stream = _client.GetStream();
        var body = new MemoryStream();
        var header = new byte[8];
        stream.ReadExactly(header);
        type = header[0];
        reset = (header[1] & 0x08) != 0;
        while (true)
        {
            var payload = new byte[((header[2] << 8) | header[3]) - 8];
            stream.ReadExactly(payload);
            body.Write(payload);
            if ((header[1] & 0x01) != 0)
            {
                return body.ToArray();
            }
            stream.ReadExactly(header);
        }
    }

    /// <summary>
    /// Sends the reply built so far in packets of at most 4096 bytes.
    /// </summary>
    private void Send()
    {
        var data = _reply.ToArray();
        _reply.SetLength(0);
        var stream = _client.GetStream();
        var offset = 0;
        byte packet = 1;
        do
        {
            var size = Math.Min(4088, data.Length - offset);
            var last = offset + size == data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0 });
            stream.Write(data, offset, size);
            offset += size;
        }
        while (offset < data.Length);
    }

    private void Login()
    {
        EnvChange(7, Collation, Array.Empty<byte>());
        Token(0xAD, () =>
        {
            _writer.Write((byte)1);
            _writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ShortText("SQL Server stand-in");
            _writer.Write(new byte[] { 1, 0, 0, 0 });
        });
        Done(0xFD, 0, 0);
    }

    /// <summary>
    /// A SQL batch: ALL_HEADERS, then the text, run as it is.
    /// </summary>
    private void Batch(byte[] request)
    {
        var start = BitConverter.ToInt32(request, 0);
        Execute(Encoding.Unicode.GetString(request, start, request.Length - start), new List<RpcParameter>(), false, 0xFD);
    }

    /// <summary>
    /// An RPC: sp_executesql (by its id) with the text and its parameters, or a stored procedure by
    /// name, run as a PostgreSQL CALL with named arguments.
    /// </summary>
    private void Rpc(byte[] request)
    {
        var pos = BitConverter.ToInt32(request, 0);
        var nameLength = BitConverter.ToUInt16(request, pos);
        string procedure = null;
        if (nameLength == 0xFFFF)
        {
            pos += 4;
        }
        else
        {
            procedure = Encoding.Unicode.GetString(request, pos + 2, nameLength * 2);
            pos += 2 + nameLength * 2;
        }
        pos += 2;
        var parameters = new List<RpcParameter>();
        try
        {
            while (pos < request.Length)
            {
                parameters.Add(RpcParameter.Read(request, ref pos));
            }
        }
        catch (NotSupportedException e)
        {
            Error(e.Message, 0xFE);
            return;
        }
        if (procedure is null)
        {
            // sp_executesql's @stmt and @params come first, without names; Npgsql reads @name itself.
            Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), false, 0xFE);
        }
        else
        {
            var arguments = parameters.Select(p => $"{p.Argument} => @{p.Argument}");
            Execute($"CALL {procedure}({string.Join(", ", arguments)})", parameters, true, 0xFE);
        }
    }

    /// <summary>
    /// Runs the SQL on PostgreSQL and writes its result sets; for a procedure call, the row of
    /// INOUT values goes back as the output parameters' values instead.
    /// </summary>
    private void Execute(string sql, List<RpcParameter> parameters, bool procedure, byte done)
    {
        try
        {
            using var command = new NpgsqlCommand(sql, _pg);
            foreach (var p in parameters)
            {
                command.Parameters.Add(new NpgsqlParameter(p.Argument, p.Type) { Value = p.Value });
            }
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0)
                {
                    continue;
                }
                var types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeInfo(reader.GetFieldType(i))).ToArray();
                if (procedure)
                {
                    reader.Read();
                    for (var i = 0; i < parameters.Count; i++)
                    {
                        var column = parameters[i].Output ? Enumerable.Range(0, reader.FieldCount).FirstOrDefault(c => string.Equals(reader.GetName(c), parameters[i].Argument, StringComparison.OrdinalIgnoreCase), -1) : -1;
                        if (column < 0)
                        {
                            continue;
                        }
                        _writer.Write((byte)0xAC);
                        _writer.Write((ushort)i);
                        ShortText(parameters[i].Name);
                        _writer.Write((byte)0x01);
                        _writer.Write(0);
                        _writer.Write((ushort)0x0001);
                        _writer.Write(types[column]);
                        Value(types[column], reader.GetValue(column));
                    }
                    continue;
                }
                _writer.Write((byte)0x81);
                _writer.Write((ushort)reader.FieldCount);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    _writer.Write(0);
                    _writer.Write((ushort)0x0001);
                    _writer.Write(types[i]);
                    ShortText(reader.GetName(i));
                }
                long rows = 0;
                while (reader.Read())
                {
                    _writer.Write((byte)0xD1);
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        Value(types[i], reader.GetValue(i));
                    }
                    rows++;
                }
                Done(0xFD, 0x11, rows, 0xC1);
            }
            while (reader.NextResult());
            Done(done, 0x10, Math.Max(reader.RecordsAffected, 0));
        }
        catch (Exception e) when (e is NpgsqlException || e is InvalidCastException || e is NotSupportedException)
        {
            Error(e, done);
        }
    }

    /// <summary>
    /// Transaction-manager request: 5 begin (with its isolation level), 7 commit, 8 rollback.
    /// </summary>
    private void TransactionRequest(byte[] request)
    {
        var pos = BitConverter.ToInt32(request, 0);
        var kind = BitConverter.ToUInt16(request, pos);
        try
        {
            if (kind == 5)
            {
                var isolation = request[pos + 2] switch
                {
                    1 => "READ UNCOMMITTED",
                    3 => "REPEATABLE READ",
                    4 => "SERIALIZABLE",
                    5 => "REPEATABLE READ",
                    _ => "READ COMMITTED",
                };
                RunSql("BEGIN ISOLATION LEVEL " + isolation);
                _transaction = ++_lastTransaction;
                EnvChange(8, BitConverter.GetBytes(_transaction), Array.Empty<byte>());
            }
            else
            {
                RunSql(kind == 7 ? "COMMIT" : "ROLLBACK");
                EnvChange(kind == 7 ? (byte)9 : (byte)10, Array.Empty<byte>(), BitConverter.GetBytes(_transaction));
                _transaction = 0;
            }
            Done(0xFD, 0, 0);
        }
        catch (NpgsqlException e)
        {
            Error(e, 0xFD);
        }
    }

    private void RunSql(string sql)
    {
        using var command = new NpgsqlCommand(sql, _pg);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// TYPE_INFO for a PostgreSQL column: int, bigint, bit and float as themselves, the rest as
    /// nvarchar(4000) text.
    /// </summary>
    private static byte[] TypeInfo(Type type) =>
        type == typeof(int) || type == typeof(short) ? new byte[] { 0x26, 4 }
        : type == typeof(long) ? new byte[] { 0x26, 8 }
        : type == typeof(bool) ? new byte[] { 0x68, 1 }
        : type == typeof(double) || type == typeof(float) ? new byte[] { 0x6D, 8 }
        : new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray();

    private void Value(byte[] typeInfo, object value)
    {
        if (typeInfo[0] == 0xE7)
        {
            if (value is DBNull)
            {
                _writer.Write((ushort)0xFFFF);
                return;
            }
            var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            _writer.Write((ushort)text.Length);
            _writer.Write(text);
        }
        else if (value is DBNull)
        {
            _writer.Write((byte)0);
        }
        else
        {
            _writer.Write(typeInfo[1]);
            if (typeInfo[0] == 0x68)
                _writer.Write((bool)value);
            else if (typeInfo[0] == 0x6D)
                _writer.Write(Convert.ToDouble(value));
            else if (typeInfo[1] == 8)
                _writer.Write(Convert.ToInt64(value));
            else
                _writer.Write(Convert.ToInt32(value));
        }
    }

    private void ShortText(string text)
    {
        _writer.Write((byte)text.Length);
        _writer.Write(Encoding.Unicode.GetBytes(text));
    }

    /// <summary>
    /// Writes a token with a 2-byte length ahead of its body.
    /// </summary>
    private void Token(byte token, Action body)
    {
        _writer.Write(token);
        var start = _reply.Position;
        _writer.Write((ushort)0);
        body();
        var end = _reply.Position;
        _reply.Position = start;
        _writer.Write((ushort)(end - start - 2));
        _reply.Position = end;
    }

    private void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, () =>
    {
        _writer.Write(type);
        _writer.Write((byte)newValue.Length);
        _writer.Write(newValue);
        _writer.Write((byte)oldValue.Length);
        _writer.Write(oldValue);
    });

    /// <summary>
    /// Writes an ERROR token and the DONE (or DONEPROC) token with the error bit that ends the reply.
    /// </summary>
    private void Error(string message, byte done)
    {
        Token(0xAA, () =>
        {
            _writer.Write(50000);
            _writer.Write((byte)1);
            _writer.Write((byte)16);
            _writer.Write((ushort)message.Length);
            _writer.Write(Encoding.Unicode.GetBytes(message));
            ShortText("SQL Server stand-in");
            ShortText("");
            _writer.Write(1);
        });
        Done(done, 0x02, 0);
    }

    /// <summary>
    /// Reports a failed statement with PostgreSQL's own message text, without its SQLSTATE prefix.
    /// </summary>
    private void Error(Exception e, byte done) => Error(e is PostgresException pg ? pg.MessageText : e.Message, done);

    private void Done(byte token, ushort status, long rows, ushort command = 0)
    {
        _writer.Write(token);
        _writer.Write(status);
        _writer.Write(command);
        _writer.Write(rows);
    }
}

/// <summary>
/// One RPC parameter, with the PostgreSQL type that its TDS type stands for.
/// </summary>
internal class RpcParameter
{
    public string Name;
    public bool Output;
    public NpgsqlDbType Type;
    public object Value;

    /// <summary>
    /// The name without its '@', as PostgreSQL knows the argument and Npgsql the parameter.
    /// </summary>
    public string Argument => Name.TrimStart('@');

    /// <summary>
    /// Reads name, status, TYPE_INFO and value: intn, bitn, fltn and (n)varchar.
    /// </summary>
    public static RpcParameter Read(byte[] request, ref int pos)
    {
        var p = new RpcParameter { Name = Encoding.Unicode.GetString(request, pos + 1, request[pos] * 2) };
        pos += 1 + request[pos] * 2;
        p.Output = (request[pos++] & 0x01) != 0;
        var type = request[pos++];
        if (type == 0xE7 || type == 0xA7)
        {
            // 2-byte maximum and collation, then a 2-byte length in bytes, 0xFFFF for NULL; for a
            // maximum of 0xFFFF, (n)varchar(max), an 8-byte length (all ones for NULL), then chunks
            // of a 4-byte length and the bytes, up to an empty one.
            var max = BitConverter.ToUInt16(request, pos);
            pos += 7;
            var text = new MemoryStream();
            bool isNull;
            if (max != 0xFFFF)
            {
                var textLength = BitConverter.ToUInt16(request, pos);
                isNull = textLength == 0xFFFF;
                text.Write(request, pos + 2, isNull ? 0 : textLength);
                pos += 2 + (int)text.Length;
            }
            else
            {
                isNull = BitConverter.ToUInt64(request, pos) == ulong.MaxValue;
                pos += 8;
                for (int chunk; !isNull && (chunk = BitConverter.ToInt32(request, pos)) > 0; pos += 4 + chunk)
                {
                    text.Write(request, pos + 4, chunk);
                }
                pos += isNull ? 0 : 4;
            }
            p.Type = NpgsqlDbType.Text;
            p.Value = isNull ? DBNull.Value : (type == 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(text.ToArray());
            return p;
        }
        if (type == 0x63)
        {
            // ntext, as texts over 4000 characters come: 4-byte maximum, collation, 4-byte length.
            var ntextLength = BitConverter.ToInt32(request, pos + 9);
            pos += 13;
            p.Type = NpgsqlDbType.Text;
            p.Value = ntextLength < 0 ? DBNull.Value : Encoding.Unicode.GetString(request, pos, ntextLength);
            pos += Math.Max(ntextLength, 0);
            return p;
        }
        if (type != 0x26 && type != 0x68 && type != 0x6D)
        {
            throw new NotSupportedException($"The stand-in takes no parameters of TDS type 0x{type:X2}.");
        }
        // 1-byte maximum, then a 1-byte length (0 for NULL) and the little-endian value.
        int size = request[pos], length = request[pos + 1];
        var bytes = request.AsSpan(pos + 2, length);
        pos += 2 + length;
        p.Type = type == 0x68 ? NpgsqlDbType.Boolean : type == 0x6D ? NpgsqlDbType.Double : size == 8 ? NpgsqlDbType.Bigint : NpgsqlDbType.Integer;
        p.Value = length == 0 ? DBNull.Value
            : type == 0x68 ? bytes[0] != 0
            : type == 0x6D ? (length == 8 ? BitConverter.ToDouble(bytes) : BitConverter.ToSingle(bytes))
            : length == 8 ? BitConverter.ToInt64(bytes)
            : (object)(length == 4 ? BitConverter.ToInt32(bytes) : length == 2 ? BitConverter.ToInt16(bytes) : bytes[0]);
        return p;
    }
}
