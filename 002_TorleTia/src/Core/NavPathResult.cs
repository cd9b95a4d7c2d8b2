/*
 * Holds the outcome of one route search: the waypoints, whether it succeeded, its distance and
 * time, and why it failed.
 */
using System.Collections.Generic;

namespace TorleTia.Core
{
    public sealed class NavPathResult
    {
        public List<Waypoint> Waypoints = new List<Waypoint>();
        public bool Success;
        public float TotalDistanceMeters;
        public int ElapsedMs;
        public int ExpandedNodes;
        /// <summary>
        /// Names the method that produced the route; defaults to the navmesh search.
        /// </summary>
        public string Source = "NavMesh A*";
        public string ErrorReason = "";
    }
}
