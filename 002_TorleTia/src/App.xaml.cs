/*
 * Parses the command-line options and builds the engines before any window exists. It sets DPI
 * awareness, resolves the client, data and profile locations, loads game data, starts the local
 * relay and creates the bot engine. It loads a saved profile, or applies a preset when none
 * exists, and then applies the command-line values so they override the profile. The WPF
 * application runs next, and on exit the settings are written back to the same profile file before
 * the engines are disposed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using TorleTia.Core;
using TorleTia.UI;

namespace TorleTia
{
    /// <summary>CLI ile isteğe bağlı başlangıç bayrakları.</summary>
    public sealed class CliLaunchOptions
    {
        /// <summary>
        /// Holds the parsed command-line values; when an option is absent, its string stays empty
        /// and its switch stays false.
        /// </summary>
        public string Username = "", Password = "";
        public bool StartBot, RelogDc, ReturnToTown;
        public string Character = "", Profile = "";
        public bool StartClient, Clientless, HideClient, Minimize, StartTrace;
        public string TraceName = "";
        public string Lang = "";
        public bool DisableTray;

        /// <summary>
        /// Matching is case-insensitive after trimming, unknown arguments are ignored, and a
        /// repeated option keeps its last value. A value option takes the next argument and skips
        /// it, and one at the very end gets an empty string. Example: "--Profile farm.ini
        /// --startbot" sets Profile to "farm.ini" and StartBot to true; a null array gives all
        /// defaults.
        /// </summary>
        public static CliLaunchOptions Parse(string[] args)
        {
            var o = new CliLaunchOptions();
            if (args == null) return o;
            for (int i = 0; i < args.Length; i++)
            {
                // A null entry is read as empty and matches no case.
                string a = (args[i] ?? "").Trim();
                string Next() => i + 1 < args.Length ? args[i + 1] : "";
                switch (a.ToLowerInvariant())
                {
                    case "--username": o.Username = Next(); i++; break;
                    case "--password": o.Password = Next(); i++; break;
                    case "--character": o.Character = Next(); i++; break;
                    case "--profile": o.Profile = Next(); i++; break;
                    case "--tracename": o.TraceName = Next(); i++; break;
                    case "--lang": o.Lang = Next(); i++; break;
                    case "--startbot": o.StartBot = true; break;
                    case "--relogdc": o.RelogDc = true; break;
                    case "--returntotown": o.ReturnToTown = true; break;
                    case "--client": o.StartClient = true; break;
                    case "--clientless": o.Clientless = true; break;
                    case "--hideclient": o.HideClient = true; break;
                    case "--minimize": o.Minimize = true; break;
                    case "--starttrace": o.StartTrace = true; break;
                    case "--disabletray": o.DisableTray = true; break;
                }
            }
            return o;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Main replaces this with the parsed options, so other code reads the values through this
        /// field.
        /// </summary>
        public static CliLaunchOptions LaunchOptions = new CliLaunchOptions();

        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);
        [DllImport("shcore.dll")] static extern int SetProcessDpiAwareness(int awareness);
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        // Per-monitor DPI awareness: istemci koordinat istemcide yuvarlama riski (piksel ofseti / tam ekran köşesi).
        static void EnablePerMonitorDpiAwareness()
        {
            // Tries the newest DPI call first and falls back to older ones. Each call is wrapped
            // because an entry point missing on older Windows throws, and the first success ends
            // the chain.
            try
            {
                if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
            }
            catch { }
            try
            {
                // Zero is S_OK.
                if (SetProcessDpiAwareness(2) == 0) return; // PROCESS_PER_MONITOR_DPI_AWARE
            }
            catch { }
            try { SetProcessDPIAware(); } catch { }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Must run before any window is created, because the process DPI mode is fixed from
            // then on.
            EnablePerMonitorDpiAwareness();
            LaunchOptions = CliLaunchOptions.Parse(args);

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            // The client is looked for next to the executable, with a fixed folder as fallback;
            // game data likewise falls back to a tools folder.
            string clientDir = File.Exists(Path.Combine(appDir, "sro_client.exe"))
                ? appDir
                : @"C:\80Silkroad-Client";
            string dataDir = Directory.Exists(Path.Combine(appDir, "data"))
                ? Path.Combine(appDir, "data")
                : Path.Combine(appDir, "_tools", "mellezo_data");
            // Normalizes the profile name: it is trimmed, a trailing ".ini" is removed, and
            // "default" is used when the result is empty. Example: "--profile Farm.INI" gives
            // "Farm" and profiles\Farm.ini, and ".ini" alone becomes "default".
            string profile = string.IsNullOrWhiteSpace(LaunchOptions.Profile) ? "default" : LaunchOptions.Profile.Trim();
            if (profile.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)) profile = profile.Substring(0, profile.Length - 4);
            if (string.IsNullOrWhiteSpace(profile)) profile = "default";
            string profilePath = Path.Combine(appDir, "profiles", profile + ".ini");
            string profilesDir = Path.Combine(appDir, "profiles");
            Directory.CreateDirectory(profilesDir);

            var clientServerInfo = MediaPk2Reader.ReadClientServerInfo(clientDir, "169841");
            var db = new GameDatabase();
            db.LoadUniversal(clientDir, dataDir, "169841", profilesDir);
            var proxy = new ProxyEngine();
            proxy.ApplyClientServerInfo(clientServerInfo);
            // A failed relay start only shows a warning, and startup continues without the relay.
            try { proxy.Start(); }
            catch (Exception proxyEx)
            {
                MessageBox.Show("Yerel proxy portu (15779/15889) açılamadı. Başka bir TorleTia penceresi zaten açık olabilir.\n\nDetay: " + proxyEx.Message,
                    "TorleTia v8.0", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            var bot = new BotEngine(db, proxy);
            bot.ProfilesDir = profilesDir;
            bot.DefaultProfilePath = profilePath;
            bot.ActiveProfileName = profile + ".ini";
            bot.ClientDir = clientDir;
            // Both engines need the client folder, and it must be set before the navigation mesh
            // is built from that folder.
            proxy.ClientDir = clientDir;
            bot.InitializeNavMesh(clientDir);
            // An existing profile is loaded and pushed into the engines, and the file name becomes
            // the profile name when the stored name is empty or the default label; when no profile
            // exists, the named preset is applied.
            if (File.Exists(profilePath))
            {
                bot.Config.Load(profilePath);
                if (string.IsNullOrWhiteSpace(bot.Config.ActiveProfileName) || bot.Config.ActiveProfileName == "Varsayılan")
                    bot.Config.ActiveProfileName = profile;
                bot.SyncConfigToEngines();
            }
            else
            {
                bot.ApplyPreset("heuksal", false);
            }

            // CLI override yüklendikten sonra
            if (!string.IsNullOrWhiteSpace(LaunchOptions.Username))
            {
                bot.Config.AutoLoginUser = LaunchOptions.Username;
                bot.Config.AutoLoginEnabled = true;
            }
            if (!string.IsNullOrWhiteSpace(LaunchOptions.Password))
            {
                bot.Config.AutoLoginPass = LaunchOptions.Password;
                bot.Config.AutoLoginEnabled = true;
            }
            if (!string.IsNullOrWhiteSpace(LaunchOptions.Character))
                bot.Config.AutoSelectCharName = LaunchOptions.Character;
            if (LaunchOptions.StartBot)
                bot.Config.AutoStartBotAfterLogin = true;
            if (LaunchOptions.RelogDc)
                bot.Config.AutoReconnectOnDc = true;
            if (LaunchOptions.ReturnToTown)
                bot.Config.SetBool("ReturnToTownOnLogin", true);
            // Tracing is enabled only when both the switch and a target name are given.
            if (LaunchOptions.StartTrace && !string.IsNullOrWhiteSpace(LaunchOptions.TraceName))
            {
                bot.Config.TraceEnabled = true;
                bot.Config.TraceTargetName = LaunchOptions.TraceName;
            }
            if (LaunchOptions.HideClient)
                bot.Config.SetBool("HideClientOnStart", true);
            if (LaunchOptions.DisableTray)
                bot.Config.LowCpuTrayMode = false;
            if (!string.IsNullOrWhiteSpace(LaunchOptions.Lang))
                bot.Config.SetStr("Sys_Lang", LaunchOptions.Lang.Trim().ToLowerInvariant());
            if (!string.IsNullOrWhiteSpace(LaunchOptions.Profile))
                bot.Config.ActiveProfileName = profile;

            // Runs after all overrides so that the relay receives the final login settings.
            bot.SyncAutoLoginToProxy();

            var wpfApp = new Application();
            var win = new MainWindow(bot, clientDir, profilePath);
            if (LaunchOptions.Minimize)
                win.WindowState = WindowState.Minimized;
            // Engine state is synced back and the profile saved to the path chosen at startup;
            // disposal runs outside the try, so a failed save never skips it.
            wpfApp.Exit += (s, e) =>
            {
                try
                {
                    bot.SyncEnginesToConfig();
                    bot.SaveActiveCharacterProfile();
                    bot.Config.Save(profilePath);
                }
                catch { }
                bot.Dispose();
                proxy.Dispose();
            };
            wpfApp.Run(win);
        }
    }
}
