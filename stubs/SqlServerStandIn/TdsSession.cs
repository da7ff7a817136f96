// Stand-in for Microsoft SQL Server: one client connection. PRELOGIN and TLS, LOGIN7, then SQL batches and
// sp_executesql RPC calls, each run on the session's own MariaDB connection.
using System.Buffers.Binary;
using System.Net.Security;
using System.Numerics;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn
{
    internal sealed class TdsSession
    {
        private static readonly Regex UseStatement = new(@"^\s*USE\s+\[?([^\]\s;]+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);

        // MariaDB error numbers that have a SQL Server counterpart the client may look for
        private static readonly Dictionary<int, int> ErrorNumbers = new()
        {
            [1064] = 102,   // syntax error
            [1054] = 207,   // invalid column name
            [1146] = 208,   // invalid object name
            [1049] = 911    // database does not exist
        };

        private readonly TdsTransport _transport;
        private readonly X509Certificate2 _certificate;
        private readonly string _mariaHost;
        private readonly uint _mariaPort;
        private MySqlConnection _db = null!;
        private string _loginDatabase = "master";
        private string _database = "master";

        public TdsSession(Stream stream, X509Certificate2 certificate, string mariaHost, uint mariaPort)
        {
            _transport = new TdsTransport(stream);
            _certificate = certificate;
            _mariaHost = mariaHost;
            _mariaPort = mariaPort;
        }

        public async Task RunAsync()
        {
            var preLogin = await _transport.ReadMessageAsync();
            if (preLogin is not { Type: TdsTransport.PreLogin })
                return;
            // ENCRYPT_ON is answered with ON; a client that asked for OFF is told encryption is required
            var clientEncryption = PreLoginOption(preLogin.Value.Data, 0x01);
            await _transport.WritePacketsAsync(TdsTransport.TabularResult, PreLoginResponse(clientEncryption == 0x01 ? (byte)0x01 : (byte)0x03), true);

            var tls = new PreLoginTlsStream(_transport.Stream);
            var ssl = new SslStream(tls);
            // SqlClient leaves TLS 1.3 to TDS 8 (Encrypt=Strict); inside PRELOGIN it speaks TLS 1.2
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                EnabledSslProtocols = SslProtocols.Tls12
            });
            tls.Handshaking = false;
            _transport.Stream = ssl;

            var login = await _transport.ReadMessageAsync();
            if (login is not { Type: TdsTransport.Login7 } || !await LoginAsync(login.Value.Data))
                return;

            await using (_db)
            {
                // On a reset request only the current database goes back to the login one; SQL
                // Server also resets session options and drops temporary tables, but here the
                // MariaDB session keeps whatever state the previous user left.
                while (await _transport.ReadMessageAsync() is { } request)
                {
                    // RESETCONNECTION / RESETCONNECTIONSKIPTRAN: a pooled connection is handed out again
                    if ((request.Status & 0x18) != 0 && _database != _loginDatabase)
                        await ChangeDatabaseAsync(_loginDatabase);

                    var response = new TdsResponse(_transport);
                    switch (request.Type)
                    {
                        case TdsTransport.SqlBatch:
                            var headers = BinaryPrimitives.ReadInt32LittleEndian(request.Data);
                            await ExecuteAsync(response, Encoding.Unicode.GetString(request.Data, headers, request.Data.Length - headers), new(), false);
                            break;
                        case TdsTransport.Rpc:
                            await RpcAsync(response, request.Data);
                            break;
                        // Requests are read only between batches, so an attention is seen only
                        // after the running command has finished and cancels nothing; the reply is
                        // just the DONE with the attention bit that SQL Server sends to
                        // acknowledge a cancel.
                        case TdsTransport.Attention:
                            response.DoneToken(TdsResponse.Done, TdsResponse.DoneAttention, 0, 0);
                            await response.EndAsync();
                            break;
                        // Every other packet type is refused with error 50000, among them the
                        // transaction-manager requests that SqlClient sends for BeginTransaction,
                        // which SQL Server would carry out.
                        default:
                            response.Error(50000, 16, $"The SQL Server stand-in does not take TDS packets of type 0x{request.Type:X2}.");
                            response.DoneToken(TdsResponse.Done, TdsResponse.DoneError, 0, 0);
                            await response.EndAsync();
                            break;
                    }
                }
            }
        }

        private static byte PreLoginOption(byte[] data, byte token)
        {
            for (var i = 0; data[i] != 0xFF; i += 5)
            {
                if (data[i] == token)
                    return data[BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 1))];
            }
            return 0x00;
        }

        /// <summary>VERSION, ENCRYPTION, INSTOPT, THREADID (empty) and MARS (off).</summary>
        private static byte[] PreLoginResponse(byte encryption)
        {
            var options = new (byte Token, byte[] Value)[]
            {
                (0x00, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }),
                (0x01, new[] { encryption }),
                (0x02, new byte[] { 0 }),
                (0x03, Array.Empty<byte>()),
                (0x04, new byte[] { 0 })
            };
            var data = new List<byte>();
            var offset = options.Length * 5 + 1;
            foreach (var (token, value) in options)
            {
                data.AddRange(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(value.Length >> 8), (byte)value.Length });
                offset += value.Length;
            }
            data.Add(0xFF);
            foreach (var (_, value) in options)
                data.AddRange(value);
            return data.ToArray();
        }

        /// <summary>
        /// LOGIN7 (MS-TDS 2.2.6.4). The SQL login's user name and password open the MariaDB connection;
        /// the initial catalog is the MariaDB database of the same name (`master`: none).
        /// </summary>
        private async Task<bool> LoginAsync(byte[] data)
        {
            string Field(int at, bool password = false)
            {
                var offset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
                var bytes = data.AsSpan(offset, BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 2)) * 2).ToArray();
                if (password)
                {
                    for (var i = 0; i < bytes.Length; i++)
                    {
                        var b = bytes[i] ^ 0xA5;
                        bytes[i] = (byte)((b << 4) | (b >> 4));
                    }
                }
                return Encoding.Unicode.GetString(bytes);
            }

            var packetSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
            var integratedSecurity = (data[25] & 0x80) != 0;
            var featureExtension = (data[27] & 0x10) != 0;
            var user = Field(40);
            var database = Field(68);
            _loginDatabase = _database = database.Length == 0 ? "master" : database;

            var response = new TdsResponse(_transport);
            try
            {
                if (integratedSecurity)
                    throw new InvalidOperationException("Windows authentication is not available on the SQL Server stand-in; use a SQL login.");
                _db = new MySqlConnection(new MySqlConnectionStringBuilder
                {
                    Server = _mariaHost,
                    Port = _mariaPort,
                    UserID = user,
                    Password = Field(44, true),
                    Database = MariaDbName(_database),
                    AllowUserVariables = true,
                    DefaultCommandTimeout = 0
                }.ConnectionString);
                await _db.OpenAsync();
                await new MySqlCommand("SET SESSION sql_mode = 'MSSQL'", _db).ExecuteNonQueryAsync();
            }
            catch (Exception ex) when (ex is MySqlException or InvalidOperationException)
            {
                if (ex is MySqlException { Number: 1049 })
                    response.Error(4060, 11, $"Cannot open database \"{_database}\" requested by the login. The login failed.");
                response.Error(18456, 14, $"Login failed for user '{user}'. {ex.Message}");
                response.DoneToken(TdsResponse.Done, TdsResponse.DoneError, 0, 0);
                await response.EndAsync();
                return false;
            }

            response.EnvChange(TdsResponse.EnvDatabase, _database, "master");
            response.EnvChangeCollation();
            response.EnvChange(TdsResponse.EnvLanguage, "us_english", "");
            response.LoginAck();
            if (featureExtension)
                response.FeatureExtAck();
            response.EnvChange(TdsResponse.EnvPacketSize, packetSize.ToString(), _transport.PacketSize.ToString());
            response.DoneToken(TdsResponse.Done, 0, 0, 0);
            await response.EndAsync();
            _transport.PacketSize = packetSize;
            return true;
        }

        /// <summary>An RPC request (MS-TDS 2.2.6.6); only sp_executesql, the call SqlClient makes for parameters.</summary>
        private async Task RpcAsync(TdsResponse response, byte[] data)
        {
            var r = new TdsReader(data, BinaryPrimitives.ReadInt32LittleEndian(data));
            var nameLength = r.UShort();
            var isExecuteSql = nameLength == 0xFFFF
                ? r.UShort() == 10
                : r.Unicode(nameLength).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            r.UShort();

            var values = new List<(string Name, object? Value)>();
            var problem = isExecuteSql ? null : "The SQL Server stand-in runs sp_executesql calls only.";
            try
            {
                // The loop stops at the first batch separator or end flag, so in a request holding
                // several RPC calls only the first one is run; SQL Server runs them all.
                while (r.Position < data.Length && data[r.Position] is not (0x80 or 0xFE or 0xFF))
                {
                    var name = r.Unicode(r.Byte());
                    // The parameter status byte is skipped, so output parameters go in as plain
                    // values and nothing comes back for them, and no RETURNSTATUS token precedes
                    // DONEPROC as it does with SQL Server.
                    r.Byte();
                    values.Add((name, r.Value()));
                }
            }
            catch (NotSupportedException ex)
            {
                problem ??= ex.Message;
            }

            if (problem != null || values.Count == 0 || values[0].Value is not string sql)
            {
                response.Error(2812, 16, problem ?? "sp_executesql needs the statement as its first parameter.");
                response.DoneToken(TdsResponse.DoneProc, TdsResponse.DoneError, 0, 0);
                await response.EndAsync();
                return;
            }
            // values[1] is the @params declaration; the values follow under their own @names
            await ExecuteAsync(response, sql, values.Skip(2).ToList(), true);
        }

        /// <summary>Runs the statement(s) on MariaDB and streams every result set back.</summary>
        private async Task ExecuteAsync(TdsResponse response, string tsql, List<(string Name, object? Value)> parameters, bool rpc)
        {
            var doneToken = rpc ? TdsResponse.DoneInProc : TdsResponse.Done;
            var alwaysMore = rpc ? TdsResponse.DoneMore : (ushort)0;
            try
            {
                // Only a batch that is nothing but a USE statement takes this path and sends the
                // database ENVCHANGE; SQL Server also switches the database and reports it for a
                // USE inside a longer batch.
                if (UseStatement.Match(tsql) is { Success: true } use)
                {
                    var old = _database;
                    await ChangeDatabaseAsync(use.Groups[1].Value);
                    response.EnvChange(TdsResponse.EnvDatabase, _database, old);
                    response.DoneToken(doneToken, alwaysMore, 0, 0);
                }
                else
                {
                    using var command = new MySqlCommand(TsqlRewriter.Rewrite(tsql), _db);
                    foreach (var (name, value) in parameters)
                        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                    await using var reader = await command.ExecuteReaderAsync();
                    var resultSets = 0;
                    for (var more = reader.FieldCount > 0; more; resultSets++)
                    {
                        var columns = (await reader.GetColumnSchemaAsync()).Select(TdsColumn.FromMariaDb).ToList();
                        response.ColMetadata(columns);
                        long rows = 0;
                        for (; await reader.ReadAsync(); rows++)
                        {
                            response.Row(columns, reader);
                            await response.FlushFullPacketsAsync();
                        }
                        more = await reader.NextResultAsync();
                        response.DoneToken(doneToken, (ushort)(TdsResponse.DoneCount | alwaysMore | (more ? TdsResponse.DoneMore : 0)), 0xC1, rows);
                    }
                    // A batch with no result set gets a single DONE with the rows affected by the
                    // whole batch, where SQL Server sends one DONE per statement; a negative count
                    // from the reader is sent as 0.
                    if (resultSets == 0)
                        response.DoneToken(doneToken, (ushort)(TdsResponse.DoneCount | alwaysMore), 0, Math.Max(0, reader.RecordsAffected));
                }
            }
            catch (Exception ex) when (ex is MySqlException or InvalidCastException or NotSupportedException or FormatException)
            {
                var number = ex is MySqlException my && ErrorNumbers.TryGetValue(my.Number, out var mapped) ? mapped : 50000;
                response.Error(number, 16, ex.Message);
                response.DoneToken(doneToken, (ushort)(TdsResponse.DoneError | alwaysMore), 0, 0);
            }
            if (rpc)
                response.DoneToken(TdsResponse.DoneProc, 0, 0, 0);
            await response.EndAsync();
        }

        private async Task ChangeDatabaseAsync(string database)
        {
            await _db.ChangeDatabaseAsync(MariaDbName(database) is { Length: > 0 } name ? name : "information_schema");
            _database = database;
        }

        private static string MariaDbName(string database) =>
            database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "" : database;
    }

    /// <summary>Reads the little-endian fields of a request, RPC parameter values among them (MS-TDS 2.2.5.5).</summary>
    internal sealed class TdsReader
    {
        private readonly byte[] _data;
        public int Position { get; private set; }

        public TdsReader(byte[] data, int position)
        {
            _data = data;
            Position = position;
        }

        public byte Byte() => _data[Position++];

        public ushort UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

        public int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

        public string Unicode(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

        private ReadOnlySpan<byte> Take(int count)
        {
            Position += count;
            return _data.AsSpan(Position - count, count);
        }

        /// <summary>TYPE_INFO followed by the value; null for a NULL.</summary>
        public object? Value()
        {
            var type = Byte();
            switch (type)
            {
                case 0x26:                                                   // INTN
                case 0x68:                                                   // BITN
                case 0x6D:                                                   // FLTN
                case 0x6E:                                                   // MONEYN
                case 0x6F:                                                   // DATETIMN
                case 0x24:                                                   // GUID
                {
                    Byte();
                    var length = Byte();
                    if (length == 0)
                        return null;
                    var v = Take(length);
                    return (type, length) switch
                    {
                        (0x26, 1) => v[0],
                        (0x26, 2) => BinaryPrimitives.ReadInt16LittleEndian(v),
                        (0x26, 4) => BinaryPrimitives.ReadInt32LittleEndian(v),
                        (0x26, _) => BinaryPrimitives.ReadInt64LittleEndian(v),
                        (0x68, _) => v[0] != 0,
                        (0x6D, 4) => BinaryPrimitives.ReadSingleLittleEndian(v),
                        (0x6D, _) => BinaryPrimitives.ReadDoubleLittleEndian(v),
                        (0x6E, 4) => BinaryPrimitives.ReadInt32LittleEndian(v) / 10000m,
                        (0x6E, _) => ((long)BinaryPrimitives.ReadInt32LittleEndian(v) << 32 | BinaryPrimitives.ReadUInt32LittleEndian(v[4..])) / 10000m,
                        (0x6F, 4) => new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(v)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(v[2..])),
                        (0x6F, _) => new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(v))
                            .AddTicks((long)Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(v[4..]) * 100000m / 3m)),
                        _ => new Guid(v)
                    };
                }
                case 0x6A:                                                   // DECIMALN
                case 0x6C:                                                   // NUMERICN
                {
                    Byte();
                    Byte();
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0)
                        return null;
                    var positive = Byte() == 1;
                    var digits = (decimal)new BigInteger(Take(length - 1), isUnsigned: true) / (decimal)BigInteger.Pow(10, scale);
                    return positive ? digits : -digits;
                }
                case 0x28:                                                   // DATEN
                {
                    var length = Byte();
                    return length == 0 ? null : DateTime.MinValue.AddDays(Days3(Take(3)));
                }
                case 0x2A:                                                   // DATETIME2N
                {
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0)
                        return null;
                    var time = Take(length - 3).ToArray();
                    var units = (long)new BigInteger(time, isUnsigned: true);
                    return DateTime.MinValue.AddDays(Days3(Take(3))).AddTicks(units * (long)Math.Pow(10, 7 - scale));
                }
                case 0xE7:                                                   // NVARCHAR
                case 0xEF:                                                   // NCHAR
                case 0xA7:                                                   // VARCHAR
                case 0xAF:                                                   // CHAR
                case 0xA5:                                                   // VARBINARY
                case 0xAD:                                                   // BINARY
                {
                    var maxLength = UShort();
                    if (type is not (0xA5 or 0xAD))
                        Take(5);
                    byte[]? bytes;
                    if (maxLength == 0xFFFF)
                    {
                        bytes = Plp();
                    }
                    else
                    {
                        var length = UShort();
                        bytes = length == 0xFFFF ? null : Take(length).ToArray();
                    }
                    // VARCHAR and CHAR bytes are always decoded as Latin-1 and the collation that
                    // came with the parameter is ignored, while SQL Server decodes them with that
                    // collation's code page.
                    return bytes == null ? null
                        : type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(bytes)
                        : type is 0xA7 or 0xAF ? Encoding.Latin1.GetString(bytes)
                        : bytes;
                }
                case 0x63:                                                   // NTEXT (a long @stmt)
                case 0x23:                                                   // TEXT
                {
                    Int();
                    Take(5);
                    var length = Int();
                    if (length < 0)
                        return null;
                    var bytes = Take(length);
                    return type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                // Types not listed above, time and datetimeoffset among them, are refused here,
                // although SQL Server accepts them as parameters.
                default:
                    throw new NotSupportedException($"The SQL Server stand-in does not take parameters of TDS type 0x{type:X2}.");
            }
        }

        private static int Days3(ReadOnlySpan<byte> v) => v[0] | v[1] << 8 | v[2] << 16;

        /// <summary>A PLP value (MS-TDS 2.2.5.2.3): total length, then chunks up to a zero-length one.</summary>
        private byte[]? Plp()
        {
            var total = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
            if (total == ulong.MaxValue)
                return null;
            var bytes = new MemoryStream();
            for (var chunk = Int(); chunk > 0; chunk = Int())
                bytes.Write(Take(chunk));
            return bytes.ToArray();
        }
    }
}
