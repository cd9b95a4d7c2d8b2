/*
 * Builds the item and social pages of the main window: inventory and storage, alchemy (rondo
 * dismantling and the alchemist queue), stall and trade lists, union, nearby players, guild,
 * academy, quests and system settings, plus the option, gold and dismantle tabs and the item rows
 * of the item filter page. Settings rows write straight into the bot config. Each page keeps the
 * panels its refresher fills in fields; a refresher does nothing while its panel is null, copies
 * the engine collections under StateLock and builds rows from the copy. Lists whose rows carry
 * buttons are redrawn only when a signature of their content changes (kept in the panel's Tag),
 * so a per-tick refresh does not replace a button between press and release.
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
        // ---- Item filter state ----
        private string _pfQuery = "";
        /// <summary>
        /// The default key "all" matches the first entry of PickFilterCategories, so that chip
        /// starts out highlighted.
        /// </summary>
        private string _pfCategory = "all";
        /// <summary>
        /// The chips are cleared and rebuilt on every RebuildPickFilterRows call, so the
        /// highlighted chip always follows _pfCategory.
        /// </summary>
        private WrapPanel _pfCatChipsPanel;
        private TextBlock _pfSelCountLbl;
        /// <summary>
        /// This stays null until the item filter page builds it, and RebuildPickFilterRows does
        /// nothing while it is null.
        /// </summary>
        private StackPanel _pfListPanel;
        /// <summary>
        /// This holds only the rows on screen: the first _pfLimit entries of _pfAllMatched, in
        /// search order.
        /// </summary>
        private List<ItemEntry> _pfCurrentList = new List<ItemEntry>();
        /// <summary>
        /// This is the full search result before the display cap, kept next to the shown subset.
        /// </summary>
        private List<ItemEntry> _pfAllMatched = new List<ItemEntry>();
        /// <summary>
        /// Selection is kept by item id in a field, so it survives a new search or a category
        /// switch. An item drops out of the view but stays selected.
        /// </summary>
        private readonly HashSet<uint> _pfSelectedIds = new HashSet<uint>();
        /// <summary>
        /// This caps the rows drawn per search. For example, 500 matches draw 120 rows, while
        /// _pfAllMatched still holds all 500.
        /// </summary>
        private int _pfLimit = 120;

        // ---- Inventory / storage ----
        private TextBlock _invInfoLbl;
        /// <summary>
        /// Equipment tiles are drawn here for slots 0–12. The whole panel is redrawn only when the
        /// bag panel's signature changes.
        /// </summary>
        private WrapPanel _invEquipPanel;
        /// <summary>
        /// The bag tiles for slots 13 up to InventoryCapacity go here. This panel's Tag stores the
        /// shared signature for both the equipment grid and the bag grid.
        /// </summary>
        private WrapPanel _invBagPanel;
        private TextBlock _invStorageInfoLbl;
        /// <summary>
        /// Storage rows carry a "Çek" button, so the panel is redrawn only when its own signature,
        /// kept in Tag, changes.
        /// </summary>
        private StackPanel _invStoragePanel;

        // ---- Alchemy ----
        private TextBlock _alchDismantleLbl;
        /// <summary>
        /// The queue rows carry delete buttons, so RefreshAlchemyPage redraws them only when the
        /// hash-code and status signature changes.
        /// </summary>
        private StackPanel _alchQueuePanel;

        // ---- Stall / trade (session lists kept by the page) ----
        private readonly List<StallItemEntry> _stallItems = new List<StallItemEntry>();
        /// <summary>
        /// The stall list shows _stallItems, which lives only in this window, and marks entries
        /// whose bag slot no longer holds the listed item.
        /// </summary>
        private StackPanel _stallListPanel;
        /// <summary>
        /// Trade legs are kept in this window's list only. Adding or deleting a leg changes this
        /// list and then calls RefreshTradePage.
        /// </summary>
        private readonly List<TradeLegSpec> _tradeLegs = new List<TradeLegSpec>();
        private StackPanel _tradeLegsPanel;
        /// <summary>
        /// The caravan line is rewritten on every RefreshTradePage call, outside the leg signature
        /// check.
        /// </summary>
        private TextBlock _tradeTransportLbl;

        // ---- Players ----
        private StackPanel _playersNearbyPanel;
        private StackPanel _playersSeenPanel;
        /// <summary>
        /// Players seen this session, keyed by UniqueId. Each RefreshPlayersPage adds or updates
        /// entries, and only the "Temizle" button empties it, so it grows for the whole session.
        /// </summary>
        private readonly Dictionary<uint, GearSpyPlayer> _gearSpyPlayers = new Dictionary<uint, GearSpyPlayer>();

        // ---- Quests ----
        private TextBlock _questInfoLbl;
        /// <summary>
        /// This is rebuilt on every RefreshQuestPage call with no signature check, because quest
        /// rows carry no buttons.
        /// </summary>
        private StackPanel _questListPanel;

        /// <summary>Category keys understood by ItemFilter.SearchDatabaseAll, with chip labels.</summary>
        private static readonly Tuple<string, string>[] PickFilterCategories =
        {
            Tuple.Create("all", "Tümü"), Tuple.Create("custom", "Özel Kurallı"), Tuple.Create("sos", "SOX"),
            Tuple.Create("elixir", "Elixir & Toz"), Tuple.Create("8dg", "8DG / Tablet"), Tuple.Create("stone", "Taşlar"),
            Tuple.Create("pot", "İksirler"), Tuple.Create("trash", "Çöp Ekipman")
        };

        /// <summary>
        /// There are 13 names, indexed by slot number 0–12 in the equipment grid loop of
        /// RefreshInventoryPage. The loop bound and this array length must stay equal.
        /// </summary>
        private static readonly string[] EquipSlotNames =
            { "Kask", "Omuzluk", "Göğüslük", "Pantolon", "Eldiven", "Ayakkabı", "Silah", "Kalkan", "Meslek", "Küpe", "Kolye", "Sol Yüzük", "Sağ Yüzük" };

        /// <summary>
        /// The trade combos are built from this array, so a combo index picks the town name at the
        /// same position when a leg is added.
        /// </summary>
        private static readonly string[] TradeTownNames = { "Jangan", "Donwhang", "Hotan", "Samarkand", "Constantinople", "Alexandria" };

        // ══════════════════════════════════════════════════════════════
        // Shared small helpers
        // ══════════════════════════════════════════════════════════════
        /// <summary>A list row: wrapping text in the star column and an optional element on the right.</summary>
        private static Grid MakeItemsRow(string text, Brush fg, UIElement right)
        {
            // The text column is star-sized and wraps, so a long label grows the row's height and
            // leaves the right-hand element in the auto column at its own width.
            var row = new Grid { Margin = new Thickness(0, 2.5, 0, 2.5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = text, FontSize = 11.2, Foreground = fg, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            // Passing null gives a text-only row, as the quest list and the seen-players list use.
            if (right != null)
            {
                Grid.SetColumn(right, 1);
                row.Children.Add(right);
            }
            return row;
        }

        /// <summary>
        /// Each button's Margin is overwritten with a 4-pixel left gap, so any margin set before
        /// this call is lost.
        /// </summary>
        private static StackPanel MakeItemsButtons(params Border[] buttons)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var b in buttons)
            {
                b.Margin = new Thickness(4, 0, 0, 0);
                p.Children.Add(b);
            }
            return p;
        }

        /// <summary>True when the panel already shows this content; otherwise stores the signature.</summary>
        private static bool SameItemsSig(Panel panel, string sig)
        {
            // The static Equals handles a null Tag, so a new panel whose Tag is still null never
            // matches. The first refresh therefore always draws and stores the signature.
            if (Equals(panel.Tag, sig)) return true;
            panel.Tag = sig;
            return false;
        }

        /// <summary>
        /// Without Meta the label falls back to the raw id. For example, RefObjId 1234, Plus 3 and
        /// Quantity 5 give "#1234 +3 x5". Plus 0 and Quantity 1 add no suffix.
        /// </summary>
        private static string ItemLabel(InventoryItem it)
        {
            string name = it.Meta != null ? it.Meta.DisplayName : "#" + it.RefObjId;
            return name + (it.Plus > 0 ? " +" + it.Plus : "") + (it.Quantity > 1 ? " x" + it.Quantity : "");
        }

        /// <summary>Framed icon of an item; a null item draws an empty slot.</summary>
        private Border MakeInventoryTile(InventoryItem it, double size)
        {
            // A null item still returns a frame of the same size, so the equipment and bag grids
            // keep their layout for empty slots.
            if (it == null) return MellezoIcons.MakeFramedGameIcon(null, MellezoFrameTier.None, size, "");
            // The icon lookup needs both Meta and _icons. If either is missing, the frame is drawn
            // without an image.
            ImageSource icon = it.Meta != null && _icons != null ? _icons.GetIcon(it.Meta.IconPath, it.Meta.Kind) : null;
            // The SosSomSun kind takes priority over blue stats. An SOX item with blue stats still
            // gets the SoxRare frame, and only other items with BlueCount above zero get
            // MagicBlue.
            MellezoFrameTier tier = it.Meta != null && it.Meta.Kind == ItemKind.SosSomSun ? MellezoFrameTier.SoxRare
                                  : it.BlueCount > 0 ? MellezoFrameTier.MagicBlue : MellezoFrameTier.Normal;
            // The corner badge shows the stack size only when it is above 1, and a "★" otherwise.
            var tile = MellezoIcons.MakeFramedGameIcon(icon, tier, size, it.Quantity > 1 ? it.Quantity.ToString() : "★");
            // The durability line is added only when Meta gives a positive MaxDurability, so
            // stackables and items without metadata show no durability.
            string dur = it.Meta != null && it.Meta.MaxDurability > 0 ? $"\nDayanıklılık: {it.Durability} / {it.Meta.MaxDurability}" : "";
            tile.ToolTip = $"{ItemLabel(it)}\nSlot #{it.Slot}{dur}" + (it.BlueCount > 0 ? $"\nMavi Özellik: {it.BlueCount}" : "");
            return tile;
        }

        /// <summary>
        /// Refills a combo with the inventory items that pass the filter (copied under StateLock)
        /// and returns them in combo order, so the selected index picks the item.
        /// </summary>
        private List<InventoryItem> FillInventoryCombo(ComboBox cb, Func<InventoryItem, bool> filter)
        {
            List<InventoryItem> items;
            // Sorting by slot under the lock makes the combo text order and the returned list
            // match index for index. Callers then read choices[SelectedIndex].
            lock (_bot.StateLock) items = _bot.State.Inventory.Values.Where(filter).OrderBy(i => i.Slot).ToList();
            cb.Items.Clear();
            foreach (var it in items) cb.Items.Add($"#{it.Slot} · {ItemLabel(it)}");
            // When no item passes the filter, the cleared combo has no selection. The add handlers
            // then see an index outside the list and log a warning instead of adding.
            if (items.Count > 0) cb.SelectedIndex = 0;
            return items;
        }

        // ══════════════════════════════════════════════════════════════
        // Eşya Filtresi — seçenek sekmeleri ve eşya satırları
        // ══════════════════════════════════════════════════════════════
        private UIElement BuildPickFilterOptionsTab()
        {
            var body = new StackPanel();
            // These five toggles write typed config properties directly. Each flip takes effect in
            // the config at once, with no save button on this page.
            body.Children.Add(MellezoTheme.MakeToggleRow("SOX / SOM / SUN Eşyalarını Topla", _bot.Config.LootSosSomSun, v => _bot.Config.LootSosSomSun = v));
            body.Children.Add(MellezoTheme.MakeToggleRow("Elixir & Lucky Powder Topla", _bot.Config.LootElixirPowder, v => _bot.Config.LootElixirPowder = v));
            body.Children.Add(MellezoTheme.MakeToggleRow("8DG Ekipman & Tablet Topla", _bot.Config.LootEquipAndTablet8DG, v => _bot.Config.LootEquipAndTablet8DG = v));
            body.Children.Add(MellezoTheme.MakeToggleRow("Altın & Görev Eşyalarını Topla", _bot.Config.LootGoldAndQuest, v => _bot.Config.LootGoldAndQuest = v));
            body.Children.Add(MellezoTheme.MakeToggleRow("Çöp Ekipmanları da Topla", _bot.Config.LootTrash, v => _bot.Config.LootTrash = v));
            // This toggle is bound to the "Loot_PickOtherPlayers" config key, unlike the typed
            // properties above.
            body.Children.Add(ConfigToggle("Başka Oyuncuların Düşürdüklerini de Topla", "Loot_PickOtherPlayers", false));
            // The engine splits this text on commas and semicolons and matches each part inside
            // the item name.
            body.Children.Add(MakeFieldRow("Özel Toplama Listesi (Virgülle Ayır)", MellezoTheme.MakeInput(_bot.Config.CustomLootFilter, 260, s => _bot.Config.CustomLootFilter = s)));
            // The hint restates that these defaults apply only to items with no custom rule of
            // their own.
            body.Children.Add(MakeHintText("Bu seçenekler, kendine özel kuralı olmayan eşyaların varsayılan Topla / Pet işaretlerini belirler."));
            return MellezoTheme.MakeCard("Yerden Toplama Seçenekleri", body);
        }

        private UIElement BuildPickFilterGoldTab()
        {
            var body = new StackPanel();
            body.Children.Add(MellezoTheme.MakeToggleRow("Şehirde Fazla Altını Depoya Yatır", _bot.Config.StoreGoldEnabled, v => _bot.Config.StoreGoldEnabled = v));
            // Text that does not parse as a ulong keeps the previous amount.
            body.Children.Add(MakeFieldRow("Çantada Bırakılacak Altın", MellezoTheme.MakeInput(_bot.Config.KeepGoldAmount.ToString(), 140, s => { ulong val; if (ulong.TryParse(s, out val)) _bot.Config.KeepGoldAmount = val; })));
            // The hint states the deposit condition that the town storage step uses with the kept
            // amount above.
            body.Children.Add(MakeHintText("Depo adımında çantadaki altın bu miktarın 10.000 üzerine çıktıysa fazlası depoya yatırılır."));
            return MellezoTheme.MakeCard("Altın Depolama", body);
        }

        private UIElement BuildPickFilterDismantleTab()
        {
            var body = new StackPanel();
            // The same AutoDismantleInTown property is also toggled from the alchemy dismantle
            // tab, so both switches edit one setting.
            body.Children.Add(MellezoTheme.MakeToggleRow("Şehirde Rondo ile Otomatik Ekipman Parçala", _bot.Config.AutoDismantleInTown, v => _bot.Config.AutoDismantleInTown = v));
            // The Void or Destroyer rondo choice lives under the "Dis_UseVoidRondo" config key,
            // which the alchemy page's toggle also uses.
            body.Children.Add(ConfigToggle("Void Rondo Kullan (Kapalı = Destroyer Rondo)", "Dis_UseVoidRondo", false));
            body.Children.Add(MellezoTheme.MakeToggleRow("Mavi Özellikli 8DG Ekipmanları Koru", _bot.Config.KeepBlue8Dg, v => _bot.Config.KeepBlue8Dg = v));
            // 0 turns the plus protection off.
            body.Children.Add(MellezoTheme.MakeNumericFieldRow("Bu Artı (+) ve Üzerini Koru (0 = Kapalı)", _bot.Config.KeepPlusMin, 0, 20, v => _bot.Config.KeepPlusMin = v, "+"));
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // This button only navigates to the alchemy page. The dismantle itself starts from
            // there or from the town loop.
            actions.Children.Add(WrapBtn(MellezoTheme.MakeUtilityButton("⚗ Simya / Parçalama →", () => NavigateToPage("alchemy"), 26)));
            body.Children.Add(actions);
            return MellezoTheme.MakeCard("Parçalama Kuralları (Parçala İşaretli Eşyalar)", body);
        }

        /// <summary>
        /// Searches the item database with the current query and category, keeps the first
        /// _pfLimit matches for display, redraws the category chips and the rows, and updates the
        /// count label.
        /// </summary>
        private void RebuildPickFilterRows()
        {
            // Nothing is searched until the list panel exists, so calling this before the page is
            // built is a no-op.
            if (_pfListPanel == null) return;
            // The search runs on the item database on each call, with the current query text and
            // category key.
            _pfAllMatched = _bot.ItemFilter.SearchDatabaseAll(_pfQuery, _pfCategory);
            // Take leaves the order of the full result unchanged and just cuts it at _pfLimit.
            _pfCurrentList = _pfAllMatched.Take(_pfLimit).ToList();

            if (_pfCatChipsPanel != null)
            {
                _pfCatChipsPanel.Children.Clear();
                foreach (var c in PickFilterCategories)
                {
                    // The key is copied into a loop-local variable so each chip's click handler
                    // keeps its own category.
                    string key = c.Item1;
                    // A chip click sets the category and reruns the whole rebuild. The chips are
                    // then recreated, so the highlight moves to the chosen chip.
                    _pfCatChipsPanel.Children.Add(WrapBtn(MellezoTheme.MakeFilterChip(c.Item2, _pfCategory == key, () => { _pfCategory = key; RebuildPickFilterRows(); })));
                }
            }

            _pfListPanel.Children.Clear();
            // An empty result shows one of two hints: an empty item database means the data was
            // not loaded, otherwise the search simply matched nothing.
            if (_pfCurrentList.Count == 0)
                _pfListPanel.Children.Add(MakeHintText(_bot.Db.Items.Count == 0 ? "Eşya veritabanı yüklenmedi (Media.pk2 / veri klasörü bulunamadı)." : "Aramaya uyan eşya yok."));
            foreach (var e in _pfCurrentList)
                _pfListPanel.Children.Add(MakePickFilterRow(e));
            // The count label is updated after the rows are drawn, whatever the result size.
            UpdatePickFilterCountLabel();
        }

        /// <summary>
        /// One item row: select chip, icon, name and the six flag chips of its effective rule.
        /// A click changes the item and redraws only this row.
        /// </summary>
        private Grid MakePickFilterRow(ItemEntry e)
        {
            // The columns hold, in order, the select chip, the icon, a star-sized name column and
            // the flag chips.
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Only this row is replaced, by its current index in the list panel. If a full rebuild
            // has already removed it, the index is -1 and nothing is swapped, but the count label
            // still updates.
            Action redraw = () =>
            {
                int idx = _pfListPanel.Children.IndexOf(row);
                // The replacement row is built fresh from the item, so it reads the selection set
                // and the effective rule again.
                if (idx >= 0) _pfListPanel.Children[idx] = MakePickFilterRow(e);
                UpdatePickFilterCountLabel();
            };

            // The checkmark and highlight come from _pfSelectedIds at build time, which is why a
            // click rebuilds the row instead of editing the chip.
            bool selected = _pfSelectedIds.Contains(e.Id);
            var sel = MellezoTheme.MakeFilterChip(selected ? "✓" : "  ", selected, () =>
            {
                // HashSet.Remove returns false when the id is absent, so one line toggles
                // selection: a selected id is removed and an unselected id is added.
                if (!_pfSelectedIds.Remove(e.Id)) _pfSelectedIds.Add(e.Id);
                redraw();
            }, true, 22, "Seç / Seçimi Kaldır");
            sel.Margin = new Thickness(0, 0, 6, 0);
            sel.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(sel);

            // Only the SosSomSun kind gets the rare frame here; database entries carry no
            // blue-stat count, so every other item gets the normal frame.
            var icon = MellezoIcons.MakeFramedGameIcon(_icons != null ? _icons.GetIcon(e.IconPath, e.Kind) : null,
                e.Kind == ItemKind.SosSomSun ? MellezoFrameTier.SoxRare : MellezoFrameTier.Normal, 24, "★");
            icon.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(icon, 1);
            row.Children.Add(icon);

            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = e.DisplayName, FontSize = 11.2, Foreground = MellezoTheme.TxPrimary, TextTrimming = TextTrimming.CharacterEllipsis });
            // The second line shows the item's code, numeric id and kind enum name, to tell apart
            // entries with the same display name.
            names.Children.Add(new TextBlock { Text = $"{e.Code} · #{e.Id} · {e.Kind}", FontSize = 9.2, Foreground = MellezoTheme.TxMuted, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(names, 2);
            row.Children.Add(names);

            // The chips show the effective rule, which can be the item's own rule or the defaults
            // from the options tab. After a toggle the new effective values are read again on
            // redraw.
            var rule = _bot.ItemFilter.GetEffectiveRule(e);
            // Each tuple is the chip label, the flag key passed to ToggleSingleFlag, and the
            // current value that sets the chip's highlighted state.
            var flags = new[]
            {
                Tuple.Create("Topla", "FLAG_PICK", rule.Pick), Tuple.Create("Pet", "FLAG_PET", rule.PetPick),
                Tuple.Create("Sat", "FLAG_SELL", rule.Sell), Tuple.Create("Depola", "FLAG_STORE", rule.Store),
                Tuple.Create("Parçala", "FLAG_DIS", rule.Dismantle), Tuple.Create("At", "FLAG_DROP", rule.Drop)
            };
            var chips = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var f in flags)
            {
                // The flag key is copied per iteration so each chip's closure toggles its own
                // flag.
                string flagKey = f.Item2;
                var chip = MellezoTheme.MakeFilterChip(f.Item1, f.Item3, () =>
                {
                    // The flag is changed first, then engines are synced to the config, and the
                    // row is redrawn last. The row therefore reads the rule after the change.
                    _bot.ItemFilter.ToggleSingleFlag(e, flagKey);
                    _bot.SyncEnginesToConfig();
                    redraw();
                }, false, 22);
                chip.Margin = new Thickness(3, 0, 0, 0);
                chips.Children.Add(chip);
            }
            Grid.SetColumn(chips, 3);
            row.Children.Add(chips);
            return row;
        }

        // ══════════════════════════════════════════════════════════════
        // Envanter & Depo
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPageInventory()
        {
            // Each tab function builds its content and also sets this page's panel fields, so
            // RefreshInventoryPage can fill whichever tabs exist.
            return MellezoTheme.MakeSubTabHost(
                Tuple.Create<string, Func<UIElement>>("Çanta & Ekipman", BuildInventoryBagTab),
                Tuple.Create<string, Func<UIElement>>("Depo", BuildInventoryStorageTab));
        }

        private UIElement BuildInventoryBagTab()
        {
            var stack = new StackPanel();
            // The summary label starts as "Çanta: -" until RefreshInventoryPage replaces it with
            // the counts and gold.
            _invInfoLbl = new TextBlock { Text = "Çanta: -", FontSize = 11.2, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrJadeBright, VerticalAlignment = VerticalAlignment.Center };
            _invEquipPanel = new WrapPanel();
            stack.Children.Add(MellezoTheme.MakeCard("Giyili Ekipman", _invEquipPanel, _invInfoLbl));

            _invBagPanel = new WrapPanel();
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            // Sorting only sends the request. The grid redraws when the inventory changes and the
            // bag signature differs.
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("Sırala", () => _bot.SortInventoriesNow(), true, false, false, 26)));
            actions.Children.Add(MellezoTheme.MakeButton("Eşya Filtresi →", () => NavigateToPage("pickfilter"), false, false, false, 26));
            stack.Children.Add(MellezoTheme.MakeCard("Çanta", _invBagPanel, actions));
            // The page is refreshed once at build, so the grids show data before the next periodic
            // refresh.
            RefreshInventoryPage();
            return stack;
        }

        private UIElement BuildInventoryStorageTab()
        {
            var body = new StackPanel();
            _invStorageInfoLbl = new TextBlock { Text = "Depo: -", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(_invStorageInfoLbl);
            _invStoragePanel = new StackPanel();
            body.Children.Add(_invStoragePanel);
            // The bag and storage tabs each call the shared refresh. The sections whose panels are
            // still null are skipped.
            RefreshInventoryPage();
            return MellezoTheme.MakeCard("Depo (Son Açılışta Okunan Liste) · Çek → Çantaya", body);
        }

        /// <summary>
        /// Bag, equipment and storage are copied together under StateLock. Equipment slots 0-12
        /// and the bag slots 13 up to the capacity are drawn as a grid, empty slots as empty
        /// frames.
        /// </summary>
        private void RefreshInventoryPage()
        {
            Dictionary<byte, InventoryItem> inv;
            List<InventoryItem> storage;
            int cap, storageCap;
            ulong gold, storageGold;
            // All six values are read in one lock, so the counts, gold and item lists come from
            // the same moment.
            lock (_bot.StateLock)
            {
                // The dictionary is copied so the tiles are built without holding StateLock.
                inv = new Dictionary<byte, InventoryItem>(_bot.State.Inventory);
                cap = _bot.State.InventoryCapacity;
                gold = _bot.State.Gold;
                storage = _bot.TownLoop.StorageItems.Values.OrderBy(i => i.Slot).ToList();
                storageCap = _bot.TownLoop.StorageCapacity;
                storageGold = _bot.TownLoop.StorageGold;
            }

            if (_invInfoLbl != null && _invEquipPanel != null && _invBagPanel != null)
            {
                // Slots 13 and up count as bag items, against capacity minus 13. For example,
                // capacity 45 with 20 items at slot 13 or above gives "20 / 32". Math.Max keeps a
                // capacity below 13 from showing a negative count.
                _invInfoLbl.Text = $"Çanta: {inv.Keys.Count(s => s >= 13)} / {Math.Max(0, cap - 13)} · Altın: {gold:N0}";
                // The signature covers capacity plus slot, id, quantity, plus and durability of
                // every item. A durability tick or a capacity change therefore redraws both grids.
                string sig = cap + "|" + string.Join(",", inv.Values.OrderBy(i => i.Slot).Select(i => $"{i.Slot}:{i.RefObjId}:{i.Quantity}:{i.Plus}:{i.Durability}"));
                if (!SameItemsSig(_invBagPanel, sig))
                {
                    _invEquipPanel.Children.Clear();
                    // Each of the 13 equipment slots gets a cell, filled or empty, labelled from
                    // EquipSlotNames by the same index.
                    for (byte s = 0; s < 13; s++)
                    {
                        InventoryItem it;
                        // On a miss TryGetValue leaves it null, which MakeInventoryTile draws as
                        // an empty frame.
                        inv.TryGetValue(s, out it);
                        var cell = new StackPanel { Width = 62, Margin = new Thickness(0, 0, 4, 6) };
                        var tile = MakeInventoryTile(it, 34);
                        tile.HorizontalAlignment = HorizontalAlignment.Center;
                        cell.Children.Add(tile);
                        cell.Children.Add(new TextBlock { Text = EquipSlotNames[s], FontSize = 9.2, Foreground = MellezoTheme.TxMuted, HorizontalAlignment = HorizontalAlignment.Center });
                        _invEquipPanel.Children.Add(cell);
                    }
                    _invBagPanel.Children.Clear();
                    // The bag grid draws every slot from 13 up to capacity minus 1, including
                    // empty ones, so tile positions follow slot numbers.
                    for (int s = 13; s < cap; s++)
                    {
                        InventoryItem it;
                        inv.TryGetValue((byte)s, out it);
                        var tile = MakeInventoryTile(it, 34);
                        tile.Margin = new Thickness(2);
                        _invBagPanel.Children.Add(tile);
                    }
                }
            }

            if (_invStorageInfoLbl != null && _invStoragePanel != null)
            {
                _invStorageInfoLbl.Text = $"Depo: {storage.Count} / {storageCap} · Depodaki Altın: {storageGold:N0}";
                // The storage signature leaves out durability, unlike the bag signature, so
                // durability changes alone do not redraw the storage rows.
                string sig = string.Join(",", storage.Select(i => $"{i.Slot}:{i.RefObjId}:{i.Quantity}:{i.Plus}"));
                // This early return is the method's last section, so skipping the redraw skips
                // nothing else.
                if (SameItemsSig(_invStoragePanel, sig)) return;
                _invStoragePanel.Children.Clear();
                if (storage.Count == 0)
                    _invStoragePanel.Children.Add(MakeHintText("Depo listesi boş. Depo bu oturumda bir kez açıldığında (şehir döngüsü veya oyun içinden) eşyalar burada listelenir."));
                foreach (var it in storage)
                {
                    // The slot and label are copied per row so the "Çek" button withdraws the slot
                    // it was built for and logs that item's name.
                    byte slot = it.Slot;
                    string label = ItemLabel(it);
                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var tile = MakeInventoryTile(it, 24);
                    tile.Margin = new Thickness(0, 0, 8, 0);
                    row.Children.Add(tile);
                    var name = new TextBlock { Text = $"#{slot} · {label}", FontSize = 11.2, Foreground = MellezoTheme.TxPrimary, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                    Grid.SetColumn(name, 1);
                    row.Children.Add(name);
                    // True only means the request was sent or queued; the item shows in the bag
                    // once the server moves it.
                    var btn = MellezoTheme.MakeButton("Çek", () =>
                    {
                        if (_bot.TownLoop.SendWithdrawFromStorage(slot)) _bot.AddLog("info", "Depodan çekiliyor: " + label);
                        else _bot.AddLog("warn", "Depodan çekilemedi: depocu yakında değil ya da çantada boş yer yok.");
                    }, false, false, true, 22);
                    Grid.SetColumn(btn, 2);
                    row.Children.Add(btn);
                    _invStoragePanel.Children.Add(row);
                }
            }
        }

        // ══════════════════════════════════════════════════════════════
        // Simya (Alchemy)
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPageAlchemy()
        {
            return MellezoTheme.MakeSubTabHost(
                Tuple.Create<string, Func<UIElement>>("Rondo ile Parçalama", BuildAlchemyDismantleTab),
                Tuple.Create<string, Func<UIElement>>("Simya Kuyruğu", BuildAlchemyQueueTab));
        }

        private UIElement BuildAlchemyDismantleTab()
        {
            var body = new StackPanel();
            // The label starts with a placeholder. RefreshAlchemyPage fills in the next dismantle
            // target and the rondo slot.
            _alchDismantleLbl = new TextBlock { Text = "Parçalanacak eşya: -", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
            body.Children.Add(_alchDismantleLbl);
            body.Children.Add(MellezoTheme.MakeToggleRow("Şehirde Rondo ile Otomatik Ekipman Parçala", _bot.Config.AutoDismantleInTown, v => _bot.Config.AutoDismantleInTown = v));
            body.Children.Add(ConfigToggle("Void Rondo Kullan (Kapalı = Destroyer Rondo)", "Dis_UseVoidRondo", false));
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // The button only calls StartAutoDismantle. Progress shows up later when
            // RefreshAlchemyPage runs.
            actions.Children.Add(WrapBtn(MellezoTheme.MakeButton("▶ Parçalamayı Şimdi Başlat", () => _bot.Alchemy.StartAutoDismantle(), true, false, false, 28)));
            actions.Children.Add(WrapBtn(MellezoTheme.MakeUtilityButton("🎒 Parçala İşaretleri →", () => NavigateToPage("pickfilter"), 28)));
            body.Children.Add(actions);
            body.Children.Add(MakeHintText("Eşya filtresinde 'Parçala' işaretli, korunmayan çanta ekipmanları sırayla parçalanır; rondo ya da çantada yer bitince durur."));
            // The refresh at build fills the target label at once. Its queue section runs only
            // once the queue tab has built _alchQueuePanel.
            RefreshAlchemyPage();
            return MellezoTheme.MakeCard("Rondo ile Ekipman Parçalama", body);
        }

        private UIElement BuildAlchemyQueueTab()
        {
            var stack = new StackPanel();
            var form = new StackPanel();
            // The array order must match the task-type combo items, because kindIdx from that
            // combo indexes this array.
            var kinds = new[] { AlchemyQueueTaskKind.EquipEnhance, AlchemyQueueTaskKind.StoneAlchemy };
            // These locals hold the form state between events: the combo and numeric callbacks
            // write them, and the add button reads them.
            int kindIdx = 0, target = 5;
            bool catalyst = false;
            form.Children.Add(MakeFieldRow("Görev Türü", MellezoTheme.MakeCombo(new[] { "Elixir ile Artı (+) Yükselt", "Taş Simyası (Magic / Attr Stone)" }, 0, 240, (idx, _) => kindIdx = idx)));
            // The combo is created empty and then filled right away by FillInventoryCombo.
            var itemCombo = MellezoTheme.MakeCombo(new string[0], 0, 240, null);
            // Enhancing works on equipment worn or in the bag, so every equipment slot is offered.
            Func<InventoryItem, bool> isEquip = i => i.Meta != null && i.Meta.Type2 == 1;
            // choices must stay in step with the combo, because the add button indexes it with
            // SelectedIndex.
            var choices = FillInventoryCombo(itemCombo, isEquip);
            var itemHost = new StackPanel { Orientation = Orientation.Horizontal };
            itemHost.Children.Add(itemCombo);
            // The reload refills the combo and reassigns the captured choices variable, so the add
            // button then reads the new list.
            var reload = MellezoTheme.MakeButton("↻", () => choices = FillInventoryCombo(itemCombo, isEquip), false, false, false, 27);
            reload.Margin = new Thickness(4, 0, 0, 0);
            itemHost.Children.Add(reload);
            form.Children.Add(MakeFieldRow("Ekipman", itemHost));
            // The target is limited to 1–20. It means the plus level for enhance tasks and the
            // stone count for stone tasks.
            form.Children.Add(MellezoTheme.MakeNumericFieldRow("Hedef Artı / Taş Sayısı", target, 1, 20, v => target = v));
            var stoneBox = MellezoTheme.MakeInput("", 180);
            stoneBox.ToolTip = "Taş kodu veya adından bir parça (boş = herhangi bir taş)";
            form.Children.Add(MakeFieldRow("Taş Türü (Taş Simyası)", stoneBox));
            form.Children.Add(MellezoTheme.MakeToggleRow("Lucky Powder (Katalizör) Kullan", catalyst, v => catalyst = v));
            var addBtn = MellezoTheme.MakeButton("+ Kuyruğa Ekle", () =>
            {
                // The add is rejected when there is no selection or the index is past the list.
                // This happens after a reload that returned no items.
                if (itemCombo.SelectedIndex < 0 || itemCombo.SelectedIndex >= choices.Count) { _bot.AddLog("warn", "Simya kuyruğu: önce bir ekipman seçin."); return; }
                // The entry stores the item's slot and name at the time it is added. If the item
                // moves later, the entry still points at the old slot.
                var it = choices[itemCombo.SelectedIndex];
                var entry = new AlchemyQueueEntry
                {
                    Kind = kinds[kindIdx],
                    EquipSlot = it.Slot,
                    ItemName = it.Meta != null ? it.Meta.DisplayName : "#" + it.RefObjId,
                    TargetValue = target,
                    StoneTypeName = stoneBox.Text.Trim(),
                    UseCatalyst = catalyst
                };
                // The queue is shared with the alchemy engine, so the add runs under StateLock.
                lock (_bot.StateLock) _bot.Alchemy.Queue.Add(entry);
                RefreshAlchemyPage();
            }, true, false, false, 28);
            addBtn.Margin = new Thickness(0, 8, 0, 0);
            addBtn.HorizontalAlignment = HorizontalAlignment.Left;
            form.Children.Add(addBtn);
            stack.Children.Add(MellezoTheme.MakeCard("Kuyruğa Simya Görevi Ekle", form));

            _alchQueuePanel = new StackPanel();
            var clear = MellezoTheme.MakeButton("Bitenleri Temizle", () =>
            {
                // Only entries whose status is "Tamam" or "Hata" are removed. Waiting and running
                // entries stay in the queue.
                lock (_bot.StateLock) _bot.Alchemy.Queue.RemoveAll(q => q.Status == "Tamam" || q.Status == "Hata");
                RefreshAlchemyPage();
            }, false, false, false, 24);
            stack.Children.Add(MellezoTheme.MakeCard("Simya Kuyruğu (Sırayla İşlenir)", _alchQueuePanel, clear));
            RefreshAlchemyPage();
            return stack;
        }

        private void RefreshAlchemyPage()
        {
            if (_alchDismantleLbl != null)
            {
                // The dismantle label is rebuilt on every refresh, outside the queue signature
                // check.
                var next = _bot.Alchemy.FindNextDismantleTarget();
                // FindRondoSlot returns 255 when no rondo is found, and the label then shows "yok"
                // instead of a slot.
                byte rondo = _bot.Alchemy.FindRondoSlot(false);
                _alchDismantleLbl.Text = (next != null ? $"Sıradaki: {ItemLabel(next)} (Slot #{next.Slot})" : "Parçalanacak eşya yok")
                    + " · Rondo: " + (rondo != 255 ? "Slot #" + rondo : "yok");
            }
            if (_alchQueuePanel == null) return;
            List<AlchemyQueueEntry> queue;
            // The queue is copied under the lock and rows are built from the copy without holding
            // it.
            lock (_bot.StateLock) queue = _bot.Alchemy.Queue.ToList();
            // Each entry adds its hash code and status to the signature, so a status change or an
            // add or remove redraws the list.
            string sig = string.Join(",", queue.Select(q => $"{q.GetHashCode()}:{q.Status}"));
            if (SameItemsSig(_alchQueuePanel, sig)) return;
            _alchQueuePanel.Children.Clear();
            if (queue.Count == 0) _alchQueuePanel.Children.Add(MakeHintText("Kuyruk boş."));
            foreach (var q in queue)
            {
                // The entry is captured so its delete button removes this object from the live
                // queue.
                var cap = q;
                // Enhance tasks show the target plus and an optional Lucky Powder note. Stone
                // tasks show the count and the stone filter when one was typed.
                string what = q.Kind == AlchemyQueueTaskKind.EquipEnhance
                    ? $"Elixir → +{q.TargetValue}{(q.UseCatalyst ? " (Lucky Powder)" : "")}"
                    : $"Taş x{q.TargetValue}{(string.IsNullOrEmpty(q.StoneTypeName) ? "" : " · " + q.StoneTypeName)}";
                // Statuses are coloured green for "Tamam", red for "Hata" and gold for
                // "İşleniyor". Any other status uses the normal text colour.
                Brush fg = q.Status == "Tamam" ? MellezoTheme.BrJadeBright : q.Status == "Hata" ? MellezoTheme.BrCrimson : q.Status == "İşleniyor" ? MellezoTheme.BrGoldBright : MellezoTheme.TxPrimary;
                var del = MellezoTheme.MakeButton("Sil", () => { lock (_bot.StateLock) _bot.Alchemy.Queue.Remove(cap); RefreshAlchemyPage(); }, false, true, false, 22);
                _alchQueuePanel.Children.Add(MakeItemsRow($"• {q.ItemName} (Slot #{q.EquipSlot}) — {what} · [{q.Status}]", fg, del));
            }
        }

        // ══════════════════════════════════════════════════════════════
        // Tezgah (Stall)
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPageStall()
        {
            var stack = new StackPanel();
            var form = new StackPanel();
            var itemCombo = MellezoTheme.MakeCombo(new string[0], 0, 260, null);
            // Only slots 13 and up are offered, so worn equipment cannot be listed.
            Func<InventoryItem, bool> inBag = i => i.Slot >= 13;
            var choices = FillInventoryCombo(itemCombo, inBag);
            var itemHost = new StackPanel { Orientation = Orientation.Horizontal };
            itemHost.Children.Add(itemCombo);
            var reload = MellezoTheme.MakeButton("↻", () => choices = FillInventoryCombo(itemCombo, inBag), false, false, false, 27);
            reload.Margin = new Thickness(4, 0, 0, 0);
            itemHost.Children.Add(reload);
            form.Children.Add(MakeFieldRow("Çantadaki Eşya", itemHost));
            var priceBox = MellezoTheme.MakeInput("100000", 140);
            form.Children.Add(MakeFieldRow("Fiyat (Gold)", priceBox));
            var addBtn = MellezoTheme.MakeButton("+ Tezgaha Ekle", () =>
            {
                ulong price;
                // Like the alchemy form, the add is rejected when the selection is outside the
                // current choices list.
                if (itemCombo.SelectedIndex < 0 || itemCombo.SelectedIndex >= choices.Count) { _bot.AddLog("warn", "Tezgah: önce çantadan bir eşya seçin."); return; }
                // ulong.TryParse with default styles rejects thousands separators and signs.
                // "100000" is accepted, while "100.000" or "-5" log a warning and add nothing.
                if (!ulong.TryParse(priceBox.Text.Trim(), out price)) { _bot.AddLog("warn", "Tezgah: fiyat geçerli bir sayı değil."); return; }
                var it = choices[itemCombo.SelectedIndex];
                // The new entry's stall slot equals the list length before the add. With 3 entries
                // it gets slot 3 and is shown as "4.".
                _stallItems.Add(new StallItemEntry
                {
                    StallSlot = (byte)_stallItems.Count,
                    InvSlot = it.Slot,
                    RefObjId = it.RefObjId,
                    ItemName = ItemLabel(it),
                    Quantity = it.Quantity,
                    Price = price
                });
                // The refresh builds a new signature that includes the new entry, so the list
                // redraws.
                RefreshStallPage();
            }, true, false, false, 28);
            addBtn.Margin = new Thickness(0, 8, 0, 0);
            addBtn.HorizontalAlignment = HorizontalAlignment.Left;
            form.Children.Add(addBtn);
            stack.Children.Add(MellezoTheme.MakeCard("Tezgah Listesine Eşya Ekle", form));

            _stallListPanel = new StackPanel();
            // Clearing empties the session list. The refresh then shows only the empty-list hint.
            var clear = MellezoTheme.MakeButton("Listeyi Temizle", () => { _stallItems.Clear(); RefreshStallPage(); }, false, true, false, 24);
            stack.Children.Add(MellezoTheme.MakeCard("Tezgah Listesi", _stallListPanel, clear));
            RefreshStallPage();
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
        }

        /// <summary>
        /// Lists the stall entries and marks those whose bag slot no longer holds the listed item
        /// (checked against a bag copy taken under StateLock).
        /// </summary>
        private void RefreshStallPage()
        {
            if (_stallListPanel == null) return;
            Dictionary<byte, InventoryItem> inv;
            // The bag is copied once under the lock. Every presence check in this refresh uses
            // that copy.
            lock (_bot.StateLock) inv = new Dictionary<byte, InventoryItem>(_bot.State.Inventory);
            // An entry counts as present only when its bag slot still holds the same RefObjId. If
            // another item now sits in slot 20, the entry listed from slot 20 is marked "[çantada
            // yok]".
            Func<StallItemEntry, bool> inBag = s => { InventoryItem it; return inv.TryGetValue(s.InvSlot, out it) && it.RefObjId == s.RefObjId; };
            // Presence is part of the signature, so moving or selling the item redraws the row
            // with the missing marker.
            string sig = string.Join(",", _stallItems.Select(s => $"{s.StallSlot}:{s.InvSlot}:{s.Price}:{s.Enabled}:{inBag(s)}"));
            if (SameItemsSig(_stallListPanel, sig)) return;
            _stallListPanel.Children.Clear();
            // An empty list shows only the hint and returns before the total line is added.
            if (_stallItems.Count == 0) { _stallListPanel.Children.Add(MakeHintText("Tezgah listesi boş.")); return; }
            ulong total = 0;
            foreach (var s in _stallItems.ToList())
            {
                var cap = s;
                bool present = inBag(s);
                // The total counts only entries that are both enabled and still in the bag. With
                // 50,000 enabled and present plus 30,000 disabled, the total is 50,000.
                if (s.Enabled && present) total += s.Price;
                // The toggle flips Enabled on the entry itself, which changes the signature, so
                // the refresh redraws this row.
                var tog = MellezoTheme.MakeButton(s.Enabled ? "Açık" : "Kapalı", () => { cap.Enabled = !cap.Enabled; RefreshStallPage(); }, false, false, s.Enabled, 22);
                var del = MellezoTheme.MakeButton("Sil", () =>
                {
                    // The entry is removed, and every remaining entry is then renumbered from 0,
                    // so the numbering has no gaps.
                    _stallItems.Remove(cap);
                    // Stall slots stay numbered in list order.
                    for (int i = 0; i < _stallItems.Count; i++) _stallItems[i].StallSlot = (byte)i;
                    RefreshStallPage();
                }, false, true, false, 22);
                // The displayed number is StallSlot plus 1, so stall slot 0 is shown as "1.".
                string text = $"{s.StallSlot + 1}. {s.ItemName} (Çanta #{s.InvSlot}) — {s.Price:N0} Gold" + (present ? "" : " [çantada yok]");
                // A missing item is shown in red whether or not it is enabled. Present items use
                // normal or muted text based on Enabled.
                _stallListPanel.Children.Add(MakeItemsRow(text, !present ? MellezoTheme.BrCrimson : s.Enabled ? MellezoTheme.TxPrimary : MellezoTheme.TxMuted, MakeItemsButtons(tog, del)));
            }
            // The total line comes after every entry, so it is always the last child of the panel.
            _stallListPanel.Children.Add(new TextBlock { Text = $"Açık eşyaların toplam değeri: {total:N0} Gold", FontSize = 11.4, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, Margin = new Thickness(0, 6, 0, 0) });
        }

        // ══════════════════════════════════════════════════════════════
        // Ticaret (Trade)
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPageTrade()
        {
            var stack = new StackPanel();
            var opts = new StackPanel();
            _tradeTransportLbl = new TextBlock { Text = "Kervan Hayvanı: -", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrGoldBright, Margin = new Thickness(0, 0, 0, 8) };
            opts.Children.Add(_tradeTransportLbl);
            // The respawn setting lives under the "Misc_RespawnTransport" config key, which this
            // row reads and writes.
            opts.Children.Add(ConfigToggle("Binek / Kervan Hayvanı Ölünce Yeniden Çağır", "Misc_RespawnTransport", true));
            stack.Children.Add(MellezoTheme.MakeCard("Ticaret & Kervan", opts));

            var form = new StackPanel();
            // These locals hold the leg form state. The combos and the star field write them, and
            // the add button reads them.
            int startIdx = 0, endIdx = 1, stars = 5;
            // The starting index passed to each combo matches the local's initial value, so the
            // combo display and the local agree before any change.
            form.Children.Add(MakeFieldRow("Başlangıç Şehri", MellezoTheme.MakeCombo(TradeTownNames, startIdx, 180, (idx, _) => startIdx = idx)));
            form.Children.Add(MakeFieldRow("Varış Şehri", MellezoTheme.MakeCombo(TradeTownNames, endIdx, 180, (idx, _) => endIdx = idx)));
            var transportBox = MellezoTheme.MakeInput("Ironclad Horse", 180);
            form.Children.Add(MakeFieldRow("Kervan Hayvanı", transportBox));
            // The star count is limited to 1–5 and stored in the leg's StarOrQty.
            form.Children.Add(MellezoTheme.MakeNumericFieldRow("Yük Yıldızı", stars, 1, 5, v => stars = v, "★"));
            var addBtn = MellezoTheme.MakeButton("+ Rota Ayağı Ekle", () =>
            {
                // The town names are taken from TradeTownNames by the chosen indexes, and the
                // caravan name is trimmed.
                _tradeLegs.Add(new TradeLegSpec { StartTown = TradeTownNames[startIdx], EndTown = TradeTownNames[endIdx], TransportName = transportBox.Text.Trim(), StarOrQty = stars });
                RefreshTradePage();
            }, true, false, false, 28);
            addBtn.Margin = new Thickness(0, 8, 0, 0);
            addBtn.HorizontalAlignment = HorizontalAlignment.Left;
            form.Children.Add(addBtn);
            stack.Children.Add(MellezoTheme.MakeCard("Ticaret Rotasına Ayak Ekle", form));

            _tradeLegsPanel = new StackPanel();
            stack.Children.Add(MellezoTheme.MakeCard("Ticaret Rotası", _tradeLegsPanel));
            RefreshTradePage();
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
        }

        private void RefreshTradePage()
        {
            // The caravan line reads _bot.Horse on every call and shows HP and whether the
            // character is mounted only while a horse is active.
            if (_tradeTransportLbl != null)
                _tradeTransportLbl.Text = _bot.Horse.HasActiveHorse ? $"Kervan Hayvanı Aktif · HP: {_bot.Horse.HpPercent}% · {(_bot.Horse.IsMounted ? "Üzerinde" : "İnildi")}" : "Kervan Hayvanı: Çağrılmadı";
            if (_tradeLegsPanel == null) return;
            // Each leg adds its hash code and status to the signature, so a status change made
            // elsewhere redraws the list.
            string sig = string.Join(",", _tradeLegs.Select(l => $"{l.GetHashCode()}:{l.Status}"));
            if (SameItemsSig(_tradeLegsPanel, sig)) return;
            _tradeLegsPanel.Children.Clear();
            if (_tradeLegs.Count == 0) _tradeLegsPanel.Children.Add(MakeHintText("Henüz rota ayağı eklenmedi."));
            // The loop index gives the 1-based leg number in the row text, so numbers shift after
            // a delete.
            for (int i = 0; i < _tradeLegs.Count; i++)
            {
                // The leg is declared inside the loop, so each delete button's closure removes its
                // own leg.
                var leg = _tradeLegs[i];
                var del = MellezoTheme.MakeButton("Sil", () => { _tradeLegs.Remove(leg); RefreshTradePage(); }, false, true, false, 22);
                _tradeLegsPanel.Children.Add(MakeItemsRow($"{i + 1}. {leg.StartTown} → {leg.EndTown} · {leg.TransportName} · {leg.StarOrQty}★ · [{leg.Status}]", MellezoTheme.TxPrimary, del));
            }
        }

        // ══════════════════════════════════════════════════════════════
        // Birlik (Union) & Lonca (Guild)
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPageUnionParty()
        {
            var body = new StackPanel();
            // This page only shows a hint and a navigation button, and reads no state.
            body.Children.Add(MakeHintText("Birlik (union) bilgisi bu sürümde sunucu paketlerinden okunmuyor. Parti kurma, davet, eşleştirme ve parti komutları Parti sayfasındadır."));
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(WrapBtn(MellezoTheme.MakeUtilityButton("Parti →", () => NavigateToPage("party"), 26)));
            body.Children.Add(actions);
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = MellezoTheme.MakeCard("Birlik (Union) Partisi", body) };
        }

        private FrameworkElement BuildPageGuild()
        {
            var body = new StackPanel();
            body.Children.Add(MakeHintText("Lonca üyeleri ve lonca deposu bu sürümde sunucu paketlerinden okunmuyor. Lonca sohbetine Parti sayfasındaki Canlı Sohbet sekmesinden yazabilirsiniz."));
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Both buttons only navigate: chat and party live on the "party" page, and the player
            // list lives on "players".
            actions.Children.Add(WrapBtn(MellezoTheme.MakeUtilityButton("Sohbet →", () => NavigateToPage("party"), 26)));
            actions.Children.Add(WrapBtn(MellezoTheme.MakeUtilityButton("Oyuncular →", () => NavigateToPage("players"), 26)));
            body.Children.Add(actions);
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = MellezoTheme.MakeCard("Lonca (Guild)", body) };
        }

        // ══════════════════════════════════════════════════════════════
        // Oyuncular (Players)
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPagePlayers()
        {
            return MellezoTheme.MakeSubTabHost(
                Tuple.Create<string, Func<UIElement>>("Yakındaki Oyuncular", BuildPlayersNearbyTab),
                Tuple.Create<string, Func<UIElement>>("Oturumda Görülenler", BuildPlayersSeenTab));
        }

        private UIElement BuildPlayersNearbyTab()
        {
            // The panel is assigned before the refresh, because the nearby section is skipped
            // while it is null.
            _playersNearbyPanel = new StackPanel();
            RefreshPlayersPage();
            return MellezoTheme.MakeCard("Görüş Alanındaki Oyuncular (Yakından Uzağa)", _playersNearbyPanel);
        }

        private UIElement BuildPlayersSeenTab()
        {
            _playersSeenPanel = new StackPanel();
            RefreshPlayersPage();
            // Clearing empties the session dictionary. The refresh then adds back only the players
            // currently in view.
            var clear = MellezoTheme.MakeButton("Temizle", () => { _gearSpyPlayers.Clear(); RefreshPlayersPage(); }, false, false, false, 24);
            return MellezoTheme.MakeCard("Bu Oturumda Görülen Oyuncular", _playersSeenPanel, clear);
        }

        /// <summary>
        /// Copies the players in view and the own position under StateLock, records each one in
        /// the session list of seen players, and redraws both lists. The nearby list is redrawn
        /// only when a player or a 10 m distance step changes.
        /// </summary>
        private void RefreshPlayersPage()
        {
            List<TrackedPlayer> nearby;
            float myX, myY;
            // The nearby players and the own position are read in one lock, so the distances use a
            // consistent snapshot.
            lock (_bot.StateLock)
            {
                nearby = _bot.PartyPet.NearbyPlayers.Values.ToList();
                myX = _bot.State.WorldX;
                myY = _bot.State.WorldY;
            }
            // Every refresh records each player in view into the session dictionary, even when
            // neither player panel exists.
            foreach (var p in nearby)
            {
                GearSpyPlayer g;
                // The name is stored only when a player is first seen. Later refreshes update
                // position and time but keep the first name.
                if (!_gearSpyPlayers.TryGetValue(p.UniqueId, out g))
                    _gearSpyPlayers[p.UniqueId] = g = new GearSpyPlayer { UniqueId = p.UniqueId, Name = p.Name };
                g.WorldX = p.WorldX;
                g.WorldY = p.WorldY;
                g.LastSeen = DateTime.Now;
            }

            if (_playersNearbyPanel != null)
            {
                // Distance is the flat 2D distance from the own position. For example, own (0, 0)
                // and player (30, 40) give 50 m. Rows are sorted nearest first.
                var rows = nearby.Select(p => Tuple.Create(p, Math.Sqrt((p.WorldX - myX) * (p.WorldX - myX) + (p.WorldY - myY) * (p.WorldY - myY)))).OrderBy(t => t.Item2).ToList();
                // The distance enters the signature in 10 m steps. 50 m and 59 m both give 5,
                // while 61 m gives 6. Small moves therefore do not redraw the rows and their
                // buttons.
                string sig = string.Join(",", rows.Select(t => $"{t.Item1.UniqueId}:{t.Item1.IsDead}:{(int)(t.Item2 / 10)}"));
                if (!SameItemsSig(_playersNearbyPanel, sig))
                {
                    _playersNearbyPanel.Children.Clear();
                    if (rows.Count == 0) _playersNearbyPanel.Children.Add(MakeHintText("Görüş alanında oyuncu yok."));
                    foreach (var t in rows)
                    {
                        // The name is copied per row, so both buttons act on this player.
                        string name = t.Item1.Name;
                        var invite = MellezoTheme.MakeButton("Davet", () =>
                        {
                            // InvitePlayerByName returns false when it cannot invite, and only
                            // then is a warning logged.
                            if (!_bot.PartyPet.InvitePlayerByName(name)) _bot.AddLog("warn", name + " partiye davet edilemedi (görüşte değil ya da parti dolu).");
                        }, false, false, true, 22);
                        var trace = MellezoTheme.MakeButton("Takip Et", () =>
                        {
                            // Trace writes the target name and then switches tracing on in config.
                            // The System page's trace fields show the same settings.
                            _bot.Config.TraceTargetName = name;
                            _bot.Config.TraceEnabled = true;
                            _bot.AddLog("info", "Takip hedefi: " + name);
                        }, false, false, false, 22);
                        // The distance and coordinates are formatted with no decimals, and dead
                        // players get the "[ÖLÜ]" marker.
                        string text = $"• {name} — {t.Item2:0} m · ({t.Item1.WorldX:0}, {t.Item1.WorldY:0}){(t.Item1.IsDead ? " [ÖLÜ]" : "")}";
                        _playersNearbyPanel.Children.Add(MakeItemsRow(text, t.Item1.IsDead ? MellezoTheme.BrCrimson : MellezoTheme.TxPrimary, MakeItemsButtons(invite, trace)));
                    }
                }
            }

            if (_playersSeenPanel != null)
            {
                // The seen list has no buttons, so it is rebuilt on every refresh without a
                // signature.
                _playersSeenPanel.Children.Clear();
                // Only the 100 most recently seen players are shown. The dictionary itself keeps
                // all of them.
                var seen = _gearSpyPlayers.Values.OrderByDescending(g => g.LastSeen).Take(100).ToList();
                if (seen.Count == 0) _playersSeenPanel.Children.Add(MakeHintText("Bu oturumda henüz oyuncu görülmedi."));
                foreach (var g in seen)
                    _playersSeenPanel.Children.Add(MakeItemsRow($"• {g.Name} — Son Görülme: {g.LastSeen:HH:mm:ss} · ({g.WorldX:0}, {g.WorldY:0})", MellezoTheme.TxSecondary, null));
            }
        }

        // ══════════════════════════════════════════════════════════════
        // Akademi (Academy)
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPageAcademy()
        {
            var body = new StackPanel();
            // Auto-invite is bound to the "Academy_Enabled" config key, next to the password key
            // below.
            body.Children.Add(ConfigToggle("Akademi Şifresiyle Otomatik Parti Daveti", "Academy_Enabled", false));
            // The password is stored as typed, with no trimming.
            body.Children.Add(MakeFieldRow("Akademi Şifresi", MellezoTheme.MakeInput(_bot.Config.GetStr("Academy_Password", ""), 200, s => _bot.Config.SetStr("Academy_Password", s))));
            body.Children.Add(MakeHintText("Size PM olarak tam olarak bu şifreyi yazan oyuncu, görüş alanınızdaysa ve partide yer varsa partiye davet edilir. Şifre boşsa özellik çalışmaz."));
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = MellezoTheme.MakeCard("Akademi Şifresi (PM ile Davet)", body) };
        }

        // ══════════════════════════════════════════════════════════════
        // Görevler (Quests)
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPageQuests()
        {
            var stack = new StackPanel();
            var opts = new StackPanel();
            // Same pair of keys as the town options tab: the switch shows on if either is set and
            // writes both.
            opts.Children.Add(MellezoTheme.MakeToggleRow("Şehirdeki Görevleri Otomatik Teslim Et (NavMesh)", _bot.Config.GetBool("Town_TurnInQuests", false) || _bot.Config.GetBool("Quest_AutoTurnIn", false), v => { _bot.Config.SetBool("Town_TurnInQuests", v); _bot.Config.SetBool("Quest_AutoTurnIn", v); }));
            // This card holds the one switch that writes both turn-in keys together.
            stack.Children.Add(MellezoTheme.MakeCard("Görev Seçenekleri", opts));
            // The count label starts at 0, and RefreshQuestPage replaces it with the active count
            // and the quest database size.
            _questInfoLbl = new TextBlock { Text = "Aktif görev: 0", FontSize = 11.2, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrJadeBright, VerticalAlignment = VerticalAlignment.Center };
            _questListPanel = new StackPanel();
            stack.Children.Add(MellezoTheme.MakeCard("Aktif Görevler", _questListPanel, _questInfoLbl));
            RefreshQuestPage();
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
        }

        private void RefreshQuestPage()
        {
            // The label update is skipped along with the list while the panel is null.
            if (_questListPanel == null) return;
            List<ActiveQuestInfo> quests;
            // Quests are copied under the lock, sorted by name.
            lock (_bot.StateLock) quests = _bot.Quests.ActiveQuests.Values.OrderBy(q => q.Name).ToList();
            if (_questInfoLbl != null) _questInfoLbl.Text = $"Aktif: {quests.Count} · Görev Veritabanı: {_bot.Db.Quests.Count}";
            _questListPanel.Children.Clear();
            if (quests.Count == 0) _questListPanel.Children.Add(MakeHintText("Aktif görev yok (karakter verisi geldiğinde görevler burada listelenir)."));
            foreach (var q in quests)
            {
                // A quest counts as done when its status contains "Tamam". A null status is
                // treated as not done.
                bool done = q.Status != null && q.Status.Contains("Tamam");
                _questListPanel.Children.Add(MakeItemsRow($"• {q.Name} (#{q.QuestId}) — İlerleme: {q.ProgressCount} · {q.Status} · {q.UpdatedAt:HH:mm:ss}", done ? MellezoTheme.BrJadeBright : MellezoTheme.TxPrimary, null));
            }
        }

        // ══════════════════════════════════════════════════════════════
        // Sistem
        // ══════════════════════════════════════════════════════════════
        private FrameworkElement BuildPageSystem()
        {
            var stack = new StackPanel();

            var ui = new StackPanel();
            // Expert mode updates the field and the "UI_ExpertMode" config key first, then redraws
            // the sidebar and the stage header, which read the new mode.
            ui.Children.Add(MellezoTheme.MakeToggleRow("Uzman Mod (Tüm Modüller Kenar Çubuğunda)", _isExpertMode, v => { _isExpertMode = v; _bot.Config.SetBool("UI_ExpertMode", v); ApplySidebarModeVisuals(); UpdateStageHeaderForActivePage(); }));
            // This writes the LowCpuTrayMode config property.
            ui.Children.Add(MellezoTheme.MakeToggleRow("Simge Durumunda Sistem Tepsisine Gizle (Düşük CPU)", _bot.Config.LowCpuTrayMode, v => _bot.Config.LowCpuTrayMode = v));
            var compact = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // The button switches the window into compact mode through SetCompactMode(true).
            compact.Children.Add(WrapBtn(MellezoTheme.MakeButton("▣ Kompakt Moda Geç", () => SetCompactMode(true), true, false, false, 28)));
            ui.Children.Add(compact);
            stack.Children.Add(MellezoTheme.MakeCard("Arayüz", ui));

            var client = new StackPanel();
            // The auto-centre setting is bound to the "Sys_AutoCenterDx9" config key.
            client.Children.Add(ConfigToggle("Açılan Oyun Penceresini Otomatik Ortala (DX9)", "Sys_AutoCenterDx9", true));
            stack.Children.Add(MellezoTheme.MakeCard("Oyun İstemcisi", client));

            var trace = new StackPanel();
            // These two rows edit the same TraceEnabled and TraceTargetName properties that the
            // "Takip Et" button on the players page sets.
            trace.Children.Add(MellezoTheme.MakeToggleRow("Oyuncu Takibi (Trace) Etkin", _bot.Config.TraceEnabled, v => _bot.Config.TraceEnabled = v));
            trace.Children.Add(MakeFieldRow("Takip Edilecek Oyuncu", MellezoTheme.MakeInput(_bot.Config.TraceTargetName, 200, s => _bot.Config.TraceTargetName = s)));
            stack.Children.Add(MellezoTheme.MakeCard("Takip (Trace)", trace));

            var paths = new StackPanel();
            // Each path is shown in a read-only box. A null path is shown as an empty box.
            Action<string, string> addPath = (label, path) =>
            {
                var box = MellezoTheme.MakeInput(path ?? "", 320);
                box.IsReadOnly = true;
                paths.Children.Add(MakeFieldRow(label, box));
            };
            addPath("Oyun Klasörü", _clientDir);
            addPath("Profil Klasörü", _bot.ProfilesDir);
            addPath("Rota Klasörü", _bot.GetRoutesDir());
            // The program folder comes from the running AppDomain's base directory.
            addPath("Program Klasörü", AppDomain.CurrentDomain.BaseDirectory);
            stack.Children.Add(MellezoTheme.MakeCard("Klasörler", paths));

            // The page sits in a scroll viewer because its four cards can be taller than the
            // window.
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
        }
    }
}
