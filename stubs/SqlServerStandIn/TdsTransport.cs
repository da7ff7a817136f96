// Stand-in for Microsoft SQL Server: TDS packet framing (MS-TDS 2.2.3) and the TLS that SqlClient carries
// inside PRELOGIN packets while the handshake runs.
using System.Buffers.Binary;

namespace SqlServerStandIn
{
    /// <summary>Reads whole TDS messages and writes messages split into packets.</summary>
    internal sealed class TdsTransport
    {
        public const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06,
            TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;

        public Stream Stream { get; set; }
        public int PacketSize { get; set; } = 4096;
        private byte _packetId;

        public TdsTransport(Stream stream)
        {
            Stream = stream;
        }

        /// <summary>The next message: its packet type, the first packet's status bits and the joined payload.</summary>
        public async Task<(byte Type, byte Status, byte[] Data)?> ReadMessageAsync()
        {
            var header = new byte[8];
            var data = new MemoryStream();
            byte type = 0, firstStatus = 0;
            for (var first = true; ; first = false)
            {
                if (!await ReadFullAsync(Stream, header, first))
                    return null;
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                var payload = new byte[length - 8];
                await ReadFullAsync(Stream, payload, false);
                data.Write(payload);
                if (first)
                {
                    type = header[0];
                    firstStatus = header[1];
                }
                if ((header[1] & 0x01) != 0)
                    return (type, firstStatus, data.ToArray());
            }
        }

        /// <summary>Writes data as packets of the negotiated size; the last one carries end-of-message when asked.</summary>
        public async Task WritePacketsAsync(byte type, ReadOnlyMemory<byte> data, bool endOfMessage)
        {
            var room = PacketSize - 8;
            do
            {
                var chunk = data[..Math.Min(room, data.Length)];
                data = data[chunk.Length..];
                var packet = new byte[chunk.Length + 8];
                packet[0] = type;
                packet[1] = (byte)(endOfMessage && data.IsEmpty ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                // The SPID field is always 52 in this stub, whereas SQL Server writes the id of
                // the client's own session there.
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 52);
                packet[6] = _packetId++;
                chunk.Span.CopyTo(packet.AsSpan(8));
                await Stream.WriteAsync(packet);
            }
            while (!data.IsEmpty);
            await Stream.FlushAsync();
        }

        /// <summary>Fills the buffer; false when the peer closed before the first byte (and that is allowed).</summary>
        public static async Task<bool> ReadFullAsync(Stream stream, byte[] buffer, bool eofAllowed)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read));
                if (n == 0)
                {
                    if (read == 0 && eofAllowed)
                        return false;
                    throw new EndOfStreamException("The client closed the connection.");
                }
                read += n;
            }
            return true;
        }
    }

    /// <summary>
    /// Sits under SslStream. While the TLS handshake runs, TLS records travel in the payload of PRELOGIN
    /// packets; once <see cref="Handshaking"/> is turned off the bytes pass through unchanged.
    /// </summary>
    internal sealed class PreLoginTlsStream : Stream
    {
        private readonly Stream _inner;
        private int _leftInPacket;
        public bool Handshaking { get; set; } = true;

        public PreLoginTlsStream(Stream inner)
        {
            _inner = inner;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!Handshaking)
                return await _inner.ReadAsync(buffer, cancellationToken);
            if (_leftInPacket == 0)
            {
                var header = new byte[8];
                if (!await TdsTransport.ReadFullAsync(_inner, header, true))
                    return 0;
                _leftInPacket = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
            }
            var n = await _inner.ReadAsync(buffer[..Math.Min(buffer.Length, _leftInPacket)], cancellationToken);
            _leftInPacket -= n;
            return n;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!Handshaking)
            {
                await _inner.WriteAsync(buffer, cancellationToken);
                return;
            }
            while (!buffer.IsEmpty)
            {
                var chunk = buffer[..Math.Min(buffer.Length, 4088)];
                buffer = buffer[chunk.Length..];
                var packet = new byte[chunk.Length + 8];
                packet[0] = TdsTransport.PreLogin;
                packet[1] = 0x01;
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                chunk.Span.CopyTo(packet.AsSpan(8));
                await _inner.WriteAsync(packet, cancellationToken);
            }
        }

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override void Flush() => _inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
