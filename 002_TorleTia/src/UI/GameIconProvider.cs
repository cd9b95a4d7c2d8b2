/*
 * Locates texture images inside a packed, partly encrypted media archive and turns them into
 * frozen WPF bitmaps. The constructor starts a thread-pool job that decrypts the archive's
 * directory blocks and walks them. It records the offset and size of every .ddj file under the
 * icon tree and the minimap and worldmap folders. Once that job publishes the index and sets
 * IsReady, GetIcon and GetMinimapSign normalize the requested path and call GetExactIcon.
 * GetExactIcon reads the raw file bytes, decodes the embedded DDS image (DXT1/3/5 or uncompressed)
 * to BGRA, and caches the result. All shared maps are guarded by one lock, and disk reads and
 * decoding happen outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorleTia.Core;

namespace TorleTia.UI
{
    /// <summary>
    /// Silkroad Media.pk2 icon/minimap provider.
    ///
    /// Builds a lower-case path index of the icon, minimap and worldmap entries once in the background
    /// and keeps decoded WPF ImageSources in a small bounded LRU cache. Lookups that failed are remembered
    /// and not retried. Once the index is ready, repeated lookups are served from memory.
    /// </summary>
    public sealed class GameIconProvider
    {
        /// <summary>
        /// Upper bound on decoded bitmaps held in _cache; the 601st insertion evicts the
        /// earliest-inserted key still present.
        /// </summary>
        private const int MaxCachedIcons = 600;
        private readonly string _pk2Path;
        private readonly object _lock = new object();
        /// <summary>
        /// Maps a normalized key such as "item/etc/etc_gold.ddj", "mm/x.ddj" or "wmap/x.ddj" to the
        /// file's location. It is filled only by the background build.
        /// </summary>
        private readonly Dictionary<string, IconLoc> _index = new Dictionary<string, IconLoc>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ImageSource> _cache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Insertion order of _cache keys, oldest first. A cache hit does not reorder it, so
        /// eviction follows the order in which keys were first decoded.
        /// </summary>
        private readonly LinkedList<string> _lru = new LinkedList<string>();
        /// <summary>
        /// Keys that were absent from the index or failed to decode. Nothing clears this set, so
        /// such a key keeps returning null for the provider's lifetime.
        /// </summary>
        private readonly HashSet<string> _missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Written by the background build and read without the lock by every lookup. While false,
        /// all public lookups return null without touching the cache or _missing.
        /// </summary>
        public volatile bool IsReady;

        /// <summary>
        /// Raised at most once, on the thread-pool thread that built the index, and only when at
        /// least one entry was found. Handlers that touch UI must marshal to the dispatcher
        /// themselves.
        /// </summary>
        public event Action OnIndexReady;

        public int IndexedIconCount
        {
            get
            {
                lock (_lock) return _index.Count;
            }
        }

        /// <summary>
        /// If the directory is blank or the archive file is absent, no build is queued, IsReady
        /// stays false, and every lookup returns null.
        /// </summary>
        public GameIconProvider(string clientDir)
        {
            _pk2Path = string.IsNullOrWhiteSpace(clientDir) ? "" : Path.Combine(clientDir, "Media.pk2");
            if (!string.IsNullOrEmpty(_pk2Path) && File.Exists(_pk2Path))
            {
                ThreadPool.QueueUserWorkItem(_ => BuildIndexAsync());
            }
        }

        /// <summary>
        /// Directory blocks are 2560 bytes, which is 20 entries of 128 bytes, and are decrypted in
        /// place. A short read returns null, which the directory walkers treat as the end of the
        /// chain.
        /// </summary>
        private static byte[] ReadBlock(FileStream fs, SilkroadBlowfish bf, long off)
        {
            fs.Seek(off, SeekOrigin.Begin);
            byte[] block = new byte[2560];
            if (fs.Read(block, 0, 2560) != 2560) return null;
            bf.DecryptInPlace(block, 0, 2560);
            return block;
        }

        /// <summary>
        /// Builds into a local map first, so lookups never see a half-built index. Any exception
        /// leaves IsReady false and no event is raised.
        /// </summary>
        private void BuildIndexAsync()
        {
            try
            {
                var bf = MediaPk2Reader.CreatePk2Blowfish();
                var tmp = new Dictionary<string, IconLoc>(StringComparer.OrdinalIgnoreCase);
                using (var fs = new FileStream(_pk2Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Offset 0x100 is used as the root directory block; "icon" is indexed
                    // recursively with an empty prefix, so its files get keys without an "icon/"
                    // prefix.
                    long iconDir = FindSubDir(fs, bf, 0x100, "icon");
                    if (iconDir != 0) IndexDirRecursive(fs, bf, iconDir, "", tmp);

                    long intfDir = FindSubDir(fs, bf, 0x100, "interface");
                    if (intfDir != 0)
                    {
                        long mmDir = FindSubDir(fs, bf, intfDir, "minimap");
                        if (mmDir != 0) IndexFlatDir(fs, bf, mmDir, "mm/", tmp);

                        long wmapDir = FindSubDir(fs, bf, intfDir, "worldmap");
                        if (wmapDir != 0) IndexFlatDir(fs, bf, wmapDir, "wmap/", tmp);
                    }
                }

                // Replaces the index contents in one locked step. IsReady becomes true only if at
                // least one .ddj entry was found.
                lock (_lock)
                {
                    _index.Clear();
                    foreach (var kv in tmp) _index[kv.Key] = kv.Value;
                    IsReady = _index.Count > 0;
                }
                // Copying the delegate to a local first means a handler unsubscribing between the
                // null check and the call cannot cause a null invocation.
                var ready = OnIndexReady;
                if (IsReady && ready != null) ready();
            }
            catch { IsReady = false; }
        }

        /// <summary>
        /// Walks a directory's block chain and returns the position of the first type-1 entry whose
        /// name matches case-insensitively. It returns 0 when nothing matches, and 0 also ends the
        /// chain.
        /// </summary>
        private static long FindSubDir(FileStream fs, SilkroadBlowfish bf, long dirOff, string targetName)
        {
            for (long off = dirOff; off != 0;)
            {
                byte[] block = ReadBlock(fs, bf, off); if (block == null) break;
                long next = 0;
                for (int e = 0; e < 20; e++)
                {
                    // Entry layout within the 128 bytes: type at 0 (0 marks an empty slot), a
                    // zero-terminated name of up to 81 bytes at 1, position at 106, size at 114,
                    // and next-block link at 118.
                    int b = e * 128; byte type = block[b]; if (type == 0) continue;
                    int nameLen = 0; while (nameLen < 81 && block[b + 1 + nameLen] != 0) nameLen++;
                    string name = Encoding.ASCII.GetString(block, b + 1, nameLen);
                    long entryPos = BitConverter.ToInt64(block, b + 106);
                    long nextChain = BitConverter.ToInt64(block, b + 118);
                    // The next block's offset is taken from whichever entry in this block carries
                    // a nonzero link; if several do, the last one wins.
                    if (nextChain != 0) next = nextChain;
                    if (type == 1 && string.Equals(name, targetName, StringComparison.OrdinalIgnoreCase)) return entryPos;
                }
                off = next;
            }
            return 0;
        }

        /// <summary>
        /// Indexes only the .ddj files directly in this directory, without descending into
        /// subdirectories. For example, "Town.DDJ" with prefix "mm/" becomes key "mm/town.ddj".
        /// </summary>
        private static void IndexFlatDir(FileStream fs, SilkroadBlowfish bf, long dirOff, string prefix, Dictionary<string, IconLoc> outMap)
        {
            for (long off = dirOff; off != 0;)
            {
                byte[] block = ReadBlock(fs, bf, off); if (block == null) return;
                long next = 0;
                for (int e = 0; e < 20; e++)
                {
                    int b = e * 128; byte type = block[b]; if (type == 0) continue;
                    int nameLen = 0; while (nameLen < 81 && block[b + 1 + nameLen] != 0) nameLen++;
                    string name = Encoding.ASCII.GetString(block, b + 1, nameLen);
                    if (name == "." || name == "..") continue;
                    long entryPos = BitConverter.ToInt64(block, b + 106);
                    uint entrySize = BitConverter.ToUInt32(block, b + 114);
                    long nextChain = BitConverter.ToInt64(block, b + 118);
                    if (nextChain != 0) next = nextChain;
                    if (type == 2 && name.EndsWith(".ddj", StringComparison.OrdinalIgnoreCase))
                        outMap[prefix + name.ToLowerInvariant()] = new IconLoc { Pos = entryPos, Size = entrySize };
                }
                off = next;
            }
        }

        /// <summary>
        /// Like IndexFlatDir, but each type-1 entry with a nonzero position is walked with the
        /// lower-cased name appended. A file "A.ddj" in subfolder "Item" under prefix "" gets key
        /// "item/a.ddj".
        /// </summary>
        private static void IndexDirRecursive(FileStream fs, SilkroadBlowfish bf, long dirOff, string prefix, Dictionary<string, IconLoc> outMap)
        {
            for (long off = dirOff; off != 0;)
            {
                byte[] block = ReadBlock(fs, bf, off); if (block == null) return;
                long next = 0;
                for (int e = 0; e < 20; e++)
                {
                    int b = e * 128; byte type = block[b]; if (type == 0) continue;
                    int nameLen = 0; while (nameLen < 81 && block[b + 1 + nameLen] != 0) nameLen++;
                    string name = Encoding.ASCII.GetString(block, b + 1, nameLen);
                    // Skipping "." and ".." keeps the recursion from re-entering the same or the
                    // parent directory without end.
                    if (name == "." || name == "..") continue;
                    long entryPos = BitConverter.ToInt64(block, b + 106);
                    uint entrySize = BitConverter.ToUInt32(block, b + 114);
                    long nextChain = BitConverter.ToInt64(block, b + 118);
                    if (nextChain != 0) next = nextChain;
                    if (type == 2 && name.EndsWith(".ddj", StringComparison.OrdinalIgnoreCase))
                        outMap[prefix + name.ToLowerInvariant()] = new IconLoc { Pos = entryPos, Size = entrySize };
                    else if (type == 1 && entryPos != 0)
                        IndexDirRecursive(fs, bf, entryPos, prefix + name.ToLowerInvariant() + "/", outMap);
                }
                off = next;
            }
        }

        /// <summary>
        /// Tries the exact path first, then a chain of substitutes, and can still return null if
        /// even the final generic entry is absent from the archive. Before the index is ready it
        /// returns null without trying any fallback.
        /// </summary>
        public ImageSource GetIcon(string relPath, ItemKind fallbackKind = ItemKind.Other)
        {
            if (!IsReady) return null;
            var src = GetExactIcon(relPath);
            if (src != null) return src;

            if (!string.IsNullOrWhiteSpace(relPath))
            {
                string normalized = relPath.Trim().Replace('\\', '/').ToLowerInvariant();
                // An "_a" variant falls back to its "_b" sibling: "item/etc/foo_a.ddj" drops its
                // last 6 characters and becomes "item/etc/foo_b.ddj".
                if (normalized.EndsWith("_a.ddj", StringComparison.Ordinal))
                {
                    string bPath = normalized.Substring(0, normalized.Length - 6) + "_b.ddj";
                    var bSrc = GetExactIcon(bPath);
                    if (bSrc != null) return bSrc;
                }
                if (normalized.Contains("scroll"))
                {
                    var scroll = GetExactIcon("item/etc/mall_reinforce_weapon_inc_scroll.ddj");
                    if (scroll != null) return scroll;
                }
                if (normalized.Contains("avatar"))
                {
                    var avatar = GetExactIcon("item/avatar/e050526_m_black_eghead.ddj");
                    if (avatar != null) return avatar;
                }
                if (normalized.StartsWith("cos/", StringComparison.Ordinal))
                {
                    var cos = GetExactIcon("item/etc/cos_c_horse_01.ddj");
                    if (cos != null) return cos;
                }
            }

            // Last resort chosen by item kind; any kind not listed here gets the same generic
            // recipe icon.
            if (fallbackKind == ItemKind.Elixir) return GetExactIcon("item/etc/archemy_reinforce_recipe_weapon_b.ddj");
            if (fallbackKind == ItemKind.LuckyPowder) return GetExactIcon("item/etc/archemy_reinforce_prob_up_a.ddj");
            if (fallbackKind == ItemKind.Gold) return GetExactIcon("item/etc/etc_gold.ddj");
            return GetExactIcon("item/etc/archemy_reinforce_recipe_b.ddj");
        }

        /// <summary>
        /// A bare file name is assumed to live in the minimap folder: "Town.ddj" becomes
        /// "mm/town.ddj", while names already starting with "mm/" or "wmap/" are kept as given.
        /// </summary>
        public ImageSource GetMinimapSign(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            string normalized = fileName.Trim().Replace('\\', '/').ToLowerInvariant();
            if (!normalized.StartsWith("mm/", StringComparison.Ordinal) && !normalized.StartsWith("wmap/", StringComparison.Ordinal)) normalized = "mm/" + normalized;
            return GetExactIcon(normalized);
        }

        /// <summary>
        /// Normalizes the path the same way the index keys were built: trimmed, forward slashes,
        /// lower case, with a leading "icon/" removed because icon files were indexed without it.
        /// </summary>
        private ImageSource GetExactIcon(string relPath)
        {
            if (!IsReady || string.IsNullOrWhiteSpace(relPath)) return null;
            string key = relPath.Trim().Replace('\\', '/').ToLowerInvariant();
            if (key.StartsWith("icon/", StringComparison.Ordinal)) key = key.Substring(5);

            IconLoc loc;
            ImageSource cached;
            lock (_lock)
            {
                // The cache is checked before _missing and before the index, so a decoded image is
                // returned without any disk access.
                if (_cache.TryGetValue(key, out cached)) return cached;
                if (_missing.Contains(key)) return null;
                if (!_index.TryGetValue(key, out loc)) { _missing.Add(key); return null; }
            }

            // Disk I/O and decoding run outside the lock so other lookups are not blocked. Two
            // threads may therefore decode the same key at once.
            ImageSource decoded = LoadAndDecodeIcon(loc);
            lock (_lock)
            {
                if (decoded == null)
                {
                    _missing.Add(key);
                    return null;
                }
                // If another thread cached this key while the lock was released, its bitmap is
                // kept and returned, and the key is not added to the LRU list twice.
                if (!_cache.ContainsKey(key))
                {
                    _cache[key] = decoded;
                    _lru.AddLast(key);
                    while (_lru.Count > MaxCachedIcons)
                    {
                        string oldKey = _lru.First.Value;
                        _lru.RemoveFirst();
                        _cache.Remove(oldKey);
                    }
                }
                return _cache[key];
            }
        }

        /// <summary>
        /// Reads the file's bytes straight from the archive, with no decryption. The 148-byte
        /// minimum is the 20-byte prefix plus the 128-byte DDS header that must precede the pixel
        /// data.
        /// </summary>
        private ImageSource LoadAndDecodeIcon(IconLoc loc)
        {
            if (loc.Size < 148 || loc.Size > 2 * 1024 * 1024) return null;
            try
            {
                byte[] fileData = new byte[loc.Size];
                using (var fs = new FileStream(_pk2Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(loc.Pos, SeekOrigin.Begin);
                    if (fs.Read(fileData, 0, fileData.Length) < 148) return null;
                }

                // The DDS image starts after a 20-byte prefix; the fields read below sit at the
                // standard DDS header offsets measured from its "DDS " magic.
                const int DdsOffset = 20;
                if (fileData[DdsOffset] != (byte)'D' || fileData[DdsOffset + 1] != (byte)'D' ||
                    fileData[DdsOffset + 2] != (byte)'S' || fileData[DdsOffset + 3] != (byte)' ') return null;

                int height = BitConverter.ToInt32(fileData, DdsOffset + 12);
                int width = BitConverter.ToInt32(fileData, DdsOffset + 16);
                if (width <= 0 || height <= 0 || width > 1024 || height > 1024) return null;
                int pixelFormatFlags = BitConverter.ToInt32(fileData, DdsOffset + 80);
                string fourCC = Encoding.ASCII.GetString(fileData, DdsOffset + 84, 4);
                int rgbBitCount = BitConverter.ToInt32(fileData, DdsOffset + 88);
                uint rMask = BitConverter.ToUInt32(fileData, DdsOffset + 92);
                uint gMask = BitConverter.ToUInt32(fileData, DdsOffset + 96);
                uint bMask = BitConverter.ToUInt32(fileData, DdsOffset + 100);
                uint aMask = BitConverter.ToUInt32(fileData, DdsOffset + 104);
                int dataStart = DdsOffset + 128;

                byte[] rgbaData = null;
                // Bit 0x04 of the pixel-format flags means a FourCC compressed format. Other
                // FourCC values are left undecoded and the method returns null.
                if ((pixelFormatFlags & 0x04) != 0)
                {
                    if (fourCC == "DXT1") rgbaData = DecodeDxt1(fileData, dataStart, width, height);
                    else if (fourCC == "DXT3") rgbaData = DecodeDxt3(fileData, dataStart, width, height);
                    else if (fourCC == "DXT5") rgbaData = DecodeDxt5(fileData, dataStart, width, height);
                }
                else if (rgbBitCount == 32 && dataStart + width * height * 4 <= fileData.Length)
                {
                    rgbaData = new byte[width * height * 4];
                    // With these masks the little-endian pixels are already in B,G,R,A byte order,
                    // so they are copied whole; a zero alpha mask forces every alpha byte to 255
                    // (opaque).
                    if (rMask == 0xFF0000 && gMask == 0x00FF00 && bMask == 0x0000FF)
                    {
                        Buffer.BlockCopy(fileData, dataStart, rgbaData, 0, rgbaData.Length);
                        if (aMask == 0) for (int i = 3; i < rgbaData.Length; i += 4) rgbaData[i] = 255;
                    }
                    else
                    {
                        // With any other masks, each channel is extracted through its mask and
                        // written in the B,G,R,A order that Bgra32 expects.
                        int p = dataStart;
                        for (int i = 0; i < rgbaData.Length; i += 4)
                        {
                            uint px = BitConverter.ToUInt32(fileData, p); p += 4;
                            rgbaData[i] = ExtractMask(px, bMask); rgbaData[i + 1] = ExtractMask(px, gMask);
                            rgbaData[i + 2] = ExtractMask(px, rMask); rgbaData[i + 3] = aMask != 0 ? ExtractMask(px, aMask) : (byte)255;
                        }
                    }
                }
                else if (rgbBitCount == 16 && dataStart + width * height * 2 <= fileData.Length)
                {
                    rgbaData = new byte[width * height * 4]; int p = dataStart;
                    for (int i = 0; i < rgbaData.Length; i += 4)
                    {
                        uint px = fileData[p] | ((uint)fileData[p + 1] << 8); p += 2;
                        rgbaData[i] = ExtractMask(px, bMask); rgbaData[i + 1] = ExtractMask(px, gMask);
                        rgbaData[i + 2] = ExtractMask(px, rMask); rgbaData[i + 3] = aMask != 0 ? ExtractMask(px, aMask) : (byte)255;
                    }
                }
                else if (rgbBitCount == 24 && dataStart + width * height * 3 <= fileData.Length)
                {
                    rgbaData = new byte[width * height * 4]; int p = dataStart;
                    // 24-bit pixels are copied in their stored byte order into the first three
                    // channels, with alpha set to 255.
                    for (int i = 0; i < rgbaData.Length; i += 4) { rgbaData[i] = fileData[p++]; rgbaData[i + 1] = fileData[p++]; rgbaData[i + 2] = fileData[p++]; rgbaData[i + 3] = 255; }
                }

                if (rgbaData == null) return null;
                // The stride is width times 4 bytes. Freezing makes the bitmap usable from any
                // thread, including the UI thread, after it was built on another.
                var bmp = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, rgbaData, width * 4);
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Scales a masked field to 0–255 with rounding. Mask 0xF800 gives shift 11 and m 31, so a
        /// raw value of 16 yields (16*255+15)/31 = 132, and 31 yields 255.
        /// </summary>
        private static byte ExtractMask(uint px, uint mask)
        {
            if (mask == 0) return 0; int shift = 0; uint m = mask;
            while ((m & 1) == 0) { m >>= 1; shift++; }
            uint val = (px & mask) >> shift; if (m == 0) return 0;
            return (byte)(((val * 255 + (m >> 1)) / m));
        }
        /// <summary>
        /// Expands 5-bit and 6-bit fields to 8 bits with integer multiply-and-shift: red 31 gives
        /// (31*527+23)&gt;&gt;6 = 255, and green 63 gives (63*259+33)&gt;&gt;6 = 255.
        /// </summary>
        private static void Unpack565(ushort c, out byte r, out byte g, out byte b)
        {
            r = (byte)(((c >> 11 & 0x1F) * 527 + 23) >> 6); g = (byte)(((c >> 5 & 0x3F) * 259 + 33) >> 6); b = (byte)(((c & 0x1F) * 527 + 23) >> 6);
        }
        /// <summary>
        /// Each 8-byte block covers 4×4 texels: two 565 endpoints and 32 bits of 2-bit indices in
        /// row-major order. Partial edge blocks are decoded but texels outside w×h are skipped; a
        /// 10-pixel width uses 3 blocks.
        /// </summary>
        private static byte[] DecodeDxt1(byte[] src, int off, int w, int h)
        {
            int bw = (w + 3) / 4, bh = (h + 3) / 4; if (off + bw * bh * 8 > src.Length) return null;
            byte[] o = new byte[w * h * 4]; byte[] rC = new byte[4], gC = new byte[4], bC = new byte[4], aC = new byte[4]; int p = off;
            for (int ty = 0; ty < bh; ty++) for (int tx = 0; tx < bw; tx++)
                {
                    ushort c0 = (ushort)(src[p] | src[p + 1] << 8), c1 = (ushort)(src[p + 2] | src[p + 3] << 8); uint idx = BitConverter.ToUInt32(src, p + 4); p += 8;
                    Unpack565(c0, out rC[0], out gC[0], out bC[0]); aC[0] = 255; Unpack565(c1, out rC[1], out gC[1], out bC[1]); aC[1] = 255;
                    // When c0 > c1 the block uses four opaque colors at 1/3 and 2/3 between the
                    // endpoints. Otherwise it uses the midpoint plus index 3 as transparent black.
                    if (c0 > c1) { rC[2] = (byte)((2 * rC[0] + rC[1]) / 3); gC[2] = (byte)((2 * gC[0] + gC[1]) / 3); bC[2] = (byte)((2 * bC[0] + bC[1]) / 3); aC[2] = 255; rC[3] = (byte)((rC[0] + 2 * rC[1]) / 3); gC[3] = (byte)((gC[0] + 2 * gC[1]) / 3); bC[3] = (byte)((bC[0] + 2 * bC[1]) / 3); aC[3] = 255; }
                    else { rC[2] = (byte)((rC[0] + rC[1]) / 2); gC[2] = (byte)((gC[0] + gC[1]) / 2); bC[2] = (byte)((bC[0] + bC[1]) / 2); aC[2] = 255; rC[3] = gC[3] = bC[3] = aC[3] = 0; }
                    for (int py = 0; py < 4; py++) for (int pxx = 0; pxx < 4; pxx++)
                        {
                            int gx = tx * 4 + pxx, gy = ty * 4 + py; if (gx >= w || gy >= h) continue;
                            int i = (int)((idx >> 2 * (py * 4 + pxx)) & 3), di = (gy * w + gx) * 4; o[di] = bC[i]; o[di + 1] = gC[i]; o[di + 2] = rC[i]; o[di + 3] = aC[i];
                        }
                }
            return o;
        }
        /// <summary>
        /// Each 16-byte block holds 64 bits of explicit 4-bit alpha followed by a color block that
        /// always uses the four-color mode.
        /// </summary>
        private static byte[] DecodeDxt3(byte[] src, int off, int w, int h)
        {
            int bw = (w + 3) / 4, bh = (h + 3) / 4; if (off + bw * bh * 16 > src.Length) return null;
            byte[] o = new byte[w * h * 4]; byte[] rC = new byte[4], gC = new byte[4], bC = new byte[4]; int p = off;
            for (int ty = 0; ty < bh; ty++) for (int tx = 0; tx < bw; tx++)
                {
                    ulong aM = BitConverter.ToUInt64(src, p); p += 8; ushort c0 = (ushort)(src[p] | src[p + 1] << 8), c1 = (ushort)(src[p + 2] | src[p + 3] << 8); uint idx = BitConverter.ToUInt32(src, p + 4); p += 8;
                    Unpack565(c0, out rC[0], out gC[0], out bC[0]); Unpack565(c1, out rC[1], out gC[1], out bC[1]);
                    rC[2] = (byte)((2 * rC[0] + rC[1]) / 3); gC[2] = (byte)((2 * gC[0] + gC[1]) / 3); bC[2] = (byte)((2 * bC[0] + bC[1]) / 3);
                    rC[3] = (byte)((rC[0] + 2 * rC[1]) / 3); gC[3] = (byte)((gC[0] + 2 * gC[1]) / 3); bC[3] = (byte)((bC[0] + 2 * bC[1]) / 3);
                    for (int py = 0; py < 4; py++) for (int pxx = 0; pxx < 4; pxx++)
                        {
                            int gx = tx * 4 + pxx, gy = ty * 4 + py; if (gx >= w || gy >= h) continue;
                            // A 4-bit alpha is widened by repeating its nibble, so 0xF becomes
                            // 0xFF and 0x8 becomes 0x88.
                            int pi = py * 4 + pxx, i = (int)((idx >> 2 * pi) & 3); byte alpha = (byte)((aM >> 4 * pi) & 0xF); int di = (gy * w + gx) * 4; o[di] = bC[i]; o[di + 1] = gC[i]; o[di + 2] = rC[i]; o[di + 3] = (byte)(alpha | (alpha << 4));
                        }
                }
            return o;
        }
        /// <summary>
        /// Each 16-byte block holds two alpha endpoints and 48 bits of 3-bit alpha indices,
        /// followed by a four-color block.
        /// </summary>
        private static byte[] DecodeDxt5(byte[] src, int off, int w, int h)
        {
            int bw = (w + 3) / 4, bh = (h + 3) / 4; if (off + bw * bh * 16 > src.Length) return null;
            byte[] o = new byte[w * h * 4]; byte[] rC = new byte[4], gC = new byte[4], bC = new byte[4]; byte[] aM = new byte[8]; int p = off;
            for (int ty = 0; ty < bh; ty++) for (int tx = 0; tx < bw; tx++)
                {
                    aM[0] = src[p]; aM[1] = src[p + 1]; ulong bits = 0; for (int i = 0; i < 6; i++) bits |= ((ulong)src[p + 2 + i]) << (8 * i); p += 8;
                    // With a0 > a1 there are six interpolated alphas (a0=255, a1=0 gives aM[2] =
                    // 6*255/7 = 218). Otherwise there are four interpolated alphas plus fixed 0
                    // and 255.
                    if (aM[0] > aM[1]) { for (int i = 1; i <= 6; i++) aM[1 + i] = (byte)(((7 - i) * aM[0] + i * aM[1]) / 7); }
                    else { for (int i = 1; i <= 4; i++) aM[1 + i] = (byte)(((5 - i) * aM[0] + i * aM[1]) / 5); aM[6] = 0; aM[7] = 255; }
                    ushort c0 = (ushort)(src[p] | src[p + 1] << 8), c1 = (ushort)(src[p + 2] | src[p + 3] << 8); uint idx = BitConverter.ToUInt32(src, p + 4); p += 8;
                    Unpack565(c0, out rC[0], out gC[0], out bC[0]); Unpack565(c1, out rC[1], out gC[1], out bC[1]);
                    rC[2] = (byte)((2 * rC[0] + rC[1]) / 3); gC[2] = (byte)((2 * gC[0] + gC[1]) / 3); bC[2] = (byte)((2 * bC[0] + bC[1]) / 3);
                    rC[3] = (byte)((rC[0] + 2 * rC[1]) / 3); gC[3] = (byte)((gC[0] + 2 * gC[1]) / 3); bC[3] = (byte)((bC[0] + 2 * bC[1]) / 3);
                    for (int py = 0; py < 4; py++) for (int pxx = 0; pxx < 4; pxx++)
                        {
                            int gx = tx * 4 + pxx, gy = ty * 4 + py; if (gx >= w || gy >= h) continue;
                            int pi = py * 4 + pxx, ci = (int)((idx >> 2 * pi) & 3), ai = (int)((bits >> 3 * pi) & 7); int di = (gy * w + gx) * 4; o[di] = bC[ci]; o[di + 1] = gC[ci]; o[di + 2] = rC[ci]; o[di + 3] = aM[ai];
                        }
                }
            return o;
        }

        /// <summary>
        /// Absolute byte offset of a file's data within the archive and its length as recorded in
        /// the directory entry.
        /// </summary>
        private struct IconLoc
        {
            public long Pos;
            public uint Size;
        }
    }
}
