/*
 * Reads a game client's Media.pk2 archive in two ways: ReadClientServerInfo pulls the gateway
 * port, client version and division hosts from the root folder, and LoadUniversalDatabaseFromPk2
 * walks server_dep/silkroad/textdata to fill a GameDatabase with levels, regions, items, skills,
 * monsters and quests. Both build the same cipher with CreatePk2Blowfish and then use ListDir and
 * ReadFileBytes on one open FileStream. Table files are tab-separated text; DecodeSroText turns
 * their bytes into a string, and ParseTextNameTable builds a code-to-display-name map before any
 * table that looks names up is parsed. A good result is written by TrySaveCache to a binary file
 * stamped with the archive's length and last-write time. On the next run TryLoadCache reads that
 * file back in exactly the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TorleTia.Core
{
    /// <summary>
    /// Okur: Media.pk2 server_dep/silkroad/ → textdata + server ip → universal DB
    /// </summary>
    public static class MediaPk2Reader
    {
        /// <summary>
        /// Written first in the cache file and checked first on load, so a file that does not start
        /// with it is treated as having no cache.
        /// </summary>
        private const int CacheMagic = 0x53524339;
        /// <summary>
        /// Region ids always counted as safe towns, whatever their zone name; IsKnownSafeTownName
        /// checks this set before it compares names.
        /// </summary>
        private static readonly HashSet<ushort> OfficialSafeTownRegionIds = new HashSet<ushort>(new ushort[] {
            24999, 25000, 25001, 25255, 25256, 25257, 26264, 26265, 26520, 26521,
            23431, 23432, 23686, 23687, 23688, 23943, 24199,
            27243, 27244, 27499, 27500, 26445, 26446, 26447, 26448, 26701, 26702,
            26703, 26704, 26957, 26958, 26959, 26960, 26961, 27213, 27214, 27215,
            27216, 27217, 27469, 27470, 27471, 27472, 27473,
            22830, 22831, 22832, 22833, 23085, 23086, 23087, 23088, 23089,
            23341, 23342, 23343, 23344, 23345, 23346, 23347,
            23598, 23599, 23600, 23601, 23602, 23603, 23854, 23855, 23856, 23857,
            24110, 24111, 24112, 24113, 24367, 24368, 24369, 24623, 24624, 24625, 24758 });

        /// <summary>
        /// Builds the cipher used for directory blocks. A null or empty key falls back to the
        /// default key string, and the ASCII bytes of the key are XORed with the blow table,
        /// cycling through its ten bytes, before Initialize.
        /// </summary>
        public static SilkroadBlowfish CreatePk2Blowfish(string keyStr = "169841")
        {
            if (string.IsNullOrEmpty(keyStr)) keyStr = "169841";
            byte[] blow = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] keyRaw = Encoding.ASCII.GetBytes(keyStr);
            byte[] key = new byte[keyRaw.Length];
            for (int i = 0; i < keyRaw.Length; i++)
                key[i] = (byte)(keyRaw[i] ^ blow[i % blow.Length]);
            var bf = new SilkroadBlowfish();
            bf.Initialize(key);
            return bf;
        }

        /// <summary>
        /// Reads one directory block of 2560 bytes (20 entries of 128 bytes), decrypts it in place,
        /// and returns null if the offset is zero or negative, if the block would run past the end
        /// of the file, or if the read comes up short.
        /// </summary>
        private static byte[] ReadBlock(FileStream fs, SilkroadBlowfish bf, long off)
        {
            if (off <= 0 || off + 2560 > fs.Length) return null;
            fs.Seek(off, SeekOrigin.Begin);
            var raw = new byte[2560];
            if (fs.Read(raw, 0, 2560) != 2560) return null;
            bf.DecryptInPlace(raw, 0, 2560);
            return raw;
        }

        /// <summary>
        /// One directory entry. Callers treat Type 1 as a folder and Type 2 as a file, and Position
        /// is either the folder's first block or the file's data offset. Because this is a struct,
        /// FirstOrDefault on a missing name gives a zeroed entry, which is why callers test Size
        /// &gt; 0 or Position == 0.
        /// </summary>
        internal struct Pk2Entry
        {
            public byte Type;
            public string Name;
            public long Position;
            public uint Size;
        }

        /// <summary>
        /// Lists a folder by following its chain of blocks. Each block holds 20 entries, and the
        /// next block's offset is taken from the last non-empty entry that has a non-zero link
        /// field. The guard caps the walk at 4096 blocks so that a chain pointing back on itself
        /// cannot loop forever.
        /// </summary>
        internal static List<Pk2Entry> ListDir(FileStream fs, SilkroadBlowfish bf, long dirOff)
        {
            var list = new List<Pk2Entry>();
            long cur = dirOff;
            int guard = 0;
            while (cur != 0 && guard++ < 4096)
            {
                var dec = ReadBlock(fs, bf, cur);
                if (dec == null) break;
                long next = 0;
                // Entry layout inside the 128-byte slot: type byte at 0, a NUL-terminated ASCII
                // name of up to 81 bytes from 1, a 64-bit position at 106, a 32-bit size at 114
                // and a 64-bit next-block link at 118.
                for (int e = 0; e < 20; e++)
                {
                    int o = e * 128;
                    byte type = dec[o];
                    // Slots with type 0 are skipped before their link field is read, so they can
                    // never end or extend the chain.
                    if (type == 0) continue;
                    int nameLen = 0;
                    while (nameLen < 81 && dec[o + 1 + nameLen] != 0) nameLen++;
                    var name = Encoding.ASCII.GetString(dec, o + 1, nameLen);
                    long pos = BitConverter.ToInt64(dec, o + 106);
                    uint size = BitConverter.ToUInt32(dec, o + 114);
                    long nextChain = BitConverter.ToInt64(dec, o + 118);
                    // A later entry's link replaces an earlier one, so when several slots carry a
                    // link the last one decides where the walk goes; if none do, next stays 0 and
                    // the loop ends.
                    if (nextChain != 0) next = nextChain;
                    // Self and parent entries are dropped, but their link fields have already been
                    // taken into account above.
                    if (name == "." || name == "..") continue;
                    list.Add(new Pk2Entry { Type = type, Name = name, Position = pos, Size = size });
                }
                cur = next;
            }
            return list;
        }

        /// <summary>
        /// Returns an empty array for a zero size, a non-positive position or data running past the
        /// end of the file. Otherwise it reads in a loop, because Read may return fewer bytes than
        /// asked. If the stream ends early, the buffer is still returned at full length with zero
        /// bytes at the tail.
        /// </summary>
        internal static byte[] ReadFileBytes(FileStream fs, Pk2Entry e)
        {
            if (e.Size == 0 || e.Position <= 0 || e.Position + e.Size > fs.Length)
                return new byte[0];
            fs.Seek(e.Position, SeekOrigin.Begin);
            var buf = new byte[e.Size];
            int total = 0;
            while (total < buf.Length)
            {
                int n = fs.Read(buf, total, buf.Length - total);
                if (n <= 0) break;
                total += n;
            }
            return buf;
        }

        /// <summary>
        /// Picks the text encoding from a byte-order mark: FF FE means UTF-16 little-endian and EF
        /// BB BF means UTF-8, and the mark is left out of the string in both cases. Data with no
        /// mark is read as UTF-8; null or empty input gives "".
        /// </summary>
        private static string DecodeSroText(byte[] raw)
        {
            if (raw == null || raw.Length == 0) return "";
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                return Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                return Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
            return Encoding.UTF8.GetString(raw);
        }

        /// <summary>
        /// Fills each field only when its file is found and parses cleanly, so a missing directory,
        /// missing archive or bad file leaves the defaults from new ClientServerInfo. LoadedFromPk2
        /// becomes true only if the whole block runs without an exception.
        /// </summary>
        public static ClientServerInfo ReadClientServerInfo(string clientDir, string pk2Key = "169841")
        {
            var info = new ClientServerInfo();
            if (string.IsNullOrWhiteSpace(clientDir)) return info;
            string pk2Path = Path.Combine(clientDir, "Media.pk2");
            if (!File.Exists(pk2Path)) return info;

            try
            {
                var bf = CreatePk2Blowfish(pk2Key);
                using (var fs = new FileStream(pk2Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The root folder's first block is at offset 256, and all three files below
                    // are looked up in the root only.
                    var entries = ListDir(fs, bf, 256);

                    var gp = entries.FirstOrDefault(x => x.Type == 2 && x.Name.Equals("gateport.txt", StringComparison.OrdinalIgnoreCase));
                    if (gp.Size > 0)
                    {
                        // The port file is plain ASCII; NULs, spaces and line breaks are trimmed,
                        // and only values from 1 to 65535 are accepted.
                        var gpTxt = Encoding.ASCII.GetString(ReadFileBytes(fs, gp)).Trim('\0', ' ', '\r', '\n');
                        int gport;
                        if (int.TryParse(gpTxt, out gport) && gport > 0 && gport < 65536)
                            info.GatewayPort = gport;
                    }

                    var svT = entries.FirstOrDefault(x => x.Type == 2 && x.Name.Equals("SV.T", StringComparison.OrdinalIgnoreCase));
                    // SV.T starts with a 32-bit length, followed by data encrypted with a separate
                    // cipher keyed by the ASCII bytes of "SILKROAD". It needs at least 12 bytes:
                    // the length plus one 8-byte block.
                    if (svT.Size >= 12)
                    {
                        var svB = ReadFileBytes(fs, svT);
                        uint svLen = BitConverter.ToUInt32(svB, 0);
                        // Rounds the stated length up to whole 8-byte blocks, with at least one
                        // block, but never more than the file holds after the length field. For
                        // example, svLen 5 gives 8, and svLen 10 gives 16 provided at least 16
                        // bytes follow.
                        int svNeed = Math.Min(svB.Length - 4, Math.Max(8, (int)(svLen + 7u) / 8 * 8));
                        if (svNeed >= 8 && 4 + svNeed <= svB.Length)
                        {
                            var block = new byte[svNeed];
                            Buffer.BlockCopy(svB, 4, block, 0, svNeed);
                            var svBf = new SilkroadBlowfish();
                            svBf.Initialize(Encoding.ASCII.GetBytes("SILKROAD"));
                            // Only a whole number of 8-byte blocks is decrypted, because svNeed
                            // can end part-way through a block when it is capped by the file size.
                            svBf.DecryptInPlace(block, 0, block.Length / 8 * 8);
                            // The version text is cut to the stated length; it counts only if it
                            // parses as a non-zero unsigned number.
                            var vtxt = Encoding.ASCII.GetString(block, 0, Math.Min((int)svLen, block.Length)).Trim('\0', ' ', '\r', '\n');
                            uint v;
                            if (uint.TryParse(vtxt, out v) && v > 0) info.ClientVersion = v;
                        }
                    }

                    // Layout: one locale byte and a division count byte. Each division has an
                    // Int32 name length, the name, an optional zero byte, then a host count byte.
                    // Each host has an Int32 length, the host text and an optional zero byte.
                    var divEntry = entries.FirstOrDefault(x => x.Type == 2 && x.Name.Equals("divisioninfo.txt", StringComparison.OrdinalIgnoreCase));
                    if (divEntry.Size >= 8)
                    {
                        var d = ReadFileBytes(fs, divEntry);
                        int p = 0;
                        info.Locale = d[p++];
                        byte count = d[p++];
                        for (int i = 0; i < count && p + 4 <= d.Length; i++)
                        {
                            int nameLen = BitConverter.ToInt32(d, p); p += 4;
                            // A negative length or one running past the data ends parsing, and
                            // divisions read so far are kept.
                            if (nameLen < 0 || p + nameLen > d.Length) break;
                            string name = Encoding.ASCII.GetString(d, p, nameLen).Trim('\0');
                            p += nameLen;
                            // Skips a single trailing zero byte after the name when one is
                            // present, so names stored with or without a terminator both line up
                            // with the next field.
                            if (p < d.Length && d[p] == 0) p++;
                            if (p >= d.Length) break;
                            byte hostCount = d[p++];
                            var div = new DivisionEntry { Name = name };
                            for (int h = 0; h < hostCount && p + 4 <= d.Length; h++)
                            {
                                int hostLen = BitConverter.ToInt32(d, p); p += 4;
                                if (hostLen < 0 || p + hostLen > d.Length) break;
                                string host = Encoding.ASCII.GetString(d, p, hostLen).Trim('\0');
                                p += hostLen;
                                if (p < d.Length && d[p] == 0) p++;
                                if (!string.IsNullOrWhiteSpace(host)) div.Hosts.Add(host);
                            }
                            // A division is kept if it has either a name or at least one non-blank
                            // host; blank hosts were already dropped.
                            if (!string.IsNullOrWhiteSpace(div.Name) || div.Hosts.Count > 0)
                                info.Divisions.Add(div);
                        }
                        if (info.Divisions.Count > 0)
                        {
                            info.PrimaryDivision = info.Divisions[0].Name;
                            string chosen = info.Divisions[0].Hosts.FirstOrDefault(h => h != "127.0.0.1" && !h.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                            if (!string.IsNullOrEmpty(chosen)) info.PrimaryHost = chosen;
                            else if (info.Divisions[0].Hosts.Count > 0) info.PrimaryHost = info.Divisions[0].Hosts[0];
                        }
                    }

                    info.LoadedFromPk2 = true;
                }
            }
            catch { /* boş info döner */ }
            return info;
        }

        /// <summary>
        /// Tries the cache first and returns true as soon as a valid cache has been loaded.
        /// Otherwise it parses the textdata tables into db. It returns true only if enough items
        /// and skills were loaded, and only then is the cache rewritten. Early failures return
        /// false; db may already hold partial data by that point.
        /// </summary>
        public static bool LoadUniversalDatabaseFromPk2(string clientDir, GameDatabase db,
            string pk2Key = "169841", string cacheDir = null)
        {
            if (string.IsNullOrWhiteSpace(clientDir) || db == null) return false;
            string pk2Path = Path.Combine(clientDir, "Media.pk2");
            if (!File.Exists(pk2Path)) return false;

            var pk2Info = new FileInfo(pk2Path);
            long pk2Len = pk2Info.Length;
            long pk2Ticks = pk2Info.LastWriteTimeUtc.Ticks;
            // The cache file goes into cacheDir when one is given, otherwise next to the archive.
            string cacheFile = Path.Combine(string.IsNullOrWhiteSpace(cacheDir) ? clientDir : cacheDir,
                "_torletia_pk2_cache.bin");

            // The cache is used only when its stored length and last-write ticks match the archive
            // now on disk, so any change to the archive's size or write time forces a full parse.
            if (TryLoadCache(cacheFile, pk2Len, pk2Ticks, db))
                return true;

            try
            {
                var bf = CreatePk2Blowfish(pk2Key);
                using (var fs = new FileStream(pk2Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Walks root, then server_dep, then silkroad, then textdata. A missing folder
                    // shows up as a default entry with Position 0 and stops the load.
                    var root = ListDir(fs, bf, 256);
                    var srvDep = root.FirstOrDefault(x => x.Type == 1 && x.Name.Equals("server_dep", StringComparison.OrdinalIgnoreCase));
                    if (srvDep.Position == 0) return false;
                    var serverDepEntries = ListDir(fs, bf, srvDep.Position);
                    var silkroadDir = serverDepEntries.FirstOrDefault(x => x.Type == 1 && x.Name.Equals("silkroad", StringComparison.OrdinalIgnoreCase));
                    if (silkroadDir.Position == 0) return false;
                    var silkroadEntries = ListDir(fs, bf, silkroadDir.Position);
                    var textdata = silkroadEntries.FirstOrDefault(x => x.Type == 1 && x.Name.Equals("textdata", StringComparison.OrdinalIgnoreCase));
                    if (textdata.Position == 0) return false;
                    var files = ListDir(fs, bf, textdata.Position);
                    // The lookup is case-insensitive; if the same file name appears twice, the
                    // first entry is kept.
                    var byName = new Dictionary<string, Pk2Entry>(StringComparer.OrdinalIgnoreCase);
                    foreach (var f in files)
                        if (f.Type == 2 && !byName.ContainsKey(f.Name)) byName[f.Name] = f;

                    var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // The name map must be filled before the item, skill, monster and quest
                    // tables, which look up display names in it. A key found in a later file
                    // replaces the value from an earlier one.
                    foreach (var tn in new[] { "textdata_object.txt", "textdata_equip&skill.txt", "textquest_queststring.txt" })
                    {
                        Pk2Entry nf;
                        if (byName.TryGetValue(tn, out nf))
                            ParseTextNameTable(DecodeSroText(ReadFileBytes(fs, nf)), names);
                    }

                    Pk2Entry lv;
                    if (byName.TryGetValue("leveldata.txt", out lv))
                    {
                        // Index 0 is seeded with fixed values so that list index equals level;
                        // rows outside 1 to 200 are ignored.
                        var exp = new List<ulong> { 100UL };
                        var mas = new List<uint> { 0u };
                        foreach (var line in DecodeSroText(ReadFileBytes(fs, lv)).Split('\n'))
                        {
                            var t = line.Trim();
                            if (t.Length == 0 || t.StartsWith("//")) continue;
                            var c = t.Split('\t');
                            if (c.Length < 2) continue;
                            int lvl;
                            ulong ex;
                            uint sp = 0;
                            // Rows whose first two columns do not parse are skipped. A missing or
                            // bad SP column leaves sp at 0, since TryParse writes 0 on failure.
                            if (!int.TryParse(c[0], out lvl) || !ulong.TryParse(c[1], out ex)) continue;
                            if (lvl < 1 || lvl > 200) continue;
                            if (c.Length > 2) uint.TryParse(c[2], out sp);
                            while (exp.Count <= lvl) exp.Add(ex);
                            // The fill loop above copies this row's value into any skipped levels
                            // as well. For example, with only index 0 present, a row for level 3
                            // with 500 sets levels 1, 2 and 3 to 500; a later row for level 2 then
                            // overwrites index 2.
                            exp[lvl] = ex;
                            while (mas.Count <= lvl) mas.Add(sp);
                            mas[lvl] = sp;
                        }
                        // A table is applied only if it reached level 10 or higher (more than 10
                        // entries including index 0); otherwise db keeps its own.
                        if (exp.Count > 10) db.SetDynamicLevelExpTable(exp.ToArray());
                        if (mas.Count > 10) db.SetDynamicMasterySpTable(mas.ToArray());
                    }

                    Pk2Entry zoneEntry;
                    if (byName.TryGetValue("textzonename.txt", out zoneEntry))
                    {
                        foreach (var line in DecodeSroText(ReadFileBytes(fs, zoneEntry)).Split('\n'))
                        {
                            var t = line.Trim();
                            if (t.Length == 0 || t.StartsWith("//")) continue;
                            var c = t.Split('\t');
                            // Only rows whose first column is "1" and that have at least 9 columns
                            // are used, and column 1 must parse as a 16-bit region id.
                            if (c.Length < 9 || c[0] != "1") continue;
                            ushort rid;
                            if (!ushort.TryParse(c[1], out rid)) continue;
                            // The zone name comes from column 8, then column 12, then column 2,
                            // the same choice the name tables use.
                            string zoneName = PickLocalized(c, 8, 12, 2);
                            if (string.IsNullOrWhiteSpace(zoneName)) continue;
                            // X is the low byte of the id and Z the high byte; for example, id
                            // 4660 (0x1234) gives X 52 and Z 18. A region counts as battlefield
                            // unless its id or name is a known safe town, and a duplicate id
                            // overwrites the earlier row.
                            db.Regions[rid] = new RegionEntry
                            {
                                RegionId = rid,
                                X = (byte)(rid & 0xFF),
                                Z = (byte)(rid >> 8),
                                Continent = zoneName,
                                AreaName = zoneName,
                                IsBattleField = !IsKnownSafeTownName(zoneName, rid)
                            };
                        }
                    }

                    // Every itemdata_*.txt file in textdata is parsed, in directory order, and
                    // later rows for the same id go through AddOrUpdateItem again.
                    var itemFiles = files.Where(x => x.Type == 2 &&
                        x.Name.StartsWith("itemdata_", StringComparison.OrdinalIgnoreCase) &&
                        x.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var itemEntry in itemFiles)
                        ParseItemDataTxt(DecodeSroText(ReadFileBytes(fs, itemEntry)), names, db);

                    // Skill files are filtered the same way, except that names ending in enc.txt
                    // and the skilldata_virtual.txt file are left out.
                    var skillFiles = files.Where(x => x.Type == 2 &&
                        x.Name.StartsWith("skilldata_", StringComparison.OrdinalIgnoreCase) &&
                        x.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) &&
                        !x.Name.EndsWith("enc.txt", StringComparison.OrdinalIgnoreCase) &&
                        !x.Name.Equals("skilldata_virtual.txt", StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var skillEntry in skillFiles)
                        ParseSkillDataTxt(DecodeSroText(ReadFileBytes(fs, skillEntry)), names, db);

                    var charFiles = files.Where(x => x.Type == 2 &&
                        x.Name.StartsWith("characterdata_", StringComparison.OrdinalIgnoreCase) &&
                        x.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var charEntry in charFiles)
                        ParseCharacterDataTxt(DecodeSroText(ReadFileBytes(fs, charEntry)), names, db);

                    // Rows from the teleport building table are stored as monsters with fixed type
                    // values (see ParseTeleportBuildingTxt).
                    Pk2Entry tpEntry;
                    if (byName.TryGetValue("teleportbuilding.txt", out tpEntry))
                        ParseTeleportBuildingTxt(DecodeSroText(ReadFileBytes(fs, tpEntry)), names, db);

                    Pk2Entry questDat;
                    if (byName.TryGetValue("questdata.txt", out questDat))
                    {
                        foreach (var line in DecodeSroText(ReadFileBytes(fs, questDat)).Split('\n'))
                        {
                            var t = line.Trim();
                            if (t.Length == 0 || t.StartsWith("//")) continue;
                            var c = t.Split('\t');
                            // A quest's name is the display text for column 5 in the name map; if
                            // there is none, column 2 is used. A later row with the same id
                            // overwrites the earlier one.
                            if (c.Length < 6 || c[0] != "1") continue;
                            uint qid;
                            if (!uint.TryParse(c[1], out qid)) continue;
                            string qname;
                            if (!names.TryGetValue(c[5], out qname) || string.IsNullOrWhiteSpace(qname))
                                qname = c[2];
                            db.Quests[qid] = qname;
                        }
                    }

                    // The success test is a size check: more than 5000 items and more than 500
                    // skills. The same test is used when loading from the cache.
                    db.LoadedFromMediaPk2 = db.Items.Count > 5000 && db.Skills.Count > 500;
                    if (db.LoadedFromMediaPk2)
                    {
                        db.DetectCapAndDegree();
                        // The cache is written only after a successful parse and after
                        // DetectCapAndDegree, so a partial load never replaces an older valid
                        // cache.
                        TrySaveCache(cacheFile, pk2Len, pk2Ticks, db);
                    }
                    return db.LoadedFromMediaPk2;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps column 1 (the code) to a display name for rows marked "1" that have at least 9
        /// columns. Rows with a blank chosen name are skipped, and a repeated code keeps the last
        /// value.
        /// </summary>
        private static void ParseTextNameTable(string content, Dictionary<string, string> map)
        {
            foreach (var line in content.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length < 5 || t.StartsWith("//")) continue;
                var c = t.Split('\t');
                if (c.Length < 9 || c[0] != "1") continue;
                var key = c[1];
                if (string.IsNullOrEmpty(key)) continue;
                string display = PickLocalized(c, 8, 12, 2);
                if (!string.IsNullOrWhiteSpace(display)) map[key] = display;
            }
        }

        /// <summary>
        /// Returns the first column among engIdx, trIdx and fallbackIdx that exists, is not blank
        /// and is not "0", trimmed; otherwise "". For example, if cols[8] is "0" and cols[12] holds
        /// text, cols[12] is returned.
        /// </summary>
        private static string PickLocalized(string[] cols, int engIdx, int trIdx, int fallbackIdx)
        {
            if (cols.Length > engIdx && !string.IsNullOrWhiteSpace(cols[engIdx]) && cols[engIdx] != "0")
                return cols[engIdx].Trim();
            if (cols.Length > trIdx && !string.IsNullOrWhiteSpace(cols[trIdx]) && cols[trIdx] != "0")
                return cols[trIdx].Trim();
            if (cols.Length > fallbackIdx && !string.IsNullOrWhiteSpace(cols[fallbackIdx]) && cols[fallbackIdx] != "0")
                return cols[fallbackIdx].Trim();
            return "";
        }

        /// <summary>
        /// Accepts rows marked "1" with at least 65 columns, a numeric id in column 1 and a code in
        /// column 2. Numeric fields that do not parse become 0 through ParseInt.
        /// </summary>
        private static void ParseItemDataTxt(string content, Dictionary<string, string> names, GameDatabase db)
        {
            foreach (var line in content.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length < 20 || t.StartsWith("//")) continue;
                var c = t.Split('\t');
                if (c.Length < 65 || c[0] != "1") continue;
                uint id;
                if (!uint.TryParse(c[1], out id)) continue;
                var codeName = c[2];
                if (string.IsNullOrEmpty(codeName)) continue;
                // These casts keep only the low byte, so an out-of-range value wraps rather than
                // failing; for example, -1 becomes 255.
                byte cash = (byte)ParseInt(c[7]);
                byte type1 = (byte)ParseInt(c[9]);
                byte type2 = (byte)ParseInt(c[10]);
                byte type3 = (byte)ParseInt(c[11]);
                byte type4 = (byte)ParseInt(c[12]);
                byte rarity = (byte)ParseInt(c[15]);
                // The required level in column 33 is used only when column 32 is 1; otherwise it
                // is 0.
                int reqLvl = c.Length > 33 && ParseInt(c[32]) == 1 ? ParseInt(c[33]) : 0;
                var icon = c[54] == "xxx" ? "" : c[54];
                // A maximum stack of 0 or less, or an unparseable one, is raised to 1.
                int maxStack = Math.Max(1, ParseInt(c[57]));
                int itemClass = ParseInt(c[61]);
                uint maxDura = 0;
                // Durability is read only when type2 is 1: column 63 first, then column 64, parsed
                // with the invariant culture so a dot is always the decimal mark, and rounded. For
                // example, "120.6" gives 121.
                if (type2 == 1 && c.Length > 64)
                {
                    double dv;
                    if (double.TryParse(c[63], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out dv) && dv > 0)
                        maxDura = (uint)Math.Round(dv);
                    else if (double.TryParse(c[64], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out dv) && dv > 0)
                        maxDura = (uint)Math.Round(dv);
                }
                string display = "";
                // When the name is missing, TryGetValue sets display to null rather than leaving
                // "", so AddOrUpdateItem can receive null.
                if (c.Length > 5) names.TryGetValue(c[5], out display);
                db.AddOrUpdateItem(id, codeName, type1, type2, type3, type4, cash, rarity,
                    reqLvl, itemClass, maxStack, maxDura, display, icon);
            }
        }

        /// <summary>
        /// Accepts rows marked "1" with at least 65 columns, a numeric id and a code in column 3
        /// that starts with one of the listed prefixes; every other skill row is dropped.
        /// </summary>
        private static void ParseSkillDataTxt(string content, Dictionary<string, string> names, GameDatabase db)
        {
            foreach (var line in content.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length < 30 || t.StartsWith("//")) continue;
                var c = t.Split('\t');
                if (c.Length < 65 || c[0] != "1") continue;
                uint id;
                if (!uint.TryParse(c[1], out id)) continue;
                var code = c[3];
                if (string.IsNullOrEmpty(code)) continue;
                if (!code.StartsWith("SKILL_CH_", StringComparison.OrdinalIgnoreCase) &&
                    !code.StartsWith("SKILL_EU_", StringComparison.OrdinalIgnoreCase) &&
                    !code.StartsWith("SKILL_PUNCH", StringComparison.OrdinalIgnoreCase) &&
                    !code.StartsWith("SKILL_MALL_", StringComparison.OrdinalIgnoreCase) &&
                    !code.StartsWith("SKILL_ETC_", StringComparison.OrdinalIgnoreCase)) continue;

                int groupId = ParseInt(c[2]);
                var groupCode = c[5];
                int level = ParseInt(c[7]);
                int basicActivity = ParseInt(c[8]);
                int preparing = ParseInt(c[11]);
                int casting = ParseInt(c[12]);
                int dur = ParseInt(c[13]);
                // The total cast time passed on is the casting time plus the duration column; for
                // example, 300 and 700 give 1000.
                int totalCast = casting + dur;
                int reuse = ParseInt(c[14]);
                int range = ParseInt(c[21]);
                // A skill needs a target if any of columns 22, 23 or 29 holds a non-zero number.
                bool targetRequired = ParseInt(c[22]) != 0 || ParseInt(c[23]) != 0 || ParseInt(c[29]) != 0;
                int masteryId = ParseInt(c[34]);
                int reqMastery2 = ParseInt(c[35]);
                int reqMasteryLvl = ParseInt(c[36]);
                int reqMastery2Lvl = ParseInt(c[37]);
                int reqStr = ParseInt(c[38]);
                int reqInt = ParseInt(c[39]);
                uint reqSkill1 = 0;
                uint reqSkill2 = 0;
                uint reqSkill3 = 0;
                // An unparseable prerequisite id is left at 0, because TryParse writes 0 on
                // failure.
                uint.TryParse(c[40], out reqSkill1);
                uint.TryParse(c[41], out reqSkill2);
                uint.TryParse(c[42], out reqSkill3);
                int reqSkillLvl1 = ParseInt(c[43]);
                int reqSkillLvl2 = ParseInt(c[44]);
                int reqSkillLvl3 = ParseInt(c[45]);
                int reqSP = ParseInt(c[46]);
                byte reqRace = (byte)ParseInt(c[47]);
                byte reqWeapon1 = (byte)ParseInt(c[50]);
                byte reqWeapon2 = (byte)ParseInt(c[51]);
                int consumeHp = ParseInt(c[52]);
                int consumeMp = ParseInt(c[53]);
                // The flag is true when the code contains _GIGONGTA_, or when column 57 is
                // non-zero and the code contains GIGONGTA anywhere.
                bool gigongta = (ParseInt(c[57]) != 0 && code.IndexOf("GIGONGTA", StringComparison.OrdinalIgnoreCase) >= 0) || code.IndexOf("_GIGONGTA_", StringComparison.OrdinalIgnoreCase) >= 0;
                var icon = c[61] == "xxx" ? "" : c[61];
                string display = "";
                if (c.Length > 62) names.TryGetValue(c[62], out display);

                int durationMs = 0;
                bool requiresShield = false;
                byte reqShieldType4 = 0;
                byte reqReqiWeaponType4 = 0;
                // Scans the columns from 68 onward for two fixed marker values and reads the
                // columns that follow each one. Only the first match of the first marker is used,
                // while every match of the second marker is applied.
                for (int bi = 68; bi < c.Length; bi++)
                {
                    if (c[bi] == "1685418593" && bi + 1 < c.Length && durationMs == 0)
                    {
                        durationMs = ParseInt(c[bi + 1]);
                    }
                    else if (c[bi] == "1919250793" && bi + 2 < c.Length)
                    {
                        // Following the second marker, the first value selects the slot and the
                        // second value is a weapon type. Slot 4 sets the shield flag and, for a
                        // value from 1 to 255, reqShieldType4; slot 6 sets reqReqiWeaponType4 for a value from 1 to
                        // 255.
                        int idxVal = ParseInt(c[bi + 1]);
                        int weaponVal = ParseInt(c[bi + 2]);
                        if (idxVal == 4)
                        {
                            requiresShield = true;
                            if (weaponVal > 0 && weaponVal <= 255)
                                reqShieldType4 = (byte)weaponVal;
                        }
                        else if (idxVal == 6 && weaponVal > 0 && weaponVal <= 255)
                        {
                            reqReqiWeaponType4 = (byte)weaponVal;
                        }
                    }
                }
                // A skill is self-targeted when column 8 is non-zero and none of the target
                // columns are set.
                bool targetSelf = basicActivity != 0 && !targetRequired;

                // The order of the arguments must match AddOrUpdateSkill's parameters.
                // basicActivity is passed in two positions.
                db.AddOrUpdateSkill(id, groupCode, code, level, masteryId, reqMasteryLvl, reuse, totalCast,
                    durationMs, range, targetRequired, basicActivity, gigongta, targetSelf, display, icon, reqSP,
                    reqSkill1, reqSkillLvl1, groupId, basicActivity, preparing, casting, dur, reqMastery2,
                    reqMastery2Lvl, reqStr, reqInt, reqSkill2, reqSkillLvl2, reqSkill3, reqSkillLvl3,
                    reqRace, reqWeapon1, reqWeapon2, consumeHp, consumeMp, requiresShield, reqShieldType4, reqReqiWeaponType4);
            }
        }

        /// <summary>
        /// Accepts rows marked "1" with at least 60 columns, a numeric id and a code. It takes the
        /// type bytes from columns 10 to 12, rarity from 15, level from 57 and HP from 59; a failed
        /// parse gives 0.
        /// </summary>
        private static void ParseCharacterDataTxt(string content, Dictionary<string, string> names, GameDatabase db)
        {
            foreach (var line in content.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length < 20 || t.StartsWith("//")) continue;
                var c = t.Split('\t');
                if (c.Length < 60 || c[0] != "1") continue;
                uint id;
                if (!uint.TryParse(c[1], out id)) continue;
                var codeName = c[2];
                if (string.IsNullOrEmpty(codeName)) continue;
                byte type2 = (byte)ParseInt(c[10]);
                byte type3 = (byte)ParseInt(c[11]);
                byte type4 = (byte)ParseInt(c[12]);
                byte rarity = (byte)ParseInt(c[15]);
                int level = ParseInt(c[57]);
                uint hp = ParseUInt(c[59]);
                string display = "";
                if (c.Length > 5) names.TryGetValue(c[5], out display);
                db.AddOrUpdateMob(id, codeName, type2, type3, type4, rarity, level, hp, display);
            }
        }

        /// <summary>
        /// Accepts rows marked "1" with at least 13 columns, a numeric id and a code, and stores
        /// them through AddOrUpdateMob with type2 and type3 set to 2 and every other number set to
        /// 0.
        /// </summary>
        private static void ParseTeleportBuildingTxt(string content, Dictionary<string, string> names, GameDatabase db)
        {
            foreach (var line in content.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length < 10 || t.StartsWith("//")) continue;
                var c = t.Split('\t');
                if (c.Length < 13 || c[0] != "1") continue;
                uint id;
                if (!uint.TryParse(c[1], out id)) continue;
                var codeName = c[2];
                if (string.IsNullOrEmpty(codeName)) continue;
                string display = "";
                if (c.Length > 5) names.TryGetValue(c[5], out display);
                db.AddOrUpdateMob(id, codeName, 2, 2, 0, 0, 0, 0u, display);
            }
        }

        /// <summary>
        /// The region-id set is checked first, so a listed id counts as a safe town even with an
        /// empty name. Otherwise the trimmed, lower-cased name must exactly match one of the fixed
        /// town names.
        /// </summary>
        private static bool IsKnownSafeTownName(string name, ushort rid)
        {
            if (OfficialSafeTownRegionIds.Contains(rid)) return true;
            if (string.IsNullOrEmpty(name)) return false;
            var n = name.Trim().ToLowerInvariant();
            return n == "jangan" || n == "donwhang" || n == "hotan" ||
                   n == "constantinople" || n == "samarkand" || n == "alexandria" ||
                   n == "alexandria north" || n == "alexandria south" || n == "baghdad";
        }

        /// <summary>
        /// Returns 0 for null, empty, non-numeric or out-of-range text, so a bad column reads the
        /// same as a zero.
        /// </summary>
        private static int ParseInt(string s)
        {
            int v;
            return int.TryParse(s, out v) ? v : 0;
        }

        /// <summary>
        /// Same as ParseInt but unsigned; a negative or unparseable value gives 0.
        /// </summary>
        private static uint ParseUInt(string s)
        {
            uint v;
            return uint.TryParse(s, out v) ? v : 0;
        }

        /// <summary>
        /// Fills db from the cache written by TrySaveCache. Fields are read back in exactly the
        /// order they were written, so any change to one method must be made in the other. A
        /// truncated or unreadable file throws and returns false, but the tables may already be
        /// partly filled.
        /// </summary>
        private static bool TryLoadCache(string path, long pk2Len, long pk2Ticks, GameDatabase db)
        {
            try
            {
                if (!File.Exists(path)) return false;
                using (var br = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
                {
                    // A wrong magic number, archive length or write time makes the cache stale,
                    // and the caller then parses the archive instead.
                    if (br.ReadInt32() != CacheMagic) return false;
                    if (br.ReadInt64() != pk2Len || br.ReadInt64() != pk2Ticks) return false;
                    int expCount = br.ReadInt32();
                    var exps = new ulong[expCount];
                    for (int i = 0; i < expCount; i++) exps[i] = br.ReadUInt64();
                    // The experience table is applied whatever its length, while the mastery table
                    // is applied only with more than 10 entries, matching the limit used when
                    // parsing.
                    db.SetDynamicLevelExpTable(exps);
                    int masCount = br.ReadInt32();
                    var sps = new uint[masCount];
                    for (int i = 0; i < masCount; i++) sps[i] = br.ReadUInt32();
                    if (masCount > 10) db.SetDynamicMasterySpTable(sps);

                    // The safe-town flag is stored as its own value, so regions are rebuilt
                    // without calling IsKnownSafeTownName again.
                    int rc = br.ReadInt32();
                    for (int i = 0; i < rc; i++)
                    {
                        ushort rid = br.ReadUInt16();
                        string reg = br.ReadString();
                        bool safeTown = br.ReadBoolean();
                        db.Regions[rid] = new RegionEntry
                        {
                            RegionId = rid,
                            X = (byte)(rid & 0xFF),
                            Z = (byte)(rid >> 8),
                            Continent = reg,
                            AreaName = reg,
                            IsBattleField = !safeTown
                        };
                    }
                    int ic = br.ReadInt32();
                    for (int i = 0; i < ic; i++)
                    {
                        uint iid = br.ReadUInt32();
                        string code = br.ReadString();
                        byte t1 = br.ReadByte(), t2 = br.ReadByte(), t3 = br.ReadByte(), t4 = br.ReadByte();
                        byte cash = br.ReadByte(), rar = br.ReadByte();
                        int rl = br.ReadInt32(), itemClass = br.ReadInt32(), maxStack = br.ReadInt32();
                        uint md = br.ReadUInt32();
                        string dn = br.ReadString(), icon = br.ReadString();
                        db.AddOrUpdateItem(iid, code, t1, t2, t3, t4, cash, rar, rl, itemClass, maxStack, md, dn, icon);
                    }
                    int sc = br.ReadInt32();
                    for (int i = 0; i < sc; i++)
                    {
                        uint sid = br.ReadUInt32();
                        string grp = br.ReadString(), code = br.ReadString();
                        int lv = br.ReadInt32(), mid = br.ReadInt32(), mlv = br.ReadInt32();
                        int reuse = br.ReadInt32(), casting = br.ReadInt32(), dur = br.ReadInt32();
                        int range = br.ReadInt32();
                        bool targetRequired = br.ReadBoolean();
                        int active = br.ReadInt32();
                        bool imbue = br.ReadBoolean(), targetSelf = br.ReadBoolean();
                        int reqSp = br.ReadInt32();
                        uint reqSkill1 = br.ReadUInt32();
                        int reqSkillLvl1 = br.ReadInt32();
                        int groupId = br.ReadInt32();
                        int basicActivity = br.ReadInt32();
                        int prepTime = br.ReadInt32();
                        int actionCasting = br.ReadInt32();
                        int actionDuration = br.ReadInt32();
                        int reqMastery2 = br.ReadInt32();
                        int reqMastery2Lvl = br.ReadInt32();
                        int reqStr = br.ReadInt32();
                        int reqInt = br.ReadInt32();
                        uint reqSkill2 = br.ReadUInt32();
                        int reqSkillLvl2 = br.ReadInt32();
                        uint reqSkill3 = br.ReadUInt32();
                        int reqSkillLvl3 = br.ReadInt32();
                        byte reqRace = br.ReadByte();
                        byte reqWeapon1 = br.ReadByte();
                        byte reqWeapon2 = br.ReadByte();
                        int consumeHp = br.ReadInt32();
                        int consumeMp = br.ReadInt32();
                        bool requiresShield = br.ReadBoolean();
                        byte reqShieldType4 = br.ReadByte();
                        byte reqReqiWeaponType4 = br.ReadByte();
                        // The last two strings were written as the raw name (or the display name
                        // when it is null) and the icon path; they are passed on in that order.
                        var raw = br.ReadString();
                        var icon = br.ReadString();
                        db.AddOrUpdateSkill(sid, grp, code, lv, mid, mlv, reuse, casting, dur, range,
                            targetRequired, active, imbue, targetSelf, raw, icon, reqSp, reqSkill1,
                            reqSkillLvl1, groupId, basicActivity, prepTime, actionCasting, actionDuration,
                            reqMastery2, reqMastery2Lvl, reqStr, reqInt, reqSkill2, reqSkillLvl2,
                            reqSkill3, reqSkillLvl3, reqRace, reqWeapon1, reqWeapon2, consumeHp, consumeMp,
                            requiresShield, reqShieldType4, reqReqiWeaponType4);
                    }
                    int mc = br.ReadInt32();
                    for (int i = 0; i < mc; i++)
                    {
                        uint mid = br.ReadUInt32();
                        string code = br.ReadString();
                        byte t2 = br.ReadByte();
                        byte t3 = br.ReadByte();
                        byte t4 = br.ReadByte();
                        byte rar = br.ReadByte();
                        int lv = br.ReadInt32();
                        uint hp = br.ReadUInt32();
                        string dn = br.ReadString();
                        db.AddOrUpdateMob(mid, code, t2, t3, t4, rar, lv, hp, dn);
                    }
                    int qc = br.ReadInt32();
                    for (int i = 0; i < qc; i++)
                    {
                        uint qid = br.ReadUInt32();
                        db.Quests[qid] = br.ReadString();
                    }
                    // Uses the same size test as a fresh parse, so a cache holding too few items
                    // or skills still returns false.
                    db.LoadedFromMediaPk2 = db.Items.Count > 5000 && db.Skills.Count > 500;
                    db.DetectCapAndDegree();
                    return db.LoadedFromMediaPk2;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the cache to a .tmp file, then replaces the real file, so an interrupted write
        /// never leaves a half-written cache under the real name. Any exception is swallowed, and
        /// the .tmp file may then be left behind.
        /// </summary>
        private static void TrySaveCache(string path, long pk2Len, long pk2Ticks, GameDatabase db)
        {
            try
            {
                // The header is the magic number, then the archive length and ticks, which
                // TryLoadCache compares before reading anything else.
                string tmp = path + ".tmp";
                using (var bw = new BinaryWriter(File.Create(tmp), Encoding.UTF8))
                {
                    bw.Write(CacheMagic);
                    bw.Write(pk2Len);
                    bw.Write(pk2Ticks);
                    var exps = db.GetLevelExpTableCopy();
                    bw.Write(exps.Length);
                    for (int i = 0; i < exps.Length; i++) bw.Write(exps[i]);
                    var sps = db.GetMasterySpTableCopy();
                    bw.Write(sps.Length);
                    for (int i = 0; i < sps.Length; i++) bw.Write(sps[i]);

                    bw.Write(db.Regions.Count);
                    foreach (var r in db.Regions.Values)
                    {
                        bw.Write(r.RegionId);
                        bw.Write(r.AreaName ?? r.Continent ?? "");
                        bw.Write(!r.IsBattleField);
                    }
                    bw.Write(db.Items.Count);
                    foreach (var it in db.Items.Values)
                    {
                        bw.Write(it.Id);
                        bw.Write(it.Code ?? "");
                        bw.Write(it.Type1);
                        bw.Write(it.Type2);
                        bw.Write(it.Type3);
                        bw.Write(it.Type4);
                        bw.Write(it.CashItem);
                        bw.Write(it.Rarity);
                        bw.Write(it.ReqLevel);
                        bw.Write(it.ItemClass);
                        bw.Write(it.MaxStack);
                        bw.Write(it.MaxDurability);
                        bw.Write(it.DisplayName ?? "");
                        bw.Write(it.IconPath ?? "");
                    }
                    bw.Write(db.Skills.Count);
                    foreach (var s in db.Skills.Values)
                    {
                        bw.Write(s.Id);
                        bw.Write(s.Group ?? "");
                        bw.Write(s.Code ?? "");
                        bw.Write(s.Level);
                        bw.Write(s.MasteryId);
                        bw.Write(s.ReqMasteryLvl);
                        bw.Write(s.ReuseDelayMs);
                        bw.Write(s.CastTimeMs);
                        bw.Write(s.DurationMs);
                        bw.Write(s.ActionRange);
                        bw.Write(s.TargetRequired);
                        // IsActive is stored as an Int32 of 1 or 0 and read back as an int; the
                        // next field is stored as a bool that is true only when Role is Imbue.
                        bw.Write(s.IsActive ? 1 : 0);
                        bw.Write(s.Role == SkillRole.Imbue);
                        bw.Write(s.TargetSelf);
                        bw.Write(s.ReqLearnSp);
                        bw.Write(s.ReqLearnSkill1);
                        bw.Write(s.ReqLearnSkillLevel1);
                        bw.Write(s.GroupId);
                        bw.Write(s.BasicActivity);
                        bw.Write(s.PreparingTimeMs);
                        bw.Write(s.ActionCastingTimeMs);
                        bw.Write(s.ActionDurationMs);
                        bw.Write(s.ReqCommonMastery2);
                        bw.Write(s.ReqCommonMasteryLevel2);
                        bw.Write(s.ReqCommonStr);
                        bw.Write(s.ReqCommonInt);
                        bw.Write(s.ReqLearnSkill2);
                        bw.Write(s.ReqLearnSkillLevel2);
                        bw.Write(s.ReqLearnSkill3);
                        bw.Write(s.ReqLearnSkillLevel3);
                        bw.Write(s.ReqLearnRace);
                        bw.Write(s.ReqCastWeapon1);
                        bw.Write(s.ReqCastWeapon2);
                        bw.Write(s.ConsumeHp);
                        bw.Write(s.ConsumeMp);
                        bw.Write(s.RequiresShield);
                        bw.Write(s.ReqShieldType4);
                        bw.Write(s.ReqReqiWeaponType4);
                        // Null strings are written as "", because BinaryWriter.Write(string)
                        // throws on null, and that would abandon the whole save.
                        bw.Write(s.RawName ?? s.DisplayName ?? "");
                        bw.Write(s.IconPath ?? "");
                    }
                    bw.Write(db.Mobs.Count);
                    foreach (var m in db.Mobs.Values)
                    {
                        bw.Write(m.Id);
                        bw.Write(m.Code ?? "");
                        bw.Write(m.Type2);
                        bw.Write(m.Type3);
                        bw.Write(m.Type4);
                        bw.Write(m.Rarity);
                        bw.Write(m.Level);
                        bw.Write(m.MaxHp);
                        bw.Write(m.DisplayName ?? "");
                    }
                    bw.Write(db.Quests.Count);
                    foreach (var q in db.Quests)
                    {
                        bw.Write(q.Key);
                        bw.Write(q.Value ?? "");
                    }
                }
                // The old cache is deleted first, because File.Move in this framework fails when
                // the destination already exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { }
        }
    }
}
