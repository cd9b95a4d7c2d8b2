/*
 * Carries route values as public mutable fields with no checks, so any caller may change them.
 */
namespace TorleTia.Core
{
    public sealed class ChinaRouteInfo
    {
        public string Id;
        public string Name;
        public string LevelRange;
        public string TownName;
        /// <summary>
        /// SpotX and SpotY are set separately; nothing keeps them in step.
        /// </summary>
        public float SpotX;
        public float SpotY;
        public int DefaultRadius;
    }
}
