/*
 * Notices when the character stops getting closer to a walk target and steps aside to get free,
 * and keeps a short blacklist of mobs that took no damage for too long so target selection passes
 * them over. A walk counts as stuck when the distance to the same target has not shrunk by a metre
 * for a few seconds; the recovery walks a few metres to one side of the line to the target (the
 * side with line of sight on the navmesh when one is loaded, otherwise the sides take turns) and
 * counts up StuckRecoveries, which the town loop compares across calls to decide on a new route.
 */
using System;
using System.Collections.Generic;

namespace TorleTia.Core
{
    public sealed class AntiStuckController
    {
        /// <summary>Seconds without a metre of progress before a walk counts as stuck.</summary>
        private const double StuckAfterSec = 4.0;
        /// <summary>How long a sidestep owns the walking before the target is walked again.</summary>
        private const double SidestepMs = 1600;
        /// <summary>How long a mob that takes no damage stays out of target selection.</summary>
        private const double BlacklistSec = 60;

        private readonly BotEngine _bot;
        private readonly object _lock = new object();
        private readonly Dictionary<uint, DateTime> _mobBlacklistUntil = new Dictionary<uint, DateTime>();

        private bool _tracking;
        private float _targetX, _targetY;
        private double _bestDist;
        private DateTime _lastProgressAt = DateTime.MinValue;
        private DateTime _sidestepUntil = DateTime.MinValue;
        /// <summary>Recoveries in a row without progress; each one steps a little further.</summary>
        private int _consecutive;
        /// <summary>Set by a sidestep: the next check takes a new best distance from where it ended.</summary>
        private bool _rebase;

        /// <summary>Number of sidesteps made so far; only ever grows.</summary>
        public int StuckRecoveries { get; private set; }

        public AntiStuckController(BotEngine bot)
        {
            _bot = bot;
        }

        public bool IsSidestepping(DateTime now)
        {
            lock (_lock) return now < _sidestepUntil;
        }

        public void ResetWalkTracking()
        {
            lock (_lock)
            {
                _tracking = false;
                _rebase = false;
                _consecutive = 0;
                _sidestepUntil = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns true when the walk toward the target was found stuck and a sidestep was sent. A
        /// target more than 3 m from the tracked one starts a new tracking.
        /// </summary>
        public bool CheckWalkStuck(float targetX, float targetY, DateTime now)
        {
            float x, y;
            lock (_bot.StateLock) { x = _bot.State.WorldX; y = _bot.State.WorldY; }
            double dist = Dist(x, y, targetX, targetY);
            int attempt;
            lock (_lock)
            {
                if (!_tracking || Dist(_targetX, _targetY, targetX, targetY) > 3.0)
                {
                    _tracking = true;
                    _targetX = targetX;
                    _targetY = targetY;
                    _bestDist = dist;
                    _lastProgressAt = now;
                    _rebase = false;
                    return false;
                }
                if (_rebase)
                {
                    _rebase = false;
                    _bestDist = dist;
                    _lastProgressAt = now;
                    return false;
                }
                if (dist < _bestDist - 1.0)
                {
                    _bestDist = dist;
                    _lastProgressAt = now;
                    _consecutive = 0;
                    return false;
                }
                if ((now - _lastProgressAt).TotalSeconds < StuckAfterSec)
                    return false;

                _consecutive++;
                StuckRecoveries++;
                attempt = _consecutive;
                _sidestepUntil = now.AddMilliseconds(SidestepMs);
                _rebase = true;
            }

            // Perpendicular to the line to the target, 6 m and 3 m more per failed try up to 15 m.
            double len = Math.Max(0.001, dist);
            double px = -(targetY - y) / len, py = (targetX - x) / len;
            double step = Math.Min(15.0, 6.0 + 3.0 * (attempt - 1));
            float leftX = (float)(x + px * step), leftY = (float)(y + py * step);
            float rightX = (float)(x - px * step), rightY = (float)(y - py * step);
            bool leftFirst = attempt % 2 == 1;
            var nav = _bot.NavMesh;
            if (nav != null && nav.IsReady)
            {
                bool inTown = _bot.Db.IsSafeTownRegion(_bot.State.RegionId);
                bool leftOk = nav.HasWorldLineOfSight(x, y, leftX, leftY, inTown);
                bool rightOk = nav.HasWorldLineOfSight(x, y, rightX, rightY, inTown);
                if (leftOk != rightOk) leftFirst = leftOk;
            }
            if (leftFirst) _bot.SendWalkTo(leftX, leftY);
            else _bot.SendWalkTo(rightX, rightY);
            _bot.AddLog("warn", string.Format("Takılma algılandı — {0:0} m yana adım atılıyor (#{1}).", step, attempt));
            return true;
        }

        /// <summary>Called by the PvE tick when the current target has taken no damage for long.</summary>
        public void ReportNoProgressOnTarget(uint mobUid, DateTime now)
        {
            if (mobUid == 0) return;
            lock (_lock) _mobBlacklistUntil[mobUid] = now.AddSeconds(BlacklistSec);
            _bot.AddLog("warn", "Hedef hasar almıyor — mob #" + mobUid + " " + BlacklistSec + " sn kara listeye alındı.");
        }

        public bool IsMobBlacklisted(uint mobUid)
        {
            lock (_lock)
            {
                if (!_mobBlacklistUntil.TryGetValue(mobUid, out var until)) return false;
                if (DateTime.Now < until) return true;
                _mobBlacklistUntil.Remove(mobUid);
                return false;
            }
        }

        private static double Dist(float x1, float y1, float x2, float y2)
        {
            double dx = x1 - x2, dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
