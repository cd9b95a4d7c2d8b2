/*
 * Describes one character-selection entry and builds its list label from name, level and race.
 */
namespace TorleTia.Core
{
    /// <summary>Karakter seçim / CharList ekranı girdisi.</summary>
    public sealed class CharListEntry
    {
        public string Name;
        public uint RefObjId;
        public byte Level;
        /// <summary>RefObjChar 14875–14900 arası Avrupalı karakter.</summary>
        public bool IsEuropean => RefObjId >= 14875 && RefObjId <= 14900;
        public string RaceLabel => IsEuropean ? "EU" : "CH";
        public string Label => $"{Name} · Lv.{Level} ({RaceLabel})";
    }
}
