/*
 * Tests of NavMeshPathfinder: a route around a blocked strip and across a region border, read
 * from a Data.pk2 that Pk2Writer builds, and the not-ready state without an archive.
 */
using System;
using System.IO;
using System.Linq;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    public sealed class NavMeshTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "torletia_nav_" + Guid.NewGuid().ToString("N"));

        public NavMeshTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>A 96-cell grid (2 m cells); blocked marks the cells to close.</summary>
        private static byte[] Grid(Func<int, int, bool> blocked)
        {
            var g = new byte[1 + 96 * 96];
            g[0] = 96;
            for (int z = 0; z < 96; z++)
                for (int x = 0; x < 96; x++)
                    g[1 + z * 96 + x] = (byte)(blocked(x, z) ? 1 : 0);
            return g;
        }

        [Fact]
        public void FindPath_GoesAroundBlockedStripIntoNextRegion()
        {
            // Region 135x92 covers world 0..192 on both axes; a wall at x 90..100 m runs up to
            // y 160 m, and region 136x92 east of it is open.
            new Pk2Writer().Add("navmesh/135x92.grid", Grid((x, z) => x >= 45 && x < 50 && z < 80))
                .Add("navmesh/136x92.grid", Grid((x, z) => false)).Save(Path.Combine(dir, "Data.pk2"));
            var nav = new NavMeshPathfinder(dir);
            Assert.True(nav.EnsureReady(5000));

            Assert.False(nav.HasWorldLineOfSight(40, 40, 250, 40, false));
            NavPathResult r = nav.FindPath(40, 40, 250, 40, false);
            Assert.True(r.Success, r.ErrorReason);
            Assert.Contains(r.Waypoints, w => w.WorldY >= 160);
            Waypoint end = r.Waypoints.Last();
            Assert.Equal((250f, 40f), (end.WorldX, end.WorldY));
            Assert.Equal((ushort)((92 << 8) | 136), end.RegionId);
            float px = 40, py = 40;
            foreach (Waypoint w in r.Waypoints)
            {
                Assert.True(nav.HasWorldLineOfSight(px, py, w.WorldX, w.WorldY, false));
                px = w.WorldX;
                py = w.WorldY;
            }
            Assert.True(r.TotalDistanceMeters > 300);
        }

        [Fact]
        public void WithoutArchive_StaysNotReady()
        {
            var nav = new NavMeshPathfinder(dir);
            Assert.False(nav.EnsureReady(2000));
            NavPathResult r = nav.FindPath(0, 0, 10, 10, false);
            Assert.False(r.Success);
            Assert.Empty(r.Waypoints);
        }
    }
}
