/*
 * Builds the window's two custom title bars in code: a full bar and a compact bar, each a Border
 * with a drag handler around a Grid of columns. The full bar stores many inner elements in fields,
 * such as the profile label, ping text, save pill, status dot and texts, gauge update actions,
 * rage orbs and button labels, so other code can update them later; here they only get their
 * starting text and colours. Clicking the profile pill builds a fresh menu from the profile list.
 * A successful load renames the pill and sets a deadline that UpdateSaveFeedbackPill uses to show
 * the save notice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TorleTia.UI
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Each call makes a new Border and overwrites every element field it assigns. If the bar
        /// is built again, later updates reach only the newest bar's elements.
        /// </summary>
        private Border BuildNormalTopCommandBar()
        {
            Border bar = new Border
            {
                Background = MellezoTheme.BgTopBar,
                BorderBrush = MellezoTheme.BrBorderSubtle,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 0, 10, 0)
            };

            // The drag handler sits on the outer bar, so presses on child elements bubble up to
            // it. Children that set Handled on MouseLeftButtonDown stop the bubble, because the
            // handler is attached without handledEventsToo, and so they don't start a window drag.
            AttachDragBehavior(bar);

            Grid shell = new Grid();
            // Column 0 takes all width left over after the two Auto columns, so only the left
            // cluster gives up space when the window narrows. Its ClipToBounds cuts off branding
            // that no longer fits instead of drawing it under the centre panel.
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // SOL taraf: Logo
            StackPanel leftCluster = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
            // The 40×40 frame holds a 33-unit crest image. With the 1.2 border on each side, that
            // leaves some inner padding around the image.
            Border crestFrame = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(9),
                Background = MellezoTheme.Solid("#101520"),
                BorderBrush = MellezoTheme.BrGoldMid,
                BorderThickness = new Thickness(1.2),
                Margin = new Thickness(0, 0, 10, 0),
                Child = BuildMellezoCrestImage(33)
            };
            leftCluster.Children.Add(crestFrame);

            StackPanel textCluster = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            StackPanel brandRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            brandRow.Children.Add(new TextBlock
            {
                Text = "TORLETIA",
                FontFamily = MellezoTheme.FontDisplay,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = MellezoTheme.BrGoldBright,
                VerticalAlignment = VerticalAlignment.Center
            });
            brandRow.Children.Add(new Border
            {
                Background = MellezoTheme.Solid("#1D1912"),
                BorderBrush = MellezoTheme.BrBorderBronze,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(7, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "v8.0",
                    FontSize = 9.8,
                    FontWeight = FontWeights.Bold,
                    Foreground = MellezoTheme.BrGoldBright
                }
            });

            // Interactive Profile Switcher Pill
            _topProfileTag = new TextBlock
            {
                Text = _bot.Config.ActiveProfileName ?? "Varsayılan",
                FontSize = 10d,
                FontWeight = FontWeights.SemiBold,
                Foreground = MellezoTheme.TxSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 115
            };
            StackPanel profileLabelRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            profileLabelRow.Children.Add(_topProfileTag);
            profileLabelRow.Children.Add(new TextBlock
            {
                Text = " ▾",
                FontSize = 9,
                Foreground = MellezoTheme.BrGoldMid,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Starts with the same subtle border and secondary text colour that the MouseLeave
            // handler below restores. If one of these starting values changes, the matching hover
            // handler must change with it.
            _topProfilePill = new Border
            {
                Background = MellezoTheme.Solid("#111722"),
                BorderBrush = MellezoTheme.BrBorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Tag = "MELLEZO_BTN",
                ToolTip = "Hızlı Profil Değiştir (Tek tıkla profil listesi)",
                Child = profileLabelRow
            };
            _topProfilePill.MouseEnter += (s, e) => {
                _topProfilePill.BorderBrush = MellezoTheme.BrGoldMid;
                _topProfileTag.Foreground = MellezoTheme.BrGoldBright;
            };
            _topProfilePill.MouseLeave += (s, e) => {
                _topProfilePill.BorderBrush = MellezoTheme.BrBorderSubtle;
                _topProfileTag.Foreground = MellezoTheme.TxSecondary;
            };
            // Marks the press as handled so the bar's drag handler never sees it. The menu then
            // opens on button release, not on press.
            _topProfilePill.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            _topProfilePill.MouseLeftButtonUp += (s, e) => {
                e.Handled = true;
                ShowQuickProfileMenu(_topProfilePill);
            };

            brandRow.Children.Add(_topProfilePill);

            // Ping Pill
            _topPingText = new TextBlock
            {
                Text = "-- ms",
                FontSize = 9.4,
                FontWeight = FontWeights.Bold,
                Foreground = MellezoTheme.TxMuted,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Starts as a muted "-- ms" placeholder. Only _topPingText is kept in a field, so
            // later updates can change the text but not the pill's border.
            _topPingPill = new Border
            {
                Background = MellezoTheme.Solid("#0F1520"),
                BorderBrush = MellezoTheme.BrBorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 1.5, 6, 1.5),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Altay sunucu gecikmesi (Ping)",
                Child = _topPingText
            };
            brandRow.Children.Add(_topPingPill);

            // Tiny save-confirmation pill
            _saveFeedbackText = new TextBlock
            {
                Text = "✓ Kaydedildi",
                FontSize = 9.4,
                FontWeight = FontWeights.Bold,
                Foreground = MellezoTheme.BrEmeraldBright,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Created collapsed. UpdateSaveFeedbackPill decides its visibility from
            // _saveFeedbackUntil.
            _saveFeedbackPill = new Border
            {
                Background = MellezoTheme.BrEmeraldBg,
                BorderBrush = MellezoTheme.BrEmerald,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 1.5, 6, 1.5),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Child = _saveFeedbackText
            };
            brandRow.Children.Add(_saveFeedbackPill);

            textCluster.Children.Add(brandRow);

            // Pulse Line under brand
            StackPanel pulseRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) };
            // The dot and status text start amber with the idle label. They stay that way until
            // other code rewrites them through these fields.
            _livePulseDot = new Ellipse { Width = 8, Height = 8, Fill = MellezoTheme.BrAmber, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            _topLiveStatusTag = new TextBlock
            {
                Text = "BEKLEMEDE",
                FontSize = 10.4,
                FontWeight = FontWeights.Bold,
                Foreground = MellezoTheme.BrAmberBright,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Trimming with an ellipsis at 240 units keeps a long action message from widening the
            // row and pushing the centre panel.
            _topLiveActionTxt = new TextBlock
            {
                Text = " · Bağlantı bekleniyor",
                FontSize = 10.6,
                Foreground = MellezoTheme.TxSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 240
            };
            pulseRow.Children.Add(_livePulseDot);
            pulseRow.Children.Add(_topLiveStatusTag);
            pulseRow.Children.Add(_topLiveActionTxt);
            textCluster.Children.Add(pulseRow);
            leftCluster.Children.Add(textCluster);
            Grid.SetColumn(leftCluster, 0);
            shell.Children.Add(leftCluster);

            // ORTA TARAF: Telemetry + ZERK (Kompakt ve Hizalı)
            StackPanel centerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(8, 0, 10, 0)
            };

            // Kompakt Telemetri (HP/MP/EXP)
            _topTelemetryPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            
            // Each gauge gives back its row Grid, an update action and its overlay TextBlock
            // through out parameters, stored in fields. All three use a 220-unit track, so the
            // bars line up under their 28-unit label column.
            _topTelemetryPanel.Children.Add(BuildStackedTelemetryBar("HP", "#EF4444", "#DC2626", 220,
                out _topHpRow, out _topHpUpdate, out _topHpText));
            _topTelemetryPanel.Children.Add(BuildStackedTelemetryBar("MP", "#3B82F6", "#2563EB", 220,
                out _topMpRow, out _topMpUpdate, out _topMpText));
            _topTelemetryPanel.Children.Add(BuildStackedTelemetryBar("EXP", "#E8C670", "#C89B3C", 220,
                out _topExpRow, out _topExpUpdate, out _topExpText));
                
            centerPanel.Children.Add(_topTelemetryPanel);

            // ZERK Paneli (Başlık üzerine ⚡, bullet'lar alt satırda için)
            _topZerkPill = MakeZerkPill(new Thickness(8, 5, 8, 5));
            _topZerkPill.VerticalAlignment = VerticalAlignment.Center;

            // Inner container: başlık üstte, bullet'lar altta, ortalanmış
            StackPanel zerkInner = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };

            _topZerkText = new TextBlock
            {
                Text = "⚡ 0/5",
                FontSize = 9.8,
                FontWeight = FontWeights.Bold,
                Foreground = MellezoTheme.TxSecondary,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            zerkInner.Children.Add(_topZerkText);

            StackPanel orbRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Writes orbs into _topZerkOrbs at indexes 0–4, so that array must already exist with
            // at least five slots. The first orb has no left margin, which keeps the row centred
            // under the count text.
            for (int i = 0; i < 5; i++)
            {
                var orb = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0),
                    Fill = MellezoTheme.Solid("#1E2636"),
                    Stroke = MellezoTheme.Solid("#334155"),
                    StrokeThickness = 0.8
                };
                _topZerkOrbs[i] = orb;
                orbRow.Children.Add(orb);
            }
            zerkInner.Children.Add(orbRow);

            _topZerkPill.Child = zerkInner;
            centerPanel.Children.Add(_topZerkPill);

            Grid.SetColumn(centerPanel, 1);
            shell.Children.Add(centerPanel);

            // Sağ taraf: CTA + Window chrome
            StackPanel rightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // FindFirstTextBlock keeps a handle on the button's label so its text can be changed
            // later without rebuilding the button.
            _btnTownTop = MellezoTheme.MakeUtilityButton("Şehre Dön [F7]", () => _bot.StartManualTownLoop(), 35);
            _btnTownTopLbl = FindFirstTextBlock(_btnTownTop);
            _btnTownTop.ToolTip = "Otomatik 5 aşamalı şehir döngüsünü başlat [F7]";
            _btnTownTop.Margin = new Thickness(0, 0, 8, 0);
            rightPanel.Children.Add(_btnTownTop);

            // Botu Başlat (Primary CTA)
            _ctaBotBtn = MellezoTheme.MakeButton("▶ BOTU BAŞLAT [F1]", () => _bot.ToggleBot(),
                primary: false, danger: false, cta: true, height: 37);
            _ctaBotBtn.MinWidth = 164;
            _ctaBotBtn.Padding = new Thickness(15, 0, 15, 0);
            _ctaBotBtn.ToolTip = "Botu Başlat [F1] / Durdur [F2]";
            // The label lookup can come back null. In that case the font changes are skipped and
            // the button keeps its default label styling.
            _ctaBotLbl = FindFirstTextBlock(_ctaBotBtn);
            if (_ctaBotLbl != null)
            {
                _ctaBotLbl.FontSize = 12.4;
                _ctaBotLbl.FontWeight = FontWeights.ExtraBold;
            }
            _ctaBotBtn.Margin = new Thickness(0, 0, 10, 0);
            rightPanel.Children.Add(_ctaBotBtn);

            // Pin
            _pinBtn = MakeChromeBtn("📌", () => ToggleAlwaysOnTop(), false, "Her Zaman Üstte (Always on Top)");
            _pinBtnLbl = FindFirstTextBlock(_pinBtn);
            rightPanel.Children.Add(_pinBtn);

            // Tray
            rightPanel.Children.Add(MakeChromeBtn("⬇", () => MinimizeToTrayOrTaskbar(), false, "Sistem Tepsisine Gizle (Tray)"));

            // Minimize (System button)
            rightPanel.Children.Add(MakeChromeBtn("─", () => WindowState = WindowState.Minimized, false, "Simge Durumuna Küçült"));

            // Maximize (System button)
            Border maxB = MakeChromeBtn("□", () => ToggleMaximizeWindow(), false, "Ekranı Kapla / Geri Yükle");
            // The maximize button's label is kept so its glyph can change between maximized and
            // restored.
            _maxBtnLbl = FindFirstTextBlock(maxB);
            rightPanel.Children.Add(maxB);

            // Close (System button)
            rightPanel.Children.Add(MakeChromeBtn("✕", () => Close(), true, "Kapat"));

            Grid.SetColumn(rightPanel, 2);
            shell.Children.Add(rightPanel);

            bar.Child = shell;
            return bar;
        }

        /// <summary>
        /// The berserk pill of the top bar and of the compact cockpit; the caller gives its
        /// padding and content.
        /// </summary>
        private Border MakeZerkPill(Thickness padding)
        {
            var pill = new Border
            {
                Margin = new Thickness(8, 0, 0, 0),
                Padding = padding,
                CornerRadius = new CornerRadius(7),
                Background = MellezoTheme.Solid("#131824"),
                BorderBrush = MellezoTheme.BrBorderSubtle,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Tag = "MELLEZO_BTN",
                ToolTip = "Berserk (Zerk) Barı — 5/5 dolduğunda tıklayarak manuel açabilirsiniz"
            };
            // Unlike the profile pill, this acts on the press itself and marks it handled so no
            // drag starts. It calls TriggerManualBerserk on every click, whatever the orbs show.
            pill.MouseLeftButtonDown += (s, e) => {
                e.Handled = true;
                _bot.TriggerManualBerserk();
            };
            return pill;
        }

        /// <summary>
        /// Builds a new ContextMenu on every call, so the list always reflects what ListProfiles
        /// returns at that moment. The menu is attached to the given element and opened in code.
        /// </summary>
        private void ShowQuickProfileMenu(UIElement target)
        {
            var menu = new ContextMenu();
            var profiles = _bot.Mellezo.ListProfiles();
            // A null active name becomes an empty string here, so the case-insensitive match below
            // can still run.
            var activeProf = _bot.Config.ActiveProfileName ?? "";

            foreach (var prof in profiles)
            {
                string capturedProf = prof;
                // The match ignores case, so an active name that differs only in letter case still
                // gets the check mark and gold bold text.
                bool isSel = string.Equals(capturedProf, activeProf, StringComparison.OrdinalIgnoreCase);
                var item = new MenuItem
                {
                    Header = (isSel ? "✓ " : "   ") + capturedProf,
                    FontWeight = isSel ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = isSel ? MellezoTheme.BrGoldBright : MellezoTheme.TxPrimary
                };
                item.Click += (s, e) =>
                {
                    // Everything below runs only when LoadProfile reports success. A failed load
                    // leaves the pill text, widgets and feedback unchanged and shows no message.
                    if (_bot.Mellezo.LoadProfile(capturedProf))
                    {
                        if (_topProfileTag != null)
                            _topProfileTag.Text = _bot.Config.ActiveProfileName ?? capturedProf;
                        SyncQuickSettingWidgets();
                        InvalidateAllCachedPages(force: true);

                        // The label and deadline must be set before UpdateSaveFeedbackPill runs,
                        // because that method reads both. The pill then reads "✓ Profil Yüklendi"
                        // until 2.4 seconds from now.
                        _saveFeedbackLabel = "Profil Yüklendi";
                        _saveFeedbackUntil = DateTime.UtcNow.AddSeconds(2.4);
                        UpdateSaveFeedbackPill();
                    }
                };
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());
            var configItem = new MenuItem
            {
                Header = "⚙ Profiller & Oto-Kurulum..."
            };
            configItem.Click += (s, e) => NavigateToPage("autoconfig");
            menu.Items.Add(configItem);

            // Setting IsOpen directly opens the menu from a left click, with no right-click
            // needed. It appears below the pill.
            menu.PlacementTarget = target;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shows or hides the save pill based only on the time of this call. Hiding it after the
        /// deadline needs another call, since nothing here schedules one.
        /// </summary>
        private void UpdateSaveFeedbackPill()
        {
            if (_saveFeedbackPill == null) return;
            // The comparison is inclusive. With a deadline at T+2.4 s, a call at T+1 s shows the
            // pill, while a call at T+3 s collapses it.
            bool visible = DateTime.UtcNow <= _saveFeedbackUntil;
            _saveFeedbackPill.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible && _saveFeedbackText != null)
            {
                // An empty or null label falls back to "Kaydedildi". When the pill is hidden, the
                // old text is left in place and replaced on the next visible call.
                _saveFeedbackText.Text = "✓ " + (string.IsNullOrEmpty(_saveFeedbackLabel) ? "Kaydedildi" : _saveFeedbackLabel);
            }
        }

        /// <summary>
        /// Builds a lighter bar with two columns: branding on the left, and pin, tray, minimize and
        /// close on the right. It has no gauges, profile switcher, rage meter or maximize button.
        /// Double-click maximize is also blocked here, because the drag handler checks
        /// _isCompactMode.
        /// </summary>
        private Border BuildCompactTopCommandBar()
        {
            Border bar = new Border
            {
                Background = MellezoTheme.BgTopBar,
                BorderBrush = MellezoTheme.BrBorderSubtle,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 0, 8, 0)
            };

            // Uses the same drag handler as the full bar, so child presses that are marked handled
            // don't move the window.
            AttachDragBehavior(bar);

            Grid shell = new Grid();
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The left panel never gets a column set, so it stays in column 0, the star column
            // that absorbs width changes.
            StackPanel leftPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Border crestFrame = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(6),
                Background = MellezoTheme.Solid("#101520"),
                BorderBrush = MellezoTheme.BrGoldMid,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 7, 0),
                Child = BuildMellezoCrestImage(22)
            };
            leftPanel.Children.Add(crestFrame);
            leftPanel.Children.Add(new TextBlock
            {
                Text = "TORLETIA",
                FontFamily = MellezoTheme.FontDisplay,
                FontSize = 12.6,
                FontWeight = FontWeights.Bold,
                Foreground = MellezoTheme.BrGoldBright,
                VerticalAlignment = VerticalAlignment.Center
            });
            leftPanel.Children.Add(new Border
            {
                Background = MellezoTheme.Solid("#1D1912"),
                BorderBrush = MellezoTheme.BrBorderBronze,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(6, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "v8.0",
                    FontSize = 9.2,
                    FontWeight = FontWeights.Bold,
                    Foreground = MellezoTheme.BrGoldBright
                }
            });
            // Unlike the full bar's amber idle dot, this one starts emerald. It also has no status
            // text beside it.
            _compactPulseDot = new Ellipse { Width = 8, Height = 8, Fill = MellezoTheme.BrEmeraldBright, VerticalAlignment = VerticalAlignment.Center };
            leftPanel.Children.Add(_compactPulseDot);
            shell.Children.Add(leftPanel);

            StackPanel rightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _compactPinLbl = new TextBlock { Text = "📌 Üstte", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = MellezoTheme.TxSecondary, VerticalAlignment = VerticalAlignment.Center };
            // The compact pin is a hand-built Border with its own text label instead of a
            // MakeChromeBtn. That lets the "Üstte" caption and its label be kept in _compactPinLbl
            // for later changes.
            _compactPinBtn = new Border
            {
                Height = 24,
                Padding = new Thickness(7, 0, 7, 0),
                CornerRadius = new CornerRadius(5),
                Background = MellezoTheme.BtnMutedBg,
                BorderBrush = MellezoTheme.BrMutedBorder,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 0),
                Tag = "MELLEZO_BTN",
                Child = _compactPinLbl,
                ToolTip = "Her Zaman Üstte (Always on Top)"
            };
            // The press is marked handled so it doesn't start a drag. The toggle runs on release,
            // in the same pattern as the profile pill.
            _compactPinBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            _compactPinBtn.MouseLeftButtonUp += (s, e) => { e.Handled = true; ToggleAlwaysOnTop(); };
            rightPanel.Children.Add(_compactPinBtn);
            
            // Tray (System)
            rightPanel.Children.Add(MakeChromeBtn("⬇", () => MinimizeToTrayOrTaskbar(), false, "Tepsiye Gizle"));
            
            // Minimize (System)
            rightPanel.Children.Add(MakeChromeBtn("─", () => WindowState = WindowState.Minimized, false, "Küçült"));
            
            // Close (System)
            rightPanel.Children.Add(MakeChromeBtn("✕", () => Close(), true, "Kapat"));

            Grid.SetColumn(rightPanel, 1);
            shell.Children.Add(rightPanel);

            bar.Child = shell;
            return bar;
        }

        /// <summary>
        /// Makes one gauge row: a fixed 28-unit label column, then a track column as wide as
        /// trackWidth. The track, its fill colours c1 and c2, its height of 13 and the update
        /// action come from MakePercentTrack. That method also receives the overlay text, so how
        /// updateFn's number and string are shown is decided there.
        /// </summary>
        private Grid BuildStackedTelemetryBar(string label, string c1, string c2, double trackWidth,
            out Grid rowOut, out Action<double, string> updateFn, out TextBlock txt)
        {
            // The 1.8 top and bottom margins space the three stacked rows evenly inside the
            // telemetry panel.
            Grid row = new Grid
            {
                Margin = new Thickness(0, 1.8, 0, 1.8)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(trackWidth) });

            // rowOut is the same Grid this method returns. The caller keeps a second reference to
            // it, for example to hide or restyle the row later.
            rowOut = row;

            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 9.6,
                FontWeight = FontWeights.Bold,
                Foreground = MellezoTheme.TxSecondary,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Merkezi overlay metin
            txt = new TextBlock
            {
                Text = "0%",
                FontSize = 9.2,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var track = MellezoTheme.MakePercentTrack(c1, c2, 13, out updateFn, txt);
            Grid.SetColumn(track, 1);
            row.Children.Add(track);

            return row;
        }

        /// <summary>
        /// The order of checks matters. Presses on interactive targets are ignored first, then a
        /// double click maximizes or restores in normal mode only, and anything else starts a drag.
        /// In compact mode a double click falls through to the drag branch.
        /// </summary>
        private void AttachDragBehavior(Border bar)
        {
            bar.MouseLeftButtonDown += (_, e) =>
            {
                if (IsInteractiveTarget(e.OriginalSource as DependencyObject)) return;
                if (e.ClickCount == 2 && !_isCompactMode) ToggleMaximizeWindow();
                else if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove only works while the left button is pressed, and the ButtonState
                    // check guards that. Any exception it still throws is swallowed so a failed
                    // drag doesn't reach the window.
                    try { DragMove(); } catch { }
                }
            };
        }
    }
}
