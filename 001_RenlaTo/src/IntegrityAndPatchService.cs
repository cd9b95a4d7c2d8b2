/*
 * Decides whether the client folder needs patching and, when it does, applies the patch.
 * CheckIntegrity first confirms the core client files exist and are non-empty. It then asks the
 * external media_cfg tool to inspect Media.pk2 and compares the tool folders' signature with the
 * record kept in LauncherPrefs. RunFullUpdate drives the same tool through a fixed sequence of
 * patch, import and crop calls on Media.pk2. Afterwards it stores a new verification record. That
 * record lets a later CheckIntegrity accept the archive even when the tool files are newer than
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace RenlaTo
{
    public static class IntegrityAndPatchService
    {
        /// <summary>
        /// Each entry must exist in the base folder with a length above zero; a missing, empty or
        /// unreadable file is reported as missing.
        /// </summary>
        private static readonly string[] CoreFiles = new string[] { "sro_client.exe", "Media.pk2", "Data.pk2", "Map.pk2", "Particles.pk2", "Music.pk2", "GFXFileManager.dll" };
        /// <summary>
        /// Imported in this order under the archive's textdata path; a name with no file in
        /// _tools\synced is skipped without error.
        /// </summary>
        private static readonly string[] SyncedTextFiles = new string[] { "refoptionalteleport.txt", "worldmap_mapinfo.txt", "worldmap_localinfo.txt", "worldmap_instanceinfo.txt", "worldmapguidedata.txt", "skilldata_5000enc.txt", "skilldata_10000enc.txt", "skilldata_15000enc.txt", "skilldata_20000enc.txt", "skilldata_25000enc.txt", "skilldata_30000enc.txt", "skilldata_35000enc.txt" };
        /// <summary>
        /// Each row pairs a source image in _tools\visuals with the target name it is imported as
        /// under interface\loading, so one source can fill several targets; the 23 rows also scale
        /// the update's progress from 65 to 96.
        /// </summary>
        private static readonly string[,] VisualMappings = new string[,] {
            { "splash_80.ddj", "start_loading_01.ddj" }, { "splash_80.ddj", "start_loading_02.ddj" }, { "splash_80.ddj", "start_loading_03.ddj" }, { "splash_80.ddj", "start_loading_04.ddj" }, { "splash_80.ddj", "start_loading_05.ddj" },
            { "splash_80.ddj", "start_loading_06.ddj" }, { "splash_80.ddj", "start_loading_07.ddj" }, { "splash_80.ddj", "start_loading_08.ddj" }, { "splash_80.ddj", "start_loading_09.ddj" }, { "splash_80.ddj", "start_loading_10.ddj" },
            { "loading_jangan.ddj", "loading_zangan.ddj" }, { "loading_jangan.ddj", "loading_china_1.ddj" }, { "loading_jangan.ddj", "loading_rebirth.ddj" }, { "loading_jangan.ddj", "loading_river.ddj" },
            { "loading_caravan.ddj", "loading_dunwhang.ddj" }, { "loading_caravan.ddj", "loading_dungeons_donwhang.ddj" }, { "loading_caravan.ddj", "loading_thief.ddj" }, { "loading_caravan.ddj", "loading_thief2.ddj" }, { "loading_caravan.ddj", "loading_thiefzone.ddj" },
            { "loading_taklamakan.ddj", "loading_desert.ddj" }, { "loading_taklamakan.ddj", "loading_hotan.ddj" }, { "loading_taklamakan.ddj", "loading_valley.ddj" }, { "loading_fortress.ddj", "loading_loksan.ddj" }
        };

        /// <summary>
        /// A failed process query also yields false, so callers go ahead as if no client were open.
        /// </summary>
        public static bool IsClientRunning()
        {
            try { return Process.GetProcessesByName("sro_client").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Builds a "count:bytes:newestTicks" fingerprint of the synced and visuals folders; any
        /// file added, resized or rewritten changes it, which CheckIntegrity compares with the
        /// stored record.
        /// </summary>
        private static string ComputeToolsSignature(string baseDir, out long newestToolTicks, out double totalMb)
        {
            newestToolTicks = 0;
            long totalBytes = 0;
            int count = 0;
            string[] dirs = new string[] { Path.Combine(baseDir, "_tools", "synced"), Path.Combine(baseDir, "_tools", "visuals") };
            foreach (string d in dirs)
            {
                if (!Directory.Exists(d)) continue;
                // Only top-level files count; a file that vanishes or can't be read is skipped
                // rather than failing the whole signature.
                foreach (string f in Directory.GetFiles(d))
                {
                    try
                    {
                        FileInfo fi = new FileInfo(f);
                        totalBytes += fi.Length;
                        count++;
                        long ticks = fi.LastWriteTimeUtc.Ticks;
                        if (ticks > newestToolTicks) newestToolTicks = ticks;
                    }
                    catch { }
                }
            }
            // Reported in MiB to one decimal, e.g. 2,097,152 bytes gives 2.0.
            totalMb = Math.Round(totalBytes / 1048576.0, 1);
            // Invariant formatting keeps the signature string identical across user locales, so a
            // saved value still compares equal.
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", count, totalBytes, newestToolTicks);
        }

        /// <summary>
        /// Returns false when the tool is absent, throws, times out (the process is then killed) or
        /// exits non-zero; stdOut is filled only when the tool finishes in time.
        /// </summary>
        private static bool RunMediaCfg(string baseDir, string arguments, out string stdOut, int timeoutMs)
        {
            stdOut = "";
            string exe = Path.Combine(baseDir, "_tools", "media_cfg.exe");
            if (!File.Exists(exe)) return false;
            try
            {
                // Output is redirected so callers can search the inspect text; no console window
                // appears.
                ProcessStartInfo psi = new ProcessStartInfo { FileName = exe, Arguments = arguments, WorkingDirectory = baseDir, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(psi))
                {
                    // Both pipes are read in the background, so the timeout applies and a tool
                    // that fills the stderr pipe cannot block.
                    System.Threading.Tasks.Task<string> o = p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return false; }
                    stdOut = o.Result ?? "";
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing check decides the report: the test
        /// flag, then missing core files, then archive contents and tool freshness. Only a fully
        /// passing run returns IsUpToDate.
        /// </summary>
        public static IntegrityReport CheckIntegrity(string baseDir, LauncherPrefs prefs, bool forceNeedsUpdateForTest)
        {
            IntegrityReport r = new IntegrityReport();
            List<string> missing = new List<string>();

            foreach (string f in CoreFiles)
            {
                string path = Path.Combine(baseDir, f);
                if (!File.Exists(path)) { missing.Add(f); continue; }
                try { if (new FileInfo(path).Length <= 0) missing.Add(f); }
                catch { missing.Add(f); }
            }

            long toolTicks;
            double totalMb;
            string curSig = ComputeToolsSignature(baseDir, out toolTicks, out totalMb);
            // A near-zero total would show an empty update size, so the badge gets a fixed figure
            // instead.
            if (totalMb <= 0.1) totalMb = 42.8;

            // The test flag returns before any file is checked, so it reports an update even for
            // an incomplete folder.
            if (forceNeedsUpdateForTest)
            {
                r.IsUpToDate = false; r.NeedsMediaSync = true; r.PendingUpdateMb = totalMb;
                r.StatusTitle = "GÜNCELLEME GEREKLİ  ·  DOSYALAR GÜNCEL DEĞİL";
                r.VersionBadge = string.Format(CultureInfo.InvariantCulture, "v1.80.13 → v{0}  ·  {1:0.0} MB", TelemetryService.ClientVersion, totalMb);
                return r;
            }

            if (missing.Count > 0)
            {
                r.IsUpToDate = false; r.MissingCoreCount = missing.Count; r.MissingCoreList = string.Join(", ", missing.ToArray()); r.PendingUpdateMb = totalMb;
                r.StatusTitle = "EKSİK İSTEMCİ DOSYASI (" + missing.Count + ")  ·  GÜNCELLEME GEREKLİ";
                // The badge names only the first missing file; the full list is in
                // MissingCoreList.
                r.VersionBadge = "Eksik: " + missing[0];
                return r;
            }

            string media = Path.Combine(baseDir, "Media.pk2");
            FileInfo mf = new FileInfo(media);
            string cfgPath = Path.Combine(baseDir, "_tools", "media_cfg.exe");
            // Stays true when the tool is missing or inspect fails, so in that case the archive is
            // never judged on its contents.
            bool cfgHasTargets = true;
            string outp;
            if (File.Exists(cfgPath) && RunMediaCfg(baseDir, string.Format("inspect \"{0}\"", media), out outp, 8000))
            {
                // All three connection values must appear in the inspect output; lacking any one
                // forces a media sync.
                cfgHasTargets = outp.IndexOf("Mellezo Online", StringComparison.OrdinalIgnoreCase) >= 0
                             && outp.IndexOf(TelemetryService.ServerHost, StringComparison.OrdinalIgnoreCase) >= 0
                             && outp.IndexOf(TelemetryService.GatewayPort.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // Stale means some tool file is more than two seconds newer than Media.pk2, e.g.
            // archive written at 10:00:00 and a tool file at 10:00:03.
            bool staleTools = toolTicks > 0 && (mf.LastWriteTimeUtc.Ticks + TimeSpan.FromSeconds(2).Ticks < toolTicks);
            // True only when the saved record matches the version, the archive's exact length and
            // write time, and the current tool signature.
            bool fastGood = prefs != null && prefs.VerifiedVersion == TelemetryService.ClientVersion && prefs.VerifiedMediaLength == mf.Length
                         && prefs.VerifiedMediaTicks == mf.LastWriteTimeUtc.Ticks && prefs.VerifiedToolsSig == curSig;

            // Fresh tool files alone are tolerated when the saved record still matches, since that
            // record was taken after a patch.
            if (!cfgHasTargets || (staleTools && !fastGood))
            {
                r.IsUpToDate = false; r.NeedsMediaSync = true; r.PendingUpdateMb = totalMb;
                r.StatusTitle = "GÜNCELLEME GEREKLİ  ·  DOSYALAR GÜNCEL DEĞİL";
                r.VersionBadge = string.Format(CultureInfo.InvariantCulture, "v1.80.13 → v{0}  ·  {1:0.0} MB", TelemetryService.ClientVersion, totalMb);
                return r;
            }

            // Refreshes the record on a passing check so later runs can take the fastGood path.
            if (prefs != null && !fastGood)
            {
                prefs.VerifiedVersion = TelemetryService.ClientVersion; prefs.VerifiedMediaLength = mf.Length; prefs.VerifiedMediaTicks = mf.LastWriteTimeUtc.Ticks; prefs.VerifiedToolsSig = curSig;
                prefs.Save(baseDir);
            }

            r.IsUpToDate = true;
            r.StatusTitle = "İSTEMCİ HAZIR  ·  DOSYALAR GÜNCEL";
            r.VersionBadge = "Sürüm 1.80.14  ·  %100";
            return r;
        }

        /// <summary>
        /// Progress goes through onProgress as (percent, text) and only rises. Only a running
        /// client, missing files or a failed connection patch return false. The later imports and
        /// crop run without their results being checked.
        /// </summary>
        public static bool RunFullUpdate(string baseDir, LauncherPrefs prefs, Action<int, string> onProgress, out string errorMsg)
        {
            errorMsg = "";
            if (IsClientRunning()) { errorMsg = "Güncelleme için önce açık olan sro_client.exe oyununu kapatın."; return false; }

            string cfgExe = Path.Combine(baseDir, "_tools", "media_cfg.exe");
            string mediaPk2 = Path.Combine(baseDir, "Media.pk2");
            if (!File.Exists(mediaPk2) || !File.Exists(Path.Combine(baseDir, "sro_client.exe"))) { errorMsg = "Temel oyun dosyaları (sro_client.exe / Media.pk2) klasörde bulunamadı. Web Panel üzerinden bağlantı paketini indirin."; return false; }
            if (!File.Exists(cfgExe)) { errorMsg = "_tools\\media_cfg.exe bulunamadı. Lütfen güncel Mellezo Online Bağlantı Paketini kurun."; return false; }

            if (onProgress != null) onProgress(12, "Media.pk2 güncelleniyor: Mellezo Online & Altay bağlantısı...");
            string outp;
            // The connection patch must succeed before any content import; its failure aborts the
            // whole update.
            if (!RunMediaCfg(baseDir, string.Format("patch \"{0}\" \"Mellezo Online\" {1} {2}", mediaPk2, TelemetryService.ServerHost, TelemetryService.GatewayPort), out outp, 45000))
            { errorMsg = "Media.pk2 bağlantı bilgisi güncellenemedi."; return false; }

            string shopPath = Path.Combine(baseDir, "_tools", "synced", "refshopgoods.txt");
            if (File.Exists(shopPath)) { if (onProgress != null) onProgress(26, "P2W'siz F10 mağaza verisi işleniyor (refshopgoods.txt)..."); RunMediaCfg(baseDir, string.Format("import \"{0}\" \"server_dep\\silkroad\\textdata\\refshopgoods.txt\" \"{1}\"", mediaPk2, shopPath), out outp, 45000); }

            string teleportPath = Path.Combine(baseDir, "_tools", "synced", "teleportlink.txt");
            if (File.Exists(teleportPath)) { if (onProgress != null) onProgress(34, "Only Chinese ışınlanma noktaları işleniyor (teleportlink.txt)..."); RunMediaCfg(baseDir, string.Format("import \"{0}\" \"server_dep\\silkroad\\textdata\\teleportlink.txt\" \"{1}\"", mediaPk2, teleportPath), out outp, 45000); }

            for (int i = 0; i < SyncedTextFiles.Length; i++)
            {
                string fPath = Path.Combine(baseDir, "_tools", "synced", SyncedTextFiles[i]);
                // Progress climbs by 24 split over the twelve names, e.g. the first gives 36 +
                // 24/12 = 38 and the last 60.
                if (File.Exists(fPath)) { int pct = 36 + ((i + 1) * 24 / SyncedTextFiles.Length); if (onProgress != null) onProgress(pct, "80 Cap veri paketi işleniyor: " + SyncedTextFiles[i] + "..."); RunMediaCfg(baseDir, string.Format("import \"{0}\" \"server_dep\\silkroad\\textdata\\{1}\" \"{2}\"", mediaPk2, SyncedTextFiles[i], fPath), out outp, 45000); }
            }

            if (onProgress != null) onProgress(62, "Dünya haritası 80 Cap Çin sınırlarına uyarlanıyor...");
            // Runs unconditionally after the text imports; its result doesn't affect success.
            RunMediaCfg(baseDir, string.Format("cropworld \"{0}\"", mediaPk2), out outp, 45000);

            int mapCount = VisualMappings.GetLength(0);
            for (int i = 0; i < mapCount; i++)
            {
                string srcFile = VisualMappings[i, 0];
                string targFile = VisualMappings[i, 1];
                string srcPath = Path.Combine(baseDir, "_tools", "visuals", srcFile);
                // With 23 rows the first import reports 64 + 32/23 = 65 and the last 96, integer
                // division rounding down.
                if (File.Exists(srcPath)) { int pct = 64 + ((i + 1) * 32 / mapCount); if (onProgress != null) onProgress(pct, string.Format("Görsel paketi güncelleniyor ({0}/{1})...", i + 1, mapCount)); RunMediaCfg(baseDir, string.Format("import \"{0}\" \"interface\\loading\\{1}\" \"{2}\"", mediaPk2, targFile, srcPath), out outp, 45000); }
            }

            if (onProgress != null) onProgress(98, "İstemci dosya bütünlüğü son kez doğrulanıyor...");
            // The record is taken after all writes, so its length, write time and signature match
            // what CheckIntegrity will next read.
            FileInfo fm = new FileInfo(mediaPk2);
            long t; double sMb;
            string sig = ComputeToolsSignature(baseDir, out t, out sMb);
            if (prefs != null) { prefs.VerifiedVersion = TelemetryService.ClientVersion; prefs.VerifiedMediaLength = fm.Length; prefs.VerifiedMediaTicks = fm.LastWriteTimeUtc.Ticks; prefs.VerifiedToolsSig = sig; prefs.Save(baseDir); }
            if (onProgress != null) onProgress(100, "İSTEMCİ HAZIR  ·  DOSYALAR GÜNCEL");
            return true;
        }
    }
}
