/*
 * Keeps the state of the character's horse (its uid, HP and whether the character rides it) and
 * sends the horse packets: summon by using a horse scroll from the bag (0x704C), mount and
 * dismount (0x70CB: 1 or 0, then the horse uid), send away (0x70C6 with the uid) and a pet HP
 * potion used on the horse (0x704C with the horse uid after the type code). The packet dispatch
 * reports spawn, HP, mount changes and removal through the On... methods. The town loop mounts
 * for long walks and dismounts before NPCs; the protection tick heals the horse and, with
 * Misc_RespawnTransport, summons a new one after the old one died.
 */
using System;

namespace TorleTia.Core
{
    public sealed class HorseAndMountController
    {
        private readonly BotEngine _bot;
        private readonly object _lock = new object();

        private DateTime _lastMountCmdAt = DateTime.MinValue;
        private int _mountTries;
        private DateTime _summonWaitUntil = DateTime.MinValue;
        private int _summonFails;
        /// <summary>After repeated failures, no automatic mount or summon is tried before this.</summary>
        private DateTime _autoBackoffUntil = DateTime.MinValue;
        private DateTime _lastHpPotAt = DateTime.MinValue;
        /// <summary>Set when the horse's HP reached 0; cleared when a new horse is summoned.</summary>
        private DateTime _diedAt = DateTime.MinValue;

        public bool IsMounted { get; private set; }
        public bool HasActiveHorse { get; private set; }
        public uint HorseUid { get; private set; }
        public int HpPercent { get; private set; }

        public HorseAndMountController(BotEngine bot)
        {
            _bot = bot;
        }

        // ── Dispatch hooks ──────────────────────────────────────────────

        public void OnHorseSpawned(uint uid, int hpPercent)
        {
            lock (_lock)
            {
                HorseUid = uid;
                HasActiveHorse = uid != 0;
                HpPercent = Math.Max(0, Math.Min(100, hpPercent));
                IsMounted = false;
                _summonWaitUntil = DateTime.MinValue;
                _summonFails = 0;
                _diedAt = DateTime.MinValue;
            }
            _bot.AddLog("green", "Binek çağrıldı (#" + uid + ").");
        }

        /// <summary>An HP of 0 counts as the horse's death, which raises the TransportDied sound event.</summary>
        public void OnHorseHp(uint uid, int hpPercent)
        {
            lock (_lock)
            {
                if (uid == 0 || uid != HorseUid) return;
                HpPercent = Math.Max(0, Math.Min(100, hpPercent));
                if (HpPercent > 0) return;
                ClearHorseLocked();
                _diedAt = DateTime.Now;
            }
            _bot.AddLog("warn", "Binek öldü.");
            _bot.Mellezo.TriggerSoundEvent("TransportDied", "#" + uid, false);
        }

        public void OnMountChanged(uint uid, bool mounted)
        {
            lock (_lock)
            {
                if (uid == 0) return;
                if (HorseUid == 0) { HorseUid = uid; HasActiveHorse = true; }
                if (uid != HorseUid) return;
                IsMounted = mounted;
                _mountTries = 0;
            }
        }

        public void OnCosRemoved(uint uid)
        {
            lock (_lock)
            {
                if (uid == 0 || uid != HorseUid) return;
                ClearHorseLocked();
            }
        }

        /// <summary>
        /// The client moved a cos by hand (0x70C5 move). Only a ridden cos moves this way, so the
        /// cos is taken as our horse and the character as mounted.
        /// </summary>
        public void OnManualCosMove(uint cosUid)
        {
            if (cosUid == 0 || cosUid == _bot.PickPet.PickPetUid) return;
            lock (_lock)
            {
                if (HorseUid == 0) { HorseUid = cosUid; HasActiveHorse = true; }
                if (cosUid == HorseUid) IsMounted = true;
            }
        }

        public void ResetSession()
        {
            lock (_lock)
            {
                ClearHorseLocked();
                _diedAt = DateTime.MinValue;
                _lastMountCmdAt = DateTime.MinValue;
                _summonWaitUntil = DateTime.MinValue;
                _autoBackoffUntil = DateTime.MinValue;
                _mountTries = 0;
                _summonFails = 0;
            }
        }

        private void ClearHorseLocked()
        {
            HorseUid = 0;
            HasActiveHorse = false;
            IsMounted = false;
            HpPercent = 0;
        }

        // ── Commands ────────────────────────────────────────────────────

        public void SendMountCommand(bool mount, uint uid)
        {
            if (uid == 0) return;
            var pkt = new SilkroadPacket(0x70CB, false, false);
            pkt.WriteByte(mount ? (byte)1 : (byte)0);
            pkt.WriteUInt(uid);
            _bot.Proxy.SendToAgentServer(pkt);
            lock (_lock) _lastMountCmdAt = DateTime.Now;
            _bot.AddLog("info", mount ? "Bineğe biniliyor..." : "Binekten iniliyor...");
        }

