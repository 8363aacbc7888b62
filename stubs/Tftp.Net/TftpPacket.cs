// Stand-in for the Tftp.Net library: building and reading RFC 1350 packets (see README).
using System;
using System.Text;

namespace Tftp.Net
{
    internal static class TftpPacket
    {
        public const ushort RRQ = 1;
        public const ushort WRQ = 2;
        public const ushort DATA = 3;
        public const ushort ACK = 4;
        public const ushort ERROR = 5;

        /// <summary>
        /// Fixed at the RFC 1350 size of 512 bytes: this stub writes and reads no blksize option,
        /// unlike Tftp.Net, which lets a transfer negotiate another block size with the peer.
        /// </summary>
        public const int BlockSize = 512;
        public const int HeaderSize = 4;

        public static byte[] Request(ushort opcode, string filename, string mode)
        {
            byte[] name = Encoding.UTF8.GetBytes(filename);
            byte[] modeBytes = Encoding.ASCII.GetBytes(mode);
            byte[] packet = new byte[2 + name.Length + 1 + modeBytes.Length + 1];
            WriteUShort(packet, 0, opcode);
            Buffer.BlockCopy(name, 0, packet, 2, name.Length);
            Buffer.BlockCopy(modeBytes, 0, packet, 2 + name.Length + 1, modeBytes.Length);
            return packet;
        }

        public static byte[] Data(ushort block, byte[] data, int count)
        {
            byte[] packet = new byte[HeaderSize + count];
            WriteUShort(packet, 0, DATA);
            WriteUShort(packet, 2, block);
            Buffer.BlockCopy(data, 0, packet, HeaderSize, count);
            return packet;
        }

        public static byte[] Ack(ushort block)
        {
            byte[] packet = new byte[HeaderSize];
            WriteUShort(packet, 0, ACK);
            WriteUShort(packet, 2, block);
            return packet;
        }

        public static byte[] Error(TftpErrorPacket error)
        {
            byte[] message = Encoding.UTF8.GetBytes(error.ErrorMessage);
            byte[] packet = new byte[HeaderSize + message.Length + 1];
            WriteUShort(packet, 0, ERROR);
            WriteUShort(packet, 2, error.ErrorCode);
            Buffer.BlockCopy(message, 0, packet, HeaderSize, message.Length);
            return packet;
        }

        /// <summary>
        /// The opcode, or 0 for a packet too short to have one.
        /// </summary>
        public static ushort Opcode(byte[] packet, int length)
        {
            return (length < 2) ? (ushort)0 : ReadUShort(packet, 0);
        }

        /// <summary>
        /// The block number of a DATA or ACK packet (the code of an ERROR packet).
        /// </summary>
        public static ushort Block(byte[] packet)
        {
            return ReadUShort(packet, 2);
        }

        /// <summary>
        /// Reads the file name and mode of an RRQ or WRQ; options after them are ignored.
        /// </summary>
        public static bool TryParseRequest(byte[] packet, int length, out string filename, out string mode)
        {
            filename = null;
            mode = null;
            int nameEnd = Array.IndexOf(packet, (byte)0, 2, length - 2);
            if (nameEnd <= 2)
                return false;
            int modeEnd = Array.IndexOf(packet, (byte)0, nameEnd + 1, length - nameEnd - 1);
            if (modeEnd <= nameEnd + 1)
                return false;
            filename = Encoding.UTF8.GetString(packet, 2, nameEnd - 2);
            mode = Encoding.ASCII.GetString(packet, nameEnd + 1, modeEnd - nameEnd - 1);
            return true;
        }

        public static TftpErrorPacket ParseError(byte[] packet, int length)
        {
            if (length < HeaderSize)
                return new TftpErrorPacket(0, string.Empty);
            int end = Array.IndexOf(packet, (byte)0, HeaderSize, length - HeaderSize);
            if (end < 0)
                end = length;
            return new TftpErrorPacket(Block(packet), Encoding.UTF8.GetString(packet, HeaderSize, end - HeaderSize));
        }

        public static string Describe(byte[] packet, int length)
        {
            switch (Opcode(packet, length))
            {
                case RRQ:
                case WRQ:
                    string filename, mode;
                    if (TryParseRequest(packet, length, out filename, out mode))
                        return (Opcode(packet, length) == RRQ ? "RRQ " : "WRQ ") + filename + " (" + mode + ")";
                    return "malformed request";
                case DATA:
                    return (length >= HeaderSize) ? "DATA " + Block(packet) + " (" + (length - HeaderSize) + " bytes)" : "malformed DATA";
                case ACK:
                    return (length >= HeaderSize) ? "ACK " + Block(packet) : "malformed ACK";
                case ERROR:
                    return "ERROR " + ParseError(packet, length).ErrorCode + " " + ParseError(packet, length).ErrorMessage;
                default:
                    return "unknown packet of " + length + " bytes";
            }
        }

        private static void WriteUShort(byte[] packet, int offset, ushort value)
        {
            packet[offset] = (byte)(value >> 8);
            packet[offset + 1] = (byte)value;
        }

        private static ushort ReadUShort(byte[] packet, int offset)
        {
            return (ushort)((packet[offset] << 8) | packet[offset + 1]);
        }
    }
}
