/*
 * Builds a name-to-location index of the archive's minimap folder on a thread-pool thread, then
 * decodes individual tiles on demand into frozen WPF bitmaps. The constructor starts indexing only
 * when the archive file exists, and BuildIndexAsync publishes the result under _lock before
 * setting IsReady and raising OnIndexReady. GetTile checks the cache and the miss set, reads the
 * tile's bytes from the indexed offset, and stores the decoded image. Decoding runs outside the
 * lock, so several callers can decode at once while the index and caches stay consistent. Archive
 * blocks are decrypted with a cipher object that is created once per indexing pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorleTia.Core;

namespace TorleTia.UI
{


    /// <summary>
    /// All three maps and the eviction list are guarded by _lock; IsReady is the only state read
    /// without it.
    /// </summary>
    public sealed class MinimapTileProvider
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Maps a lower-cased tile name such as "123x45" to where its bytes start in the archive
        /// and how many there are.
        /// </summary>
        private readonly Dictionary<string, TileLoc> _index = new Dictionary<string, TileLoc>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ImageSource> _cache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds cached keys in the order they were added; eviction removes the earliest one, and a
        /// cache hit does not reorder it.
        /// </summary>
        private readonly LinkedList<string> _lru = new LinkedList<string>();
        /// <summary>
        /// Keys with no index entry or a failed decode; they stay here for the life of the
        /// provider, so the archive is never read for them again.
        /// </summary>
        private readonly HashSet<string> _missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly string _pk2Path;
        private const int MaxCachedTiles = 48;

        /// <summary>
        /// Stays false when indexing fails or finds no tiles, which makes GetTile return null for
        /// every key.
        /// </summary>
        public volatile bool IsReady;
        public int IndexedTileCount { get { lock (_lock) return _index.Count; } }

        /// <summary>
        /// Byte offset and byte length of one tile's data inside the archive.
        /// </summary>
        private struct TileLoc { public long Pos; public uint Size; }
        /// <summary>
        /// Raised on the thread-pool thread that built the index, so a handler that touches UI must
        /// marshal to the dispatcher.
        /// </summary>
        public event Action OnIndexReady;

        public MinimapTileProvider(string clientDir)
        {
            // A blank clientDir leaves the path empty, so no indexing starts and the provider
            // never becomes ready.
            _pk2Path = string.IsNullOrWhiteSpace(clientDir) ? "" : Path.Combine(clientDir, "Media.pk2");
            if (!string.IsNullOrEmpty(_pk2Path) && File.Exists(_pk2Path))
                System.Threading.ThreadPool.QueueUserWorkItem(_ => BuildIndexAsync());
        }

        /// <summary>
        /// Reads and decrypts one 2560-byte directory block, which holds 20 entries of 128 bytes. A
        /// short read near the end of the file returns null, and callers stop walking the chain
        /// there.
        /// </summary>
        private static byte[] ReadBlock(FileStream fs, SilkroadBlowfish bf, long off)
        {
            fs.Seek(off, SeekOrigin.Begin);
            byte[] buf = new byte[2560];
            int r = fs.Read(buf, 0, 2560);
            if (r != 2560) return null;
            bf.DecryptInPlace(buf, 0, 2560);
            return buf;
        }

        /// <summary>
        /// Builds into a local map and copies it into _index under the lock only when it is
        /// complete, so readers never see a half-built index. Any exception clears IsReady.
        /// </summary>
        private void BuildIndexAsync()
        {
            try
            {
                SilkroadBlowfish bf = MediaPk2Reader.CreatePk2Blowfish();
                Dictionary<string, TileLoc> outMap =
                    new Dictionary<string, TileLoc>(StringComparer.OrdinalIgnoreCase);
                using (FileStream fs = new FileStream(_pk2Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The directory search starts at byte offset 256 of the archive.
                    const long ROOT = 256;
                    long minimapDir = FindSubDir(fs, bf, ROOT, "minimap");
                    if (minimapDir != 0) IndexMinimapDir(fs, bf, minimapDir, outMap);
                }
                lock (_lock)
                {
                    _index.Clear();
                    foreach (KeyValuePair<string, TileLoc> kv in outMap) _index[kv.Key] = kv.Value;
                    IsReady = _index.Count > 0;
                }
                // Copying the delegate to a local keeps a handler removed on another thread from
                // causing a null call between the check and the invoke.
                Action cb = OnIndexReady;
                if (IsReady && cb != null) cb();
            }
            catch { IsReady = false; }
        }

        /// <summary>
        /// Searches a single directory (not its subdirectories) for an entry of type 1 with the
        /// given name, comparing without case, and returns that entry's position field. It returns
        /// 0 when the chain ends without a match.
        /// </summary>
        private static long FindSubDir(FileStream fs, SilkroadBlowfish bf, long dirOff, string targetName)
        {
            for (long cur = dirOff; cur != 0; )
            {
                byte[] data = ReadBlock(fs, bf, cur);
                if (data == null) break;
                long next = 0;
                // Entry layout used here: type byte at 0 (0 means empty), a NUL-terminated name of
                // up to 81 bytes from 1, position at 106, size at 114, next-block offset at 118. A
                // block's chain link comes from the last entry whose link is non-zero.
                for (int i = 0; i < 20; i++)
                {
                    int o = i * 128;
                    byte type = data[o];
                    if (type == 0) continue;
                    int nLen = 0;
                    while (nLen < 81 && data[o + 1 + nLen] != 0) nLen++;
                    string name = Encoding.ASCII.GetString(data, o + 1, nLen);
                    long pos = BitConverter.ToInt64(data, o + 106);
                    long nextChain = BitConverter.ToInt64(data, o + 118);
                    if (nextChain != 0) next = nextChain;
                    if (type == 1 && string.Equals(name, targetName, StringComparison.OrdinalIgnoreCase))
                        return pos;
                }
                cur = next;
            }
            return 0;
        }

        /// <summary>
        /// Records every type-2 entry ending in ".ddj" from the directory chain at dirOff. A later
        /// entry with the same name overwrites the earlier one.
        /// </summary>
        private static void IndexMinimapDir(FileStream fs, SilkroadBlowfish bf, long dirOff,
            Dictionary<string, TileLoc> outMap)
        {
            for (long cur = dirOff; cur != 0; )
            {
                byte[] data = ReadBlock(fs, bf, cur);
                if (data == null) break;
                long next = 0;
                for (int i = 0; i < 20; i++)
                {
                    int o = i * 128;
                    byte type = data[o];
                    if (type == 0) continue;
                    int nLen = 0;
                    while (nLen < 81 && data[o + 1 + nLen] != 0) nLen++;
                    string name = Encoding.ASCII.GetString(data, o + 1, nLen);
                    long pos = BitConverter.ToInt64(data, o + 106);
                    uint size = BitConverter.ToUInt32(data, o + 114);
                    long nextChain = BitConverter.ToInt64(data, o + 118);
                    if (nextChain != 0) next = nextChain;
                    if (type == 2 && name.EndsWith(".ddj", StringComparison.OrdinalIgnoreCase))
                    {
                        // "123x45.DDJ" becomes the key "123x45".
                        string k = name.Substring(0, name.Length - 4).ToLowerInvariant();
                        outMap[k] = new TileLoc { Pos = pos, Size = size };
                    }
                }
                cur = next;
            }
        }

        /// <summary>
        /// Returns null while indexing is still running, for unknown or undecodable tiles, and for
        /// tiles whose file is unreadable.
        /// </summary>
        public ImageSource GetTile(int rx, int rz)
        {
            if (!IsReady) return null;
            // The key must match an indexed file name, so rx=123 and rz=45 look up "123x45".
            string key = rx + "x" + rz;

            TileLoc loc;
            ImageSource cached;
            lock (_lock)
            {
                if (_cache.TryGetValue(key, out cached)) return cached;
                if (_missing.Contains(key)) return null;
                if (!_index.TryGetValue(key, out loc)) { _missing.Add(key); return null; }
            }
            // Decoding happens without the lock, so two threads can decode the same tile at once.
            ImageSource decoded = LoadAndDecodeDdj(loc);
            lock (_lock)
            {
                if (decoded == null) { _missing.Add(key); return null; }
                // If another thread cached this key first, its image is kept and returned, and
                // this thread's copy is discarded.
                if (!_cache.ContainsKey(key))
                {
                    _cache[key] = decoded;
                    _lru.AddLast(key);
                    // Trims the cache back to 48 entries by dropping the earliest-added keys.
                    while (_lru.Count > MaxCachedTiles) { string lruKey = _lru.First.Value; _lru.RemoveFirst(); _cache.Remove(lruKey); }
                }
                return _cache[key];
            }
        }

        private ImageSource LoadAndDecodeDdj(TileLoc loc)
        {
            // 148 bytes is the smallest tile that can hold the 20-byte prefix plus the 128-byte
            // DDS magic and header; sizes over 4 MiB are refused before any allocation.
            if (loc.Size < 148 || loc.Size > 4 * 1024 * 1024) return null;
            try
            {
                byte[] ddj = new byte[loc.Size];
                using (FileStream fs = new FileStream(_pk2Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(loc.Pos, SeekOrigin.Begin);
                    int r = fs.Read(ddj, 0, ddj.Length);
                    if (r < 148) return null;
                }
                int off = 20;
                // The standard DDS layout follows after a 20-byte prefix: the magic at +0, height
                // at +12, width at +16, FourCC at +84, and pixel data after the 128-byte magic and
                // header.
                if (ddj[off] != 'D' || ddj[off + 1] != 'D' || ddj[off + 2] != 'S' || ddj[off + 3] != ' ') return null;
                int height = BitConverter.ToInt32(ddj, off + 12);
                int width = BitConverter.ToInt32(ddj, off + 16);
                // Caps the output at 1024×1024, which keeps the buffer under 4 MiB.
                if (width <= 0 || height <= 0 || width > 1024 || height > 1024) return null;
                string fcc = Encoding.ASCII.GetString(ddj, off + 84, 4);
                int texOff = off + 128;
                byte[] rgba;
                if (fcc == "DXT1") rgba = DecodeDxt1(ddj, texOff, width, height);
                else if (fcc == "DXT3" || fcc == "DXT5") rgba = DecodeDxt3Or5(ddj, texOff, width, height);
                else return null;
                if (rgba == null) return null;
                // Byte 0 of each pixel is blue and byte 2 is red. The tint blends each channel
                // with luma and scales it, and alpha is forced to 255. Example: B=0, G=100, R=200
                // gives lum=(200*30+100*59)/100=119 and the output B=55, G=80, R=117.
                for (int i = 0; i < rgba.Length; i += 4)
                {
                    byte blue = rgba[i], green = rgba[i + 1], red = rgba[i + 2];
                    int lum = (red * 30 + green * 59 + blue * 11) / 100;
                    int nr = (int)((red * 0.55 + lum * 0.45) * 0.72);
                    int ng = (int)((green * 0.55 + lum * 0.45) * 0.74);
                    int nb = (int)((blue * 0.5 + lum * 0.5) * 0.84 + 6);
                    rgba[i] = (byte)(nb > 255 ? 255 : nb);
                    rgba[i + 1] = (byte)(ng > 255 ? 255 : ng);
                    rgba[i + 2] = (byte)(nr > 255 ? 255 : nr);
                    rgba[i + 3] = 255;
                }
                // Each pixel is 4 bytes in B,G,R order, which matches Bgr32 with a stride of
                // width*4. Freezing the bitmap lets threads other than the one that created it use
                // it.
                BitmapSource bmp = BitmapSource.Create(width, height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgr32, null, rgba, width * 4);
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Decodes 8-byte 4×4 blocks into B,G,R,255 pixels. A 256×256 texture needs 64*64*8=32768
        /// bytes after off, or the method returns null.
        /// </summary>
        private static byte[] DecodeDxt1(byte[] src, int off, int w, int h)
        {
            int bw = (w + 3) / 4, bh = (h + 3) / 4;
            if (off + bw * bh * 8 > src.Length) return null;
            byte[] dst = new byte[w * h * 4];
            byte[] cr = new byte[4], cg = new byte[4], cb = new byte[4];
            int p = off;
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    ushort c0 = (ushort)(src[p] | (src[p + 1] << 8));
                    ushort c1 = (ushort)(src[p + 2] | (src[p + 3] << 8));
                    uint idx = (uint)src[p + 4] | ((uint)src[p + 5] << 8) | ((uint)src[p + 6] << 16) | ((uint)src[p + 7] << 24);
                    p += 8;
                    UnpackRgb565(c0, out cr[0], out cg[0], out cb[0]);
                    UnpackRgb565(c1, out cr[1], out cg[1], out cb[1]);
                    // When c0 > c1, two extra colours are made at 1/3 and 2/3 between the
                    // endpoints. Otherwise index 2 is the midpoint and index 3 is black, shown
                    // opaque because alpha is always 255.
                    if (c0 > c1)
                    {
                        cr[2] = (byte)((2 * cr[0] + cr[1]) / 3); cg[2] = (byte)((2 * cg[0] + cg[1]) / 3); cb[2] = (byte)((2 * cb[0] + cb[1]) / 3);
                        cr[3] = (byte)((cr[0] + 2 * cr[1]) / 3); cg[3] = (byte)((cg[0] + 2 * cg[1]) / 3); cb[3] = (byte)((cb[0] + 2 * cb[1]) / 3);
                    }
                    else
                    {
                        cr[2] = (byte)((cr[0] + cr[1]) / 2); cg[2] = (byte)((cg[0] + cg[1]) / 2); cb[2] = (byte)((cb[0] + cb[1]) / 2);
                        cr[3] = cg[3] = cb[3] = 0;
                    }
                    for (int py = 0; py < 4; py++)
                    {
                        // Blocks that hang past the edge are decoded, but their pixels are
                        // skipped: a width of 6 uses 2 blocks and drops columns 6 and 7.
                        int row = by * 4 + py; if (row >= h) continue;
                        for (int px = 0; px < 4; px++)
                        {
                            int col = bx * 4 + px; if (col >= w) continue;
                            // Each pixel has a 2-bit index, in row-major order within the block,
                            // taken from the lowest bits first.
                            int sel = (int)((idx >> (2 * (py * 4 + px))) & 3);
                            int o = (row * w + col) * 4;
                            dst[o] = cb[sel]; dst[o + 1] = cg[sel]; dst[o + 2] = cr[sel]; dst[o + 3] = 255;
                        }
                    }
                }
            return dst;
        }

        /// <summary>
        /// Handles 16-byte blocks whose first 8 bytes are alpha, and those bytes are skipped. The
        /// colour half always uses four-colour interpolation, whatever the endpoint order.
        /// </summary>
        private static byte[] DecodeDxt3Or5(byte[] src, int off, int w, int h)
        {
            int bw = (w + 3) / 4, bh = (h + 3) / 4;
            if (off + bw * bh * 16 > src.Length) return null;
            byte[] dst = new byte[w * h * 4];
            byte[] cr = new byte[4], cg = new byte[4], cb = new byte[4];
            int p = off;
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    p += 8;
                    ushort c0 = (ushort)(src[p] | (src[p + 1] << 8));
                    ushort c1 = (ushort)(src[p + 2] | (src[p + 3] << 8));
                    uint idx = (uint)src[p + 4] | ((uint)src[p + 5] << 8) | ((uint)src[p + 6] << 16) | ((uint)src[p + 7] << 24);
                    p += 8;
                    UnpackRgb565(c0, out cr[0], out cg[0], out cb[0]);
                    UnpackRgb565(c1, out cr[1], out cg[1], out cb[1]);
                    cr[2] = (byte)((2 * cr[0] + cr[1]) / 3); cg[2] = (byte)((2 * cg[0] + cg[1]) / 3); cb[2] = (byte)((2 * cb[0] + cb[1]) / 3);
                    cr[3] = (byte)((cr[0] + 2 * cr[1]) / 3); cg[3] = (byte)((cg[0] + 2 * cg[1]) / 3); cb[3] = (byte)((cb[0] + 2 * cb[1]) / 3);
                    for (int py = 0; py < 4; py++)
                    {
                        int row = by * 4 + py; if (row >= h) continue;
                        for (int px = 0; px < 4; px++)
                        {
                            int col = bx * 4 + px; if (col >= w) continue;
                            int sel = (int)((idx >> (2 * (py * 4 + px))) & 3);
                            int o = (row * w + col) * 4;
                            dst[o] = cb[sel]; dst[o + 1] = cg[sel]; dst[o + 2] = cr[sel]; dst[o + 3] = 255;
                        }
                    }
                }
            return dst;
        }

        /// <summary>
        /// Expands 5- and 6-bit fields to 0..255 with rounding: 31 gives (31*527+23)&gt;&gt;6=255,
        /// 63 gives (63*259+33)&gt;&gt;6=255, and 0 gives 0.
        /// </summary>
        private static void UnpackRgb565(ushort c, out byte r, out byte g, out byte b)
        {
            r = (byte)((((c >> 11) & 0x1F) * 527 + 23) >> 6);
            g = (byte)((((c >> 5) & 0x3F) * 259 + 33) >> 6);
            b = (byte)(((c & 0x1F) * 527 + 23) >> 6);
        }
    }
}
