/*
 * Prepares the process and starts the launcher: it turns on DPI awareness, turns off proxy
 * discovery, picks the game folder, reads the command-line switches and runs a WPF Application
 * with one LauncherWindow. The folder is the executable's own directory, unless the client
 * executable is missing there and present in a fixed fallback folder. With --verify-ui, a one-shot
 * dispatcher timer is armed before app.Run starts the message loop. It resizes the live window
 * across a table of work areas, writes a pass/fail report and screenshots into the given folder,
 * then closes the window, which ends the run.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;

namespace RenlaTo
{
    public static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Tries the three DPI calls from newest to oldest and stops at the first one that reports
        /// success. On a Windows that lacks the entry point or shcore.dll, the call throws
        /// EntryPointNotFoundException or DllNotFoundException, and the empty catch falls through
        /// to the next call, so no error ever reaches Main.
        /// </summary>
        private static void EnablePerMonitorDpiAwareness()
        {
            // Win 10 1703+ : per-monitor v2 — WPF pencere koordinatları fiziksel pikseli paylaşır.
            try
            {
                if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return;
            }
            catch { }
            try
            {
                // SetProcessDpiAwareness returns an HRESULT, so 0 (S_OK) is the only success
                // value; 2 requests per-monitor awareness.
                if (SetProcessDpiAwareness(2) == 0) return;
            }
            catch { }
            try { SetProcessDPIAware(); }
            catch { }
        }

        /// <summary>
        /// WPF needs a single-threaded apartment; creating WPF windows on an MTA thread throws.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Called before the Application or any window exists, because the process DPI mode has
            // to be set before windows are created.
            EnablePerMonitorDpiAwareness();
            try
            {
                // Proxy keşfi yapılmasın; doğrudan bağlan.
                WebRequest.DefaultWebProxy = null;
                // Skips the 100-Continue handshake, so requests with a body are sent at once
                // instead of waiting for an interim reply; a failure here is ignored because it
                // only affects network tuning.
                ServicePointManager.Expect100Continue = false;
            }
            catch { }

            // BaseDirectory normally ends with a separator, e.g. C:\Game\, which the trim below
            // turns into C:\Game before it is combined with file names.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrEmpty(baseDir))
            {
                baseDir = Environment.CurrentDirectory;
            }

            baseDir = baseDir.TrimEnd(Path.DirectorySeparatorChar);

            string installMarker = Path.Combine(baseDir, "sro_client.exe");

            if (!File.Exists(installMarker) && Directory.Exists("C:\\80Silkroad-Client") && File.Exists("C:\\80Silkroad-Client\\sro_client.exe"))
            {
                baseDir = "C:\\80Silkroad-Client";
            }

            bool testUpdate = false;
            string verifyOutDir = null;

            // Switches match case-insensitively and unknown arguments are skipped. --verify-ui
            // consumes the next argument as its folder, so it is ignored when it comes last, and
            // if it is given twice the last folder wins.
            if (args != null)
            {
                for (int argIndex = 0; argIndex < args.Length; argIndex++)
                {
                    if (args[argIndex].Equals("--test-update", StringComparison.OrdinalIgnoreCase))
                    {
                        testUpdate = true;
                        continue;
                    }
                    if (args[argIndex].Equals("--verify-ui", StringComparison.OrdinalIgnoreCase) && argIndex + 1 < args.Length)
                    {
                        verifyOutDir = args[++argIndex];
                    }
                }
            }

            Application app = new Application();
            LauncherWindow win = new LauncherWindow(baseDir, testUpdate);

            if (!string.IsNullOrEmpty(verifyOutDir))
            {
                // This only arms a timer; the work runs once app.Run has started the dispatcher
                // loop.
                RunMultiResolutionVerification(win, verifyOutDir);
            }

            app.Run(win);
        }

        private static void RunMultiResolutionVerification(LauncherWindow win, string outDir)
        {
            if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
            // The 1800 ms delay lets the window load and render once before it is resized and
            // captured; the timer is stopped first thing in Tick, so the check runs only once.
            System.Windows.Threading.DispatcherTimer dt = new System.Windows.Threading.DispatcherTimer();
            dt.Interval = TimeSpan.FromMilliseconds(1800);
            dt.Tick += delegate
            {
                dt.Stop();
                try
                {
                    string report = Path.Combine(outDir, "verify_report.txt");
                    using (StreamWriter sw = new StreamWriter(report, false, Encoding.UTF8))
                    {
                        // Multi-resolution matris: çözünürlükler x DPI ölçeği (odak: 1080p/1366x768/900p)
                        double[,] screens = new double[,]
                        {
                            {1024, 728, 100}, {1280, 680, 100}, {1366, 728, 100}, // low-res remote desktops
                            {1093, 582, 125}, {1600, 860, 100},                   // 1366x768 @ 125%
                            {1920, 1040, 100}, {1536, 832, 125}, {1280, 693, 150},// 1080p, 900p 2-in-1
                            {2560, 1400, 100}, {1920, 1040, 200}                  // 2K, 4K @200%
                        };
                        bool allPass = true;
                        // Each row holds work-area width, height and DPI percent; only width and
                        // height are passed to the fit, and the percent is only printed. A row
                        // passes when the window fits inside the area at non-negative coordinates,
                        // producing a line like "SCREEN work=1093x582 @125% -> win=WxH pos=(x,y)
                        // FIT=PASS". One failing row makes the final ALL_SCREENS_FIT line read
                        // FAIL.
                        for (int i = 0; i < screens.GetLength(0); i++)
                        {
                            double workW = screens[i, 0], workH = screens[i, 1], scale = screens[i, 2];
                            win.ApplyResponsiveScreenFit(workW, workH, 0, 0, true);
                            bool ok = win.Width <= workW && win.Height <= workH && win.Left >= 0 && win.Top >= 0;
                            if (!ok) allPass = false;
                            sw.WriteLine(string.Format("SCREEN work={0}x{1} @{2}% -> win={3}x{4} pos=({5},{6}) FIT={7}",
                                (int)workW, (int)workH, (int)scale, (int)win.Width, (int)win.Height,
                                (int)win.Left, (int)win.Top, ok ? "PASS" : "FAIL"));
                        }

                        // Ekran görüntüleri: ana pencere sekmeleri (1080p), 1366x768@125 güncelleme,
                        // kısa yükseklik (720p) ayarlar, 900p haber. Hepsi canlı WPF render.
                        // 1) 1080p ana ekran
                        win.ApplyResponsiveScreenFit(1920, 1040, 0, 0, true);
                        win.SwitchTab(0);
                        win.CaptureUiScreenshot(Path.Combine(outDir, "live_01_1080p_ready.png"));

                        // 2) 1366x768 @125% + güncelleme dolu
                        win.ApplyResponsiveScreenFit(1093, 582, 0, 0, true);
                        // Hand-built reports drive the window's update view, so the screenshots
                        // show both the pending-update and the up-to-date state without running
                        // any real check.
                        IntegrityReport demo = new IntegrityReport();
                        demo.IsUpToDate = false;
                        demo.NeedsMediaSync = true;
                        demo.PendingUpdateMb = 42.8;
                        demo.StatusTitle = "GÜNCELLEME GEREKLİ  ·  DOSYALAR GÜNCEL DEĞİL";
                        demo.VersionBadge = "v1.80.13 → v1.80.14  ·  42.8 MB";
                        win.ApplyIntegrityReport(demo);
                        win.CaptureUiScreenshot(Path.Combine(outDir, "live_02_1366_125dpi_update.png"));

                        // 3) 720p yükseklik + ayarlar paneli
                        win.ApplyResponsiveScreenFit(1280, 680, 0, 0, true);
                        win.SwitchTab(2); // Ayarlar
                        win.CaptureUiScreenshot(Path.Combine(outDir, "live_03_720p_settings.png"));

                        // 4) 900p + haber paneli
                        IntegrityReport ready = new IntegrityReport();
                        ready.IsUpToDate = true;
                        ready.StatusTitle = "İSTEMCİ HAZIR  ·  DOSYALAR GÜNCEL";
                        ready.VersionBadge = "Sürüm 1.80.14  ·  %100";
                        win.ApplyIntegrityReport(ready);
                        win.ApplyResponsiveScreenFit(1600, 860, 0, 0, true);
                        win.SwitchTab(1); // Haber
                        win.CaptureUiScreenshot(Path.Combine(outDir, "live_04_900p_news.png"));

                        // Written only if every step above succeeded; an exception leaves a report
                        // without this line, plus verify_error.txt.
                        sw.WriteLine("ALL_SCREENS_FIT=" + (allPass ? "PASS" : "FAIL"));
                    }
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Path.Combine(outDir, "verify_error.txt"), ex.ToString());
                }
                finally
                {
                    // Closing the only window ends app.Run under WPF's default shutdown mode, so
                    // the verification run exits even after an error.
                    win.Close();
                }
            };
            dt.Start();
        }
    }
}
