/*
 * Holds one item's filter flags: pick, pet pick, sell, store, dismantle, drop.
 */
namespace TorleTia.Core
{
    public sealed class ItemFilterRule
    {
        public uint RefObjId;
        public string DisplayName;
        public bool Pick;
        public bool PetPick;
        public bool Sell;
        public bool Store;
        public bool Dismantle;
        public bool Drop;
    }
}
