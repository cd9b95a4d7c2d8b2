/*
 * SilkroadPacket: one game packet, an opcode and a body. The same growable buffer serves reading and
 * writing: Write* appends at the end, Read* advances a cursor from the start. Values are little-endian
 * and text is ASCII with a 2-byte length before it. Encrypted and Massive tell the packet security how
 * the packet travels; they do not change the body.
 */
using System;
using System.IO;
using System.Text;

namespace TorleTia.Core
{
    public sealed class SilkroadPacket
    {
        private readonly MemoryStream _body;
        private int _readPos;

        public ushort Opcode { get; private set; }
        public bool Encrypted { get; private set; }
        public bool Massive { get; private set; }

        public SilkroadPacket(ushort opcode, bool encrypted = false, bool massive = false)
        {
            Opcode = opcode;
            Encrypted = encrypted;
            Massive = massive;
            _body = new MemoryStream();
        }

        public SilkroadPacket(ushort opcode, byte[] data, bool encrypted, bool massive)
            : this(opcode, encrypted, massive)
        {
            if (data != null) _body.Write(data, 0, data.Length);
        }

        /// <summary>Body length; the header is not counted.</summary>
        public int Length { get { return (int)_body.Length; } }

        public int Remaining { get { return (int)_body.Length - _readPos; } }

        /// <summary>The whole body from offset 0, whatever has been read.</summary>
        public byte[] GetBytes()
        {
            return _body.ToArray();
        }

        private byte[] Take(int count)
        {
            if (count < 0 || count > Remaining) throw new EndOfStreamException("Paket sonu aşıldı: 0x" + Opcode.ToString("X4"));
            byte[] buf = new byte[count];
            Array.Copy(_body.GetBuffer(), _readPos, buf, 0, count);
            _readPos += count;
            return buf;
        }

        public byte ReadByte() { return Take(1)[0]; }
        public ushort ReadUShort() { return BitConverter.ToUInt16(Take(2), 0); }
        public short ReadShort() { return BitConverter.ToInt16(Take(2), 0); }
        public uint ReadUInt() { return BitConverter.ToUInt32(Take(4), 0); }
        public ulong ReadULong() { return BitConverter.ToUInt64(Take(8), 0); }
        public byte[] ReadBytes(int count) { return Take(count); }

        public string ReadAscii()
        {
            int len = ReadUShort();
            return Encoding.ASCII.GetString(Take(len));
        }

        private void Put(byte[] bytes)
        {
            _body.Seek(0, SeekOrigin.End);
            _body.Write(bytes, 0, bytes.Length);
        }

        public void WriteByte(byte value) { Put(new[] { value }); }
        public void WriteUShort(ushort value) { Put(BitConverter.GetBytes(value)); }
        public void WriteShort(short value) { Put(BitConverter.GetBytes(value)); }
        public void WriteUInt(uint value) { Put(BitConverter.GetBytes(value)); }
        public void WriteInt(int value) { Put(BitConverter.GetBytes(value)); }
        public void WriteULong(ulong value) { Put(BitConverter.GetBytes(value)); }
        public void WriteBytes(byte[] bytes) { Put(bytes); }

        public void WriteAscii(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text ?? "");
            WriteUShort((ushort)bytes.Length);
            Put(bytes);
        }
    }
}
