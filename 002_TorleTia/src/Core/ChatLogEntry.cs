/*
 * Holds one logged chat line: time text, raw chat type byte, channel label, sender and message.
 */
using System.Windows.Threading;
using System.Net.Sockets;


namespace TorleTia.Core
{
    public sealed class ChatLogEntry
    {
        public string Time;
        public byte ChatType;
        public string ChannelLabel;
        public string Sender;
        public string Message;
    }
}
