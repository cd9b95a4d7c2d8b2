/*
 * Holds what the client's Media.pk2 says about the server: gateway port, client version, locale
 * and the division list with its gateway hosts. MediaPk2Reader.ReadClientServerInfo fills it; when
 * no archive can be read, the defaults below stay.
 */
using System.Collections.Generic;

namespace TorleTia.Core
{
    /// <summary>Media.pk2 içindeki sunucu bilgileri (gateport.txt, SV.T, divisioninfo.txt).</summary>
    public sealed class ClientServerInfo
    {
        /// <summary>The gateway port the launcher writes into the archive.</summary>
        public int GatewayPort = 15779;
        /// <summary>0 until SV.T has been read.</summary>
        public uint ClientVersion;
        /// <summary>The locale the launcher passes to the client ("/22").</summary>
        public byte Locale = 22;
        public string PrimaryDivision = "";
        /// <summary>Empty until a division with a host has been read.</summary>
        public string PrimaryHost = "";
        public readonly List<DivisionEntry> Divisions = new List<DivisionEntry>();
        public bool LoadedFromPk2;
    }

    /// <summary>One division of divisioninfo.txt and its gateway hosts.</summary>
    public sealed class DivisionEntry
    {
        public string Name;
        public readonly List<string> Hosts = new List<string>();
    }
}
