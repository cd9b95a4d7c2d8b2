/*
 * Finds walking routes over the world from per-region walkability grids. The constructor starts
 * loading the grids from the client's Data.pk2 on a thread-pool thread; IsReady turns true when
 * the load ends with at least one region, and a missing or unreadable archive leaves it false, so
 * callers fall back to their fixed routes. Routes come from an A* search over 2 m world cells that
 * runs across region borders, and are then shortened to the points where the straight line of
 * sight ends.
 *
 * Grid files: the archive's root folder "navmesh" holds one file per region, named
 * "<rx>x<ry>.grid" in decimal (the region id is (ry << 8) | rx, as in TownNpcSpec). A file
 * is one byte N (cells per side, 1 to 255) followed by N * N cell bytes, row by row from local
 * Z = 0 upward, each row from local X = 0 eastward; 0 is walkable, any other value is blocked. A
 * cell covers 192 / N metres of the region's 192 m side. Regions without a file count as blocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TorleTia.Core
{
    public sealed class NavMeshPathfinder
    {
        /// <summary>Side of one search cell in metres; a 192 m region is PerRegion cells wide.</summary>
        private const float Cell = 2f;
        private const int PerRegion = 96;
        /// <summary>A start point on a blocked cell is moved to the nearest walkable one within this range.</summary>
        private const float StartSnapMeters = 4f;
        /// <summary>Bounds one search, so a target cut off from the start fails in bounded time.</summary>
        private const int MaxExpanded = 250000;
        private static readonly int[] DirX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] DirY = { 0, 0, 1, -1, 1, -1, 1, -1 };

        /// <summary>Raw grid file (N, then the cells) by region id, null where none loaded; written once by the loader.</summary>
        private byte[][] _grids = new byte[32768][];
        private readonly Task _loadTask;
        private volatile bool _ready;

        public bool IsReady => _ready;

        public NavMeshPathfinder(string clientDir)
        {
            _loadTask = Task.Run(() => Load(clientDir));
        }

        /// <summary>Waits up to waitMs for the background load and tells whether the grids are usable.</summary>
        public bool EnsureReady(int waitMs)
        {
            if (!_ready)
            {
                try { _loadTask.Wait(Math.Max(0, waitMs)); } catch { }
            }
            return _ready;
        }

        /// <summary>
        /// Builds a waypoint from world coordinates, with the region and local offsets taken from
        /// BotEngine.WorldToRegion and Y left at 0, like the ready routes.
        /// </summary>
        public static Waypoint MakeWaypoint(float x, float y)
        {
            BotEngine.WorldToRegion(x, y, out ushort region, out short lx, out short lz);
            return new Waypoint { RegionId = region, X = lx, Y = 0, Z = lz, WorldX = x, WorldY = y };
        }

        /// <summary>
        /// Route from (sx, sy) to (tx, ty); a target on a blocked cell is moved to the nearest
        /// walkable cell within 4 m. keepClearance makes cells beside obstacles cost more and lets
        /// shortcuts pass only with a cell of room on both sides. The waypoints leave out the start.
        /// </summary>
        public NavPathResult FindPath(float sx, float sy, float tx, float ty, bool keepClearance)
        {
            return Search(sx, sy, tx, ty, StartSnapMeters, keepClearance);
        }

        /// <summary>
        /// Route toward a target that may itself stand on a blocked spot (an NPC behind a counter):
        /// the route ends at the target when it is walkable, otherwise at the nearest walkable cell
        /// within approach metres of it.
        /// </summary>
        public NavPathResult FindApproachPath(float sx, float sy, float tx, float ty, float approach, bool keepClearance)
        {
            return Search(sx, sy, tx, ty, Math.Max(StartSnapMeters, approach), keepClearance);
        }

        /// <summary>
        /// True when every 0.5 m step of the straight line lies on walkable cells; with
        /// keepClearance the cells a cell's width to either side of the line must be walkable too.
        /// </summary>
        public bool HasWorldLineOfSight(float x1, float y1, float x2, float y2, bool keepClearance)
        {
            if (!_ready) return false;
            float dx = x2 - x1, dy = y2 - y1;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            int steps = Math.Max(1, (int)Math.Ceiling(d / 0.5f));
            float px = d > 0 ? -dy / d * Cell : 0f, py = d > 0 ? dx / d * Cell : 0f;
            for (int k = 0; k <= steps; k++)
            {
                float x = x1 + dx * k / steps, y = y1 + dy * k / steps;
                if (!WalkableAt(x, y)) return false;
                if (keepClearance && (!WalkableAt(x + px, y + py) || !WalkableAt(x - px, y - py))) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads every "<rx>x<ry>.grid" file of the navmesh folder; files with a bad name or a short
        /// body are skipped. The finished map is published before IsReady is set.
        /// </summary>
        private void Load(string clientDir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(clientDir)) return;
                string pk2Path = Path.Combine(clientDir, "Data.pk2");
                if (!File.Exists(pk2Path)) return;
                var grids = new byte[32768][];
                int count = 0;
                var bf = MediaPk2Reader.CreatePk2Blowfish();
                using (var fs = new FileStream(pk2Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var dir = MediaPk2Reader.ListDir(fs, bf, 256).FirstOrDefault(e => e.Type == 1 && e.Name.Equals("navmesh", StringComparison.OrdinalIgnoreCase));
                    if (dir.Position == 0) return;
                    foreach (var e in MediaPk2Reader.ListDir(fs, bf, dir.Position))
                    {
                        if (e.Type != 2 || !e.Name.EndsWith(".grid", StringComparison.OrdinalIgnoreCase)) continue;
                        string[] parts = e.Name.Substring(0, e.Name.Length - 5).Split('x', 'X');
                        if (parts.Length != 2 || !int.TryParse(parts[0], out int rx) || !int.TryParse(parts[1], out int ry)
                            || rx < 0 || rx > 255 || ry < 0 || ry > 127) continue;
                        byte[] data = MediaPk2Reader.ReadFileBytes(fs, e);
                        if (data.Length < 1 || data[0] == 0 || data.Length < 1 + data[0] * data[0]) continue;
                        grids[(ry << 8) | rx] = data;
                        count++;
                    }
                }
                _grids = grids;
                _ready = count > 0;
            }
            catch
            {
                _ready = false;
            }
        }

        private static int CellOf(float v)
        {
            return (int)Math.Floor(v / Cell);
        }

        private bool WalkableAt(float x, float y)
        {
            return Walkable(CellOf(x), CellOf(y));
        }

        /// <summary>Samples the region grid at the cell's centre; cells outside any loaded region are blocked.</summary>
        private bool Walkable(int gx, int gy)
        {
            // Floor division: a region is PerRegion cells wide, and world 0 is where region 135x92 starts.
            int qx = gx >= 0 ? gx / PerRegion : (gx + 1) / PerRegion - 1;
            int qy = gy >= 0 ? gy / PerRegion : (gy + 1) / PerRegion - 1;
            int rx = qx + 135, ry = qy + 92;
            if (rx < 0 || rx > 255 || ry < 0 || ry > 127) return false;
            byte[] g = _grids[(ry << 8) | rx];
            if (g == null) return false;
            int n = g[0];
            int ix = (2 * (gx - qx * PerRegion) + 1) * n / (2 * PerRegion);
            int iz = (2 * (gy - qy * PerRegion) + 1) * n / (2 * PerRegion);
            return g[1 + iz * n + ix] == 0;
        }

        private bool NearBlocked(int gx, int gy)
        {
            for (int d = 0; d < 8; d++)
                if (!Walkable(gx + DirX[d], gy + DirY[d])) return true;
            return false;
        }

        /// <summary>
        /// The point's own cell when walkable, otherwise the walkable cell whose centre lies
        /// nearest to the point within radius metres.
        /// </summary>
        private bool NearestWalkable(float x, float y, float radius, out int bx, out int by)
        {
            bx = CellOf(x);
            by = CellOf(y);
            if (Walkable(bx, by)) return true;
            int r = (int)Math.Ceiling(radius / Cell), ox = bx, oy = by;
            float best = radius * radius;
            bool found = false;
            for (int gy = oy - r; gy <= oy + r; gy++)
                for (int gx = ox - r; gx <= ox + r; gx++)
                {
                    float dx = (gx + 0.5f) * Cell - x, dy = (gy + 0.5f) * Cell - y;
                    if (dx * dx + dy * dy > best || !Walkable(gx, gy)) continue;
                    best = dx * dx + dy * dy;
                    bx = gx;
                    by = gy;
                    found = true;
                }
            return found;
        }

        /// <summary>Search state of one cell: cost from the start, the cell it was reached from, and whether it is done.</summary>
        private struct Node
        {
            public float G;
            public long Parent;
            public bool Closed;
        }

        private static long Key(int gx, int gy)
        {
            return ((long)gx << 32) | (uint)gy;
        }

        private NavPathResult Search(float sx, float sy, float tx, float ty, float goalRadius, bool keepClearance)
        {
            var sw = Stopwatch.StartNew();
            var res = new NavPathResult();
            if (!_ready)
            {
                res.ErrorReason = "navmesh hazır değil";
                return res;
            }
            if (!NearestWalkable(sx, sy, StartSnapMeters, out int sgx, out int sgy))
            {
                res.ErrorReason = "başlangıç noktası yürünebilir alanda değil";
                return res;
            }
            if (!NearestWalkable(tx, ty, goalRadius, out int ggx, out int ggy))
            {
                res.ErrorReason = "hedef noktası yürünebilir alanda değil";
                return res;
            }

            long startKey = Key(sgx, sgy), goalKey = Key(ggx, ggy);
            var nodes = new Dictionary<long, Node> { [startKey] = new Node { Parent = startKey } };
            var open = new PriorityQueue<long, float>();
            open.Enqueue(startKey, 0f);
            bool reached = false;
            while (open.Count > 0)
            {
                long cur = open.Dequeue();
                ref Node cn = ref CollectionsMarshal.GetValueRefOrNullRef(nodes, cur);
                if (cn.Closed) continue;
                cn.Closed = true;
                float cg = cn.G;
                if (cur == goalKey)
                {
                    reached = true;
                    break;
                }
                if (++res.ExpandedNodes > MaxExpanded) break;
                int cx = (int)(cur >> 32), cy = (int)cur;
                for (int d = 0; d < 8; d++)
                {
                    int nx = cx + DirX[d], ny = cy + DirY[d];
                    if (!Walkable(nx, ny)) continue;
                    // Diagonal steps may not cut the corner of a blocked cell.
                    if (d >= 4 && (!Walkable(cx + DirX[d], cy) || !Walkable(cx, cy + DirY[d]))) continue;
                    float step = (d >= 4 ? 1.41421356f : 1f) * Cell;
                    if (keepClearance && NearBlocked(nx, ny)) step *= 3f;
                    float ng = cg + step;
                    long nk = Key(nx, ny);
                    // Adding may move the map's storage, so cn is not used past this point.
                    ref Node nn = ref CollectionsMarshal.GetValueRefOrAddDefault(nodes, nk, out bool seen);
                    if (seen && (nn.Closed || nn.G <= ng)) continue;
                    nn.G = ng;
                    nn.Parent = cur;
                    int hx = Math.Abs(ggx - nx), hy = Math.Abs(ggy - ny);
                    open.Enqueue(nk, ng + (Math.Max(hx, hy) + 0.41421356f * Math.Min(hx, hy)) * Cell);
                }
            }
            if (!reached)
            {
                res.ErrorReason = res.ExpandedNodes > MaxExpanded ? "arama sınırı aşıldı" : "hedefe yürünebilir yol yok";
                res.ElapsedMs = (int)sw.ElapsedMilliseconds;
                return res;
            }

            // Cell centres from start to goal, with the exact start and target where they are walkable.
            var pts = new List<float[]>();
            for (long k = goalKey; ; k = nodes[k].Parent)
            {
                pts.Add(new[] { ((int)(k >> 32) + 0.5f) * Cell, ((int)k + 0.5f) * Cell });
                if (k == startKey) break;
            }
            pts.Reverse();
            // A start off the mesh stays in front, so the walk first goes to the snapped cell.
            if (Walkable(CellOf(tx), CellOf(ty))) pts[pts.Count - 1] = new[] { tx, ty };
            if (pts.Count == 1 || !Walkable(CellOf(sx), CellOf(sy))) pts.Insert(0, new[] { sx, sy });
            else pts[0] = new[] { sx, sy };

            // Keeps only the points where the line of sight from the last kept point breaks.
            float px = sx, py = sy;
            int anchor = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                bool last = i == pts.Count - 1;
                if (!last && HasWorldLineOfSight(pts[anchor][0], pts[anchor][1], pts[i + 1][0], pts[i + 1][1], keepClearance))
                    continue;
                res.Waypoints.Add(MakeWaypoint(pts[i][0], pts[i][1]));
                res.TotalDistanceMeters += (float)Math.Sqrt((pts[i][0] - px) * (pts[i][0] - px) + (pts[i][1] - py) * (pts[i][1] - py));
                px = pts[i][0];
                py = pts[i][1];
                anchor = i;
            }
            res.Success = true;
            res.ElapsedMs = (int)sw.ElapsedMilliseconds;
            return res;
        }
    }
}
