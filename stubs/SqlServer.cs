// Stand-in for SQL Server: enough of TDS 7.4 for Microsoft.Data.SqlClient with Encrypt=true (pre-login answers
// that encryption is on, then TLS 1.2 with a self-signed certificate made at start, whose public part is written
// to SqlServer:Certificate in the temp folder for clients to pin): pre-login, login, SQL batch, RPC by procedure
// name and sp_executesql. The SQL runs in SQLite, in memory: Sql/schema.sql at start, Sql/NAME.sql for procedure NAME.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stubs;

public sealed class SqlServer(IConfiguration configuration, ILogger<SqlServer> logger) : IHostedService
{
    private const byte Batch = 0x01, Rpc = 0x03, Login = 0x10, PreLogin = 0x12;
    private const byte IntN = 0x26, FloatN = 0x6D, BitN = 0x68, NVarChar = 0xE7;
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private static readonly string SqlFolder = Path.Combine(AppContext.BaseDirectory, "Sql");

    private readonly SqliteConnection _database = new("Data Source=:memory:");
    private readonly Lock _lock = new();
    private TcpListener? _listener;
    private X509Certificate2? _certificate;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _database.Open();
        Execute(File.ReadAllText(Path.Combine(SqlFolder, "schema.sql")), []);

        using var key = ECDsa.Create();
        using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        var certificateFile = Path.Combine(Path.GetTempPath(), configuration["SqlServer:Certificate"]!);
        File.WriteAllText(certificateFile, certificate.ExportCertificatePem());

