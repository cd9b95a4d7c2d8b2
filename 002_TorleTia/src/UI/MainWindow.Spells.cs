/*
 * Builds and refreshes the mastery page: a row per mastery with its level, next-upgrade SP cost, a
 * +1 button and an auto toggle, plus tab buttons and a searchable list of the selected mastery's
 * skill groups. RefreshMasteryPage does all of the rendering and is the single re-entry point:
 * every click handler, the search box and the tab builder call it after clearing
 * _lastMasteryRenderSig, which is otherwise compared against a signature of the state so that
 * unchanged state skips the rebuild. Game data comes from _bot.State, _bot.Db and _bot.Config;
 * upgrades and learning go through _bot.SkillUp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using TorleTia.Core;

namespace TorleTia.UI
{
    /// <summary>
    /// Mastery page: per-mastery level/SP rows, auto checkboxes, and the skill tree of the currently
    /// selected mastery, where each skill group exposes its own auto-learn toggle.
    /// </summary>
    public sealed partial class MainWindow
    {
        #region Mastery Page (Upgrades)

        /// <summary>
        /// Creates the tab strip, the skill-tree panel and the search box, wraps them in a themed
        /// card, then forces one render; the tree stays empty on that render if _masteryRowsPanel
        /// has not been created yet, because RefreshMasteryPage returns immediately without it.
        /// </summary>
        private UIElement BuildMasterySkillTreeTab()
        {
            var host = new StackPanel();

            _masteryTreeTabsPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            host.Children.Add(_masteryTreeTabsPanel);

            _masterySkillTreePanel = new StackPanel();
            host.Children.Add(_masterySkillTreePanel);

            // Any edit of the search text clears the cached signature and re-renders, so filtering
            // applies while typing.
            _masterySkillSearchBox = MellezoTheme.MakeInput("", 200, delegate(string _)
            {
                _lastMasteryRenderSig = "";
                RefreshMasteryPage();
            });
            _masterySkillSearchBox.ToolTip = "Skill adında ara...";
            var searchPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            searchPanel.Children.Add(new TextBlock
            {
                Text = "Skill Ara: ",
                FontSize = 11.0,
                Foreground = MellezoTheme.TxSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            searchPanel.Children.Add(_masterySkillSearchBox);

            var card = MellezoTheme.MakeCard("Skill Ağacı — Tek Tıkla Öğren / +1 & Seçmeli Oto-Yükseltme", host, extra: searchPanel);
            _lastMasteryRenderSig = "";
            RefreshMasteryPage();
            return card;
        }

        private void RefreshMasteryPage()
        {
            // The rows panel gates the whole render: without it neither the tabs nor the tree are
            // rebuilt.
            if (_masteryRowsPanel == null) return;

            // Two mutually-exclusive mastery trees: a character belongs either to the CH or to the EU
            // lineage and never to both. Only the masteries of the logged-in character's lineage are listed.
            var chBranches = new[] {
                Tuple.Create<uint, string, string>(257, "Bicheon", "Bicheon (CH · Kılıç & Pala)"),
                Tuple.Create<uint, string, string>(258, "Heuksal", "Heuksal (CH · Mızrak & Glaive)"),
                Tuple.Create<uint, string, string>(259, "Pacheon", "Pacheon (CH · Yay)"),
                Tuple.Create<uint, string, string>(273, "Cold",    "Cold (CH · Buz)"),
                Tuple.Create<uint, string, string>(274, "Lightning","Lightning (CH · Şimşek)"),
                Tuple.Create<uint, string, string>(275, "Fire",    "Fire (CH · Ateş)"),
                Tuple.Create<uint, string, string>(276, "Force",   "Force (CH · Şifa & Diriltme)")
            };
            var euBranches = new[] {
                Tuple.Create<uint, string, string>(513, "Warrior", "Warrior (EU · 2H / Dual / 1H)"),
                Tuple.Create<uint, string, string>(514, "Wizard",  "Wizard (EU · Staff AoE)"),
                Tuple.Create<uint, string, string>(515, "Rogue",   "Rogue (EU · Crossbow / Dagger)"),
                Tuple.Create<uint, string, string>(516, "Warlock", "Warlock (EU · Lanet / Debuff)"),
                Tuple.Create<uint, string, string>(517, "Bard",    "Bard (EU · Hız / Mana / Noise)"),
                Tuple.Create<uint, string, string>(518, "Cleric",  "Cleric (EU · Şifa / Buff / Diriltme)")
            };
            // When logged out, default to the CH tree; once a character is in game we show exactly
            // theirs — CH characters see only the CH tree, EU characters only the EU tree.
            var visible = !_bot.State.InGame ? chBranches
                        : (_bot.State.IsEuropean ? euBranches : chBranches);

            // Keeps the selection valid when the visible lineage changes, e.g. an EU id left
            // selected while logged out falls back to the first CH entry, 257.
            if (!visible.Any(x => x.Item1 == _selectedSkillTreeMasteryId))
                _selectedSkillTreeMasteryId = visible[0].Item1;

            // The cap is floored at 80, so a detected cap of 0 still gives capLv 80.
            int capLv = Math.Max(80, _bot.Db.DetectedCapLevel);
            // EU total is twice the cap but at most 240 (cap 100 gives 200, cap 130 gives 240); CH
            // steps by cap: 120 or more gives 360, 110 to 119 gives 330, anything lower gives 300.
            int maxTotal = _bot.State.IsEuropean ? Math.Min(240, capLv * 2) : capLv >= 120 ? 360 : capLv >= 110 ? 330 : 300;
            // The server's authoritative total-mastery ceiling: never allow more than it permits, or the
            // spend panel predicts gains the server drops.
            if (_bot.SkillUp.ObservedServerMasteryCap > 0)
                maxTotal = Math.Min(maxTotal, _bot.SkillUp.ObservedServerMasteryCap);

            // The search box may not exist yet and its Text may be null; both cases become an
            // empty filter that shows every group.
            var searchText = _masterySkillSearchBox != null ? _masterySkillSearchBox.Text : "";
            if (searchText == null) searchText = "";

            var levels = new Dictionary<uint, byte>();
            HashSet<uint> learnedSnap;

            // Mastery levels and the learned-skill set are copied under StateLock so the rest of
            // the render works on a stable snapshot; a mastery missing from State.Masteries counts
            // as level 0.
            lock (_bot.StateLock)
            {
                foreach (var m in visible) levels[m.Item1] = _bot.State.Masteries.TryGetValue(m.Item1, out var lv) ? lv : (byte)0;
                learnedSnap = new HashSet<uint>(_bot.State.LearnedSkills);
            }

            // The persisted auto-group list is part of the signature, so toggling a group's auto
            // flag always changes it.
            string selectedSnapshot = _bot.Config.GetStr("AutoSkillGroups", "");
            // The signature joins everything the page displays or uses to enable buttons: lineage,
            // level, SP, stat points, selection, search text, each visible mastery level, the
            // learned set as count plus id sum, and the auto lists. A +1 or learn click therefore
            // redraws on a later refresh once the resulting level, SP or learned set shows up
            // here.
            string renderSig = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}",
                _bot.State.InGame,
                _bot.State.IsEuropean,
                _bot.State.Level,
                _bot.State.SkillPoints,
                _bot.State.StatPoints,
                _selectedSkillTreeMasteryId,
                searchText.Trim(),
                string.Join(",", levels.Select(kv => kv.Key + ":" + kv.Value)),
                learnedSnap.Count + ":" + learnedSnap.Sum(x => unchecked((long)x)),
                string.Join(",", _bot.Config.AutoMasteryIds) + "#" + selectedSnapshot);

            if (renderSig == _lastMasteryRenderSig) return; // unchanged since the last render
            _lastMasteryRenderSig = renderSig;

            int total = 0;
            _masteryRowsPanel.Children.Clear();
            foreach (var m in visible)
            {
                uint mid = m.Item1;
                byte lv = levels[m.Item1];
                total += lv;
                bool mAuto = _bot.Config.AutoMasteryIds.Contains(m.Item1);
                bool isTreeSel = m.Item1 == _selectedSkillTreeMasteryId;
                // The next-upgrade cost is looked up only below the cap; at the cap it is 0 and
                // the label shows MAX instead.
                var nextCost = lv < capLv ? _bot.Db.GetMasterySpCostForUpgrade(lv) : 0;

                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(116) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameLbl = new TextBlock
                {
                    Text = (isTreeSel ? "▸ " : "") + m.Item3,
                    FontSize = 11.6,
                    FontWeight = isTreeSel ? FontWeights.Bold : FontWeights.SemiBold,
                    Foreground = isTreeSel ? MellezoTheme.BrGoldBright : MellezoTheme.TxPrimary,
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand
                };
                // mid is declared inside the loop, so each handler captures its own mastery id;
                // clicking the name selects that tree, calls InspectSilkroadSkillGroup for it and
                // forces a redraw.
                nameLbl.MouseLeftButtonUp += delegate
                {
                    _selectedSkillTreeMasteryId = mid;
                    _bot.SkillUp.InspectSilkroadSkillGroup(mid);
                    _lastMasteryRenderSig = "";
                    RefreshMasteryPage();
                };
                row.Children.Add(nameLbl);

                var lvLbl = new TextBlock
                {
                    Text = lv < capLv ? string.Format("Lv.{0} ({1} SP)", lv, nextCost) : "Lv." + lv + " MAX",
                    FontSize = 10.8,
                    FontWeight = FontWeights.Bold,
                    Foreground = MellezoTheme.BrGoldBright,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(lvLbl, 1);
                row.Children.Add(lvLbl);

                // +1 is enabled only in game, below the level cap, below the character level and
                // with SP at least the next cost; the task returned by UpgradeMasteryAsync is
                // discarded.
                var btnPlus = MellezoTheme.MakeButton("+1", delegate { _ = _bot.SkillUp.UpgradeMasteryAsync(mid); }, enabled: _bot.State.InGame && lv < capLv && lv < _bot.State.Level && _bot.State.SkillPoints >= nextCost, height: 24);
                btnPlus.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(btnPlus, 2);
                row.Children.Add(btnPlus);

                // The auto toggle flips the id in the config list and forces a redraw so the
                // checkbox and signature agree.
                var togAuto = MellezoTheme.MakeToggleRow("Oto", mAuto, delegate { _bot.Config.ToggleAutoMasteryId(mid); _lastMasteryRenderSig = ""; RefreshMasteryPage(); });
                Grid.SetColumn(togAuto, 3);
                row.Children.Add(togAuto);

                _masteryRowsPanel.Children.Add(row);
            }

            // total is the sum of the visible lineage's levels only, shown against the ceiling
            // computed above.
            if (_masteryTotalLbl != null)
                _masteryTotalLbl.Text = string.Format("Toplam Mastery ({0}): {1} / {2}", _bot.State.IsEuropean ? "EU" : "CH", total, maxTotal);
            if (_masterySpLbl != null) _masterySpLbl.Text = "SP: " + _bot.State.SkillPoints.ToString("N0");
            // Stat points: server-authoritative pool.
            if (_masteryStatPtsLbl != null) _masteryStatPtsLbl.Text = "Stat Puanı: " + _bot.State.StatPoints;

            // ── Tab Header Column ────────────────────────────────────────
            if (_masteryTreeTabsPanel != null)
            {
                // Tabs are rebuilt on every render so the active style and each tab's level label
                // follow the current selection and levels.
                _masteryTreeTabsPanel.Children.Clear();
                foreach (var m in visible)
                {
                    uint mid = m.Item1;
                    bool isActive = (mid == _selectedSkillTreeMasteryId);
                    var btnTab = MellezoTheme.MakeButton(m.Item2 + " (Lv." + levels[m.Item1] + ")", delegate
                    {
                        _selectedSkillTreeMasteryId = mid;
                        _bot.SkillUp.InspectSilkroadSkillGroup(mid);
                        _lastMasteryRenderSig = "";
                        RefreshMasteryPage();
                    }, active: isActive, height: 26);
                    _masteryTreeTabsPanel.Children.Add(WrapBtn(btnTab));
                }
            }

            // ── Skill Tree Entries for the Active Tab ──────────────────────
            if (_masterySkillTreePanel != null)
            {
                _masterySkillTreePanel.Children.Clear();
                // The selected mastery is always among the visible ones after the fallback above;
                // the 0 default only guards the lookup.
                byte curMasteryLv = levels.ContainsKey(_selectedSkillTreeMasteryId) ? levels[_selectedSkillTreeMasteryId] : (byte)0;
                var selectedGroups = _bot.SkillUp.GetSelectedAutoSkillGroups();

                // Skills of the selected mastery, grouped into rank chains and filtered by the search text.
                string filterLow = searchText.Trim().ToLowerInvariant();
                // Groups skills by Group case-insensitively, orders each group by rank Level,
                // keeps a group if any rank's display or raw name contains the lowercased search
                // text, then orders groups by their lowest required mastery level with the first
                // rank's Id as tie-break. Searching "fire" shows the whole chain of any group with
                // one matching rank.
                var chain = _bot.Db.Skills.Values.Where(s => s.MasteryId == _selectedSkillTreeMasteryId)
                    .GroupBy(s => s.Group, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderBy(x => x.Level).ToList())
                    .Where(l => l.Count > 0 && (string.IsNullOrEmpty(filterLow) ||
                        l.Any(s => (s.DisplayName != null && s.DisplayName.ToLowerInvariant().Contains(filterLow)) ||
                                   (s.RawName != null && s.RawName.ToLowerInvariant().Contains(filterLow)))))
                    .OrderBy(l => l.Min(x => x.ReqMasteryLvl))
                    .ThenBy(l => l[0].Id)
                    .ToList();

                // An empty chain covers both a mastery with no skills in Db and a search that
                // matches nothing.
                if (chain.Count == 0)
                {
                    _masterySkillTreePanel.Children.Add(new TextBlock { Text = "Bu mastery için görüntülenecek skill bulunamadı.", FontSize = 11.2, Foreground = MellezoTheme.TxMuted, Margin = new Thickness(4) });
                }
                else
                {
                    foreach (var group in chain)
                    {
                        // Because ranks are ordered by Level, LastOrDefault gives the highest
                        // learned rank. For ranks 1, 2, 3 with 1 and 2 learned, lvlLearned is 2
                        // and nextToBuy is rank 3; with all three learned nextToBuy is null and
                        // the row shows MAX.
                        var curLearned = group.LastOrDefault(x => learnedSnap.Contains(x.Id));
                        int lvlLearned = curLearned != null ? curLearned.Level : 0;
                        int maxRankLevel = group[group.Count - 1].Level;

                        var nextToBuy = curLearned == null ? group[0] : group.FirstOrDefault(x => x.Level > lvlLearned);
                        // The learned rank, or the first rank if none is learned, supplies the
                        // icon, name, role and group key.
                        var representative = curLearned ?? group[0];
                        var grpKey = representative.Group;

                        bool isGroupAuto = selectedGroups.Contains(grpKey);
                        bool isReady = true;
                        // The prerequisite check runs only when the next rank names a required
                        // skill, and it runs inside StateLock; otherwise the rank counts as ready.
                        if (nextToBuy != null && nextToBuy.ReqLearnSkill1 != 0)
                        {
                            lock (_bot.StateLock)
                                isReady = _bot.SkillUp.IsPrerequisiteMetLocked(nextToBuy);
                        }

                        // Learnable now needs a next rank, being in game, enough level in this
                        // mastery, enough SP and a met prerequisite. A ReqLearnSp of zero or less
                        // counts as free and short-circuits before the uint cast.
                        bool canLearnNow = nextToBuy != null && _bot.State.InGame &&
                                           curMasteryLv >= nextToBuy.ReqMasteryLvl &&
                                           (nextToBuy.ReqLearnSp <= 0 || _bot.State.SkillPoints >= (uint)nextToBuy.ReqLearnSp) &&
                                           isReady;

                        var treeRow = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                        treeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        treeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        treeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        treeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                        // With no icon provider the image is null; the frame is yellow once any
                        // rank is learned and grey otherwise.
                        var iconImg = _icons != null ? _icons.GetIcon(representative.IconPath, ItemKind.Other) : null;
                        var iconBox = MellezoIcons.MakeFramedGameIcon(iconImg, lvlLearned > 0 ? MellezoFrameTier.Yellow : MellezoFrameTier.Grey, 28, "★");
                        iconBox.Margin = new Thickness(0, 0, 10, 0);
                        treeRow.Children.Add(iconBox);

                        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                        // Passive skills are labelled as such whatever their Role; active ones are
                        // Imbue, Buff, or attack for every other role.
                        var roleLabel = representative.IsActive ? (representative.Role == SkillRole.Imbue ? "Imbue" : (representative.Role == SkillRole.Buff ? "Buff" : "Saldırı")) : "Pasif";
                        textStack.Children.Add(new TextBlock
                        {
                            Text = string.Format("{0}  [{1}]  —  {2}", representative.RawName ?? representative.DisplayName, roleLabel, lvlLearned > 0 ? "Lv." + lvlLearned + " / " + maxRankLevel : "Öğrenilmedi"),
                            FontSize = 11.4,
                            FontWeight = lvlLearned > 0 ? FontWeights.Bold : FontWeights.SemiBold,
                            Foreground = lvlLearned > 0 ? MellezoTheme.TxPrimary : MellezoTheme.TxSecondary,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        });
                        // The detail line shows the next rank's level, mastery requirement and
                        // cost, with negative costs shown as 0, plus a note when the prerequisite
                        // is unmet.
                        string feasLine;
                        if (nextToBuy != null)
                        {
                            feasLine = string.Format("Sonraki: Lv.{0} · Gereken Mastery: {1} · Maliyet: {2:N0} SP{3}",
                                nextToBuy.Level, nextToBuy.ReqMasteryLvl, Math.Max(0, nextToBuy.ReqLearnSp), isReady ? "" : " · (Ön-koşul skill gerekli)");
                        }
                        else
                        {
                            feasLine = "Maksimum seviyede (MAX)";
                        }
                        // Colour signals state: gold at max, green when learnable now, muted
                        // otherwise.
                        textStack.Children.Add(new TextBlock
                        {
                            Text = feasLine,
                            FontSize = 10.0,
                            Foreground = (nextToBuy == null) ? MellezoTheme.BrGoldBright : (canLearnNow ? MellezoTheme.BrEmeraldBright : MellezoTheme.TxMuted)
                        });
                        Grid.SetColumn(textStack, 1);
                        treeRow.Children.Add(textStack);

                        // The learn button targets the exact next rank's Id captured for this row,
                        // so a redraw is what moves it on to the following rank.
                        if (nextToBuy != null)
                        {
                            var btnLearn = MellezoTheme.MakeButton(lvlLearned == 0 ? "Öğren" : "+1", delegate
                            {
                                _ = _bot.SkillUp.LearnSkillAsync(nextToBuy.Id);
                            }, enabled: canLearnNow, height: 25);
                            btnLearn.Margin = new Thickness(8, 0, 10, 0);
                            Grid.SetColumn(btnLearn, 2);
                            treeRow.Children.Add(btnLearn);
                        }
                        else
                        {
                            // A maxed group gets a badge in the button column instead of a button,
                            // keeping the column layout.
                            var maxBadge = MellezoTheme.MakeBadge("MAX", MellezoTheme.BrGoldMid, MellezoTheme.Solid("#241D11"), MellezoTheme.BrGoldBright);
                            maxBadge.Margin = new Thickness(8, 0, 10, 0);
                            Grid.SetColumn(maxBadge, 2);
                            treeRow.Children.Add(maxBadge);
                        }

                        // Selective auto-upgrade: this group joins/leaves the persisted auto-learn list.
                        var togAutoGrp = MellezoTheme.MakeToggleRow("Oto", isGroupAuto, delegate
                        {
                            // The group key is toggled in the auto-learn list and the page is
                            // redrawn so the checkbox matches.
                            _bot.SkillUp.ToggleSkillUpGroup(grpKey);
                            _lastMasteryRenderSig = "";
                            RefreshMasteryPage();
                        });
                        Grid.SetColumn(togAutoGrp, 3);
                        treeRow.Children.Add(togAutoGrp);

                        var treeCard = new Border
                        {
                            Background = MellezoTheme.BgCardAlt,
                            BorderBrush = MellezoTheme.BrBorderSubtle,
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(10, 6, 10, 6),
                            Margin = new Thickness(0, 0, 0, 5),
                            Child = treeRow
                        };
                        _masterySkillTreePanel.Children.Add(treeCard);
                    }
                }
            }
        }
        #endregion

        #region Functional Pages Builders

        /// <summary>
        /// Hosts the training-area sub-tabs; each entry pairs a tab title with its builder method,
        /// passed as a delegate rather than called here.
        /// </summary>
        private FrameworkElement BuildPageTrainingArea()
        {
            return MellezoTheme.MakeSubTabHost(
                Tuple.Create<string, Func<UIElement>>("Alanlar & Çoklu Slot", BuildAreaMainTab),
                Tuple.Create<string, Func<UIElement>>("Seviye Koşulları", BuildAreaLevelTab),
                Tuple.Create<string, Func<UIElement>>("NavMesh & Çarpışma", BuildAreaNavMeshTab),
                Tuple.Create<string, Func<UIElement>>("Alan Ayarları", BuildAreaSettingsTab),
                Tuple.Create<string, Func<UIElement>>("Rota Scripti & Komutlar", BuildAreaScriptTab));
        }

        #endregion
    }
}
