/*
 * Rebuilds the main window's live indicators from the bot's world state and session stats on each
 * refresh, then hands off to whichever page is open. The refresh reads `_bot.State`, throttles a
 * background ping check, and recolors the status dot, ping pill, HP/MP/EXP bars, berserk orbs and
 * the start/stop buttons for both full and compact layouts. It finishes by calling the active
 * page's own refresh. Log lines enter through `AppendActivityLog`, which keeps a newest-first list
 * capped at 250 entries and redraws the console panels through `ClassifyConsoleTag` and
 * `MakeConsoleLine`. Window chrome buttons, custom maximize, client hide/show and clientless
 * switching are handled here, along with the attack-pet settings tab.
 */
using System;
using System.Media;
using System.Linq;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Threading;
using TorleTia.Core;

namespace TorleTia.UI
{
    public sealed partial class MainWindow : Window
    {
		/// <summary>
		/// Returns at once while `_bot` is null, so nothing below needs its own null check on
		/// `_bot`. Every other widget field is checked one by one, because any of them may not be
		/// built in the current layout.
		/// </summary>
		private void RefreshTelemetryAndActivePage()
		{
			if (_bot == null) {
				return;
			}
			BotWorldState state = _bot.State;
			SessionStatsSnapshot snapshot = _bot.GetSessionStatsSnapshot();
			// Counts 0..7 and wraps, giving the eight-step cycle used for the pulse opacity below.
			_pulseTick = (_pulseTick + 1) % 8;
			// `_lastPingCheck` is reset before queuing, so later refreshes inside the 15 s window
			// do not queue a second measurement. The ping runs on a thread-pool thread, and its
			// result is only read back later through `LastPingMs`.
			if ((DateTime.Now - _lastPingCheck).TotalSeconds >= 15.0) {
				_lastPingCheck = DateTime.Now;
				ThreadPool.QueueUserWorkItem((object _) => {
					_bot.Proxy.MeasureServerPing();
				});
			}
			string statusText;
			Brush pulseColor;
			Brush statusTextBrush;
			// The first matching branch wins. "No connection" is shown only when there is no agent
			// connection, the proxy is not clientless and the state is not in game. Death outranks
			// running, and running outranks idle.
			if (!_bot.Proxy.IsAgentConnected && !_bot.Proxy.IsClientlessMode && !state.InGame) {
				pulseColor = MellezoTheme.BrCrimson;
				statusText = "BAĞLANTI YOK";
				statusTextBrush = MellezoTheme.BrCrimsonBright;
			} else if (state.IsDead) {
				pulseColor = MellezoTheme.BrCrimson;
				statusText = "ÖLDÜ";
				statusTextBrush = MellezoTheme.BrCrimsonBright;
			} else if (_bot.BotRunning) {
				pulseColor = MellezoTheme.BrEmeraldBright;
				statusText = "AKTİF";
				statusTextBrush = MellezoTheme.BrEmeraldBright;
			} else {
				pulseColor = MellezoTheme.BrAmberBright;
				statusText = "BEKLEMEDE";
				statusTextBrush = MellezoTheme.BrAmberBright;
			}
			// While running, opacity follows a sine over the 8 ticks within 0.48–1.0. Tick 0 gives
			// sin 0 = 0, so 0.48+0.52·0.5 = 0.74. Tick 2 gives sin(π/2) = 1, so 1.0. Tick 6 gives
			// -1, so 0.48. When idle the dot stays fully opaque.
			double pulseOpacity = _bot.BotRunning ? (0.48 + 0.52 * (0.5 + 0.5 * Math.Sin(_pulseTick * Math.PI / 4.0))) : 1.0;
			if (_livePulseDot != null) {
				_livePulseDot.Fill = pulseColor;
				_livePulseDot.Opacity = pulseOpacity;
			}
			if (_compactPulseDot != null) {
				_compactPulseDot.Fill = pulseColor;
				_compactPulseDot.Opacity = pulseOpacity;
			}
			if (_topLiveStatusTag != null) {
				_topLiveStatusTag.Text = statusText;
				_topLiveStatusTag.Foreground = statusTextBrush;
			}
			if (_topLiveActionTxt != null) {
				// The character name is prefixed only when in game with a non-blank name, giving
				// e.g. " · Name · action". Otherwise the line is " · action".
				string liveActionPrefix = (state.InGame && !string.IsNullOrWhiteSpace(state.CharName)) ? (state.CharName + " · ") : "";
				_topLiveActionTxt.Text = " · " + liveActionPrefix + _bot.GetLiveActionLabel();
			}
			if (_topProfileTag != null) {
				string profileLabel = string.IsNullOrWhiteSpace(_bot.Config.ActiveProfileName) ? "Varsayılan" : _bot.Config.ActiveProfileName;
				// Assigns only on change, which avoids re-setting identical text every tick.
				if (_topProfileTag.Text != profileLabel) {
					_topProfileTag.Text = profileLabel;
				}
			}
			if (_topPingText != null && _topPingPill != null) {
				int lastPingMs = _bot.Proxy.LastPingMs;
				// A value of zero or less means no measurement yet and shows "-- ms". Up to 75 ms
				// is green, 76–160 amber, above 160 red. For example, 120 ms gives amber text and
				// an amber border.
				if (lastPingMs > 0) {
					_topPingText.Text = $"{lastPingMs} ms";
					_topPingText.Foreground = ((lastPingMs <= 75) ? MellezoTheme.BrEmeraldBright : ((lastPingMs <= 160) ? MellezoTheme.BrAmberBright : MellezoTheme.BrCrimsonBright));
					_topPingPill.BorderBrush = ((lastPingMs <= 75) ? MellezoTheme.Solid("#14533C") : ((lastPingMs <= 160) ? MellezoTheme.BrAmber : MellezoTheme.BrCrimson));
				} else {
					_topPingText.Text = "-- ms";
					_topPingText.Foreground = MellezoTheme.TxMuted;
					_topPingPill.BorderBrush = MellezoTheme.BrBorderSubtle;
				}
			}
			UpdateSaveFeedbackPill();
			int hpPercent = state.HpPercent;
			int mpPercent = state.MpPercent;
			double expPercent = state.ExpPercent;
			// Only `_topHpUpdate` is checked, so the MP and EXP update delegates are expected to
			// exist whenever the HP one does.
			if (_topHpUpdate != null) {
				// With an unknown maximum (0), only the percentage is shown. Otherwise it shows
				// e.g. "1,200 / 2,000 (60%)" in current-culture grouping.
				_topHpUpdate(hpPercent, (state.MaxHp > 0) ? $"{state.CurHp:N0} / {state.MaxHp:N0} ({hpPercent}%)" : (hpPercent + "%"));
				_topMpUpdate(mpPercent, (state.MaxMp > 0) ? $"{state.CurMp:N0} / {state.MaxMp:N0} ({mpPercent}%)" : (mpPercent + "%"));
				_topExpUpdate(expPercent, state.InGame ? $"Lv.{state.Level} · {expPercent:0.00}%" : (expPercent.ToString("0.00") + "%"));
			}
			// Clamps the counter into 0..5 for display. A raw 7 shows as 5/5, and a negative value
			// shows as 0/5.
			int zerkCount = Math.Max(0, Math.Min(5, (int)state.BerserkCount));
			bool isBerserkActive = state.IsBerserkActive;
			if (_topZerkText != null) {
				_topZerkText.Text = (isBerserkActive ? "⚡ ZERK!" : $"⚡ {zerkCount}/5");
				_topZerkText.Foreground = (isBerserkActive ? MellezoTheme.BrCrimsonBright : ((zerkCount >= 5) ? MellezoTheme.BrGoldBright : MellezoTheme.TxSecondary));
				if (_topZerkPill != null) {
					_topZerkPill.BorderBrush = (isBerserkActive ? MellezoTheme.BrCrimsonBright : ((zerkCount >= 5) ? MellezoTheme.BrGoldMid : MellezoTheme.BrBorderSubtle));
					_topZerkPill.Background = (isBerserkActive ? MellezoTheme.Solid("#2B1118") : ((zerkCount >= 5) ? MellezoTheme.Solid("#241C10") : MellezoTheme.Solid("#131824")));
				}
				// Orb i is lit when i < zerkCount. With zerkCount = 3, orbs 0–2 are gold and 3–4 are dark.
				// While berserk is active, all five are lit and filled crimson.
				for (int i = 0; i < 5; i++) {
					if (_topZerkOrbs[i] != null) {
						bool isOrbLit = isBerserkActive || i < zerkCount;
						_topZerkOrbs[i].Fill = (isBerserkActive ? MellezoTheme.BrCrimsonBright : (isOrbLit ? MellezoTheme.BrGoldBright : MellezoTheme.Solid("#1E2636")));
						_topZerkOrbs[i].Stroke = (isOrbLit ? MellezoTheme.BrGoldMid : MellezoTheme.Solid("#334155"));
					}
				}
			}
			if (_compactZerkLbl != null && _compactZerkPill != null) {
				_compactZerkLbl.Text = (isBerserkActive ? "⚡ ZERK!" : $"⚡ {zerkCount}/5");
				_compactZerkLbl.Foreground = (isBerserkActive ? MellezoTheme.BrCrimsonBright : ((zerkCount >= 5) ? MellezoTheme.BrGoldBright : MellezoTheme.TxSecondary));
				_compactZerkPill.BorderBrush = (isBerserkActive ? MellezoTheme.BrCrimsonBright : ((zerkCount >= 5) ? MellezoTheme.BrGoldMid : MellezoTheme.BrBorderSubtle));
			}
			// Looks up the configured hotkey names and falls back to the given defaults, so the
			// labels always carry a key.
			string startHotkey = ResolveHotkeyLabel("Hotkey_StartBot", "F1");
			string stopHotkey = ResolveHotkeyLabel("Hotkey_StopBot", "F2");
			string townHotkey = ResolveHotkeyLabel("Hotkey_ReturnTown", "F7");
			// This is the narrow full-size layout: not compact and under 1040 px wide.
			// `ActualWidth` is trusted only above 100, because it is 0 before the first layout
			// pass, in which case the requested `Width` is used.
			bool isNarrowLayout = !_isCompactMode && (((ActualWidth > 100.0) ? ActualWidth : Width) < 1040.0);
			if (_btnTownTopLbl != null) {
				_btnTownTopLbl.Text = (isNarrowLayout ? "Şehir [" : "Şehre Dön [") + townHotkey + "]";
			}
			if (_sbClientlessLbl != null) {
				_sbClientlessLbl.Text = (_bot.Proxy.IsClientlessMode ? "Client'a Geç" : "⚡ Clientless");
			}
			UpdateClientHideButtonVisuals();
			// The same button pair flips between a red stop state showing the stop hotkey and a
			// green start state showing the start hotkey, so the label always names the key that
			// does what the button does next.
			if (_bot.BotRunning) {
				if (_ctaBotBtn != null) {
					_ctaBotBtn.Background = MellezoTheme.BtnCrimsonBg;
					_ctaBotBtn.BorderBrush = MellezoTheme.BrCrimsonBright;
					if (_ctaBotLbl != null) {
						_ctaBotLbl.Text = "■ DURDUR [" + stopHotkey + "]";
						_ctaBotLbl.Foreground = Brushes.White;
					}
				}
				if (_compactCtaBtn != null) {
					_compactCtaBtn.Background = MellezoTheme.BtnCrimsonBg;
					_compactCtaBtn.BorderBrush = MellezoTheme.BrCrimsonBright;
					if (_compactCtaLbl != null) {
						_compactCtaLbl.Text = "■ BOTU DURDUR [" + stopHotkey + "]";
						_compactCtaLbl.Foreground = Brushes.White;
					}
				}
			} else {
				if (_ctaBotBtn != null) {
					_ctaBotBtn.Background = MellezoTheme.BtnEmeraldBg;
					_ctaBotBtn.BorderBrush = MellezoTheme.BrEmeraldBright;
					if (_ctaBotLbl != null) {
						// The narrow layout drops a word from the full-size start label to save
						// space. The compact label below always uses the long form.
						_ctaBotLbl.Text = (isNarrowLayout ? "▶ BAŞLAT [" : "▶ BOTU BAŞLAT [") + startHotkey + "]";
						_ctaBotLbl.Foreground = Brushes.White;
					}
				}
				if (_compactCtaBtn != null) {
					_compactCtaBtn.Background = MellezoTheme.BtnEmeraldBg;
					_compactCtaBtn.BorderBrush = MellezoTheme.BrEmeraldBright;
					if (_compactCtaLbl != null) {
						_compactCtaLbl.Text = "▶ BOTU BAŞLAT [" + startHotkey + "]";
						_compactCtaLbl.Foreground = Brushes.White;
					}
				}
			}
			// The compact strip and bars are refreshed only in compact mode. Their widgets are
			// left untouched otherwise.
			if (_isCompactMode) {
				string expRateText = FormatCompactRate(snapshot.ExpPerHour) + " XP/sa";
				string goldRateText = FormatCompactRate(snapshot.GoldPerHour) + " G/sa";
				string stripArea = string.IsNullOrWhiteSpace(state.AreaLabel) ? "Altay" : state.AreaLabel;
				// A target name that is empty or equals the literal "Yok" counts as no target. The
				// text then depends on whether the bot is running.
				string stripTarget = (!string.IsNullOrEmpty(state.CurrentTargetName) && state.CurrentTargetName != "Yok") ? state.CurrentTargetName : (_bot.BotRunning ? "Hedef aranıyor" : "Beklemede");
				if (_compactActionStripLbl != null) {
					_compactActionStripLbl.Text = string.Format("{0} · {1} · {2} · {3}", stripArea, stripTarget, expRateText, goldRateText);
				}
				if (_compactHpUpdate != null) {
					// A null text argument is passed, and the percentage is written to the
					// separate text block instead.
					_compactHpUpdate(hpPercent, null);
					_compactHpTxt.Text = hpPercent + "%";
				}
				if (_compactMpUpdate != null) {
					_compactMpUpdate(mpPercent, null);
					_compactMpTxt.Text = mpPercent + "%";
				}
				if (_compactExpUpdate != null) {
					_compactExpUpdate(expPercent, null);
					// Unlike the top bar, the compact EXP text rounds to whole percent, e.g. 42.67
					// shows as 43%.
					_compactExpTxt.Text = (state.InGame ? $"Lv.{state.Level} · {expPercent:0}%" : (expPercent.ToString("0") + "%"));
				}
			}
			// The banner and page refresh run last, after all shared header widgets reflect the
			// current state. The page is skipped while the left button is down: several pages
			// rebuild their button rows here, and a row replaced between press and release would
			// swallow the click.
			UpdateRecoveryBanner();
			if (Mouse.LeftButton != MouseButtonState.Pressed) {
				RefreshActivePageLiveData(_activePageKey);
			}
		}

