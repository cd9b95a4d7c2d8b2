/*
 * Tests of the bot's settings file: a stable text for autosave and undo, full-replace loading,
 * JSON export and import, and reset.
 */
using System;
using System.IO;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    public class BotConfigTests
    {
        /// <summary>
        /// Fills in values of several kinds that a text format can get wrong: a non-ASCII name, a
        /// fractional float, a ulong beyond the range of uint, an unsorted id list, two
        /// dictionaries, and a rule string holding colons, a semicolon and an equals sign.
        /// </summary>
        private static BotConfig Sample()
        {
            var c = new BotConfig();
            c.ActiveProfileName = "Kılıççı";
            c.HpPotPercent = 61;
            c.AreaCenterX = 6433.25f;
            c.KeepGoldAmount = 12345678901UL;
            c.SecondaryWeaponSlot = 14;
            // The order 30, 10, 20 has to survive a save and load unchanged, as the first test
            // checks.
            c.AttackSkillIds.AddRange(new uint[] { 30, 10, 20 });
            c.MobPreferences[9] = MobPreference.Avoid;
            c.MobPreferences[3] = MobPreference.Priority;
            c.SkillTargetFilters[10] = SkillTargetFilter.NormalOnly;
            c.SetStr("ItemFilter_Rules", "1234:PS;77:D=x");
            c.SetBool("Zerk_OnUnique", false);
            return c;
        }

        [Fact]
        public void SaveLoadSave_GivesSameText()
        {
            string path = Path.GetTempFileName();
            try
            {
                BotConfig c = Sample();
                c.Save(path);
                byte[] first = File.ReadAllBytes(path);
                var loaded = new BotConfig();
                loaded.Load(path);
                loaded.Save(path);
                // Saving the loaded copy must give exactly the bytes of the first save, so any
                // field the load drops, alters or reorders shows up here.
                Assert.Equal(first, File.ReadAllBytes(path));
                Assert.Equal("1234:PS;77:D=x", loaded.GetStr("ItemFilter_Rules", ""));
                Assert.Equal(new uint[] { 30, 10, 20 }, loaded.AttackSkillIds);
                // ZerkMode was never set in the sample, and after the load it must still be null
                // rather than an empty string.
                Assert.Null(loaded.ZerkMode);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void UndoSnapshot_RestoresValuesAndClearsLists()
        {
            var c = new BotConfig();
            string snap = c.SerializeToIniString();
            c.HpPotPercent = 10;
            c.BuffSkillIds.Add(5);
            c.SetInt("RelogDelaySec", 30);
            // The snapshot holds the defaults, and loading it replaces the whole config. Values
            // set after the snapshot are undone, list entries are removed, and the extra
            // RelogDelaySec key is dropped, which makes GetInt return the fallback 8.
            c.LoadFromIniString(snap);
            Assert.Equal(72, c.HpPotPercent);
            Assert.Empty(c.BuffSkillIds);
            Assert.Equal(8, c.GetInt("RelogDelaySec", 8));
            // Serialising again after the load must match the snapshot text exactly.
            Assert.Equal(snap, c.SerializeToIniString());
        }

        [Fact]
        public void JsonExportAndIniProfile_ImportRestoreValues()
        {
            string json = Path.GetTempFileName(), ini = Path.GetTempFileName();
            try
            {
                BotConfig c = Sample();
                c.ExportToJson(json);
                c.Save(ini);
                // ImportFromJson is given both the JSON export and the ini save, and each must
                // rebuild the same ini text as the source config.
                foreach (string path in new[] { json, ini })
                {
                    var imported = new BotConfig();
                    string err;
                    Assert.True(imported.ImportFromJson(path, out err), err);
                    Assert.Equal(c.SerializeToIniString(), imported.SerializeToIniString());
                }
                // An unterminated object must make the import return false with a non-empty error
                // message.
                File.WriteAllText(json, "{ bozuk");
                string err2;
                Assert.False(new BotConfig().ImportFromJson(json, out err2));
                Assert.False(string.IsNullOrEmpty(err2));
            }
            finally { File.Delete(json); File.Delete(ini); }
        }

        [Fact]
        public void ResetToDefaults_KeepsLoginAndServer()
        {
            BotConfig c = Sample();
            c.AutoLoginUser = "oyuncu";
            c.AutoLoginEnabled = true;
            c.SetStr("Server_Host", "127.0.0.1");
            // The reset keeps the login settings and Server_Host, while HpPotPercent, the attack
            // skills and the item rules go back to their defaults: 72, empty and empty.
            c.ResetToDefaults();
            Assert.Equal("oyuncu", c.AutoLoginUser);
            Assert.True(c.AutoLoginEnabled);
            Assert.Equal("127.0.0.1", c.GetStr("Server_Host", ""));
            Assert.Equal(72, c.HpPotPercent);
            Assert.Empty(c.AttackSkillIds);
            Assert.Equal("", c.GetStr("ItemFilter_Rules", ""));
        }
    }
}
