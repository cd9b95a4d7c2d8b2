/*
 * Tests of the packet layer: two PacketSecurity ends (server and client role) that shake hands and
 * then carry encrypted and massive packets, refusing a frame with a damaged checksum.
 */
using System;
using System.IO;
using TorleTia.Core;
using TorleTia.Core.Security;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Both ends live in memory with no sockets; Pass hands all bytes queued at one end to the
    /// other.
    /// </summary>
    public sealed class NetSecurityTests
    {
        private static void Pass(PacketSecurity from, PacketSecurity to)
        {
            byte[] b = from.TakeOutgoing();
            to.Feed(b, 0, b.Length);
        }

        [Fact]
        public void Handshake_ThenEncryptedAndMassivePacketsArrive_DamagedChecksumRefused()
        {
            // true makes this end the server role of the handshake.
            var server = new PacketSecurity(true);
            var client = new PacketSecurity(false);
            var hello = new SilkroadPacket(0x2001);
            hello.WriteAscii("SR_Client");
            // The hello is queued before the handshake and must still arrive once the handshake is
            // done.
            client.Send(hello);
            // Three round trips are enough for both ends to become ready and for the queued hello
            // to reach the server.
            for (int i = 0; i < 3; i++) { Pass(server, client); Pass(client, server); }
            Assert.True(server.IsReady && client.IsReady);
            Assert.Equal("SR_Client", server.TakeIncoming().ReadAscii());

            var item = new SilkroadPacket(0x704C, encrypted: true);
            item.WriteByte(13); item.WriteUShort(0x08EC);
            client.Send(item);
            byte[] wire = client.TakeOutgoing();
            // The top bit of the second wire byte marks the frame as encrypted.
            Assert.Equal(0x80, wire[1] & 0x80);
            Assert.Equal(10, wire.Length);
            server.Feed(wire, 0, wire.Length);
            var got = server.TakeIncoming();
            Assert.True(got.Encrypted);
            // WriteUShort is little-endian, so 0x08EC arrives as EC 08.
            Assert.Equal(new byte[] { 13, 0xEC, 0x08 }, got.GetBytes());

            // 9000 bytes are more than one frame carries, and seed 1 makes the data the same on
            // every run.
            byte[] big = new byte[9000];
            new Random(1).NextBytes(big);
            server.Send(new SilkroadPacket(0x3013, big, false, true));
            Pass(server, client);
            var whole = client.TakeIncoming();
            Assert.Equal(0x3013, whole.Opcode);
            Assert.Equal(big, whole.GetBytes());

            client.Send(new SilkroadPacket(0x2002));
            wire = client.TakeOutgoing();
            // One header byte is altered, so Feed must refuse the frame with InvalidDataException
            // instead of returning garbage.
            wire[5] ^= 0x55;
            Assert.Throws<InvalidDataException>(() => server.Feed(wire, 0, wire.Length));
        }

        [Fact]
        public void ReplayedFrame_IsRefusedByCount()
        {
            var server = new PacketSecurity(true);
            var client = new PacketSecurity(false);
            for (int i = 0; i < 2; i++) { Pass(server, client); Pass(client, server); }
            client.Send(new SilkroadPacket(0x2002));
            byte[] wire = client.TakeOutgoing();
            server.Feed(wire, 0, wire.Length);
            // The same frame fed a second time no longer fits the expected count and is refused.
            Assert.Throws<InvalidDataException>(() => server.Feed(wire, 0, wire.Length));
        }
    }
}