		/// <summary>
		/// Shortens a per-hour rate with one decimal and a suffix. For example, 1,234,567 gives
		/// "1.2M" and 2,500 gives "2.5K". Suffixed forms use the invariant culture, so the decimal
		/// mark is always a dot, while values below 1,000 (and negatives) are rounded and grouped
		/// in the current culture.
		/// </summary>
		private static string FormatCompactRate(double val)
		{
			if (val >= 1000000000.0) {
				return (val / 1000000000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "B";
			}
			if (val >= 1000000.0) {
				return (val / 1000000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "M";
			}
			if (val >= 1000.0) {
				return (val / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "K";
			}
			return Math.Round(val).ToString("N0");
		}

		/// <summary>
		/// Inserts at index 0 so the newest line is first, and drops the oldest once the list
		/// exceeds 250. A null level becomes "info" and a null message becomes empty.
		/// </summary>
		private void AppendActivityLog(string level, string msg)
		{
			string ts = DateTime.Now.ToString("HH:mm:ss");
			_logItems.Insert(0, Tuple.Create(ts, level ?? "info", msg ?? ""));
			if (_logItems.Count > 250) {
				_logItems.RemoveAt(_logItems.Count - 1);
			}
			// The console panels are redrawn on every append. The notifications page list is
			// redrawn only while that page is the active one.
			RefreshConsoleFeeds();
			if (_activePageKey == "notifications") {
				RefreshLogFeeds();
			}
		}
		/// <summary>
		/// The first matching rule decides the tag, in this order: error, drop, potion, combat,
		/// warn level, info. A keyword match therefore outranks the passed level. A "warn" message
		/// containing "hedef" is tagged combat, and any message with an error keyword is an error
		/// whatever its level. Matching is case-insensitive through an invariant lowercase copy.
		/// </summary>
		private static string ClassifyConsoleTag(string lvl, string msg, out string category)
		{
			string lowerMsg = (msg ?? "").ToLowerInvariant();
			if (lvl == "error" || lvl == "err" || lowerMsg.Contains("hata") || lowerMsg.Contains("başarısız") ||
			    lowerMsg.Contains("çöktü") || lowerMsg.Contains("koptu") || lowerMsg.Contains("bağlanılamadı") ||
			    lowerMsg.Contains("bulunamadı") || lowerMsg.Contains("reddedildi") || lowerMsg.Contains("zaman aşım") ||
			    lowerMsg.Contains("kod: 0x") || lowerMsg.Contains("sro_client.exe kapandı")) {
				category = "error";
				return "[HATA]";
			}
			if (lowerMsg.Contains("seal of") || lowerMsg.Contains("elixir") || lowerMsg.Contains("toplandı") ||
			    lowerMsg.Contains("drop") || lowerMsg.Contains("sox") || lowerMsg.Contains("ganimet")) {
				category = "drop";
				return "[DROP]";
			}
			if (lowerMsg.Contains("iksir") || lowerMsg.Contains("pot") || lowerMsg.Contains("hp ") || lowerMsg.Contains("mp ") || lowerMsg.Contains("pill")) {
				category = "combat";
				return "[İKSİR]";
			}
			if (lowerMsg.Contains("hedef") || lowerMsg.Contains("saldır") || lowerMsg.Contains("skill") || lowerMsg.Contains("öldür") || lowerMsg.Contains("zerk")) {
				category = "combat";
				return "[SAVAŞ]";
			}
			if (lvl == "warn") {
				category = "warn";
				return "[UYARI]";
			}
			category = "info";
			return "[BİLGİ]";
		}

		/// <summary>
		/// Both panels are cleared and fully rebuilt from `_logItems` on each call, so nothing is
		/// appended incrementally.
		/// </summary>
		private void RefreshConsoleFeeds()
		{
			if (_consoleLogPanel != null) {
				_consoleLogPanel.Children.Clear();
				int count = 0;
				int matchCount = 0;
				foreach (Tuple<string, string, string> logItem in _logItems) {
					string category;
					string tag = ClassifyConsoleTag(logItem.Item2, logItem.Item3, out category);
					// A line passes when the filter is exactly "all", or when its category equals
					// the filter ignoring case.
					if (!(_consoleFilter != "all") ||
					    string.Equals(category, _consoleFilter, StringComparison.OrdinalIgnoreCase)) {
						matchCount++;
						// At most 40 lines are drawn, but `matchCount` keeps counting. With 100
						// matching errors, 40 lines show and the label reads "100 kayıt".
						if (count < 40) {
							_consoleLogPanel.Children.Add(MakeConsoleLine(
								logItem.Item1, logItem.Item2, tag, category, logItem.Item3));
							count++;
						}
					}
				}
				if (_consoleCountLbl != null) {
					_consoleCountLbl.Text = matchCount + " kayıt";
				}
				// The placeholder is shown only when no line was drawn. Under the error filter it
				// is a green "no errors" message, and otherwise a muted ready message.
				if (count == 0) {
					bool isErrorFilter = string.Equals(_consoleFilter, "error", StringComparison.OrdinalIgnoreCase);
					_consoleLogPanel.Children.Add(new TextBlock {
						Text = isErrorFilter
							? "[" + DateTime.Now.ToString("HH:mm:ss") + "] [SİSTEM] ✔ Aktif hata kaydı yok — sistem sorunsuz çalışıyor."
							: "[" + DateTime.Now.ToString("HH:mm:ss") + "] [SİSTEM] TorleTia v8.0 hazır — olaylar burada anlık monospace akışla görünür.",
						FontFamily = MellezoTheme.FontMono,
						FontSize = 11.2,
						Foreground = isErrorFilter ? MellezoTheme.BrEmeraldBright : MellezoTheme.TxMuted
					});
				}
			}
			if (_compactConsolePanel != null) {
				_compactConsolePanel.Children.Clear();
				// The compact console shows the newest 12 entries with no filter applied.
				foreach (Tuple<string, string, string> logItem in _logItems.Take(12)) {
					string category;
					string tag = ClassifyConsoleTag(logItem.Item2, logItem.Item3, out category);
					_compactConsolePanel.Children.Add(MakeConsoleLine(logItem.Item1, logItem.Item2, tag, category, logItem.Item3, 10.4));
				}
				if (_compactConsolePanel.Children.Count == 0) {
					_compactConsolePanel.Children.Add(new TextBlock {
						Text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] [BİLGİ] TorleTia hazır.",
						FontFamily = MellezoTheme.FontMono,
						FontSize = 10.4,
						Foreground = MellezoTheme.TxMuted
					});
				}
			}
		}

		/// <summary>
		/// `isErrorLine` marks real error lines, that is an error category with the error tag. The tag
		/// color follows the tag, and the level "green" only affects the tag run, not the message
		/// run. Error lines are wrapped in a tinted Border with a red left accent. Every other line
		/// is returned as the bare TextBlock.
		/// </summary>
		private UIElement MakeConsoleLine(string ts, string lvl, string tag, string cat, string msg, double fontSize = 11.2)
		{
			bool isErrorLine = cat == "error" && tag == "[HATA]";
			Brush tagBrush = (isErrorLine ? MellezoTheme.BrCrimsonBright : (tag == "[UYARI]" ? MellezoTheme.BrAmberBright : ((tag == "[DROP]") ? MellezoTheme.BrGoldBright :
				((tag == "[İKSİR]" || lvl == "green") ? MellezoTheme.BrEmeraldBright : MellezoTheme.TxPrimary))));
			Brush messageBrush = (isErrorLine ? MellezoTheme.BrCrimsonBright : (tag == "[UYARI]" ? MellezoTheme.BrAmberBright : ((tag == "[DROP]") ? MellezoTheme.BrGoldBright : ((tag == "[İKSİR]") ? MellezoTheme.BrEmeraldBright : MellezoTheme.Solid("#CBD5E1")))));
			TextBlock textBlock = new TextBlock {
				FontFamily = MellezoTheme.FontMono,
				FontSize = fontSize,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 1.5, 0.0, 1.5)
			};
			textBlock.Inlines.Add(new Run("[" + ts + "] ")
			{
				Foreground = MellezoTheme.TxMuted
			});
			textBlock.Inlines.Add(new Run(tag + " ")
			{
				Foreground = tagBrush,
				FontWeight = FontWeights.Bold
			});
			textBlock.Inlines.Add(new Run(msg ?? "")
			{
				Foreground = messageBrush
			});
			if (isErrorLine) {
				return new Border {
					Background = MellezoTheme.Solid("#1B0D12"),
					BorderBrush = MellezoTheme.BrCrimson,
					BorderThickness = new Thickness(2.5, 0.0, 0.0, 0.0),
					Padding = new Thickness(6.0, 2.0, 6.0, 2.0),
					Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
					CornerRadius = new CornerRadius(3.0),
					Child = textBlock
				};
			}
			return textBlock;
		}
		/// <summary>
		/// Walks from the hit element up the visual tree. It returns true at the first ancestor
		/// whose string Tag starts with "MELLEZO_" or that is a button, text box, password box,
		/// combo box or slider, and false once the root is passed.
		/// </summary>
		private static bool IsInteractiveTarget(DependencyObject src)
		{
			for (DependencyObject dependencyObject = src; dependencyObject != null; dependencyObject = System.Windows.Media.VisualTreeHelper.GetParent(dependencyObject)) {
				if (dependencyObject is FrameworkElement fe) {
					object tag = fe.Tag;
					if (tag is string && ((string)tag).StartsWith("MELLEZO_")) {
						return true;
					}
				}
				if (dependencyObject is ButtonBase || dependencyObject is TextBox || dependencyObject is PasswordBox || dependencyObject is ComboBox || dependencyObject is Slider) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The "MELLEZO_BTN" tag makes `IsInteractiveTarget` treat this border as a control.
		/// Mouse-down is marked handled so it stops bubbling, and the action fires on mouse-up.
		/// </summary>
		private Border MakeChromeBtn(string glyph, Action onClick, bool isClose = false, string tooltip = null)
		{
			TextBlock glyphText = new TextBlock {
				Text = glyph,
				FontSize = 11.5,
				FontWeight = FontWeights.Bold,
				Foreground = MellezoTheme.TxSecondary,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			Border border = new Border {
				Width = 28.0,
				Height = 28.0,
				CornerRadius = new CornerRadius(5.0),
				Background = Brushes.Transparent,
				Cursor = Cursors.Hand,
				Margin = new Thickness(1.5, 0.0, 1.5, 0.0),
				Tag = "MELLEZO_BTN",
				Child = glyphText,
				ToolTip = tooltip
			};
			border.MouseEnter += delegate {
				border.Background = (isClose ? MellezoTheme.BrCrimson : MellezoTheme.BgHover);
				glyphText.Foreground = Brushes.White;
			};
			border.MouseLeave += delegate {
				// The pin button keeps its pinned look on leave while the window is topmost, by
				// re-applying `UpdatePinVisuals` instead of clearing to transparent.
				if (border == _pinBtn && base.Topmost) {
					UpdatePinVisuals();
				} else {
					border.Background = Brushes.Transparent;
					glyphText.Foreground = MellezoTheme.TxSecondary;
				}
			};
			border.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e) {
				e.Handled = true;
			};
			border.MouseLeftButtonUp += delegate(object _, MouseButtonEventArgs e) {
				e.Handled = true;
				onClick?.Invoke();
			};
			return border;
		}
		/// <summary>
		/// Bounds are saved only when entering maximize, so restoring returns to the size before
		/// the last maximize. The window fills `SystemParameters.WorkArea`, the primary display's
		/// area excluding the taskbar, and the button glyph flips to match.
		/// </summary>
		private void ToggleMaximizeWindow()
		{
			if (!_isCustomMaximized) {
				_restoreBounds = new Rect(Left, Top, Width, Height);
				Rect workArea = SystemParameters.WorkArea;
				Left = workArea.Left;
				Top = workArea.Top;
				Width = workArea.Width;
				Height = workArea.Height;
				_isCustomMaximized = true;
				if (_maxBtnLbl != null) {
					_maxBtnLbl.Text = "❐";
				}
			} else {
				Left = _restoreBounds.Left;
				Top = _restoreBounds.Top;
				Width = _restoreBounds.Width;
				Height = _restoreBounds.Height;
				_isCustomMaximized = false;
				if (_maxBtnLbl != null) {
					_maxBtnLbl.Text = "□";
				}
			}
		}
		/// <summary>
		/// The sidebar button needs both its border and label built before it is restyled. The
		/// login and compact labels are updated independently, each with the toggle hotkey
		/// appended.
		/// </summary>
		private void UpdateClientHideButtonVisuals()
		{
			bool isClientHidden = ClientWindowHelper.IsClientHidden;
			string hotkeyLabel = ResolveHotkeyLabel("Hotkey_ToggleClient", "F8");
			if (_sbHideBtn != null && _sbHideLbl != null) {
				_sbHideLbl.Text = (isClientHidden ? "Göster" : "Gizle");
				_sbHideLbl.Foreground = (isClientHidden ? MellezoTheme.BrGoldBright : MellezoTheme.TxPrimary);
				_sbHideBtn.Background = (isClientHidden ? MellezoTheme.Solid("#262014") : MellezoTheme.BtnMutedBg);
				_sbHideBtn.BorderBrush = (isClientHidden ? MellezoTheme.BrGoldMid : MellezoTheme.BrMutedBorder);
				_sbHideBtn.ToolTip = (isClientHidden ? "Gizli oyun penceresini geri göster [" + hotkeyLabel + "]" : "Oyun penceresini gizle [" + hotkeyLabel + "]");
			}
			if (_loginHideLbl != null) {
				_loginHideLbl.Text = (isClientHidden ? "Oyunu Göster [" : "Oyunu Gizle [") + hotkeyLabel + "]";
			}
			if (_compactHideLbl != null) {
				_compactHideLbl.Text = (isClientHidden ? "Göster [" : "Gizle [") + hotkeyLabel + "]";
			}
		}

		/// <summary>
		/// This works as a three-way switch. From clientless it launches the client in
		/// `_clientDir`. With an agent connected it drops to clientless. Otherwise it connects
		/// clientless directly using the saved login. Failures are logged as warnings, with a
		/// default message when no error text comes back.
		/// </summary>
		private void ToggleClientlessClick()
		{
			if (_bot.Proxy.IsClientlessMode) {
				if (!_bot.Proxy.GoClient(_clientDir, out var err)) {
					_bot.AddLog("warn", err ?? "Client başlatılamadı.");
				}
				return;
			}
			if (_bot.Proxy.IsAgentConnected) {
				_bot.Proxy.GoClientless();
				return;
			}
			// The user name must be non-blank, while the password only has to be non-empty.
			// Without both, the user is sent to the login page to enter them.
			if (!string.IsNullOrWhiteSpace(_bot.Config.AutoLoginUser) && !string.IsNullOrEmpty(_bot.Config.AutoLoginPass)) {
				if (!_bot.Proxy.ConnectClientlessDirectly(_bot.Config.AutoLoginUser, _bot.Config.AutoLoginPass, out var err)) {
					_bot.AddLog("warn", err ?? "Clientless bağlanılamadı.");
				}
			} else {
				_bot.AddLog("warn", "Clientless girişi için önce 'Giriş & Clientless' sayfasında Kullanıcı Adı & Şifre girin.");
				NavigateToPage("login");
			}
		}
		/// <summary>
		/// Depth-first, pre-order search for the first TextBlock. Visual children are tried first.
		/// When an element has no visual children yet, for example before its template is applied,
		/// the search falls back to a Border's `Child` or a Panel's `Children`. It returns null if
		/// nothing is found or the root is null.
		/// </summary>
		private static TextBlock FindFirstTextBlock(DependencyObject root)
		{
			if (root == null) {
				return null;
			}
			if (root is TextBlock textBlock) {
				return textBlock;
			}
			int childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
			for (int i = 0; i < childrenCount; i++) {
				TextBlock found = FindFirstTextBlock(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
				if (found != null) {
					return found;
				}
			}
			if (root is Border border && border.Child != null) {
				return FindFirstTextBlock(border.Child);
			}
			if (root is Panel panel) {
				foreach (UIElement child in panel.Children) {
					TextBlock found = FindFirstTextBlock(child);
					if (found != null) {
						return found;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Maps the active page key to that page's refresh. Unknown keys do nothing.
		/// </summary>
		private void RefreshActivePageLiveData(string key)
		{
			switch (key) {
				case "overview":
					RefreshOverviewPage();
					break;
				case "login":
					RefreshLoginPage();
					break;
				case "notifications":
					RefreshLogFeeds();
					break;
				case "protection":
					RefreshProtectionPage();
					break;
				case "attack":
					RefreshAttackPage();
					break;
				case "mastery":
					RefreshMasteryPage();
					break;
				case "area":
					RefreshAreaPage();
					break;
				case "map":
					DrawLiveTacticalMap();
					break;
				case "town":
					RefreshTownPage();
					break;
				case "inventory":
					RefreshInventoryPage();
					break;
				case "alchemy":
					RefreshAlchemyPage();
					break;
				case "stall":
					RefreshStallPage();
					break;
				case "trade":
					RefreshTradePage();
					break;
				case "pet":
					RefreshPetPage();
					break;
				case "party":
					RefreshPartyPage();
					break;
				case "players":
					RefreshPlayersPage();
					break;
				case "quest":
					RefreshQuestPage();
					break;
			}
		}
		/// <summary>
		/// Builds the pet page as three sub-tabs: attack/fellow pet, pick pet with bag, and mount.
		/// Each tab is passed as a factory method rather than a built element.
		/// </summary>
		private FrameworkElement BuildPagePet()
		{
			return MellezoTheme.MakeSubTabHost(new Tuple<string, Func<UIElement>>[3] {
				Tuple.Create("Saldırı & Fellow Pet", (Func<UIElement>)BuildPetAttackTab),
				Tuple.Create("Toplama (Pick) Pet & Çanta", (Func<UIElement>)BuildPetPickTab),
				Tuple.Create("Binek (At / Transport)", (Func<UIElement>)BuildPetHorseTab)
			});
		}
		/// <summary>
		/// The info label is stored in a field so it can be rewritten after build, and rebuilding
		/// the tab replaces that reference. Each toggle and numeric row writes straight into
		/// `_bot.Config` when changed. The thresholds are limited to 10–95 percent, and the two
		/// keyed flags default to on when absent.
		/// </summary>
		private UIElement BuildPetAttackTab()
		{
			StackPanel stackPanel = new StackPanel();
			_petAtkInfoLbl = new TextBlock {
				Text = "Aktif Saldırı Peti: Yok",
				FontSize = 12.0,
				FontWeight = FontWeights.Bold,
				Foreground = MellezoTheme.BrGoldBright,
				Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
			};
			stackPanel.Children.Add(_petAtkInfoLbl);
			stackPanel.Children.Add(MellezoTheme.MakeToggleRow("Saldırı / Fellow Pet Otomatik Saldırı Desteği", _bot.Config.AutoAttackPetEnabled, delegate(bool v) {
				_bot.Config.AutoAttackPetEnabled = v;
			}));
			stackPanel.Children.Add(MellezoTheme.MakeToggleRow("Pet HP / HGP Otomatik Besleme", _bot.Config.AutoPetFeed, delegate(bool v) {
				_bot.Config.AutoPetFeed = v;
			}));
			stackPanel.Children.Add(MellezoTheme.MakeNumericFieldRow("Pet HP İksir Eşiği", _bot.Config.PetHpPercent, 10, 95, delegate(int v) {
				_bot.Config.PetHpPercent = v;
			}, "%"));
			stackPanel.Children.Add(MellezoTheme.MakeNumericFieldRow("Pet HGP İksir Eşiği", _bot.Config.PetHgpPercent, 10, 95, delegate(int v) {
				_bot.Config.PetHgpPercent = v;
			}, "%"));
			stackPanel.Children.Add(MellezoTheme.MakeToggleRow("Ölü Saldırı Petini Grass of Life ile Otomatik Dirilt", _bot.Config.GetBool("Pet_AutoRevive", true), delegate(bool v) {
				_bot.Config.SetBool("Pet_AutoRevive", v);
			}));
			stackPanel.Children.Add(MellezoTheme.MakeToggleRow("Sadece Karakterin Hedefine Saldır", _bot.Config.GetBool("Pet_AssistOnly", true), delegate(bool v) {
				_bot.Config.SetBool("Pet_AssistOnly", v);
			}));
			WrapPanel wrapPanel = new WrapPanel {
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			};
			// These buttons only forward to `_bot.PartyPet`; no result is checked here.
			wrapPanel.Children.Add(WrapBtn(MellezoTheme.MakeButton("Çantadan Pet Çağır", delegate {
				_bot.PartyPet.SummonAttackPetFromBag();
			}, primary: true)));
			wrapPanel.Children.Add(WrapBtn(MellezoTheme.MakeButton("Peti Gönder (Unsummon)", delegate {
				_bot.PartyPet.UnsummonAttackPet();
			}, primary: false, super: true)));
			stackPanel.Children.Add(wrapPanel);
			return MellezoTheme.MakeCard("Saldırı & Fellow Pet Yönetimi", stackPanel);
		}
    }
}
