// Stand-in for Microsoft SQL Server: the server's token stream (MS-TDS 2.2.7): LOGINACK, ENVCHANGE, DONE,
// ERROR, COLMETADATA and ROW, with SQL Server column types taken from MariaDB's result metadata.
using System.Buffers.Binary;
using System.Data.Common;
using System.Globalization;
using System.Numerics;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn
{
    internal enum TdsKind { Bit, Int, Float, Decimal, DateTime, Date, NVarChar, VarBinary }

    /// <summary>One result column as SQL Server would describe it. MaxLength -1 is (MAX).</summary>
    internal sealed class TdsColumn
    {
        public string Name { get; set; } = "";
        public TdsKind Kind { get; set; }
        public int Size { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public int MaxLength { get; set; }

        public static TdsColumn FromMariaDb(DbColumn column)
        {
            var c = new TdsColumn { Name = column.ColumnName };
            var size = column.ColumnSize ?? 0;
            switch (((MySqlDbColumn)column).ProviderType)
            {
                case MySqlDbType.Bool: c.Kind = TdsKind.Bit; break;                       // TINYINT(1)
                case MySqlDbType.UByte: c.Kind = TdsKind.Int; c.Size = 1; break;           // tinyint is unsigned in SQL Server
                case MySqlDbType.Byte: case MySqlDbType.Int16: case MySqlDbType.Year: c.Kind = TdsKind.Int; c.Size = 2; break;
                case MySqlDbType.UInt16: case MySqlDbType.Int24: case MySqlDbType.UInt24: case MySqlDbType.Int32: c.Kind = TdsKind.Int; c.Size = 4; break;
                case MySqlDbType.UInt32: case MySqlDbType.Int64: c.Kind = TdsKind.Int; c.Size = 8; break;
                case MySqlDbType.UInt64: c.Kind = TdsKind.Decimal; c.Precision = 20; break;
                case MySqlDbType.Float: c.Kind = TdsKind.Float; c.Size = 4; break;
                case MySqlDbType.Double: c.Kind = TdsKind.Float; c.Size = 8; break;
                case MySqlDbType.Decimal: case MySqlDbType.NewDecimal:
                    c.Kind = TdsKind.Decimal;
                    c.Precision = (byte)Math.Clamp(column.NumericPrecision ?? 38, 1, 38);
                    c.Scale = (byte)Math.Min(column.NumericScale ?? 0, c.Precision);
                    break;
                case MySqlDbType.DateTime: case MySqlDbType.Timestamp: c.Kind = TdsKind.DateTime; break;
                case MySqlDbType.Date: case MySqlDbType.Newdate: c.Kind = TdsKind.Date; break;
                case MySqlDbType.Binary: case MySqlDbType.VarBinary: case MySqlDbType.TinyBlob: case MySqlDbType.Blob:
                case MySqlDbType.MediumBlob: case MySqlDbType.LongBlob:
                    c.Kind = TdsKind.VarBinary;
                    c.MaxLength = size is > 0 and <= 8000 ? size : -1;
                    break;
                default:                                                                  // VARCHAR, CHAR, TEXT, TIME, ENUM...
                    // Types that reach this default, TIME among them, are sent to the client as
                    // nvarchar text rather than as a SQL Server time column.
                    c.Kind = TdsKind.NVarChar;
                    c.MaxLength = size is > 0 and <= 4000 ? size * 2 : -1;
                    break;
            }
            return c;
        }
    }

    /// <summary>Builds one response message and sends it in packets as it grows.</summary>
    internal sealed class TdsResponse
    {
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        public const byte EnvDatabase = 1, EnvLanguage = 2, EnvPacketSize = 4, EnvCollation = 7;

        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime DateTimeBase = new(1900, 1, 1);

        private readonly TdsTransport _transport;
        private MemoryStream _buffer = new();

        public TdsResponse(TdsTransport transport)
        {
            _transport = transport;
        }

        public void LoginAck()
        {
            WithLength(0xAD, () =>
            {
                Byte(1);                                          // SQL_TSQL
                // Always reports TDS 7.4 and version 16.0.1000, whatever TDS version the client
                // asked for in LOGIN7, whereas SQL Server acknowledges the version it agrees to
                // with that client.
                Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });     // TDS 7.4
                BVarChar("Microsoft SQL Server");
                Bytes(new byte[] { 16, 0, 0x03, 0xE8 });          // 16.0.1000
            });
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            WithLength(0xE3, () =>
            {
                Byte(type);
                BVarChar(newValue);
                BVarChar(oldValue);
            });
        }

        public void EnvChangeCollation()
        {
            WithLength(0xE3, () =>
            {
                Byte(EnvCollation);
                Byte((byte)Collation.Length);
                Bytes(Collation);
                Byte(0);
            });
        }

        /// <summary>FEATUREEXTACK with no feature taken up.</summary>
        public void FeatureExtAck()
        {
            Byte(0xAE);
            Byte(0xFF);
        }

        public void DoneToken(byte token, ushort status, ushort currentCommand, long rowCount)
        {
            Byte(token);
            UShort(status);
            UShort(currentCommand);
            Long(rowCount);
        }

        public void Error(int number, byte severity, string message)
        {
            WithLength(0xAA, () =>
            {
                Int(number);
                // The state (1), server name, empty procedure name and line number (1) written
                // here are fixed, while SQL Server sends the real error state, its own server name
                // and the line of the batch that failed.
                Byte(1);
                Byte(severity);
                UShort(message.Length);
                Bytes(Encoding.Unicode.GetBytes(message));
                BVarChar("SQLSERVER-STANDIN");
                BVarChar("");
                Int(1);
            });
        }

        public void ColMetadata(IReadOnlyList<TdsColumn> columns)
        {
            Byte(0x81);
            UShort(columns.Count);
            foreach (var c in columns)
            {
                // always fNullable: SqlClient reads a non-nullable column as the fixed-length type (INT4, not INTN)
                Int(0);
                UShort(0x0001);
                switch (c.Kind)
                {
                    case TdsKind.Bit: Byte(0x68); Byte(1); break;
                    case TdsKind.Int: Byte(0x26); Byte((byte)c.Size); break;
                    case TdsKind.Float: Byte(0x6D); Byte((byte)c.Size); break;
                    case TdsKind.Decimal: Byte(0x6A); Byte(DecimalLength(c.Precision)); Byte(c.Precision); Byte(c.Scale); break;
                    case TdsKind.DateTime: Byte(0x6F); Byte(8); break;
                    case TdsKind.Date: Byte(0x28); break;
                    // Every string column carries this one SQL_Latin1_General_CP1_CI_AS collation,
                    // whereas SQL Server sends each column's own collation.
                    case TdsKind.NVarChar: Byte(0xE7); UShort(c.MaxLength < 0 ? 0xFFFF : c.MaxLength); Bytes(Collation); break;
                    case TdsKind.VarBinary: Byte(0xA5); UShort(c.MaxLength < 0 ? 0xFFFF : c.MaxLength); break;
                }
                BVarChar(c.Name.Length > 128 ? c.Name[..128] : c.Name);
            }
        }

        public void Row(IReadOnlyList<TdsColumn> columns, DbDataReader reader)
        {
            Byte(0xD1);
            for (var i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                switch (c.Kind)
                {
                    case TdsKind.Bit:
                    case TdsKind.Int:
                    case TdsKind.Float:
                    case TdsKind.Decimal:
                    case TdsKind.DateTime:
                    case TdsKind.Date:
                        if (value == null)
                            Byte(0);
                        else
                            FixedValue(c, value);
                        break;
                    case TdsKind.NVarChar:
                        VarValue(c, value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!));
                        break;
                    case TdsKind.VarBinary:
                        VarValue(c, (byte[]?)value);
                        break;
                }
            }
        }

        private void FixedValue(TdsColumn c, object value)
        {
            switch (c.Kind)
            {
                case TdsKind.Bit:
                    Byte(1);
                    Byte((byte)(Convert.ToBoolean(value) ? 1 : 0));
                    break;
                case TdsKind.Int:
                    Byte((byte)c.Size);
                    Span<byte> bytes = stackalloc byte[8];
                    BinaryPrimitives.WriteInt64LittleEndian(bytes, Convert.ToInt64(value));
                    Bytes(bytes[..c.Size]);
                    break;
                case TdsKind.Float:
                    Byte((byte)c.Size);
                    if (c.Size == 4)
                        Int(BitConverter.SingleToInt32Bits(Convert.ToSingle(value)));
                    else
                        Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value)));
                    break;
                case TdsKind.Decimal:
                    var bits = decimal.GetBits(Math.Round(Convert.ToDecimal(value), Math.Min((int)c.Scale, 28)));
                    var digits = (new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0])
                        * BigInteger.Pow(10, c.Scale - ((bits[3] >> 16) & 0xFF));
                    var magnitude = new byte[DecimalLength(c.Precision) - 1];
                    digits.TryWriteBytes(magnitude, out _, isUnsigned: true);
                    Byte((byte)(magnitude.Length + 1));
                    Byte((byte)(bits[3] < 0 ? 0 : 1));
                    Bytes(magnitude);
                    break;
                case TdsKind.DateTime:
                    // days since 1900-01-01, then 1/300 seconds since midnight
                    const long ticksPerDay = 300L * 86400;
                    var ticks300 = (long)Math.Round(((DateTime)value - DateTimeBase).Ticks * 3m / 100000m);
                    var dayCount = (long)Math.Floor(ticks300 / (decimal)ticksPerDay);
                    Byte(8);
                    Int((int)dayCount);
                    Int((int)(ticks300 - dayCount * ticksPerDay));
                    break;
                case TdsKind.Date:
                    var days = ((DateTime)value).Date.Subtract(DateTime.MinValue).Days;
                    Byte(3);
                    Byte((byte)days);
                    Byte((byte)(days >> 8));
                    Byte((byte)(days >> 16));
                    break;
            }
        }

        /// <summary>A length-prefixed value, or a PLP one (MS-TDS 2.2.5.2.3) for (MAX) columns.</summary>
        private void VarValue(TdsColumn c, byte[]? data)
        {
            if (c.MaxLength >= 0)
            {
                UShort(data?.Length ?? 0xFFFF);
            }
            else if (data == null)
            {
                Long(-1);
                return;
            }
            else
            {
                Long(data.Length);
                if (data.Length > 0)
                    Int(data.Length);
            }
            if (data != null)
                Bytes(data);
            if (c.MaxLength < 0)
                Int(0);
        }

        private static byte DecimalLength(byte precision) =>
            precision <= 9 ? (byte)5 : precision <= 19 ? (byte)9 : precision <= 28 ? (byte)13 : (byte)17;

        /// <summary>Sends the whole packets gathered so far; the rest stays for the next call.</summary>
        public async Task FlushFullPacketsAsync()
        {
            var room = _transport.PacketSize - 8;
            if (_buffer.Length < room)
                return;
            var whole = (int)(_buffer.Length / room * room);
            var data = _buffer.GetBuffer().AsMemory(0, (int)_buffer.Length);
            await _transport.WritePacketsAsync(TdsTransport.TabularResult, data[..whole], false);
            var rest = new MemoryStream();
            rest.Write(data[whole..].Span);
            _buffer = rest;
        }

        /// <summary>Sends what is left as the end of the message.</summary>
        public async Task EndAsync()
        {
            await _transport.WritePacketsAsync(TdsTransport.TabularResult, _buffer.GetBuffer().AsMemory(0, (int)_buffer.Length), true);
            _buffer = new MemoryStream();
        }

        private void WithLength(byte token, Action body)
        {
            var outer = _buffer;
            _buffer = new MemoryStream();
            body();
            var inner = _buffer;
            _buffer = outer;
            Byte(token);
            UShort((int)inner.Length);
            Bytes(inner.GetBuffer().AsSpan(0, (int)inner.Length));
        }

        private void BVarChar(string value)
        {
            Byte((byte)value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        private void Byte(byte value) => _buffer.WriteByte(value);

        private void Bytes(ReadOnlySpan<byte> value) => _buffer.Write(value);

        private void UShort(int value)
        {
            Span<byte> b = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value);
            Bytes(b);
        }

        private void Int(int value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(b, value);
            Bytes(b);
        }

        private void Long(long value)
        {
            Span<byte> b = stackalloc byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(b, value);
            Bytes(b);
        }
    }
}
