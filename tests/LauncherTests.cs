/*
 * Tests of the launcher's jobs through its own classes: preferences, client options, server
 * telemetry against the web stand-in, the fortress-war countdown, the integrity check and update
 * with the media_cfg stand-in, and the client launch with the client stand-in. Each test works in
 * its own temp game folder, and the processes it starts are ended afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using RenlaTo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these lists hold only that test's folders and
    /// processes, and Dispose cleans up after every test, even a failed one.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// GameDir writes each of these files with three bytes so they count as present and
        /// non-empty; the integrity test leaves out Map.pk2 and empties Music.pk2 to get exactly
        /// two entries in the report.
        /// </summary>
        private static readonly string[] CoreFiles = { "sro_client.exe", "Media.pk2", "Data.pk2", "Map.pk2", "Particles.pk2", "Music.pk2", "GFXFileManager.dll" };
        /// <summary>
        /// TelemetryService.ServerHost is static and shared by all tests, so its value is captured
        /// when the instance is built and put back in Dispose; otherwise a host set by one test
        /// would carry over into later ones.
        /// </summary>
        private readonly string oldHost = TelemetryService.ServerHost;
        private readonly List<string> dirs = new List<string>();
        private readonly List<Process> procs = new List<Process>();

        public void Dispose()
        {
            // The host is restored first, so the later steps, which ignore their own failures,
            // cannot keep it from being reset.
            TelemetryService.ServerHost = oldHost;
            foreach (Process p in procs)
            {
                // Kill throws if the process has already ended, and the empty catch lets the loop
                // go on to the remaining processes; WaitForExit caps the wait at five seconds.
                try { p.Kill(); p.WaitForExit(5000); } catch { }
                p.Dispose();
            }
            foreach (string d in dirs)
            {
                // A folder that cannot be deleted, for instance because a file in it is still in
                // use, is skipped so the other folders are still removed.
                try { Directory.Delete(d, true); } catch { }
            }
        }

        /// <summary>
        /// A game folder with non-empty core files (except those named), Setting and the two tool folders.
        /// </summary>
        private string GameDir(params string[] without)
        {
            // The GUID in "N" form is 32 hex digits with no hyphens, so each call gets its own
            // folder name.
            string dir = Path.Combine(Path.GetTempPath(), "renlato_" + Guid.NewGuid().ToString("N"));
            dirs.Add(dir);
            // Setting receives SROptionSet.dat in the options test, and _tools/synced and
            // _tools/visuals receive the tool files that the integrity tests write.
            Directory.CreateDirectory(Path.Combine(dir, "Setting"));
            Directory.CreateDirectory(Path.Combine(dir, "_tools", "synced"));
            Directory.CreateDirectory(Path.Combine(dir, "_tools", "visuals"));
            foreach (string f in CoreFiles)
            {
                // Array.IndexOf returns -1 for a name that is not in the exclusion list, and only
                // those files are written; with no arguments every core file is created.
                if (Array.IndexOf(without, f) < 0) File.WriteAllBytes(Path.Combine(dir, f), new byte[] { 1, 2, 3 });
            }
            return dir;
        }

        /// <summary>
        /// Walks up from the test binary's folder, one parent at a time, until it reaches a folder
        /// that contains "stubs", and returns the path of the named script inside it.
        /// </summary>
        private static string Stub(string name)
        {
            string d = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return Path.Combine(d, "stubs", name);
        }

        /// <summary>
        /// Waits for the record the client stand-in named name writes in dir, and returns its arguments.
        /// </summary>
        private static string StartedArgs(string dir, string name, out int pid)
        {
            // The client stub writes a record named after itself, so "sro_client" is looked up as
            // sro_client.started.json.
            string path = Path.Combine(dir, name + ".started.json");
            // Polls up to 100 times at 100 ms, about ten seconds in all. If the record is still
            // missing, File.ReadAllText throws and the test fails.
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                // The process id the stub recorded for itself is returned, so the tests can
                // compare it with the pid the launcher reports or register that process for
                // cleanup.
                pid = doc.RootElement.GetProperty("pid").GetInt32();
                List<string> args = new List<string>();
                foreach (JsonElement a in doc.RootElement.GetProperty("args").EnumerateArray()) args.Add(a.GetString());
                // The arguments are joined with single spaces, so a record of ["0","/22","0","0"]
                // gives "0 /22 0 0".
                return string.Join(" ", args);
            }
        }

        /// <summary>
        /// Runs the web stub under python3 with the state file, the host to serve and the two port
        /// numbers as given; the test edits the state file to change what the stub reports.
        /// </summary>
        private void StartWebStandIn(string statePath, string host)
        {
            // Standard output is redirected so its first line can be read as the sign that the
            // stub is ready.
            ProcessStartInfo psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (string a in new[] { Stub("launcher_web.py"), statePath, host, "80", "15779" }) psi.ArgumentList.Add(a);
            Process p = Process.Start(psi);
            // The process is registered before the assert, so Dispose ends it even if the
            // readiness wait fails.
            procs.Add(p);
            // Waits up to ten seconds for the first output line. Task.Wait returns false on
            // timeout, and the test then fails before any request is made.
            Assert.True(p.StandardOutput.ReadLineAsync().Wait(10000));
        }

        [Fact]
        public void Prefs_RoundTripThroughRenlatoIni()
        {
            string dir = GameDir();
            // The values cover both booleans set to true and false, longs beyond the int range
            // (123456789012 is above 2^31) and string fields, so each kind of field has to survive
            // the ini round trip.
            LauncherPrefs prefs = new LauncherPrefs { AutoLaunchBot = true, DpiGuardEnabled = false, BorderlessMode = true, VerifiedVersion = "1.80.14", VerifiedMediaLength = 123456789012L, VerifiedMediaTicks = 638000000000000000L, VerifiedToolsSig = "3:10:42", ServerHost = "127.0.0.21" };
            prefs.Save(dir);
            LauncherPrefs back = LauncherPrefs.Load(dir);
            // With strict set to true, Assert.Equivalent compares every public member and allows
            // no extra members on either side.
            Assert.Equivalent(prefs, back, true);
        }

        [Fact]
        public void ClientOptions_LoadFollowsTheSelectedBlockAndSavePatchesInPlace()
        {
            string dir = GameDir();
            // No SROptionSet.dat exists yet, so Save must report failure instead of creating the
            // file.
            Assert.False(SroOptionStore.Save(dir, new ClientOptions()));
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(13u);
            // Each record below is a uint key followed by a value that is one byte for some keys
            // and four bytes for others, so the file cannot be read as fixed-width pairs.
            w.Write(9999u); w.Write((byte)1);
            w.Write(501u); w.Write((byte)0); w.Write(502u); w.Write((byte)0); w.Write(503u); w.Write(1024u); w.Write(504u); w.Write(768u);
            // This block repeats the keys of the 501–504 block with other values; the values
            // expected after loading (preset 2, 1600x900, windowed 0) all come from this block, so
            // Load must not simply take the first block.
            w.Write(601u); w.Write((byte)2); w.Write(602u); w.Write((byte)0); w.Write(603u); w.Write(1600u); w.Write(604u); w.Write(900u);
            // Of the three values 40, 60 and 80, only 40 (music) and 60 (main) are checked below.
            w.Write(1001u); w.Write(40u); w.Write(1002u); w.Write(60u); w.Write(1003u); w.Write(80u);
            w.Write(2015u); w.Write((byte)0); w.Write(3101u); w.Write((byte)1);
            string path = Path.Combine(dir, "Setting", "SROptionSet.dat");
            File.WriteAllBytes(path, ms.ToArray());

            // Borderless is taken from the prefs passed in, since no record in the file carries
            // it.
            ClientOptions opt = SroOptionStore.Load(dir, new LauncherPrefs { BorderlessMode = true });
            Assert.True(opt.Loaded && opt.Borderless);
            // Traced from the bytes: the 601 byte 2 gives the preset, 603 and 604 give 1600 and
            // 900, 1001 and 1002 give 40 and 60, and the 602 byte 0 gives windowed.
            Assert.Equal(new uint[] { 2, 1600, 900, 40, 60, 0 }, new uint[] { opt.QualityPreset, opt.Width, opt.Height, opt.MusicVolume, opt.MainVolume, opt.Windowed });

            opt.QualityPreset = 1; opt.Width = 1920; opt.Height = 1080; opt.MusicVolume = 10; opt.MainVolume = 20; opt.Windowed = 1;
            Assert.True(SroOptionStore.Save(dir, opt));
            // The file length is unchanged, so Save overwrote each value in place at its own width
            // instead of rewriting the layout; 1920 still fits its four-byte slot and preset 1 its
            // one-byte slot.
            Assert.Equal(ms.Length, new FileInfo(path).Length);
            // Load also accepts null prefs.
            ClientOptions back = SroOptionStore.Load(dir, null);
            Assert.Equal(new uint[] { 1, 1920, 1080, 10, 20, 1 }, new uint[] { back.QualityPreset, back.Width, back.Height, back.MusicVolume, back.MainVolume, back.Windowed });
        }

        [Fact]
        public void Telemetry_ReadsTheServerNamedInThePrefs()
        {
            string dir = GameDir();
            // Only ServerHost is written to the ini, and every other pref keeps its default.
            File.WriteAllText(LauncherPrefs.GetIniPath(dir), "ServerHost=127.0.0.21\n");
            string state = Path.Combine(dir, "web.json");
            // The announcement holds a JSON-escaped newline, which comes back below as a single
            // space: "Bakım yarın".
            File.WriteAllText(state, "{\"gameserver\":true,\"agent\":true,\"online_players\":312,\"max_players\":1500,\"owner_guild\":\"Kartallar\",\"tax_ratio\":12,\"unique\":\"Tiger Girl\",\"killer\":\"Ayşe\",\"announcement\":\"Bakım\\nyarın\"}");
            // The stub serves the same host that the ini names, so the fetch below succeeds only
            // if the host really comes from the prefs.
            StartWebStandIn(state, "127.0.0.21");
            TelemetryService.ServerHost = LauncherPrefs.Load(dir).ServerHost;

            TelemetrySnapshot s = TelemetryService.FetchLive();
            Assert.Equal(ServerStatus.Online, s.Status);
            Assert.Equal(new[] { 312, 1500, 12 }, new[] { s.OnlinePlayers, s.MaxPlayers, s.FortressTax });
            // A positive ping shows that the gateway answered; the no-server test expects -1.
            Assert.True(s.PingMs > 0);
            Assert.Equal("Kartallar", s.FortressOwner);
            // LatestUnique joins the unique and the killer with " — " and appends " (Yeni)".
            Assert.Equal("Tiger Girl — Ayşe (Yeni)", s.LatestUnique);
            Assert.Equal("Bakım yarın", s.Announcement);

            // A server part reported down keeps the status Offline although the gateway port answers.
            File.WriteAllText(state, "{\"gameserver\":false,\"agent\":true}");
            // The stub is still running and the state file has just been rewritten, so this fetch
            // sees the new values; gameserver false has to override the gateway's answer.
            s = TelemetryService.FetchFastStatus();
            Assert.Equal(ServerStatus.Offline, s.Status);
            Assert.True(s.PingMs > 0);
        }

        [Fact]
        public void Telemetry_NoServerGivesOfflineAndDefaults()
        {
            TelemetryService.ServerHost = "127.0.0.22";
            TelemetrySnapshot s = TelemetryService.FetchLive();
            Assert.Equal(ServerStatus.Offline, s.Status);
            Assert.Equal(-1, s.PingMs);
            // The owner falls back to the value a fresh TelemetrySnapshot holds, whatever that is.
            Assert.Equal(new TelemetrySnapshot().FortressOwner, s.FortressOwner);
            Assert.Equal("", s.Announcement);
        }

        [Fact]
        public void FortressCountdown_IsWarOrTimeToNextSundayEightPmUtcPlus3()
        {
            // The countdown works on UTC+3, so the test builds the same clock.
            DateTime now = DateTime.UtcNow.AddHours(3);
            // Cuts the time down to whole seconds: 12:00:05.7 becomes 12:00:05.
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            string text = TelemetrySnapshot.ComputeFortressCountdown();
            // War time is Sunday from 20:00 up to but not including 21:30, and within it the text
            // is fixed.
            if (now.DayOfWeek == DayOfWeek.Sunday && now.TimeOfDay >= TimeSpan.FromHours(20) && now.TimeOfDay < TimeSpan.FromHours(21.5))
            {
                Assert.Equal("SAVAŞ AKTİF!", text);
                return;
            }
            // The expected form is days, hours and minutes, for example "2g 05s 07dk".
            Match m = Regex.Match(text, @"^(\d)g (\d\d)s (\d\d)dk$");
            Assert.True(m.Success, text);
            // (7 - DayOfWeek) % 7 counts the days to the next Sunday, with Sunday being 0:
            // Wednesday (3) gives 4 days and Sunday gives 0, and 20 hours are then added.
            DateTime war = now.Date.AddDays((7 - (int)now.DayOfWeek) % 7).AddHours(20);
            // On a Sunday after 21:30 (the war window has already returned above), today's 20:00
            // is past, so next week's is taken.
            if (war <= now) war = war.AddDays(7);
            // "2g 05s 07dk" gives 2·86400 + 5·3600 + 7·60 = 191220 seconds.
            double shown = int.Parse(m.Groups[1].Value) * 86400 + int.Parse(m.Groups[2].Value) * 3600 + int.Parse(m.Groups[3].Value) * 60;
            // Seconds are cut off on both sides, so the war starts within the minute after the shown time.
            Assert.InRange((war - now).TotalSeconds - shown, 0, 61);
        }

        [Fact]
        public void Integrity_ReportsMissingOrEmptyCoreFiles_AndEndsWhenTheToolHangs()
        {
            // Map.pk2 is left out and Music.pk2 is emptied next, so one file is missing and one is
            // empty.
            string dir = GameDir("Map.pk2");
            File.WriteAllBytes(Path.Combine(dir, "Music.pk2"), new byte[0]);
            IntegrityReport r = IntegrityAndPatchService.CheckIntegrity(dir, LauncherPrefs.Load(dir), false);
            Assert.False(r.IsUpToDate);
            Assert.Equal(2, r.MissingCoreCount);
            // Both files are joined with ", " in the same order as in CoreFiles.
            Assert.Equal("Map.pk2, Music.pk2", r.MissingCoreList);
            // The --test-update switch reports an update whatever the folder holds.
            Assert.True(IntegrityAndPatchService.CheckIntegrity(dir, null, true).NeedsMediaSync);

            // A tool that fills its error pipe and never ends is killed at the inspect timeout.
            dir = GameDir();
            // The integrity check runs _tools/media_cfg.exe; here that file is a shell script.
            string tool = Path.Combine(dir, "_tools", "media_cfg.exe");
            // The script writes 200000 bytes to standard error, more than a 64 KiB Linux pipe
            // buffer holds, and then sleeps for 60 seconds. It therefore blocks unless its error
            // output is read, and it never ends within the test.
            File.WriteAllText(tool, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\nexec sleep 60\n");
            // Makes the script executable. SetUnixFileMode is a Unix-only API, so this test needs
            // a Unix host.
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The 30-second limit is shorter than the script's 60-second sleep, so passing means
            // CheckIntegrity ended the tool itself. Task.Run lets the test put a time limit on the
            // call.
            Assert.True(System.Threading.Tasks.Task.Run(() => IntegrityAndPatchService.CheckIntegrity(dir, null, false)).Wait(30000));
        }

        [Fact]
        public void Integrity_NeedsSyncUntilFullUpdatePatchesTheArchive()
        {
            string dir = GameDir();
            string tools = Path.Combine(dir, "_tools");
            // The media_cfg stub script is copied in under the tool name the service runs.
            File.Copy(Stub("media_cfg.py"), Path.Combine(tools, "media_cfg.exe"));
            File.WriteAllText(Path.Combine(tools, "synced", "refshopgoods.txt"), "shop");
            File.WriteAllText(Path.Combine(tools, "synced", "worldmap_mapinfo.txt"), "map");
            File.WriteAllText(Path.Combine(tools, "visuals", "loading_fortress.ddj"), "img");
            File.WriteAllText(LauncherPrefs.GetIniPath(dir), "ServerHost=127.0.0.2\n");
            LauncherPrefs prefs = LauncherPrefs.Load(dir);
            // The archive record checked below has to carry this host.
            TelemetryService.ServerHost = prefs.ServerHost;
            IntegrityReport r = IntegrityAndPatchService.CheckIntegrity(dir, prefs, false);
            // A fresh folder has no verified record in its prefs, so it needs a sync.
            Assert.True(r.NeedsMediaSync && !r.IsUpToDate);

            List<int> steps = new List<int>();
            string err;
            // The callback collects each progress percentage, and err becomes the assert message
            // if the update fails.
            Assert.True(IntegrityAndPatchService.RunFullUpdate(dir, prefs, (pct, text) => steps.Add(pct), out err), err);
            // The exact order of the progress steps is checked, so adding or removing a step
            // changes this list.
            Assert.Equal(new[] { 12, 26, 40, 62, 96, 98, 100 }, steps);
            string archive = File.ReadAllText(Path.Combine(dir, "Media.pk2.media_cfg.json"));
            // loading_loksan.ddj must appear in the archive even though only loading_fortress.ddj
            // was written to visuals.
            foreach (string entry in new[] { "refshopgoods.txt", "worldmap_mapinfo.txt", "loading_loksan.ddj" }) Assert.Contains(entry, archive);
            Assert.Contains("\"host\": \"127.0.0.2\"", archive);

            // A restarted launcher reads the record from renlato.ini and finds the folder current.
            r = IntegrityAndPatchService.CheckIntegrity(dir, LauncherPrefs.Load(dir), false);
            // StatusTitle doubles as the failure message.
            Assert.True(r.IsUpToDate, r.StatusTitle);
            Assert.Equal("İSTEMCİ HAZIR  ·  DOSYALAR GÜNCEL", r.StatusTitle);

            // A tool file rewritten after the patch makes the archive stale again.
            File.SetLastWriteTimeUtc(Path.Combine(tools, "synced", "refshopgoods.txt"), DateTime.UtcNow.AddMinutes(1));
            // Only the write time changes, moved one minute ahead, and the contents stay the same,
            // yet the check must want a sync again.
            Assert.True(IntegrityAndPatchService.CheckIntegrity(dir, LauncherPrefs.Load(dir), false).NeedsMediaSync);
        }

        [Fact]
        public void LaunchGameClient_PassesWhetherTheHelperRuns()
        {
            string dir = GameDir();
            // Overwriting is needed because GameDir has already written a three-byte
            // sro_client.exe.
            File.Copy(Stub("sro_client.py"), Path.Combine(dir, "sro_client.exe"), true);
            LauncherPrefs prefs = new LauncherPrefs { DpiGuardEnabled = false };
            string err;
            // A positive pid means the client started; otherwise err carries the reason.
            int pid = ClientLaunchService.LaunchGameClient(dir, prefs, out err);
            Assert.True(pid > 0, err);
            // The client is registered so Dispose ends it if a later assert fails.
            Process client = Process.GetProcessById(pid);
            procs.Add(client);
            int recorded;
            // Without AutoLaunchBot the last argument is 0.
            Assert.Equal("0 /22 0 0", StartedArgs(dir, "sro_client", out recorded));
            // The pid returned is the client's own process, as recorded by the client itself.
            Assert.Equal(pid, recorded);
            // The update refuses to run while the client is open.
            Assert.True(IntegrityAndPatchService.IsClientRunning());
            Assert.False(IntegrityAndPatchService.RunFullUpdate(dir, prefs, null, out err));
            client.Kill();
            client.WaitForExit(5000);
            // The old record is deleted so the next StartedArgs waits for the new launch instead
            // of reading this one.
            File.Delete(Path.Combine(dir, "sro_client.started.json"));

            // With AutoLaunchBot the helper is started first and the client's last argument becomes 1.
            File.Copy(Stub("sro_client.py"), Path.Combine(dir, "TorleTia.exe"));
            prefs.AutoLaunchBot = true;
            pid = ClientLaunchService.LaunchGameClient(dir, prefs, out err);
            Assert.True(pid > 0, err);
            procs.Add(Process.GetProcessById(pid));
            StartedArgs(dir, "TorleTia", out recorded);
            // The helper's recorded pid is registered so Dispose ends it too.
            procs.Add(Process.GetProcessById(recorded));
            Assert.Equal("0 /22 0 1", StartedArgs(dir, "sro_client", out recorded));
        }
    }
}
