/*
 * Tests of the bot's game data through its own classes: the server info and the text tables read
 * from a Media.pk2 that Pk2Writer builds with the reader's own cipher, the tables of a data folder,
 * and the item and skill classifiers. Each test works in its own temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    public sealed class GameDataTests : IDisposable
    {
        /// <summary>
        /// Each test instance has its own temp folder; Dispose deletes it and ignores any error.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "torletia_data_" + Guid.NewGuid().ToString("N"));

        public GameDataTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>A table row of the given width: "1" in column 0, "0" elsewhere, then the (index, value) pairs.</summary>
        private static string Row(int cols, params object[] pairs)
        {
            // Example: Row(13, 1, "SN_MOB_TIGER", 8, "Kaplan") gives thirteen tab-separated
            // columns, with "1" in column 0, "SN_MOB_TIGER" in column 1, "Kaplan" in column 8 and
            // "0" in the rest. The pairs alternate index and value, so each index must be an int.
            var c = Enumerable.Repeat("0", cols).ToArray();
            c[0] = "1";
            for (int i = 0; i < pairs.Length; i += 2) c[(int)pairs[i]] = pairs[i + 1].ToString();
            return string.Join("\t", c);
        }

        [Fact]
        public void ReadClientServerInfo_ReadsPortVersionLocaleAndDivisions()
        {
            // With no Media.pk2 in the folder yet, the reader reports that it did not load from
            // one.
            Assert.False(MediaPk2Reader.ReadClientServerInfo(dir, "169841").LoadedFromPk2);

            // Twelve bytes: the int 3, which is the length of "188", then "188" padded with zeros
            // up to eight bytes.
            var sv = new byte[12];
            BitConverter.GetBytes(3).CopyTo(sv, 0);
            Encoding.ASCII.GetBytes("188").CopyTo(sv, 4);
            var svBf = new SilkroadBlowfish();
            svBf.Initialize(Encoding.ASCII.GetBytes("SILKROAD"));
            // Only the eight bytes after the length are encrypted, with a Blowfish keyed by
            // "SILKROAD"; eight bytes make exactly one Blowfish block.
            svBf.EncryptInPlace(sv, 4, 8);
            var div = new MemoryStream();
            var w = new BinaryWriter(div);
            // The data starts with 22, the locale the test expects, then 1 ahead of the single
            // division.
            w.Write((byte)22);
            w.Write((byte)1);
            // Each string is written as an int length, its ASCII bytes and a zero byte; the null
            // entry writes a lone byte 2 instead, just ahead of the two host strings.
            foreach (var s in new[] { "DIV01", null, "127.0.0.1", "gw.test" })
            {
                if (s == null) { w.Write((byte)2); continue; }
                w.Write(s.Length); w.Write(Encoding.ASCII.GetBytes(s)); w.Write((byte)0);
            }
            // Pk2Writer sorts the root's names ordinally, so the entries land as DIVISIONINFO.TXT,
            // GATEPORT.TXT and then SV.T.
            new Pk2Writer().Add("GATEPORT.TXT", Encoding.ASCII.GetBytes("15884\r\n")).Add("SV.T", sv)
                .Add("DIVISIONINFO.TXT", div.ToArray()).Save(Path.Combine(dir, "Media.pk2"));

            var info = MediaPk2Reader.ReadClientServerInfo(dir, "169841");
            Assert.True(info.LoadedFromPk2);
            // The port is read from GATEPORT.TXT even though the text ends in a line break.
            Assert.Equal(15884, info.GatewayPort);
            Assert.Equal(188u, info.ClientVersion);
            Assert.Equal(22, info.Locale);
            Assert.Equal("DIV01", info.PrimaryDivision);
            // The single division holds both hosts, in the order they were written.
            Assert.Equal(new[] { "127.0.0.1", "gw.test" }, info.Divisions.Single().Hosts);
            // The loopback host is passed over for the upstream target.
            Assert.Equal("gw.test", info.PrimaryHost);
        }

        [Fact]
        public void LoadUniversal_ReadsTextTablesFromMediaPk2()
        {
            // Every table goes under one path, and Pk2Writer creates server_dep, silkroad and
            // textdata as nested folder entries.
            const string td = "server_dep/silkroad/textdata/";
            var pk2 = new Pk2Writer();
            // Twenty files ahead of the tables fill the first directory block, so the tables are
            // only found through the block chain.
            for (int i = 0; i < 20; i++) pk2.Add(td + "a" + i.ToString("00") + ".txt", new byte[1]);
            var names = string.Join("\n", Row(13, 1, "SN_ITEM_HP_01", 8, "Kırmızı İksir"),
                Row(13, 1, "SN_MOB_TIGER", 8, "Kaplan"), Row(13, 1, "SN_SKILL_SMASH", 8, "Smash"));
            // Name tables are UTF-16 with a byte-order mark.
            pk2.Add(td + "textdata_object.txt", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(names)).ToArray());
            pk2.Add(td + "itemdata_45000.txt", string.Join("\n",
                Row(65, 1, 5, 2, "ITEM_ETC_HP_POTION_01", 5, "SN_ITEM_HP_01", 9, 3, 10, 3, 11, 1, 12, 1, 57, 50),
                Row(65, 1, 3600, 2, "ITEM_CH_SWORD_11_A_RARE", 9, 3, 10, 1, 11, 6, 12, 2, 15, 2, 32, 1, 33, 80, 61, 31, 63, "120.6")));
            pk2.Add(td + "skilldata_5000.txt", string.Join("\n",
                Row(65, 1, 100, 2, 40, 3, "SKILL_CH_SWORD_SMASH_A_01", 5, "SKILL_CH_SWORD_SMASH_A", 7, 3, 8, 1, 12, 300, 13, 700, 22, 1, 34, 257, 62, "SN_SKILL_SMASH"),
                Row(70, 1, 101, 3, "SKILL_CH_COLD_SHIELD_01", 7, 1, 8, 1, 68, "1685418593", 69, 180000),
                Row(65, 1, 102, 3, "SKILL_OP_HARMONY", 8, 1)));
            pk2.Add(td + "characterdata_45000.txt", Row(60, 1, 1954, 2, "MOB_CH_TIGER", 5, "SN_MOB_TIGER", 10, 2, 11, 1, 57, 8, 59, 350));
            pk2.Add(td + "textzonename.txt", string.Join("\n", Row(13, 1, 25000, 8, "Jangan"), Row(13, 1, 24700, 8, "Tiger Mountain")));
            pk2.Save(Path.Combine(dir, "Media.pk2"));

            // The data folder argument is null, so everything has to come from the Media.pk2.
            var db = new GameDatabase();
            Assert.True(db.LoadUniversal(dir, null, "169841", dir));

            Assert.Equal(ItemKind.HpPot, db.Items[5].Kind);
            Assert.Equal("Kırmızı İksir", db.Items[5].DisplayName);
            Assert.Equal(50, db.Items[5].MaxStack);
            Assert.Equal(ItemKind.SosSomSun, db.Items[3600].Kind);
            Assert.Equal(121u, db.Items[3600].MaxDurability);
            Assert.Equal(80, db.Items[3600].ReqLevel);
            Assert.Equal(110, db.DetectedCapLevel);

            var smash = db.Skills[100];
            Assert.Equal(SkillRole.Attack, smash.Role);
            // The display name joins the SN_SKILL_SMASH text with a level suffix.
            Assert.Equal("Smash Lv.3", smash.DisplayName);
            Assert.Equal(1000, smash.CastTimeMs);
            Assert.Equal("Bicheon", smash.MasteryName);
            Assert.Equal(SkillRole.Buff, db.Skills[101].Role);
            Assert.Equal(180000, db.Skills[101].DurationMs);
            // Skill 102 has a row in the table, yet it must not appear in Skills.
            Assert.False(db.Skills.ContainsKey(102));

            Assert.Equal("Kaplan", db.Mobs[1954].DisplayName);
            Assert.Equal(8, db.Mobs[1954].Level);
            Assert.Equal(350u, db.Mobs[1954].MaxHp);
            // Of the two zone rows, only 25000 is a safe town, and 24700 gets its zone text as its
            // label.
            Assert.True(db.IsSafeTownRegion(25000));
            Assert.False(db.IsSafeTownRegion(24700));
            Assert.Equal("Tiger Mountain", db.GetAreaLabel(24700));
        }

        [Fact]
        public void LoadUniversal_ReadsDataFolderTables()
        {
            string data = Path.Combine(dir, "data");
            Directory.CreateDirectory(data);
            // The first line is a header with only two columns; item 62 must still load from the
            // line after it.
            File.WriteAllText(Path.Combine(data, "items_80.tsv"), "id\tcode\n62\tITEM_ETC_ARROW_01\t3\t3\t4\t1\t0\t0\t0\t250\n");
            File.WriteAllText(Path.Combine(data, "skills_80.tsv"), "200\tSKILL_CH_WATER_HEAL\tSKILL_CH_WATER_HEAL_01\t1\t259\t1\t3000\t800\t0\t1\t0\t1\t0\n");
            File.WriteAllText(Path.Combine(data, "mobs_80.tsv"), "1900\tMOB_CH_TIGERWOMAN\t2\t1\t0\t3\t17\t40000\n");
            File.WriteAllText(Path.Combine(data, "regions_80.tsv"), "25000\t168\t97\tCHINA\t-\t0\n19000\t56\t74\tFORT_JA\t-\t1\n");
            File.WriteAllText(Path.Combine(data, "quests_80.tsv"), "1\tQNO_CH_TUTORIAL_01\n");

            var db = new GameDatabase();
            Assert.True(db.LoadUniversal(dir, data, "169841", dir));

            // LoadedFromMediaPk2 stays false because dir holds no Media.pk2 in this test.
            Assert.False(db.LoadedFromMediaPk2);
            Assert.Equal(ItemKind.Arrow, db.Items[62].Kind);
            Assert.Equal(250, db.Items[62].MaxStack);
            Assert.Equal(SkillRole.Heal, db.Skills[200].Role);
            Assert.Equal("Water Heal Lv.1", db.Skills[200].DisplayName);
            Assert.True(db.Mobs[1900].IsUnique);
            Assert.Equal("Jangan", db.GetAreaLabel(25000));
            Assert.True(db.IsSafeTownRegion(25000));
            // The two region rows differ in their last column, and only 19000 is a fortress; its
            // label is a fixed text rather than FORT_JA.
            Assert.True(db.IsFortressRegion(19000));
            Assert.Equal("Kale Bölgesi", db.GetAreaLabel(19000));
            // The quest label is derived from the code, as in QNO_CH_TUTORIAL_01 giving Ch
            // Tutorial 01.
            Assert.Equal("Ch Tutorial 01", db.Quests[1]);
        }

        /// <summary>
        /// Some cases share their type values and differ in other inputs. The purification pill and
        /// the QNO pill have the same types and land in different kinds, and the two swords differ
        /// in their code and in the last argument, 22 against 10.
        /// </summary>
        [Theory]
        [InlineData("ITEM_ETC_GOLD_01", 3, 5, 0, 0, 0, ItemKind.Gold)]
        [InlineData("ITEM_ETC_SCROLL_REVERSE_RETURN", 3, 3, 3, 0, 0, ItemKind.ReverseReturnScroll)]
        [InlineData("ITEM_ETC_SCROLL_RETURN_01", 3, 3, 1, 0, 0, ItemKind.ReturnScroll)]
        [InlineData("ITEM_ETC_CURE_ALL_01", 3, 2, 6, 0, 0, ItemKind.UniversalPill)]
        [InlineData("ITEM_ETC_PURIFICATION_PILL_01", 3, 2, 1, 0, 0, ItemKind.PurificationPill)]
        [InlineData("ITEM_QNO_PILL_01", 3, 2, 1, 0, 0, ItemKind.Other)]
        [InlineData("ITEM_COS_P_HGP_POTION_01", 3, 1, 9, 0, 0, ItemKind.PetHgp)]
        [InlineData("ITEM_CH_SWORD_08_A", 1, 6, 2, 0, 22, ItemKind.Equip8DG)]
        [InlineData("ITEM_CH_SWORD_03_A", 1, 6, 2, 0, 10, ItemKind.TrashEquip)]
        public void ClassifyItemKind_SortsByTypesAndCode(string code, byte t2, byte t3, byte t4, byte rarity, int cls, ItemKind kind)
        {
            Assert.Equal(kind, GameDatabase.ClassifyItemKind(code, t2, t3, t4, rarity, cls));
        }

        /// <summary>
        /// The same smash code comes out Passive when the activity argument is 0, so that argument
        /// wins over the code; the party flag is not checked.
        /// </summary>
        [Theory]
        [InlineData("SKILL_CH_SWORD_SMASH_A_01", 1, false, true, SkillRole.Attack)]
        [InlineData("SKILL_CH_FIRE_GIGONGTA_01", 1, true, false, SkillRole.Imbue)]
        [InlineData("SKILL_EU_CLERIC_RESURRECTION_A", 1, false, true, SkillRole.Res)]
        [InlineData("SKILL_CH_WATER_HEAL_01", 1, false, true, SkillRole.Heal)]
        [InlineData("SKILL_CH_FIRE_SHIELD_01", 1, false, true, SkillRole.Buff)]
        [InlineData("SKILL_CH_SWORD_SMASH_A_01", 0, false, true, SkillRole.Passive)]
        public void ClassifySkill_SortsByActivityFlagsAndCode(string code, int act, bool imbue, bool target, SkillRole role)
        {
            SkillRole got;
            bool party;
            GameDatabase.ClassifySkill(code, act, imbue, target, out got, out party);
            Assert.Equal(role, got);
        }
    }

    /// <summary>
    /// Writes a small Media.pk2: a 256-byte header, then for each folder its directory blocks
    /// (20 entries of 128 bytes, encrypted with MediaPk2Reader's own cipher, chained through the
    /// last entry), followed by its files' bytes unencrypted.
    /// </summary>
    internal sealed class Pk2Writer
    {
        /// <summary>
        /// The folder tree: each key maps to a byte array for a file or to a nested dictionary for
        /// a folder, and the ordinal order fixes the order of the entries in the blocks.
        /// </summary>
        private readonly SortedDictionary<string, object> root = new SortedDictionary<string, object>(StringComparer.Ordinal);

        public Pk2Writer Add(string path, string text)
        {
            return Add(path, Encoding.UTF8.GetBytes(text));
        }

        public Pk2Writer Add(string path, byte[] data)
        {
            // Splits the path on '/', creates any missing folders along the way and stores the
            // data under the last part; adding the same path again replaces its data.
            var parts = path.Split('/');
            var folder = root;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!folder.ContainsKey(parts[i])) folder[parts[i]] = new SortedDictionary<string, object>(StringComparer.Ordinal);
                folder = (SortedDictionary<string, object>)folder[parts[i]];
            }
            folder[parts[parts.Length - 1]] = data;
            return this;
        }

        public void Save(string file)
        {
            var ms = new MemoryStream();
            // SetLength reserves a zeroed 256-byte header, so the root folder's blocks start at
            // offset 256.
            ms.SetLength(256);
            WriteFolder(ms, root);
            File.WriteAllBytes(file, ms.ToArray());
        }

        /// <summary>
        /// Reserves this folder's blocks at the end of the stream first and appends each file's
        /// bytes or subfolder after them. Only then does it encrypt the blocks and write them back
        /// at their start, since the entries hold offsets that are known only once the contents are
        /// placed. Returns the offset of the first block, which the parent stores as the folder
        /// entry's position.
        /// </summary>
        private static long WriteFolder(MemoryStream ms, SortedDictionary<string, object> folder)
        {
            var names = folder.Keys.ToList();
            long start = ms.Length;
            // Blocks are always whole, 20 entries or 2560 bytes each, and an empty folder still
            // gets one; 25 names need (25 + 19) / 20 = 2 blocks, or 5120 bytes.
            var blocks = new byte[Math.Max(1, (names.Count + 19) / 20) * 2560];
            ms.SetLength(start + blocks.Length);
            for (int i = 0; i < names.Count; i++)
            {
                var data = folder[names[i]] as byte[];
                long pos = ms.Length;
                if (data != null) { ms.Position = pos; ms.Write(data, 0, data.Length); }
                else pos = WriteFolder(ms, (SortedDictionary<string, object>)folder[names[i]]);
                int o = i * 128;
                // Entry layout: the type at offset 0 (2 for a file, 1 for a folder), the ASCII
                // name from offset 1, the position as a long at 106 and the size as an int at 114,
                // so a name must fit in the 105 bytes before 106. Folders get size 0.
                blocks[o] = (byte)(data != null ? 2 : 1);
                Encoding.ASCII.GetBytes(names[i]).CopyTo(blocks, o + 1);
                BitConverter.GetBytes(pos).CopyTo(blocks, o + 106);
                BitConverter.GetBytes(data != null ? data.Length : 0).CopyTo(blocks, o + 114);
                // When more names follow, the twentieth entry of a block also gets the offset of
                // the next block at 118; for i = 19 that is start + 2560.
                if (i % 20 == 19 && i + 1 < names.Count) BitConverter.GetBytes(start + (i / 20 + 1) * 2560L).CopyTo(blocks, o + 118);
            }
            // The whole block area is encrypted in place; its length is a multiple of 2560 and so
            // also of Blowfish's eight-byte block.
            MediaPk2Reader.CreatePk2Blowfish().EncryptInPlace(blocks, 0, blocks.Length);
            ms.Position = start;
            ms.Write(blocks, 0, blocks.Length);
            return start;
        }
    }
}
