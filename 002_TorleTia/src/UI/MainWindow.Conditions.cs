/*
 * Builds three settings pages for the main window: a condition-rule editor, sound alert settings
 * and global hotkey choices. The rule editor keeps its form state in local variables that its
 * closures share. It writes new rules into `_bot.Conditions.Rules` under `_bot.StateLock`, then
 * calls `_bot.SyncEnginesToConfig` and redraws the list through `RebuildConditionsUi`, which reads
 * the `_condListPanel` field that `BuildPageConditions` assigns. The sound and hotkey pages write
 * each change straight into `_bot.Config`; hotkey changes then re-register every global hotkey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorleTia.Core;

namespace TorleTia.UI
{
    public sealed partial class MainWindow : Window
    {
        private FrameworkElement BuildPageConditions()
        {
            // The three locals below hold the form's current choices between events: the combo
            // callbacks and the toggle write them, and the add button reads them when it creates a
            // rule.
            var host = new StackPanel();
            var triggers = (ConditionTrigger[])Enum.GetValues(typeof(ConditionTrigger));
            var actions = (ConditionAction[])Enum.GetValues(typeof(ConditionAction));
            var selTrig = triggers[0];
            var selAct = actions[0];
            bool oneShot = true;

            // The starting text and hint are the same pair that the `TimeAfter` case of
            // `updateTrigHint` sets.
            var paramBox = MellezoTheme.MakeInput("20:30", 110);
            var paramHint = new TextBlock { Text = "(Örn: 20:30)", FontSize = 10.2, Foreground = MellezoTheme.TxMuted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 8, 0) };
            // Switching the trigger overwrites whatever the user typed with that trigger's sample
            // value, for example `LevelReached` puts "80" in the box. `UniqueSpawned` empties the
            // box. The default case only clears the hint and leaves the box text as it was.
            Action<ConditionTrigger> updateTrigHint = (tr) =>
            {
                switch (tr)
                {
                    case ConditionTrigger.TimeAfter: paramHint.Text = "(Örn: 20:30)"; paramBox.Text = "20:30"; break;
                    case ConditionTrigger.LevelReached: paramHint.Text = "(Örn: 80)"; paramBox.Text = "80"; break;
                    case ConditionTrigger.HpPotBelow:
                    case ConditionTrigger.MpPotBelow: paramHint.Text = "(Örn: 30 adet)"; paramBox.Text = "30"; break;
                    case ConditionTrigger.DeathCountReached: paramHint.Text = "(Örn: 3 ölüm)"; paramBox.Text = "3"; break;
                    case ConditionTrigger.BagPercentAbove: paramHint.Text = "(Örn: 90%)"; paramBox.Text = "90"; break;
                    case ConditionTrigger.UniqueSpawned: paramHint.Text = "(Örn: Tiger Girl / boş=tümü)"; paramBox.Text = ""; break;
                    case ConditionTrigger.PartyMembersBelow: paramHint.Text = "(Örn: 4 üye)"; paramBox.Text = "4"; break;
                    case ConditionTrigger.RuntimeMinutes: paramHint.Text = "(Örn: 180 dk)"; paramBox.Text = "180"; break;
                    default: paramHint.Text = ""; break;
                }
            };

            var ifRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            ifRow.Children.Add(new TextBlock { Text = "EĞER: ", FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, VerticalAlignment = VerticalAlignment.Center });
            // The combo items are built from `triggers` in array order, so the selected index maps
            // back to the same enum value.
            ifRow.Children.Add(MellezoTheme.MakeCombo(triggers.Select(t => BotConditionRule.TriggerLabel(t)), 0, 155, (idx, _) => { selTrig = triggers[idx]; updateTrigHint(selTrig); }));
            ifRow.Children.Add(new TextBlock { Text = "  Değer: ", Foreground = MellezoTheme.TxSecondary, VerticalAlignment = VerticalAlignment.Center });
            ifRow.Children.Add(paramBox);
            ifRow.Children.Add(paramHint);
            ifRow.Children.Add(new TextBlock { Text = "→ YAP: ", FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrJadeBright, VerticalAlignment = VerticalAlignment.Center });
            // Like the trigger combo, the item order follows `actions`, so `idx` indexes that
            // array directly.
            ifRow.Children.Add(MellezoTheme.MakeCombo(actions.Select(a => BotConditionRule.ActionLabel(a)), 0, 170, (idx, _) => { selAct = actions[idx]; }));
            var btnAddRule = MellezoTheme.MakeButton("+ Kural Ekle", () =>
            {
                // `Rules` is shared state, so the add runs under the same lock that the list
                // rebuild takes.
                lock (_bot.StateLock)
                {
                    // `Param` is trimmed, so " 80 " is stored as "80", and a blank box is stored
                    // as an empty string.
                    _bot.Conditions.Rules.Add(new BotConditionRule { Enabled = true, Trigger = selTrig, Param = paramBox.Text.Trim(), Action = selAct, OneShot = oneShot });
                }
                // Sync and redraw run after the lock is released, so the lock is held only for the
                // add itself.
                _bot.SyncEnginesToConfig();
                RebuildConditionsUi();
            }, true, false, false, 27);
            btnAddRule.Margin = new Thickness(8, 0, 0, 0);
            ifRow.Children.Add(btnAddRule);

            var panel = new StackPanel();
            panel.Children.Add(ifRow);
            // The toggle changes only the `oneShot` local, so it affects rules added afterwards
            // and leaves existing rules unchanged.
            panel.Children.Add(MellezoTheme.MakeToggleRow("Tek Seferlik Kural (One-Shot — Tetiklenince Tekrar Çalışmaz)", oneShot, v => oneShot = v));
            host.Children.Add(MellezoTheme.MakeCard("Yeni Koşul Kuralı Oluştur (IF → THEN)", panel));

            // The field must be set before the `RebuildConditionsUi` call below, because that
            // method does nothing while `_condListPanel` is null.
            _condListPanel = new StackPanel();
            // After `ResetTriggeredFlags` the list is redrawn, so the ✓ marks on triggered rules
            // revert to bullets.
            host.Children.Add(MellezoTheme.MakeCard("Aktif Koşul Kuralları", _condListPanel, MellezoTheme.MakeButton("Tetiklenenleri Sıfırla", () => { _bot.Conditions.ResetTriggeredFlags(); RebuildConditionsUi(); }, false, false, true, 24)));

            RebuildConditionsUi();
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = host };
        }

        private void RebuildConditionsUi()
        {
            if (_condListPanel == null) return;
            _condListPanel.Children.Clear();
            // The rules are copied under the lock and the rows are built from that copy, so the
            // lock is not held while UI elements are created.
            var list = new List<BotConditionRule>();
            lock (_bot.StateLock)
            {
                list = _bot.Conditions.Rules.ToList();
            }
            // With no rules, only this hint is shown and the loop below adds nothing.
            if (list.Count == 0)
            {
                _condListPanel.Children.Add(new TextBlock { Text = "Henüz koşul kuralı eklenmedi. Yukarıdan örnek bir kural ekleyin (ör. Ölüm >= 3 → Şehre Dön & Durdur).", FontSize = 11.2, Foreground = MellezoTheme.TxMuted, TextWrapping = TextWrapping.Wrap });
            }
            foreach (var r in list)
            {
                // Each row's button closures act on this rule object, and the snapshot holds the
                // same references as the live list.
                var cap = r;
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Triggered rules get a ✓ prefix and the others get a bullet. Disabled rules are
                // drawn in the muted colour.
                row.Children.Add(new TextBlock { Text = (cap.Triggered ? "✓ " : "• ") + cap.SummaryText, FontSize = 11.4, Foreground = (cap.Enabled ? MellezoTheme.TxPrimary : MellezoTheme.TxMuted), VerticalAlignment = VerticalAlignment.Center });
                var btns = new StackPanel { Orientation = Orientation.Horizontal };
                var togBtn = MellezoTheme.MakeButton(cap.Enabled ? "Açık" : "Kapalı", () =>
                {
                    // The flag is flipped on the shared rule object itself, then engines are
                    // synced and the list redrawn so the button label switches between "Açık" and
                    // "Kapalı".
                    cap.Enabled = !cap.Enabled;
                    _bot.SyncEnginesToConfig();
                    RebuildConditionsUi();
                }, false, false, cap.Enabled, 23);
                togBtn.Margin = new Thickness(0, 0, 4, 0);
                btns.Children.Add(togBtn);
                btns.Children.Add(MellezoTheme.MakeButton("Sil", () =>
                {
                    // Removes this rule object from the live list under the lock. The redraw that
                    // follows drops its row.
                    lock (_bot.StateLock) { _bot.Conditions.Rules.Remove(cap); }
                    _bot.SyncEnginesToConfig();
                    RebuildConditionsUi();
                }, false, true, false, 23));
                Grid.SetColumn(btns, 1);
                row.Children.Add(btns);
                _condListPanel.Children.Add(row);
            }
        }

        private FrameworkElement BuildPageSound()
        {
            // This is a factory rather than one element because each sub-tab adds its own toolbar,
            // and a WPF element can have only one parent.
            Func<UIElement> makeToolbar = () =>
            {
                var toolbar = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
                toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The stored volume is clamped to 0–100, so a saved 150 shows as 100 and -5 shows
                // as 0. The default is 85 when the key is absent.
                int curVol = Math.Max(0, Math.Min(100, _bot.Config.GetInt("Sound_Volume", 85)));
                var lblVol = new TextBlock { Text = "Ses Seviyesi:", FontSize = 11.4, FontWeight = FontWeights.SemiBold, Foreground = MellezoTheme.TxSecondary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
                var volSl = new Slider { Minimum = 0, Maximum = 100, Value = curVol, VerticalAlignment = VerticalAlignment.Center };
                var volTxt = new TextBlock { Text = curVol + "%", FontSize = 11.6, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                // The slider value is rounded before it is shown and saved, so 42.6 becomes 43.
                // Every change writes the config and raises the edit notification.
                volSl.ValueChanged += (s, e) => { int v = (int)Math.Round(volSl.Value); volTxt.Text = v + "%"; _bot.Config.SetInt("Sound_Volume", v); MellezoTheme.NotifyAnySettingEdited("\"Uyarı Ses Seviyesi\" (" + v + "%)"); };
                Grid.SetColumn(volSl, 1); Grid.SetColumn(volTxt, 2);
                toolbar.Children.Add(lblVol); toolbar.Children.Add(volSl); toolbar.Children.Add(volTxt);
                // After the defaults are restored, an autosave is requested and the cached pages
                // are invalidated, because each row's text box holds the path it was built with.
                var btnReset = MellezoTheme.MakeButton("Varsayılan Sesleri Geri Yükle", () =>
                {
                    _bot.Mellezo.ResetAllSoundsToDefaults();
                    _bot.RequestAutoSave("\"Varsayılan Ses Paketi\" (Geri Yüklendi)");
                    InvalidateAllCachedPages(true);
                }, false, false, false, 26);
                Grid.SetColumn(btnReset, 4);
                toolbar.Children.Add(btnReset);
                return new Border { Background = MellezoTheme.BgCardAlt, BorderBrush = MellezoTheme.BrBorderSubtle, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 0, 10), Child = toolbar };
            };

            // Each sub-tab is given as a title paired with a function that builds its content.
            return MellezoTheme.MakeSubTabHost(new[]
            {
                Tuple.Create<string, Func<UIElement>>("Olay Sesleri (14 Olay)", () =>
                {
                    var panel = new StackPanel();
                    panel.Children.Add(makeToolbar());
                    var keys = TorleTiaEngineHub.SoundEventKeys;
                    // Keys without an entry here fall back to showing the raw key as their label.
                    Dictionary<string, string> labels = new Dictionary<string, string>
                    {
                        {"GmSpawned","GM Yakında Belirdi"},{"UniqueSpawned","Unique Doğdu (Genel)"},{"TitanSpawned","Titan Doğdu"},
                        {"UniqueInRange","Unique Menzilde"},{"PlayerDied","Karakter Öldü"},{"AttackingPlayer","Oyuncuya Saldırılıyor"},
                        {"ReturningToTown","Şehre Dönülüyor"},{"PrivateMessage","Özel Mesaj (PM) Geldi"},{"AttackedByPlayer","Oyuncu Bize Saldırdı (PvP)"},
                        {"ThiefNearby","Yakında Hırsız (Thief) Var"},{"HunterNearby","Yakında Avcı (Hunter) Var"},{"RareItemDrop","Nadir Eşya (SOX) Düştü"},
                        {"TransportDied","Kervan / Binek Öldü"},{"StallSold","Tezgâhta Eşya Satıldı"}
                    };

                    foreach (var key in keys)
                    {
                        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        // The hub default applies only when the config has no stored `Sound_<key>`
                        // value.
                        bool defVal = TorleTiaEngineHub.GetDefaultSoundEnabled(key);
                        // Each event uses two config keys: `Sound_<key>` for on/off and
                        // `SoundFile_<key>` for the sound file path.
                        row.Children.Add(MellezoTheme.MakeToggleRow(labels.ContainsKey(key) ? labels[key] : key, _bot.Config.GetBool("Sound_" + key, defVal), v => _bot.Config.SetBool("Sound_" + key, v)));
                        var txt = MellezoTheme.MakeInput(_bot.Mellezo.GetConfiguredSoundDisplayPath(key), 185, s => _bot.Config.SetStr("SoundFile_" + key, s));
                        txt.Margin = new Thickness(6, 0, 4, 0);
                        // The tooltip text is fixed when the row is built, so it still shows the
                        // old path after a new file is picked.
                        txt.ToolTip = "Ses dosyası: " + _bot.Mellezo.GetConfiguredSoundDisplayPath(key) + "\n(İsterseniz '...' butonuyla kendi .wav dosyanızı seçebilirsiniz)";
                        Grid.SetColumn(txt, 1);
                        row.Children.Add(txt);
                        // Only a confirmed dialog (`true`) changes anything; a cancel or a `null`
                        // result leaves the text box and config untouched. On confirm, the text
                        // box and config get the chosen path and an autosave is requested under
                        // the event's label.
                        var btnBrowse = MellezoTheme.MakeButton("...", () => { var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "WAV Ses Dosyası (*.wav)|*.wav|Tüm Dosyalar|*.*" }; if (dlg.ShowDialog() == true) { txt.Text = dlg.FileName; _bot.Config.SetStr("SoundFile_" + key, dlg.FileName); _bot.RequestAutoSave("\"" + (labels.ContainsKey(key) ? labels[key] : key) + " Sesi\""); } }, false, false, false, 24);
                        btnBrowse.Margin = new Thickness(0, 0, 4, 0);
                        Grid.SetColumn(btnBrowse, 2);
                        row.Children.Add(btnBrowse);
                        // Plays the event's configured sound with "Test" as its text.
                        var btnTest = MellezoTheme.MakeButton("Test", () => _bot.Mellezo.TriggerSoundEvent(key, "Test", true), false, false, true, 24);
                        Grid.SetColumn(btnTest, 3);
                        row.Children.Add(btnTest);
                        panel.Children.Add(row);
                    }
                    return MellezoTheme.MakeCard("14 Olay Sesli Alarm Sistemi (Varsayılan TorleTia Türkçe Ses Paketi)", panel);
                }),
                Tuple.Create<string, Func<UIElement>>("Unique Sesleri (80–120 Cap · 21 Unique)", () =>
                {
                    var panel = new StackPanel();
                    panel.Children.Add(makeToolbar());
                    foreach (var u in TorleTiaEngineHub.Unique80Names)
                    {
                        string uName = u;
                        // Only spaces are removed to form the key, so "Tiger Girl" becomes
                        // "Uni_TigerGirl", which is then used in `Sound_` and `SoundFile_` config
                        // keys.
                        string uKey = "Uni_" + u.Replace(" ", "");
                        var row = new Grid { Margin = new Thickness(0, 2.5, 0, 2.5) };
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        // Unlike event sounds, unique alerts default to enabled for every name.
                        row.Children.Add(MellezoTheme.MakeToggleRow("★ " + uName + " Doğduğunda Özel Ses Çal", _bot.Config.GetBool("Sound_" + uKey, true), v => _bot.Config.SetBool("Sound_" + uKey, v)));
                        var uWav = MellezoTheme.MakeInput(_bot.Mellezo.GetConfiguredSoundDisplayPath(uKey), 185, s => _bot.Config.SetStr("SoundFile_" + uKey, s));
                        uWav.Margin = new Thickness(6, 0, 4, 0);
                        uWav.ToolTip = "Ses dosyası: " + _bot.Mellezo.GetConfiguredSoundDisplayPath(uKey);
                        Grid.SetColumn(uWav, 1);
                        row.Children.Add(uWav);
                        var btnBrowseU = MellezoTheme.MakeButton("...", () => { var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "WAV Ses Dosyası (*.wav)|*.wav|Tüm Dosyalar|*.*" }; if (dlg.ShowDialog() == true) { uWav.Text = dlg.FileName; _bot.Config.SetStr("SoundFile_" + uKey, dlg.FileName); _bot.RequestAutoSave("\"Unique Sesi: " + uName + "\""); } }, false, false, false, 23);
                        btnBrowseU.Margin = new Thickness(0, 0, 4, 0);
                        Grid.SetColumn(btnBrowseU, 2);
                        row.Children.Add(btnBrowseU);
                        // Tests pass the unique's display name instead of "Test".
                        var btnTestU = MellezoTheme.MakeButton("Test", () => _bot.Mellezo.TriggerSoundEvent(uKey, uName, true), false, false, true, 23);
                        Grid.SetColumn(btnTestU, 3);
                        row.Children.Add(btnTestU);
                        panel.Children.Add(row);
                    }
                    return MellezoTheme.MakeCard("Unique Özel Ses Uyarıları (80–120 Cap · Türkçe Anons + Efekt)", panel);
                })
            });
        }

        private FrameworkElement BuildPageKeybindings()
        {
            var list = new StackPanel();
            // The combo entries are the first item of each `HotkeyChoices` tuple, and the same
            // strings are saved to config.
            string[] keyNames = HotkeyChoices.Select(x => x.Item1).ToArray();
            // All hotkeys are always unregistered first, then registered again only when enabled,
            // so toggling never registers them twice.
            list.Children.Add(MellezoTheme.MakeToggleRow("Global Klavye Kısayolları Etkin (Oyun İçinde de Çalışır)", _bot.Config.GetBool("Hotkeys_Enabled", true), v =>
            {
                _bot.Config.SetBool("Hotkeys_Enabled", v);
                UnregisterGlobalHotkeys();
                if (v) RegisterGlobalHotkeys();
            }));
            Func<string, string, string, Grid> addHotkeyRow = (string label, string cfgKey, string defKey) =>
            {
                string curKey = ResolveHotkeyLabel(cfgKey, defKey);
                // `IndexOf` returns -1 when the stored label is not in the list. The combo then
                // shows the first choice, while the config keeps its old value until the user
                // picks one.
                int curIdx = Math.Max(0, Array.IndexOf(keyNames, curKey));
                var cmb = MellezoTheme.MakeCombo(keyNames, curIdx, 120, (idx, chosen) =>
                {
                    // The new key is saved before hotkeys are re-registered, because registration
                    // reads the current config values.
                    _bot.Config.SetStr(cfgKey, chosen);
                    UnregisterGlobalHotkeys();
                    RegisterGlobalHotkeys();
                    _bot.AddLog("gold", label + " kısayolu güncellendi: [" + chosen + "]");
                });
                return MakeFieldRow(label, cmb);
            };

            list.Children.Add(addHotkeyRow("Botu Başlat (Hızlı Başlat)", "Hotkey_StartBot", "F1"));
            list.Children.Add(addHotkeyRow("Botu Durdur (Acil Durdur)", "Hotkey_StopBot", "F2"));
            list.Children.Add(addHotkeyRow("Botu Başlat / Durdur (Geçiş)", "Hotkey_ToggleBot", "F6"));
            list.Children.Add(addHotkeyRow("Şehir Döngüsünü Başlat", "Hotkey_ReturnTown", "F7"));
            list.Children.Add(addHotkeyRow("Oyun Penceresini Gizle / Göster", "Hotkey_ToggleClient", "F8"));
            list.Children.Add(addHotkeyRow("Oyun Penceresini Ekran Ortasına Al (DX9)", "Hotkey_CenterClient", "F9"));
            // This row only displays the search shortcut as a badge; it has no editor on this
            // page.
            list.Children.Add(MakeFieldRow("Sol Menüde Ayar / Modül Ara", MellezoTheme.MakeBadge("Ctrl + K / Ctrl + F", MellezoTheme.BrEmerald, MellezoTheme.BrEmeraldBg, MellezoTheme.BrEmeraldBright)));
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = MellezoTheme.MakeCard("Global Kısayol Tuşları (Keybindings)", list) };
        }
    }
}
