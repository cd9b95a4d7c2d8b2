/*
 * Holds the launcher's data models and the code that fills them from disk and from the network.
 * LauncherPrefs round-trips a key=value text file, and its BorderlessMode is copied into the
 * ClientOptions that SroOptionStore decodes from the client's binary option file.
 * SroOptionStore.Save patches that same file in place, so it never creates the file or changes its
 * length. TelemetryService builds a TelemetrySnapshot by polling three HTTP endpoints and timing a
 * TCP connect, pulling JSON fields out with regular expressions; FetchLive runs the fast status
 * pass, then the world-details pass. Every load and fetch swallows its errors and falls back to
 * the constructor defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace RenlaTo
{
    /// <summary>
    /// The constructor defaults remain whenever the option file is missing or unreadable. Loaded
    /// becomes true only after SroOptionStore.Load has walked a file with the expected header, and
    /// after loading QualityPreset is at most 2 and both volumes are at most 100.
    /// </summary>
    public class ClientOptions
    {
        public bool Loaded;
        public byte Windowed;
        public bool Borderless;
        public byte QualityPreset;
        public uint Width;
        public uint Height;
        public uint MainVolume;
        public uint MusicVolume;

        public ClientOptions()
        {
            this.Windowed = 1;
            this.Borderless = false;
            this.QualityPreset = 1;
            this.Width = 1920;
            this.Height = 1080;
            this.MainVolume = 75;
            this.MusicVolume = 45;
        }
    }
    /// <summary>
    /// Each field maps to the key of the same name in Setting\renlato.ini; a missing file, a
    /// missing key or an unparsable number leaves the constructor value.
    /// </summary>
    public class LauncherPrefs
    {
        public bool AutoLaunchBot;
        public bool DpiGuardEnabled;
        public bool BorderlessMode;
        public string VerifiedVersion;
        public long VerifiedMediaLength;
        public long VerifiedMediaTicks;
        public string VerifiedToolsSig;
        public string ServerHost;

        public LauncherPrefs()
        {
            this.AutoLaunchBot = false;
            this.DpiGuardEnabled = true;
            this.BorderlessMode = false;
            this.VerifiedVersion = "";
            this.VerifiedMediaLength = 0L;
            this.VerifiedMediaTicks = 0L;
            this.VerifiedToolsSig = "";
            this.ServerHost = TelemetryService.ServerHost;
        }

        public static string GetIniPath(string baseDir)
        {
            return Path.Combine(baseDir, "Setting", "renlato.ini");
        }

        /// <summary>
        /// Reads key=value lines and trims both sides. Lines without '=', or that start with it,
        /// are skipped, unknown keys are ignored, and a repeated key keeps its last value. An I/O
        /// error returns the prefs as filled so far instead of throwing.
        /// </summary>
        public static LauncherPrefs Load(string baseDir)
        {
            LauncherPrefs prefs = new LauncherPrefs();
            try
            {
                string path = GetIniPath(baseDir);
                if (!File.Exists(path)) return prefs;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    int sep = line.IndexOf('=');
                    if (sep <= 0) continue;
                    string key = line.Substring(0, sep).Trim();
                    string val = line.Substring(sep + 1).Trim();
                    if (key == "AutoLaunchBot")
                    {
                        prefs.AutoLaunchBot = (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase));
                    }
                    else if (key == "DpiGuardEnabled")
                    {
                        // Unlike the other two flags, DpiGuardEnabled stays on unless the value is
                        // exactly 0 or false, so "yes" or a typo leaves it true; AutoLaunchBot and
                        // BorderlessMode turn on only for 1 or true.
                        prefs.DpiGuardEnabled = !(val == "0" || val.Equals("false", StringComparison.OrdinalIgnoreCase));
                    }
                    else if (key == "BorderlessMode")
                    {
                        prefs.BorderlessMode = (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase));
                    }
                    else if (key == "VerifiedVersion")
                    {
                        prefs.VerifiedVersion = val;
                    }
                    else if (key == "VerifiedMediaLength")
                    {
                        long len;
                        // A value that is not a whole number keeps the previous value, which is 0
                        // unless an earlier line set it.
                        if (long.TryParse(val, out len)) prefs.VerifiedMediaLength = len;
                    }
                    else if (key == "VerifiedMediaTicks")
                    {
                        long ticks;
                        if (long.TryParse(val, out ticks)) prefs.VerifiedMediaTicks = ticks;
                    }
                    else if (key == "VerifiedToolsSig")
                    {
                        prefs.VerifiedToolsSig = val;
                    }
                    else if (key == "ServerHost")
                    {
                        if (val.Length > 0) prefs.ServerHost = val;
                    }
                }
            }
            catch { }
            return prefs;
        }

        /// <summary>
        /// Rewrites the whole file from the current fields and creates the Setting folder if it is
        /// missing. Booleans become 1 or 0, longs use the invariant culture so Load's long.TryParse
        /// reads them back, and null strings become empty values. Errors are swallowed and nothing
        /// is returned.
        /// </summary>
        public void Save(string baseDir)
        {
            try
            {
                string settingDir = Path.Combine(baseDir, "Setting");
                if (!Directory.Exists(settingDir)) Directory.CreateDirectory(settingDir);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("AutoLaunchBot=" + (this.AutoLaunchBot ? "1" : "0"));
                sb.AppendLine("DpiGuardEnabled=" + (this.DpiGuardEnabled ? "1" : "0"));
                sb.AppendLine("BorderlessMode=" + (this.BorderlessMode ? "1" : "0"));
                sb.AppendLine("VerifiedVersion=" + (this.VerifiedVersion ?? ""));
                sb.AppendLine("VerifiedMediaLength=" + this.VerifiedMediaLength.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("VerifiedMediaTicks=" + this.VerifiedMediaTicks.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("VerifiedToolsSig=" + (this.VerifiedToolsSig ?? ""));
                sb.AppendLine("ServerHost=" + (this.ServerHost ?? ""));
                File.WriteAllText(GetIniPath(baseDir), sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
    /// <summary>
    /// Starts in the Checking state with PingMs -1, meaning no measurement, MaxPlayers 1000 and the
    /// unowned-fortress text; TelemetryService overwrites only the fields it manages to read.
    /// </summary>
    public class TelemetrySnapshot
    {
        public ServerStatus Status;
        public int OnlinePlayers;
        public int MaxPlayers;
        public int PingMs;
        public string FortressOwner;
        public int FortressTax;
        public string LatestUnique;
        public string Announcement;
        public string FortressCountdown;

        public TelemetrySnapshot()
        {
            this.Status = ServerStatus.Checking;
            this.MaxPlayers = 1000;
            this.PingMs = -1;
            this.FortressOwner = "Sahipsiz (Henüz Fethedilmedi)";
            this.FortressTax = 0;
            this.LatestUnique = "";
            this.Announcement = "";
            this.FortressCountdown = ComputeFortressCountdown();
        }

        /// <summary>
        /// Works on a UTC+3 clock made by shifting UtcNow three hours. It reports the war as active
        /// on Sunday from 20:00 up to 21:30, and otherwise counts down to the next Sunday 20:00:
        /// diff is the days to the coming Sunday, remain the seconds to 20:00 on it, and a week is
        /// added if that moment has passed. Example: Wednesday 10:00 gives dow 3, sec 36000, remain
        /// 4*86400+72000-36000 = 381600, printed "4g 10s 00dk"; Sunday 22:00 gives -7200+604800 =
        /// 597600, "6g 22s 00dk".
        /// </summary>
        public static string ComputeFortressCountdown()
        {
            try
            {
                DateTime nowUtc = DateTime.UtcNow.AddHours(3);
                int dow = (int)nowUtc.DayOfWeek; // 0=Sunday
                int sec = nowUtc.Hour * 3600 + nowUtc.Minute * 60 + nowUtc.Second;
                int start = 72000;   // Pazar 20:00 (UTC+3)
                int end = 77400;     // Pazar 21:30 (UTC+3)
                if (dow == 0 && sec >= start && sec < end) return "SAVAŞ AKTİF!";
                int diff = (7 - dow) % 7;
                int remain = diff * 86400 + (start - sec);
                if (remain <= 0) remain += 7 * 86400;
                int d = remain / 86400, h = (remain % 86400) / 3600, m = (remain % 3600) / 60;
                return string.Format("{0}g {1:00}s {2:00}dk", d, h, m);
            }
            catch { return "Pazar 20:00"; }
        }
    }
    public class IntegrityReport
    {
        public bool IsUpToDate;
        public int MissingCoreCount;
        public string MissingCoreList;
        public bool NeedsMediaSync;
        public double PendingUpdateMb;
        public string StatusTitle;
        public string VersionBadge;
    }
    public static class SroOptionStore
    {
        /// <summary>
        /// Returns the byte size of a record's value, or 0 for an unknown key, which stops both
        /// Load and Save. Keys below 1001 come in blocks of 100: setIndex is the block, and
        /// remainder is the key minus that block. So 105 and 205 both reduce to 5 (2 bytes), 503
        /// stays 503 (4 bytes), and 601 reduces to 501 (1 byte). Keys 501 to 600 stay in block 0,
        /// so only 501 to 504 among them are known.
        /// </summary>
        private static int RecordValueSize(uint key)
        {
            if (key == 9999) return 1;
            if (key < 1001)
            {
                int setIndex = 0;
                if (key >= 501)
                {
                    if (key > 600) setIndex = (int)((key - 601) / 100) + 1;
                }
                else if (key > 100) setIndex = (int)((key - 101) / 100) + 1;
                uint remainder = key - (uint)(100 * setIndex);
                if (remainder >= 1 && remainder <= 15) return 2;
                if (remainder == 501 || remainder == 502) return 1;
                if (remainder == 503 || remainder == 504) return 4;
                return 0;
            }
            if (key >= 1001 && key <= 1003) return 4;
            if (key >= 1004 && key <= 1006) return 1;
            if (key >= 2001 && key <= 2028) return 1;
            if (key >= 3001 && key <= 3035) return 4;
            if (key == 3101) return 1;
            return 0;
        }

        /// <summary>
        /// Reads a 4-byte version that must equal 13, then records made of a 4-byte key and a value
        /// whose size comes from RecordValueSize. BitConverter uses the machine byte order, which
        /// is little-endian on Windows. The walk stops at the end of the data, at an unknown key,
        /// or at a value that would run past the end. A missing file, one shorter than 8 or longer
        /// than 65536 bytes, or one with another version returns the defaults with Loaded false.
        /// </summary>
        public static ClientOptions Load(string baseDir, LauncherPrefs prefs)
        {
            ClientOptions opt = new ClientOptions();
            // Copied before any early return, so Borderless follows the prefs even when the file
            // is missing.
            opt.Borderless = (prefs != null && prefs.BorderlessMode);
            try
            {
                string path = Path.Combine(baseDir, "Setting", "SROptionSet.dat");
                if (!File.Exists(path)) return opt;
                byte[] data = File.ReadAllBytes(path);
                if (data.Length < 8 || data.Length > 65536) return opt;
                uint version = BitConverter.ToUInt32(data, 0);
                if (version != 13) return opt;
                int offset = 4;
                // The key 9999 record picks which 100-key block supplies the graphics values, and
                // it is 0 until that record is seen. Example: a 9999 value of 1 makes keys 601,
                // 603 and 604 set quality, width and height, while any 501 to 504 records after it
                // are skipped.
                byte selectCodeSet = 0;
                while (offset + 4 <= data.Length)
                {
                    uint key = BitConverter.ToUInt32(data, offset);
                    offset += 4;
                    int size = RecordValueSize(key);
                    if (size == 0 || offset + size > data.Length) break;
                    if (key == 9999)
                    {
                        selectCodeSet = data[offset];
                    }
                    else if ((int)key == 501 + 100 * selectCodeSet)
                    {
                        opt.QualityPreset = data[offset];
                    }
                    else if ((int)key == 503 + 100 * selectCodeSet)
                    {
                        opt.Width = BitConverter.ToUInt32(data, offset);
                    }
                    else if ((int)key == 504 + 100 * selectCodeSet)
                    {
                        opt.Height = BitConverter.ToUInt32(data, offset);
                    }
                    else if (key == 1001)
                    {
                        opt.MusicVolume = BitConverter.ToUInt32(data, offset);
                    }
                    else if (key == 1002)
                    {
                        opt.MainVolume = BitConverter.ToUInt32(data, offset);
                    }
                    else if (key == 2015)
                    {
                        opt.Windowed = (byte)(data[offset] == 0 ? 0 : 1);
                    }
                    offset += size;
                }
                // Keeps loaded values within the launcher's ranges. A size below 800 wide or 600
                // high, such as 1024x500, resets to 1366x768.
                if (opt.QualityPreset > 2) opt.QualityPreset = 2;
                if (opt.MainVolume > 100) opt.MainVolume = 100;
                if (opt.MusicVolume > 100) opt.MusicVolume = 100;
                if (opt.Width < 800 || opt.Height < 600)
                {
                    opt.Width = 1366;
                    opt.Height = 768;
                }
                // Set even when the walk stopped early at an unknown key, because the records
                // before that key were still applied.
                opt.Loaded = true;
            }
            catch { }
            return opt;
        }

        /// <summary>
        /// Overwrites the values of records that already exist and leaves every other byte, the
        /// record order and the file length unchanged; keys absent from the file are never added.
        /// Unlike Load, it ignores the 9999 selector and writes both the 5xx and 6xx presets, and
        /// key 1003 receives MainVolume as well as 1002. It returns false when the file is missing,
        /// fails Load's size or version checks, or any I/O error occurs.
        /// </summary>
        public static bool Save(string baseDir, ClientOptions opt)
        {
            try
            {
                string path = Path.Combine(baseDir, "Setting", "SROptionSet.dat");
                if (!File.Exists(path)) return false;
                byte[] data = File.ReadAllBytes(path);
                if (data.Length < 8 || data.Length > 65536) return false;
                uint version = BitConverter.ToUInt32(data, 0);
                if (version != 13) return false;
                int offset = 4;
                while (offset + 4 <= data.Length)
                {
                    uint key = BitConverter.ToUInt32(data, offset);
                    offset += 4;
                    int size = RecordValueSize(key);
                    if (size == 0 || offset + size > data.Length) break;
                    // The launcher writes Windowed + WxH + volume + quality presets.
                    // BorderlessMode is not written to the file; it stays launcher-side.
                    if (key == 501 || key == 601) data[offset] = opt.QualityPreset;
                    else if (key == 503 || key == 603)
                        Array.Copy(BitConverter.GetBytes(opt.Width), 0, data, offset, 4);
                    else if (key == 504 || key == 604)
                        Array.Copy(BitConverter.GetBytes(opt.Height), 0, data, offset, 4);
                    else if (key == 1001) Array.Copy(BitConverter.GetBytes(opt.MusicVolume), 0, data, offset, 4);
                    else if (key == 1002 || key == 1003) Array.Copy(BitConverter.GetBytes(opt.MainVolume), 0, data, offset, 4);
                    else if (key == 2015) data[offset] = opt.Windowed == 0 ? (byte)0 : (byte)1;
                    // Unchanged records are stepped over untouched; once the loop breaks at an
                    // unknown key, later records keep their old bytes.
                    offset += size;
                }
                File.WriteAllBytes(path, data);
                return true;
            }
            catch { return false; }
        }
    }
    public static class TelemetryService
    {
        // ===== Canlı telemetri =====
        //   GET /api/status      -> gameserver/gateway/agent, online_players, max_players
        //   GET /api/world-info  -> owner_guild/tax_ratio, unique/killer/time
        //   GET /api/site-config -> announcement
        // Ping: sunucu IP'si üzerinden gateway portuna TCP bağlantı süresi ölçülür.
        // Taken from the ServerHost key of renlato.ini by the window (LauncherPrefs.ServerHost).
        public static string ServerHost = "203.0.113.10";
        public const int GatewayPort = 15779;
        public const string ClientVersion = "1.80.14";
        public static string WebBaseUrl { get { return "http://" + ServerHost; } }
        public static string WebRegisterUrl { get { return WebBaseUrl + "/#kayit"; } }
        public static string WebRankUrl { get { return WebBaseUrl + "/#siralama"; } }

        /// <summary>
        /// Returns the body as UTF-8 text, or null on any failure; this includes timeouts and
        /// non-success statuses, which GetResponse raises as WebException. elapsedMs covers
        /// connecting and reading the full body and is at least 1 on success, so -1 always means
        /// failure.
        /// </summary>
        private static string HttpGet(string url, out int elapsedMs)
        {
            elapsedMs = -1;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET"; req.Timeout = 3500; req.ReadWriteTimeout = 3500;
                req.UserAgent = "MellezoOnlineLauncher/3.0"; req.Proxy = null;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    sw.Stop();
                    elapsedMs = Math.Max(1, (int)sw.ElapsedMilliseconds);
                    return body;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Times a plain TCP connect with no data sent: it waits 2200 ms on BeginConnect, and
        /// EndConnect throws if the connection was refused. Returns -1 on timeout or error and at
        /// least 1 otherwise.
        /// </summary>
        private static int MeasureTcpPing(string host, int port)
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(2200)) return -1;
                    c.EndConnect(ar); sw.Stop();
                    return Math.Max(1, (int)sw.ElapsedMilliseconds);
                }
            }
            catch { return -1; }
        }

        // Basit JSON alan çıkarıcı (framework bağımlılığı yok)
        private static bool TryJsonBool(string json, string key, out bool val)
        {
            val = false;
            if (string.IsNullOrEmpty(json)) return false;
            // Takes the first "key": true/false anywhere in the text, regardless of nesting; a
            // missing key returns false with val false.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            val = m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            return true;
        }
        private static bool TryJsonInt(string json, string key, out int val)
        {
            val = 0;
            if (string.IsNullOrEmpty(json)) return false;
            // Only integer digits are captured, so 12.5 yields 12; a number outside int range
            // fails TryParse and returns false with val 0.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)");
            if (!m.Success) return false;
            return int.TryParse(m.Groups[1].Value, out val);
        }
        private static string TryJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // The capture accepts backslash escapes, so an escaped quote does not end the value; a
            // missing key, or one whose value is not a string, gives "".
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            if (!m.Success) return "";
            return UnescapeJson(m.Groups[1].Value);
        }
        /// <summary>
        /// Replaces \n, \r and \t with a space, and otherwise keeps the character after the
        /// backslash, so \" becomes a quote and \/ becomes a slash. A trailing lone backslash is
        /// copied unchanged.
        /// </summary>
        private static string UnescapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    i++;
                    char n = s[i];
                    // i + 4 < s.Length checks that four characters follow the u; if they are
                    // missing or not hex, the switch below appends the letter u itself.
                    if (n == 'u' && i + 4 < s.Length)
                    {
                        int code;
                        if (int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            sb.Append((char)code); i += 4; continue;
                        }
                    }
                    switch (n)
                    {
                        case 'n': case 'r': case 't': sb.Append(' '); continue;
                        default: sb.Append(n); continue;
                    }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        // Hafif durum taraması
        public static TelemetrySnapshot FetchFastStatus()
        {
            // Starts from Offline and becomes Online only when /api/status reports gameserver,
            // gateway and agent all true, with a missing flag counting as false. Player counts
            // replace the defaults only when present, and max_players only when positive.
            TelemetrySnapshot snap = new TelemetrySnapshot();
            snap.Status = ServerStatus.Offline;

            int ms;
            string body = HttpGet(WebBaseUrl + "/api/status", out ms);
            if (!string.IsNullOrEmpty(body))
            {
                bool gs, gw, ag; int online, max;
                TryJsonBool(body, "gameserver", out gs);
                TryJsonBool(body, "gateway", out gw);
                TryJsonBool(body, "agent", out ag);
                if (TryJsonInt(body, "online_players", out online)) snap.OnlinePlayers = online;
                if (TryJsonInt(body, "max_players", out max) && max > 0) snap.MaxPlayers = max;
                if (gs && gw && ag) snap.Status = ServerStatus.Online;
            }

            // Gerçek ağ ping'i: sunucu IP'si + gateway TCP
            int ping = MeasureTcpPing(ServerHost, GatewayPort);
            // Prefers the TCP connect time and falls back to the HTTP round trip. For example, TCP
            // -1 with HTTP 140 ms gives 140, and if both failed PingMs is -1.
            snap.PingMs = ping > 0 ? ping : ms;
            // Applies only when the API returned no body; a body with any flag false stays Offline
            // even if the gateway port answers.
            if (snap.Status == ServerStatus.Offline && ping > 0 && string.IsNullOrEmpty(body))
                snap.Status = ServerStatus.Online; // API yolu bozuksa, TCP gateway erişilebilirliğinden çıkar

            // Recomputed because the constructor's value was taken before the network waits.
            snap.FortressCountdown = TelemetrySnapshot.ComputeFortressCountdown();
            return snap;
        }

        // Derin veri: /api/world-info + /api/site-config (guild/kale/unique/duyuru)
        public static void PopulateWorldDetails(TelemetrySnapshot snap)
        {
            // Fills the snapshot in place, and each field changes only for a non-empty value, so
            // the constructor's owner text, empty unique and empty announcement survive a failed
            // request. LatestUnique needs both unique and killer and shows "(Yeni)" when time is
            // absent.
            if (snap == null) return;
            int ms;
            string wi = HttpGet(WebBaseUrl + "/api/world-info", out ms);
            if (!string.IsNullOrEmpty(wi))
            {
                string owner = TryJsonString(wi, "owner_guild");
                if (!string.IsNullOrEmpty(owner)) snap.FortressOwner = owner;
                int tax;
                if (TryJsonInt(wi, "tax_ratio", out tax)) snap.FortressTax = tax;

                string unique = TryJsonString(wi, "unique");
                string killer = TryJsonString(wi, "killer");
                string time = TryJsonString(wi, "time");
                if (!string.IsNullOrEmpty(unique) && !string.IsNullOrEmpty(killer))
                    snap.LatestUnique = string.Format("{0} — {1} ({2})", unique, killer,
                        string.IsNullOrEmpty(time) ? "Yeni" : time);
            }
            string cfg = HttpGet(WebBaseUrl + "/api/site-config", out ms);
            if (!string.IsNullOrEmpty(cfg))
            {
                string ann = TryJsonString(cfg, "announcement");
                if (!string.IsNullOrEmpty(ann)) snap.Announcement = ann;
            }
        }

        // Tüm canlı veriyi tek seferde topla (hızlı + derin)
        public static TelemetrySnapshot FetchLive()
        {
            // Both passes run back to back on the calling thread and block it. The worst case adds
            // the timeouts of three HTTP requests and one TCP probe.
            TelemetrySnapshot snap = FetchFastStatus();
            PopulateWorldDetails(snap);
            return snap;
        }
    }
}
