/*
 * Spends free stat points and keeps a party-search listing up, both driven by tick calls gated by
 * timestamps. TickAutoStat chooses one of two stat packets by mode, alternating in a weighted
 * cycle for hybrid, and acknowledgements or level-ups reset its backoff. TickPartyMatch re-sends a
 * listing only when none is active and no backoff, in-flight window or 25-second spacing applies.
 * Server callbacks for registration, deletion and errors set or clear those timestamps. Incoming
 * join requests are parsed leniently and answered with accept or reject according to filters,
 * party size and level range.
 */
using System;

namespace TorleTia.Core
{
    public sealed class AutoStatAndPartyMatchController
    {
        private readonly BotEngine _bot;

        public AutoStatAndPartyMatchController(BotEngine bot)
        {
            _bot = bot;
        }

        /// <summary>
        /// Clears both the backoff and the in-flight window. An id of 0 is stored, but
        /// TickPartyMatch treats it as having no listing and will try again.
        /// </summary>
        public void OnPartyMatchRegistered(uint matchId)
        {
            ActivePartyMatchId = matchId;
            _matchBackoffUntil = DateTime.MinValue;
            _matchOpInFlightUntil = DateTime.MinValue;
            if (matchId != 0)
                _bot.AddLog("green", "Parti Eşleştirme (Party Match) ilanı yayında (#" + matchId + ").");
        }

        /// <summary>
        /// Clearing the id lets TickPartyMatch register again, still subject to 25 seconds of
        /// spacing since the last registration.
        /// </summary>
        public void OnPartyMatchDeleted()
        {
            ActivePartyMatchId = 0;
            _matchOpInFlightUntil = DateTime.MinValue;
        }

        /// <summary>
        /// Any error ends the in-flight wait and starts a backoff of 30 seconds for three specific
        /// codes and 12 seconds for all others.
        /// </summary>
        public void OnPartyMatchError(ushort opcode, ushort errCode)
        {
            _matchOpInFlightUntil = DateTime.MinValue;
            int delaySec = errCode == 0x2C1D || errCode == 0x2C12 || errCode == 0x2C24 ? 30 : 12;
            _matchBackoffUntil = DateTime.Now.AddSeconds(delaySec);
            _bot.AddLog("info", $"Parti eşleştirme uyarısı (0x{opcode:X4} err=0x{errCode:X4}).");
        }

        /// <summary>
        /// Only local state is reset; nothing is sent to the server.
        /// </summary>
        public void Reset()
        {
            _statBackoffUntil = DateTime.MinValue;
            _matchBackoffUntil = DateTime.MinValue;
            _matchOpInFlightUntil = DateTime.MinValue;
            ActivePartyMatchId = 0;
            _hybridCounter = 0;
        }

        public void OnLevelUp()
        {
            _statBackoffUntil = DateTime.MinValue;
        }

        /// <summary>
        /// A failure pauses TickAutoStat for 15 seconds, and a success lifts any pause.
        /// </summary>
        public void OnStatPointAck(bool success)
        {
            if (success) _statBackoffUntil = DateTime.MinValue;
            else _statBackoffUntil = DateTime.Now.AddSeconds(15);
        }

        /// <summary>Serbest stat puanlarını STR / INT / Hybrid moduna göre harcar.</summary>
        public void TickAutoStat(DateTime now)
        {
            // At most one point is spent per call, at least 450 ms after the previous send.
            // StatPoints is not decremented here, so later calls depend on the value being updated
            // elsewhere.
            if (!_bot.State.InGame || !_bot.Proxy.IsAgentConnected) return;
            if (_bot.State.StatPoints == 0) return;
            if (now < _statBackoffUntil) return;
            if ((now - _lastStatSent).TotalMilliseconds < 450) return;

            // A null mode reads as off. Off, unknown modes, and hybrid with both weights at 0
            // send nothing.
            string mode = (_bot.Config.AutoStatMode ?? "off").ToLowerInvariant();
            int hybridStr = Math.Max(0, _bot.Config.GetInt("Stat_HybridStr", 0));
            int hybridInt = Math.Max(0, _bot.Config.GetInt("Stat_HybridInt", 0));

            ushort opcode = 0;
            if (mode == "str")
                opcode = 0x7050;
            else if (mode == "int")
                opcode = 0x7051;
            else if (mode == "hybrid")
            {
                if (hybridStr > 0 || hybridInt > 0)
                {
                    if (hybridStr > 0 && hybridInt > 0)
                    {
                        // Weighted round robin: with Str 2 and Int 1, counter values 0 and 1 give
                        // 0x7050 and 2 gives 0x7051, and the cycle then repeats. The counter
                        // advances only when both weights are set.
                        int cycle = hybridStr + hybridInt;
                        opcode = (_hybridCounter % cycle) < hybridStr ? (ushort)0x7050 : (ushort)0x7051;
                        _hybridCounter++;
                    }
                    else if (hybridStr > 0)
                        opcode = 0x7050;
                    else if (hybridInt > 0)
                        opcode = 0x7051;
                }
                else
                    return;
            }
            else
                return;

            var p = new SilkroadPacket(opcode, false, false);
            _bot.Proxy.SendToAgentServer(p);
            _lastStatSent = now;
        }

