/*
 * Starts the game client and companion helper and adjusts the client's window. LaunchGameClient
 * first writes Windows compatibility flags for the client executable into the per-user
 * AppCompatFlags key. When preferences ask for it, it starts the helper and waits briefly. Whether
 * the helper is then running sets the client's last launch argument. The returned process id feeds
 * GuardLaunchedClientWindow, which polls for that process's largest visible window. It then either
 * makes the window fill the monitor without a frame or centres it once in the working area.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using WF = System.Windows.Forms;

namespace RenlaTo
{
    public static class ClientLaunchService
    {
        /// <summary>
        /// Values are the standard Win32 constants for ShowWindow, GetWindowLong and SetWindowPos.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const int GWL_STYLE = -16;
        private const int WS_CAPTION = 0xC00000;
        private const int WS_THICKFRAME = 0x00040000;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_FRAMECHANGED = 0x0020;
        private const uint SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Returns true when both flags already exist or were written, false on an empty path, an
        /// unopenable key or any exception.
        /// </summary>
        public static bool EnsureClientDpiAndFullscreenCompat(string sroExePath)
        {
            if (string.IsNullOrEmpty(sroExePath)) return false;
            try
            {
                string fp = Path.GetFullPath(sroExePath);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
                {
                    if (key == null) return false;
                    // The value is named by the full executable path, so the path is normalised
                    // first to match an existing entry.
                    string cur = key.GetValue(fp) as string ?? "";
                    bool hasDpi = cur.IndexOf("HIGHDPIAWARE", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool hasBorder = cur.IndexOf("DISABLEDXMAXIMIZEDWINDOWEDMODE", StringComparison.OrdinalIgnoreCase) >= 0;
                    
                    if (hasBorder && hasDpi) return true;

                    var tokens = new System.Collections.Generic.List<string>();
                    foreach (string tok in cur.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Existing flags are kept once each and the "~" marker is dropped, because
                        // it is written back at the front.
                        if (tok != "~" && !tokens.Contains(tok)) tokens.Add(tok);
                    }
                    
                    if (!hasBorder) tokens.Add("DISABLEDXMAXIMIZEDWINDOWEDMODE");
                    if (!hasDpi) tokens.Add("HIGHDPIAWARE");
                    // Example: "~ RUNASADMIN" becomes "~ RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE
                    // HIGHDPIAWARE".
                    key.SetValue(fp, "~ " + string.Join(" ", tokens.ToArray()), RegistryValueKind.String);
                    return true;
                }
            }
            catch { return false; }
        }

        public static bool IsBotRunning()
        {
            try { return Process.GetProcessesByName("TorleTia").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Returns true whether the helper was focused or freshly started. Focusing needs the exact
        /// window title; if no window matches, it still reports success.
        /// </summary>
        public static bool LaunchOrFocusBot(string baseDir, out string statusMsg)
        {
            statusMsg = "";
            if (IsBotRunning())
            {
                IntPtr h = FindWindow(null, "TorleTia — Mellezo Online");
                if (h != IntPtr.Zero)
                {
                    if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
                    SetForegroundWindow(h);
                }
                statusMsg = "TorleTia zaten açık — pencere öne getirildi.";
                return true;
            }
            string botPath = Path.Combine(baseDir, "TorleTia.exe");
            if (!File.Exists(botPath)) { statusMsg = "TorleTia.exe oyun klasöründe bulunamadı."; return false; }
            try
            {
                // Shell execution starts the helper as a separate program, and this method keeps
                // no handle to it.
                Process.Start(new ProcessStartInfo { FileName = botPath, WorkingDirectory = baseDir, UseShellExecute = true });
                statusMsg = "TorleTia başlatıldı — oyunu tek tıkla açabilirsiniz.";
                return true;
            }
            catch (Exception ex) { statusMsg = "TorleTia başlatılamadı: " + ex.Message; return false; }
        }

        /// <summary>
        /// Returns the new process id, 0 if Process.Start gave no process, or -1 with errMsg set.
        /// </summary>
        public static int LaunchGameClient(string baseDir, LauncherPrefs prefs, out string errMsg)
        {
            errMsg = "";
            string sroExePath = Path.Combine(baseDir, "sro_client.exe");
            if (!File.Exists(sroExePath)) { errMsg = "sro_client.exe bulunamadı! Lütfen kurulum klasörünü kontrol edin."; return -1; }

            // With no preferences the compatibility flags are still applied.
            if (prefs == null || prefs.DpiGuardEnabled) EnsureClientDpiAndFullscreenCompat(sroExePath);

            string status;
            if (prefs != null && prefs.AutoLaunchBot && !IsBotRunning() && LaunchOrFocusBot(baseDir, out status))
            {
                // The short pause gives the helper's process time to appear before the check
                // below.
                Thread.Sleep(900);
            }

            bool sharedMem = IsBotRunning();
            // The helper check is repeated here, so a helper started by hand is also picked up;
            // only the final argument changes.
            string arguments = sharedMem ? "0 /22 0 1" : "0 /22 0 0";

            try
            {
                Process p = Process.Start(new ProcessStartInfo { FileName = sroExePath, Arguments = arguments, WorkingDirectory = baseDir, UseShellExecute = false });
                return p != null ? p.Id : 0;
            }
            catch (Exception ex) { errMsg = "Oyun başlatılamadı: " + ex.Message; return -1; }
        }

        /// <summary>
        /// Returns IntPtr.Zero when no window qualifies. For several candidates the largest area
        /// wins, e.g. 1024×768 (786,432) beats 800×600 (480,000).
        /// </summary>
        private static IntPtr FindMainClientWindow(int targetPid)
        {
            IntPtr best = IntPtr.Zero;
            long bestArea = 0;
            EnumWindows((hWnd, lParam) =>
            {
                uint pid; GetWindowThreadProcessId(hWnd, out pid);
                // A targetPid of zero or less turns off the process filter.
                if (targetPid > 0 && (int)pid != targetPid) return true;
                if (!IsWindowVisible(hWnd)) return true;
                RECT r; if (!GetWindowRect(hWnd, out r)) return true;
                int w = r.Right - r.Left, h = r.Bottom - r.Top;
                // Smaller windows are skipped, since splash or helper windows would otherwise be
                // taken for the main one.
                if (w < 500 || h < 350) return true;
                long area = (long)w * h;
                if (area > bestArea) { bestArea = area; best = hWnd; }
                return true;
            }, IntPtr.Zero);
            return best;
        }

        /// <summary>
        /// Blocks the calling thread for up to about 16 seconds, polling every 350 ms. It stops
        /// when the process exits or any window call throws. After the first adjustment it waits
        /// 1.2 s and exits.
        /// </summary>
        public static void GuardLaunchedClientWindow(int pid, bool borderless)
        {
            if (pid <= 0) return;
            DateTime endAt = DateTime.UtcNow.AddSeconds(16);
            bool appliedOnce = false;

            while (DateTime.UtcNow < endAt)
            {
                Thread.Sleep(350);
                try { Process.GetProcessById(pid); } catch { break; }
                IntPtr hWnd = FindMainClientWindow(pid);
                if (hWnd == IntPtr.Zero) continue;

                try
                {
                    WF.Screen scr = WF.Screen.FromHandle(hWnd) ?? WF.Screen.PrimaryScreen;
                    System.Drawing.Rectangle work = scr.WorkingArea;
                    System.Drawing.Rectangle bounds = scr.Bounds;

                    // Borderless mode strips the caption and sizing frame and stretches the window
                    // over the full monitor, taskbar included.
                    if (borderless)
                    {
                        if (!appliedOnce)
                        {
                            Thread.Sleep(250);
                            int style = GetWindowLong(hWnd, GWL_STYLE);
                            style &= ~(WS_CAPTION | WS_THICKFRAME);
                            SetWindowLong(hWnd, GWL_STYLE, style);
                            // SWP_FRAMECHANGED makes Windows recompute the frame after the style
                            // change.
                            SetWindowPos(hWnd, IntPtr.Zero, bounds.Left, bounds.Top, bounds.Width, bounds.Height, SWP_FRAMECHANGED | SWP_SHOWWINDOW);
                            SetForegroundWindow(hWnd);
                            appliedOnce = true;
                        }
                    }
                    else
                    {
                        RECT r; if (!GetWindowRect(hWnd, out r)) continue;
                        int w = r.Right - r.Left, h = r.Bottom - r.Top;
                        // Tolerates small overhangs: 8 px past the working area's left or top, 12
                        // px past the monitor's right or bottom.
                        bool offscreen = r.Left < work.Left - 8 || r.Top < work.Top - 8 || r.Right > bounds.Right + 12 || r.Bottom > bounds.Bottom + 12;
                        if (!appliedOnce || offscreen)
                        {
                            if (!appliedOnce) Thread.Sleep(250);
                            // A window within 16 px of the working width is pinned to the left
                            // edge; otherwise it is centred, e.g. 1024 wide in 1920 gives x = 448.
                            int x = w >= work.Width - 16 ? work.Left : work.Left + (work.Width - w) / 2;
                            int y = h >= work.Height - 16 ? work.Top : work.Top + (work.Height - h) / 2;
                            if (x < work.Left) x = work.Left; if (y < work.Top) y = work.Top;
                            SetWindowPos(hWnd, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_SHOWWINDOW | (appliedOnce ? SWP_NOZORDER | SWP_NOACTIVATE : 0));
                            if (!appliedOnce) SetForegroundWindow(hWnd);
                            appliedOnce = true;
                        }
                    }

                    if (appliedOnce)
                    {
                        Thread.Sleep(1200);
                        break;
                    }
                }
                catch { break; }
            }
        }

        #region Win32 API Definitions
        /// <summary>
        /// Returning true from the callback continues enumeration over the remaining top-level
        /// windows.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        #endregion
    }
}
