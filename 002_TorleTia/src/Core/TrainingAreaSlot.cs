/*
 * Holds one named training area as a centre point and radius, plus a flag saying whether it was
 * set.
 */
using System.Windows.Threading;
using System.Net.Sockets;


namespace TorleTia.Core
{
    public sealed class TrainingAreaSlot
    {
        public string Name = "Alan";
        public float CenterX;
        public float CenterY;
        public int Radius = 55;
        public bool Configured;
    }
}