        /// <summary>
        /// The level cap is the detected cap or 80, whichever is higher. Min level is clamped to
        /// 1..cap and max level to min..cap; for example, cap 80 with 90 and 120 configured gives
        /// 80 and 80. Purpose is the configured type when it is 0, 1, 5 or 7, otherwise 5. A blank
        /// title falls back to a fixed text. Sending opens a 3-second in-flight window.
        /// </summary>
        private bool SendPartyMatchRegister(DateTime now, bool logManual)
        {
            if (!_bot.Proxy.IsAgentConnected) return false;

            int maxLv = Math.Max(80, _bot.Db.DetectedCapLevel);
            byte minL = (byte)Math.Max(1, Math.Min(maxLv, _bot.Config.PartyMatchMinLevel));
            byte maxL = (byte)Math.Max(minL, Math.Min(maxLv, _bot.Config.PartyMatchMaxLevel));
            string title = string.IsNullOrWhiteSpace(_bot.Config.PartyMatchTitle)
                ? "Mellezo Online · Auto EXP Share"
                : _bot.Config.PartyMatchTitle.Trim();

            int matchType = _bot.Config.GetInt("Party_MatchType", 5);
            byte purpose = (matchType == 0 || matchType == 1 || matchType == 5 || matchType == 7)
                ? (byte)matchType : (byte)5;

            var p = new SilkroadPacket(0x7069, false, false);
            p.WriteUInt(0);
            p.WriteUInt(0);
            p.WriteByte(purpose);
            p.WriteByte(0);
            p.WriteByte(minL);
            p.WriteByte(maxL);
            p.WriteAscii(title);
            _bot.Proxy.SendToAgentServer(p);

            _lastMatchRegSent = now;
            _matchOpInFlightUntil = now.AddSeconds(3);
            if (logManual)
                _bot.AddLog("gold", "Parti eşleştirme ilanı gönderildi: " + title);
            return true;
        }

        /// <summary>
        /// Skips the enable flag, backoff and spacing checks that TickPartyMatch applies, but still
        /// needs a connection.
        /// </summary>
        public bool OpenPartyMatchNow()
        {
            return SendPartyMatchRegister(DateTime.Now, true);
        }

        /// <summary>
        /// Returns false with no known listing or no connection. The id is cleared only when
        /// OnPartyMatchDeleted runs or the session is lost.
        /// </summary>
        public bool DeletePartyMatchNow()
        {
            if (ActivePartyMatchId == 0 || !_bot.Proxy.IsAgentConnected) return false;
            var p = new SilkroadPacket(0x706B, false, false);
            p.WriteUInt(ActivePartyMatchId);
            _bot.Proxy.SendToAgentServer(p);
            _matchOpInFlightUntil = DateTime.Now.AddSeconds(3);
            _bot.AddLog("info", "Parti eşleştirme ilanı kaldırılıyor...");
            return true;
        }

        /// <summary>
        /// Under the state lock this also stops when in a party that cannot invite, or when the
        /// party is already at its maximum size.
        /// </summary>
        public void TickPartyMatch(DateTime now)
        {
            if (!_bot.Config.AutoPartyMatchEnabled) return;
            if (_bot.State.IsJobOrFortressLocked) return;
            if (ActivePartyMatchId != 0) return;
            if (now < _matchBackoffUntil) return;
            if (now < _matchOpInFlightUntil) return;
            if ((now - _lastMatchRegSent).TotalSeconds < 25) return;

            lock (_bot.StateLock)
            {
                if (_bot.PartyPet.IsInActivePartyLocked() && !_bot.PartyPet.CanInviteToPartyLocked())
                    return;
                if (_bot.PartyPet.Members.Count >= _bot.PartyPet.MaxPartySizeLocked())
                    return;
            }

            SendPartyMatchRegister(now, false);
        }

