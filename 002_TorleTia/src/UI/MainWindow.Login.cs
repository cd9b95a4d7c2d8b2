/*
 * Builds and refreshes the account and overview page of the main window: server address, port,
 * version and shard inputs, client launch and visibility controls, saved login details, and a live
 * character picker. Each input callback validates its text before writing both the live proxy
 * setting and the persisted config key, so invalid input leaves the previous values in place.
 * BuildOverviewLoginTab stores the controls it creates in fields, and the Refresh methods then
 * read those fields. Each Refresh method skips any control that is still null, so it can run
 * before its page is built. Lists shared with other threads are copied under a lock before
 * controls are rebuilt from them.
 */
using System;
using TorleTia.Core;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorleTia.UI
{
    public sealed partial class MainWindow : Window
    {
        private System.Windows.UIElement BuildOverviewLoginTab()
        {
            var grid = new Grid();
            // The 10-pixel fixed middle column is only a gutter; the left panel goes in column 0
            // and the right panel in column 2.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.02, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var left = new StackPanel();
            var serverBody = new StackPanel();
            // Math.Max only sets a floor on the numbers shown: a detected cap of 0 displays as 80,
            // and a detected degree of 0 displays as 8.
            serverBody.Children.Add(new TextBlock { Text = string.Format("Evrensel vSRO Motoru · DB: {0} ({1} Cap / {2}DG · {3:N0} eşya, {4:N0} skill)",
                _bot.Db.LoadedFromMediaPk2 ? "Media.pk2 Otomatik" : "Yerel TSV", Math.Max(80, _bot.Db.DetectedCapLevel), Math.Max(8, _bot.Db.DetectedMaxDegree), _bot.Db.Items.Count, _bot.Db.Skills.Count),
                FontSize = 10.6, FontWeight = FontWeights.SemiBold, Foreground = MellezoTheme.BrGoldBright, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });

            // Each input callback writes to both the proxy and the config only when its value
            // passes the check. The host is trimmed and blank text is ignored. The port must be
            // 1–65535, the version must be above zero, and the locale must parse as a byte from 1
            // to 255.
            var hostBox = MellezoTheme.MakeInput(_bot.Proxy.TargetHost, 165, s => { if (!string.IsNullOrWhiteSpace(s)) { _bot.Proxy.TargetHost = s.Trim(); _bot.Config.SetStr("Server_Host", s.Trim()); } });
            var portBox = MellezoTheme.MakeInput(_bot.Proxy.TargetGatewayPort.ToString(), 75, s => { int v; if (int.TryParse(s, out v) && v > 0 && v < 65536) { _bot.Proxy.TargetGatewayPort = v; _bot.Config.SetInt("Server_Port", v); } });
            var verBox = MellezoTheme.MakeInput(_bot.Proxy.ClientVersion.ToString(), 75, s => { uint v; if (uint.TryParse(s, out v) && v > 0) { _bot.Proxy.ClientVersion = v; _bot.Config.SetInt("Server_Version", (int)v); } });
            var locBox = MellezoTheme.MakeInput(_bot.Proxy.ClientLocale.ToString(), 55, s => { byte v; if (byte.TryParse(s, out v) && v > 0) { _bot.Proxy.ClientLocale = v; _bot.Config.SetInt("Server_Locale", v); } });

            serverBody.Children.Add(MakeFieldRow("Sunucu IP / Host (VDS)", hostBox));
            serverBody.Children.Add(MakeFieldRow("Gateway Port", portBox));
            serverBody.Children.Add(MakeFieldRow("Client Version (SV.T) / Locale", new StackPanel { Orientation = Orientation.Horizontal, Children = { verBox, new TextBlock { Text = "  /", Foreground = MellezoTheme.TxMuted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) }, locBox } }));

            // Combo row 0 means automatic and maps to shard id 0. Row i maps to shards[i-1] from a
            // fresh snapshot, so with rows "Auto, A, B", picking row 2 stores shards[1].ShardId.
            // An out-of-range row leaves PreferredShardId unchanged but still saves it.
            _loginShardCombo = MellezoTheme.MakeCombo(new[] { "Otomatik (İlk Aktif Sunucu)" }, 0, 235, (idx, txt) =>
            {
                var shards = _bot.Proxy.GetLiveShardsSnapshot();
                if (idx == 0) _bot.Proxy.PreferredShardId = 0;
                else if (idx - 1 >= 0 && idx - 1 < shards.Count) _bot.Proxy.PreferredShardId = shards[idx - 1].ShardId;
                _bot.Config.SetInt("Server_ShardId", _bot.Proxy.PreferredShardId);
            });
            serverBody.Children.Add(MakeFieldRow("Sunucu Seçimi (Shard)", _loginShardCombo));

            var serverActions = new WrapPanel { Margin = new Thickness(0, 6, 0, 2) };
            serverActions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Sunucuları Yenile (0xA101)", () =>
            {
                // The shard query runs on a thread-pool thread so the UI does not wait on the
                // network. The combo itself is repopulated later by RefreshLoginLiveLists from the
                // snapshot.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string err;
                    bool ok = _bot.Proxy.QueryLiveShards(out err);
                    if (ok) _bot.AddLog("green", "Sunucu listesi güncellendi (" + _bot.Proxy.GetLiveShardsSnapshot().Count + " sunucu).");
                    else _bot.AddLog("warn", "Sunucu sorgusu: " + (err ?? "yanıt yok"));
                    if (ok) Dispatcher.BeginInvoke(new Action(RefreshLoginLiveLists));
                });
            }, false, false, true, 26, null)));
            serverActions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Media.pk2'den Algıla", () =>
            {
                // On success, the detected host, port, version and locale go to the proxy first,
                // and then into the four text boxes so that they show what was applied.
                var info = MediaPk2Reader.ReadClientServerInfo(_clientDir, "169841");
                if (info.LoadedFromPk2) { _bot.Proxy.ApplyClientServerInfo(info); hostBox.Text = info.PrimaryHost; portBox.Text = info.GatewayPort.ToString(); verBox.Text = info.ClientVersion.ToString(); locBox.Text = info.Locale.ToString(); _bot.AddLog("gold", string.Format("Media.pk2 algılandı: {0} ({1}:{2} · v{3} / Locale {4})", info.PrimaryDivision, info.PrimaryHost, info.GatewayPort, info.ClientVersion, info.Locale)); }
                else _bot.AddLog("warn", "Media.pk2 bulunamadı: " + _clientDir);
            }, false, false, false, 26, null)));
            serverBody.Children.Add(serverActions);
            left.Children.Add(MellezoTheme.MakeCard("Evrensel Sunucu & Sürüm Seçimi (80–120 Cap)", serverBody));

            var clientBody = new StackPanel();
            _ovClientlessState = new TextBlock { Text = "Mod: Normal İstemci (Client)", FontSize = 11.8, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrJadeBright, Margin = new Thickness(0, 0, 0, 6) };
            clientBody.Children.Add(_ovClientlessState);
            var clientActions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            clientActions.Children.Add(WrapBtn(MellezoTheme.MakeButton("▶ Clientless Giriş Yap", () => ToggleClientlessClick(), true, false, false, 32, null)));
            // The new client's process id is handed to the window watcher, which reports its
            // progress through the log at info level.
            clientActions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Oyunu Başlat (Proxy)", () => { string err; if (_bot.Proxy.LaunchClient(_clientDir, out err)) { ClientWindowHelper.WatchAndCenterNewClient(_bot.Proxy.LaunchedClientPid, m => _bot.AddLog("info", m)); } else { _bot.AddLog("warn", err ?? "Başlatılamadı"); } }, false, false, true, 32, null)));
            clientActions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Client'a Geç", () => { string err; if (!_bot.Proxy.GoClient(_clientDir, out err)) { _bot.AddLog("warn", err ?? "Hata"); } }, false, false, false, 32, null)));
            // The starting label follows the current hidden state. The TextBlock found inside the
            // button is kept in a field so the label can be changed later without rebuilding the
            // button.
            var hideBtnLogin = MellezoTheme.MakeButton(ClientWindowHelper.IsClientHidden ? "Oyunu Göster [F8]" : "Oyunu Gizle [F8]", () => { ClientWindowHelper.ToggleClientVisibility(_bot.Proxy.LaunchedClientPid); UpdateClientHideButtonVisuals(); }, false, false, false, 32, null);
            _loginHideLbl = FindFirstTextBlock(hideBtnLogin);
            clientActions.Children.Add(WrapBtn(hideBtnLogin));
            clientActions.Children.Add(WrapBtn(MellezoTheme.MakeButton("İstemciyi Kapat", () => { _bot.Proxy.KillOwnClient(); }, false, true, false, 32, null)));
            clientBody.Children.Add(clientActions);

            // These toggles only persist a config flag, except the streamer toggle, which also
            // applies the mask at once.
            clientBody.Children.Add(MellezoTheme.MakeToggleRow("Clientless Modunda Başlat", _bot.Config.GetBool("StartClientlessMode", false),
                v => { _bot.Config.SetBool("StartClientlessMode", v); }));
            clientBody.Children.Add(MellezoTheme.MakeToggleRow("Başlangıçta Oyun Penceresini Gizle", _bot.Config.GetBool("HideClientOnStart", false),
                v => { _bot.Config.SetBool("HideClientOnStart", v); }));
            clientBody.Children.Add(MellezoTheme.MakeToggleRow("Bellek Azaltma (Reduce Memory · 60sn)", _bot.Config.GetBool("ReduceMemoryEnabled", false),
                v => { _bot.Config.SetBool("ReduceMemoryEnabled", v); }));
            clientBody.Children.Add(MellezoTheme.MakeToggleRow("Yayıncı Modu (ID & Karakter Adını Gizle)", _bot.Config.GetBool("StreamerHideLogin", false),
                v => { _bot.Config.SetBool("StreamerHideLogin", v); ApplyStreamerLoginMask(); }));
            left.Children.Add(MellezoTheme.MakeCard("Client & Clientless Kontrolü", clientBody));
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            var right = new StackPanel();
            var liveInfoStack = new StackPanel();
            _loginAutoSaveLbl = new TextBlock { Text = "● Anlık Otomatik Kayıt Aktif (her değişiklik 0.6 sn içinde diske yazılır)", FontSize = 10.2, FontWeight = FontWeights.SemiBold, Foreground = MellezoTheme.BrJadeBright, Margin = new Thickness(0, 0, 0, 6) };
            liveInfoStack.Children.Add(_loginAutoSaveLbl);
            liveInfoStack.Children.Add(MellezoTheme.MakeToggleRow("Otomatik Giriş (Auto-Login)", _bot.Config.AutoLoginEnabled, v => { _bot.Config.AutoLoginEnabled = v; _bot.SyncAutoLoginToProxy(); }, "Şifre Windows DPAPI ile yerel olarak şifrelenir"));
            // While streamer mode shows the mask text, that mask reaches this callback, so it is
            // skipped rather than saved as the user name.
            _loginIdBox = MellezoTheme.MakeInput(_bot.Config.AutoLoginUser, 185, s => { if (s != "••••••••") { _bot.Config.AutoLoginUser = s; _bot.SyncAutoLoginToProxy(); } });
            liveInfoStack.Children.Add(MakeFieldRow("Kullanıcı Adı (ID)", _loginIdBox));
            var pb = new PasswordBox { Password = _bot.Config.AutoLoginPass ?? "", Width = 185, Height = 27, Background = MellezoTheme.BgInput, Foreground = MellezoTheme.TxPrimary, BorderBrush = MellezoTheme.BrBorderBronze, BorderThickness = new Thickness(1), Padding = new Thickness(6, 3, 6, 3) };
            // Every keystroke updates the config, pushes the login to the proxy and asks for an
            // auto-save. The PasswordBox is never masked by ApplyStreamerLoginMask, so no mask
            // check is needed here.
            pb.PasswordChanged += delegate { _bot.Config.AutoLoginPass = pb.Password; _bot.SyncAutoLoginToProxy(); _bot.RequestAutoSave("\"Hesap Şifresi\""); };
            liveInfoStack.Children.Add(MakeFieldRow("Şifre (DPAPI Şifreli)", pb));
            // As with the ID box, the mask text is never stored as the character name.
            _loginCharBox = MellezoTheme.MakeInput(_bot.Config.AutoSelectCharName, 185, s => { if (s != "••••••••") { _bot.Config.AutoSelectCharName = s; } });
            liveInfoStack.Children.Add(MakeFieldRow("Karakter Adı (Boş = İlk Karakter)", _loginCharBox));
            liveInfoStack.Children.Add(MellezoTheme.MakeToggleRow("DC / Çökme Durumunda Yeniden Bağlan", _bot.Config.AutoReconnectOnDc, v => { _bot.Config.AutoReconnectOnDc = v; }));
            liveInfoStack.Children.Add(MellezoTheme.MakeToggleRow("Oyuna Girince Botu Otomatik Başlat", _bot.Config.AutoStartBotAfterLogin, v => { _bot.Config.AutoStartBotAfterLogin = v; }));
            liveInfoStack.Children.Add(MellezoTheme.MakeToggleRow("Oyuna Girince Şehre Dön", _bot.Config.GetBool("ReturnToTownOnLogin", false), v => { _bot.Config.SetBool("ReturnToTownOnLogin", v); }));
            // The retry delay is bounded to 3–120 seconds and defaults to 8.
            liveInfoStack.Children.Add(MellezoTheme.MakeNumericFieldRow("Giriş Sırası Yeniden Deneme Aralığı", _bot.Config.GetInt("RelogDelaySec", 8), 3, 120, v => { _bot.Config.SetInt("RelogDelaySec", v); }, "sn"));
            right.Children.Add(MellezoTheme.MakeCard("Hesap Girişi (ID / PW) & Otomatik Yeniden Bağlan", liveInfoStack));
            _loginCharsPanel = new StackPanel();
            right.Children.Add(MellezoTheme.MakeCard("Canlı Karakter Seçici (0xB007 · Tek Tıkla Oyuna Gir)", _loginCharsPanel));
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            // This runs last because both calls read fields assigned above. Before that, their
            // null checks would skip them.
            ApplyStreamerLoginMask(); RefreshLoginLiveLists();
            return grid;
        }
        /// <summary>
        /// In streamer mode, the ID and character boxes become read-only and show the mask. When
        /// the mode is off, the real values are reloaded from config, with null shown as empty
        /// text. The null checks let this run before the tab exists.
        /// </summary>
        private void ApplyStreamerLoginMask()
        {
            bool hide = _bot.Config.GetBool("StreamerHideLogin", false);
            if (_loginIdBox != null) { _loginIdBox.IsReadOnly = hide; _loginIdBox.Text = hide ? "••••••••" : (_bot.Config.AutoLoginUser ?? ""); }
            if (_loginCharBox != null) { _loginCharBox.IsReadOnly = hide; _loginCharBox.Text = hide ? "••••••••" : (_bot.Config.AutoSelectCharName ?? ""); }
        }
        /// <summary>
        /// Rebuilds the shard combo and the character list from the proxy snapshot and the lobby
        /// list.
        /// </summary>
        private void RefreshLoginLiveLists()
        {
            // The combo is rebuilt only when the snapshot has shards, so an empty query result
            // keeps the old entries. Selection goes to the row matching PreferredShardId, or to
            // row 0 if none matches; for example, a preferred id equal to shards[2] selects row 3.
            if (_loginShardCombo != null) { var shards = _bot.Proxy.GetLiveShardsSnapshot(); if (shards.Count > 0) { _loginShardCombo.Items.Clear(); _loginShardCombo.Items.Add("Otomatik (İlk Aktif Sunucu)"); int sel = 0; for (int i = 0; i < shards.Count; i++) { _loginShardCombo.Items.Add(shards[i].Label); if (_bot.Proxy.PreferredShardId == shards[i].ShardId) sel = i + 1; } _loginShardCombo.SelectedIndex = sel; } }
            if (_loginCharsPanel != null)
            {
                _loginCharsPanel.Children.Clear();
                List<CharListEntry> chars;
                // Copying under StateLock lets the rows be built without holding the lock while
                // other code changes LiveLobbyChars.
                lock (_bot.StateLock) { chars = new List<CharListEntry>(_bot.LiveLobbyChars); }
                // With no characters, only a hint is shown, and the method returns early.
                if (chars.Count == 0) { _loginCharsPanel.Children.Add(new TextBlock { Text = "Bağlanınca hesaptaki tüm karakterler (CH/EU) burada listelenir.", FontSize = 10.8, Foreground = MellezoTheme.TxMuted, TextWrapping = TextWrapping.Wrap }); return; }
                foreach (var ch in chars)
                {
                    // Each row is a star-width name column plus an auto-width button column.
                    var cap = ch; var charRow = new Grid { Margin = new Thickness(0, 2.5, 0, 2.5) };
                    charRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); charRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    charRow.Children.Add(new TextBlock { Text = cap.Label, FontSize = 11.4, FontWeight = FontWeights.SemiBold, Foreground = MellezoTheme.BrGoldBright, VerticalAlignment = VerticalAlignment.Center });
                    // The button saves the name and, unless streamer mode is masking the box,
                    // shows it there before asking the bot to enter with that character.
                    var b = MellezoTheme.MakeButton("Seç & Gir", () => { _bot.Config.AutoSelectCharName = cap.Name; if (_loginCharBox != null && !_bot.Config.GetBool("StreamerHideLogin", false)) { _loginCharBox.Text = cap.Name; } _bot.SelectLobbyCharacter(cap.Name); }, true, false, false, 24, null);
                    Grid.SetColumn(b, 1); charRow.Children.Add(b); _loginCharsPanel.Children.Add(charRow);
                }
            }
        }

        private void RefreshOverviewPage()
        {
            // A null _ovExpH means the overview labels were never built. Only this field is
            // checked, so the other primary labels below must be created together with it.
            if (_ovExpH == null) return;

            var s = _bot.GetSessionStatsSnapshot(); var st = _bot.State;
            _ovExpH.Text     = FormatCompactRate(s.ExpPerHour);
            {
                // Percent of level per hour is ExpPerHour × 100 / MaxExp; for example, 5,000 exp/h
                // against 200,000 gives "+2.5%/saat". At 0.05% or less, the level ETA text is
                // shown instead, or a dash if there is none. SP is appended only above 1 per hour.
                double pct = st.MaxExp > 0 ? (s.ExpPerHour * 100.0) / st.MaxExp : 0;
                string spTxt = s.SpPerHour > 1.0 ? " · +" + FormatCompactRate(s.SpPerHour) + " SP/sa" : "";
                _ovExpSub.Text = (pct > 0.05 ? string.Format("+{0:0.0}%/saat", pct) : "ETA: " + (s.LevelEtaText ?? "—")) + spTxt;
            }
            _ovGoldH.Text    = FormatCompactRate(s.GoldPerHour);
            _ovGoldSub.Text  = "Çanta: " + FormatCompactRate(st.Gold) + " Gold";
            _ovKillsH.Text   = Math.Round(s.KillsPerHour).ToString("N0") + " Mob";
            _ovKillsSub.Text = string.Format("+{0:0.0}/dk · Toplam {1:N0}", s.KillsPerHour / 60.0, st.Kills);
            // Uptime stays at zero until the bot runs or has a kill. Hours come from TotalHours,
            // so 26 h 5 min shows as "26:05:00" instead of wrapping at a day.
            var up = (_bot.BotRunning || st.Kills > 0) ? s.Elapsed : TimeSpan.Zero;
            _ovUptime.Text   = string.Format("{0:00}:{1:00}:{2:00}", (int)up.TotalHours, up.Minutes, up.Seconds);
            _ovDeathSub.Text = string.Format("{0} Ölüm · SP: {1}", st.DeathCount, FormatCompactRate(st.SkillPoints));
            if (_ovBagTxt != null && _ovBagUpdate != null) {
                // The usable capacity is InventoryCapacity minus 13, with a floor of 1 so the
                // division below cannot be by zero. Used slots are clamped into 0..capacity. For
                // example, a capacity of 109 gives 96, and 48 used gives 50%.
                int bagCap = Math.Max(1, st.InventoryCapacity - 13);
                int used = Math.Max(0, Math.Min(bagCap, st.BagUsedSlots));
                double pct = (used * 100.0) / bagCap;
                _ovBagTxt.Text = string.Format("Çanta: {0}/{1} ({2:0}%)", used, bagCap, pct);
                _ovBagUpdate(pct, null);
            }
            if (_ovPetBagTxt != null && _ovPetBagUpdate != null) {
                if (_bot.PickPet.HasPickPet) {
                    _ovPetBagTxt.Text = string.Format("Pick Pet: {0}/{1} ({2}%)", _bot.PickPet.UsedSlots, _bot.PickPet.Capacity, _bot.PickPet.BagPercent);
                    // The pet bag text turns amber at 85% full or more.
                    _ovPetBagTxt.Foreground = _bot.PickPet.BagPercent >= 85 ? MellezoTheme.BrAmberBright : MellezoTheme.BrJadeBright;
                    _ovPetBagUpdate(_bot.PickPet.BagPercent, null);
                } else { _ovPetBagTxt.Text = "Pick Pet: Yok"; _ovPetBagTxt.Foreground = MellezoTheme.TxMuted; _ovPetBagUpdate(0, null); }
            }
            if (_ovTargetTxt != null) {
                // An empty name or "Yok" counts as no target. The text then depends on whether the
                // bot is running, and the colour falls back to secondary.
                string tgt = !string.IsNullOrWhiteSpace(st.CurrentTargetName) && st.CurrentTargetName != "Yok" ? st.CurrentTargetName : (_bot.BotRunning ? "Hedef aranıyor..." : "Beklemede");
                _ovTargetTxt.Text = "Hedef: " + tgt;
                _ovTargetTxt.Foreground = !string.IsNullOrWhiteSpace(st.CurrentTargetName) && st.CurrentTargetName != "Yok" ? MellezoTheme.BrGoldBright : MellezoTheme.TxSecondary;
            }
            if (_ovPingTxt != null) {
                int ping = _bot.Proxy.LastPingMs;
                _ovPingTxt.Text = ping > 0 ? ("Ping: " + ping + " ms") : "Ping: --";
                // Ping colour bands: 0 or less is muted and shown as "--"; 1–75 ms is emerald;
                // 76–160 ms is amber; anything higher is crimson.
                _ovPingTxt.Foreground = ping <= 0 ? MellezoTheme.TxMuted : ping <= 75 ? MellezoTheme.BrEmeraldBright : ping <= 160 ? MellezoTheme.BrAmberBright : MellezoTheme.BrCrimsonBright;
            }
        }

        private void RefreshLoginPage()
        {
            // Clientless mode takes precedence over a connected agent. With neither, the proxy is
            // shown as waiting for a client.
            if (_ovClientlessState != null) _ovClientlessState.Text = _bot.Proxy.IsClientlessMode ? "Mod: CLIENTLESS AKTİF (Sıfır GPU · Oturum Canlı)" : (_bot.Proxy.IsAgentConnected ? "Mod: İstemci Bağlı (Altay)" : "Mod: Proxy Hazır · İstemci Bekleniyor");
            // DateTime.MinValue means no auto-save has happened yet, so the initial label text is
            // kept.
            if (_loginAutoSaveLbl != null && _bot.LastAutoSavedAt != DateTime.MinValue) _loginAutoSaveLbl.Text = "● Anlık Otomatik Kayıt Aktif · Son kayıt: " + _bot.LastAutoSavedAt.ToString("HH:mm:ss");

        }

        private void RefreshLogFeeds()
        {
            // Both panels are rebuilt only while the notifications page is active, which avoids
            // rebuilding hidden rows. Each log tuple is passed on as timestamp, level and message.
            if (_notifLogPanel != null && _activePageKey == "notifications")
            {
                _notifLogPanel.Children.Clear();
                foreach (var item in _logItems.Take(60))
                    _notifLogPanel.Children.Add(MakeLogRow(item.Item1, item.Item2, item.Item3));
            }
            if (_notifAlertsPanel != null && _activePageKey == "notifications")
            {
                _notifAlertsPanel.Children.Clear();
                List<string> ns;
                // The notifications collection is locked while its first 40 entries are copied, so
                // the panel is built from a stable list.
                lock (_bot.Mellezo.Notifications) ns = _bot.Mellezo.Notifications.Take(40).ToList();
                if (ns.Count == 0) { _notifAlertsPanel.Children.Add(new TextBlock { Text = "Henüz bildirim yok.", FontSize = 11, Foreground = MellezoTheme.TxMuted }); return; }
                foreach (string n in ns)
                    _notifAlertsPanel.Children.Add(new TextBlock { Text = n, FontSize = 10.8, Foreground = MellezoTheme.BrGoldBright, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap });
            }
        }

        /// <summary>
        /// Returns a two-column row with a fixed 58-pixel timestamp column and a wrapping message.
        /// </summary>
        private UIElement MakeLogRow(string ts, string lvl, string msg)
        {
            // Unknown levels, including "info", fall back to the secondary text colour.
            Brush lvlColor = lvl == "gold" ? MellezoTheme.BrGoldBright : lvl == "green" ? MellezoTheme.BrJadeBright : lvl == "warn" ? MellezoTheme.BrCrimson : MellezoTheme.TxSecondary;
            var row = new Grid { Margin = new Thickness(0, 1.5, 0, 1.5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock { Text = ts, FontFamily = MellezoTheme.FontMono, FontSize = 10, Foreground = MellezoTheme.TxMuted });
            var msgTxt = new TextBlock { Text = msg, FontSize = 10.8, Foreground = lvlColor, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(msgTxt, 1); row.Children.Add(msgTxt);
            return row;
        }
    }
}
