/*
 * Keeps the party (members keyed by member id, the leader and the party type), the players seen
 * nearby and the summoned attack pet, all guarded by the bot's StateLock, and sends the party and
 * pet packets: kick, leave, invite, the answer to an invitation, pet commands, pet summon and
 * unsummon. The packet dispatch feeds it through the On* methods. Combat actions it is told
 * about give the leader's current target and the mobs that hit other party members, which the
 * mob scoring reads.
 * TickPetProtection keeps the attack pet going: HP and HGP items below their thresholds, Grass of
 * Life on a dead pet's scroll, a summon when no pet is out and attack orders on the character's
 * target. TickAutoInvite invites nearby players while auto invite is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTia.Core
{
    public sealed class PartyAndPetController
    {
        private readonly BotEngine _bot;

        /// <summary>Keyed by party member id; read and written under StateLock.</summary>
        public readonly Dictionary<uint, PartyMemberState> Members = new Dictionary<uint, PartyMemberState>();
        /// <summary>Keyed by world unique id; read and written under StateLock.</summary>
        public readonly Dictionary<uint, TrackedPlayer> NearbyPlayers = new Dictionary<uint, TrackedPlayer>();
        /// <summary>Member id of the party leader, 0 outside a party.</summary>
        public uint LeaderId { get; private set; }
        /// <summary>Never null; a UniqueId of 0 means no pet is out.</summary>
        public ActiveCosPet Pet { get; private set; } = new ActiveCosPet();

        /// <summary>Bit 0x01: experience share (8 members, else 4); bit 0x04: anyone may invite.</summary>
        private byte _partyType;
        private uint _leaderTargetUid;
        private DateTime _leaderTargetAt = DateTime.MinValue;
        /// <summary>Mob uid to the last time it hit another party member.</summary>
        private readonly Dictionary<uint, DateTime> _partyAttackers = new Dictionary<uint, DateTime>();
        private readonly Dictionary<uint, DateTime> _invitedAt = new Dictionary<uint, DateTime>();
        private DateTime _lastInviteAt = DateTime.MinValue;
        private DateTime _lastPetHpAt = DateTime.MinValue;
        private DateTime _lastPetHgpAt = DateTime.MinValue;
        private DateTime _lastPetSummonAt = DateTime.MinValue;
        private DateTime _lastPetCmdAt = DateTime.MinValue;
        private uint _petTargetUid;

        public PartyAndPetController(BotEngine bot)
        {
            _bot = bot;
        }

        // ─── Pet commands (0x70C5) ───

        /// <summary>Pet uid, command byte (2 attack, 8 pick up) and the target's uid.</summary>
        public static SilkroadPacket BuildCosCommandPacket(uint cosUid, byte cmd, uint targetUid)
        {
            var p = new SilkroadPacket(0x70C5, false, false);
            p.WriteUInt(cosUid);
            p.WriteByte(cmd);
            p.WriteUInt(targetUid);
            return p;
        }

        /// <summary>
        /// A refused attack order pauses the orders for 3 s and forgets the target, so the next
        /// order is sent afresh.
        /// </summary>
        public void OnPetAttackRejected(ushort err)
        {
            lock (_bot.StateLock)
            {
                Pet.UntouchableUntil = DateTime.Now.AddSeconds(3);
                _petTargetUid = 0;
            }
            _bot.AddLog("info", "Pet saldırı komutu reddedildi (hata 0x" + err.ToString("X4") + ").");
        }

        public void SummonAttackPetFromBag()
        {
            if (Pet.UniqueId != 0) { _bot.AddLog("info", "Saldırı peti zaten çağrılmış."); return; }
            InventoryItem scroll;
            lock (_bot.StateLock)
                scroll = _bot.State.Inventory.Values.Where(i => IsAttackPetScroll(i) && i.PetState != 4).OrderBy(i => i.Slot).FirstOrDefault();
            if (scroll == null) { _bot.AddLog("warn", "Çantada çağrılabilir saldırı peti bulunamadı."); return; }
            _bot.SendUseInventoryItem(scroll);
            _lastPetSummonAt = DateTime.Now;
            _bot.AddLog("info", "Saldırı peti çağrılıyor (Slot #" + scroll.Slot + ").");
        }

        public void UnsummonAttackPet()
        {
            uint uid = Pet.UniqueId;
            if (uid == 0) { _bot.AddLog("warn", "Aktif saldırı peti yok."); return; }
            var p = new SilkroadPacket(0x7116, false, false);
            p.WriteUInt(uid);
            _bot.Proxy.SendToAgentServer(p);
            _bot.AddLog("info", "Saldırı peti gönderiliyor (0x7116).");
        }

        /// <summary>
        /// Runs on every protection tick. With AutoPetFeed, HP items go on the pet at most every
        /// 1.5 s and HGP items every 3 s while under their thresholds. With AutoAttackPetEnabled
        /// and the bot running, the pet is ordered onto targets; with no pet out, a living attack
        /// pet scroll is summoned, or with Pet_AutoRevive a dead one (item pet state 4) gets Grass
        /// of Life, at most every 10 s.
        /// </summary>
        public void TickPetProtection(DateTime now)
        {
            BotWorldState st = _bot.State;
            BotConfig cfg = _bot.Config;
            if (!st.InGame || st.IsDead || st.IsTeleporting) return;
            uint petUid;
            bool alive, attackPet;
            int hp, hgp;
            lock (_bot.StateLock)
            {
                petUid = Pet.UniqueId; alive = Pet.IsAlive; attackPet = Pet.IsAttackPet;
                hp = Pet.HpPercent; hgp = Pet.HgpPercent;
            }

            if (alive)
            {
                if (cfg.AutoPetFeed && hp <= cfg.PetHpPercent && (now - _lastPetHpAt).TotalMilliseconds >= 1500)
                {
                    InventoryItem pot = _bot.FindInventoryItem(ItemKind.PetHp);
                    if (pot != null) { UseItemOnPet(pot, petUid); _lastPetHpAt = now; }
                }
                if (cfg.AutoPetFeed && attackPet && hgp <= cfg.PetHgpPercent && (now - _lastPetHgpAt).TotalSeconds >= 3)
                {
                    InventoryItem food = _bot.FindInventoryItem(ItemKind.PetHgp);
                    if (food != null) { UseItemOnPet(food, petUid); _lastPetHgpAt = now; }
                }
                if (cfg.AutoAttackPetEnabled && attackPet && _bot.BotRunning)
                    TickPetAttack(now, petUid);
                return;
            }

            if (petUid != 0 || !cfg.AutoAttackPetEnabled || !_bot.BotRunning || (now - _lastPetSummonAt).TotalSeconds < 10) return;
            InventoryItem live = null, dead = null;
            lock (_bot.StateLock)
            {
                foreach (InventoryItem it in st.Inventory.Values.OrderBy(i => i.Slot))
                {
                    if (!IsAttackPetScroll(it)) continue;
                    if (it.PetState == 4) { if (dead == null) dead = it; }
                    else if (it.PetState != 2 && live == null) live = it;
                }
            }
            if (live != null)
            {
                _bot.SendUseInventoryItem(live);
                _lastPetSummonAt = now;
                _bot.AddLog("info", "Saldırı peti otomatik çağrılıyor (Slot #" + live.Slot + ").");
            }
            else if (dead != null && cfg.GetBool("Pet_AutoRevive", true))
            {
                InventoryItem grass = _bot.FindInventoryItem(ItemKind.PetRevive);
                if (grass == null) return;
                // The revive item names the dead pet's scroll slot in a trailing byte.
                SendItemUse(grass, p => p.WriteByte(dead.Slot));
                _lastPetSummonAt = now;
                _bot.AddLog("gold", "Ölü saldırı peti Grass of Life ile diriltiliyor (Slot #" + dead.Slot + ").");
            }
        }

        /// <summary>
        /// Orders the pet onto the character's live target, or with Pet_AssistOnly off onto a mob
        /// attacking the character. The same target is ordered again only after 5 s.
        /// </summary>
        private void TickPetAttack(DateTime now, uint petUid)
        {
            uint target = 0;
            lock (_bot.StateLock)
            {
                if (now < Pet.UntouchableUntil) return;
                BotWorldState st = _bot.State;
                if (st.CurrentTargetId != 0 && st.Mobs.TryGetValue(st.CurrentTargetId, out TrackedMob m) && !m.IsDead)
                    target = st.CurrentTargetId;
                else if (!_bot.Config.GetBool("Pet_AssistOnly", true))
                    target = st.Mobs.Values.Where(x => !x.IsDead && x.IsAttackingPlayer).Select(x => x.UniqueId).FirstOrDefault();
            }
            if (target == 0) { _petTargetUid = 0; return; }
            if (target == _petTargetUid && (now - _lastPetCmdAt).TotalSeconds < 5) return;
            _bot.Proxy.SendToAgentServer(BuildCosCommandPacket(petUid, 2, target));
            _petTargetUid = target;
            _lastPetCmdAt = now;
        }

        /// <summary>Pet items name the pet's uid after the item slot and use type.</summary>
        private void UseItemOnPet(InventoryItem item, uint petUid)
        {
            SendItemUse(item, p => p.WriteUInt(petUid));
        }

        /// <summary>Item use (0x704C, encrypted): slot, use type, then the item's target.</summary>
        private void SendItemUse(InventoryItem item, Action<SilkroadPacket> writeTarget)
        {
            if (item == null || item.Meta == null) return;
            var p = new SilkroadPacket(0x704C, true, false);
            p.WriteByte(item.Slot);
            p.WriteUShort(item.Meta.UseTypeCode);
            writeTarget(p);
            _bot.Proxy.SendToAgentServer(p);
        }

        /// <summary>Attack (growth) pet summon items are type 2/1/1 and sit in the bag (slot 13+).</summary>
        private static bool IsAttackPetScroll(InventoryItem it)
        {
            return it != null && it.Slot >= 13 && it.Meta != null && it.Meta.Type2 == 2 && it.Meta.Type3 == 1 && it.Meta.Type4 == 1;
        }

        // ─── Party queries (callers hold StateLock) ───

        public bool IsInActivePartyLocked()
        {
            return Members.Count > 0;
        }

        /// <summary>Outside a party anyone may invite; inside one, the leader or any member when the type allows it.</summary>
        public bool CanInviteToPartyLocked()
        {
            if (Members.Count == 0 || (_partyType & 0x04) != 0) return true;
            return Members.TryGetValue(LeaderId, out PartyMemberState leader) && IsSelf(leader.Name);
        }

        public int MaxPartySizeLocked()
        {
            return (_partyType & 0x01) != 0 ? 8 : 4;
        }

        /// <summary>A blank PartyWhitelist lets everyone through; otherwise the name must be on the comma list.</summary>
        public bool IsPartyInviteAllowed(string name)
        {
            string[] list = (_bot.Config.PartyWhitelist ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            if (list.Length == 0) return true;
            return !string.IsNullOrWhiteSpace(name) && list.Any(s => NameEq(s, name.Trim()));
        }

        /// <summary>Called under StateLock. The leader's target counts for 15 s while the mob lives.</summary>
        public uint GetActiveLeaderTargetMob()
        {
            if (_leaderTargetUid == 0 || (DateTime.Now - _leaderTargetAt).TotalSeconds > 15) return 0;
            return _bot.State.Mobs.TryGetValue(_leaderTargetUid, out TrackedMob m) && !m.IsDead ? _leaderTargetUid : 0;
        }

        /// <summary>Called under StateLock: the mob hit another party member in the last 10 s.</summary>
        public bool IsMobAttackingParty(uint mobUid)
        {
            return _partyAttackers.TryGetValue(mobUid, out DateTime at) && (DateTime.Now - at).TotalSeconds <= 10;
        }

        // ─── Party packets ───

        public void SendPartyKick(uint memberId)
        {
            string name;
            lock (_bot.StateLock) name = Members.TryGetValue(memberId, out PartyMemberState m) ? m.Name : "#" + memberId;
            var p = new SilkroadPacket(0x7063, false, false);
            p.WriteUInt(memberId);
            _bot.Proxy.SendToAgentServer(p);
            _bot.AddLog("warn", "Partiden atılıyor → " + name + " (0x7063)");
        }

        public void SendPartyLeave()
        {
            _bot.Proxy.SendToAgentServer(new SilkroadPacket(0x7061, false, false));
            _bot.AddLog("info", "Partiden ayrılınıyor (0x7061).");
        }

        /// <summary>Invites a nearby player by name; false when not in view or the party cannot take one more.</summary>
        public bool InvitePlayerByName(string name)
        {
            TrackedPlayer target;
            lock (_bot.StateLock)
            {
                if (Members.Count >= MaxPartySizeLocked() || !CanInviteToPartyLocked()) return false;
                target = NearbyPlayers.Values.FirstOrDefault(p => NameEq(p.Name, name));
            }
            if (target == null) return false;
            SendInvite(target, DateTime.Now);
            return true;
        }

        /// <summary>
        /// With AutoPartyInviteEnabled, invites the nearest whitelisted player who is not in the
        /// party, one every 3 s and each player at most once a minute.
        /// </summary>
        public void TickAutoInvite(DateTime now)
        {
            if (!_bot.Config.AutoPartyInviteEnabled || !_bot.State.InGame || (now - _lastInviteAt).TotalSeconds < 3) return;
            TrackedPlayer pick;
            lock (_bot.StateLock)
            {
                if (Members.Count >= MaxPartySizeLocked() || !CanInviteToPartyLocked()) return;
                float x = _bot.State.WorldX, y = _bot.State.WorldY;
                pick = NearbyPlayers.Values
                    .Where(p => !p.IsDead && !string.IsNullOrWhiteSpace(p.Name) && IsPartyInviteAllowed(p.Name)
                             && !Members.Values.Any(m => NameEq(m.Name, p.Name))
                             && (!_invitedAt.TryGetValue(p.UniqueId, out DateTime at) || (now - at).TotalSeconds >= 60))
                    .OrderBy(p => (p.WorldX - x) * (p.WorldX - x) + (p.WorldY - y) * (p.WorldY - y))
                    .FirstOrDefault();
            }
            if (pick != null) SendInvite(pick, now);
        }

        /// <summary>Outside a party 0x7060 (uid, party type from Party_MatchType) forms one; inside, 0x7062 (uid).</summary>
        private void SendInvite(TrackedPlayer target, DateTime now)
        {
            bool inParty;
            lock (_bot.StateLock)
            {
                inParty = Members.Count > 0;
                if (_invitedAt.Count > 256) _invitedAt.Clear();
                _invitedAt[target.UniqueId] = now;
            }
            _lastInviteAt = now;
            var p = new SilkroadPacket(inParty ? (ushort)0x7062 : (ushort)0x7060, false, false);
            p.WriteUInt(target.UniqueId);
            if (!inParty) p.WriteByte((byte)_bot.Config.GetInt("Party_MatchType", 5));
            _bot.Proxy.SendToAgentServer(p);
            _bot.AddLog("info", "Partiye davet gönderildi → " + target.Name);
        }

        /// <summary>An invitation from a player (world uid): with AutoAcceptParty, yes when the inviter passes the name list, else no; without it the player answers.</summary>
        public void OnPartyInvite(uint inviterUid)
        {
            if (!_bot.Config.AutoAcceptParty) return;
            string name;
            lock (_bot.StateLock) name = NearbyPlayers.TryGetValue(inviterUid, out TrackedPlayer t) ? t.Name : null;
            bool accept = IsPartyInviteAllowed(name);
            var p = new SilkroadPacket(0x3080, false, false);
            p.WriteByte(accept ? (byte)1 : (byte)2);
            _bot.Proxy.SendToAgentServer(p);
            _bot.AddLog(accept ? "green" : "info", "Parti daveti " + (accept ? "kabul edildi (0x3080)" : "reddedildi (0x3080)") + (name == null ? "" : " → " + name) + ".");
        }

        // ─── Fed by the packet dispatch ───

        /// <summary>Party data on joining or forming a party: leader member id, party type byte, all members including us.</summary>
        public void OnPartyCreated(uint leaderId, byte partyType, IEnumerable<PartyMemberState> members)
        {
            int count;
            lock (_bot.StateLock)
            {
                Members.Clear();
                _partyAttackers.Clear();
                LeaderId = leaderId;
                _partyType = partyType;
                foreach (PartyMemberState m in members)
                    if (m != null) { LinkMemberUidLocked(m); Members[m.MemberId] = m; }
                count = _bot.State.PartyMemberCount = Members.Count;
            }
            _bot.AddLog("green", "Partiye katılındı (" + count + " üye).");
        }

        /// <summary>A member joined, or its whole record was sent again; replaces the entry with the same MemberId.</summary>
        public void OnPartyMemberJoined(PartyMemberState m)
        {
            if (m == null) return;
            lock (_bot.StateLock)
            {
                LinkMemberUidLocked(m);
                Members[m.MemberId] = m;
                _bot.State.PartyMemberCount = Members.Count;
            }
            _bot.AddLog("info", "Partiye katıldı: " + m.Name);
        }

        /// <summary>A member left or was kicked (member id); our own leave ends the party.</summary>
        public void OnPartyMemberLeft(uint memberId)
        {
            string name = null;
            bool self = false;
            lock (_bot.StateLock)
            {
                if (Members.TryGetValue(memberId, out PartyMemberState m)) { name = m.Name; self = IsSelf(m.Name); }
                Members.Remove(memberId);
                _bot.State.PartyMemberCount = Members.Count;
            }
            if (self) { OnPartyDismissed(); return; }
            if (name != null) _bot.AddLog("info", "Partiden ayrıldı: " + name);
        }

        /// <summary>HP and MP steps (0..10) of a member.</summary>
        public void OnPartyMemberUpdated(uint memberId, byte hpStep, byte mpStep)
        {
            lock (_bot.StateLock)
                if (Members.TryGetValue(memberId, out PartyMemberState m)) { m.HpStep = hpStep; m.MpStep = mpStep; }
        }

        /// <summary>A member's region id and world position.</summary>
        public void OnPartyMemberMoved(uint memberId, ushort regionId, float worldX, float worldY)
        {
            lock (_bot.StateLock)
                if (Members.TryGetValue(memberId, out PartyMemberState m)) { m.RegionId = regionId; m.WorldX = worldX; m.WorldY = worldY; }
        }

        /// <summary>The leader role passed to this member id.</summary>
        public void OnPartyLeaderChanged(uint memberId)
        {
            lock (_bot.StateLock)
            {
                LeaderId = memberId;
                _leaderTargetUid = 0;
            }
        }

        /// <summary>The party was dismissed or we left it.</summary>
        public void OnPartyDismissed()
        {
            lock (_bot.StateLock)
            {
                Members.Clear();
                _partyAttackers.Clear();
                LeaderId = 0;
                _partyType = 0;
                _leaderTargetUid = 0;
                _bot.State.PartyMemberCount = 0;
            }
            _bot.AddLog("info", "Parti dağıldı.");
        }

        /// <summary>A player came into view or was sent again: world uid, model id, name, world position, dead flag.</summary>
        public void OnPlayerSpawn(uint uid, uint refObjId, string name, float worldX, float worldY, bool isDead)
        {
            lock (_bot.StateLock)
            {
                NearbyPlayers[uid] = new TrackedPlayer { UniqueId = uid, RefObjId = refObjId, Name = name, WorldX = worldX, WorldY = worldY, IsDead = isDead, LastSeen = DateTime.Now };
                foreach (PartyMemberState m in Members.Values)
                    if (NameEq(m.Name, name)) m.UniqueId = uid;
            }
        }

        /// <summary>A player left view (world uid).</summary>
        public void OnPlayerDespawn(uint uid)
        {
            lock (_bot.StateLock) NearbyPlayers.Remove(uid);
        }

        /// <summary>A nearby player moved: world uid and new world position.</summary>
        public void OnPlayerMoved(uint uid, float worldX, float worldY)
        {
            lock (_bot.StateLock)
            {
                if (!NearbyPlayers.TryGetValue(uid, out TrackedPlayer p)) return;
                p.WorldX = worldX; p.WorldY = worldY; p.LastSeen = DateTime.Now;
            }
        }

        /// <summary>
        /// Someone attacked someone (attacker uid, target uid). The leader's hits on a mob give
        /// the leader's target; a mob hitting another party member marks it for Protect Party.
        /// </summary>
        public void OnCombatAction(uint attackerUid, uint targetUid)
        {
            DateTime now = DateTime.Now;
            lock (_bot.StateLock)
            {
                BotWorldState st = _bot.State;
                if (st.Mobs.ContainsKey(targetUid) && Members.TryGetValue(LeaderId, out PartyMemberState leader)
                    && leader.UniqueId != 0 && leader.UniqueId == attackerUid && !IsSelf(leader.Name))
                {
                    _leaderTargetUid = targetUid;
                    _leaderTargetAt = now;
                }
                if (st.Mobs.ContainsKey(attackerUid) && targetUid != st.UniqueId && Members.Values.Any(m => m.UniqueId == targetUid))
                {
                    if (_partyAttackers.Count > 64)
                        foreach (uint old in _partyAttackers.Where(kv => (now - kv.Value).TotalSeconds > 10).Select(kv => kv.Key).ToList())
                            _partyAttackers.Remove(old);
                    _partyAttackers[attackerUid] = now;
                }
            }
        }

        /// <summary>Our attack pet appeared: world uid, model id, name, current and max HP, HGP (0..10000).</summary>
        public void OnCosSpawn(uint uid, uint refObjId, string name, uint curHp, uint maxHp, ushort hgp)
        {
            lock (_bot.StateLock)
                Pet = new ActiveCosPet { UniqueId = uid, RefObjId = refObjId, Name = name, CurHp = curHp, MaxHp = maxHp, Hgp = hgp, IsAttackPet = true };
            _petTargetUid = 0;
            _bot.AddLog("green", "Saldırı peti aktif: " + name);
        }

        /// <summary>Our pet's HP or HGP changed (pet uid, new HP, new HGP); a negative value leaves that field as it is.</summary>
        public void OnCosUpdate(uint uid, long curHp, int hgp)
        {
            bool died = false;
            lock (_bot.StateLock)
            {
                if (Pet.UniqueId == 0 || Pet.UniqueId != uid) return;
                if (curHp >= 0) { died = Pet.CurHp != 0 && curHp == 0; Pet.CurHp = (uint)curHp; }
                if (hgp >= 0) Pet.Hgp = (ushort)hgp;
            }
            if (died) _bot.AddLog("warn", "Saldırı peti öldü.");
        }

        /// <summary>A pet went away (pet uid); other uids than our attack pet's are ignored.</summary>
        public void OnCosRemoved(uint uid)
        {
            lock (_bot.StateLock)
            {
                if (uid == 0 || Pet.UniqueId != uid) return;
                Pet = new ActiveCosPet();
                _petTargetUid = 0;
            }
        }

        /// <summary>On teleport every player, leader target and party attacker in view is gone.</summary>
        public void ClearWorldEntities()
        {
            lock (_bot.StateLock)
            {
                NearbyPlayers.Clear();
                _partyAttackers.Clear();
                _leaderTargetUid = 0;
                _petTargetUid = 0;
            }
        }

        // ─── Helpers ───

        /// <summary>Gives a member the world uid of the player with its name, when one is in view (ours for us).</summary>
        private void LinkMemberUidLocked(PartyMemberState m)
        {
            if (IsSelf(m.Name)) { m.UniqueId = _bot.State.UniqueId; return; }
            TrackedPlayer p = NearbyPlayers.Values.FirstOrDefault(x => NameEq(x.Name, m.Name));
            if (p != null) m.UniqueId = p.UniqueId;
        }

        private bool IsSelf(string name)
        {
            return NameEq(name, _bot.State.CharName);
        }

        private static bool NameEq(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