        /// <summary>
        /// Sends a dismount when the character rides the horse, or with force whenever a horse is
        /// known. Repeats within 1.5 s are dropped. Returns whether a dismount was sent.
        /// </summary>
        public bool EnsureDismounted(bool force)
        {
            uint uid;
            lock (_lock)
            {
                uid = HorseUid;
                if (uid == 0 || (!IsMounted && !force)) return false;
                if ((DateTime.Now - _lastMountCmdAt).TotalMilliseconds < 1500) return false;
            }
            SendMountCommand(false, uid);
            return true;
        }

        /// <summary>
        /// With AutoHorseOnRoute, mounts the horse or summons one for a long walk outside dungeons.
        /// Returns true while a mount or summon is under way, so the caller skips its walk step.
        /// Three unanswered mounts or two summons that bring no horse pause the attempts.
        /// </summary>
        public bool EnsureMountedForTravel(DateTime now)
        {
            if (!_bot.Config.AutoHorseOnRoute || _bot.State.RegionId >= 0x8000) return false;
            uint uid;
            lock (_lock)
            {
                if (IsMounted || now < _autoBackoffUntil) return false;
                uid = HorseUid;
                if (uid != 0)
                {
                    if ((now - _lastMountCmdAt).TotalSeconds < 2) return true;
                    if (_mountTries >= 3)
                    {
                        _mountTries = 0;
                        _autoBackoffUntil = now.AddSeconds(30);
                        _bot.AddLog("warn", "Bineğe binilemedi — 30 sn sonra tekrar denenecek.");
                        return false;
                    }
                    _mountTries++;
                }
                else
                {
                    if (now < _summonWaitUntil) return true;
                    if (_summonWaitUntil != DateTime.MinValue && ++_summonFails >= 2)
                    {
                        _summonFails = 0;
                        _summonWaitUntil = DateTime.MinValue;
                        _autoBackoffUntil = now.AddSeconds(60);
                        _bot.AddLog("warn", "Binek çağrılamadı — 60 sn sonra tekrar denenecek.");
                        return false;
                    }
                }
            }
            if (uid != 0)
            {
                SendMountCommand(true, uid);
                return true;
            }
            if (UseHorseScroll(now)) return true;
            lock (_lock) _autoBackoffUntil = now.AddSeconds(60);
            _bot.AddLog("warn", "Çantada binek parşömeni yok — atsız yürünüyor.");
            return false;
        }

        public void SummonHorseNow()
        {
            if (HasActiveHorse)
            {
                _bot.AddLog("info", "Binek zaten çağrılı.");
                return;
            }
            if (!UseHorseScroll(DateTime.Now))
                _bot.AddLog("warn", "Çantada binek parşömeni yok.");
        }

        public void TerminateHorseNow()
        {
            uint uid = HorseUid;
            if (uid == 0)
            {
                _bot.AddLog("warn", "Aktif binek yok.");
                return;
            }
            if (IsMounted) SendMountCommand(false, uid);
            var pkt = new SilkroadPacket(0x70C6, false, false);
            pkt.WriteUInt(uid);
            _bot.Proxy.SendToAgentServer(pkt);
            _bot.AddLog("info", "Binek gönderiliyor (#" + uid + ").");
        }

        /// <summary>
        /// Heals the horse with a pet HP potion at or below PetHpPercent (at most every 2 s) and,
        /// with Misc_RespawnTransport, summons a new horse 3 s after the old one died.
        /// </summary>
        public void TickHorseProtection(DateTime now)
        {
            uint uid;
            bool respawn = false;
            lock (_lock)
            {
                uid = HorseUid;
                if (uid == 0)
                {
                    if (_diedAt != DateTime.MinValue && (now - _diedAt).TotalSeconds >= 3)
                    {
                        _diedAt = DateTime.MinValue;
                        respawn = _bot.Config.GetBool("Misc_RespawnTransport", true);
                    }
                }
                else if (HpPercent > 0 && HpPercent <= _bot.Config.PetHpPercent
                         && (now - _lastHpPotAt).TotalSeconds >= 2)
                    _lastHpPotAt = now;
                else
                    uid = 0;
            }
            if (respawn)
            {
                if (UseHorseScroll(now)) _bot.AddLog("gold", "Binek öldü — yeniden çağrılıyor.");
                return;
            }
            if (uid == 0) return;
            var pot = _bot.FindInventoryItem(ItemKind.PetHp);
            if (pot == null || pot.Meta == null) return;
            var pkt = new SilkroadPacket(0x704C, true, false);
            pkt.WriteByte(pot.Slot);
            pkt.WriteUShort(pot.Meta.UseTypeCode);
            pkt.WriteUInt(uid);
            _bot.Proxy.SendToAgentServer(pkt);
        }

        /// <summary>Uses the best horse scroll in the bag and waits 5 s for the horse to appear.</summary>
        private bool UseHorseScroll(DateTime now)
        {
            var scroll = _bot.FindInventoryItem(ItemKind.HorseScroll);
            if (scroll == null) return false;
            _bot.SendUseInventoryItem(scroll);
            lock (_lock) _summonWaitUntil = now.AddSeconds(5);
            _bot.AddLog("info", "Binek parşömeni kullanıldı: " + (scroll.Meta != null ? scroll.Meta.DisplayName : "#" + scroll.RefObjId));
            return true;
        }
    }
}
