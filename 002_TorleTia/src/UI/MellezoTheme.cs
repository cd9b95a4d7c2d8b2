/*
 * Provides the shared colours, fonts and control factories from which the control panel builds its
 * settings screens. Brushes are created once as frozen statics, and each Make* method assembles a
 * small WPF tree, wires its mouse or text events in closures, and returns the root for the caller
 * to place. Every user edit runs the caller's callback first and then NotifyAnySettingEdited,
 * which fans out to the two static hooks OnSettingEditedDetail and OnAnySettingEdited. Factories
 * that must be synced from outside hand back an out delegate (setVisual, syncUi, updateFn); apart
 * from the cockpit slider's syncUi, these update visuals without invoking the caller's callback or
 * raising notifications. ApplyDarkImperialControlTemplates separately merges implicit styles into
 * a window so that plain ScrollBar, CheckBox, ComboBox, Slider, ContextMenu and ToolTip controls
 * match the theme.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace TorleTia.UI
{
    /// <summary>
    /// Mellezo  Obsidian & Bronze tema sistemi: ortak kontrol fabrikalari
    /// (MakeCard, MakeToggleRow, MakeButton, MakeInput, MakeCombo, ...) ve renk ad setleri (BgWindow, BrGoldBright, ...).
    /// </summary>
    public static class MellezoTheme
    {
        /// <summary>
        /// Each FontFamily lists several names separated by commas; WPF falls back to the next name
        /// when a font is not installed or lacks a glyph.
        /// </summary>
        public static readonly FontFamily FontDisplay =
            new FontFamily("Cinzel, Georgia, Cambria, Times New Roman");
        public static readonly FontFamily FontUi =
            new FontFamily("Segoe UI, Inter, Tahoma");
        public static readonly FontFamily FontMono =
            new FontFamily("Cascadia Mono, Consolas, Courier New");

        /// <summary>
        /// Every brush below is built once through Solid or Grad, so it is frozen and can be shared
        /// by all controls that the factories create.
        /// </summary>
        public static readonly Brush BgWindow = Solid("#0B0E14");
        public static readonly Brush BgSidebar = Solid("#0E121A");
        public static readonly Brush BgTopBar = Grad("#111724", "#0C1018", true);
        public static readonly Brush BgCard = Solid("#121722");
        public static readonly Brush BgCardAlt = Solid("#171E2C");
        public static readonly Brush BgConsole = Solid("#070A10");
        public static readonly Brush BgInput = Solid("#0A0E16");
        public static readonly Brush BgHover = Solid("#1A2233");
        public static readonly Brush BgSelectedGold = Grad("#272015", "#15161B", false);

        public static readonly Brush BrBorderSubtle = Solid("#232B3B");
        public static readonly Brush BrBorderBronze = Solid("#3E3422");
        public static readonly Brush BrBorderGold = Grad("#E8C670", "#9E7226", false);

        public static readonly Brush BrGoldBright = Solid("#E8C670");
        public static readonly Brush BrGoldMid = Solid("#C89B3C");
        public static readonly Brush BrGoldDeep = Solid("#8B6926");

        public static readonly Brush BrEmerald = Solid("#10B981");
        public static readonly Brush BrEmeraldBright = Solid("#34D399");
        public static readonly Brush BrEmeraldBg = Solid("#0E2A22");

        public static readonly Brush BrCrimson = Solid("#EF4444");
        public static readonly Brush BrCrimsonBright = Solid("#F87171");
        public static readonly Brush BrErrorBg = Solid("#2A1217");

        public static readonly Brush BrAmber = Solid("#F59E0B");
        public static readonly Brush BrAmberBright = Solid("#FBBF24");
        public static readonly Brush BrAmberBg = Solid("#261D0D");

        public static readonly Brush BrJade = Solid("#10B981");
        public static readonly Brush BrJadeBright = Solid("#34D399");

        public static readonly Brush BrSapphire = Solid("#3B82F6");
        public static readonly Brush BrViolet = Solid("#A855F7");

        public static readonly Brush TxPrimary = Solid("#F1EFEA");
        public static readonly Brush TxSecondary = Solid("#9AA6B8");
        public static readonly Brush TxMuted = Solid("#64748B");
        public static readonly Brush TxDark = Solid("#0B0E14");

        public static readonly Brush BtnGoldBg = Grad("#E8C670", "#B5852A", true);
        public static readonly Brush BtnGoldHover = Grad("#F6D98B", "#C99738", true);
        public static readonly Brush BtnEmeraldBg = Grad("#12C789", "#059669", true);
        public static readonly Brush BtnEmeraldHover = Grad("#22D89A", "#0DA876", true);
        public static readonly Brush BtnJadeBg = Grad("#12C789", "#059669", true);
        public static readonly Brush BtnCrimsonBg = Grad("#EF4444", "#C81E2E", true);
        public static readonly Brush BtnCrimsonHover = Grad("#F85C5C", "#DC2626", true);
        public static readonly Brush BtnMutedBg = Solid("#1A2232");
        public static readonly Brush BtnMutedHover = Solid("#253046");
        public static readonly Brush BrMutedBorder = Solid("#2E3A50");

        /// <summary>
        /// Titles are upper-cased with Turkish casing rules, so a dotted lower-case "i" becomes "İ"
        /// rather than "I", unlike the invariant culture.
        /// </summary>
        public static readonly CultureInfo TrCulture = new CultureInfo("tr-TR");

        // ------------------------------------------------------------------ setting config extension
        public static Action OnAnySettingEdited;
        /// <summary>
        /// NotifyAnySettingEdited always invokes this detail hook before the parameterless
        /// OnAnySettingEdited; the string is a quoted label, optionally followed by a value in
        /// parentheses, or null when no label is known.
        /// </summary>
        public static Action<string> OnSettingEditedDetail;

        /// <summary>
        /// This attached string property lets callers tag any input, combo or toggle row with a
        /// human-readable name that the factories' change notifications put into the detail text;
        /// its default is empty.
        /// </summary>
        public static readonly DependencyProperty SettingLabelProperty =
            DependencyProperty.RegisterAttached(
                "SettingLabel",
                typeof(string),
                typeof(MellezoTheme),
                new PropertyMetadata(""));

        /// <summary>
        /// Parses a colour string through ColorConverter and freezes the brush, which makes it
        /// immutable and usable from any thread; an unparsable string throws here.
        /// </summary>
        public static Brush Solid(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// With vertical set, the gradient runs top to bottom; otherwise it runs left to right
        /// along the vertical middle. The brush is frozen just as in Solid.
        /// </summary>
        public static LinearGradientBrush Grad(string c1, string c2, bool vertical = false)
        {
            var g = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(c1),
                (Color)ColorConverter.ConvertFromString(c2),
                vertical ? new Point(0, 0) : new Point(0, 0.5),
                vertical ? new Point(0, 1) : new Point(1, 0.5));
            g.Freeze();
            return g;
        }

        // ------------------------------------------------------------------
        // KART
        // ------------------------------------------------------------------
        public static Border MakeCard(string title, UIElement content, UIElement extra = null, Thickness? margin = null)
        {
            // The third argument is the element shown at the right end of the header.
            UIElement headerRight = extra;
            // Builds a bordered card: an optional header with an accent bar, the upper-cased title
            // and a right-aligned extra element, then a divider line, then the content stacked
            // below.
            var root = new Grid();

            var inner = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
            // The header grid and its divider are added only when there is a title or a
            // headerRight element, so a card with neither shows only its content.
            if (!string.IsNullOrEmpty(title) || headerRight != null)
            {
                var hdr = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                if (!string.IsNullOrEmpty(title))
                {
                    var titleStack = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    titleStack.Children.Add(new System.Windows.Shapes.Rectangle
                    {
                        Width = 3,
                        Height = 12,
                        Fill = BrGoldMid,
                        RadiusX = 1.5,
                        RadiusY = 1.5,
                        Margin = new Thickness(0, 0, 9, 0)
                    });
                    // CharacterEllipsis trims a long title within the star column, so it cannot
                    // push headerRight out of the auto-sized column 1.
                    titleStack.Children.Add(new TextBlock
                    {
                        Text = title.ToUpper(TrCulture),
                        FontFamily = FontUi,
                        FontSize = 11.4,
                        FontWeight = FontWeights.Bold,
                        Foreground = BrGoldBright,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                    hdr.Children.Add(titleStack);
                }
                if (headerRight != null)
                {
                    // headerRight goes into the auto column, so it keeps its natural width and the
                    // title takes the rest of the row.
                    Grid.SetColumn(headerRight, 1);
                    hdr.Children.Add(headerRight);
                }
                inner.Children.Add(hdr);

                inner.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Height = 1,
                    Fill = BrBorderSubtle,
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }
            // A null content is allowed and simply leaves the card with only its header.
            if (content != null) inner.Children.Add(content);

            root.Children.Add(inner);

            // When no margin is passed, the card gets a 10 px bottom gap so that stacked cards
            // stay apart.
            return new Border
            {
                Background = BgCard,
                BorderBrush = BrBorderBronze,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = margin ?? new Thickness(0, 0, 0, 10),
                Child = root
            };
        }

        private static UIElement MakeCornerFiligree(HorizontalAlignment ha, VerticalAlignment va, Brush fill)
        {
            var corner = new Grid
            {
                Width = 10,
                Height = 10,
                HorizontalAlignment = ha,
                VerticalAlignment = va,
                IsHitTestVisible = false,
                Margin = new Thickness(2)
            };
            corner.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 8,
                Height = 1.2,
                Fill = fill,
                HorizontalAlignment = ha,
                VerticalAlignment = va
            });
            corner.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 1.2,
                Height = 8,
                Fill = fill,
                HorizontalAlignment = ha,
                VerticalAlignment = va
            });
            return corner;
        }

        // ------------------------------------------------------------------
        // AÇ / Kapat
        // ------------------------------------------------------------------
        public static Grid MakeToggleRow(string label, bool initial, Action<bool> onChanged, out Action<bool> setVisual, string subtitle = null, bool showOnBadge = false)
        {
            // state is captured by the closures below and is the single source of truth for the
            // toggle; applyVis writes it and the click handler flips it.
            bool state = initial;
            var row = new Grid
            {
                Margin = new Thickness(0, 5, 0, 5),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Tag = "MELLEZO_TOGGLE"
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            textStack.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = FontUi,
                FontSize = 12.2,
                Foreground = TxPrimary,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrEmpty(subtitle))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontFamily = FontUi,
                    FontSize = 10.0,
                    Foreground = TxMuted,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            row.Children.Add(textStack);

            // The track is 6 px wider when the ON badge is shown, which leaves room for the text
            // beside the thumb.
            var track = new Border
            {
                Width = showOnBadge ? 48 : 42,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };

            var tGrid = new Grid();
            var onTxt = new TextBlock
            {
                Text = "ON",
                FontSize = 8.6,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(7, 0, 0, 0),
                Visibility = Visibility.Collapsed
            };

            var thumb = new System.Windows.Shapes.Ellipse
            {
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center
            };

            tGrid.Children.Add(onTxt);
            tGrid.Children.Add(thumb);
            track.Child = tGrid;

            Grid.SetColumn(track, 1);
            row.Children.Add(track);

            // Repaints the track, thumb and badge for value v and stores v in state, without
            // calling onChanged or raising any notification.
            Action<bool> applyVis = v =>
            {
                state = v;
                track.Background = v ? BrEmerald : Solid("#1E2636");
                track.BorderBrush = v ? BrEmeraldBright : BrMutedBorder;
                thumb.Fill = v ? Brushes.White : Solid("#8B98AD");
                thumb.HorizontalAlignment = v ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                thumb.Margin = v ? new Thickness(0, 0, 2.5, 0) : new Thickness(2.5, 0, 0, 0);
                onTxt.Visibility = showOnBadge && v ? Visibility.Visible : Visibility.Collapsed;
            };
            // The initial state is painted without firing onChanged, so building a row never
            // reports a change.
            applyVis(initial);
            // Through setVisual, callers can push an outside state change into the switch while
            // staying silent; the next click then flips from that new state.
            setVisual = applyVis;

            // Marking the press as handled stops parent elements from reacting to it; the toggle
            // itself acts on button release.
            row.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            // One release flips the state, gives the new value to onChanged, and then notifies
            // with a detail such as a quoted label followed by Açık or Kapalı in parentheses.
            row.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                applyVis(!state);
                onChanged?.Invoke(state);
                // An empty or blank label falls back to the SettingLabel attached to the row; if
                // both are blank, the detail is null and only the generic hook receives meaningful
                // information.
                var lbl = !string.IsNullOrWhiteSpace(label)
                    ? label.Trim()
                    : GetSettingLabel(row);
                string detail = !string.IsNullOrWhiteSpace(lbl)
                    ? $"\"{lbl}\" ({(state ? "Açık" : "Kapalı")})"
                    : null;
                NotifyAnySettingEdited(detail);
            };

            return row;
        }

        public static void SetSettingLabel(DependencyObject obj, string label)
        {
            // Null targets and blank labels are ignored, so a setting that already has a label
            // keeps it; stored labels are trimmed.
            if (obj == null || string.IsNullOrWhiteSpace(label)) return;
            obj.SetValue(SettingLabelProperty, label.Trim());
        }

        public static string GetSettingLabel(DependencyObject obj)
        {
            // Always returns a non-null string, so callers only have to test for emptiness.
            if (obj == null) return "";
            return obj.GetValue(SettingLabelProperty) as string ?? "";
        }

        public static void NotifyAnySettingEdited(string settingDetail = null)
        {
            // Copying each delegate to a local before testing and invoking it avoids a race in
            // which another thread clears the field between the check and the call.
            var detailH = OnSettingEditedDetail;
            if (detailH != null)
            {
                // Exceptions from each subscriber are swallowed, so a failing detail handler
                // neither stops the generic hook nor escapes into the WPF event that raised the
                // edit.
                try { detailH(settingDetail); } catch { }
            }
            var h = OnAnySettingEdited;
            if (h != null)
            {
                try { h(); } catch { }
            }
        }

        public static Grid MakeToggleRow(string label, bool initial, Action<bool> onChanged, string subtitle = null, bool showOnBadge = false)
        {
            // This overload is for callers that never need to sync the switch from outside; it
            // discards the setVisual delegate.
            Action<bool> ignore;
            return MakeToggleRow(label, initial, onChanged, out ignore, subtitle, showOnBadge);
        }

        // ------------------------------------------------------------------
        // BUTONLAR
        // ------------------------------------------------------------------
        public static Border MakeButton(string text, Action onClick, bool goldPrimary = false, bool crimson = false, bool jade = false, double height = 32, string iconPrefix = null,
            bool primary = false, bool danger = false, bool cta = false, bool secondary = false, bool bold = false, bool super = false, bool enabled = true, bool active = false)
        {
            // The named styles fold into the three base ones: primary is gold, danger and super are
            // crimson, cta and active (a selected tab or chip) are jade, and secondary stays muted.
            goldPrimary |= primary; crimson |= danger || super; jade |= cta || active;
            if (secondary) goldPrimary = crimson = jade = false;
            // The style flags are checked in a fixed order: gold beats crimson, crimson beats
            // jade, and with no flag the button is muted. Passing goldPrimary and crimson together
            // therefore gives a gold button.
            var normalBg = goldPrimary ? BtnGoldBg :
                           crimson ? BtnCrimsonBg :
                           jade ? BtnEmeraldBg : BtnMutedBg;
            var hoverBg = goldPrimary ? BtnGoldHover :
                          crimson ? BtnCrimsonHover :
                          jade ? BtnEmeraldHover : BtnMutedHover;
            var brd = goldPrimary ? BrGoldBright : crimson ? BrCrimsonBright : jade ? BrEmeraldBright : BrMutedBorder;
            var fg = goldPrimary ? TxDark : Brushes.White;
            // Muted buttons use the theme's primary text colour instead of white, and gold buttons
            // use dark text on their light background.
            if (!goldPrimary && !crimson && !jade) fg = TxPrimary;

            var contentStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The optional prefix is a separate text block with a trailing space; it is gold on
            // muted buttons and matches the label colour otherwise.
            if (!string.IsNullOrEmpty(iconPrefix))
            {
                contentStack.Children.Add(new TextBlock
                {
                    Text = iconPrefix + " ",
                    FontSize = 11.5,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = goldPrimary ? TxDark : (crimson || jade ? Brushes.White : BrGoldBright),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            var t = new TextBlock
            {
                Text = text,
                FontFamily = FontUi,
                FontSize = 11.6,
                FontWeight = (goldPrimary || crimson || jade || bold) ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = fg,
                VerticalAlignment = VerticalAlignment.Center
            };
            contentStack.Children.Add(t);

            var btn = new Border
            {
                Height = height,
                Padding = new Thickness(13, 0, 13, 0),
                Background = normalBg,
                BorderBrush = brd,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Cursor = Cursors.Hand,
                Tag = "MELLEZO_BTN",
                Child = contentStack
            };
            // A disabled button is dimmed and, since WPF sends no mouse input to it, never clicks.
            if (!enabled) { btn.IsEnabled = false; btn.Opacity = 0.45; }

            // Hover swaps to a second brush of the same family chosen above; leaving the button
            // restores both the background and any press dimming.
            btn.MouseEnter += (s, e) => btn.Background = hoverBg;
            btn.MouseLeave += (s, e) => { btn.Background = normalBg; btn.Opacity = 1.0; };
            // Pressing dims the button to 0.84 opacity and marks the event handled, so parent
            // elements do not react; release restores opacity.
            btn.MouseLeftButtonDown += (s, e) => { e.Handled = true; btn.Opacity = 0.84; };
            // The click fires on release over the button and not on press. onClick runs first, and
            // then a notification carries the trimmed caption in quotes, or null when the caption
            // is empty.
            btn.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                btn.Opacity = 1.0;
                onClick?.Invoke();
                string cap = (text ?? "").Trim();
                string actDetail = !string.IsNullOrEmpty(cap) ? $"\"{cap}\"" : null;
                NotifyAnySettingEdited(actDetail);
            };

            return btn;
        }

        public static Border MakeUtilityButton(string text, Action onClick, double height = 30)
        {
            // Produces the muted style with a slightly lower default height than MakeButton's 32.
            return MakeButton(text, onClick, goldPrimary: false, crimson: false, jade: false, height: height);
        }

        public static TextBox MakeInput(string initial = "", double width = 120, Action<string> onChanged = null)
        {
            // Text is assigned before TextChanged is subscribed, so the initial value never calls
            // onChanged or raises a notification.
            var tb = new TextBox
            {
                Text = initial ?? "",
                Height = 27,
                Background = BgInput,
                Foreground = TxPrimary,
                BorderBrush = BrBorderBronze,
                BorderThickness = new Thickness(1),
                CaretBrush = BrGoldBright,
                FontFamily = FontUi,
                FontSize = 11.4,
                Padding = new Thickness(7, 3, 7, 3),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // A NaN, zero or negative width means the box stretches to fill its container instead
            // of taking a fixed width.
            if (!double.IsNaN(width) && width > 0) tb.Width = width;
            else tb.HorizontalAlignment = HorizontalAlignment.Stretch;

            if (onChanged != null)
            {
                // Every keystroke passes the whole text to onChanged and then notifies, using the
                // SettingLabel attached to this box as the detail when one is set.
                tb.TextChanged += (s, e) =>
                {
                    onChanged(tb.Text);
                    var lbl = GetSettingLabel(tb);
                    string d = !string.IsNullOrEmpty(lbl) ? $"\"{lbl}\"" : null;
                    NotifyAnySettingEdited(d);
                };
            }
            return tb;
        }

        public static ComboBox MakeCombo(IEnumerable<string> items, int selectedIndex, double width, Action<int, string> onSelected)
        {
            var cb = new ComboBox
            {
                Height = 27,
                Background = BgInput,
                Foreground = TxPrimary,
                BorderBrush = BrBorderBronze,
                BorderThickness = new Thickness(1),
                FontFamily = FontUi,
                FontSize = 11.2,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            if (!double.IsNaN(width) && width > 0) cb.Width = width;
            else cb.HorizontalAlignment = HorizontalAlignment.Stretch;

            // Items are added as plain strings, so SelectedItem.ToString returns the original
            // text.
            foreach (var it in items) cb.Items.Add(it);
            // The index is clamped into the valid range: with 3 items, 5 becomes 2 and -1 becomes
            // 0. An empty list leaves nothing selected.
            if (cb.Items.Count > 0) cb.SelectedIndex = Math.Max(0, Math.Min(cb.Items.Count - 1, selectedIndex));

            // The handler is attached after the initial selection, so that selection does not call
            // onSelected.
            cb.SelectionChanged += (s, e) =>
            {
                if (cb.SelectedIndex >= 0 && onSelected != null)
                {
                    // onSelected is called only when something is selected and a callback exists;
                    // clearing the selection to -1 reports nothing.
                    var val = cb.SelectedItem != null ? cb.SelectedItem.ToString() : "";
                    onSelected(cb.SelectedIndex, val);
                    var lbl = GetSettingLabel(cb);
                    // The detail prefers the attached label together with the selected value,
                    // falls back to the value alone in quotes, and is null when both are empty.
                    string d = !string.IsNullOrEmpty(lbl)
                        ? $"\"{lbl}\" ({val})"
                        : (!string.IsNullOrEmpty(val) ? $"\"{val}\"" : null);
                    NotifyAnySettingEdited(d);
                }
            };
            return cb;
        }

        public static void ApplyDarkImperialControlTemplates(Window win)
        {
            // The styles in the dictionary below are implicit, keyed only by TargetType, so once
            // they are merged they apply to every matching control inside this window. The Slider
            // template paints its filled part from the slider's Foreground, which is how the
            // accent brush given to the slider factories shows up.
            if (win == null) return;
            try
            {
                // Each call parses the markup and adds another merged dictionary to the window's
                // resources.
                var dict = (ResourceDictionary)XamlReader.Parse(@"
<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">

  <!-- Slim Obsidian & Bronze ScrollBar -->
  <Style TargetType=""{x:Type ScrollBar}"">
    <Setter Property=""Background"" Value=""#0B0E14""/>
    <Setter Property=""Width"" Value=""7""/>
    <Setter Property=""MinWidth"" Value=""7""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ScrollBar}"">
          <Border Background=""#0B0E14"" CornerRadius=""3"">
            <Track x:Name=""PART_Track"" IsDirectionReversed=""True"">
              <Track.Thumb>
                <Thumb>
                  <Thumb.Template>
                    <ControlTemplate TargetType=""{x:Type Thumb}"">
                      <Border x:Name=""tb"" Background=""#3A3020"" CornerRadius=""3"" Margin=""1""/>
                      <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                          <Setter TargetName=""tb"" Property=""Background"" Value=""#C89B3C""/>
                        </Trigger>
                        <Trigger Property=""IsDragging"" Value=""True"">
                          <Setter TargetName=""tb"" Property=""Background"" Value=""#E8C670""/>
                        </Trigger>
                      </ControlTemplate.Triggers>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
            </Track>
          </Border>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <!-- Obsidian & Bronze CheckBox -->
  <Style TargetType=""{x:Type CheckBox}"">
    <Setter Property=""Foreground"" Value=""#F0EBE1""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type CheckBox}"">
          <StackPanel Orientation=""Horizontal"" VerticalAlignment=""Center"">
            <Border x:Name=""box"" Width=""16"" Height=""16"" CornerRadius=""3.5"" Background=""#0B0F17"" BorderBrush=""#5A4728"" BorderThickness=""1.2"">
              <Path x:Name=""chk"" Data=""M 3.5,8 L 6.8,11.2 L 12.5,4.5"" Stroke=""#0E1015"" StrokeThickness=""2.0"" StrokeStartLineCap=""Round"" StrokeEndLineCap=""Round"" Visibility=""Collapsed""/>
            </Border>
            <ContentPresenter Margin=""6,0,0,0"" VerticalAlignment=""Center""/>
          </StackPanel>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsChecked"" Value=""True"">
              <Setter TargetName=""box"" Property=""Background"" Value=""#17C3B2""/>
              <Setter TargetName=""box"" Property=""BorderBrush"" Value=""#2CE5D3""/>
              <Setter TargetName=""chk"" Property=""Visibility"" Value=""Visible""/>
            </Trigger>
            <Trigger Property=""IsMouseOver"" Value=""True"">
              <Setter TargetName=""box"" Property=""BorderBrush"" Value=""#E8C670""/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <!-- Dark Obsidian & Gold ComboBox + Dropdown -->
  <Style TargetType=""{x:Type ComboBoxItem}"">
    <Setter Property=""Background"" Value=""#101520""/>
    <Setter Property=""Foreground"" Value=""#F0EBE1""/>
    <Setter Property=""Padding"" Value=""8,5,8,5""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBoxItem}"">
          <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" Padding=""{TemplateBinding Padding}"">
            <ContentPresenter/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsHighlighted"" Value=""True"">
              <Setter TargetName=""bd"" Property=""Background"" Value=""#292114""/>
              <Setter Property=""Foreground"" Value=""#E8C670""/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <Style TargetType=""{x:Type ComboBox}"">
    <Setter Property=""Foreground"" Value=""#F0EBE1""/>
    <Setter Property=""Background"" Value=""#0B0F17""/>
    <Setter Property=""BorderBrush"" Value=""#4A3B23""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBox}"">
          <Grid>
            <ToggleButton x:Name=""ToggleButton"" Focusable=""False"" ClickMode=""Press""
                          IsChecked=""{Binding Path=IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}"">
              <ToggleButton.Template>
                <ControlTemplate TargetType=""{x:Type ToggleButton}"">
                  <Border x:Name=""bd"" Background=""#0B0F17"" BorderBrush=""#4A3B23"" BorderThickness=""1"" CornerRadius=""4"">
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""22""/>
                      </Grid.ColumnDefinitions>
                      <Path Grid.Column=""1"" Data=""M 0,0 L 4.5,5 L 9,0 Z"" Fill=""#C89B3C"" HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                    </Grid>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property=""IsMouseOver"" Value=""True"">
                      <Setter TargetName=""bd"" Property=""BorderBrush"" Value=""#E8C670""/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter x:Name=""ContentSite"" IsHitTestVisible=""False"" Content=""{TemplateBinding SelectionBoxItem}""
                              ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                              Margin=""8,3,24,3"" VerticalAlignment=""Center"" HorizontalAlignment=""Left""/>
            <Popup x:Name=""Popup"" Placement=""Bottom"" IsOpen=""{TemplateBinding IsDropDownOpen}"" AllowsTransparency=""True"" Focusable=""False"" PopupAnimation=""Fade"">
              <Border MinWidth=""{TemplateBinding ActualWidth}"" MaxHeight=""240"" Background=""#101520"" BorderBrush=""#C89B3C"" BorderThickness=""1"" CornerRadius=""4"" Margin=""0,2,0,0"">
                <ScrollViewer VerticalScrollBarVisibility=""Auto"">
                  <StackPanel IsItemsHost=""True""/>
                </ScrollViewer>
              </Border>
            </Popup>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <!-- Imperial Gold & Accent Slider -->
  <Style TargetType=""{x:Type Slider}"">
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type Slider}"">
          <Grid VerticalAlignment=""Center"" Height=""20"">
            <Border Height=""5"" CornerRadius=""2.5"" Background=""#1B2230"" BorderBrush=""#362B19"" BorderThickness=""0.8"" VerticalAlignment=""Center""/>
            <Track x:Name=""PART_Track"">
              <Track.DecreaseRepeatButton>
                <RepeatButton Command=""Slider.DecreaseLarge"" Opacity=""0.9"">
                  <RepeatButton.Template>
                    <ControlTemplate TargetType=""{x:Type RepeatButton}"">
                      <Border Height=""5"" CornerRadius=""2.5,0,0,2.5"" Background=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=Slider}}"" VerticalAlignment=""Center""/>
                    </ControlTemplate>
                  </RepeatButton.Template>
                </RepeatButton>
              </Track.DecreaseRepeatButton>
              <Track.IncreaseRepeatButton>
                <RepeatButton Command=""Slider.IncreaseLarge"" Opacity=""0""/>
              </Track.IncreaseRepeatButton>
              <Track.Thumb>
                <Thumb Width=""15"" Height=""15"" Cursor=""Hand"">
                  <Thumb.Template>
                    <ControlTemplate TargetType=""{x:Type Thumb}"">
                      <Ellipse Fill=""#E8C670"" Stroke=""#0B0E14"" StrokeThickness=""1.6""/>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
            </Track>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <!-- Dark ContextMenu & ToolTip -->
  <Style TargetType=""{x:Type ContextMenu}"">
    <Setter Property=""Background"" Value=""#111622""/>
    <Setter Property=""Foreground"" Value=""#F0EBE1""/>
    <Setter Property=""BorderBrush"" Value=""#C89B3C""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
  </Style>
  <Style TargetType=""{x:Type ToolTip}"">
    <Setter Property=""Background"" Value=""#111622""/>
    <Setter Property=""Foreground"" Value=""#F0EBE1""/>
    <Setter Property=""BorderBrush"" Value=""#C89B3C""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Padding"" Value=""8,5,8,5""/>
  </Style>
</ResourceDictionary>");
                // Merging the dictionary, instead of replacing win.Resources, keeps any resources
                // the window already defines.
                win.Resources.MergedDictionaries.Add(dict);
            }
            catch { /* Kaynak parse edilemezse bile pencere acilir */ }
        }

        /// <summary>
        /// A rounded pill around a single line of text; all three brushes come from the caller, so
        /// the badge has no state of its own.
        /// </summary>
        public static Border MakeBadge(string text, Brush border, Brush bg, Brush fg) =>
            new Border
            {
                Background = bg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text,
                    FontFamily = FontUi,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = fg
                }
            };

        public static StackPanel MakeNumericFieldRow(string label, int value, int min, int max, Action<int> onChanged, string suffix = "", bool showRangeHintAlways = false)
        {
            // The wrapper stacks the label and input row above the range hint pill, so the hint
            // appears right-aligned under the input box.
            var wrapper = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = FontUi,
                FontSize = 12.0,
                Foreground = TxPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            // The starting value is clamped into [min, max]: with a range of 0 to 100, a value of
            // 150 shows as 100. lastValid also serves as the value to restore when a commit finds
            // unparsable text.
            int lastValid = Math.Max(min, Math.Min(max, value));
            // The range text is built once and reused for the idle hint, the tooltip and the
            // warning messages. For a range of 1 to 60 with suffix "sn", it reads "Aralık: 1 – 60
            // sn".
            string rangeText = $"Aralık: {min} – {max}{(string.IsNullOrEmpty(suffix) ? "" : " " + suffix)}";

            // With showRangeHintAlways the pill is visible from the start with tight padding;
            // otherwise it stays collapsed until a warning appears.
            var guardPill = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(showRangeHintAlways ? 2 : 9, 2, showRangeHintAlways ? 2 : 9, 2),
                Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Visibility = showRangeHintAlways ? Visibility.Visible : Visibility.Collapsed
            };
            var guardTxt = new TextBlock
            {
                Text = rangeText,
                FontFamily = FontUi,
                FontSize = 10.0,
                FontWeight = FontWeights.Medium,
                Foreground = TxMuted
            };
            guardPill.Child = guardTxt;

            var boxWrap = new Border
            {
                Background = BgInput,
                BorderBrush = BrMutedBorder,
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 0, 8, 0),
                Height = 29,
                ToolTip = "Geçerli " + rangeText
            };

            var rowInner = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var tb = new TextBox
            {
                Text = lastValid.ToString(),
                Width = 54,
                Background = Brushes.Transparent,
                Foreground = TxPrimary,
                BorderThickness = new Thickness(0),
                CaretBrush = BrGoldBright,
                FontFamily = FontUi,
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            rowInner.Children.Add(tb);

            if (!string.IsNullOrEmpty(suffix))
            {
                rowInner.Children.Add(new TextBlock
                {
                    Text = " " + suffix,
                    FontSize = 11.0,
                    Foreground = TxSecondary,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(3, 0, 0, 0)
                });
            }
            boxWrap.Child = rowInner;

            // Switches the box border and hint pill between the amber warning look with message
            // msg and the idle look. In the idle look the plain range text is restored and the
            // pill collapses again unless the hint is always shown.
            Action<bool, string> setGuardState = (isWarn, msg) =>
            {
                if (isWarn)
                {
                    boxWrap.BorderBrush = BrAmber;
                    guardPill.Background = BrAmberBg;
                    guardPill.BorderBrush = BrAmber;
                    guardPill.Padding = new Thickness(9, 3, 9, 3);
                    guardTxt.Foreground = BrAmberBright;
                    guardTxt.FontWeight = FontWeights.SemiBold;
                    guardTxt.Text = msg;
                    guardPill.Visibility = Visibility.Visible;
                }
                else
                {
                    boxWrap.BorderBrush = BrMutedBorder;
                    guardPill.Background = Brushes.Transparent;
                    guardPill.BorderBrush = Brushes.Transparent;
                    guardPill.Padding = new Thickness(2, 1, 2, 1);
                    guardTxt.Foreground = TxMuted;
                    guardTxt.FontWeight = FontWeights.Medium;
                    guardTxt.Text = rangeText;
                    guardPill.Visibility = showRangeHintAlways ? Visibility.Visible : Visibility.Collapsed;
                }
            };

            // While the user types, only values that parse and lie inside the range are accepted.
            // An accepted value updates lastValid, clears the warning, calls onChanged and
            // notifies; any other text shows a warning and leaves lastValid and the caller
            // untouched.
            tb.TextChanged += (s, e) =>
            {
                var clean = (tb.Text ?? "").Trim();
                // int.TryParse here uses the current culture and accepts only whole numbers, so
                // input such as "12.5" counts as invalid.
                if (int.TryParse(clean, out int typed) && typed >= min && typed <= max)
                {
                    lastValid = typed;
                    setGuardState(false, rangeText);
                    if (onChanged != null) onChanged(typed);
                    string detail = !string.IsNullOrWhiteSpace(label)
                        ? $"\"{label.Trim()}\" ({typed}{(string.IsNullOrEmpty(suffix) ? "" : " " + suffix)})"
                        : null;
                    NotifyAnySettingEdited(detail);
                }
                else
                {
                    // The warning explains why the text was rejected: text starting with "-",
                    // including a lone "-", gets the negative-value message, and everything else,
                    // such as "abc" or an over-maximum number, gets the out-of-range message.
                    string reason = (clean.StartsWith("-") || (int.TryParse(clean, out int reparsed) && reparsed < 0))
                        ? " (negatif değer engellendi)"
                        : " (aralık dışı değer engellendi)";
                    setGuardState(true, $"⚠ Geçerli aralık: {min} – {max}{(string.IsNullOrEmpty(suffix) ? "" : " " + suffix)}{reason}");
                }
            };

            // Runs when focus leaves the box or Enter is pressed, and forces the text back to a
            // valid number. The value is then always reported to onChanged and notified, even when
            // it did not change.
            Action commitNumeric = () =>
            {
                var cleanFinal = (tb.Text ?? "").Trim();
                bool warn = false;
                string reason = "";
                // A parsable number is clamped, with a reason for the warning. For min 10 and max
                // 50, "3" becomes 10 with the minimum message, "-4" becomes 10 with the negative
                // message, and "80" becomes 50 with the maximum message.
                if (int.TryParse(cleanFinal, out int typed))
                {
                    if (typed < min)
                    {
                        warn = true;
                        reason = typed < 0 ? " (negatif değer engellendi)" : " (minimuma sabitlendi)";
                    }
                    else if (typed > max)
                    {
                        warn = true;
                        reason = " (maksimuma sabitlendi)";
                    }
                    lastValid = Math.Max(min, Math.Min(max, typed));
                }
                else warn = true;

                // Rewriting the text re-enters the TextChanged handler above with a valid value,
                // which reports it once and clears the warning; that is why the warning state is
                // set only after this line.
                if (tb.Text != lastValid.ToString()) tb.Text = lastValid.ToString();
                // A clamped or rejected commit leaves the amber warning visible next to the
                // corrected value until the next valid keystroke clears it.
                if (warn) setGuardState(true, $"⚠ Geçerli aralık: {min} – {max}{(string.IsNullOrEmpty(suffix) ? "" : " " + suffix)}{reason}");
                else setGuardState(false, rangeText);

                if (onChanged != null) onChanged(lastValid);
                string detail = !string.IsNullOrWhiteSpace(label)
                    ? $"\"{label.Trim()}\" ({lastValid}{(string.IsNullOrEmpty(suffix) ? "" : " " + suffix)})"
                    : null;
                NotifyAnySettingEdited(detail);
            };

            // Both LostFocus and the Return key lead to the same commit, so a value is settled
            // however the user leaves the field.
            tb.LostFocus += (s, e) => commitNumeric();
            tb.KeyDown += (s, e) => { if (e.Key == Key.Return) commitNumeric(); };

            Grid.SetColumn(boxWrap, 1);
            row.Children.Add(boxWrap);

            wrapper.Children.Add(row);
            // The hint pill sits under the whole row, so showing or hiding it changes the row's
            // height.
            wrapper.Children.Add(guardPill);

            return wrapper;
        }

        public static Border MakeCollapsibleSection(string title, string subtitle, Func<UIElement> contentBuilder, bool initiallyExpanded = false)
        {
            // expanded and builtBody are shared by the click handler; the body is built at most
            // once, the first time the section is opened.
            bool expanded = initiallyExpanded;
            UIElement builtBody = null;

            var mainStack = new StackPanel();
            var headerRow = new Grid
            {
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Margin = new Thickness(16, 12, 16, 12),
                Tag = "MELLEZO_ACCORDION"
            };
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The chevron's glyph shows the expanded state and is swapped on every click.
            var chev = new TextBlock
            {
                Text = expanded ? "▾" : "▸",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = BrGoldBright,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            headerRow.Children.Add(chev);

            var headTextStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            headTextStack.Children.Add(new TextBlock
            {
                Text = title.ToUpper(TrCulture),
                FontFamily = FontUi,
                FontSize = 11.6,
                FontWeight = FontWeights.Bold,
                Foreground = TxPrimary,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (!string.IsNullOrEmpty(subtitle))
            {
                headTextStack.Children.Add(new TextBlock
                {
                    Text = "  —  " + subtitle,
                    FontFamily = FontUi,
                    FontSize = 11.0,
                    Foreground = TxSecondary,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            Grid.SetColumn(headTextStack, 1);
            headerRow.Children.Add(headTextStack);
            mainStack.Children.Add(headerRow);

            var bodyHost = new Border
            {
                BorderBrush = BrBorderSubtle,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 14, 16, 16),
                Visibility = expanded ? Visibility.Visible : Visibility.Collapsed
            };
            // A section that starts expanded builds its content immediately; a collapsed one
            // defers contentBuilder until the first expand. A null builder leaves the body empty.
            if (expanded && contentBuilder != null)
            {
                builtBody = contentBuilder();
                bodyHost.Child = builtBody;
            }
            mainStack.Children.Add(bodyHost);

            var wrap = new Border
            {
                Background = BgCard,
                BorderBrush = BrBorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 12),
                Child = mainStack
            };

            // Hovering highlights the border, and leaving restores it from the expanded state, so
            // an open section keeps the bronze border after the pointer leaves.
            headerRow.MouseEnter += (s, e) => wrap.BorderBrush = BrBorderBronze;
            headerRow.MouseLeave += (s, e) => wrap.BorderBrush = expanded ? BrBorderBronze : BrBorderSubtle;

            // The press is swallowed so parent elements do not react; the toggle happens on
            // release.
            headerRow.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            headerRow.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                expanded = !expanded;
                chev.Text = expanded ? "▾" : "▸";
                // After a collapse, the built body is kept and only hidden, so anything the user
                // entered in it survives the next expand.
                if (expanded && builtBody == null && contentBuilder != null)
                {
                    builtBody = contentBuilder();
                    bodyHost.Child = builtBody;
                }
                bodyHost.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
                wrap.BorderBrush = expanded ? BrBorderBronze : BrBorderSubtle;
            };

            return wrap;
        }

        public static StackPanel MakeCockpitSliderRow(string label, int initial, int min, int max, string suffix, Brush accent, Action<int> onChanged, out Action<int> syncUi)
        {
            var col = new StackPanel { Margin = new Thickness(0, 2, 0, 10) };

            var headerRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            headerRow.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = FontUi,
                FontSize = 12.2,
                Foreground = TxPrimary
            });

            var valTb = new TextBlock
            {
                Text = initial + suffix,
                FontFamily = FontUi,
                FontSize = 12.4,
                FontWeight = FontWeights.Bold,
                Foreground = TxPrimary
            };
            Grid.SetColumn(valTb, 1);
            headerRow.Children.Add(valTb);
            col.Children.Add(headerRow);

            // updating is set only while syncUi writes the slider, so that pushes from outside do
            // not echo back through onChanged and the notification.
            bool updating = false;
            // Snapping to ticks of 1 keeps the slider on whole numbers, and the initial value is
            // clamped into [min, max]. The Foreground brush becomes the filled part of the track
            // through the themed Slider template.
            var sl = new Slider
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, initial)),
                IsSnapToTickEnabled = true,
                TickFrequency = 1,
                Foreground = accent ?? BrGoldMid,
                Cursor = Cursors.Hand
            };
            // Because the handler is attached after Value is set in the initializer, the initial
            // value raises no callback.
            sl.ValueChanged += (s, e) =>
            {
                if (updating) return;
                // Rounding guards against a fractional Value before snapping applies. The suffix
                // is appended with no space, so 40 with suffix "%" reads "40%".
                int val = (int)Math.Round(sl.Value);
                valTb.Text = val + suffix;
                if (onChanged != null) onChanged(val);
                string detail = !string.IsNullOrWhiteSpace(label)
                    ? $"\"{label.Trim()}\" ({val}{suffix ?? ""})"
                    : null;
                NotifyAnySettingEdited(detail);
            };
            col.Children.Add(sl);

            // Clamps the pushed value (with a range of 0 to 100, a push of 120 becomes 100), moves
            // the slider and updates the label. The flag stops ValueChanged from calling onChanged
            // or notifying.
            syncUi = v =>
            {
                int nv = Math.Max(min, Math.Min(max, v));
                updating = true;
                sl.Value = nv;
                valTb.Text = nv + suffix;
                updating = false;
            };

            return col;
        }

        public static Grid MakeInlineSliderBoxRow(string label, int initial, int min, int max, string suffix, Brush accent, Action<int> onChanged, out Action<int> syncUi)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            // The columns are a fixed 86 px for the label, the slider in the remaining width, a 12
            // px gap and an auto-sized input pill.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = FontUi,
                FontSize = 12.2,
                Foreground = TxPrimary,
                VerticalAlignment = VerticalAlignment.Center
            });

            bool updating = false;
            // The clamped start value seeds both the slider and the text box, so the two start out
            // in agreement.
            int clamped = Math.Max(min, Math.Min(max, initial));
            var sl = new Slider
            {
                Minimum = min,
                Maximum = max,
                Value = clamped,
                IsSnapToTickEnabled = true,
                TickFrequency = 1,
                Foreground = accent ?? BrGoldMid,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(sl, 1);
            row.Children.Add(sl);

            var pill = new Border
            {
                Background = BgInput,
                BorderBrush = BrMutedBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 0, 8, 0),
                Height = 28
            };

            var inner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var tb = new TextBox
            {
                Text = clamped.ToString(),
                Width = 30,
                Background = Brushes.Transparent,
                Foreground = TxPrimary,
                BorderThickness = new Thickness(0),
                CaretBrush = BrGoldBright,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            inner.Children.Add(tb);
            if (!string.IsNullOrEmpty(suffix))
            {
                inner.Children.Add(new TextBlock
                {
                    Text = " " + suffix,
                    FontSize = 11.2,
                    Foreground = TxSecondary,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            pill.Child = inner;
            Grid.SetColumn(pill, 3);
            row.Children.Add(pill);

            // When the slider moves, the box text is rewritten inside the updating guard so that
            // its TextChanged handler does not echo the value back. Then onChanged runs and a
            // notification is raised.
            sl.ValueChanged += (s, e) =>
            {
                if (updating) return;
                // The guard is lowered before onChanged runs, so a callback that calls syncUi
                // still works normally.
                updating = true;
                int val = (int)Math.Round(sl.Value);
                tb.Text = val.ToString();
                pill.BorderBrush = BrMutedBorder;
                updating = false;
                if (onChanged != null) onChanged(val);
                string detail = !string.IsNullOrWhiteSpace(label)
                    ? $"\"{label.Trim()}\" ({val}{suffix ?? ""})"
                    : null;
                NotifyAnySettingEdited(detail);
            };

            // Typing moves the slider only for whole numbers inside the range. Other text turns
            // the pill border amber and leaves both the slider and the caller unchanged.
            tb.TextChanged += (s, e) =>
            {
                if (updating) return;
                var clean = (tb.Text ?? "").Trim();
                // Writing sl.Value under the guard keeps ValueChanged from rewriting the text the
                // user is still typing.
                if (int.TryParse(clean, out int typed) && typed >= min && typed <= max)
                {
                    updating = true;
                    sl.Value = typed;
                    pill.BorderBrush = BrMutedBorder;
                    updating = false;
                    if (onChanged != null) onChanged(typed);
                    string detail = !string.IsNullOrWhiteSpace(label)
                        ? $"\"{label.Trim()}\" ({typed}{suffix ?? ""})"
                        : null;
                    NotifyAnySettingEdited(detail);
                }
                else
                {
                    pill.BorderBrush = BrAmber;
                }
            };

            // On losing focus, the text is settled to a valid value and onChanged is called, but
            // no setting notification is raised here.
            tb.LostFocus += (s, e) =>
            {
                var clean = (tb.Text ?? "").Trim();
                // A parsable number is clamped: for a range of 0 to 100, "250" becomes 100.
                // Unparsable text such as "" falls back to the slider's current rounded value.
                int val = int.TryParse(clean, out int n) ? Math.Max(min, Math.Min(max, n)) : (int)Math.Round(sl.Value);
                updating = true;
                sl.Value = val;
                tb.Text = val.ToString();
                pill.BorderBrush = BrMutedBorder;
                updating = false;
                if (onChanged != null) onChanged(val);
            };

            // Pushes a clamped value into both the slider and the box and clears the warning
            // border, with the guard up so that neither handler calls onChanged or notifies.
            syncUi = v =>
            {
                int nv = Math.Max(min, Math.Min(max, v));
                updating = true;
                sl.Value = nv;
                tb.Text = nv.ToString();
                pill.BorderBrush = BrMutedBorder;
                updating = false;
            };

            return row;
        }

        public static Grid MakeSubTabHost(params Tuple<string, Func<UIElement>>[] tabs)
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var tabBar = new Border
            {
                BorderBrush = BrBorderSubtle,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var tabPanel = new WrapPanel { Orientation = Orientation.Horizontal };
            tabBar.Child = tabPanel;
            root.Children.Add(tabBar);

            var body = new ContentControl();
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // Each tab's content is built lazily and cached here by index, so switching back to a
            // tab reuses its existing element and the state it holds.
            var built = new UIElement[tabs.Length];
            Border[] tabBorders = new Border[tabs.Length];
            TextBlock[] tabTexts = new TextBlock[tabs.Length];

            // Restyles every tab header, with only idx highlighted, then builds the selected tab
            // inside a vertical ScrollViewer the first time and shows the cached copy after that.
            Action<int> selectTab = idx =>
            {
                for (int i = 0; i < tabs.Length; i++)
                {
                    bool on = i == idx;
                    tabBorders[i].BorderBrush = on ? BrGoldBright : Brushes.Transparent;
                    tabTexts[i].Foreground = on ? BrGoldBright : TxSecondary;
                    tabTexts[i].FontWeight = on ? FontWeights.Bold : FontWeights.SemiBold;
                }
                if (built[idx] == null)
                {
                    var scroll = new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Padding = new Thickness(0, 0, 6, 8),
                        Content = tabs[idx].Item2()
                    };
                    built[idx] = scroll;
                }
                // Only the selected tab is attached to the content host; the others remain in the
                // cache and are not part of the visual tree.
                body.Content = built[idx];
            };

            for (int i = 0; i < tabs.Length; i++)
            {
                // Copying the loop index gives each click handler its own tab number instead of
                // the final value of i.
                int captured = i;
                var tb = new TextBlock
                {
                    Text = tabs[i].Item1,
                    FontFamily = FontUi,
                    FontSize = 11.8,
                    Foreground = TxSecondary,
                    Margin = new Thickness(2, 0, 2, 0)
                };
                var tabBorder = new Border
                {
                    Padding = new Thickness(12, 6, 12, 8),
                    BorderThickness = new Thickness(0, 0, 0, 2.2),
                    BorderBrush = Brushes.Transparent,
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Tag = "MELLEZO_SUBTAB",
                    Child = tb
                };
                // The hover colour applies only while a tab's border is Brushes.Transparent, which
                // selectTab assigns to every unselected tab, so the selected tab keeps its gold
                // text.
                tabBorder.MouseEnter += (s, e) => { if (tabBorder.BorderBrush == Brushes.Transparent) tb.Foreground = TxPrimary; };
                tabBorder.MouseLeave += (s, e) => { if (tabBorder.BorderBrush == Brushes.Transparent) tb.Foreground = TxSecondary; };
                tabBorder.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
                tabBorder.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    selectTab(captured);
                };
                tabBorders[i] = tabBorder;
                tabTexts[i] = tb;
                tabPanel.Children.Add(tabBorder);
            }

            // The first tab is selected at once, so its builder runs during construction; with no
            // tabs, the body stays empty.
            if (tabs.Length > 0) selectTab(0);
            return root;
        }

        public static Border MakeThresholdGaugeCard(string title, string hexAccent, bool enabled, int initialPct, Action<bool> onToggle, Action<int> onPct, string iconKey = "protection", bool isToggleOnly = false, string toggleSub = "Kötü Durumda Anında")
        {
            // A malformed hexAccent string throws here while the card is being built.
            Brush acc = Solid(hexAccent);
            var wrap = new StackPanel();

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var imgIcon = new System.Windows.Controls.Image
            {
                Source = MellezoIcons.GetPageIcon(iconKey),
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 7, 0)
            };
            RenderOptions.SetBitmapScalingMode(imgIcon, BitmapScalingMode.HighQuality);
            headerGrid.Children.Add(imgIcon);

            var tHdr = new TextBlock
            {
                Text = title,
                FontFamily = FontUi,
                FontSize = 11.2,
                FontWeight = FontWeights.Bold,
                Foreground = TxPrimary,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tHdr, 1);
            headerGrid.Children.Add(tHdr);

            // These start as null because the toggle's callback below is created before them, and
            // only one mode's elements are ever created: the status text and bar, or the
            // percentage and slider.
            TextBlock big = null;
            Border accentBar = null;
            TextBlock pctTxt = null;
            Slider sl = null;

            // When the switch flips, this applies the new state to whichever elements exist,
            // enabling or disabling the slider, and then forwards the value to onToggle.
            Action<bool> onToggleCore = v =>
            {
                if (big != null)
                {
                    big.Text = v ? "AKTİF" : "KAPALI";
                    big.Foreground = v ? BrJadeBright : TxMuted;
                }
                if (accentBar != null) accentBar.Background = v ? acc : Solid("#232A38");
                if (pctTxt != null) pctTxt.Opacity = v ? 1.0 : 0.42;
                if (sl != null) sl.IsEnabled = v;
                onToggle?.Invoke(v);
            };

            // The empty label makes the row notify with the SettingLabel attached to switchRow, or
            // with no detail if none is attached. Its initial paint does not run onToggleCore, so
            // the elements below set their own starting look from enabled.
            var switchRow = MakeToggleRow("", enabled, onToggleCore);
            switchRow.Margin = new Thickness(0);
            Grid.SetColumn(switchRow, 2);
            headerGrid.Children.Add(switchRow);
            wrap.Children.Add(headerGrid);

            // Toggle-only cards show a large status word and an accent bar; the other mode shows a
            // percentage and a slider.
            if (isToggleOnly)
            {
                big = new TextBlock
                {
                    Text = enabled ? "AKTİF" : "KAPALI",
                    FontFamily = FontUi,
                    FontSize = 24,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = enabled ? BrJadeBright : TxMuted,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                wrap.Children.Add(big);
                wrap.Children.Add(new TextBlock
                {
                    Text = toggleSub,
                    FontSize = 10.2,
                    Foreground = TxSecondary,
                    Margin = new Thickness(0, 0, 0, 8)
                });

                accentBar = new Border
                {
                    Height = 5,
                    CornerRadius = new CornerRadius(2.5),
                    Background = enabled ? acc : Solid("#232A38")
                };
                wrap.Children.Add(accentBar);
            }
            else
            {
                pctTxt = new TextBlock
                {
                    Text = initialPct + "%",
                    FontFamily = FontUi,
                    FontSize = 26,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = TxPrimary,
                    Opacity = enabled ? 1.0 : 0.42,
                    Margin = new Thickness(0, 2, 0, 6)
                };
                wrap.Children.Add(pctTxt);

                // The threshold slider is limited to whole values from 5 to 99, the start value is
                // clamped into that range, and the slider is disabled while the card is switched
                // off.
                sl = new Slider
                {
                    Minimum = 5,
                    Maximum = 99,
                    Value = Math.Max(5, Math.Min(99, initialPct)),
                    IsSnapToTickEnabled = true,
                    TickFrequency = 1,
                    IsEnabled = enabled,
                    Foreground = acc,
                    Cursor = Cursors.Hand
                };
                // Each move updates the big percentage, calls onPct and raises a notification
                // without detail text.
                sl.ValueChanged += (s, e) =>
                {
                    int val = (int)Math.Round(sl.Value);
                    pctTxt.Text = val + "%";
                    onPct?.Invoke(val);
                    MellezoTheme.NotifyAnySettingEdited();
                };
                wrap.Children.Add(sl);
            }

            return new Border
            {
                Background = BgCardAlt,
                BorderBrush = BrBorderBronze,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 8, 8),
                Child = wrap
            };
        }

        public static Border MakeKpiHeroCard(string title, out TextBlock valueTb, out TextBlock subTb, Brush accent, bool pillSub = false)
        {
            var wrap = new StackPanel();
            wrap.Children.Add(new TextBlock
            {
                Text = title.ToUpper(TrCulture),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = TxSecondary
            });

            // Callers receive the value and subtitle blocks through out parameters and update them
            // later; "0" and "-" are only placeholders.
            valueTb = new TextBlock
            {
                Text = "0",
                FontSize = 22.5,
                FontWeight = FontWeights.ExtraBold,
                Foreground = TxPrimary,
                Margin = new Thickness(0, 4, 0, 5),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            wrap.Children.Add(valueTb);

            subTb = new TextBlock
            {
                Text = "-",
                FontSize = 10.4,
                FontWeight = pillSub ? FontWeights.Bold : FontWeights.Normal,
                Foreground = accent,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // With pillSub set, the subtitle is wrapped in a bordered emerald pill and shown in
            // bold; otherwise it sits directly in the stack.
            if (pillSub)
            {
                wrap.Children.Add(new Border
                {
                    Background = BrEmeraldBg,
                    BorderBrush = Solid("#14533C"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(7, 2, 7, 2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = subTb
                });
            }
            else wrap.Children.Add(subTb);

            return new Border
            {
                Background = BgCard,
                BorderBrush = BrBorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, 0, 10, 10),
                Child = wrap
            };
        }

        public static Border MakeFilterChip(string text, bool active, Action onClick, bool goldAccent = false, double height = 25, string tooltip = null)
        {
            // The active flag is fixed when the chip is created: gold-accent chips use the gold
            // button fill with dark text, and other active chips use a dark fill with gold text.
            var chipBg = active
                ? (goldAccent ? BtnGoldBg : Solid("#241D11"))
                : BtnMutedBg;

            var chipBd = active
                ? BrGoldBright
                : BrMutedBorder;

            var chipFg = active
                ? (goldAccent ? TxDark : BrGoldBright)
                : TxSecondary;

            var t = new TextBlock
            {
                Text = text,
                FontFamily = FontUi,
                FontSize = 11.0,
                FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = chipFg,
                VerticalAlignment = VerticalAlignment.Center
            };

            var chip = new Border
            {
                Height = height,
                Padding = new Thickness(10, 0, 10, 0),
                Background = chipBg,
                BorderBrush = chipBd,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Cursor = Cursors.Hand,
                Tag = "MELLEZO_BTN",
                ToolTip = tooltip,
                Child = t
            };

            // Hover changes only inactive chips, so an active chip keeps its highlight.
            chip.MouseEnter += (s, e) => {
                if (!active) {
                    chip.Background = BtnMutedHover;
                    t.Foreground = TxPrimary;
                }
            };
            chip.MouseLeave += (s, e) => {
                if (!active) {
                    chip.Background = BtnMutedBg;
                    t.Foreground = TxSecondary;
                }
            };
            chip.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            // A click only invokes onClick; the chip does not change its own look or raise a
            // setting notification, so showing a new active state means building a new chip.
            chip.MouseLeftButtonUp += (s, e) => { e.Handled = true; onClick?.Invoke(); };

            return chip;
        }

        public static Border MakePercentTrack(string c1, string c2, double height, out Action<double, string> updateFn, TextBlock overlayText = null)
        {
            // The corner radius is capped at half the height, so a 6 px track gets a radius of 3
            // and a tall track stays at 4.5. ClipToBounds keeps the fill inside the rounded
            // outline.
            var track = new Border
            {
                Height = height,
                CornerRadius = new CornerRadius(Math.Min(4.5, height / 2)),
                Background = Solid("#1B2332"),
                BorderBrush = Solid("#263044"),
                BorderThickness = new Thickness(0.8),
                ClipToBounds = true
            };

            var grid = new Grid();
            var barGrid = new Grid();
            // The fill width comes from two star columns whose weights always add up to 100, so
            // the first column's share of the width equals the percentage.
            var fillCol = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            var remCol = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            barGrid.ColumnDefinitions.Add(fillCol);
            barGrid.ColumnDefinitions.Add(remCol);

            var fill = new Border
            {
                CornerRadius = new CornerRadius(Math.Min(3.5, height / 2)),
                Background = Grad(c1, c2)
            };
            // The fill stays in column 0 by default, so its width follows fillCol.
            barGrid.Children.Add(fill);

            grid.Children.Add(barGrid);
            if (overlayText != null) grid.Children.Add(overlayText);
            track.Child = grid;

            // The caller gets updateFn to move the bar and optionally replace the overlay text;
            // the bar starts empty.
            updateFn = (pct, txt) =>
            {
                // NaN is treated as 0, and values are clamped into the range 0 to 100: 130 fills
                // the whole track and -5 empties it.
                double safePct = Math.Max(0, Math.Min(100, double.IsNaN(pct) ? 0 : pct));
                // For 37.5, the columns become 37.5* and 62.5*, so the gradient covers 37.5% of
                // the inner width.
                fillCol.Width = new GridLength(safePct, GridUnitType.Star);
                remCol.Width = new GridLength(Math.Max(0, 100 - safePct), GridUnitType.Star);
                // Values at or below 0.2 hide the fill completely, so a near-zero value shows an
                // empty track.
                fill.Visibility = safePct > 0.2 ? Visibility.Visible : Visibility.Collapsed;
                // Passing null for txt keeps the current overlay text, so the bar can move without
                // rewriting its label.
                if (overlayText != null && txt != null) overlayText.Text = txt;
            };

            return track;
        }

    }
}
