/*
 * Builds the main window's town-routine and item-filter pages as WPF element trees in code. The
 * town tab creates five step tiles and stores them in _townSteps and a status label in
 * _townStatusLbl. RefreshTownPage later recolours those tiles by mapping the town loop's current
 * phase to one of them. Numeric rows, toggles and custom-purchase rows write straight into bot
 * config or entry objects through their callbacks. On the items tab, the search box, selection
 * buttons and bulk-flag buttons change shared state (_pfQuery, _pfSelectedIds, _pfLimit), and each
 * then calls RebuildPickFilterRows to redraw the list from _pfAllMatched and _pfCurrentList.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using TorleTia.Core;

namespace TorleTia.UI
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Assigns _townStatusLbl and every _townSteps slot, which RefreshTownPage needs, and then
        /// calls RefreshTownPage at the end so the first render already shows the loop's current
        /// phase.
        /// </summary>
        private UIElement BuildTownShopTab()
        {
            var p = new StackPanel();

            _townStatusLbl = new TextBlock { Text = "Durum: Beklemede", FontSize = 11.2, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrJadeBright, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };

            var stepsCard = new StackPanel();
            var sp = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5 };
            // The tile index here is the step value that RefreshTownPage computes (0 to 4), so
            // reordering these labels means changing that mapping too.
            string[] steps = { "1. Return", "2. İksirci", "3. Demirci", "4. Ahır", "5. Depo" };
            for (int i = 0; i < 5; i++)
            {
                // Every tile except the last gets a right margin of 6, so gaps appear only between
                // tiles and never after the fifth.
                var b = new Border { Background = MellezoTheme.BgCardAlt, BorderBrush = MellezoTheme.BrBorderSubtle, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 5, 6, 5), Margin = new Thickness(0, 0, i < 4 ? 6 : 0, 0), Child = new TextBlock { Text = steps[i], FontSize = 10.6, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, HorizontalAlignment = HorizontalAlignment.Center } };
                // _townSteps must hold at least five slots, and rebuilding the tab replaces the
                // stored borders with the new ones.
                _townSteps[i] = b;
                sp.Children.Add(b);
            }
            stepsCard.Children.Add(sp);

            var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                // Starting goes through the bot, the second button begins the town routine
                // directly on TownLoop, and cancelling passes a reason string to Abort.
                buttons.Children.Add(WrapBtn(MellezoTheme.MakeButton("▶ Şehir Döngüsünü Başlat", () => _bot.StartManualTownLoop(), primary: true, height: 26)));
                buttons.Children.Add(WrapBtn(MellezoTheme.MakeButton("Şimdi Alışveriş Yap (Şehirde)", () => _bot.TownLoop.BeginTownRoutine(), false, false, true, 26)));
                buttons.Children.Add(WrapBtn(MellezoTheme.MakeButton("■ Döngüyü İptal Et", () => _bot.TownLoop.Abort("Kullanıcı iptal etti"), danger: true, height: 26)));
            buttons.Children.Add(WrapBtn(MellezoTheme.MakeUtilityButton("🎒 Eşya Filtresi →", () => NavigateToPage("pickfilter"), 26)));
            buttons.Children.Add(WrapBtn(MellezoTheme.MakeUtilityButton("📦 Envanter →", () => NavigateToPage("inventory"), 26)));
            stepsCard.Children.Add(buttons);

            p.Children.Add(MellezoTheme.MakeCard("5 Aşamalı Otomatik Şehir Döngüsü", stepsCard, _townStatusLbl));

            // Side by side Auto-buy & Custom purchases
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.95, GridUnitType.Star) });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var buyCol = new StackPanel();
            string[] tierNames = { "Seviyeye Göre Otomatik", "Small", "Medium", "Large", "X-Large", "Max (Lv.80)" };
            // The combo index is the config tier plus one, so a stored -1 selects the automatic
            // entry at index 0. For example, TownPotTier 2 gives index 3 ("Large"), and the clamp
            // turns out-of-range values such as 9 into 5 and -4 into 0. The callback on the next
            // line subtracts one again, so index 0 is stored as -1.
            int tIdx = Math.Max(0, Math.Min(5, _bot.Config.TownPotTier + 1));
            buyCol.Children.Add(MakeFieldRow("İksir Boyutu (Pot Tier)", MellezoTheme.MakeCombo(tierNames, tIdx, 185, (idx, _) => { _bot.Config.TownPotTier = idx - 1; })));
            // Each target row is given its own minimum and maximum (0 to 2000 here) and writes the
            // new value through its setter lambda into the matching config property.
            buyCol.Children.Add(MellezoTheme.MakeNumericFieldRow("HP İksiri Hedef Stok", _bot.Config.TownBuyHpTarget, 0, 2000, v => _bot.Config.TownBuyHpTarget = v, "adet"));
            buyCol.Children.Add(MellezoTheme.MakeNumericFieldRow("MP İksiri Hedef Stok", _bot.Config.TownBuyMpTarget, 0, 2000, v => _bot.Config.TownBuyMpTarget = v, "adet"));
            buyCol.Children.Add(MellezoTheme.MakeNumericFieldRow("Universal Pill Hedef Stok", _bot.Config.TownBuyPillTarget, 0, 1000, v => _bot.Config.TownBuyPillTarget = v, "adet"));
            buyCol.Children.Add(MellezoTheme.MakeNumericFieldRow("Ok / Bolt Hedef Stok", _bot.Config.TownBuyArrowTarget, 0, 5000, v => _bot.Config.TownBuyArrowTarget = v, "adet"));
            buyCol.Children.Add(MellezoTheme.MakeNumericFieldRow("Return Scroll Hedef Stok", _bot.Config.TownBuyReturnTarget, 0, 200, v => _bot.Config.TownBuyReturnTarget = v, "adet"));
            buyCol.Children.Add(MellezoTheme.MakeNumericFieldRow("Speed Drug Hedef Stok", _bot.Config.TownBuySpeedDrugTarget, 0, 100, v => _bot.Config.TownBuySpeedDrugTarget = v, "adet"));
            buyCol.Children.Add(MellezoTheme.MakeNumericFieldRow("At / Binek Scroll Hedef Stok", _bot.Config.TownBuyHorseTarget, 0, 50, v => _bot.Config.TownBuyHorseTarget = v, "adet"));
            buyCol.Children.Add(MellezoTheme.MakeNumericFieldRow("Pet HP İksiri Hedef Stok", _bot.Config.TownBuyPetHpTarget, 0, 1000, v => _bot.Config.TownBuyPetHpTarget = v, "adet"));
            buyCol.Children.Add(MellezoTheme.MakeNumericFieldRow("Pet HGP İksiri Hedef Stok", _bot.Config.TownBuyPetHgpTarget, 0, 500, v => _bot.Config.TownBuyPetHgpTarget = v, "adet"));

            var buyCard = MellezoTheme.MakeCard("3 Şehir Otomatik Alışveriş Hedefleri", buyCol);
            Grid.SetColumn(buyCard, 0);
            row.Children.Add(buyCard);

            var customCol = new StackPanel();
            // One row is built for each custom town-buy entry when the tab is built, so entries
            // added afterwards appear only after the tab is rebuilt.
            foreach (var customBuy in _bot.Mellezo.CustomTownBuys)
            {
                // This local copy is the object the quantity and toggle callbacks of this row
                // capture and mutate.
                var capEntry = customBuy;
                // When RefObjId is not in the item database, entry stays null and the icon falls
                // back to the placeholder below.
                _bot.Db.Items.TryGetValue(capEntry.RefObjId, out var entry);
                var r = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // A real icon is requested only when both the database entry and _icons exist.
                // Otherwise null is passed and the framed icon uses the "★" fallback.
                var icon = MellezoIcons.MakeFramedGameIcon(entry != null && _icons != null ? _icons.GetIcon(entry.IconPath, entry.Kind) : null, MellezoFrameTier.Normal, 24, "★");
                icon.Margin = new Thickness(0, 0, 8, 0);
                r.Children.Add(icon);

                var lab = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                lab.Children.Add(new TextBlock { Text = capEntry.ItemName, FontSize = 11.2, Foreground = MellezoTheme.TxPrimary, TextTrimming = TextTrimming.CharacterEllipsis });
                lab.Children.Add(new TextBlock { Text = "NPC: " + capEntry.NpcKind, FontSize = 9.4, Foreground = MellezoTheme.TxMuted });
                Grid.SetColumn(lab, 1);
                r.Children.Add(lab);

                var ctrl = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                ctrl.Children.Add(MellezoTheme.MakeInput(capEntry.TargetQuantity.ToString(), 58, s =>
                {
                    // Text that does not parse is ignored and the previous quantity is kept, while
                    // negative numbers are clamped to zero. For example, "-5" stores 0 and "abc"
                    // changes nothing.
                    if (int.TryParse(s, out int q)) capEntry.TargetQuantity = Math.Max(0, q);
                }));
                // An empty label leaves only the switch, which writes straight into the entry's
                // Enabled flag.
                var toggle = MellezoTheme.MakeToggleRow("", capEntry.Enabled, v => capEntry.Enabled = v);
                toggle.Margin = new Thickness(6, 0, 0, 0);
                ctrl.Children.Add(toggle);
                Grid.SetColumn(ctrl, 2);
                r.Children.Add(ctrl);

                customCol.Children.Add(r);
            }

            // The scroll viewer caps the custom list at a height of 360 and shows a scrollbar only
            // when the rows overflow.
            var custScroll = new ScrollViewer { MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = customCol };
            var customCard = MellezoTheme.MakeCard("Özel NPC Satın Alma Listesi", custScroll);
            Grid.SetColumn(customCard, 2);
            row.Children.Add(customCard);

            // Narrow layout adaptation
            row.SizeChanged += (_, __) =>
            {
                // Narrow means a width strictly between 40 and 600, so widths of 40 or less keep
                // the wide layout. For example, 550 is narrow and 800 is wide.
                bool narrow = row.ActualWidth > 40 && row.ActualWidth < 600;
                // In narrow mode the gap column and the right column both collapse to zero, so the
                // star column 0 takes the whole width.
                row.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 10);
                row.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : new GridLength(0.95, GridUnitType.Star);
                // Only the custom card moves, into the second Auto row defined earlier, stacking
                // under the buy card, which always stays at row 0, column 0. Switching back
                // restores column 2 and the 0.95 star width.
                Grid.SetRow(customCard, narrow ? 1 : 0);
                Grid.SetColumn(customCard, narrow ? 0 : 2);
            };

            p.Children.Add(row);
            RefreshTownPage();
            return p;
        }

        /// <summary>
        /// Does nothing until the town tab has created _townStatusLbl. Otherwise it rewrites the
        /// status text and highlights at most one step tile.
        /// </summary>
        private void RefreshTownPage()
        {
            if (_townStatusLbl == null) return;
            var ph = _bot.TownLoop.Phase;
            _townStatusLbl.Text = _bot.TownLoop.IsActive ? "Aktif · " + _bot.TownLoop.StatusLabel : "Beklemede";
            // Phases not named in the chain below leave step at -1, so no tile is highlighted. The
            // grocery phases (WalkToGrocery, BuyReturnScrolls) count as step 2 together with the
            // blacksmith phases.
            int step = -1;
            if (ph == TownLoopPhase.ReturningToTown) step = 0;
            else if (ph == TownLoopPhase.WalkToPotionNpc || ph == TownLoopPhase.BuyPotions) step = 1;
            else if (ph == TownLoopPhase.WalkToBlacksmith || ph == TownLoopPhase.RepairAndSellAndArrows || ph == TownLoopPhase.WalkToGrocery || ph == TownLoopPhase.BuyReturnScrolls) step = 2;
            else if (ph == TownLoopPhase.WalkToStable || ph == TownLoopPhase.BuyStableSupplies) step = 3;
            else if (ph == TownLoopPhase.WalkToWarehouse || ph == TownLoopPhase.DepositValuables) step = 4;

            for (int i = 0; i < 5; i++)
            {
                // Slots that were never filled are skipped rather than dereferenced.
                if (_townSteps[i] == null) continue;
                bool active = i == step;
                // Every tile is reset on each call, so a tile highlighted for an earlier phase
                // loses its colours when the step moves on.
                _townSteps[i].BorderBrush = active ? MellezoTheme.BrJadeBright : MellezoTheme.BrBorderSubtle;
                _townSteps[i].Background = active ? MellezoTheme.Solid("#122628") : MellezoTheme.BgCardAlt;
            }
        }

        /// <summary>
        /// Each toggle starts from the current config value and writes changes back. The
        /// string-keyed settings default to true when absent, except the quest keys.
        /// </summary>
        private UIElement BuildTownOptionsTab()
        {
            var stack = new StackPanel();
            stack.Children.Add(MellezoTheme.MakeToggleRow("Demircide Otomatik Tamir & Çöp Eşya Satışı", _bot.Config.GetBool("Town_RepairAndSell", true), v => _bot.Config.SetBool("Town_RepairAndSell", v)));
            stack.Children.Add(MellezoTheme.MakeToggleRow("Depoda Değerli / SOX Eşyaları Otomatik Depola", _bot.Config.GetBool("Town_DepositStorage", true), v => _bot.Config.SetBool("Town_DepositStorage", v)));
            stack.Children.Add(MellezoTheme.MakeToggleRow("Şehirde Rondo ile Otomatik Ekipman Parçala", _bot.Config.AutoDismantleInTown, v => _bot.Config.AutoDismantleInTown = v));
            stack.Children.Add(MellezoTheme.MakeToggleRow("Şehre Gelince Çanta & Pet Envanterini Sırala", _bot.Config.GetBool("Town_SortInventory", true), v => _bot.Config.SetBool("Town_SortInventory", v)));
            stack.Children.Add(MellezoTheme.MakeToggleRow("Reverse Return Scroll ile Slota Anında Dön", _bot.Config.UseReverseReturnToSpot, v => _bot.Config.UseReverseReturnToSpot = v));
            stack.Children.Add(MellezoTheme.MakeToggleRow("Şehre Döndükten Sonra Botu Durdur", _bot.Config.StopAfterTownReturn, v => _bot.Config.StopAfterTownReturn = v));
            // The switch shows as on if either quest key is true, and any change writes the same
            // value to both keys, so they agree after the first toggle.
            stack.Children.Add(MellezoTheme.MakeToggleRow("Şehirdeki Görevleri Otomatik Teslim Et (NavMesh)", _bot.Config.GetBool("Town_TurnInQuests", false) || _bot.Config.GetBool("Quest_AutoTurnIn", false), v => { _bot.Config.SetBool("Town_TurnInQuests", v); _bot.Config.SetBool("Quest_AutoTurnIn", v); }));
            return MellezoTheme.MakeCard("Şehir Döngüsü Seçenekleri", stack);
        }

        // ---- Item Filter -------------------------------------------------------

        private FrameworkElement BuildPagePickFilter()
        {
            // Each sub-tab is given as a title paired with the method that builds its content.
            return MellezoTheme.MakeSubTabHost(
                Tuple.Create<string, Func<UIElement>>("Eşyalar (Toplu İşlem)", BuildPickFilterItemsTab),
                Tuple.Create<string, Func<UIElement>>("Toplama Seçenekleri", BuildPickFilterOptionsTab),
                Tuple.Create<string, Func<UIElement>>("Altın Depolama", BuildPickFilterGoldTab),
                Tuple.Create<string, Func<UIElement>>("Parçalama Kuralları", BuildPickFilterDismantleTab));
        }

        /// <summary>
        /// Assigns _pfCatChipsPanel, _pfSelCountLbl and _pfListPanel before the first
        /// RebuildPickFilterRows call at the end of this method, so these fields must be set by
        /// then.
        /// </summary>
        private UIElement BuildPickFilterItemsTab()
        {
            var stack = new StackPanel();

            // Toolbar: Search box and Category chips
            var tb = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The placeholder TextBlock sits on top of the input in the same grid cell.
            // IsHitTestVisible = false lets clicks pass through to the text box.
            var searchGrid = new Grid { Width = 225, Height = 27, Margin = new Thickness(0, 0, 8, 6) };
            var sBox = MellezoTheme.MakeInput(width: 225);
            var searchPlaceholder = new TextBlock
            {
                Text = "Eşya adı veya kodu ara...",
                FontSize = 10.8,
                Foreground = MellezoTheme.TxMuted,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 0, 0),
            };
            // Every text change updates the placeholder, stores the query in _pfQuery and rebuilds
            // the rows, so filtering follows each keystroke.
            sBox.TextChanged += (_, __) =>
            {
                searchPlaceholder.Visibility = string.IsNullOrEmpty(sBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                _pfQuery = sBox.Text;
                RebuildPickFilterRows();
            };
            searchGrid.Children.Add(sBox);
            searchGrid.Children.Add(searchPlaceholder);
            tb.Children.Add(searchGrid);

            // The chip panel is created empty and stored in a field. Nothing in this method adds
            // chips to it.
            _pfCatChipsPanel = new WrapPanel();
            tb.Children.Add(_pfCatChipsPanel);

            stack.Children.Add(tb);

            // Selection Toolbar with count and bulk selectors
            var selToolbar = new StackPanel();
            var selRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            selRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            selRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // This starting text is replaced by UpdatePickFilterCountLabel with the shown, matched
            // and selected counts.
            _pfSelCountLbl = new TextBlock
            {
                Text = "Seçili: 0 eşya (Tıklayarak veya Tümünü Seç ile seçip toplu uygulayın / geri alın)",
                FontSize = 10.8,
                FontWeight = FontWeights.SemiBold,
                Foreground = MellezoTheme.BrGoldBright,
                VerticalAlignment = VerticalAlignment.Center,
            };
            selRow.Children.Add(_pfSelCountLbl);

            var btnGroup = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var selVisBtn = MellezoTheme.MakeButton("Görünenleri Seç", () =>
            {
                // Selects only the rows currently shown (_pfCurrentList), not matches that fall
                // beyond the display limit.
                foreach (var e in _pfCurrentList) _pfSelectedIds.Add(e.Id);
                RebuildPickFilterRows();
            }, false, false, true, 24);
            selVisBtn.Margin = new Thickness(0, 0, 5, 0);
            btnGroup.Children.Add(selVisBtn);

            var selAllBtn = MellezoTheme.MakeButton("Tüm Eşleşenleri Seç", () =>
            {
                // Selects every item matching the current filter, including matches that the
                // display limit hides.
                foreach (var e in _pfAllMatched) _pfSelectedIds.Add(e.Id);
                RebuildPickFilterRows();
            }, primary: true, height: 24);
            selAllBtn.Margin = new Thickness(0, 0, 5, 0);
            btnGroup.Children.Add(selAllBtn);

            btnGroup.Children.Add(MellezoTheme.MakeButton("Seçimi Temizle", () =>
            {
                _pfSelectedIds.Clear();
                RebuildPickFilterRows();
            }, height: 24));

            Grid.SetColumn(btnGroup, 1);
            selRow.Children.Add(btnGroup);

            selToolbar.Children.Add(selRow);

            // Bulk Tags & Actions
            var bulkRow = new WrapPanel();
            // Targets the selected items that are also in the current match, so selected ids
            // hidden by a different search are ignored. For example, with 500 matches and 3
            // selected ids of which 2 match, the flag is toggled on those 2. If none of the
            // selected ids match, all 500 are used. ToggleBulkFlag returns whether the flag ended
            // up on and reports the affected count, which the log line shows.
            Action<string, string> applyBulkFlag = (flagKey, label) =>
            {
                var selectedInMatched = _pfAllMatched.Where(i => _pfSelectedIds.Contains(i.Id)).ToList();
                // The fallback uses _pfAllMatched itself, not a copy of it.
                if (selectedInMatched.Count == 0) selectedInMatched = _pfAllMatched; // If no selection, apply to all matched filter

                bool on = _bot.ItemFilter.ToggleBulkFlag(selectedInMatched, flagKey, out var affected);
                // Runs after the flag change and before the rebuild, so the bot's engines pick up
                // the new item flags.
                _bot.SyncEnginesToConfig();
                _bot.AddLog("gold", $"Toplu Filtre ({label}): {affected} eşya → {(on ? "AÇILDI ✓" : "GERİ ALINDI ✕")}");
                RebuildPickFilterRows();
            };

            // Each button passes a flag key string and a log label. The key is handed unchanged to
            // ToggleBulkFlag.
            bulkRow.Children.Add(WrapBtn(MellezoTheme.MakeButton("Topla Aç/Geri Al", () => applyBulkFlag("FLAG_PICK", "Topla"), false, false, true, 25)));
            bulkRow.Children.Add(WrapBtn(MellezoTheme.MakeButton("Pet Aç/Geri Al", () => applyBulkFlag("FLAG_PET", "Pet"), false, false, true, 25)));
            bulkRow.Children.Add(WrapBtn(MellezoTheme.MakeButton("Sat Aç/Geri Al", () => applyBulkFlag("FLAG_SELL", "Sat"), height: 25)));
            bulkRow.Children.Add(WrapBtn(MellezoTheme.MakeButton("Depola Aç/Geri Al", () => applyBulkFlag("FLAG_STORE", "Depola"), primary: true, height: 25)));
            bulkRow.Children.Add(WrapBtn(MellezoTheme.MakeButton("Parçala Aç/Geri Al", () => applyBulkFlag("FLAG_DIS", "Parçala"), height: 25)));
            bulkRow.Children.Add(WrapBtn(MellezoTheme.MakeButton("Yere At Aç/Geri Al", () => applyBulkFlag("FLAG_DROP", "Yere At"), danger: true, height: 25)));
            // Uses the same targeting as applyBulkFlag (selection within matches, or all matches
            // when that is empty) but writes no log entry.
            bulkRow.Children.Add(WrapBtn(MellezoTheme.MakeButton("Tüm İşaretleri Temizle", () =>
            {
                var selectedInMatched = _pfAllMatched.Where(i => _pfSelectedIds.Contains(i.Id)).ToList();
                if (selectedInMatched.Count == 0) selectedInMatched = _pfAllMatched;
                _bot.ItemFilter.BulkApplyAction(selectedInMatched, BulkFilterAction.ClearAllFlags);
                _bot.SyncEnginesToConfig();
                RebuildPickFilterRows();
            }, danger: true, height: 25)));

            selToolbar.Children.Add(bulkRow);
            stack.Children.Add(MellezoTheme.MakeCard("Toplu Seçim & Toplu Uygulama / Geri Alma Çubuğu", selToolbar));

            // Scrollable Item list
            _pfListPanel = new StackPanel();
            var footer = new WrapPanel();
            // Each press raises the display limit by 250, for example 120 to 370 to 620, and then
            // redraws.
            footer.Children.Add(WrapBtn(MellezoTheme.MakeButton("+250 Daha Göster", () =>
            {
                _pfLimit += 250;
                RebuildPickFilterRows();
            }, false, false, true, 23)));
            // Restores the default limit of 120, the same value the button label shows.
            footer.Children.Add(MellezoTheme.MakeButton("Limit Sıfırla (120)", () =>
            {
                _pfLimit = 120;
                RebuildPickFilterRows();
            }, height: 23));

            stack.Children.Add(MellezoTheme.MakeCard("Eşya Veritabanı (Gerçek Media.pk2 İkonları)", new ScrollViewer
            {
                MaxHeight = 360,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _pfListPanel,
            }, footer));

            // Fills the list once at build time, so the page does not open empty before the first
            // search.
            RebuildPickFilterRows();
            return stack;
        }

        /// <summary>
        /// Shows the shown count out of the matched count, plus the selected count. The selected
        /// count includes ids outside the current match, so it can be larger than the matched
        /// count, for example "Gösterilen: 120 / 800 … Seçili: 905".
        /// </summary>
        private void UpdatePickFilterCountLabel()
        {
            if (_pfSelCountLbl != null)
            {
                _pfSelCountLbl.Text = $"Gösterilen: {_pfCurrentList.Count} / {_pfAllMatched.Count} eşya · Seçili: {_pfSelectedIds.Count} eşya (SOX harici tüm eşyalar varsayılan kapalıdır)";
            }
        }
    }
}
