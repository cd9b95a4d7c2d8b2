/*
 * Builds and refreshes the attack and mastery settings pages by reading the bot's config and
 * learned skills, and writes the user's choices back through bot methods. RefreshAttackPage clears
 * every panel and rebuilds it from scratch. Each button handler changes the bot's state first and
 * then calls RefreshAttackPage again, so labels and highlights always come from the new state.
 * Lists that other code also uses (attack and buff ids, the attack log) are copied under a lock
 * before rendering. The mastery overview tab creates its panel and label fields first and only
 * then calls RefreshMasteryPage, which fills them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorleTia.Core;

namespace TorleTia.UI
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the filter chips, learned skill list, imbue label, attack chain, buff list,
        /// emergency buffs and attack log in that order. Each optional panel is skipped on its own
        /// when its field is null, so the page can be partly built.
        /// </summary>
        private void RefreshAttackPage()
        {
            // The learned list panel is the gate for the whole page: if it doesn't exist yet, no
            // other panel is refreshed either, even ones that do exist.
            if (_atkLearnedPanel == null) return;

            // Mastery Filter Chips
            if (_atkMasteryFilterPanel != null)
            {
                // Chips are recreated on every refresh so the active one is highlighted from the
                // current _atkMasteryFilter value.
                _atkMasteryFilterPanel.Children.Clear();
                var filters = new[] { "all", "Bicheon", "Heuksal", "Pacheon", "Cold", "Light", "Fire", "Force" };
                foreach (var f in filters)
                {
                    string captured = f;
                    // Case-insensitive match, so a stored filter of "fire" still lights up the
                    // "Fire" chip.
                    bool active = string.Equals(_atkMasteryFilter, captured, StringComparison.OrdinalIgnoreCase);
                    // The "all" chip is labelled Tümü. Clicking any chip stores its value and
                    // rebuilds the page so the list below is filtered again.
                    _atkMasteryFilterPanel.Children.Add(WrapBtn(MellezoTheme.MakeFilterChip(captured == "all" ? "Tümü" : captured, active,
                        () => { _atkMasteryFilter = captured; RefreshAttackPage(); })));
                }
            }

            var skills = _bot.GetLearnedActiveSkills();
            // Substring match, ignoring case: filter "Fire" keeps a skill whose MasteryName
            // contains "fire" anywhere. Skills with a null MasteryName are dropped whenever a
            // filter is active.
            if (_atkMasteryFilter != "all")
            {
                skills = skills.Where(s => s.MasteryName != null && s.MasteryName.IndexOf(_atkMasteryFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            HashSet<uint> atkIds, buffIds;
            // The id lists are copied into sets while StateLock is held, so the row loop below
            // reads a stable snapshot and gets constant-time membership checks.
            lock (_bot.StateLock)
            {
                atkIds = new HashSet<uint>(_bot.Config.AttackSkillIds);
                buffIds = new HashSet<uint>(_bot.Config.BuffSkillIds);
            }

            _atkLearnedPanel.Children.Clear();
            // Empty when no skills are learned or the chip filter excludes them all; either way
            // the same hint text is shown.
            if (skills.Count == 0)
                _atkLearnedPanel.Children.Add(new TextBlock
                {
                    Text = "Oyuna giriş yapıldığında karakterinizin açık yetenekleri gerçek Media.pk2 ikonlarıyla burada listelenir.",
                    FontSize = 11,
                    Foreground = MellezoTheme.TxMuted,
                    TextWrapping = TextWrapping.Wrap
                });
            else
                foreach (var skill in skills.Take(45))
                {
                    // Only the first 45 skills get rows. sid is copied so each row's click
                    // handlers act on that row's skill id.
                    uint sid = skill.Id;
                    // Three columns: icon (auto), name block (takes the remaining width) and
                    // buttons (auto). The same layout is used in the chain and buff lists.
                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // When there is no icon cache the image is null and the framed icon is built
                    // with only the ★ argument.
                    var sImg = _icons == null ? null : _icons.GetIcon(skill.IconPath, ItemKind.Other);
                    var sIconHost = MellezoIcons.MakeFramedGameIcon(sImg, MellezoFrameTier.ActiveSkill, 25, "★");
                    sIconHost.Margin = new Thickness(0, 0, 7, 0);
                    row.Children.Add(sIconHost);

                    var sNames = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    sNames.Children.Add(new TextBlock
                    {
                        Text = skill.DisplayName,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = MellezoTheme.TxPrimary,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = skill.DisplayName + " (ID: " + skill.Id + ")"
                    });
                    // Subtitle line, for example "Fire · Buff · #1234", built from mastery, role
                    // and id.
                    sNames.Children.Add(new TextBlock
                    {
                        Text = $"{skill.MasteryName} · {skill.Role} · #{skill.Id}",
                        FontSize = 9,
                        Foreground = MellezoTheme.TxMuted
                    });
                    Grid.SetColumn(sNames, 1);
                    row.Children.Add(sNames);

                    var btnWrap = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    // The role picks exactly one button. Imbue is a single selected id, Buff
                    // toggles membership in the buff list, and every other role toggles membership
                    // in the attack chain.
                    if (skill.Role == SkillRole.Imbue)
                    {
                        // Only one imbue can be active: the one whose id equals
                        // Config.ImbueSkillId is marked with a star.
                        bool active = _bot.Config.ImbueSkillId == sid;
                        string imbueBtnText = active ? "★ Imbue" : "Imbue";
                        var imbueBtn = MellezoTheme.MakeButton(imbueBtnText, () => { _bot.SetImbueSkill(sid); RefreshAttackPage(); }, true, false, false);
                        imbueBtn.Padding = new Thickness(8, 0, 8, 0);
                        btnWrap.Children.Add(imbueBtn);
                    }
                    else if (skill.Role == SkillRole.Buff)
                    {
                        // Highlight state comes from the snapshot taken under the lock, not from
                        // the live config list.
                        bool active = buffIds.Contains(sid);
                        string buffBtnText = active ? "✓ Buff" : "+Buff";
                        var buffBtn = MellezoTheme.MakeButton(buffBtnText, () => { _bot.ToggleBuffSkill(sid); RefreshAttackPage(); }, false, false, active);
                        buffBtn.Padding = new Thickness(8, 0, 8, 0);
                        btnWrap.Children.Add(buffBtn);
                    }
                    else
                    {
                        // Skills already in the chain show "✓ Zincirde" and are highlighted;
                        // clicking again toggles them.
                        bool active = atkIds.Contains(sid);
                        string atkBtnText = active ? "✓ Zincirde" : "+Saldırı";
                        var atkBtn = MellezoTheme.MakeButton(atkBtnText, () => { _bot.ToggleAttackSkill(sid); RefreshAttackPage(); }, false, false, active);
                        atkBtn.Padding = new Thickness(8, 0, 8, 0);
                        btnWrap.Children.Add(atkBtn);
                    }
                    Grid.SetColumn(btnWrap, 2);
                    row.Children.Add(btnWrap);

                    _atkLearnedPanel.Children.Add(row);
                }

            // The name is shown only when an imbue id is set (above 0) and the skill database
            // knows it. An id of 0, or one not found, shows "Seçilmedi".
            if (_atkImbueLbl != null)
                _atkImbueLbl.Text = _bot.Config.ImbueSkillId > 0 && _bot.Db.Skills.TryGetValue(_bot.Config.ImbueSkillId, out var iSkill)
                    ? $"Aktif Imbue: {iSkill.DisplayName}"
                    : "Aktif Imbue: Seçilmedi";

            if (_atkChainPanel != null)
            {
                _atkChainPanel.Children.Clear();
                List<uint> chain;
                // A fresh ordered copy of the chain; list positions here are the indexes that
                // MoveAttackSkill receives.
                lock (_bot.StateLock) chain = _bot.Config.AttackSkillIds.ToList();

                if (chain.Count == 0)
                    _atkChainPanel.Children.Add(new TextBlock { Text = "Saldırı zinciri boş — soldan skill ekleyin veya Oto-Doldur kullanın.", FontSize = 10.8, Foreground = MellezoTheme.TxMuted, TextWrapping = TextWrapping.Wrap });

                for (int idx = 0; idx < chain.Count; idx++)
                {
                    // The position is captured for the arrow handlers: ▲ sends (index, -1) and ▼
                    // sends (index, +1).
                    int capIdx = idx;
                    uint skillId = chain[idx];
                    // skill stays null when the id is not in the database. The row then shows
                    // "Skill #id" and passes a null icon.
                    _bot.Db.Skills.TryGetValue(skillId, out var skill);

                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var sImg = skill != null && _icons != null ? _icons.GetIcon(skill.IconPath, ItemKind.Other) : null;
                    var sIconHost = MellezoIcons.MakeFramedGameIcon(sImg, MellezoFrameTier.ActiveSkill, 23, "★");
                    sIconHost.Margin = new Thickness(0, 0, 6, 0);
                    row.Children.Add(sIconHost);

                    var sName = skill != null ? skill.DisplayName : "Skill #" + skillId;
                    // Numbering is 1-based: idx 0 is shown as "1. " followed by the name.
                    var nameTb = new TextBlock { Text = (idx + 1) + ". " + sName, FontSize = 10.8, Foreground = MellezoTheme.TxPrimary, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = sName };
                    Grid.SetColumn(nameTb, 1);
                    row.Children.Add(nameTb);

                    var ctlWrap = new StackPanel { Orientation = Orientation.Horizontal };

                    // Up arrow
                    var upBtn = MellezoTheme.MakeButton("▲", () => { _bot.MoveAttackSkill(capIdx, -1); RefreshAttackPage(); }, false, false, false, 21);
                    upBtn.Padding = new Thickness(6, 0, 6, 0);
                    upBtn.Margin = new Thickness(4, 0, 2, 0);
                    ctlWrap.Children.Add(upBtn);

                    // Down arrow
                    var downBtn = MellezoTheme.MakeButton("▼", () => { _bot.MoveAttackSkill(capIdx, 1); RefreshAttackPage(); }, false, false, false, 21);
                    downBtn.Padding = new Thickness(6, 0, 6, 0);
                    downBtn.Margin = new Thickness(0, 0, 3, 0);
                    ctlWrap.Children.Add(downBtn);

                    // Target filter
                    _bot.Config.SkillTargetFilters.TryGetValue(skillId, out var tFilter);
                    // A skill with no stored filter gets the enum's default value. Every value
                    // other than GiantUniqueParty and NormalOnly is labelled Tümü; for example,
                    // NormalOnly is labelled "Norm".
                    string tLabel = tFilter == SkillTargetFilter.GiantUniqueParty ? "Giant" : tFilter == SkillTargetFilter.NormalOnly ? "Norm" : "Tümü";
                    // Each click moves this skill's filter to its next value and rebuilds, so the
                    // label shows the new filter.
                    var filterBtn = MellezoTheme.MakeButton(tLabel, () => { _bot.CycleSkillTargetFilter(skillId); RefreshAttackPage(); }, false, false, false, 21);
                    filterBtn.Padding = new Thickness(7, 0, 7, 0);
                    filterBtn.ToolTip = "Hedef filtresini değiştir (Tümü / Giant-Unique / Sadece Normal)";
                    filterBtn.Margin = new Thickness(0, 0, 3, 0);
                    ctlWrap.Children.Add(filterBtn);

                    // Remove
                    var remBtn = MellezoTheme.MakeButton("✕", () => { _bot.ToggleAttackSkill(skillId); RefreshAttackPage(); }, false, true, false, 21);
                    // The ✕ button calls the same ToggleAttackSkill that the learned list's chain
                    // button uses.
                    remBtn.Padding = new Thickness(6, 0, 6, 0);
                    ctlWrap.Children.Add(remBtn);

                    Grid.SetColumn(ctlWrap, 2);
                    row.Children.Add(ctlWrap);

                    _atkChainPanel.Children.Add(row);
                }
            }

            if (_atkBuffPanel != null)
            {
                _atkBuffPanel.Children.Clear();
                List<uint> buffs;
                // Buff ids are copied under StateLock for the same reason as the chain.
                lock (_bot.StateLock) buffs = _bot.Config.BuffSkillIds.ToList();
                if (buffs.Count == 0)
                    _atkBuffPanel.Children.Add(new TextBlock { Text = "Aktif buff yok.", FontSize = 11, Foreground = MellezoTheme.TxMuted });
                foreach (var bid in buffs)
                {
                    // cap holds this row's buff id for the remove handler and the "Buff #id"
                    // fallback name.
                    uint cap = bid;
                    _bot.Db.Skills.TryGetValue(cap, out var skill);
                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var bImg = skill != null && _icons != null ? _icons.GetIcon(skill.IconPath, ItemKind.Other) : null;
                    // Buff icons use the MagicBlue frame tier; skill rows use ActiveSkill.
                    var bIconHost = MellezoIcons.MakeFramedGameIcon(bImg, MellezoFrameTier.MagicBlue, 24, "★");
                    bIconHost.Margin = new Thickness(0, 0, 7, 0);
                    row.Children.Add(bIconHost);
                    var tb = new TextBlock { Text = skill != null ? skill.DisplayName : "Buff #" + cap, FontSize = 11, Foreground = MellezoTheme.TxPrimary, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(tb, 1);
                    row.Children.Add(tb);
                    // Remove calls ToggleBuffSkill, the same call as the +Buff button in the
                    // learned list.
                    var rem = MellezoTheme.MakeButton("Kaldır", () => { _bot.ToggleBuffSkill(cap); RefreshAttackPage(); }, false, true, false, 22);
                    Grid.SetColumn(rem, 2);
                    row.Children.Add(rem);
                    _atkBuffPanel.Children.Add(row);
                }
            }

            if (_atkEmergencyPanel != null)
            {
                _atkEmergencyPanel.Children.Clear();
                // Queries the learned skills again, so the mastery chip filter does not apply
                // here. Only Buff-role skills are offered, and only the first 16 get rows.
                var defensive = _bot.GetLearnedActiveSkills().Where(s => s.Role == SkillRole.Buff).ToList();
                if (defensive.Count == 0)
                    _atkEmergencyPanel.Children.Add(new TextBlock
                    {
                        Text = "Oyuna bağlanınca öğrenilmiş savunma buffları buradan Acil Durum Buffı olarak seçilebilir.",
                        FontSize = 10.6,
                        Foreground = MellezoTheme.TxMuted,
                        TextWrapping = TextWrapping.Wrap
                    });
                foreach (var skill in defensive.Take(16))
                {
                    uint sid = skill.Id;
                    // The toggle's new value is ignored. The handler toggles the id in the bot and
                    // rebuilds, so the row's state always comes from EmergencyBuffSkillIds.
                    bool chosen = _bot.Config.EmergencyBuffSkillIds.Contains(sid);
                    _atkEmergencyPanel.Children.Add(MellezoTheme.MakeToggleRow(skill.DisplayName, chosen,
                        _ => { _bot.ToggleEmergencyBuffSkill(sid); RefreshAttackPage(); }));
                }
            }

            if (_atkLogPanel != null)
            {
                _atkLogPanel.Children.Clear();
                List<AttackLogEntry> entries;
                // Locks on the log collection itself, copies at most its first 40 entries and
                // releases the lock before any controls are built.
                lock (_bot.Mellezo.AttackLog) entries = _bot.Mellezo.AttackLog.Take(40).ToList();
                if (entries.Count == 0)
                    _atkLogPanel.Children.Add(new TextBlock { Text = "Henüz oyuncu saldırısı kaydedilmedi.", FontSize = 11, Foreground = MellezoTheme.TxMuted });
                foreach (var e in entries)
                {
                    // One line per entry, for example "[time] Name → action (location)", drawn in
                    // crimson.
                    _atkLogPanel.Children.Add(new TextBlock
                    {
                        Text = $"[{e.Time}] {e.AttackerName} → {e.Action} ({e.Location})",
                        FontSize = 10.8,
                        Foreground = MellezoTheme.BrCrimson,
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                }
            }
        }

        private FrameworkElement BuildPageMastery()
        {
            _lastMasteryRenderSig = ""; // force a real layout pass when the tab opens
            // Each sub-tab gets a builder delegate instead of a built control, so the tab contents
            // are built by MakeSubTabHost.
            return MellezoTheme.MakeSubTabHost(new[]
            {
                Tuple.Create<string, Func<UIElement>>("Mastery & Hızlı Statlar", BuildMasteryOverviewTab),
                Tuple.Create<string, Func<UIElement>>("Skill Ağacı (Tekli Öğren / +1 & Seçmeli Oto)", BuildMasterySkillTreeTab)
            });
        }

        /// <summary>
        /// Assigns _masteryRowsPanel, _masteryTotalLbl, _masterySpLbl and _masteryStatPtsLbl before
        /// calling RefreshMasteryPage, which then fills these same controls.
        /// </summary>
        private UIElement BuildMasteryOverviewTab()
        {
            var grid = new Grid();
            // Left card takes 1.12 of the spare width and the right card 0.88, with a fixed
            // 14-pixel gutter between them.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.12, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.88, GridUnitType.Star) });

            _masteryRowsPanel = new StackPanel();
            _masteryTotalLbl = new TextBlock { Text = "Toplam Mastery: 0", FontSize = 11.4, FontWeight = System.Windows.FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright };
            var masteryCard = MellezoTheme.MakeCard("Mastery Ağacı (+1 & Oto Yükseltme)", _masteryRowsPanel, _masteryTotalLbl);
            Grid.SetColumn(masteryCard, 0);
            grid.Children.Add(masteryCard);

            var statsPanel = new StackPanel();
            var pointsGrid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            pointsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pointsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _masterySpLbl = new TextBlock { Text = "SP: 0", FontSize = 12, FontWeight = System.Windows.FontWeights.Bold, Foreground = MellezoTheme.BrEmeraldBright };
            _masteryStatPtsLbl = new TextBlock { Text = "Stat Puanı: 0", FontSize = 12, FontWeight = System.Windows.FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };

            pointsGrid.Children.Add(_masterySpLbl);
            Grid.SetColumn(_masteryStatPtsLbl, 1);
            pointsGrid.Children.Add(_masteryStatPtsLbl);
            statsPanel.Children.Add(pointsGrid);

            // The toggle writes straight into Config; no rebuild is needed because nothing else on
            // this tab depends on it.
            var autoMastery = MellezoTheme.MakeToggleRow("Otomatik Mastery & Skill Yükseltme", _bot.Config.AutoMasterySkillUp, v => _bot.Config.AutoMasterySkillUp = v);
            autoMastery.Margin = new Thickness(0, 2, 0, 2);
            statsPanel.Children.Add(autoMastery);

            // The last argument is the hint text shown with the toggle.
            var autoLearnNew = MellezoTheme.MakeToggleRow("Seçili Olmayan Yeni Lv.1 Skilleri Öğren", _bot.Config.AutoLearnNewSkills, v => _bot.Config.AutoLearnNewSkills = v, "Kapalıyken sadece 'Skill Ağacı' sekmesinde Oto seçtikleriniz yükselir");
            autoLearnNew.Margin = new Thickness(0, 2, 0, 2);
            statsPanel.Children.Add(autoLearnNew);

            // Stored under the generic int key "Mastery_Gap", with a default of 0 and a range of 0
            // to 9.
            var gapRow = MellezoTheme.MakeNumericFieldRow("SP Farming Gap (Lv - Gap)", _bot.Config.GetInt("Mastery_Gap", 0), 0, 9, v => _bot.Config.SetInt("Mastery_Gap", v), "Gap");
            gapRow.Margin = new Thickness(0, 2, 0, 2);
            statsPanel.Children.Add(gapRow);

            statsPanel.Children.Add(new System.Windows.Shapes.Rectangle { Height = 1, Fill = MellezoTheme.BrBorderSubtle, Margin = new Thickness(0, 5, 0, 5) });
            statsPanel.Children.Add(new TextBlock { Text = "HIZLI STAT DAĞITIMI (STR / INT)", FontSize = 10.2, FontWeight = System.Windows.FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, Margin = new Thickness(0, 0, 0, 4) });

            // stModes and stLabels are parallel arrays, so the combo index maps directly to the
            // stored mode string.
            string[] stModes = { "off", "str", "int", "hybrid" };
            string[] stLabels = { "Kapalı (Manuel)", "Tam STR (+STR)", "Tam INT (+INT)", "Hibrit (STR : INT Oranı)" };
            // A null mode is treated as "off" and the value is lowercased first. "HYBRID" gives
            // index 3, and an unknown string gives -1, which Math.Max turns into 0 (Kapalı).
            int modeIdx = Math.Max(0, Array.IndexOf(stModes, (_bot.Config.AutoStatMode ?? "off").ToLowerInvariant()));
            statsPanel.Children.Add(MakeFieldRow("Otomatik Stat Modu", MellezoTheme.MakeCombo(stLabels, modeIdx, 175, (idx, _) =>
            {
                _bot.Config.AutoStatMode = stModes[idx];
                // Choosing off also sets both hybrid ratios to 0.
                if (stModes[idx] == "off") { _bot.Config.SetInt("Stat_HybridStr", 0); _bot.Config.SetInt("Stat_HybridInt", 0); }
            })));

            var hStr = MellezoTheme.MakeNumericFieldRow("Hibrit STR Oranı (0=Kapalı)", _bot.Config.GetInt("Stat_HybridStr", 0), 0, 10, v =>
            {
                _bot.Config.SetInt("Stat_HybridStr", v);
                // A nonzero ratio while the mode is off switches the mode to hybrid. Setting a
                // ratio back to 0 never changes the mode.
                if (v > 0 && (_bot.Config.AutoStatMode ?? "off") == "off") _bot.Config.AutoStatMode = "hybrid";
            }, "STR");
            hStr.Margin = new Thickness(0, 2, 0, 2);
            statsPanel.Children.Add(hStr);

            var hInt = MellezoTheme.MakeNumericFieldRow("Hibrit INT Oranı", _bot.Config.GetInt("Stat_HybridInt", 0), 0, 10, v =>
            {
                _bot.Config.SetInt("Stat_HybridInt", v);
                // Same rule as the STR ratio: any nonzero INT ratio turns an "off" mode into
                // "hybrid".
                if (v > 0 && (_bot.Config.AutoStatMode ?? "off") == "off") _bot.Config.AutoStatMode = "hybrid";
            }, "INT");
            hInt.Margin = new Thickness(0, 2, 0, 2);
            statsPanel.Children.Add(hInt);

            var statUpRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The bool picks the stat: false sends a STR point and true (next line) sends an INT
            // point.
            statUpRow.Children.Add(WrapBtn(MellezoTheme.MakeButton("+1 STR Ver", () => _bot.SendStatPointUp(false), false, false, true, 28)));
            statUpRow.Children.Add(WrapBtn(MellezoTheme.MakeButton("+1 INT Ver", () => _bot.SendStatPointUp(true), true, false, false, 28)));
            statsPanel.Children.Add(statUpRow);

            var statsCard = MellezoTheme.MakeCard("Otomatik Mastery, SP Gap & Statlar", statsPanel);
            Grid.SetColumn(statsCard, 2);
            grid.Children.Add(statsCard);

            // The new controls start empty, so the signature is cleared again just before the
            // first fill to keep RefreshMasteryPage from treating them as already rendered.
            _lastMasteryRenderSig = "";
            RefreshMasteryPage();
            return grid;
        }
    }
}
