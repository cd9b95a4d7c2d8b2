/*
 * Holds one queued job as unvalidated public fields that callers set and update directly.
 */
namespace TorleTia.Core
{
    /// <summary>Simyacı kuyruğu — tek görev satırı (toplu giyim / taş simyası).</summary>
    public sealed class AlchemyQueueEntry
    {
        public AlchemyQueueTaskKind Kind;

        /// <summary>
        /// A byte, so slot numbers range from 0 to 255.
        /// </summary>
        public byte   EquipSlot;
        public string ItemName;
        public int    TargetValue;

        public string StoneTypeName;

        public bool UseCatalyst;

        /// <summary>Sırada | İşleniyor | Tamam | Hata</summary>
        public string Status = "Sırada";
    }
}
