/*
 * Sets up the stand-in's world at its start: the game data from a folder of tables (the same ones
 * the bot reads) and a world file of one record a line, fields split by blanks, '#' lines skipped:
 *   town X Y                                  where rebirth and the return scroll bring a character
 *   spawn REFID X Y                           a monster or NPC
 *   drop REFID                                an item each killed monster leaves
 *   shop NPCREFID TAB SLOT REFID PRICE        a good of an NPC shop
 *   fuse PERCENT SEED                         the elixir fuse's success chance and the chances' seed
 *   badstatus PERCENT                         the chance of a monster's hit to set a bad status
 *   speeddrug SKILLID                         the buff a speed drug gives
 *   material REFID                            an item each dismantle gives
 *   account USER PASS                         an account; the char lines below are its characters
 *   char NAME REFID LEVEL HP MP X Y GOLD      a character; the lines below are its own:
 *   item SLOT REFID QUANTITY, skill ID, mastery ID LEVEL, quest ID MONSTER COUNT KILLED
 */
using System;
using System.Globalization;
using System.IO;
using TorleTia.Core;

namespace Stubs
{
    public sealed partial class GameServer
    {
        public void LoadWorld(string dataDir, string worldFile)
        {
            Db = new GameDatabase();
            Db.LoadFromFolder(dataDir);
            StandInAccount account = null;
            StandInCharacter c = null;
            foreach (string line in File.ReadLines(worldFile))
            {
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#")) continue;
                switch (f[0])
                {
                    case "town":
                        TownX = F(f[1]);
                        TownY = F(f[2]);
                        break;
                    case "spawn":
                        AddEntity(uint.Parse(f[1]), F(f[2]), F(f[3]));
                        break;
                    case "drop":
                        MobDrops.Add(uint.Parse(f[1]));
                        break;
                    case "shop":
                        ShopGoods.Add(new StandInShopItem { NpcRefObjId = uint.Parse(f[1]), Tab = byte.Parse(f[2]), Slot = byte.Parse(f[3]), RefObjId = uint.Parse(f[4]), Price = uint.Parse(f[5]) });
                        break;
                    case "fuse":
                        FuseSuccessPercent = int.Parse(f[1]);
                        Seed = int.Parse(f[2]);
                        break;
                    case "badstatus":
                        BadStatusPercent = int.Parse(f[1]);
                        break;
                    case "speeddrug":
                        SpeedDrugSkill = uint.Parse(f[1]);
                        break;
                    case "material":
                        DismantleMaterials.Add(uint.Parse(f[1]));
                        break;
                    case "account":
                        account = Accounts[f[1]] = new StandInAccount { User = f[1], Pass = f[2] };
                        break;
                    case "char":
                        c = new StandInCharacter { Name = f[1], RefObjId = uint.Parse(f[2]), Level = byte.Parse(f[3]), X = F(f[6]), Y = F(f[7]), Gold = ulong.Parse(f[8]) };
                        c.Hp = c.MaxHp = uint.Parse(f[4]);
                        c.Mp = c.MaxMp = uint.Parse(f[5]);
                        account.Characters.Add(c);
                        break;
                    case "item":
                        c.Items[byte.Parse(f[1])] = new StandInItem { RefObjId = uint.Parse(f[2]), Quantity = ushort.Parse(f[3]) };
                        break;
                    case "skill":
                        c.Skills.Add(uint.Parse(f[1]));
                        break;
                    case "mastery":
                        c.Masteries[uint.Parse(f[1])] = byte.Parse(f[2]);
                        break;
                    case "quest":
                        c.Quests.Add(new StandInQuest { Id = uint.Parse(f[1]), MobRefObjId = uint.Parse(f[2]), Count = uint.Parse(f[3]), Killed = uint.Parse(f[4]) });
                        break;
                }
            }
        }

        private static float F(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
