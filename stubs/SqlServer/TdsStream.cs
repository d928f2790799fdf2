// Stand-in for SQL Server (stubs/SqlServer): TDS packets. A message is one or more packets of an 8-byte
// header (type, status, big-endian length, SPID, packet id, window) and a payload; the last has status EOM.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public static class TdsPacketType
    {
        public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, Sspi = 17, PreLogin = 18;
    }

    /// <summary>One whole client message: its type, the first packet's status and the joined payload.</summary>
    public sealed class TdsMessage
    {
        public byte Type;
        public byte Status;
        public byte[] Data;

        /// <summary>Status 0x08: reset the connection before running the request; 0x10 keeps the transaction.</summary>
        public bool ResetConnection { get { return (Status & 0x18) != 0; } }
    }

    /// <summary>Reads client messages from, and writes server replies to, one connection.</summary>
    public sealed class TdsStream
    {
        private const int HeaderSize = 8;
        private readonly Socket socket;
        private readonly NetworkStream stream;
        private byte[] packet;
        private int position = HeaderSize;
        private byte packetId = 1;

        public TdsStream(Socket socket)
        {
            this.socket = socket;
            stream = new NetworkStream(socket, false);
            PacketSize = 4096;
        }

        public int PacketSize
        {
            get { return packet.Length; }
            set { packet = new byte[Math.Max(512, Math.Min(32767, value))]; position = HeaderSize; }
        }

        public int Spid = 51;

        /// <summary>Reads the next message; null when the client has closed the connection.</summary>
        public TdsMessage ReadMessage()
        {
            var header = new byte[HeaderSize];
            var message = new TdsMessage();
            using (var data = new MemoryStream())
            {
                bool first = true;
                while (true)
                {
                    if (!ReadExactly(header, HeaderSize)) return null;
                    int length = (header[2] << 8) | header[3];
                    if (length < HeaderSize) throw new IOException("Bad TDS packet length " + length);
                    var payload = new byte[length - HeaderSize];
                    if (!ReadExactly(payload, payload.Length)) return null;
                    if (first) { message.Type = header[0]; message.Status = header[1]; first = false; }
                    data.Write(payload, 0, payload.Length);
                    if ((header[1] & 0x01) != 0) break;
                }
                message.Data = data.ToArray();
            }
            return message;
        }

        /// <summary>True when an Attention packet is waiting; it is taken off the connection.</summary>
        public bool AttentionWaiting()
        {
            if (socket.Available < HeaderSize) return false;
            var header = new byte[HeaderSize];
            socket.Receive(header, HeaderSize, SocketFlags.Peek);
            if (header[0] != TdsPacketType.Attention) return false;
            ReadExactly(header, HeaderSize);
            return true;
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        // Reply writing: bytes go into the current packet, which is sent when full (status 0) or at the end (EOM).

        public void WriteByte(byte value)
        {
            if (position == packet.Length) SendPacket(false);
            packet[position++] = value;
        }

        public void WriteBytes(byte[] value)
        {
            WriteBytes(value, 0, value.Length);
        }

        public void WriteBytes(byte[] value, int offset, int count)
        {
            while (count > 0)
            {
                if (position == packet.Length) SendPacket(false);
                int n = Math.Min(count, packet.Length - position);
                Buffer.BlockCopy(value, offset, packet, position, n);
                position += n;
                offset += n;
                count -= n;
            }
        }

        public void WriteUInt16(int value) { WriteByte((byte)value); WriteByte((byte)(value >> 8)); }
        public void WriteInt32(int value) { WriteUInt16(value & 0xFFFF); WriteUInt16((value >> 16) & 0xFFFF); }
        public void WriteInt64(long value) { WriteInt32((int)value); WriteInt32((int)(value >> 32)); }

        /// <summary>A string with a one-byte character count (B_VARCHAR).</summary>
        public void WriteBVarChar(string value)
        {
            value = value ?? "";
            WriteByte((byte)value.Length);
            WriteBytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>A string with a two-byte character count (US_VARCHAR).</summary>
        public void WriteUsVarChar(string value)
        {
            value = value ?? "";
            WriteUInt16(value.Length);
            WriteBytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>Sends the reply so far as the message's last packet.</summary>
        public void EndMessage()
        {
            SendPacket(true);
            packetId = 1;
        }

        private void SendPacket(bool last)
        {
            packet[0] = TdsPacketType.Reply;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)(position >> 8);
            packet[3] = (byte)position;
            packet[4] = (byte)(Spid >> 8);
            packet[5] = (byte)Spid;
            packet[6] = packetId++;
            packet[7] = 0;
            stream.Write(packet, 0, position);
            position = HeaderSize;
        }
    }

    /// <summary>Reads little-endian values from a message payload.</summary>
    public sealed class TdsReader
    {
        public readonly byte[] Data;
        public int Position;

        public TdsReader(byte[] data, int position = 0) { Data = data; Position = position; }

        public bool AtEnd { get { return Position >= Data.Length; } }

        public byte ReadByte()
        {
            if (Position >= Data.Length) throw new InvalidDataException("TDS message ends early");
            return Data[Position++];
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || Position + count > Data.Length) throw new InvalidDataException("TDS message ends early");
            var result = new byte[count];
            Buffer.BlockCopy(Data, Position, result, 0, count);
            Position += count;
            return result;
        }

        public int ReadUInt16() { int lo = ReadByte(); return lo | (ReadByte() << 8); }
        public int ReadInt32() { int lo = ReadUInt16(); return lo | (ReadUInt16() << 16); }
        public long ReadInt64() { long lo = (uint)ReadInt32(); return lo | ((long)ReadInt32() << 32); }

        public string ReadUnicode(int chars) { return Encoding.Unicode.GetString(ReadBytes(chars * 2)); }
        public string ReadBVarChar() { return ReadUnicode(ReadByte()); }
        public string ReadUsVarChar() { return ReadUnicode(ReadUInt16()); }

        /// <summary>Skips ALL_HEADERS (TDS 7.2+), which leads SQLBatch, RPC and transaction-manager requests.</summary>
        public void SkipAllHeaders()
        {
            int total = ReadInt32();
            Position += total - 4;
        }
    }
}
