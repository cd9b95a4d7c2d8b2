/*
 * Builds ready-made hunting routes as lists of world X/Y points chosen by route id. Each point is
 * converted to a region id and local offsets through BotEngine.WorldToRegion. Routes are read from
 * and written to tab-separated text files. SaveRouteFile and LoadRouteFile share one six-column
 * layout in invariant culture, so a saved list loads back with the same region and local values
 * and with world coordinates rounded to one decimal.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorleTia.Core
{
    public static class ReadyChinaRoutes
    {
        /// <summary>
        /// A null or unknown route id falls into the default branch and gets the taklamakan route,
        /// so the returned list is never empty.
        /// </summary>
        public static List<Waypoint> GetWaypointsForRoute(string routeId)
        {
            // Each entry is {worldX, worldY}. The second value becomes local Z after conversion,
            // not height.
            List<float[]> wps = new List<float[]>();

            // Routes start at or next to their town's CenterX/CenterY from TownCatalog (Jangan's
            // start differs only in Y) and pass the gate points before the patrol points, so point
            // order is walking order.
            switch (routeId)
            {
                case "jangan_east":
                    wps.Add(new float[] { 6433f, 1082f }); // Jangan NPC / inside wall
                    wps.Add(new float[] { 6433f, 1115f }); // Exit Jangan gate
                    wps.Add(new float[] { 6433f, 1140f }); // Outside Jangan gate

                    // Wolf Plains entry road
                    wps.Add(new float[] { 6495f, 1142f });
                    wps.Add(new float[] { 6560f, 1142f });
                    wps.Add(new float[] { 6620f, 1142f });
                    wps.Add(new float[] { 6666f, 1142f }); // Wolf Plains start

                    // Wolf Plains patrol path
                    wps.Add(new float[] { 6755f, 1146f });
                    wps.Add(new float[] { 6840f, 1150f });
                    break;

                case "donwhang_west":
                    wps.Add(new float[] { 3552f, 2071f }); // Donwhang NPC / inside wall
                    wps.Add(new float[] { 3508f, 2085f }); // Exit Donwhang gate
                    wps.Add(new float[] { 3468f, 2103f }); // Outside Donwhang gate

                    // Path westward exiting Donwhang
                    wps.Add(new float[] { 3360f, 2090f });
                    wps.Add(new float[] { 3250f, 2080f });

                    // West patrol path
                    wps.Add(new float[] { 3150f, 2070f });
                    break;

                case "hotan_tarim":
                    wps.Add(new float[] { 114f, 15f }); // Hotan Blacksmith / inside wall
                    wps.Add(new float[] { 240f, 15f });  // Exit Hotan gate
                    wps.Add(new float[] { 460f, 18f });  // Outside Hotan gate
                    wps.Add(new float[] { 680f, 75f });  // Tarim Basin west entry
                    wps.Add(new float[] { 900f, 120f }); // Tarim Basin west patrol
                    break;

                case "karakoram":
                    wps.Add(new float[] { 114f, 15f });    // Hotan Blacksmith / inside wall
                    wps.Add(new float[] { 114f, -85f });   // Exit Hotan south gate
                    wps.Add(new float[] { 114f, -154f });  // Outside Hotan south gate
                    wps.Add(new float[] { -140f, -210f }); // Steppe south entry
                    wps.Add(new float[] { -620f, -245f }); // Steppe patrol
                    wps.Add(new float[] { -1100f, -265f }); // Steppe patrol far
                    wps.Add(new float[] { -1520f, -280f }); // Steppe patrol south
                    break;

                case "donwhang_cave":
                    wps.Add(new float[] { 3552f, 2071f }); // Donwhang NPC / inside wall
                    wps.Add(new float[] { 3468f, 2103f }); // Exit Donwhang gate
                    wps.Add(new float[] { 3280f, 2240f }); // Mid cave patrol west
                    wps.Add(new float[] { 2960f, 2410f }); // Cave mid
                    wps.Add(new float[] { 2680f, 2545f }); // Cave deep
                    wps.Add(new float[] { 2480f, 2640f }); // Cave deeper
                    break;

                case "taklamakan":
                default:
                    wps.Add(new float[] { 114f, 15f }); // Hotan Blacksmith / inside wall
                    wps.Add(new float[] { 15f, 42f });  // Exit Hotan gate
                    wps.Add(new float[] { -85f, 47f }); // Outside Hotan gate
                    wps.Add(new float[] { -340f, 380f }); // Taklamakan patrol north
                    wps.Add(new float[] { -680f, 920f }); // Taklamakan mid
                    wps.Add(new float[] { -1020f, 1540f }); // Taklamakan deeper
                    wps.Add(new float[] { -1320f, 2160f }); // Taklamakan south
                    break;
            }

            // Y is set to 0 because these points carry only two coordinates. X and Z are the local
            // offsets from WorldToRegion, while WorldX and WorldY keep the original world values.
            List<Waypoint> waypoints = new List<Waypoint>();
            foreach (float[] p in wps)
            {
                ushort regionId;
                short lx, lz;
                BotEngine.WorldToRegion(p[0], p[1], out regionId, out lx, out lz);
                waypoints.Add(new Waypoint { RegionId = regionId, X = lx, Y = 0, Z = lz, WorldX = p[0], WorldY = p[1] });
            }
            return waypoints;
        }

        /// <summary>
        /// Writes a '#' header and then one CRLF-terminated line per waypoint: region, local X, Y
        /// and Z, then world X and Y with one decimal, all separated by tabs. Invariant culture
        /// keeps '.' as the decimal mark, which LoadRouteFile expects. The whole file is replaced
        /// in a single write.
        /// </summary>
        public static void SaveRouteFile(string path, IList<Waypoint> waypoints)
        {
            // Creates the target folder first, so saving into a routes directory that does not
            // exist yet still succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# TorleTia Route File (Mellezo Online)");
            foreach (Waypoint wp in waypoints)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4:0.0}\t{5:0.0}\r\n",
                    wp.RegionId, wp.X, wp.Y, wp.Z, wp.WorldX, wp.WorldY);
            }
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// A missing file yields an empty list rather than an error. Blank lines and lines starting
        /// with '#', including the header SaveRouteFile writes, are skipped.
        /// </summary>
        public static List<Waypoint> LoadRouteFile(string path)
        {
            List<Waypoint> waypoints = new List<Waypoint>();
            if (!File.Exists(path)) return waypoints;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            foreach (string line in lines)
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                // A line with fewer than six tab-separated fields, or any field that fails to
                // parse, is dropped without notice, so one bad line does not stop the rest; fields
                // beyond the sixth are ignored. For example, "26265\t12\t0\t-40\t3552.0\t2071.0"
                // gives region 26265, X 12, Y 0, Z -40 and world 3552/2071.
                string[] p = t.Split(new char[] { '\t' });
                if (p.Length < 6) continue;
                ushort rid;
                short lx, ly, lz;
                float wx, wy;
                if (ushort.TryParse(p[0], out rid) && short.TryParse(p[1], out lx) && short.TryParse(p[2], out ly) && short.TryParse(p[3], out lz) && float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out wx) && float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out wy))
                {
                    waypoints.Add(new Waypoint { RegionId = rid, X = lx, Y = ly, Z = lz, WorldX = wx, WorldY = wy });
                }
            }
            return waypoints;
        }
    }
}
