/*
 * Picks what the bot acts on next: the nearby drop its pet should collect and the monster it
 * should attack. It also holds small helpers for distance, alert sounds, log and UI callbacks, and
 * shutdown. Both pickers read the shared State collections under StateLock and return null when
 * nothing qualifies. FindBestMob filters monsters by user settings and area, then ranks them with
 * ScoreMobTarget and breaks ties by distance.
 */
using System;
using System.Linq;
using System.Media;

namespace TorleTia.Core
{
    public sealed partial class BotEngine : IDisposable
    {
        // ────────────────────────────────────────────────────────────
        // Hedef seçimi
        // ────────────────────────────────────────────────────────────
        private TrackedDrop FindBestPetDrop(DateTime now)
        {
            // The helpers ending in Locked are called inside this lock, and State.Drops is only
            // read while it is held.
            lock (StateLock)
            {
                // The radius never goes below 10, so a configured value of 5 becomes 10; the
                // default is 45.
                double pickR = Math.Max(10, Config.GetInt("Area_PickRadius", 45));
                // With Pet_StrictFilter on the pet goes only for items whose rule has the Pet flag.
                // Drops of kind SosSomSun rank 10, Elixir ranks 5 and everything else ranks 1,
                // with the nearest drop winning among equal ranks. FirstOrDefault gives null when
                // no drop passes the filters.
                return State.Drops.Values
                    .Where(d => !IsDropOwnedByOtherPlayer(d, now) && !IsDropInPickBackoffLocked(d.UniqueId, now)
                             && CanPickDropIntoPetBagLocked(d)
                             && (Config.GetBool("Pet_StrictFilter", true) ? ItemFilter.TryGetRule(d.RefObjId, out var rule) && rule.PetPick : ItemFilter.ShouldPetPick(d.RefObjId, d.Kind, d.Name))
                             && Dist(State.WorldX, State.WorldY, d.WorldX, d.WorldY) <= pickR)
                    .OrderByDescending(d => d.Kind == ItemKind.SosSomSun ? 10 : (d.Kind == ItemKind.Elixir ? 5 : 1))
                    .ThenBy(d => Dist(State.WorldX, State.WorldY, d.WorldX, d.WorldY))
                    .FirstOrDefault();
            }
        }

        private TrackedMob FindBestMob()
        {
            lock (StateLock)
            {
                // The area radius has a floor of 15, so a configured 8 still searches 15 units
                // around the area center.
                double maxR = Math.Max(15, Config.AreaRadiusMeters);
                DateTime now = DateTime.Now;
                // A leaderTarget of 0 means there is no leader target, and ScoreMobTarget then
                // gives no leader bonus.
                uint leaderTarget = Config.PartyAssistEnabled ? PartyPet.GetActiveLeaderTargetMob() : 0;

                NamedTrainingArea activePoly = null;
                // The index is bounds-checked so an out-of-range ActiveTrainingAreaIndex means no
                // polygon instead of an exception.
                if (Mellezo.TrainingAreas.Count > 0 && Mellezo.ActiveTrainingAreaIndex >= 0 && Mellezo.ActiveTrainingAreaIndex < Mellezo.TrainingAreas.Count)
                    activePoly = Mellezo.TrainingAreas[Mellezo.ActiveTrainingAreaIndex];
                
                // A polygon needs at least three points to enclose anything; with fewer, the
                // circular area check is used.
                bool usePoly = activePoly != null && activePoly.UsePolygon && activePoly.Polygon.Count >= 3;

                // Kill-steal protection still allows a mob if no other player hit it, if we hit
                // it, if more than 10 seconds passed since another player's hit, or if it is
                // attacking us. A mob outside the configured area still qualifies when it is
                // within 14 units of the character.
                return State.Mobs.Values
                    .Where(m => !m.IsDead && !AntiStuck.IsMobBlacklisted(m.UniqueId)
                             && GetMobPreference(m.RefObjId) != MobPreference.Ignore
                             && GetMobPreference(m.RefObjId) != MobPreference.Avoid
                             && (!Config.KsProtectionEnabled || m.LastAttackerPlayerUid == 0 || m.LastAttackerPlayerUid == State.UniqueId || (now - m.LastAttackerPlayerAt).TotalSeconds > 10 || m.IsAttackingPlayer)
                             && (!Config.SkipGiantMobs || m.Rarity != 4)
                             && (!Config.SkipPartyMobs || m.Rarity < 16)
                             && (!Config.SkipUniqueMobs || m.Rarity != 3)
                             && (!Config.AreaConfigured || (usePoly ? activePoly.ContainsPoint(m.WorldX, m.WorldY) : Dist(Config.AreaCenterX, Config.AreaCenterY, m.WorldX, m.WorldY) <= maxR) || Dist(State.WorldX, State.WorldY, m.WorldX, m.WorldY) <= 14))
                    .OrderByDescending(m => ScoreMobTarget(m, leaderTarget, now))
                    .ThenBy(m => Dist(State.WorldX, State.WorldY, m.WorldX, m.WorldY))
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// The score is the sum of independent bonuses. For example, a mob with Rarity 3 that is
        /// the current target, with Atk_AutoSelectUnique on, scores 35 + 300 = 335.
        /// </summary>
        private int ScoreMobTarget(TrackedMob m, uint leaderTarget, DateTime now)
        {
            int score = 0;
            // The bonus for the current target makes the bot stay on it instead of switching to a
            // new mob with an equal score.
            if (State.CurrentTargetId != 0 && m.UniqueId == State.CurrentTargetId) score += 35;

            // Otomatik Unique Odaklanması (Önem skoru en üst)
            if (Config.GetBool("Atk_AutoSelectUnique", true))
            {
                if (m.Rarity == 3 || m.Rarity == 5) score += 300;
            }

            if (leaderTarget != 0 && m.UniqueId == leaderTarget) score += 200;
            // This bonus applies only if the mob hit the player within the last 10 seconds.
            if (Config.DefendSelfFirst && m.IsAttackingPlayer && (now - m.LastHitPlayerAt).TotalSeconds <= 10) score += 120;
            if (Config.ProtectPartyEnabled && PartyPet.IsMobAttackingParty(m.UniqueId)) score += 90;
            if (GetMobPreference(m.RefObjId) == MobPreference.Priority) score += 60;
            // With PrioritizeGiant on, every mob gets at least 1 point, and Rarity 3 gets the
            // most.
            if (Config.PrioritizeGiant) score += (m.Rarity == 3 ? 30 : (m.Rarity == 4 ? 20 : (m.Rarity >= 16 ? 10 : 1)));
            
            // Lower-level first
            if (Config.GetBool("Atk_LowerFirst", false)) score += Math.Max(0, 90 - m.Level);
            
            return score;
        }

        private static double Dist(float x1, float y1, float x2, float y2)
        {
            // This is plain 2D Euclidean distance computed in double precision.
            double dx = x1 - x2;
            double dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        internal void PlayAlertSound()
        {
            // Any failure to play the sound is swallowed, so a sound error never reaches the
            // caller.
            try { SystemSounds.Exclamation.Play(); }
            catch { }
        }

        public void AddLog(string level, string text)
        {
            // When no handler is assigned, the log line is dropped.
            OnActivityLog?.Invoke(level, text);
        }

        private void NotifyUi()
        {
            OnStateUpdated?.Invoke();
        }

        public void Dispose()
        {
            // The tick loop sees the flag on its next pass and ends; it is waited for briefly.
            _disposed = true;
            BotRunning = false;
            if (_loopThread != null && _loopThread != System.Threading.Thread.CurrentThread) _loopThread.Join(1000);
        }
    }
}
