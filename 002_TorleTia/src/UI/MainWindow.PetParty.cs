/*
 * Builds the pet, mount and party pages of the main window from theme helper cards, with toggle,
 * input and numeric rows that read their start value from config and write changes straight back
 * through a setter lambda. The build methods create the panels and labels kept in fields.
 * RefreshPetPage and RefreshPartyPage then clear and rebuild those panels from the bot's live
 * state, skipping any section whose field is still null, so they can run before every tab exists.
 * Bot collections are copied to a list under a lock, and the UI is built from that copy after the
 * lock is released. Click handlers hold per-row values (pet slot, member id, passenger) so each
 * button acts on its own row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorleTia.Core;

namespace TorleTia.UI
{
    public sealed partial class MainWindow : Window
    {
        // ══════════════════════════════════════════════════════════════
        // Pick Pet & At (Horse) Modülleri
        // ══════════════════════════════════════════════════════════════
        private UIElement BuildPetPickTab()
        {
            var body = new StackPanel();
            // Placeholder text only: RefreshPetPage below replaces it as soon as the bag panel
            // exists.
            _petPickInfoLbl = new TextBlock { Text = "Pick Pet: Algılanmadı (0/28)", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrJadeBright, Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(_petPickInfoLbl);
            body.Children.Add(MellezoTheme.MakeToggleRow("Pick Pet Çantası %90 Dolunca Şehre Dön", _bot.Config.ReturnPickPetFull, v => _bot.Config.ReturnPickPetFull = v));
            // Stored under a string key and read as true when the key has never been saved.
            body.Children.Add(MellezoTheme.MakeToggleRow("Pick Peti Sadece 'Pet' Filtresi İşaretli Eşyalara Gönder", _bot.Config.GetBool("Pet_StrictFilter", true), v => _bot.Config.SetBool("Pet_StrictFilter", v)));
            // The panel must be assigned before RefreshPetPage is called, because the refresh
            // fills the bag only when both the label and this panel are non-null.
            _petPickBagPanel = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            body.Children.Add(_petPickBagPanel);
            RefreshPetPage();
            var actions = new WrapPanel();
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Sırala", () => _bot.SortInventoriesNow(), bold: true)));
            actions.Children.Add(MellezoTheme.MakeButton("Yenile", () => RefreshPetPage(), secondary: true));
            return MellezoTheme.MakeCard("Toplama Peti (Pick Pet) Çantası · Tıkla → Çantaya Aktar", body, actions);
        }

        private UIElement BuildPetHorseTab()
        {
            var body = new StackPanel();
            _petHorseInfoLbl = new TextBlock { Text = "Binek Durumu: Çağrılmadı", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(_petHorseInfoLbl);
            body.Children.Add(MellezoTheme.MakeToggleRow("Slota Giderken Otomatik Binek (At) Çağır ve Bin", _bot.Config.AutoHorseOnRoute, v => _bot.Config.AutoHorseOnRoute = v));
            // Same keyed-config pattern as the pet filter, defaulting to true.
            body.Children.Add(MellezoTheme.MakeToggleRow("Binek / Kervan Hayvanı Ölünce Yeniden Çağır", _bot.Config.GetBool("Misc_RespawnTransport", true), v => _bot.Config.SetBool("Misc_RespawnTransport", v)));
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Çantadan At Çağır", () => _bot.Horse.SummonHorseNow(), false, false, true, 32)));
            // Mounting needs a known horse id, so a zero HorseUid logs a warning and sends
            // nothing.
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Bineğe Bin", () => { if (_bot.Horse.HorseUid != 0) _bot.Horse.SendMountCommand(true, _bot.Horse.HorseUid); else _bot.AddLog("warn", "Aktif binek yok."); }, true, false, false, 32)));
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Binekten İn", () => _bot.Horse.EnsureDismounted(false), false, false, false, 32)));
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Bineği Gönder", () => _bot.Horse.TerminateHorseNow(), false, true, false, 32)));
            body.Children.Add(actions);
            return MellezoTheme.MakeCard("Binek (At / Transport) Kontrolü", body);
        }

        /// <summary>
        /// Three independent sections, each guarded by its own null check, so this is harmless to
        /// call from any tab or before the tabs are built.
        /// </summary>
        private void RefreshPetPage()
        {
            if (_petAtkInfoLbl != null)
            {
                var pet = _bot.PartyPet.Pet;
                // When no attack pet is alive the label falls back to a fixed text instead of
                // showing stale HP values.
                _petAtkInfoLbl.Text = pet.IsAlive ? $"Aktif Pet: {pet.Name} · HP: {pet.HpPercent}% · HGP: {pet.HgpPercent}%" : "Aktif Saldırı Peti: Yok / Çağrılmadı";
            }
            if (_petPickInfoLbl != null && _petPickBagPanel != null)
            {
                _petPickInfoLbl.Text = _bot.PickPet.HasPickPet ? $"Pick Pet Aktif · Doluluk: {_bot.PickPet.UsedSlots}/{_bot.PickPet.Capacity} ({_bot.PickPet.BagPercent}%)" : "Pick Pet: Algılanmadı";
                // All tiles are discarded and recreated on every refresh, so their click handlers
                // never outlive one refresh.
                _petPickBagPanel.Children.Clear();
                List<InventoryItem> petItems;
                // Items are snapshotted under StateLock and sorted by slot, so tiles appear in bag
                // order even if the dictionary order differs.
                lock (_bot.StateLock) petItems = _bot.PickPet.Items.Values.OrderBy(i => i.Slot).ToList();
                foreach (InventoryItem item in petItems)
                {
                    byte petSlot = item.Slot;
                    // Without metadata or an icon provider the tile gets a null image, and the
                    // tooltip falls back to "#" plus the RefObjId.
                    ImageSource icon = item.Meta != null && _icons != null ? _icons.GetIcon(item.Meta.IconPath, item.Meta.Kind) : null;
                    // Only the SosSomSun kind gets the Necron frame. A quantity of 1 shows no
                    // number, and a quantity of 5 shows "5".
                    var tile = MellezoIcons.MakeFramedGameIcon(icon, item.Meta != null && item.Meta.Kind == ItemKind.SosSomSun ? MellezoFrameTier.Necron : MellezoFrameTier.None, 34, item.Quantity > 1 ? item.Quantity.ToString() : null);
                    tile.Margin = new Thickness(3); tile.Cursor = System.Windows.Input.Cursors.Hand;
                    tile.ToolTip = (item.Meta != null ? item.Meta.DisplayName : "#" + item.RefObjId) + " — Çantaya aktarmak için tıklayın";
                    // The press is marked handled so it does not bubble to parent controls; the
                    // transfer itself runs on button release.
                    tile.MouseLeftButtonDown += (s, e) => e.Handled = true;
                    tile.MouseLeftButtonUp += (s, e) => {
                        e.Handled = true;
                        // A log line is written only when SendMovePetToPlayer reports success. The
                        // page is not refreshed here, so the tile stays visible until the next
                        // refresh.
                        if (_bot.PickPet.SendMovePetToPlayer(petSlot)) _bot.AddLog("gold", $"Pet çantasından karakter çantasına aktarıldı (Slot #{petSlot}).");
                    };
                    _petPickBagPanel.Children.Add(tile);
                }
                // The empty-bag note is added after the loop, so it appears only when the snapshot
                // had no items.
                if (petItems.Count == 0) _petPickBagPanel.Children.Add(new TextBlock { Text = "Pick Pet çantası boş.", FontSize = 11, Foreground = MellezoTheme.TxMuted });
            }
            if (_petHorseInfoLbl != null)
            {
                _petHorseInfoLbl.Text = _bot.Horse.HasActiveHorse ? $"Binek Aktif · HP: {_bot.Horse.HpPercent}% · Durum: {(_bot.Horse.IsMounted ? "Üzerinde" : "İnildi")}" : "Binek Durumu: Çağrılmadı";
            }
        }

        // ══════════════════════════════════════════════════════════════
        // Parti (Party) Modülü — Alt Sekmeler
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPageParty()
        {
            // Each sub-tab is passed as a label paired with its build method, and the host decides
            // when to call it.
            return MellezoTheme.MakeSubTabHost(new[] {
                Tuple.Create<string, Func<UIElement>>("Parti Üyeleri & FGW", BuildPartyMembersTab),
                Tuple.Create<string, Func<UIElement>>("Kabul / Davet", BuildPartyInviteTab),
                Tuple.Create<string, Func<UIElement>>("Parti Eşleştirme", BuildPartyMatchTab),
                Tuple.Create<string, Func<UIElement>>("Parti Taksi", BuildPartyTaxiTab),
                Tuple.Create<string, Func<UIElement>>("Canlı Sohbet & Komutlar", BuildPartyChatTab)
            });
        }

        private UIElement BuildPartyMembersTab()
        {
            // Assigned before the refresh so the member list is filled on first display.
            _partyMembersPanel = new StackPanel();
            RefreshPartyPage();
            var actions = new WrapPanel();
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Partiden Ayrıl (0x7061)", () => _bot.PartyPet.SendPartyLeave(), danger: true)));
            actions.Children.Add(MellezoTheme.MakeButton("Yenile", () => RefreshPartyPage(), secondary: true));
            return MellezoTheme.MakeCard("Aktif Parti Üyeleri", _partyMembersPanel, actions);
        }

        private UIElement BuildPartyInviteTab()
        {
            var body = new StackPanel();
            body.Children.Add(MellezoTheme.MakeToggleRow("Gelen Parti Davetlerini Otomatik Kabul Et", _bot.Config.AutoAcceptParty, v => _bot.Config.AutoAcceptParty = v));
            body.Children.Add(MellezoTheme.MakeToggleRow("Yakındaki Oyuncuları Otomatik Partiye Davet Et", _bot.Config.AutoPartyInviteEnabled, v => _bot.Config.AutoPartyInviteEnabled = v));
            body.Children.Add(MellezoTheme.MakeToggleRow("Parti Lideri Hedefine Saldır (Party Assist)", _bot.Config.PartyAssistEnabled, v => _bot.Config.PartyAssistEnabled = v));
            body.Children.Add(MellezoTheme.MakeToggleRow("Parti Üyelerini Savun (Protect Party)", _bot.Config.ProtectPartyEnabled, v => _bot.Config.ProtectPartyEnabled = v));
            // The comma-separated list is saved as raw text, exactly as typed.
            body.Children.Add(MakeFieldRow("Beyaz Liste (Virgülle Ayır — Boş=Herkes)", MellezoTheme.MakeInput(_bot.Config.PartyWhitelist, 240, s => _bot.Config.PartyWhitelist = s)));
            return MellezoTheme.MakeCard("Parti Kabul & Davet Kuralları", body);
        }

        private UIElement BuildPartyMatchTab()
        {
            var body = new StackPanel();
            body.Children.Add(MellezoTheme.MakeToggleRow("Otomatik Parti Eşleştirme İlanı Aç (0x7069)", _bot.Config.AutoPartyMatchEnabled, v => _bot.Config.AutoPartyMatchEnabled = v));
            body.Children.Add(MakeFieldRow("İlan Başlığı", MellezoTheme.MakeInput(_bot.Config.PartyMatchTitle, 250, s => _bot.Config.PartyMatchTitle = s)));
            var pLabels = new string[] { "EXP Oto-Paylaşım (Auto Share)", "Eşya Paylaşımlı (Item Share)", "Serbest (Free-For-All)" };
            // These codes line up with pLabels by position, and the config keeps the code, not the
            // combo index.
            int[] pCodes = { 5, 7, 0 };
            // IndexOf returns -1 for a stored code not in the list, and Max clamps it to 0. A
            // stored 7 opens on index 1 (Item Share), while a stored 3 opens on index 0.
            int initP = System.Math.Max(0, System.Array.IndexOf(pCodes, _bot.Config.GetInt("Party_MatchType", 5)));
            body.Children.Add(MakeFieldRow("Parti Paylaşım Tipi", MellezoTheme.MakeCombo(pLabels, initP, 220, (idx, _) => _bot.Config.SetInt("Party_MatchType", pCodes[idx]))));
            // Both level fields are limited to 1–120 each.
            body.Children.Add(MellezoTheme.MakeNumericFieldRow("Minimum Seviye", _bot.Config.PartyMatchMinLevel, 1, 120, v => _bot.Config.PartyMatchMinLevel = v, "Lv."));
            body.Children.Add(MellezoTheme.MakeNumericFieldRow("Maksimum Seviye", _bot.Config.PartyMatchMaxLevel, 1, 120, v => _bot.Config.PartyMatchMaxLevel = v, "Lv."));
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("İlanı Şimdi Aç (0x7069)", () => _bot.StatParty.OpenPartyMatchNow(), true, false, false, 32)));
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("İlanı Kaldır (0x706B)", () => _bot.StatParty.DeletePartyMatchNow(), false, true, false, 32)));
            body.Children.Add(actions);
            return MellezoTheme.MakeCard("Parti Eşleştirme (Party Matching)", body);
        }

        private UIElement BuildPartyTaxiTab()
        {
            var body = new StackPanel();
            body.Children.Add(MellezoTheme.MakeToggleRow("Parti Taksi Zamanlayıcısı Etkin", _bot.Config.GetBool("Taxi_Enabled", false), v => _bot.Config.SetBool("Taxi_Enabled", v)));
            body.Children.Add(MellezoTheme.MakeToggleRow("Süresi Dolup Ödemeyeni Otomatik At", _bot.Config.GetBool("Taxi_AutoKick", false), v => _bot.Config.SetBool("Taxi_AutoKick", v)));
            // The new value is saved only when the text parses as a ulong, so text like "abc"
            // keeps the previous value. Unset, the value is 500000.
            body.Children.Add(MakeFieldRow("Saatlik Ücret (Gold)", MellezoTheme.MakeInput(_bot.Config.GetULong("Taxi_CostPerHour", 500000).ToString(), 140, s => { ulong val; if (ulong.TryParse(s, out val)) _bot.Config.SetULong("Taxi_CostPerHour", val); })));
            // The template is stored verbatim, with {0} as the placeholder for the fee.
            body.Children.Add(MakeFieldRow("PM Uyarı Mesajı Şablonu ({0}=Ücret)", MellezoTheme.MakeInput(_bot.Config.GetStr("Taxi_AskMsg", "Taksi sureniz doldu, devam icin {0} Gold odeyiniz."), 280, s => _bot.Config.SetStr("Taxi_AskMsg", s))));
            body.Children.Add(MellezoTheme.MakeNumericFieldRow("Uyarı Sonrası Atma Gecikmesi", _bot.Config.GetInt("Taxi_KickDelayMin", 3), 1, 30, v => _bot.Config.SetInt("Taxi_KickDelayMin", v), "dk"));
            // These inputs live only in this closure and are not kept in fields, so nothing else
            // can read them.
            var nameBox = MellezoTheme.MakeInput("", 150); var minBox = MellezoTheme.MakeInput("60", 60);
            var addHost = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            addHost.Children.Add(new TextBlock { Text = "Oyuncu: ", Foreground = MellezoTheme.TxSecondary, VerticalAlignment = VerticalAlignment.Center }); addHost.Children.Add(nameBox);
            addHost.Children.Add(new TextBlock { Text = "  Dk: ", Foreground = MellezoTheme.TxSecondary, VerticalAlignment = VerticalAlignment.Center }); addHost.Children.Add(minBox);
            // Unparseable minutes fall back to 60 and anything below 1 is raised to 1: "abc" gives
            // 60, and "0" or "-5" gives 1. The name box is cleared and the page refreshed after
            // adding.
            var addBtn = MellezoTheme.MakeButton("+ Taksi Süresi Ekle", () => { int mins; if (!int.TryParse(minBox.Text, out mins)) mins = 60; _bot.Mellezo.AddTaxiPassenger(nameBox.Text, Math.Max(1, mins)); nameBox.Text = ""; RefreshPartyPage(); }, true, false, false, 27);
            addBtn.Margin = new Thickness(8, 0, 0, 0); addHost.Children.Add(addBtn);
            body.Children.Add(addHost);
            // This build does not call RefreshPartyPage, so the passenger list fills on the next
            // refresh, for example after the add button.
            _partyTaxiPanel = new StackPanel();
            body.Children.Add(_partyTaxiPanel);
            return MellezoTheme.MakeCard("Parti Taksi Yönetimi", body);
        }

        private UIElement BuildPartyChatTab()
        {
            var body = new StackPanel();
            body.Children.Add(MellezoTheme.MakeToggleRow("Parti Uzaktan Komutları Etkin (!basla, !dur, !takip, !sehir, !alan, !git)", _bot.Config.PartyCommandsEnabled, v => _bot.Config.PartyCommandsEnabled = v));
            body.Children.Add(MellezoTheme.MakeToggleRow("AFK Otomatik PM Cevaplayıcı", _bot.Config.AutoPmReplyEnabled, v => _bot.Config.AutoPmReplyEnabled = v));
            body.Children.Add(MakeFieldRow("Otomatik PM Metni", MellezoTheme.MakeInput(_bot.Config.AutoPmReplyText, 280, s => _bot.Config.AutoPmReplyText = s)));
            var chanLabels = new string[] { "Genel (All)", "Parti (Party)", "Lonca (Guild)", "Özel (PM)" };
            // Channel bytes match chanLabels by position. Index 0 sends 1, index 1 sends 4, index
            // 2 sends 5 and index 3 sends 2.
            byte[] chanBytes = { 1, 4, 5, 2 };
            // Starts at 1 to match the combo's initial selection, so Party (byte 4) is used until
            // the user picks another channel.
            int selChan = 1;
            var pmTarget = MellezoTheme.MakeInput("", 110);
            var msgBox = MellezoTheme.MakeInput("", 260);
            var sendHost = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            sendHost.Children.Add(MellezoTheme.MakeCombo(chanLabels, 1, 115, (idx, _) => selChan = idx));
            pmTarget.Margin = new Thickness(6, 0, 6, 0); pmTarget.ToolTip = "PM Alıcı Adı"; sendHost.Children.Add(pmTarget);
            sendHost.Children.Add(msgBox);
            // The PM target text is passed for every channel. The message box is cleared and the
            // page refreshed only when SendChat returns true, so a failed send keeps the typed
            // text.
            var sendBtn = MellezoTheme.MakeButton("Gönder", () => { if (_bot.Chat.SendChat(chanBytes[selChan], msgBox.Text, pmTarget.Text)) { msgBox.Text = ""; RefreshPartyPage(); } }, true, false, false, 27);
            sendBtn.Margin = new Thickness(6, 0, 0, 0); sendHost.Children.Add(sendBtn);
            body.Children.Add(sendHost);
            _partyChatPanel = new StackPanel();
            // The chat list scrolls once it passes 250 units of height.
            body.Children.Add(new ScrollViewer { MaxHeight = 250, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _partyChatPanel });
            return MellezoTheme.MakeCard("Canlı Oyun Sohbeti & Parti Komutları", body);
        }

        /// <summary>
        /// Rebuilds the members, taxi and chat sections in turn, each only if its panel has been
        /// created.
        /// </summary>
        private void RefreshPartyPage()
        {
            if (_partyMembersPanel != null)
            {
                _partyMembersPanel.Children.Clear();
                List<PartyMemberState> members;
                // Members are copied under StateLock so the row building below never walks the
                // live dictionary.
                lock (_bot.StateLock) members = _bot.PartyPet.Members.Values.ToList();
                if (members.Count == 0) _partyMembersPanel.Children.Add(new TextBlock { Text = "Şu anda bir partide değilsiniz.", FontSize = 11.2, Foreground = MellezoTheme.TxMuted });
                foreach (PartyMemberState m in members)
                {
                    Grid row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(new TextBlock { Text = $"• {m.Name} (Lv.{m.Level}) — HP: {m.HpPercent}% · Konum: ({m.WorldX:0}, {m.WorldY:0}){(m.IsDead ? " [ÖLÜ]" : "")}", FontSize = 11.4, Foreground = m.IsDead ? MellezoTheme.BrCrimson : MellezoTheme.TxPrimary, VerticalAlignment = VerticalAlignment.Center });
                    // The character's own name gets no kick button; the comparison ignores case.
                    if (!string.Equals(m.Name, _bot.State.CharName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The id is copied before the closure so each kick button targets its own
                        // member.
                        uint mid = m.MemberId;
                        var kickBtn = MellezoTheme.MakeButton("At", () => _bot.PartyPet.SendPartyKick(mid), false, true, false, 22);
                        Grid.SetColumn(kickBtn, 1); row.Children.Add(kickBtn);
                    }
                    _partyMembersPanel.Children.Add(row);
                }
            }
            if (_partyTaxiPanel != null)
            {
                _partyTaxiPanel.Children.Clear();
                List<TaxiPassenger> taxiList;
                // Taxi passengers are locked on the collection itself rather than StateLock, and
                // the delete button below uses the same lock.
                lock (_bot.Mellezo.TaxiPassengers) taxiList = _bot.Mellezo.TaxiPassengers.ToList();
                if (taxiList.Count == 0) _partyTaxiPanel.Children.Add(new TextBlock { Text = "Aktif taksi yolcusu yok.", FontSize = 11, Foreground = MellezoTheme.TxMuted });
                foreach (TaxiPassenger p in taxiList)
                {
                    // The passenger reference is held for the buttons; delete removes this exact
                    // object from the list.
                    TaxiPassenger cap = p;
                    Grid row = new Grid { Margin = new Thickness(0, 2.5, 0, 2.5) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(new TextBlock { Text = $"• {cap.PlayerName} — Kalan: {cap.RemainingLabel} · Ödenen: {cap.PaidGold:N0} Gold", FontSize = 11.2, Foreground = MellezoTheme.BrGoldBright, VerticalAlignment = VerticalAlignment.Center });
                    var btns = new StackPanel { Orientation = Orientation.Horizontal };
                    // Passes the same player name with 30 minutes to AddTaxiPassenger, then
                    // redraws the list.
                    var extBtn = MellezoTheme.MakeButton("+30 dk", () => { _bot.Mellezo.AddTaxiPassenger(cap.PlayerName, 30); RefreshPartyPage(); }, false, false, true, 22);
                    extBtn.Margin = new Thickness(0, 0, 4, 0); btns.Children.Add(extBtn);
                    btns.Children.Add(MellezoTheme.MakeButton("Sil", () => { lock (_bot.Mellezo.TaxiPassengers) _bot.Mellezo.TaxiPassengers.Remove(cap); RefreshPartyPage(); }, false, true, false, 22));
                    Grid.SetColumn(btns, 1); row.Children.Add(btns);
                    _partyTaxiPanel.Children.Add(row);
                }
            }
            if (_partyChatPanel != null)
            {
                _partyChatPanel.Children.Clear();
                List<ChatLogEntry> logs;
                // Shows at most the first 35 entries of History, in the order History holds them.
                lock (_bot.StateLock) logs = _bot.Chat.History.Take(35).ToList();
                if (logs.Count == 0) _partyChatPanel.Children.Add(new TextBlock { Text = "Sohbet geçmişi boş.", FontSize = 11, Foreground = MellezoTheme.TxMuted });
                foreach (ChatLogEntry log in logs)
                {
                    // Wrapping keeps long messages inside the 250-high scroll area instead of
                    // widening it.
                    _partyChatPanel.Children.Add(new TextBlock { Text = $"[{log.Time}] [{log.ChannelLabel}] {log.Sender}: {log.Message}", FontSize = 10.8, Foreground = MellezoTheme.TxPrimary, Margin = new Thickness(0, 1.5, 0, 1.5), TextWrapping = TextWrapping.Wrap });
                }
            }
        }
    }
}