        /// <summary>Sunucudan gelen parti arama + lobi başvurularını otomatik işler.</summary>
        public void HandlePartyMatchJoinRequest(SilkroadPacket p)
        {
            // Only the match id and requester id are required. The detail block is read only when
            // at least 14 bytes remain, with fields chosen by typeMask bits and each guarded by a
            // length check. A read failure is swallowed and keeps whatever was read so far; an
            // empty title and minLv 0 count as unknown below.
            if (p.Length < 8) return;
            uint matchId = p.ReadUInt();
            uint requesterJid = p.ReadUInt();

            string title = "";
            byte minLv = 0;
            try
            {
                if (p.Remaining >= 14)
                {
                    p.ReadUInt();
                    p.ReadUInt();
                    p.ReadUInt();
                    p.ReadByte();
                    byte typeMask = p.ReadByte();
                    if ((typeMask & 0x10) != 0 && p.Remaining >= 4) p.ReadUInt();
                    if ((typeMask & 0x01) != 0 && p.Remaining >= 2)
                    {
                        title = p.ReadAscii();
                        if (p.Remaining >= 4) p.ReadUInt();
                    }
                    if ((typeMask & 0x02) != 0 && p.Remaining >= 1)
                        minLv = p.ReadByte();
                }
            }
            catch { }

            // Parsing happens first, but no reply is sent unless auto party match or auto accept
            // is on.
            if (!_bot.Config.AutoPartyMatchEnabled && !_bot.Config.AutoAcceptParty) return;

            // Acceptance starts from the title filter and can then be vetoed by size and level.
            // Outside a party, the size limit comes from the match type: odd types allow 8 and
            // even ones 4, so type 5 gives 8 and type 0 gives 4.
            bool accept = _bot.PartyPet.IsPartyInviteAllowed(title);
            int max = _bot.PartyPet.MaxPartySizeLocked();
            if (!_bot.PartyPet.IsInActivePartyLocked())
            {
                int matchType = _bot.Config.GetInt("Party_MatchType", 5);
                max = (matchType & 0x01) != 0 ? 8 : 4;
            }
            if (_bot.PartyPet.Members.Count >= max) accept = false;
            // minLv 0 means no level was read, so the range check is skipped.
            if (minLv > 0)
            {
                if (minLv < _bot.Config.PartyMatchMinLevel || minLv > _bot.Config.PartyMatchMaxLevel)
                    accept = false;
            }

            // The reply echoes both ids, with 1 for accept and 2 for reject; every request that
            // passes the enable check gets an answer.
            var resp = new SilkroadPacket(0x706E, false, false);
            resp.WriteUInt(matchId);
            resp.WriteUInt(requesterJid);
            resp.WriteByte(accept ? (byte)1 : (byte)2);
            _bot.Proxy.SendToAgentServer(resp);

            _bot.AddLog(accept ? "green" : "info",
                "Parti eşleştirme isteği " + (accept ? "kabul edildi (0x706E)" : "reddedildi (0x706E)") +
                (string.IsNullOrEmpty(title) ? "" : " → " + title + (minLv > 0 ? " Lv." + minLv : "")) + ".");
        }

        /// <summary>
        /// Position in the hybrid cycle; it grows by one per hybrid send and is cleared by Reset.
        /// </summary>
        private int _hybridCounter = 0;

        public uint ActivePartyMatchId { get; private set; }
        /// <summary>
        /// All timestamps start at MinValue, so every gate is open until something sets them.
        /// </summary>
        private DateTime _lastStatSent = DateTime.MinValue;
        private DateTime _lastMatchRegSent = DateTime.MinValue;
        private DateTime _matchBackoffUntil = DateTime.MinValue;
        private DateTime _matchOpInFlightUntil = DateTime.MinValue;
        private DateTime _statBackoffUntil = DateTime.MinValue;
    }
}
