/*
 * Finds, centers, hides and restores the game client's main window through user32 calls, and
 * writes compatibility flags for the client executable. FindMainClientWindow picks the largest
 * visible client window, and CenterWindowHandle moves a window within its monitor's working area;
 * the public entry points combine the two. The static _hiddenClientHwnd is the only shared state:
 * hiding stores the handle, and every show path restores that window and resets the field to zero.
 * Because the finder skips invisible windows, a hidden client can only be brought back through the
 * stored handle. The polling methods run on thread pool threads, so their onLog callbacks run off
 * the UI thread.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using Microsoft.Win32;

namespace TorleTia.Core
{
    public static class ClientWindowHelper
    {
        // Win32 API Sabitleri ve Struct'ları
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        private const int SW_RESTORE = 9; // Minimize edilmiş pencereyi geri getirir

        /// <summary>
        /// Same field order as the Win32 RECT, so GetWindowRect can fill it in screen coordinates;
        /// width is Right minus Left and height is Bottom minus Top.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// Only takes effect when SetWindowPos runs without SWP_NOZORDER, which is when the window
        /// is brought to the front.
        /// </summary>
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;

        /// <summary>
        /// Handle of the client window this class hid, or zero when none is hidden; set by
        /// WaitAndHideClientWindow and ToggleClientVisibility, and cleared by every show path.
        /// </summary>
        private static IntPtr _hiddenClientHwnd = IntPtr.Zero;

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Gizlenmiş bir istemci penceresi hâlâ varsa true.</summary>
        public static bool IsClientHidden
        {
            get
            {
                // Drops a handle whose window no longer exists, so a client that closed while
                // hidden does not leave the helper reporting a hidden window or trying to show it.
                if (_hiddenClientHwnd != IntPtr.Zero && !IsWindow(_hiddenClientHwnd))
                    _hiddenClientHwnd = IntPtr.Zero;
                return _hiddenClientHwnd != IntPtr.Zero;
            }
        }

        // DPI/tam ekran uyumluluk bayraklarını AppCompatFlags\Layers altına yazar.
        public static bool EnsureClientDpiAndFullscreenCompat(string sroExePath)
        {
            if (string.IsNullOrWhiteSpace(sroExePath)) return false;
            try
            {
                // The full path is the registry value name, so a relative path and an absolute
                // path to the same executable share one entry.
                string full = Path.GetFullPath(sroExePath);
                using (var key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
                {
                    if (key == null) return false;
                    // A missing value is treated as an empty flag list.
                    string cur = key.GetValue(full) as string ?? "";
                    bool hasDpi = cur.IndexOf("DISABLEDXMAXIMIZEDWINDOWEDMODE", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool hasHigh = cur.IndexOf("HIGHDPIAWARE", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Both checks are case-insensitive substring matches, and a value that already
                    // holds both flags is left untouched.
                    if (hasDpi && hasHigh) return true;
                    var flags = new System.Collections.Generic.List<string>();
                    // Rebuilds the list from space-separated tokens, dropping duplicates and any
                    // existing "~" so that it appears exactly once, at the front. Example: "~
                    // RUNASADMIN RUNASADMIN" becomes "~ RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE
                    // HIGHDPIAWARE".
                    foreach (string tok in cur.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (tok != "~" && !flags.Contains(tok)) flags.Add(tok);
                    }
                    if (!hasDpi) flags.Add("DISABLEDXMAXIMIZEDWINDOWEDMODE");
                    if (!hasHigh) flags.Add("HIGHDPIAWARE");
                    string merged = "~ " + string.Join(" ", flags);
                    key.SetValue(full, merged, RegistryValueKind.String);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Aktif sro_client.exe ana penceresini bulur (görünür en büyük pencere).
        /// PID verilmezse tüm sro_client PID'lerini tarar.
        /// </summary>
        public static IntPtr FindMainClientWindow(int targetPid = 0)
        {
            // With a positive PID only that process counts; otherwise every running sro_client
            // process does, and a failed process query leaves the set empty, so the result is
            // zero.
            var pids = new System.Collections.Generic.HashSet<uint>();
            if (targetPid > 0) pids.Add((uint)targetPid);
            else
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName("sro_client"))
                        pids.Add((uint)p.Id);
                }
                catch { }
            }
            if (pids.Count == 0) return IntPtr.Zero;

            IntPtr bestHwnd = IntPtr.Zero;
            long bestArea = 0;
            // EnumWindows walks the top-level windows; the callback always returns true, so every
            // window is checked and the largest match wins rather than the first.
            EnumWindows((hWnd, lParam) =>
            {
                uint wpid;
                GetWindowThreadProcessId(hWnd, out wpid);
                if (!pids.Contains(wpid)) return true;
                // Hidden windows are skipped, which is why a window hidden by this class is never
                // returned here.
                if (!IsWindowVisible(hWnd)) return true;
                RECT rw;
                if (!GetWindowRect(hWnd, out rw)) return true;
                int w = rw.Right - rw.Left, h = rw.Bottom - rw.Top;
                // Example: a 1024x768 window (area 786432) beats an 800x600 one (area 480000),
                // while a 400x300 window is ignored entirely.
                if (w < 500 || h < 350) return true; // splash / login küçük olabilir
                // The cast to long keeps the product from overflowing int.
                long area = (long)w * h;
                if (area > bestArea) { bestArea = area; bestHwnd = hWnd; }
                return true;
            }, IntPtr.Zero);
            return bestHwnd;
        }

        /// <summary>
        /// Verilen pencereyi (çalışma alanı) ortalar. onlyIfClipped=true ise yalnızca ekrandan taşmış / yanlış monitörde ise.
        /// </summary>
        public static bool CenterWindowHandle(IntPtr hWnd, bool onlyIfClipped, bool bringToFront)
        {
            if (hWnd == IntPtr.Zero) return false;
            try
            {
                // In clipped-only mode a minimized window is left alone; otherwise it is restored
                // first so that GetWindowRect reports its real on-screen size.
                if (IsIconic(hWnd))
                {
                    if (onlyIfClipped) return false;
                    ShowWindow(hWnd, SW_RESTORE);
                }
                RECT rw;
                if (!GetWindowRect(hWnd, out rw)) return false;
                int w = rw.Right - rw.Left, h = rw.Bottom - rw.Top;
                // Very small windows are not moved. This limit is lower than the finder's 500x350
                // because callers may also pass handles obtained in other ways.
                if (w < 400 || h < 300) return false;

                // Screen.FromHandle picks the monitor that holds most of the window, and the
                // primary screen is the fallback.
                var mon = Screen.FromHandle(hWnd) ?? Screen.PrimaryScreen;
                Rectangle wa = mon.WorkingArea;
                Rectangle bounds = mon.Bounds;

                // Left and top are tested against the working area with 8 pixels of slack, and
                // right and bottom against the full monitor bounds with 12, so window borders and
                // overlap with the taskbar do not count as clipped.
                bool clipped = rw.Left < wa.Left - 8 || rw.Top < wa.Top - 8
                               || rw.Right > bounds.Right + 12 || rw.Bottom > bounds.Bottom + 12;
                if (onlyIfClipped && !clipped) return false;

                // A window within 16 pixels of the working-area size is pinned to the left or top
                // edge, and anything smaller is centered. Example: a 1920x1040 working area at the
                // origin and a 1280x720 window give targetX 320 and targetY 160.
                int targetX = w >= wa.Width - 16 ? wa.Left : wa.Left + (wa.Width - w) / 2;
                int targetY = h >= wa.Height - 16 ? wa.Top : wa.Top + (wa.Height - h) / 2;
                if (targetX < wa.Left) targetX = wa.Left;
                if (targetY < wa.Top) targetY = wa.Top;

                // Skips the move when the window is already within 2 pixels of the target and no
                // focus change was asked for; the false result lets callers log only real moves.
                if (Math.Abs(rw.Left - targetX) <= 2 && Math.Abs(rw.Top - targetY) <= 2 && !bringToFront)
                    return false;

                // SWP_NOSIZE keeps the current size, so the zero width and height are ignored;
                // without bringToFront the z-order and activation stay unchanged.
                uint flags = SWP_NOSIZE | SWP_SHOWWINDOW | (bringToFront ? 0u : SWP_NOZORDER | SWP_NOACTIVATE);
                SetWindowPos(hWnd, HWND_TOP, targetX, targetY, 0, 0, flags);
                if (bringToFront) SetForegroundWindow(hWnd);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Centers the client window and by default brings it to the front. When no visible window
        /// is found but one was hidden, that window is shown, restored and no longer tracked before
        /// it is centered, so centering also undoes the hide.
        /// </summary>
        public static bool CenterActiveClientWindow(int targetPid = 0, bool bringToFront = true)
        {
            var hWnd = FindMainClientWindow(targetPid);
            if (hWnd == IntPtr.Zero && _hiddenClientHwnd != IntPtr.Zero)
            {
                ShowWindow(_hiddenClientHwnd, SW_SHOW);
                ShowWindow(_hiddenClientHwnd, SW_RESTORE);
                hWnd = _hiddenClientHwnd;
                _hiddenClientHwnd = IntPtr.Zero;
            }
            return CenterWindowHandle(hWnd, false, bringToFront);
        }

        /// <summary>
        /// Başlat sonrası hizalama: pencere bulununca bir kez tam ortalar, sonraki 8 saniye yalnızca ekran dışına taşan pencereyi düzeltir.
        /// </summary>
        public static void WatchAndCenterNewClient(int pid, Action<string> onLog = null)
        {
            // Polls every 350 ms for up to 18 s, falling back to any sro_client window while the
            // given PID has none. The first window found gets one full center with focus after a
            // further 250 ms, unless the start-up hide took it meanwhile. After that, for 8 s, a
            // window is moved only if it is clipped, and it is not refocused. All errors are
            // swallowed.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var deadline = DateTime.UtcNow.AddSeconds(18);
                    DateTime clipLoopUntil = DateTime.MinValue;
                    bool didFullCenter = false;
                    while (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(350);
                        var hWnd = FindMainClientWindow(pid);
                        if (hWnd == IntPtr.Zero && pid > 0)
                            hWnd = FindMainClientWindow(0);
                        if (hWnd == IntPtr.Zero) continue;

                        if (!didFullCenter)
                        {
                            Thread.Sleep(250);
                            if (hWnd == _hiddenClientHwnd) break;
                            CenterWindowHandle(hWnd, false, true);
                            didFullCenter = true;
                            clipLoopUntil = DateTime.UtcNow.AddSeconds(8);
                            onLog?.Invoke("Oyun penceresi otomatik olarak ekran ortasına hizalandı.");
                            continue;
                        }

                        if (CenterWindowHandle(hWnd, true, false))
                            onLog?.Invoke("Taşan oyun penceresi otomatik olarak ekrana geri hizalandı.");

                        // This check comes after the clip pass, so one more pass still runs when
                        // the 8 seconds run out.
                        if (DateTime.UtcNow >= clipLoopUntil) break;
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Callback signature for EnumWindows; returning false would stop the enumeration early.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Brings back a window this class hid, without focusing it, and moves it only if it lies
        /// off screen. The field is cleared even if the calls throw, so the hidden state is always
        /// dropped; nothing happens when no window is hidden.
        /// </summary>
        public static void EnsureClientVisible()
        {
            if (_hiddenClientHwnd != System.IntPtr.Zero)
            {
                try
                {
                    ShowWindow(_hiddenClientHwnd, SW_SHOW);
                    ShowWindow(_hiddenClientHwnd, SW_RESTORE);
                    CenterWindowHandle(_hiddenClientHwnd, true, false);
                }
                catch { }
                _hiddenClientHwnd = System.IntPtr.Zero;
            }
        }

        // CLI --hideclient: gizlenmiş handle hatırla, ThreadPool'da 16sn içinde oluşan pencereyi yakala, F8 ile geri al.
        public static void WaitAndHideClientWindow(int targetPid, System.Action<string> onLog = null)
        {
            // Polls every 350 ms for up to 16 s and hides the first client window found; if none
            // appears in time, nothing is hidden.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var deadline = System.DateTime.UtcNow.AddSeconds(16);
                    while (System.DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(350);
                        var hWnd = FindMainClientWindow(targetPid);
                        if (hWnd == IntPtr.Zero && targetPid > 0)
                            hWnd = FindMainClientWindow(0);
                        if (hWnd == IntPtr.Zero) continue;
                        // The handle is stored before hiding because, once hidden, the window is
                        // invisible to the finder.
                        _hiddenClientHwnd = hWnd;
                        ShowWindow(_hiddenClientHwnd, SW_HIDE);
                        onLog?.Invoke("Oyun penceresi başlangıçta otomatik gizlendi [F8 ile gösterebilirsiniz].");
                        return;
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// sro_client ana penceresini gizle/göster. Gizlendiyse true döner.
        /// </summary>
        public static bool ToggleClientVisibility(int targetPid = 0)
        {
            try
            {
                // On the second call this shows, restores and focuses the stored window, moving it
                // only if it is off screen, and returns false to mean the window is now visible.
                if (_hiddenClientHwnd != System.IntPtr.Zero)
                {
                    ShowWindow(_hiddenClientHwnd, SW_SHOW);
                    ShowWindow(_hiddenClientHwnd, SW_RESTORE);
                    CenterWindowHandle(_hiddenClientHwnd, true, true);
                    SetForegroundWindow(_hiddenClientHwnd);
                    _hiddenClientHwnd = System.IntPtr.Zero;
                    return false;
                }

                var hWnd = FindMainClientWindow(targetPid);
                if (hWnd == IntPtr.Zero && targetPid > 0)
                    hWnd = FindMainClientWindow(0);
                // When the finder returns nothing, for example because the window is below its
                // size limit, the process's MainWindowHandle is used instead: first for the given
                // PID, then for the first sro_client process that has one.
                if (hWnd == IntPtr.Zero)
                {
                    Process p = null;
                    if (targetPid > 0)
                    {
                        try { p = Process.GetProcessById(targetPid); }
                        catch { }
                    }
                    if (p == null || p.MainWindowHandle == System.IntPtr.Zero)
                        p = Process.GetProcessesByName("sro_client").FirstOrDefault(x => x.MainWindowHandle != System.IntPtr.Zero);
                    if (p != null) hWnd = p.MainWindowHandle;
                }
                if (hWnd != IntPtr.Zero)
                {
                    _hiddenClientHwnd = hWnd;
                    ShowWindow(_hiddenClientHwnd, SW_HIDE);
                    return true;
                }
            }
            catch { }
            // Reached when no window was found or a call threw; nothing is hidden in that case.
            return false;
        }

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    }
}
