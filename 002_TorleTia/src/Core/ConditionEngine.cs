/*
 * Runs user-defined if-then rules: each rule pairs a trigger with a text parameter and an action
 * such as returning to town, stopping, disconnecting or sounding an alarm. Evaluate runs at most
 * every two seconds. It takes a snapshot of the enabled rules under the bot's StateLock, checks
 * each trigger against the live bot state, and runs the action of every rule that fires.
 * NotifyUniqueSpawned feeds the unique-spawn trigger. Serialize and Deserialize store the rule
 * list as a single delimited string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTia.Core
{
    /// <summary>
    /// A rule's fields default to "after 3 deaths, return to town and stop, once".
    /// </summary>
    public sealed class BotConditionRule
    {
        /// <summary>
        /// Evaluate sets this flag. For OneShot rules it blocks further firing until
        /// ResetTriggeredFlags clears it.
        /// </summary>
        public bool Triggered;
        /// <summary>
        /// When Param is empty the summary shows "Herhangi" in its place.
        /// </summary>
        public string SummaryText => $"EĞER {TriggerLabel(Trigger)} ({(string.IsNullOrEmpty(Param) ? "Herhangi" : Param)}) → {ActionLabel(Action)}";
        public static string TriggerLabel(ConditionTrigger t)
        {
            switch (t)
            {
                case ConditionTrigger.TimeAfter:             return "Saat >=";
                case ConditionTrigger.LevelReached:          return "Seviye >=";
                case ConditionTrigger.HpPotBelow:            return "HP Pot <";
                case ConditionTrigger.MpPotBelow:            return "MP Pot <";
                case ConditionTrigger.DeathCountReached:     return "Ölüm >=";
                case ConditionTrigger.BagPercentAbove:       return "Çanta % >=";
                case ConditionTrigger.UniqueSpawned:         return "Unique Belirdi";
                case ConditionTrigger.PartyMembersBelow:     return "Parti Üyesi <";
                case ConditionTrigger.RuntimeMinutes:        return "Süre (dk) >=";
                // An enum value with no label falls back to its enum name.
                default:                                     return t.ToString();
            }
        }
        public static string ActionLabel(ConditionAction a)
        {
            switch (a)
            {
                case ConditionAction.ReturnToTown:        return "Şehre Dön";
                case ConditionAction.ReturnAndStop:       return "Şehre Dön & Durdur";
                case ConditionAction.StopBot:             return "Botu Durdur";
                case ConditionAction.DisconnectClient:    return "Oyundan Çık (DC)";
                case ConditionAction.PlayAlarm:           return "Alarm + Bildirim";
                case ConditionAction.StartPartyMatch:     return "Parti İlanı Aç";
                case ConditionAction.SwitchNextArea:      return "Sonraki Alana Geç";
                default:                                  return a.ToString();
            }
        }
        public bool Enabled = true;
        public ConditionTrigger Trigger = ConditionTrigger.DeathCountReached;
        /// <summary>
        /// Param is kept as text and parsed by CheckTrigger according to the trigger type.
        /// </summary>
        public string Param = "3";
        public ConditionAction Action = ConditionAction.ReturnAndStop;
        /// <summary>
        /// When OneShot is false, the rule fires again on every two-second evaluation for as long
        /// as its condition holds.
        /// </summary>
        public bool OneShot = true;
    }

    public sealed class ConditionEngine
    {
        private readonly BotEngine _bot;
        /// <summary>
        /// Starting at MinValue means the first call to Evaluate always runs.
        /// </summary>
        private DateTime _lastEval = DateTime.MinValue;
        public readonly List<BotConditionRule> Rules = new List<BotConditionRule>();

        private string _lastUniqueSpawnedName = "";
        private DateTime _lastUniqueSpawnedAt = DateTime.MinValue;

        public ConditionEngine(BotEngine bot) { _bot = bot; }

        /// <summary>
        /// CheckTrigger's UniqueSpawned case reads this name and time, and accepts the spawn only
        /// for 10 seconds after it.
        /// </summary>
        public void NotifyUniqueSpawned(string mobName)
        {
            _lastUniqueSpawnedName = mobName ?? "";
            _lastUniqueSpawnedAt = DateTime.Now;
        }

        public void ResetTriggeredFlags()
        {
            lock (_bot.StateLock)
            {
                // Clearing the flags lets OneShot rules fire again.
                foreach (var r in Rules) r.Triggered = false;
            }
        }

        public void Evaluate(DateTime now)
        {
            // Calls closer than two seconds to the last evaluation are ignored. With calls at 0, 1
            // and 2.5 seconds, only 0 and 2.5 evaluate.
            if ((now - _lastEval).TotalSeconds < 2.0) return;
            _lastEval = now;

            List<BotConditionRule> eligible;
            lock (_bot.StateLock)
            {
                // The rule list is copied under the lock so trigger checks and actions can run
                // without holding it.
                eligible = Rules.Where(r => r.Enabled && (!r.OneShot || !r.Triggered)).ToList();
            }
            if (eligible.Count == 0) return;

            foreach (var r in eligible)
            {
                if (CheckTrigger(r, now))
                {
                    // The rule is marked before its action runs, so a OneShot rule counts as fired
                    // even if the action does nothing.
                    r.Triggered = true;
                    ExecuteAction(r);
                }
            }
        }

        /// <summary>
        /// Any Param that does not parse makes the trigger false rather than throwing.
        /// </summary>
        public bool CheckTrigger(BotConditionRule r, DateTime now)
        {
            switch (r.Trigger)
            {
                case ConditionTrigger.TimeAfter:
                    if (TimeSpan.TryParse(r.Param, out TimeSpan ts))
                    {
                        var current = now.TimeOfDay;
                        // The rule fires only in the two minutes from the given time. With Param
                        // "22:00", it is true at 22:01 and false at 21:59 or 22:03.
                        return Math.Abs((current - ts).TotalMinutes) <= 2.0 && current >= ts;
                    }
                    return false;

                case ConditionTrigger.LevelReached:
                    return int.TryParse(r.Param, out int lvl) && _bot.State.Level >= lvl;

                case ConditionTrigger.HpPotBelow:
                    return int.TryParse(r.Param, out int hppot) && _bot.CountInventoryItems(ItemKind.HpPot) < hppot;

                case ConditionTrigger.MpPotBelow:
                    return int.TryParse(r.Param, out int mppot) && _bot.CountInventoryItems(ItemKind.MpPot) < mppot;

                case ConditionTrigger.DeathCountReached:
                    // The deaths > 0 check means Param "0" never fires.
                    return int.TryParse(r.Param, out int deaths) && deaths > 0 && _bot.State.DeathCount >= deaths;

                case ConditionTrigger.BagPercentAbove:
                    return int.TryParse(r.Param, out int pct) && _bot.State.BagPercent >= pct;

                case ConditionTrigger.UniqueSpawned:
                    // A unique spawn counts only if it was reported within the last 10 seconds.
                    if (_lastUniqueSpawnedAt == DateTime.MinValue || (now - _lastUniqueSpawnedAt).TotalSeconds > 10.0) return false;
                    if (string.IsNullOrWhiteSpace(r.Param)) return true;
                    // The Param is matched case-insensitively anywhere in the spawned name, so
                    // "tiger" matches "Tiger Girl".
                    return _lastUniqueSpawnedName.IndexOf(r.Param.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

                case ConditionTrigger.PartyMembersBelow:
                    return int.TryParse(r.Param, out int minMembers) && _bot.State.PartyMemberCount < minMembers;

                case ConditionTrigger.RuntimeMinutes:
                    // This trigger counts only while the bot is running, and Param must be
                    // positive.
                    return int.TryParse(r.Param, out int minutes) && minutes > 0 && _bot.BotRunning && (now - _bot.State.SessionStart).TotalMinutes >= minutes;

                default: return false;
            }
        }

        private void ExecuteAction(BotConditionRule r)
        {
            _bot.AddLog("gold", "⚙ Koşul Tetiklendi: " + r.SummaryText);
            // While IsJobOrFortressLocked is true, the town return, party match and area switch
            // actions are skipped.
            bool isLocked = _bot.State.IsJobOrFortressLocked;

            switch (r.Action)
            {
                case ConditionAction.ReturnToTown:
                    if (!isLocked) _bot.TownLoop.StartReturnToTown("Koşul kuralı: " + r.SummaryText);
                    break;

                case ConditionAction.ReturnAndStop:
                    if (!isLocked)
                    {
                        // The stop flag is set before the return starts, so the town loop sees it
                        // when the return finishes.
                        _bot.Config.StopAfterTownReturn = true;
                        _bot.TownLoop.StartReturnToTown("Koşul (Dön ve Durdur)");
                    }
                    else
                    {
                        // When a town return is not allowed, this action just stops the bot.
                        _bot.BotRunning = false;
                    }
                    break;

                case ConditionAction.StopBot:
                    _bot.BotRunning = false;
                    _bot.TownLoop.Abort("Koşul durdurması");
                    _bot.EmitDesktopAlert("⚙ Koşul: Bot Durduruldu", r.SummaryText, false);
                    break;

                case ConditionAction.DisconnectClient:
                    _bot.BotRunning = false;
                    _bot.TownLoop.Abort("Koşul DC");
                    _bot.EmitDesktopAlert("⚙ Koşul: Oyun Kapatılıyor", r.SummaryText, true);
                    _bot.Proxy.KillOwnClient();
                    break;

                case ConditionAction.PlayAlarm:
                    _bot.EmitDesktopAlert("⚙ Koşul Alarmı", r.SummaryText, true);
                    // If TriggerSoundEvent returns false, the system exclamation sound plays
                    // instead. When Mellezo is null, no sound plays at all.
                    if (_bot.Mellezo != null && !_bot.Mellezo.TriggerSoundEvent("UniqueInRange", r.SummaryText, true))
                        _bot.PlayAlertSound();
                    break;

                case ConditionAction.StartPartyMatch:
                    if (!isLocked) _bot.Config.AutoPartyMatchEnabled = true;
                    break;

                case ConditionAction.SwitchNextArea:
                    if (!isLocked) _bot.SwitchToNextTrainingArea();
                    break;
            }
        }

        /// <summary>
        /// Each rule becomes "enabled|trigger|param|action|oneshot", using integer enum values, and
        /// rules are joined by ';'. For example, "1|t|3|a|1" with t and a as enum integers. '|' and
        /// ';' are removed from Param so the string splits back correctly.
        /// </summary>
        public string Serialize()
        {
            lock (_bot.StateLock)
            {
                return string.Join(";", Rules.Select(r => $"{(r.Enabled ? "1" : "0")}|{(int)r.Trigger}|{(r.Param ?? "").Replace("|", "").Replace(";", "")}|{(int)r.Action}|{(r.OneShot ? "1" : "0")}"));
            }
        }

        public void Deserialize(string raw)
        {
            lock (_bot.StateLock)
            {
                // The list is cleared first, so empty or blank input leaves no rules.
                Rules.Clear();
                if (string.IsNullOrWhiteSpace(raw)) return;
                foreach (var s in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = s.Split('|');
                    // Entries with fewer than five parts, non-numeric enums or undefined enum
                    // values are skipped without notice.
                    if (p.Length >= 5
                        && int.TryParse(p[1], out int trigInt)
                        && int.TryParse(p[3], out int actInt)
                        && Enum.IsDefined(typeof(ConditionTrigger), trigInt)
                        && Enum.IsDefined(typeof(ConditionAction), actInt))
                    {
                        Rules.Add(new BotConditionRule
                        {
                            Enabled = p[0] == "1",
                            Trigger = (ConditionTrigger)trigInt,
                            Param = p[2],
                            Action = (ConditionAction)actInt,
                            OneShot = p[4] == "1"
                        });
                    }
                }
            }
        }
    }
}
