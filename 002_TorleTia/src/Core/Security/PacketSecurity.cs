/*
 * PacketSecurity: the framing and security of one game connection, in the server role or the client
 * role. A frame is a 2-byte little-endian size (body length; the high bit marks an encrypted frame),
 * a 2-byte opcode, a count byte, a checksum byte and the body. Packets from the client carry a count
 * from a seeded sequence and a checksum over the frame; the server refuses a frame where either is
 * wrong. An encrypted frame has everything after the size field Blowfish-encrypted, padded to 8-byte
 * blocks. Massive packets travel as 0x600D parts (a header part with the part count and the real
 * opcode, then data parts) and are put together again on receipt.
 * The handshake (opcode 0x5000) runs before anything else: the server sends the count and checksum
 * seeds with a generator and its public value, the client answers with its public value and a proof
 * encrypted with the key both sides derived, and the server answers with its own proof. Packets sent
 * before the handshake ends wait and go out right after it.
 * The class does no I/O: Feed takes received bytes, TakeIncoming hands out packets, Send queues
 * packets and TakeOutgoing gives the bytes to write. Callers serialize access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace TorleTia.Core.Security
{
    public sealed class PacketSecurity
    {
        private const ushort HandshakeOpcode = 0x5000;
        private const ushort MassiveOpcode = 0x600D;
        private const int MaxBody = 4096;
        private const int MassivePart = 4000;
        // The largest prime below 2^32; every product of two residues fits in a ulong.
        private const uint Prime = 4294967291;

        private readonly bool _server;
        private readonly SilkroadBlowfish _bf = new SilkroadBlowfish();
        private uint _countState, _checksumSeed, _generator, _secret, _serverPublic, _clientPublic;
        private bool _keyed;
        private readonly List<SilkroadPacket> _pending = new List<SilkroadPacket>();
        private readonly Queue<SilkroadPacket> _incoming = new Queue<SilkroadPacket>();
        private readonly MemoryStream _out = new MemoryStream();
        private byte[] _rx = new byte[8192];
        private int _rxLen;
        private MemoryStream _massive;
        private ushort _massiveOpcode;
        private int _massiveLeft;

        public bool IsReady { get; private set; }

        /// <summary>In the server role the handshake setup is queued at once.</summary>
        public PacketSecurity(bool serverRole)
        {
            _server = serverRole;
            if (!_server) return;
            _countState = RandomUInt();
            _checksumSeed = RandomUInt();
            _generator = RandomResidue();
            _secret = RandomResidue();
            _serverPublic = ModPow(_generator, _secret);
            var setup = new SilkroadPacket(HandshakeOpcode);
            setup.WriteByte(1);
            setup.WriteUInt(_countState);
            setup.WriteUInt(_checksumSeed);
            setup.WriteUInt(_generator);
            setup.WriteUInt(_serverPublic);
            WritePacket(setup);
        }

        public void Send(SilkroadPacket p)
        {
            if (IsReady) WritePacket(p);
            else _pending.Add(p);
        }

        public byte[] TakeOutgoing()
        {
            byte[] bytes = _out.ToArray();
            _out.SetLength(0);
            return bytes;
        }

        public SilkroadPacket TakeIncoming()
        {
            return _incoming.Count > 0 ? _incoming.Dequeue() : null;
        }

        /// <summary>Takes received bytes; throws InvalidDataException on a damaged frame.</summary>
        public void Feed(byte[] data, int offset, int count)
        {
            if (_rxLen + count > _rx.Length) Array.Resize(ref _rx, Math.Max(_rx.Length * 2, _rxLen + count));
            Array.Copy(data, offset, _rx, _rxLen, count);
            _rxLen += count;
            int pos = 0;
            while (_rxLen - pos >= 2)
            {
                int size = BitConverter.ToUInt16(_rx, pos);
                bool encrypted = (size & 0x8000) != 0;
                int len = size & 0x7FFF;
                int total = encrypted ? 2 + Pad8(4 + len) : 6 + len;
                if (_rxLen - pos < total) break;
                byte[] f = new byte[total];
                Array.Copy(_rx, pos, f, 0, total);
                pos += total;
                if (encrypted)
                {
                    if (!_keyed) throw new InvalidDataException("Anahtar yokken şifreli paket geldi.");
                    _bf.DecryptInPlace(f, 2, total - 2);
                }
                if (_server)
                {
                    byte frameCount = f[4], checksum = f[5];
                    f[5] = 0;
                    if (frameCount != NextCount()) throw new InvalidDataException("Paket sayacı hatalı.");
                    if (checksum != Checksum(f, 6 + len)) throw new InvalidDataException("Paket sağlama baytı hatalı.");
                }
                byte[] body = new byte[len];
                Array.Copy(f, 6, body, 0, len);
                Receive(BitConverter.ToUInt16(f, 2), body, encrypted);
            }
            Array.Copy(_rx, pos, _rx, 0, _rxLen - pos);
            _rxLen -= pos;
        }

        private void Receive(ushort opcode, byte[] body, bool encrypted)
        {
            var p = new SilkroadPacket(opcode, body, encrypted, false);
            if (opcode == HandshakeOpcode && !IsReady)
            {
                Handshake(p);
                return;
            }
            if (opcode != MassiveOpcode)
            {
                _incoming.Enqueue(p);
                return;
            }
            if (p.ReadByte() == 1)
            {
                _massiveLeft = p.ReadUShort();
                _massiveOpcode = p.ReadUShort();
                _massive = new MemoryStream();
            }
            else
            {
                if (_massive == null || _massiveLeft == 0) throw new InvalidDataException("Başlıksız çok parçalı paket.");
                _massive.Write(body, 1, body.Length - 1);
                _massiveLeft--;
            }
            if (_massiveLeft == 0)
            {
                _incoming.Enqueue(new SilkroadPacket(_massiveOpcode, _massive.ToArray(), encrypted, true));
                _massive = null;
            }
        }

        private void Handshake(SilkroadPacket p)
        {
            byte step = p.ReadByte();
            if (step == 1 && !_server)
            {
                _countState = p.ReadUInt();
                _checksumSeed = p.ReadUInt();
                _generator = p.ReadUInt();
                _serverPublic = p.ReadUInt();
                _secret = RandomResidue();
                _clientPublic = ModPow(_generator, _secret);
                MakeKey(ModPow(_serverPublic, _secret));
                var answer = new SilkroadPacket(HandshakeOpcode);
                answer.WriteByte(2);
                answer.WriteUInt(_clientPublic);
                answer.WriteBytes(Proof(_clientPublic, _serverPublic));
                WritePacket(answer);
            }
            else if (step == 2 && _server)
            {
                _clientPublic = p.ReadUInt();
                MakeKey(ModPow(_clientPublic, _secret));
                if (!Same(p.ReadBytes(8), Proof(_clientPublic, _serverPublic))) throw new InvalidDataException("El sıkışma kanıtı hatalı.");
                var answer = new SilkroadPacket(HandshakeOpcode);
                answer.WriteByte(3);
                answer.WriteBytes(Proof(_serverPublic, _clientPublic));
                WritePacket(answer);
                BecomeReady();
            }
            else if (step == 3 && !_server && _keyed)
            {
                if (!Same(p.ReadBytes(8), Proof(_serverPublic, _clientPublic))) throw new InvalidDataException("El sıkışma kanıtı hatalı.");
                BecomeReady();
            }
            else throw new InvalidDataException("Beklenmeyen el sıkışma adımı: " + step);
        }

        private void BecomeReady()
        {
            IsReady = true;
            foreach (var p in _pending) WritePacket(p);
            _pending.Clear();
        }

        private void WritePacket(SilkroadPacket p)
        {
            byte[] body = p.GetBytes();
            if (!p.Massive)
            {
                if (body.Length > MaxBody) throw new InvalidOperationException("Paket çok büyük: 0x" + p.Opcode.ToString("X4"));
                WriteFrame(p.Opcode, body, 0, body.Length, p.Encrypted);
                return;
            }
            int parts = (body.Length + MassivePart - 1) / MassivePart;
            var head = new SilkroadPacket(MassiveOpcode);
            head.WriteByte(1);
            head.WriteUShort((ushort)parts);
            head.WriteUShort(p.Opcode);
            byte[] hb = head.GetBytes();
            WriteFrame(MassiveOpcode, hb, 0, hb.Length, p.Encrypted);
            for (int off = 0; off < body.Length; off += MassivePart)
            {
                int n = Math.Min(MassivePart, body.Length - off);
                byte[] part = new byte[n + 1];
                Array.Copy(body, off, part, 1, n);
                WriteFrame(MassiveOpcode, part, 0, part.Length, p.Encrypted);
            }
        }

        private void WriteFrame(ushort opcode, byte[] body, int offset, int len, bool encrypted)
        {
            int total = encrypted ? 2 + Pad8(4 + len) : 6 + len;
            byte[] f = new byte[total];
            BitConverter.GetBytes((ushort)(len | (encrypted ? 0x8000 : 0))).CopyTo(f, 0);
            BitConverter.GetBytes(opcode).CopyTo(f, 2);
            Array.Copy(body, offset, f, 6, len);
            if (!_server)
            {
                f[4] = NextCount();
                f[5] = Checksum(f, 6 + len);
            }
            if (encrypted) _bf.EncryptInPlace(f, 2, total - 2);
            _out.Write(f, 0, f.Length);
        }

        private byte NextCount()
        {
            _countState = _countState * 214013 + 2531011;
            return (byte)(_countState >> 24);
        }

        /// <summary>A seeded FNV-1a hash of the frame (checksum byte zero), folded to one byte.</summary>
        private byte Checksum(byte[] f, int len)
        {
            uint h = 2166136261 ^ _checksumSeed;
            for (int i = 0; i < len; i++) h = (h ^ f[i]) * 16777619;
            return (byte)(h ^ (h >> 8) ^ (h >> 16) ^ (h >> 24));
        }

        private void MakeKey(uint shared)
        {
            byte[] key = new byte[8];
            BitConverter.GetBytes(shared).CopyTo(key, 0);
            BitConverter.GetBytes(shared ^ _serverPublic ^ _clientPublic).CopyTo(key, 4);
            _bf.Initialize(key);
            _keyed = true;
        }

        private byte[] Proof(uint a, uint b)
        {
            byte[] block = new byte[8];
            BitConverter.GetBytes(a).CopyTo(block, 0);
            BitConverter.GetBytes(b).CopyTo(block, 4);
            _bf.EncryptInPlace(block, 0, 8);
            return block;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            for (int i = 0; i < 8; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static int Pad8(int n) { return (n + 7) & ~7; }

        private static uint RandomUInt()
        {
            byte[] b = new byte[4];
            RandomNumberGenerator.Fill(b);
            return BitConverter.ToUInt32(b, 0);
        }

        private static uint RandomResidue() { return 2 + RandomUInt() % (Prime - 3); }

        private static uint ModPow(uint b, uint e)
        {
            ulong r = 1, x = b % Prime;
            for (; e != 0; e >>= 1)
            {
                if ((e & 1) != 0) r = r * x % Prime;
                x = x * x % Prime;
            }
            return (uint)r;
        }
    }
}
