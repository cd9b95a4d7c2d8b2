/*
 * Builds the WPF element trees for the window's narrow navigation rail and its main work area, and
 * wires mouse handlers that call other MainWindow members such as NavigateToPage, SetCompactMode
 * and LaunchGameClientSafe. The rail registers each nav button and label in _compactNavRowMap and
 * _compactNavLabelMap by page key, and its hover handlers read _activePageKey so they leave the
 * active item's styling alone. BuildNormalWorkspace stores the stage grid, header texts, utility
 * bar and page host in fields, then adds the console built by BuildBottomConsole. The console
 * fills _consoleFilterPills and _consoleFilterLabels under matching keys before it calls
 * SetConsoleFilter("all"), which depends on both dictionaries and refreshes the feed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TorleTia.UI
{
    public sealed partial class MainWindow : Window
    {
        #region Sidebar

        /// <summary>
        /// Returns a bordered two-row grid. The nav buttons fill the star-sized top row, and the
        /// launch and expand tiles sit in the auto-sized bottom row, so they stay pinned to the
        /// bottom edge at any rail height.
        /// </summary>
        private Border BuildCompactIconRail()
        {
            // Only the right edge has a border line, which separates the rail from the content
            // beside it.
            Border outerBorder = new Border
            {
                Background = MellezoTheme.BgSidebar,
                BorderBrush = MellezoTheme.BrBorderSubtle,
                BorderThickness = new Thickness(0, 0, 1, 0)
            };

            Grid rootGrid = new Grid();

            // Row 0 takes all leftover height and row 1 takes only what its content needs.
            // navStack is never given a row, so it stays in row 0 by default.
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Nav ikonları (üstte)
            StackPanel navStack = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            // Builds one button per SimplePrimaryNav entry. Item1 is the page key used for the
            // icon, the maps and navigation; Item2 becomes the tooltip and Item3 the visible
            // label.
            foreach (Tuple<string, string, string> item in SimplePrimaryNav)
            {
                // Every handler below closes over this key, so each button compares and navigates
                // with its own page key.
                string key = item.Item1;
                StackPanel content = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 6)
                };

                Image icon = new Image
                {
                    Source = MellezoIcons.GetPageIcon(key),
                    Width = 22,
                    Height = 22,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // High-quality scaling keeps the icon smoother when its source is resized to 22 by
                // 22.
                RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
                content.Children.Add(icon);

                TextBlock lbl = new TextBlock
                {
                    Text = item.Item3,
                    FontSize = 9.4,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = MellezoTheme.TxSecondary,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0)
                };
                content.Children.Add(lbl);

                // Only the left edge has width, and its brush starts transparent. The button
                // therefore reserves that strip, and a brush set later on BorderBrush shows as a
                // left accent without shifting the content.
                Border btn = new Border
                {
                    BorderThickness = new Thickness(2.5, 0, 0, 0),
                    BorderBrush = Brushes.Transparent,
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = "MELLEZO_BTN",
                    Child = content,
                    ToolTip = item.Item2
                };

                btn.MouseEnter += (s, e) =>
                {
                    // _activePageKey is read when the event fires, not when the button is built,
                    // so hovering the current page never overwrites its active look.
                    if (_activePageKey != key)
                    {
                        btn.Background = MellezoTheme.BgHover;
                        lbl.Foreground = MellezoTheme.TxPrimary;
                    }
                };
                btn.MouseLeave += (s, e) =>
                {
                    // Leaving restores the idle colours only for inactive items; the active item
                    // keeps whatever styling was applied to it.
                    if (_activePageKey != key)
                    {
                        btn.Background = Brushes.Transparent;
                        lbl.Foreground = MellezoTheme.TxSecondary;
                    }
                };
                // Marking the press as handled stops it bubbling to ancestors, so the action runs
                // only in the release handler.
                btn.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
                // Navigation fires on button release. No mouse capture is taken, so a press that
                // started elsewhere and is released over this button also navigates.
                btn.MouseLeftButtonUp += (s, e) => { e.Handled = true; NavigateToPage(key); };

                // Uses the indexer, so a duplicate key replaces the earlier entry in both maps
                // while both buttons stay in the stack. A rebuild also overwrites entries instead
                // of throwing.
                _compactNavRowMap[key] = btn;
                _compactNavLabelMap[key] = lbl;
                navStack.Children.Add(btn);
            }
            rootGrid.Children.Add(navStack);

            // Alt kısım: OYNA + genişlet butonu
            StackPanel bottomStack = new StackPanel();

            // Launch tile. Its hover handlers swap the background directly, with no active-state
            // check.
            Border launchMini = new Border
            {
                Height = 42,
                BorderBrush = MellezoTheme.BrBorderSubtle,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Background = MellezoTheme.Solid("#0D221C"),
                Cursor = Cursors.Hand,
                Tag = "MELLEZO_BTN",
                ToolTip = "Oyunu Başlat (sro_client.exe)",
                Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = "▶", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = MellezoTheme.BrEmeraldBright, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = "Oyun", FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = MellezoTheme.BrEmeraldBright, HorizontalAlignment = HorizontalAlignment.Center }
                    }
                }
            };
            launchMini.MouseEnter += (s, e) => { launchMini.Background = MellezoTheme.Solid("#14362C"); };
            launchMini.MouseLeave += (s, e) => { launchMini.Background = MellezoTheme.Solid("#0D221C"); };
            launchMini.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            // Follows the same press and release pattern as the nav buttons, so the launch runs
            // only on release.
            launchMini.MouseLeftButtonUp += (s, e) => { e.Handled = true; LaunchGameClientSafe(); };
            bottomStack.Children.Add(launchMini);

            // Expand tile. On release it leaves the compact layout by calling
            // SetCompactMode(false).
            Border expBtn = new Border
            {
                Height = 34,
                BorderBrush = MellezoTheme.BrBorderSubtle,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Background = MellezoTheme.Solid("#0A0D13"),
                Cursor = Cursors.Hand,
                Tag = "MELLEZO_BTN",
                ToolTip = "Geniş görünüme geri dön",
                Child = new TextBlock
                {
                    Text = "›",
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = MellezoTheme.BrGoldBright,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            expBtn.MouseEnter += (s, e) => { expBtn.Background = MellezoTheme.BgHover; };
            expBtn.MouseLeave += (s, e) => { expBtn.Background = MellezoTheme.Solid("#0A0D13"); };
            expBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            expBtn.MouseLeftButtonUp += (s, e) => { e.Handled = true; SetCompactMode(false); };
            bottomStack.Children.Add(expBtn);

            // Placing the bottom stack in row 1, the auto-height row, keeps it below the nav list.
            Grid.SetRow(bottomStack, 1);
            rootGrid.Children.Add(bottomStack);

            outerBorder.Child = rootGrid;
            return outerBorder;
        }

        #endregion Sidebar

        #region Workspace

        /// <summary>
        /// The stage (banner, header, page host) goes in the star row and the console in the auto
        /// row, so the console keeps its own height and the page area gets the rest. The stage
        /// fields are reassigned on each call, which replaces any earlier references.
        /// </summary>
        private Grid BuildNormalWorkspace()
        {
            Grid outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Three rows: the banner and header size to their content, and the page host takes all
            // remaining height.
            _stageRootGrid = new Grid { Margin = new Thickness(18, 12, 18, 8) };
            _stageRootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _stageRootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _stageRootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Starts collapsed, so row 0 has zero height while the banner is hidden.
            _recoveryBannerHost = new Border { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 10) };
            Grid.SetRow(_recoveryBannerHost, 0);
            _stageRootGrid.Children.Add(_recoveryBannerHost);

            _stageHeaderRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The title column stretches and its text trims with an ellipsis, so the utility
            // buttons in the auto column always keep their full width.
            _stageHeaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _stageHeaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel leftHdr = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _stageHeaderTitle = new TextBlock
            {
                Text = "KOKPİT",
                FontFamily = MellezoTheme.FontUi,
                FontSize = 17.5,
                FontWeight = FontWeights.ExtraBold,
                Foreground = MellezoTheme.BrGoldBright,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _stageHeaderSub = new TextBlock
            {
                Text = "",
                FontSize = 11.2,
                Foreground = MellezoTheme.TxSecondary,
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            leftHdr.Children.Add(_stageHeaderTitle);
            leftHdr.Children.Add(_stageHeaderSub);
            _stageHeaderRow.Children.Add(leftHdr);

            _stageUtilityBar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Only the undo and export buttons get a right margin; the last button sits flush
            // against the header's right edge.
            Border undoBtn = MellezoTheme.MakeUtilityButton("Geri Al (Undo)", HandleUndoClick, 28);
            undoBtn.ToolTip = "Son yapılan ayar değişikliğini geri al";
            undoBtn.Margin = new Thickness(0, 0, 6, 0);
            Border exportBtn = MellezoTheme.MakeUtilityButton("JSON Dışa Aktar", HandleExportJsonClick, 28);
            exportBtn.ToolTip = "Aktif profili JSON veya INI olarak kaydet";
            exportBtn.Margin = new Thickness(0, 0, 6, 0);
            // Wrapped in a lambda because HandleResetDefaultsClick takes a bool argument, passed
            // here as false.
            Border resetBtn = MellezoTheme.MakeUtilityButton("Varsayılana Dön", () => { HandleResetDefaultsClick(false); }, 28);
            resetBtn.ToolTip = "Ayarları varsayılan değerlere sıfırla";
            _stageUtilityBar.Children.Add(undoBtn);
            _stageUtilityBar.Children.Add(exportBtn);
            _stageUtilityBar.Children.Add(resetBtn);
            Grid.SetColumn(_stageUtilityBar, 1);
            _stageHeaderRow.Children.Add(_stageUtilityBar);

            Grid.SetRow(_stageHeaderRow, 1);
            _stageRootGrid.Children.Add(_stageHeaderRow);

            // Starts empty. Whatever is set as its Content fills the star-sized third row.
            _pageHost = new ContentControl();
            Grid.SetRow(_pageHost, 2);
            _stageRootGrid.Children.Add(_pageHost);

            Grid.SetRow(_stageRootGrid, 0);
            outer.Children.Add(_stageRootGrid);

            // The console goes in the outer grid's auto row, below the stage.
            Border consoleHost = BuildBottomConsole();
            Grid.SetRow(consoleHost, 1);
            outer.Children.Add(consoleHost);

            return outer;
        }

        /// <summary>
        /// Stacks a title bar above a fixed-height body in a StackPanel. Collapsing the body
        /// shrinks the whole console, which lets the workspace's star row grow. Sets
        /// _consoleCountLbl, _consoleChevron, _consoleLogPanel and _consoleBodyBorder as side
        /// effects.
        /// </summary>
        private Border BuildBottomConsole()
        {
            StackPanel host = new StackPanel();

            Border titleBar = new Border
            {
                Background = MellezoTheme.Solid("#0D121B"),
                BorderBrush = MellezoTheme.BrBorderSubtle,
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(16, 5, 14, 5)
            };

            Grid titleGrid = new Grid();
            // Filters go on the left, an empty stretching middle column pushes the actions to the
            // right, and the actions sit on the right.
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Sol: başlık + filtre pills
            StackPanel filters = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            filters.Children.Add(new TextBlock
            {
                Text = "CANLI KONSOL",
                FontSize = 10.4,
                FontWeight = FontWeights.Bold,
                Foreground = MellezoTheme.BrGoldBright,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });

            // Each pair holds a filter key passed to SetConsoleFilter and the label text shown on
            // its pill.
            Tuple<string, string>[] consolePills = new Tuple<string, string>[]
            {
                Tuple.Create("all", "Tümü"),
                Tuple.Create("combat", "Savaş"),
                Tuple.Create("drop", "Drop"),
                Tuple.Create("error", "Hata")
            };
            foreach (Tuple<string, string> pill in consolePills)
            {
                // The release handler captures this local, so each pill applies its own key.
                string filterKey = pill.Item1;
                TextBlock pillLbl = new TextBlock
                {
                    Text = pill.Item2,
                    FontSize = 10.4,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = MellezoTheme.TxSecondary,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Border pillBorder = new Border
                {
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 0, 5, 0),
                    CornerRadius = new CornerRadius(5),
                    BorderThickness = new Thickness(1),
                    BorderBrush = Brushes.Transparent,
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Tag = "MELLEZO_BTN",
                    Child = pillLbl
                };
                pillBorder.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
                pillBorder.MouseLeftButtonUp += (s, e) => { e.Handled = true; SetConsoleFilter(filterKey); };
                // The pill and its label are stored under the same key. SetConsoleFilter looks up
                // each label by its pill's key, so these two dictionaries must stay in step.
                _consoleFilterPills[filterKey] = pillBorder;
                _consoleFilterLabels[filterKey] = pillLbl;
                filters.Children.Add(pillBorder);
            }

            _consoleCountLbl = new TextBlock
            {
                Text = "0 kayıt",
                FontSize = 9.8,
                Foreground = MellezoTheme.TxMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            filters.Children.Add(_consoleCountLbl);
            titleGrid.Children.Add(filters);

            // Sağ: log utility butonları
            StackPanel logActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            Border copyLogBtn = MellezoTheme.MakeUtilityButton("Kopyala", () =>
            {
                try
                {
                    // Takes the first 50 entries in _logItems order and formats each as "[Item1]
                    // [Item2] Item3", one per line. An empty list produces an empty string.
                    IEnumerable<string> copyLines = _logItems.Take(50).Select(it => string.Format("[{0}] [{1}] {2}", it.Item1, it.Item2, it.Item3));
                    // Any exception from building or setting the clipboard text is swallowed by
                    // the empty catch, so the click then has no visible effect.
                    Clipboard.SetText(string.Join(Environment.NewLine, copyLines));
                }
                catch { }
            }, 22);
            copyLogBtn.Padding = new Thickness(8, 0, 8, 0);
            copyLogBtn.Margin = new Thickness(0, 0, 5, 0);
            copyLogBtn.ToolTip = "Son 50 konsol satırını panoya kopyala";

            Border clearLogBtn = MellezoTheme.MakeUtilityButton("Temizle", () =>
            {
                // Empties the shared list, then redraws the console. The notifications page is
                // redrawn only when it is the active page.
                _logItems.Clear();
                RefreshConsoleFeeds();
                if (_activePageKey == "notifications") RefreshLogFeeds();
            }, 22);
            clearLogBtn.Padding = new Thickness(8, 0, 8, 0);
            clearLogBtn.Margin = new Thickness(0, 0, 6, 0);
            clearLogBtn.ToolTip = "Konsol akışını temizle";

            _consoleChevron = new TextBlock
            {
                Text = "▾",
                FontSize = 13,
                Foreground = MellezoTheme.TxSecondary,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                ToolTip = "Konsolu daralt / genişlet"
            };
            _consoleChevron.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            // The handler reads _consoleBodyBorder at click time, so it works even though that
            // field is assigned further down.
            _consoleChevron.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                // Body visibility and the glyph are both derived from the flipped flag, so they
                // stay consistent with it after every click.
                _consoleExpanded = !_consoleExpanded;
                _consoleBodyBorder.Visibility = _consoleExpanded ? Visibility.Visible : Visibility.Collapsed;
                _consoleChevron.Text = _consoleExpanded ? "▾" : "▴";
            };
            logActions.Children.Add(copyLogBtn);
            logActions.Children.Add(clearLogBtn);
            logActions.Children.Add(_consoleChevron);

            Grid.SetColumn(logActions, 2);
            titleGrid.Children.Add(logActions);
            titleBar.Child = titleGrid;
            host.Children.Add(titleBar);

            // Konsol gövdesi
            _consoleLogPanel = new StackPanel { Margin = new Thickness(16, 5, 16, 6) };
            // The body has a fixed height of 82 and scrolls vertically only. With horizontal
            // scrolling disabled, children are measured to the viewer's width instead of scrolling
            // sideways.
            _consoleBodyBorder = new Border
            {
                Height = 82,
                Background = MellezoTheme.BgConsole,
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = _consoleLogPanel
                }
            };
            host.Children.Add(_consoleBodyBorder);

            // Called last, after both pill dictionaries and the log panel exist, to highlight the
            // "all" pill and fill the log.
            SetConsoleFilter("all");
            return new Border { Child = host };
        }

        /// <summary>
        /// Stores the key, with null becoming "all", then restyles every pill. A case-insensitive
        /// match is highlighted and the others go transparent; for example "Drop" selects the
        /// "drop" pill. An unknown key highlights no pill but is still stored, and the refresh
        /// still runs.
        /// </summary>
        private void SetConsoleFilter(string filterKey)
        {
            _consoleFilter = filterKey ?? "all";
            foreach (KeyValuePair<string, Border> pr in _consoleFilterPills)
            {
                bool sel = string.Equals(pr.Key, _consoleFilter, StringComparison.OrdinalIgnoreCase);
                pr.Value.Background = sel ? MellezoTheme.Solid("#262014") : Brushes.Transparent;
                pr.Value.BorderBrush = sel ? MellezoTheme.BrBorderBronze : Brushes.Transparent;
                // The indexer throws KeyNotFoundException if a pill key has no label entry. The
                // two dictionaries are filled together, which prevents that.
                _consoleFilterLabels[pr.Key].Foreground = sel ? MellezoTheme.BrGoldBright : MellezoTheme.TxSecondary;
            }
            // Refreshes only after restyling, so the feed is redrawn with the newly stored
            // _consoleFilter.
            RefreshConsoleFeeds();
        }

        #endregion Workspace
    }
}
