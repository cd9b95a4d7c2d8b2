/*
 * Describes one shard and its population for a server list. Example: shard 3 named A, online with
 * 120 of 1000, shows "A (#3) · Online (120/1000)".
 */
namespace TorleTia.Core
{
#pragma warning disable 0649
    /// <summary>Bir shard sunucusu ve doluluk bilgisi.</summary>
    public sealed class ShardServerInfo
    {
        public ushort ShardId;
        public string Name;
        public ushort OnlineCount;
        public ushort Capacity;
        public bool IsOnline;
        /// <summary>Listede gösterilen metin.</summary>
        public string Label =>
            $"{Name} (#{ShardId}) · {(IsOnline ? "Online" : "Check")} ({OnlineCount}/{Capacity})";
    }
#pragma warning restore 0649
}
