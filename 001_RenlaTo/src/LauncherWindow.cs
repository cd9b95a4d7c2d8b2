/*
 * The launcher's only window, built in code. The header shows the server status, players, ping and
 * client version; three tabs hold the main page (integrity report, progress, the main button and
 * the helper/web links), the world news and the settings. On load it checks the client files in
 * the background and follows LauncherCtaState: an update runs RunFullUpdate and checks again, a
 * ready client is launched and its window guarded. A timer fetches the live telemetry in the
 * background. The content has a fixed design size inside a Viewbox, so ApplyResponsiveScreenFit
 * only sizes and places the window and the content scales with it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RenlaTo
{
    /// <summary>
    /// A single window that holds the launcher state (current main-button state, last integrity
    /// report, telemetry fetch flag) and hands all slow work to background threads. Those threads
    /// post their results back with Dispatcher.BeginInvoke, so the controls are only ever touched
    /// on the UI thread.
    /// </summary>
    public sealed class LauncherWindow : Window
    {
        /// <summary>
        /// Fixed size of the root panel in device-independent units. The Viewbox scales that panel
        /// uniformly, and ApplyResponsiveScreenFit derives the window size from these two values.
        /// </summary>
        private const double DesignWidth = 960;
        private const double DesignHeight = 600;

        /// <summary>
        /// Shared static brushes. Every control built below takes its colours from this set, and
        /// SwitchTab swaps tab colours between these same brushes.
        /// </summary>
        private static readonly Brush BackBrush = new SolidColorBrush(Color.FromRgb(0x14, 0x16, 0x1C));
        private static readonly Brush PanelBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x22, 0x2B));
        private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(0xD4, 0xA8, 0x4B));
        private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xE8));
        private static readonly Brush DimBrush = new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xAA));
        private static readonly Brush GoodBrush = new SolidColorBrush(Color.FromRgb(0x4C, 0xC3, 0x6B));
        private static readonly Brush BadBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0x55, 0x55));

        private readonly string baseDir;
        private readonly LauncherPrefs prefs;
        private readonly ClientOptions opt;
        private readonly DispatcherTimer telemetryTimer;
        /// <summary>
        /// Main-button state. Only SetCta writes it, and OnCtaClick and LaunchClient read it to
        /// decide what a click or a finished launch does.
        /// </summary>
        private LauncherCtaState cta;
        /// <summary>
        /// Last integrity report, or null until the first check has answered. SetCta and OnCtaClick
        /// read its missing-file count and its pending size.
        /// </summary>
        private IntegrityReport report;
        /// <summary>
        /// True while a telemetry fetch is running. It is set and cleared only on the UI thread, so
        /// a timer tick or the refresh button cannot start a second fetch at the same time.
        /// </summary>
        private bool fetching;

        /// <summary>
        /// Index i of both arrays belongs to the same tab: 0 main page, 1 news, 2 settings.
        /// </summary>
        private readonly Button[] tabButtons = new Button[3];
        private readonly UIElement[] tabPanels = new UIElement[3];
        private Ellipse statusDot;
        private TextBlock statusText, playersText, pingText, titleText, badgeText, missingText, progressText, messageText, footerText;
        private TextBlock announcementText, fortressText, countdownText, uniqueText, settingsText;
        private ProgressBar progress;
        private Button ctaButton;
        private CheckBox windowedCheck, borderlessCheck, autoBotCheck, dpiGuardCheck;
        private ComboBox resolutionCombo, qualityCombo;
        private Slider mainVolumeSlider, musicVolumeSlider;

        /// <summary>
        /// Order matters here. The prefs must be loaded before ServerHost and the client options
        /// are read from them, and BuildLayout must create the controls before ShowSnapshot and
        /// SwitchTab use those fields.
        /// </summary>
        public LauncherWindow(string baseDir, bool testUpdate)
        {
            this.baseDir = baseDir;
            this.prefs = LauncherPrefs.Load(baseDir);
            // The host is set here, before any fetch can run, because the first fetch only starts
            // on Loaded.
            TelemetryService.ServerHost = prefs.ServerHost;
            this.opt = SroOptionStore.Load(baseDir, prefs);

            Title = "Mellezo Online — Başlatıcı";
            Background = BackBrush;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The root panel built by BuildLayout has the fixed design size, so Stretch.Uniform
            // scales all content by one factor with the window and keeps its proportions.
            Content = new Border { Background = BackBrush, Child = new Viewbox { Stretch = Stretch.Uniform, Child = BuildLayout() } };

            // Fills the header and news labels from an empty snapshot, so they show a defined
            // state before the first live fetch answers.
            ShowSnapshot(new TelemetrySnapshot());
            SwitchTab(0);
            Rect work = SystemParameters.WorkArea;
            // force is false here. A newly built window is still in the Normal state, so the fit
            // is applied anyway.
            ApplyResponsiveScreenFit(work.Width, work.Height, work.Left, work.Top, false);

            // Telemetry refreshes every 30 s. The first fetch runs on Loaded, together with the
            // file check, and Closed stops the timer so no tick fires after the window is gone.
            telemetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            telemetryTimer.Tick += delegate { RefreshTelemetry(); };
            Loaded += delegate { StartCheck(testUpdate); RefreshTelemetry(); telemetryTimer.Start(); };
            Closed += delegate { telemetryTimer.Stop(); };
        }

        /// <summary>
        /// Sizes the window to the design size, shrunk to the work area when that is smaller, and
        /// centres it there. A maximized or minimized window is left alone unless force is set.
        /// </summary>
        public void ApplyResponsiveScreenFit(double workWidth, double workHeight, double workLeft, double workTop, bool force)
        {
            // A maximized or minimized window keeps its size unless force is set. With force, it
            // is first restored to Normal so the new bounds take effect.
            if (WindowState != WindowState.Normal)
            {
                if (!force) return;
                WindowState = WindowState.Normal;
            }
            // The scale never goes above 1, so a large screen keeps 960×600. Example with a
            // 720×480 work area: 720/960 = 0.75 and 480/600 = 0.8, so the scale is 0.75. That
            // gives Width 720 and Height 450, a left offset of 0 and a top offset of floor(30/2) =
            // 15.
            double scale = Math.Min(1.0, Math.Min(workWidth / DesignWidth, workHeight / DesignHeight));
            Width = Math.Floor(DesignWidth * scale);
            Height = Math.Floor(DesignHeight * scale);
            Left = workLeft + Math.Floor((workWidth - Width) / 2);
            Top = workTop + Math.Floor((workHeight - Height) / 2);
        }

        /// <summary>0 = main page, 1 = news, 2 = settings.</summary>
        public void SwitchTab(int index)
        {
            // An index outside 0–2 collapses all three pages and paints every tab button as
            // unselected.
            for (int i = 0; i < tabPanels.Length; i++)
            {
                tabPanels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
                tabButtons[i].Background = i == index ? AccentBrush : PanelBrush;
                tabButtons[i].Foreground = i == index ? BackBrush : TextBrush;
            }
        }

        /// <summary>Renders the live window content to a PNG at the window's current DPI.</summary>
        public void CaptureUiScreenshot(string pngPath)
        {
            // UpdateLayout forces a layout pass, so ActualWidth and ActualHeight hold real values
            // even if the window has not been shown yet.
            UpdateLayout();
            // Content is always the Border set in the constructor, so this cast holds.
            FrameworkElement root = (FrameworkElement)Content;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // Pixel size is the size in units times the DPI scale. For example, 960×600 at a scale
            // of 1.5 gives 1440×900. Max(1, …) keeps the bitmap at least 1×1 when the layout has
            // zero size.
            int w = Math.Max(1, (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX));
            int h = Math.Max(1, (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY));
            RenderTargetBitmap bmp = new RenderTargetBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            bmp.Render(root);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create replaces any existing file at pngPath.
            using (FileStream fs = File.Create(pngPath)) enc.Save(fs);
        }

        /// <summary>
        /// Runs on the UI thread after each check. The report is kept so that SetCta can label the
        /// update button and OnCtaClick can choose between updating and opening the web panel.
        /// </summary>
        public void ApplyIntegrityReport(IntegrityReport r)
        {
            report = r;
            titleText.Text = r.StatusTitle ?? "";
            badgeText.Text = r.VersionBadge ?? "";
            missingText.Text = "Eksik dosyalar: " + r.MissingCoreList + "\nBu dosyalar güncelleme ile gelmez: Web Panel'den bağlantı paketini indirip oyun klasörüne kurun.";
            missingText.Visibility = r.MissingCoreCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            // An up-to-date client shows a full bar. Otherwise the bar is empty and the pending
            // size is shown, e.g. 12.34 MB is written as "12.3 MB".
            progress.Value = r.IsUpToDate ? 100 : 0;
            progressText.Text = r.IsUpToDate ? "" : string.Format(CultureInfo.InvariantCulture, "Bekleyen güncelleme: {0:0.0} MB", r.PendingUpdateMb);
            SetCta(r.IsUpToDate ? LauncherCtaState.Ready : LauncherCtaState.NeedsUpdate);
        }

        /// <summary>
        /// Each state maps to exactly one button text. The missing-file test only changes the label
        /// in the NeedsUpdate state, and the update size falls back to 0 MB while no report exists.
        /// </summary>
        private void SetCta(LauncherCtaState state)
        {
            cta = state;
            bool missing = report != null && report.MissingCoreCount > 0;
            if (state == LauncherCtaState.Checking) ctaButton.Content = "DENETLENİYOR...";
            else if (state == LauncherCtaState.Updating) ctaButton.Content = "GÜNCELLENİYOR...";
            else if (state == LauncherCtaState.Ready) ctaButton.Content = "OYNA";
            else if (missing) ctaButton.Content = "WEB PANELİ AÇ";
            else ctaButton.Content = string.Format(CultureInfo.InvariantCulture, "GÜNCELLE ({0:0.0} MB)", report != null ? report.PendingUpdateMb : 0);
            // Checking and Updating disable the button, so a second click cannot start a parallel
            // check, update or launch.
            ctaButton.IsEnabled = state == LauncherCtaState.NeedsUpdate || state == LauncherCtaState.Ready;
        }

        /// <summary>
        /// Runs the integrity check off the UI thread. The test flag forces only the first check,
        /// so the check after a finished update reports the real state.
        /// </summary>
        private void StartCheck(bool force)
        {
            // The button is disabled before the check task starts, so no click can act on an old
            // report while the check runs.
            SetCta(LauncherCtaState.Checking);
            titleText.Text = "İSTEMCİ DOSYALARI DENETLENİYOR...";
            Task.Run(() =>
            {
                try
                {
                    // The check runs on a pool thread. Its result, or its error, is posted back
                    // with BeginInvoke because WPF controls may only be touched from the thread
                    // that created them.
                    IntegrityReport r = IntegrityAndPatchService.CheckIntegrity(baseDir, prefs, force);
                    Dispatcher.BeginInvoke(new Action(() => ApplyIntegrityReport(r)));
                }
                catch (Exception ex)
                {
                    // On failure the state stays Checking, so the main button stays disabled. The
                    // message points to the settings verify button, which calls StartCheck again.
                    Dispatcher.BeginInvoke(new Action(() => ShowMessage("Dosya denetimi başarısız: " + ex.Message + " (Ayarlar > Dosyaları doğrula)", true)));
                }
            });
        }

        /// <summary>
        /// The old message is cleared first. When core files are missing, an update cannot supply
        /// them, so the click opens the web panel instead of running RunUpdate.
        /// </summary>
        private void OnCtaClick(object sender, RoutedEventArgs e)
        {
            ShowMessage("", false);
            if (cta == LauncherCtaState.NeedsUpdate && report != null && report.MissingCoreCount > 0)
            {
                OpenUrl(TelemetryService.WebBaseUrl);
                ShowMessage("Eksik istemci dosyaları Web Panel'deki bağlantı paketiyle tamamlanır; kurduktan sonra Ayarlar > Dosyaları doğrula.", false);
            }
            else if (cta == LauncherCtaState.NeedsUpdate) RunUpdate();
            else if (cta == LauncherCtaState.Ready) LaunchClient();
        }

        private void RunUpdate()
        {
            // Switching to Updating disables the button for the whole run. The bar is reset before
            // the first progress report arrives.
            SetCta(LauncherCtaState.Updating);
            progress.Value = 0; progressText.Text = "Güncelleme başlıyor...";
            Task.Run(() =>
            {
                string err; bool ok;
                try
                {
                    // The progress callback is called from the update's own thread, so each
                    // (percent, text) pair is posted to the UI thread. The percent is shown on a
                    // bar whose range is 0–100.
                    ok = IntegrityAndPatchService.RunFullUpdate(baseDir, prefs,
                        (pct, text) => Dispatcher.BeginInvoke(new Action(() => { progress.Value = pct; progressText.Text = text; })), out err);
                }
                catch (Exception ex) { ok = false; err = ex.Message; }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // After a successful update the check runs again without the test flag, so the
                    // new report sets Ready or NeedsUpdate from the real files.
                    if (ok) StartCheck(false);
                    else
                    {
                        ShowMessage("Güncelleme başarısız: " + err, true);
                        // After a failure the state goes back to NeedsUpdate, which enables the
                        // button again so the user can retry.
                        SetCta(LauncherCtaState.NeedsUpdate);
                    }
                }));
            });
        }

        /// <summary>Launches the client, then guards its window, both on a background thread.</summary>
        private void LaunchClient()
        {
            // The button is disabled only during the launch. Once the launch result arrives, it is
            // enabled again only if the state is still Ready.
            ctaButton.IsEnabled = false;
            ShowMessage("Oyun başlatılıyor...", false);
            // The pref is read here on the UI thread, and the background thread uses this copied
            // value.
            bool borderless = prefs.BorderlessMode;
            Thread t = new Thread(() =>
            {
                string err; int pid;
                // A negative pid marks a failed launch, and err holds the text shown to the user.
                try { pid = ClientLaunchService.LaunchGameClient(baseDir, prefs, out err); }
                catch (Exception ex) { pid = -1; err = ex.Message; }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ctaButton.IsEnabled = cta == LauncherCtaState.Ready;
                    ShowMessage(pid < 0 ? err : "Oyun başlatıldı. İyi oyunlar!", pid < 0);
                }));
                // Guarding runs on this same thread after the UI has been told the result. Its
                // exceptions are swallowed, because an unhandled exception on a thread would end
                // the whole process.
                try { if (pid > 0) ClientLaunchService.GuardLaunchedClientWindow(pid, borderless); }
                catch { }
            });
            // A background thread does not keep the process alive after the window closes.
            t.IsBackground = true;
            t.Start();
        }

        private void RefreshTelemetry()
        {
            // Timer ticks, the Loaded handler and the refresh button all come here. A call that
            // arrives while a fetch is running is simply dropped.
            if (fetching) return;
            fetching = true;
            Task.Run(() =>
            {
                TelemetrySnapshot s = TelemetryService.FetchLive();
                // The flag is cleared on the UI thread in the same callback that shows the result,
                // so the next tick can fetch again.
                Dispatcher.BeginInvoke(new Action(() => { fetching = false; ShowSnapshot(s); }));
            });
        }

        private void ShowSnapshot(TelemetrySnapshot s)
        {
            // Any status other than Online or Offline shows the dim dot and the checking text.
            statusDot.Fill = s.Status == ServerStatus.Online ? GoodBrush : s.Status == ServerStatus.Offline ? BadBrush : DimBrush;
            statusText.Text = s.Status == ServerStatus.Online ? "ÇEVRİMİÇİ" : s.Status == ServerStatus.Offline ? "ÇEVRİMDIŞI" : "DENETLENİYOR";
            playersText.Text = string.Format("Oyuncu: {0}/{1}", s.OnlinePlayers, s.MaxPlayers);
            // A ping of 0 or less is shown as a dash instead of a number.
            pingText.Text = s.PingMs > 0 ? "Ping: " + s.PingMs + " ms" : "Ping: —";
            announcementText.Text = string.IsNullOrEmpty(s.Announcement) ? "Şu an duyuru yok." : s.Announcement;
            fortressText.Text = s.FortressOwner + "  ·  Vergi %" + s.FortressTax;
            countdownText.Text = s.FortressCountdown;
            uniqueText.Text = string.IsNullOrEmpty(s.LatestUnique) ? "—" : s.LatestUnique;
        }

        /// <summary>
        /// Writes the client options file first, then the launcher prefs. The prefs are saved even
        /// when the options file could not be written, and the message tells the two cases apart.
        /// </summary>
        private void SaveSettings()
        {
            // IsChecked is a nullable bool, so "== true" turns an unset box into false. Windowed
            // is stored as the byte 1 or 0.
            opt.Windowed = (byte)(windowedCheck.IsChecked == true ? 1 : 0);
            opt.Borderless = borderlessCheck.IsChecked == true;
            // An index of -1 (nothing selected) is stored as preset 0.
            opt.QualityPreset = (byte)Math.Max(0, qualityCombo.SelectedIndex);
            // The Tag holds the {width, height} array created by AddResolution. BuildSettingsPage
            // always leaves an item selected, so the cast has an item to read.
            uint[] size = (uint[])((ComboBoxItem)resolutionCombo.SelectedItem).Tag;
            opt.Width = size[0]; opt.Height = size[1];
            // The sliders snap to whole steps from 0 to 100, and rounding turns each value into a
            // uint in that range.
            opt.MainVolume = (uint)Math.Round(mainVolumeSlider.Value);
            opt.MusicVolume = (uint)Math.Round(musicVolumeSlider.Value);
            bool saved = SroOptionStore.Save(baseDir, opt);
            // Borderless is a launcher setting: the option file never holds it.
            prefs.BorderlessMode = opt.Borderless;
            prefs.AutoLaunchBot = autoBotCheck.IsChecked == true;
            prefs.DpiGuardEnabled = dpiGuardCheck.IsChecked == true;
            prefs.Save(baseDir);
            settingsText.Text = saved ? "Ayarlar kaydedildi." : "Başlatıcı ayarları kaydedildi; Setting\\SROptionSet.dat bulunamadı veya geçersiz: oyunu bir kez açıp kapatın.";
        }

        /// <summary>
        /// The result, or the error text, goes to the footer line instead of the main page's
        /// message line.
        /// </summary>
        private void LaunchBot()
        {
            string msg;
            try { ClientLaunchService.LaunchOrFocusBot(baseDir, out msg); }
            catch (Exception ex) { msg = "TorleTia açılamadı: " + ex.Message; }
            footerText.Text = msg;
        }

        private void OpenUrl(string url)
        {
            // UseShellExecute must be true for a URL to open in the default browser. Without it,
            // Process.Start would try to run the URL as a program.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { ShowMessage("Tarayıcı açılamadı: " + ex.Message, true); }
        }

        /// <summary>
        /// One message line serves every action. Error text is shown in the red brush, and other
        /// text in the dim brush.
        /// </summary>
        private void ShowMessage(string text, bool error)
        {
            messageText.Text = text;
            messageText.Foreground = error ? BadBrush : DimBrush;
        }

        // ===== Yerleşim =====
        private UIElement BuildLayout()
        {
            // The root has the fixed design size, and the window's Viewbox scales it.
            DockPanel root = new DockPanel { Width = DesignWidth, Height = DesignHeight, Background = BackBrush };

            DockPanel header = new DockPanel { Background = PanelBrush, Height = 64 };
            StackPanel live = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
            statusDot = new Ellipse { Width = 12, Height = 12, Margin = new Thickness(0, 0, 6, 0) };
            statusText = Text("", 14, TextBrush, true, new Thickness(0));
            playersText = Text("", 14, TextBrush, false, new Thickness(18, 0, 0, 0));
            pingText = Text("", 14, TextBrush, false, new Thickness(18, 0, 0, 0));
            TextBlock version = Text("Sürüm " + TelemetryService.ClientVersion, 14, DimBrush, false, new Thickness(18, 0, 0, 0));
            foreach (UIElement e in new UIElement[] { statusDot, statusText, playersText, pingText, version }) live.Children.Add(e);
            // In a DockPanel the last child fills the space left over. The live status is docked
            // right first, and the logo, added after it, fills the rest of the header.
            DockPanel.SetDock(live, Dock.Right);
            header.Children.Add(live);
            TextBlock logo = Text("MELLEZO ONLINE", 26, AccentBrush, true, new Thickness(24, 0, 0, 0));
            logo.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(logo);

            StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 12, 24, 0) };
            string[] tabNames = { "ANA SAYFA", "HABERLER", "AYARLAR" };
            for (int i = 0; i < 3; i++)
            {
                // A for-loop variable is shared by all iterations, so each handler needs its own
                // copy. Without the copy, every tab button would call SwitchTab(3), which hides
                // every page.
                int index = i;
                tabButtons[i] = MakeButton(tabNames[i], delegate { SwitchTab(index); });
                tabButtons[i].Width = 140;
                tabs.Children.Add(tabButtons[i]);
            }

            StackPanel footer = new StackPanel { Orientation = Orientation.Horizontal, Background = PanelBrush, Height = 56 };
            footer.Children.Add(MakeButton("TORLETİA", delegate { LaunchBot(); }));
            ((FrameworkElement)footer.Children[0]).Margin = new Thickness(24, 10, 8, 10);
            footer.Children.Add(MakeButton("KAYIT OL", delegate { OpenUrl(TelemetryService.WebRegisterUrl); }));
            footer.Children.Add(MakeButton("SIRALAMA", delegate { OpenUrl(TelemetryService.WebRankUrl); }));
            footer.Children.Add(MakeButton("WEB PANEL", delegate { OpenUrl(TelemetryService.WebBaseUrl); }));
            footerText = Text("", 13, DimBrush, false, new Thickness(12, 0, 0, 0));
            footerText.VerticalAlignment = VerticalAlignment.Center;
            footer.Children.Add(footerText);

            // Header and tabs dock at the top and the footer at the bottom. pages is added last,
            // so it fills the remaining middle space.
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(tabs, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            Grid pages = new Grid { Margin = new Thickness(24, 12, 24, 12) };
            // Panel i here must match tab button i, because SwitchTab pairs them by index.
            tabPanels[0] = BuildMainPage();
            tabPanels[1] = BuildNewsPage();
            tabPanels[2] = BuildSettingsPage();
            foreach (UIElement e in new UIElement[] { header, tabs, footer, pages }) root.Children.Add(e);
            // All three pages share one Grid cell. SwitchTab shows one and collapses the others.
            foreach (UIElement e in tabPanels) pages.Children.Add(e);
            return root;
        }

        private UIElement BuildMainPage()
        {
            StackPanel p = new StackPanel { Background = PanelBrush };
            titleText = Text("", 24, TextBrush, true, new Thickness(24, 24, 24, 4));
            badgeText = Text("", 15, AccentBrush, false, new Thickness(24, 0, 24, 8));
            missingText = Text("", 14, BadBrush, false, new Thickness(24, 0, 24, 8));
            // The missing-file text stays hidden until a report counts missing core files.
            missingText.Visibility = Visibility.Collapsed;
            progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 18, Margin = new Thickness(24, 8, 24, 4) };
            progressText = Text("", 13, DimBrush, false, new Thickness(24, 0, 24, 16));
            // The label starts empty; SetCta writes it and enables or disables the button.
            ctaButton = MakeButton("", OnCtaClick);
            ctaButton.Width = 340; ctaButton.Height = 64; ctaButton.FontSize = 24;
            ctaButton.Background = AccentBrush; ctaButton.Foreground = BackBrush;
            messageText = Text("", 14, DimBrush, false, new Thickness(24, 12, 24, 12));
            messageText.HorizontalAlignment = HorizontalAlignment.Center;
            foreach (UIElement e in new UIElement[] { titleText, badgeText, missingText, progress, progressText, ctaButton, messageText }) p.Children.Add(e);
            return p;
        }

        private UIElement BuildNewsPage()
        {
            StackPanel p = new StackPanel { Background = PanelBrush };
            // Each row returns its value TextBlock, which ShowSnapshot fills on every fetch.
            announcementText = AddRow(p, "DUYURU");
            fortressText = AddRow(p, "KALE SAHİBİ VE VERGİ");
            countdownText = AddRow(p, "KALE SAVAŞINA KALAN (PAZAR 20:00)");
            uniqueText = AddRow(p, "SON UNIQUE");
            // The refresh button goes through the same in-flight guard as the timer.
            Button refresh = MakeButton("YENİLE", delegate { RefreshTelemetry(); });
            refresh.HorizontalAlignment = HorizontalAlignment.Left; refresh.Margin = new Thickness(24, 16, 0, 0);
            p.Children.Add(refresh);
            return p;
        }

        private UIElement BuildSettingsPage()
        {
            StackPanel p = new StackPanel { Background = PanelBrush };
            resolutionCombo = new ComboBox { Width = 160 };
            uint[,] sizes = { { 800, 600 }, { 1024, 768 }, { 1280, 720 }, { 1366, 768 }, { 1600, 900 }, { 1920, 1080 }, { 2560, 1440 } };
            for (int i = 0; i < sizes.GetLength(0); i++) AddResolution(sizes[i, 0], sizes[i, 1]);
            // If the saved size matches no preset, it is added as an extra item and selected. For
            // example, 1440×900 becomes the eighth item, so SaveSettings always has a selection to
            // read.
            if (resolutionCombo.SelectedIndex < 0) AddResolution(opt.Width, opt.Height);
            qualityCombo = new ComboBox { Width = 160, ItemsSource = new string[] { "Düşük", "Orta", "Yüksek" }, SelectedIndex = opt.QualityPreset };
            mainVolumeSlider = new Slider { Minimum = 0, Maximum = 100, Value = opt.MainVolume, Width = 220, IsSnapToTickEnabled = true, TickFrequency = 1 };
            musicVolumeSlider = new Slider { Minimum = 0, Maximum = 100, Value = opt.MusicVolume, Width = 220, IsSnapToTickEnabled = true, TickFrequency = 1 };
            AddLabeled(p, "Çözünürlük", resolutionCombo);
            AddLabeled(p, "Grafik kalitesi", qualityCombo);
            AddLabeled(p, "Ana ses", mainVolumeSlider);
            AddLabeled(p, "Müzik", musicVolumeSlider);
            windowedCheck = AddCheck(p, "Pencere modunda oyna", opt.Windowed != 0);
            borderlessCheck = AddCheck(p, "Kenarlıksız pencere (tüm ekranı kapla)", opt.Borderless);
            autoBotCheck = AddCheck(p, "Oyunla birlikte TorleTia'yı başlat", prefs.AutoLaunchBot);
            dpiGuardCheck = AddCheck(p, "DPI ve tam ekran uyumluluk ayarını uygula", prefs.DpiGuardEnabled);

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 16, 0, 0) };
            buttons.Children.Add(MakeButton("KAYDET", delegate { SaveSettings(); }));
            // The view switches to the main page so the check's title and button state are
            // visible. The check runs without the test flag.
            buttons.Children.Add(MakeButton("DOSYALARI DOĞRULA", delegate { SwitchTab(0); StartCheck(false); }));
            p.Children.Add(buttons);
            // If the options file could not be read, a hint is shown here from the start.
            settingsText = Text(opt.Loaded ? "" : "Setting\\SROptionSet.dat okunamadı: istemci ayarları için oyunu bir kez açıp kapatın.", 13, DimBrush, false, new Thickness(24, 8, 24, 0));
            p.Children.Add(settingsText);
            return p;
        }

        /// <summary>
        /// Adds one size and selects it if it equals the size in the loaded options.
        /// </summary>
        private void AddResolution(uint w, uint h)
        {
            ComboBoxItem item = new ComboBoxItem { Content = w + " × " + h, Tag = new uint[] { w, h } };
            resolutionCombo.Items.Add(item);
            if (w == opt.Width && h == opt.Height) resolutionCombo.SelectedItem = item;
        }

        /// <summary>
        /// Adds a bold caption and then an empty value line below it, and returns the value line
        /// for later updates.
        /// </summary>
        private static TextBlock AddRow(StackPanel p, string caption)
        {
            TextBlock value = Text("", 16, TextBrush, false, new Thickness(24, 0, 24, 0));
            p.Children.Add(Text(caption, 12, AccentBrush, true, new Thickness(24, 18, 24, 2)));
            p.Children.Add(value);
            return value;
        }

        private static void AddLabeled(StackPanel p, string caption, FrameworkElement control)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 12, 24, 0) };
            TextBlock c = Text(caption, 14, TextBrush, false, new Thickness(0));
            // The fixed caption width lines up every control in one column.
            c.Width = 160; c.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(c);
            row.Children.Add(control);
            p.Children.Add(row);
        }

        private static CheckBox AddCheck(StackPanel p, string caption, bool value)
        {
            CheckBox c = new CheckBox { Content = caption, IsChecked = value, Foreground = TextBrush, FontSize = 14, Margin = new Thickness(24, 12, 24, 0) };
            p.Children.Add(c);
            return c;
        }

        private static TextBlock Text(string text, double size, Brush color, bool bold, Thickness margin)
        {
            // Wrapping lets long status and error texts break onto new lines inside the
            // fixed-width pages.
            return new TextBlock { Text = text, FontSize = size, Foreground = color, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = margin };
        }

        private static Button MakeButton(string text, RoutedEventHandler click)
        {
            // Sets default padding, margin and colours for every button. Callers change the width,
            // margin or colours afterwards where a button needs to differ.
            Button b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 10, 8, 10), FontWeight = FontWeights.Bold, Background = PanelBrush, Foreground = TextBrush, BorderBrush = AccentBrush };
            b.Click += click;
            return b;
        }
    }
}
