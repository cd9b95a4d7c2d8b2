/*
 * Names the frame styles MellezoIcons.MakeFramedGameIcon draws around an item or skill icon. Only
 * SoxRare, MagicBlue, ActiveSkill and UniqueRadar get their own colours; the others are framed
 * plainly.
 */
namespace TorleTia.UI
{
    public enum MellezoFrameTier
    {
        None,
        Normal,
        Grey,
        Yellow,
        MagicBlue,
        SoxRare,
        Necron,
        ActiveSkill,
        UniqueRadar
    }
}