        _listener = new TcpListener(IPAddress.Loopback, configuration.GetValue<int>("SqlServer:Port"));
        _listener.Start();
        logger.LogInformation("SQL Server stand-in listens on {endpoint}, its certificate is {file}", _listener.LocalEndpoint, certificateFile);
        _ = Accept(_listener);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _listener?.Stop();
        _database.Dispose();
        return Task.CompletedTask;
    }

    private async Task Accept(TcpListener listener)
    {
        try
        {
            while (true)
                _ = Serve(await listener.AcceptTcpClientAsync());
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        var packetSize = 4096;

        try
        {
            while (await ReadMessage(stream) is var (type, message))
            {
                var reply = type switch
                {
                    PreLogin => PreLoginReply(),
                    Login => LoginReply(message, ref packetSize),
                    Batch => Reply(() => Execute(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message), message.Length - BitConverter.ToInt32(message)), []), false),
                    Rpc => Reply(() => ExecuteRpc(message), true),
                    _ => Reply(() => [], false),
                };

                await WriteMessage(stream, reply, type == Login ? 4096 : packetSize);

                if (type == PreLogin)
                    stream = await Encrypt(client.GetStream());
            }
        }
        catch (Exception exception) when (exception is IOException or AuthenticationException)
        {
        }
    }

    /// <summary>
    /// TLS handshake; after it, all TDS packets go inside TLS
    /// </summary>
    private async Task<Stream> Encrypt(NetworkStream network)
    {
        var handshake = new PreLoginStream(network);
        var tls = new SslStream(handshake);
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate, EnabledSslProtocols = SslProtocols.Tls12 });
        handshake.Done = true;
        return tls;
    }

    /// <summary>
    /// Until Done, TLS records travel as the payload of PRELOGIN packets; then the bytes go as they are
    /// </summary>
    private sealed class PreLoginStream(NetworkStream network) : Stream
    {
        private int _left;
        public bool Done;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            if (Done)
                return await network.ReadAsync(buffer, token);

            if (_left == 0)
            {
                var header = new byte[8];
                await network.ReadExactlyAsync(header, token);
                _left = (header[2] << 8 | header[3]) - 8;
            }

            var read = await network.ReadAsync(buffer[..Math.Min(buffer.Length, _left)], token);
            _left -= read;
            return read;
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
            => Done ? network.WriteAsync(buffer, token) : network.WriteAsync((byte[])[PreLogin, 1, (byte)((buffer.Length + 8) >> 8), (byte)(buffer.Length + 8), 0, 0, 0, 0, .. buffer.Span], token);

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().Result;
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().Wait();
        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    private static async Task<(byte Type, byte[] Message)?> ReadMessage(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (await stream.ReadAtLeastAsync(header, 8, throwOnEndOfStream: false) < 8)
                return null;

            var body = new byte[(header[2] << 8 | header[3]) - 8];
            await stream.ReadExactlyAsync(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);

        return (header[0], message.ToArray());
    }

    private static async Task WriteMessage(Stream stream, byte[] reply, int packetSize)
    {
        var packets = new MemoryStream();
        byte packetId = 1;
        var offset = 0;
        do
        {
            var length = Math.Min(packetSize - 8, reply.Length - offset);
            var last = offset + length == reply.Length;
            packets.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0]);
            packets.Write(reply, offset, length);
            offset += length;
        } while (offset < reply.Length);

        await stream.WriteAsync(packets.ToArray());
    }

    /// <summary>
    /// VERSION and ENCRYPTION = 1 (on)
    /// </summary>
    private static byte[] PreLoginReply() => [0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x01];

    /// <summary>
    /// Login always succeeds. The user name and password in the LOGIN7 record are never read, and
    /// the requested database is echoed back without a check, whereas SQL Server rejects a wrong
    /// password or an unknown database.
    /// </summary>
    private static byte[] LoginReply(byte[] login, ref int packetSize)
    {
        var requested = BitConverter.ToInt32(login, 8);
        var oldSize = packetSize;
        var newSize = packetSize = requested > 512 ? requested : packetSize;
        var database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);

        var w = new BinaryWriter(new MemoryStream());
        Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database == "" ? "master" : database); BVarChar(t, "master"); });
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, newSize.ToString()); BVarChar(t, oldSize.ToString()); });
        Token(w, 0xAD, t => { t.Write((byte)1); t.Write([0x74, 0, 0, 4]); BVarChar(t, "SQL Server stand-in"); t.Write([16, 0, 0, 0]); });
        Done(w, 0xFD, 0, 0);

        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>
    /// The result sets, or an error that SqlClient turns into SqlException
    /// </summary>
    private byte[] Reply(Func<List<(string[] Columns, byte[] Types, List<object[]> Rows)>> execute, bool rpc)
    {
        var w = new BinaryWriter(new MemoryStream());
        try
        {
            foreach (var (columns, types, rows) in execute())
            {
                ColumnMetadata(w, columns, types);
                foreach (var row in rows)
                {
                    w.Write((byte)0xD1);
                    for (var i = 0; i < row.Length; i++)
                        Value(w, types[i], row[i]);
                }
                Done(w, rpc ? (byte)0xFF : (byte)0xFD, 0x11, rows.Count);
            }
            Done(w, rpc ? (byte)0xFE : (byte)0xFD, 0, 0);
        }
        catch (Exception exception)
        {
            logger.LogWarning("Ошибка SQL: {message}", exception.Message);
            w = new BinaryWriter(new MemoryStream());
            // Every error goes out as number 50000, state 1, class 16 with the exception text,
            // whereas SQL Server sends each error with its own number and severity.
            Token(w, 0xAA, t =>
            {
                t.Write(50000); t.Write((byte)1); t.Write((byte)16);
                t.Write((ushort)exception.Message.Length); t.Write(Encoding.Unicode.GetBytes(exception.Message));
                BVarChar(t, "stubs"); BVarChar(t, ""); t.Write(1);
            });
            Done(w, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
        }

        return ((MemoryStream)w.BaseStream).ToArray();
    }

    private List<(string[], byte[], List<object[]>)> ExecuteRpc(byte[] message)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.ReadBytes(r.ReadInt32() - 4);
        var nameLength = r.ReadUInt16();
        // Of the numbered system procedures only sp_executesql is known. Any other id becomes the
        // name "?" and fails as a missing procedure, whereas SQL Server runs the others too.
        var procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();

        var parameters = new List<(string Name, object? Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
            parameters.Add((Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), ReadValue(r)));

        if (procedure == "sp_executesql")
            return Execute((string)parameters[0].Value!, parameters.Skip(2));

        var file = Path.Combine(SqlFolder, Path.GetFileName(procedure) + ".sql");
        if (!File.Exists(file))
            throw new InvalidOperationException($"Could not find stored procedure '{procedure}'.");

        return Execute(File.ReadAllText(file), parameters);
    }

    private static object? ReadValue(BinaryReader r)
    {
        r.ReadByte();
        var type = r.ReadByte();
        if (type is IntN or FloatN or BitN)
        {
            r.ReadByte();
            var data = r.ReadBytes(r.ReadByte());
            return data.Length == 0 ? null : type switch
            {
                IntN => data.Length == 4 ? BitConverter.ToInt32(data) : BitConverter.ToInt64(data),
                FloatN => BitConverter.ToDouble(data),
                _ => data[0] != 0,
            };
        }

        // Parameters of any other type, such as uniqueidentifier or datetime, fail the whole
        // request, whereas SQL Server accepts them.
        if (type != NVarChar)
            throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");

        var maxLength = r.ReadUInt16();
        r.ReadBytes(5);
        byte[]? text;
        if (maxLength != 0xFFFF)
        {
            var length = r.ReadUInt16();
            text = length == 0xFFFF ? null : r.ReadBytes(length);
        }
        else if (r.ReadUInt64() == ulong.MaxValue)
            text = null;
        else
        {
            var plp = new MemoryStream();
            for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                plp.Write(r.ReadBytes((int)chunk));
            text = plp.ToArray();
        }

        return text is null ? null : Encoding.Unicode.GetString(text);
    }

    private List<(string[], byte[], List<object[]>)> Execute(string sql, IEnumerable<(string Name, object? Value)> parameters)
    {
        // One lock makes queries from all connections run one at a time; SQL Server runs them
        // concurrently.
        lock (_lock)
        {
            using var command = _database.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);

            using var reader = command.ExecuteReader();
            var results = new List<(string[], byte[], List<object[]>)>();
            do
            {
                if (reader.FieldCount == 0)
                    continue;

                var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }

                // A column's type comes from its first non-null value, and a column with no such
                // value is sent as nvarchar, whereas SQL Server reports each column's declared
                // type.
                var types = columns.Select((_, i) => declared[i].Equals("BIT", StringComparison.OrdinalIgnoreCase)
                    ? BitN
                    : rows.Select(row => row[i]).FirstOrDefault(value => value is not DBNull) switch
                    {
                        long => IntN,
                        double => FloatN,
                        _ => NVarChar,
                    }).ToArray();
                results.Add((columns, types, rows));
            } while (reader.NextResult());

            return results;
        }
    }

    /// <summary>
    /// Types: bigint (INTN 8), float (FLTN 8), bit (BITN) and nvarchar(max)
    /// </summary>
    private static void ColumnMetadata(BinaryWriter w, string[] columns, byte[] types)
    {
        w.Write((byte)0x81);
        w.Write((ushort)columns.Length);
        for (var i = 0; i < columns.Length; i++)
        {
            w.Write(0);
            // Every column is flagged nullable, whereas SQL Server clears that flag for NOT NULL
            // columns.
            w.Write((ushort)1);
            switch (types[i])
            {
                case NVarChar:
                    w.Write(NVarChar); w.Write((ushort)0xFFFF); w.Write(Collation);
                    break;
                default:
                    w.Write(types[i]); w.Write((byte)(types[i] == BitN ? 1 : 8));
                    break;
            }
            BVarChar(w, columns[i]);
        }
    }

    private static void Value(BinaryWriter w, byte type, object value)
    {
        if (value is DBNull)
        {
            if (type == NVarChar)
                w.Write(ulong.MaxValue);
            else
                w.Write((byte)0);
            return;
        }

        switch (type)
        {
            case NVarChar:
                var text = Encoding.Unicode.GetBytes(Convert.ToString(value)!);
                w.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    w.Write(text.Length); w.Write(text);
                }
                w.Write(0);
                break;
            case FloatN:
                w.Write((byte)8); w.Write(Convert.ToDouble(value));
                break;
            case BitN:
                w.Write((byte)1); w.Write(Convert.ToBoolean(value));
                break;
            default:
                w.Write((byte)8); w.Write(Convert.ToInt64(value));
                break;
        }
    }

    private static void Done(BinaryWriter w, byte token, ushort status, long rowCount)
    {
        w.Write(token); w.Write(status); w.Write((ushort)0xC1); w.Write(rowCount);
    }

    private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var content = new MemoryStream();
        body(new BinaryWriter(content));
        w.Write(token); w.Write((ushort)content.Length); w.Write(content.ToArray());
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length); w.Write(Encoding.Unicode.GetBytes(text));
    }
}
