/*
 * Turns chat text into outgoing packets and turns incoming chat packets into log entries, then
 * reacts to them. Incoming packets go through ParseIncomingChat. It resolves the sender and stores
 * an entry through RecordChat. Then, depending on the chat type and whether the sender is the own
 * character, it fires sounds, desktop alerts, the automatic private reply or ProcessPartyCommand.
 * SendChat builds its packet with BuildChatPacket, so all outgoing chat shares one sequence
 * counter. History is changed only under the engine's StateLock and is capped, and OnChatMessage
 * fires after each recorded entry, outside that lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;

namespace TorleTia.Core
{
    // ─── CHAT & COMMAND HANDLING ───
    public sealed class ChatAndCommandController
    {
        /// <summary>
        /// Chat-type bytes this class compares against. GetChannelLabel also labels 5, 6 and 11,
        /// which have no member here, so incoming packets of those types fall into the generic
        /// name-then-text branch of ParseIncomingChat.
        /// </summary>
        enum CoreChatType : byte
        {
            Normal = 1,
            Private = 2,
            Gm = 3,
            Party = 4,
            Notice = 7
        }

        readonly BotEngine _bot;

        public event Action<ChatLogEntry> OnChatMessage;

        /// <summary>
        /// Holds the most recent chat entries, oldest first, at most 120. RecordChat adds to it
        /// under StateLock, so readers should take the same lock.
        /// </summary>
        public readonly List<ChatLogEntry> History = new List<ChatLogEntry>();
        /// <summary>
        /// Holds the time of the last automatic private reply for each sender. Names are compared
        /// ignoring case, so "Ali" and "ALI" share one 60-second window. Entries are never removed.
        /// </summary>
        readonly Dictionary<string, DateTime> _pmRepliedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rolling sequence byte written into each outgoing chat packet; it always stays within
        /// 1..249.
        /// </summary>
        byte _chatSeq = 1;

        public ChatAndCommandController(BotEngine bot)
        {
            _bot = bot;
        }

        // ─── 0x7025 outgoing ───
        public SilkroadPacket BuildChatPacket(byte chatType, string message, string pmReceiver = "")
        {
            // Null becomes empty and the text is trimmed before it is cut, so a 130-character
            // message keeps only its first 100 characters.
            string text = (message ?? "").Trim();
            if (text.Length > 100) text = text.Substring(0, 100);
            // The current value goes into the packet before the counter moves on. From 249 the
            // next value is 250 % 250 = 0, which the following check turns into 1, so 0 is never
            // written.
            byte seq = _chatSeq;
            _chatSeq = (byte)((_chatSeq + 1) % 250);
            if (_chatSeq == 0) _chatSeq = 1;
            var p = new SilkroadPacket(0x7025, false, false);
            p.WriteByte(chatType);
            p.WriteByte(seq);
            // Only private chat carries a receiver name, written between the sequence byte and the
            // text.
            if (chatType == (byte)CoreChatType.Private)
                p.WriteAscii((pmReceiver ?? "").Trim());
            p.WriteAscii(text);
            return p;
        }

        public bool SendChat(byte chatType, string message, string pmReceiver = "")
        {
            // Blank messages, and private messages with no receiver, are refused before a sequence
            // number is used up.
            if (string.IsNullOrWhiteSpace(message)) return false;
            if (chatType == (byte)CoreChatType.Private && string.IsNullOrWhiteSpace(pmReceiver)) return false;
            var packet = BuildChatPacket(chatType, message, pmReceiver);
            if (_bot.Proxy.IsAgentConnected) _bot.Proxy.SendToAgentServer(packet);
            // Private messages are always recorded locally, with an arrow and the receiver name
            // prefixed and "Ben" as the sender when no character name is known. Other types are
            // recorded only when there is no connection, which is exactly the case where nothing
            // was sent.
            if (!_bot.Proxy.IsAgentConnected || chatType == (byte)CoreChatType.Private)
                RecordChat(chatType, _bot.State.CharName ?? "Ben", (chatType == (byte)CoreChatType.Private ? "→ " + pmReceiver + ": " : "") + message.Trim());
            // Returns true even when no connection exists and nothing left the process.
            return true;
        }

        // ─── 0x3026 incoming ───
        public void ParseIncomingChat(SilkroadPacket p)
        {
            // Packets shorter than 4 bytes are ignored. The first byte selects how the rest of the
            // packet is read.
            if (p.Length < 4) return;
            byte chatType = p.ReadByte();
            string sender = "";
            string message = "";
            try
            {
                // Normal and Gm chat carry a 4-byte id in place of a name. The id is matched
                // against the own character first, then against NearbyPlayers, and otherwise a
                // numbered placeholder is used.
                if (chatType == (byte)CoreChatType.Normal || chatType == (byte)CoreChatType.Gm)
                {
                    if (p.Remaining < 6) return;
                    uint senderUid = p.ReadUInt();
                    message = p.ReadAscii();
                    if (senderUid == _bot.State.UniqueId)
                    {
                        sender = _bot.State.CharName;
                    }
                    else
                    {
                        TrackedPlayer tp;
                        // Read under StateLock because NearbyPlayers is shared engine state.
                        lock (_bot.StateLock) _bot.PartyPet.NearbyPlayers.TryGetValue(senderUid, out tp);
                        sender = (tp != null && !string.IsNullOrEmpty(tp.Name)) ? tp.Name : "Oyuncu #" + senderUid;
                    }
                }
                else if (chatType == (byte)CoreChatType.Notice)
                {
                    sender = "DUYURU";
                    message = p.ReadAscii();
                }
                else
                {
                    sender = p.ReadAscii();
                    message = p.ReadAscii();
                }
            }
            catch { return; }
            if (string.IsNullOrEmpty(message)) return;

            RecordChat(chatType, sender, message);

            // Own messages are recognised by name, ignoring case. A placeholder sender name can
            // match only if the character itself has that name.
            bool fromMe = string.Equals(sender, _bot.State.CharName, StringComparison.OrdinalIgnoreCase);

            // Holds the result of TriggerSoundEvent; when it is true, the system exclamation sound
            // below is not played as well.
            bool soundHandled = false;
            if (chatType == (byte)CoreChatType.Gm && !fromMe)
            {
                soundHandled = _bot.Mellezo.TriggerSoundEvent("GmSpawned", sender, false);

                // When Misc_DcOnGm is set, a Gm-type message from anyone else stops the bot,
                // blocks the next automatic reconnect, ends the session and then closes the
                // client. The remaining steps of this method still run afterwards.
                if (_bot.Config.GetBool("Misc_DcOnGm", false))
                {
                    _bot.AddLog("warn", "GM algılandı (" + sender + ") → Güvenlik için bağlantı kesiliyor!");
                    _bot.BotRunning = false;
                    _bot.Proxy.SuppressNextReconnect = true;
                    _bot.Proxy.DisconnectSession();
                    _bot.Proxy.KillOwnClient();
                }
            }

            // For private messages, the PrivateMessage event result decides whether the fallback
            // sound plays.
            if (chatType == (byte)CoreChatType.Private && !fromMe)
                soundHandled = _bot.Mellezo.TriggerSoundEvent("PrivateMessage", sender, false);

            if (chatType == (byte)CoreChatType.Private || chatType == (byte)CoreChatType.Gm || chatType == (byte)CoreChatType.Notice)
            {
                if (_bot.Config.AlertGmOrPm && !fromMe)
                {
                    // Notice messages get the [GM] prefix and title too. The third alert argument
                    // is true for every type except private.
                    string prefix = chatType == (byte)CoreChatType.Private ? "[PM] " : "[GM] ";
                    _bot.AddLog("warn", prefix + sender + ": " + message);
                    _bot.EmitDesktopAlert(chatType == (byte)CoreChatType.Private ? "Özel Mesaj (PM)" : "GM / Sunucu Mesajı", sender + ": " + message, chatType != (byte)CoreChatType.Private);
                    if (!soundHandled)
                    {
                        try { SystemSounds.Exclamation.Play(); } catch { }
                    }
                }
            }

            if (chatType == (byte)CoreChatType.Private && !fromMe)
            {
                _bot.Mellezo.HandlePmForAcademyPassword(sender, message);
            }

            if (chatType == (byte)CoreChatType.Private && !fromMe && _bot.Config.AutoPmReplyEnabled && !string.IsNullOrWhiteSpace(_bot.Config.AutoPmReplyText))
            {
                // Spam guard — one reply per player per 60s
                if (!_pmRepliedAt.TryGetValue(sender, out DateTime lastReply) || (DateTime.Now - lastReply).TotalSeconds >= 60)
                {
                    // The time is stored before the reply is sent. For example, after a reply at
                    // 10:00:00, a second message at 10:00:45 gets nothing and one at 10:01:00 gets
                    // a reply.
                    _pmRepliedAt[sender] = DateTime.Now;
                    SendChat((byte)CoreChatType.Private, _bot.Config.AutoPmReplyText, sender);
                    _bot.AddLog("info", "Oto-PM yanıtı gönderildi → " + sender);
                }
            }

            // Commands are taken only from other players, with the text trimmed first.
            if (chatType == (byte)CoreChatType.Party && !fromMe && _bot.Config.PartyCommandsEnabled)
            {
                ProcessPartyCommand(sender, message.Trim());
            }
        }

        /// <summary>
        /// A whitelisted name passes at once. Otherwise, when a party leader with a name is known,
        /// only that leader passes. When no leader is known, everyone passes if the whitelist is
        /// empty and nobody passes if it is set.
        /// </summary>
        bool IsAuthorizedPartyCommander(string sender)
        {
            if (string.IsNullOrWhiteSpace(sender)) return false;
            string wl = (_bot.Config.PartyWhitelist ?? "").Trim();
            bool hasWhitelist = !string.IsNullOrEmpty(wl);

            // If the sender is on our whitelist, allow regardless of party status
            if (hasWhitelist && _bot.PartyPet.IsPartyInviteAllowed(sender)) return true;

            lock (_bot.StateLock)
            {
                if (_bot.PartyPet.LeaderId != 0 && _bot.PartyPet.Members.TryGetValue(_bot.PartyPet.LeaderId, out PartyMemberState leader) && !string.IsNullOrWhiteSpace(leader.Name))
                {
                    return string.Equals(leader.Name, sender, StringComparison.OrdinalIgnoreCase);
                }
            }
            return !hasWhitelist;
        }

        /// <summary>
        /// Reads parts[1] and parts[2] as X and Y in invariant culture after stripping trailing
        /// commas or semicolons. It fails outside X -24000..16000 or Y -12000..12000. An optional
        /// fourth token from 15 to 150 becomes the radius clamped to 20..120, so 15 gives 20 and
        /// 150 gives 120. Any other fourth token leaves the radius null without failing.
        /// </summary>
        static bool TryParseCoordArgs(string[] parts, out float x, out float y, out int? radius)
        {
            x = y = 0;
            radius = null;
            if (parts == null || parts.Length < 3) return false;
            string a0 = parts[1].Trim().TrimEnd(',', ';');
            string a1 = parts[2].Trim().TrimEnd(',', ';');
            if (!float.TryParse(a0, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
            if (!float.TryParse(a1, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
            if (x < -24000 || x > 16000 || y < -12000 || y > 12000) return false;
            if (parts.Length >= 4 && int.TryParse(parts[3].Trim(), out int r) && r >= 15 && r <= 150)
                radius = Math.Max(20, Math.Min(120, r));
            return true;
        }

        /// <summary>
        /// Returns true only when a recognised command was carried out. Every command except stop
        /// is refused while IsJobOrFortressLocked is set. That check runs before authorisation, so
        /// a locked refusal may be logged even for a sender who is not allowed.
        /// </summary>
        public bool ProcessPartyCommand(string sender, string text)
        {
            if (string.IsNullOrEmpty(text) || !text.StartsWith("!")) return false;
            // Commas split like spaces, so "!go 100,200 50" gives four tokens.
            var parts = text.Trim().Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            string cmd = parts[0].ToLowerInvariant();

            bool jobLocked = _bot.State.IsJobOrFortressLocked;
            switch (cmd)
            {
                case "!basla":
                case "!start":
                    if (jobLocked)
                    {
                        _bot.AddLog("warn", "Parti komutu (!basla) Job/Kale kilidi nedeniyle engellendi.");
                        return false;
                    }
                    if (!IsAuthorizedPartyCommander(sender)) return false;
                    // ToggleBot is called only when the running state differs, so repeating the
                    // command changes nothing.
                    if (!_bot.BotRunning) _bot.ToggleBot();
                    _bot.AddLog("green", "Parti komutu (" + sender + "): Bot başlatıldı.");
                    return true;
                case "!dur":
                case "!stop":
                    if (!IsAuthorizedPartyCommander(sender)) return false;
                    if (_bot.BotRunning) _bot.ToggleBot();
                    _bot.AddLog("info", "Parti komutu (" + sender + "): Bot durduruldu.");
                    return true;
                case "!sehir":
                case "!return":
                    if (jobLocked)
                    {
                        _bot.AddLog("warn", "Parti komutu (!sehir) Job/Kale kilidi nedeniyle engellendi.");
                        return false;
                    }
                    if (!IsAuthorizedPartyCommander(sender)) return false;
                    _bot.TownLoop.StartReturnToTown("Parti komutu (" + sender + ")");
                    return true;
                case "!takip":
                case "!trace":
                    if (jobLocked) return false;
                    if (!IsAuthorizedPartyCommander(sender)) return false;
                    // The bot follows whoever issued the command.
                    _bot.Config.TraceEnabled = true;
                    _bot.Config.TraceTargetName = sender;
                    _bot.AddLog("gold", "Parti komutu: " + sender + " takip (Trace) ediliyor!");
                    return true;
                case "!alan":
                case "!spot":
                case "!area":
                case "!kordinat":
                case "!koordinat":
                    if (jobLocked)
                    {
                        _bot.AddLog("warn", "Parti komutu (" + cmd + ") Job/Kale kilidi nedeniyle engellendi.");
                        return false;
                    }
                    if (!IsAuthorizedPartyCommander(sender)) return false;
                    // On valid coordinates, trace is turned off and the radius changes only if one
                    // was given. On bad coordinates nothing changes and the method returns false.
                    if (TryParseCoordArgs(parts, out float ax, out float ay, out int? arad))
                    {
                        // Leader selected manual area — stop following them and settle here.
                        if (arad.HasValue)
                        {
                            _bot.Config.AreaRadiusMeters = arad.Value;
                        }
                        _bot.Config.TraceEnabled = false;
                        _bot.SetTrainingAreaCoords(ax, ay);
                        _bot.AddLog("gold", $"Parti komutu ({sender}): Kasılma alanı ({ax:0}, {ay:0} · {_bot.Config.AreaRadiusMeters}m) olarak ayarlandı!");
                        return true;
                    }
                    return false;
                case "!git":
                case "!kas":
                case "!go":
                case "!grind":
                    if (jobLocked)
                    {
                        _bot.AddLog("warn", "Parti komutu (" + cmd + ") Job/Kale kilidi nedeniyle engellendi.");
                        return false;
                    }
                    if (!IsAuthorizedPartyCommander(sender)) return false;
                    if (TryParseCoordArgs(parts, out float gx, out float gy, out int? grad))
                    {
                        // The radius may be null here; it is passed through unchanged.
                        _bot.GoToAndGrindCoords(gx, gy, grad);
                        _bot.AddLog("green", $"Parti komutu ({sender}): ({gx:0}, {gy:0}) koordinatına gidilip kasılacak!");
                        return true;
                    }
                    return false;
                case "!burada":
                case "!here":
                    if (jobLocked) return false;
                    if (!IsAuthorizedPartyCommander(sender)) return false;
                    float bx = 0, by = 0;
                    bool found = false;
                    // The sender's position is taken from NearbyPlayers first, then from party
                    // members. A position of exactly 0,0 counts as unknown, and the command then
                    // returns false.
                    lock (_bot.StateLock)
                    {
                        // Try NearbyPlayers first
                        TrackedPlayer leaderPlayer = _bot.PartyPet.NearbyPlayers.Values
                            .FirstOrDefault(p => string.Equals(p.Name, sender, StringComparison.OrdinalIgnoreCase));
                        if (leaderPlayer != null && (leaderPlayer.WorldX != 0 || leaderPlayer.WorldY != 0))
                        {
                            bx = leaderPlayer.WorldX;
                            by = leaderPlayer.WorldY;
                            found = true;
                        }
                        else
                        {
                            // Fallback: check if leader is in our party members list
                            PartyMemberState leaderMember = _bot.PartyPet.Members.Values
                                .FirstOrDefault(m => string.Equals(m.Name, sender, StringComparison.OrdinalIgnoreCase));
                            if (leaderMember != null && (leaderMember.WorldX != 0 || leaderMember.WorldY != 0))
                            {
                                bx = leaderMember.WorldX;
                                by = leaderMember.WorldY;
                                found = true;
                            }
                        }
                    }
                    if (found)
                    {
                        // Optional second argument: "kas" / "git" → move-then-grind.
                        bool goAndKill = parts.Length >= 2 &&
                            (parts[1].Equals("kas", StringComparison.OrdinalIgnoreCase) ||
                             parts[1].Equals("git", StringComparison.OrdinalIgnoreCase));
                        if (goAndKill)
                        {
                            // !burada kas → walk to leader's current position and grind.
                            _bot.GoToAndGrindCoords(bx, by, null);
                        }
                        else
                        {
                            // Without a second argument, trace is turned off and the training area
                            // moves to the sender's position, keeping the current radius.
                            _bot.Config.TraceEnabled = false;
                            _bot.SetTrainingAreaCoords(bx, by);
                        }
                        _bot.AddLog("gold", $"Parti komutu ({sender}): Kasılma alanı ({bx:0}, {by:0}) olarak ayarlandı!");
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Entries carry only the local time of day, so entries from different days cannot be told
        /// apart.
        /// </summary>
        void RecordChat(byte chatType, string sender, string msg)
        {
            var entry = new ChatLogEntry
            {
                Time = DateTime.Now.ToString("HH:mm:ss"),
                ChatType = chatType,
                ChannelLabel = GetChannelLabel(chatType),
                Sender = sender ?? "",
                Message = msg ?? ""
            };
            lock (_bot.StateLock)
            {
                History.Add(entry);
                // When the 121st entry is added, the oldest entry is dropped.
                if (History.Count > 120) History.RemoveAt(0);
            }
            // Raised outside the lock, on whichever thread recorded the entry.
            OnChatMessage?.Invoke(entry);
        }

        /// <summary>
        /// Unknown types, including 0, get a generic label.
        /// </summary>
        public static string GetChannelLabel(byte t)
        {
            switch (t)
            {
                case 1: return "Genel";
                case 2: return "PM";
                case 3: return "GM";
                case 4: return "Parti";
                case 5: return "Guild";
                case 6: return "Global";
                case 7: return "Duyuru";
                case 11: return "Union";
                default: return "Sohbet";
            }
        }
    }
}
