/*
 * Builds the main window's recovery banner cards, starts the game client, runs the profile actions
 * (undo, export, import, reset to defaults), and drives sidebar search and page navigation.
 * Navigation resolves a key against AllPages and falls back to the first page when nothing
 * matches. It restyles three sets of sidebar rows and updates the stage header. It then builds
 * each page only once through BuildPageByKey and keeps it in _pageCache. Every action that
 * rewrites the config calls InvalidateAllCachedPages (which builds the active page again) and
 * SyncQuickSettingWidgets afterwards, so pages built earlier do not keep showing old values.
 * Outcomes and errors are reported through _bot.AddLog rather than dialogs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorleTia.Core;
using Microsoft.Win32;

namespace TorleTia.UI
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Lays the banner out in four grid columns: a fixed 4-pixel accent stripe, the glyph, the
        /// text (star width, so it takes whatever space remains) and the action buttons. The slim
        /// flag puts title and subtitle on one line with smaller fonts and tighter margins. Without
        /// it the title sits above a wrapping subtitle. All colours arrive as hex strings and are
        /// turned into brushes by MellezoTheme.Solid.
        /// </summary>
        private Border BuildRecoveryBannerCard(string accentHex, string bgHex,
            string borderHex, string glyph, string title, string subtitle,
            UIElement[] actions, bool slim)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Only the left corners are rounded, with radius 7, so the stripe follows the outer
            // border's radius of 7.
            var stripe = new Border
            {
                Background = MellezoTheme.Solid(accentHex),
                CornerRadius = new CornerRadius(7, 0, 0, 7)
            };
            grid.Children.Add(stripe);

            var glyphText = new TextBlock
            {
                Text = glyph,
                FontSize = slim ? 15 : 20,
                Foreground = MellezoTheme.Solid(accentHex),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(slim ? 10 : 14, 0, slim ? 8 : 12, 0)
            };
            Grid.SetColumn(glyphText, 1);
            grid.Children.Add(glyphText);

            if (slim)
            {
                // A WrapPanel keeps "title — subtitle" on one line and moves the subtitle down
                // only when the width runs out.
                var inlineText = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 10, 6) };
                inlineText.Children.Add(new TextBlock
                {
                    Text = title + "  —  ",
                    FontSize = 11.8,
                    FontWeight = FontWeights.Bold,
                    Foreground = MellezoTheme.TxPrimary,
                    VerticalAlignment = VerticalAlignment.Center
                });
                inlineText.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 11.0,
                    Foreground = MellezoTheme.TxSecondary,
                    VerticalAlignment = VerticalAlignment.Center
                });
                Grid.SetColumn(inlineText, 2);
                grid.Children.Add(inlineText);
            }
            else
            {
                var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 10, 12, 10) };
                textStack.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = MellezoTheme.TxPrimary
                });
                textStack.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 11.2,
                    Foreground = MellezoTheme.TxSecondary,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                Grid.SetColumn(textStack, 2);
                grid.Children.Add(textStack);
            }

            var actionsPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, slim ? 8 : 14, 0)
            };
            // A null actions array still adds an empty panel to column 3.
            if (actions != null)
            {
                for (int i = 0; i < actions.Length; i++)
                {
                    // Every action except the last gets a 6-pixel right gap, so three buttons end
                    // up with gaps 6, 6 and whatever the last already had. This replaces any
                    // margin the caller set on them. Elements that are not FrameworkElement get no
                    // gap.
                    if (actions[i] is FrameworkElement fe && i + 1 < actions.Length)
                        fe.Margin = new Thickness(0, 0, 6, 0);
                    actionsPanel.Children.Add(actions[i]);
                }
            }
            Grid.SetColumn(actionsPanel, 3);
            grid.Children.Add(actionsPanel);

            return new Border
            {
                Background = MellezoTheme.Solid(bgHex),
                BorderBrush = MellezoTheme.Solid(borderHex),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Child = grid
            };
        }

        /// <summary>
        /// Launches the client from _clientDir through the proxy. Both follow-up settings are read
        /// at the moment of launch: auto-centering defaults to on and hiding defaults to off. Each
        /// watcher is handed the process id the proxy reports after the launch.
        /// </summary>
        private void LaunchGameClientSafe()
        {
            string err;
            if (_bot.Proxy.LaunchClient(_clientDir, out err))
            {
                // A successful launch also dismisses the no-client banner for this session.
                _dismissedNoClientBanner = true;
                if (_bot.Config.GetBool("Sys_AutoCenterDx9", true))
                {
                    int pidAfterLaunch = _bot.Proxy.LaunchedClientPid;
                    ClientWindowHelper.WatchAndCenterNewClient(pidAfterLaunch, m => _bot.AddLog("info", m));
                }
                if (_bot.Config.GetBool("HideClientOnStart", false))
                {
                    int pidForHide = _bot.Proxy.LaunchedClientPid;
                    // The callback queues UpdateClientHideButtonVisuals on the window's
                    // dispatcher, so the hide button is refreshed on the UI thread whichever
                    // thread the helper reports from.
                    ClientWindowHelper.WaitAndHideClientWindow(pidForHide, m =>
                    {
                        _bot.AddLog("info", m);
                        Dispatcher.BeginInvoke(new Action(UpdateClientHideButtonVisuals));
                    });
                }
            }
            else
            {
                // The proxy's error text is logged when there is one; otherwise a fixed message
                // asks the user to check the game folder.
                _bot.AddLog("error", err ?? "sro_client.exe başlatılamadı — lütfen oyun klasörünü kontrol edin.");
            }
        }

        /// <summary>
        /// When UndoLastChange reports success, all cached pages are dropped, the visible one is
        /// built again and the quick widgets are resynced, so the restored values show. When
        /// there is nothing to undo, only a warning is logged and the UI is left unchanged.
        /// </summary>
        private void HandleUndoClick()
        {
            if (_bot.UndoLastChange())
            {
                InvalidateAllCachedPages();
                SyncQuickSettingWidgets();
            }
            else
            {
                _bot.AddLog("warn", "Geri alınacak önceki ayar değişikliği bulunmuyor.");
            }
        }

        private void HandleExportJsonClick()
        {
            // The suggested file name comes from the active profile name with spaces turned into
            // underscores. For example, "My Profile" becomes "My_Profile.json", and a null name
            // gives "TorleTia.json".
            var dlg = new SaveFileDialog
            {
                Title = "TorleTia Profilini JSON Olarak Dışa Aktar",
                Filter = "JSON Profil Dosyası (*.json)|*.json|INI Profil (*.ini)|*.ini",
                FileName = (_bot.Config.ActiveProfileName ?? "TorleTia").Replace(" ", "_") + ".json"
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The engines' current values are copied into the config before writing, so
                    // the file matches the running state and not the last saved one.
                    _bot.SyncEnginesToConfig();
                    // The extension check ignores case, so ".INI" also takes the Config.Save path.
                    // Any other extension is written as JSON.
                    if (dlg.FileName.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
                        _bot.Config.Save(dlg.FileName);
                    else
                        _bot.Config.ExportToJson(dlg.FileName);
                    _bot.AddLog("green", "Profil başarıyla dışa aktarıldı: " + System.IO.Path.GetFileName(dlg.FileName));
                }
                catch (Exception ex) { _bot.AddLog("error", "Profil dışa aktarma hatası: " + ex.Message); }
            }
        }

        /// <summary>
        /// The dialog accepts JSON, INI or any file. Parsing is left entirely to ImportFromJson,
        /// which reports failure through its return value and err.
        /// </summary>
        private void HandleImportJsonClick()
        {
            var dlg = new OpenFileDialog
            {
                Title = "TorleTia Profili İçe Aktar (JSON / INI)",
                Filter = "TorleTia Profil (*.json;*.ini)|*.json;*.ini|Tüm Dosyalar|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The undo step is recorded before the import is tried. It is therefore
                    // recorded even when ImportFromJson returns false or throws.
                    _bot.RecordUndoEditGesture();
                    string err;
                    if (_bot.Config.ImportFromJson(dlg.FileName, out err))
                    {
                        // After a successful import, settings go out to the engines and the
                        // auto-login data to the proxy. An auto-save is requested, and only then
                        // are the pages rebuilt to read the new values.
                        _bot.SyncConfigToEngines();
                        _bot.SyncAutoLoginToProxy();
                        _bot.RequestAutoSave();
                        InvalidateAllCachedPages();
                        SyncQuickSettingWidgets();
                        _bot.AddLog("green", "Profil başarıyla içe aktarıldı: " + System.IO.Path.GetFileName(dlg.FileName));
                    }
                    else
                    {
                        // A failed import with no error text is logged as an unknown format.
                        _bot.AddLog("error", "Profil içe aktarılamadı: " + (err ?? "Bilinmeyen format."));
                    }
                }
                catch (Exception ex) { _bot.AddLog("error", "Profil içe aktarma hatası: " + ex.Message); }
            }
        }

        /// <summary>
        /// With skipConfirm true the Yes/No question is skipped. Otherwise any answer but Yes
        /// returns before anything changes.
        /// </summary>
        private void HandleResetDefaultsClick(bool skipConfirm = false)
        {
            if (!skipConfirm)
            {
                var confirm = MessageBox.Show(
                    "Tüm iksir, savaş, toplama ve şehir ayarları varsayılan değerlere sıfırlansın mı?\n(Giriş bilgileriniz ve sunucu ayarlarınız korunur; gerekirse 'Geri Al' ile geri dönebilirsiniz.)",
                    "TorleTia — Varsayılana Dön",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
            }

            // The undo step is recorded before ResetToDefaults, which is what lets the user revert
            // the reset. The rest follows the import sequence except that nothing is pushed to the
            // proxy.
            _bot.RecordUndoEditGesture();
            _bot.Config.ResetToDefaults();
            _bot.SyncConfigToEngines();
            _bot.RequestAutoSave();
            InvalidateAllCachedPages();
            SyncQuickSettingWidgets();
            _bot.AddLog("gold", "Ayarlar varsayılan değerlere döndürüldü (Geri Al ile eski ayarlarınıza dönebilirsiniz).");
        }

        /// <summary>
        /// Returns the key of the first page whose title, keywords or subtitle contains the
        /// trimmed, lower-cased query. For example, " Pot " is searched as "pot". Pages are checked
        /// before any SubSettingSearchIndex entry, which matches on Item2 or Item3 and returns its
        /// Item1. A null or blank query, or no match at all, returns null.
        /// </summary>
        private string FindFirstMatchedPageKey(string query)
        {
            string q = (query ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(q)) return null;
            foreach (var p in AllPages)
            {
                if (p.Title.ToLowerInvariant().Contains(q) || p.Keywords.ToLowerInvariant().Contains(q) || p.Subtitle.ToLowerInvariant().Contains(q))
                    return p.Key;
            }
            foreach (var si in SubSettingSearchIndex)
            {
                if (si.Item2.ToLowerInvariant().Contains(q) || si.Item3.ToLowerInvariant().Contains(q))
                    return si.Item1;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the search results list. ApplySidebarModeVisuals runs first, even when the
        /// panel does not exist or the query is blank. A blank query leaves the list cleared.
        /// </summary>
        public void ApplySidebarSearchFilter(string query)
        {
            string q = (query ?? "").Trim().ToLowerInvariant();
            ApplySidebarModeVisuals();
            if (_searchResultsPanel == null) return;
            _searchResultsPanel.Children.Clear();
            if (string.IsNullOrEmpty(q)) return;

            int count = 0;
            foreach (var page in AllPages)
            {
                // This is the first index entry belonging to this page (keys compared ignoring
                // case) whose text matches. When one exists, its Item2 is shown under the title in
                // place of the page group, in a different colour.
                var sub = SubSettingSearchIndex.FirstOrDefault(s =>
                    string.Equals(s.Item1, page.Key, StringComparison.OrdinalIgnoreCase) &&
                    (s.Item2.ToLowerInvariant().Contains(q) || s.Item3.ToLowerInvariant().Contains(q)));
                bool matched = page.Title.ToLowerInvariant().Contains(q) ||
                               page.Keywords.ToLowerInvariant().Contains(q) ||
                               page.Subtitle.ToLowerInvariant().Contains(q) ||
                               sub != null;
                // Each page produces at most one row, and rows follow AllPages order.
                if (!matched) continue;
                count++;

                // The key is copied into a local per iteration so each row's handlers navigate to
                // their own page.
                string capKey = page.Key;
                var entryPanel = new StackPanel();
                var titleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var icon = new Image
                {
                    Source = MellezoIcons.GetPageIcon(capKey),
                    Width = 18, Height = 18,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
                titleRow.Children.Add(icon);
                titleRow.Children.Add(new TextBlock
                {
                    Text = page.Title,
                    FontSize = 11.6,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (_activePageKey == capKey) ? MellezoTheme.BrGoldBright : MellezoTheme.TxPrimary,
                    VerticalAlignment = VerticalAlignment.Center
                });
                entryPanel.Children.Add(titleRow);
                entryPanel.Children.Add(new TextBlock
                {
                    Text = sub != null ? "↳ " + sub.Item2 : "↳ " + page.Group,
                    FontSize = 9.6,
                    Foreground = sub != null ? MellezoTheme.BrJadeBright : MellezoTheme.TxMuted,
                    Margin = new Thickness(26, 1, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                var row = new Border
                {
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(0, 1.5, 0, 1.5),
                    CornerRadius = new CornerRadius(5),
                    BorderThickness = new Thickness(1),
                    BorderBrush = (_activePageKey == capKey) ? MellezoTheme.BrBorderBronze : MellezoTheme.BrBorderSubtle,
                    Background = (_activePageKey == capKey) ? MellezoTheme.BgSelectedGold : MellezoTheme.BgCard,
                    Cursor = Cursors.Hand,
                    Child = entryPanel
                };
                row.Tag = "MELLEZO_BTN";
                row.MouseEnter += (s, e) => row.Background = MellezoTheme.BgHover;
                // On mouse leave the row checks _activePageKey again at that moment, so its colour
                // follows the page that is active now, not the one active when the row was built.
                row.MouseLeave += (s, e) => row.Background = (_activePageKey == capKey) ? MellezoTheme.BgSelectedGold : MellezoTheme.BgCard;
                // Both button events are marked handled so they do not bubble to ancestor
                // elements. Navigation happens when the button is released.
                row.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
                row.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    NavigateToPage(capKey);
                };
                _searchResultsPanel.Children.Add(row);
            }

            // When nothing matched, a hint with example search terms is shown in place of results.
            if (count == 0)
            {
                _searchResultsPanel.Children.Add(new TextBlock
                {
                    Text = "Eşleşen ayar veya modül bulunamadı.\n(Örn: pot, zerk, astral, rondo, ks, ping, f8)",
                    FontSize = 10.6,
                    Foreground = MellezoTheme.TxMuted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 8, 4, 4)
                });
            }
        }

        /// <summary>
        /// Returns the page keys in AllPages order as a new array on every call.
        /// </summary>
        public static string[] GetAllPageKeys()
        {
            var list = from p in AllPages select p.Key;
            return list.ToArray();
        }

        /// <summary>
        /// An unknown _activePageKey falls back to the first page. The title is upper-cased with
        /// MellezoTheme.TrCulture instead of the current culture. The "protection" page uses a fixed
        /// title.
        /// </summary>
        private void UpdateStageHeaderForActivePage()
        {
            var page = AllPages.FirstOrDefault(p => string.Equals(p.Key, _activePageKey, StringComparison.OrdinalIgnoreCase)) ?? AllPages[0];
            if (_stageHeaderTitle != null)
            {
                _stageHeaderTitle.Text = (page.Key == "protection") ? "KORUMA AYARLARI" : page.Title.ToUpper(MellezoTheme.TrCulture);
            }
            if (_stageHeaderSub != null)
            {
                // On the overview page the subtitle and utility bar are collapsed. The subtitle
                // text, with its expert or simple mode prefix, is still set.
                bool showSub = page.Key != "overview";
                _stageHeaderSub.Visibility = showSub ? Visibility.Visible : Visibility.Collapsed;
                _stageHeaderSub.Text = (_isExpertMode ? "Uzman Mod · " : "Basit Mod · ") + page.Subtitle;
            }
            if (_stageUtilityBar != null)
            {
                _stageUtilityBar.Visibility = (page.Key == "overview") ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// A null or unknown key falls back to AllPages[0], because the ignore-case comparison
        /// never matches null. _activePageKey takes the key's spelling from AllPages, and it must
        /// be set before the header update, which reads it.
        /// </summary>
        public void NavigateToPage(string key)
        {
            var page = AllPages.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) ?? AllPages[0];
            _activePageKey = page.Key;
            // Each label map is indexed with the keys of its row map, so a row key missing from
            // the label map would throw KeyNotFoundException. Compact rows change colour only, not
            // font weight.
            foreach (var kv in _navRowMap)
            {
                bool isActive = string.Equals(kv.Key, page.Key, StringComparison.OrdinalIgnoreCase);
                kv.Value.Background = isActive ? MellezoTheme.BgSelectedGold : Brushes.Transparent;
                kv.Value.BorderBrush = isActive ? MellezoTheme.BrGoldBright : Brushes.Transparent;
                _navLabelMap[kv.Key].Foreground = isActive ? MellezoTheme.BrGoldBright : MellezoTheme.TxSecondary;
                _navLabelMap[kv.Key].FontWeight = isActive ? FontWeights.Bold : FontWeights.Medium;
            }
            foreach (var kv in _simpleNavRowMap)
            {
                bool isActive = string.Equals(kv.Key, page.Key, StringComparison.OrdinalIgnoreCase);
                kv.Value.Background = isActive ? MellezoTheme.BgSelectedGold : Brushes.Transparent;
                kv.Value.BorderBrush = isActive ? MellezoTheme.BrGoldBright : Brushes.Transparent;
                _simpleNavLabelMap[kv.Key].Foreground = isActive ? MellezoTheme.BrGoldBright : MellezoTheme.TxSecondary;
                _simpleNavLabelMap[kv.Key].FontWeight = isActive ? FontWeights.Bold : FontWeights.Medium;
            }
            foreach (var kv in _compactNavRowMap)
            {
                bool isActive = string.Equals(kv.Key, page.Key, StringComparison.OrdinalIgnoreCase);
                kv.Value.Background = isActive ? MellezoTheme.BgSelectedGold : Brushes.Transparent;
                kv.Value.BorderBrush = isActive ? MellezoTheme.BrGoldBright : Brushes.Transparent;
                _compactNavLabelMap[kv.Key].Foreground = isActive ? MellezoTheme.BrGoldBright : MellezoTheme.TxSecondary;
            }

            UpdateStageHeaderForActivePage();
            FrameworkElement pageElement;
            // A page is built the first time its key is visited and reused after that. Only
            // InvalidateAllCachedPages forces a rebuild, which is why the profile actions call it.
            if (!_pageCache.TryGetValue(page.Key, out pageElement))
            {
                pageElement = BuildPageByKey(page.Key);
                _pageCache[page.Key] = pageElement;
            }

            // In compact mode the overview shows the cockpit panel instead of a page, and every
            // other page goes into the compact sub host under its title. Whichever host is not
            // used has its Content cleared first, because a WPF element cannot be the logical
            // child of two hosts at once.
            if (_isCompactMode)
            {
                bool isCockpit = string.Equals(page.Key, "overview", StringComparison.OrdinalIgnoreCase);
                _compactCockpitPanel.Visibility = isCockpit ? Visibility.Visible : Visibility.Collapsed;
                if (_compactSubHostWrap != null) _compactSubHostWrap.Visibility = isCockpit ? Visibility.Collapsed : Visibility.Visible;
                if (_compactSubTitle != null) _compactSubTitle.Text = page.Title;
                _pageHost.Content = null;
                _compactSubPageHost.Content = isCockpit ? null : pageElement;
            }
            else
            {
                if (_compactSubHostWrap != null) _compactSubHostWrap.Visibility = Visibility.Collapsed;
                _compactSubPageHost.Content = null;
                _pageHost.Content = pageElement;
            }
            // Live data is refreshed only after the page has been placed in its host.
            RefreshActivePageLiveData(page.Key);
        }

        /// <summary>
        /// The switch compares keys exactly and is case-sensitive. NavigateToPage always passes the
        /// key as spelled in AllPages. A key that no case handles builds the overview page, and
        /// NavigateToPage then caches that page under the unknown key.
        /// </summary>
        private FrameworkElement BuildPageByKey(string key)
        {
            switch (key)
            {
                case "overview":        return BuildPageOverview();
                case "login":           return BuildPageLogin();
                case "autoconfig":      return BuildPageAutoConfig();
                case "notifications":   return BuildPageNotifications();
                case "protection":      return BuildPageProtection();
                case "attack":          return BuildPageAttack();
                case "mastery":         return BuildPageMastery();
                case "area":            return BuildPageTrainingArea();
                case "map":             return BuildPageMap();
                case "town":            return BuildPageTown();
                case "pickfilter":      return BuildPagePickFilter();
                case "inventory":       return BuildPageInventory();
                case "alchemy":         return BuildPageAlchemy();
                case "stall":           return BuildPageStall();
                case "trade":           return BuildPageTrade();
                case "pet":             return BuildPagePet();
                case "party":           return BuildPageParty();
                case "union":           return BuildPageUnionParty();
                case "players":         return BuildPagePlayers();
                case "guild":           return BuildPageGuild();
                case "academy":         return BuildPageAcademy();
                case "quest":           return BuildPageQuests();
                case "conditions":      return BuildPageConditions();
                case "sound":           return BuildPageSound();
                case "keybindings":     return BuildPageKeybindings();
                case "system":          return BuildPageSystem();
            }
            return BuildPageOverview();
        }
    }
}
