/*
 * Tests of the bot engine's packet dispatch through the relay against the stand-in world
 * (WorldFixture): the login that selects the named character and reads its data and inventory,
 * a bot started after login that kills a monster and picks up its drop, a bag item the filter
 * marks dropped, an HP potion used when a monster's hits bring HP under the threshold, and the
 * rebirth in town that follows a death
 * (or, with the resurrection scroll switched on, the revival in place).
 */
using System.Linq;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    public sealed class WorldTests
    {
        [Fact]
        public void Login_SelectsTheNamedCharacter_ReadsItsDataInventoryAndSurroundings()
        {
            using (var w = new WorldFixture())
            {
                w.Login();
                // The first ASCII string in the 0x7001 packet the server received is the chosen
                // character's name.
                Assert.Equal("Alim", w.Next(0x7001).ReadAscii());
                var st = w.Bot.State;
                // The lobby lists the characters in the order the fixture added them to the
                // account.
                Assert.Equal(new[] { "Veli", "Alim" }, w.Bot.LiveLobbyChars.Select(c => c.Name));
                Assert.Equal("Alim", st.CharName);
                Assert.Equal(10, st.Level);
                Assert.Equal(5000UL, st.Gold);
                Assert.Equal(1000u, st.MaxHp);
                Assert.Equal(20, w.Bot.CountInventoryItems(ItemKind.HpPot));
                // Slot 16 is where the fixture put the resurrection scroll.
                Assert.Equal(16, w.Bot.FindInventoryItem(ItemKind.ResScroll).Slot);
                Assert.NotNull(w.Bot.FindInventoryItem(ItemKind.ReturnScroll));
                Assert.Contains(WorldFixture.AttackSkill, st.LearnedSkills);
                // The ±0.1 range absorbs float rounding of the spawn position.
                Assert.InRange(st.WorldX, WorldFixture.SpotX - 0.1, WorldFixture.SpotX + 0.1);
                Assert.False(w.Db.IsSafeTownRegion(st.RegionId));
                // Monster spawns can arrive after InGame, so the count is waited for. Town NPCs
                // are expected only once the bot is in town, as the rebirth test checks.
                WorldFixture.WaitFor(() => st.Mobs.Count == 3);
                Assert.Empty(st.Npcs);
            }
        }

        [Fact]
        public void BotStartedAfterLogin_KillsAMonsterAndPicksUpItsDrop()
        {
            using (var w = new WorldFixture())
            {
                // With auto-start on, the test never calls StartBot, so BotRunning shows the login
                // started it.
                w.Bot.Config.AutoStartBotAfterLogin = true;
                w.Bot.Config.AttackSkillIds.Add(WorldFixture.AttackSkill);
                // The fixture's only configured drop is the elixir, so the pickup check depends on
                // this switch.
                w.Bot.Config.LootElixirPowder = true;
                w.Login();
                WorldFixture.WaitFor(() => w.Bot.BotRunning);
                WorldFixture.WaitFor(() => w.Bot.State.Kills >= 1, 20);
                WorldFixture.WaitFor(() => w.Bot.CountInventoryItems(ItemKind.Elixir) >= 1, 20);
                Assert.True(w.Bot.State.SessionExp > 0);
            }
        }

        [Fact]
        public void FilterMarkedItem_IsDroppedAndLeavesTheBag()
        {
            using (var w = new WorldFixture())
            {
                // A view range of 5 hides all three monsters, which stand about 8 to 10 units
                // away. The bot then has nothing to hunt while it handles the filter.
                w.Server.ViewRange = 5;
                w.Login();
                w.Bot.Config.SetStr("ItemFilter_Rules", WorldFixture.ResScroll + ":X");
                // The rule is written to the config after login, and syncing pushes it to the
                // engines that act on it.
                w.Bot.SyncConfigToEngines();
                w.Bot.StartBot();
                // The body is exactly two bytes, and the second is slot 16, where the scroll sits.
                Assert.Equal(new byte[] { 7, 16 }, w.Next(0x7034).GetBytes());
                WorldFixture.WaitFor(() => w.Bot.FindInventoryItem(ItemKind.ResScroll) == null);
            }
        }

        [Fact]
        public void HpUnderThreshold_UsesAnHpPotion()
        {
            using (var w = new WorldFixture())
            {
                // Each hit takes 400 of the 1000 HP, so two hits leave 200.
                w.Server.MobDamage = 400;
                w.Bot.Config.AttackSkillIds.Add(WorldFixture.AttackSkill);
                w.Login();
                w.Bot.StartBot();
                var use = w.Next(0x704C, 20);
                // The first byte is 13, the HP potion's slot.
                Assert.Equal(13, use.ReadByte());
                WorldFixture.WaitFor(() => w.Bot.CountInventoryItems(ItemKind.HpPot) < 20);
                // The MP potions stay at 20, so only an HP potion was used.
                Assert.Equal(20, w.Bot.CountInventoryItems(ItemKind.MpPot));
            }
        }

        /// <summary>Hunts without potions among monsters that kill in one hit, until the first death.</summary>
        private static void HuntUntilDeath(WorldFixture w, bool resScroll)
        {
            // 5000 damage against 1000 HP kills in one hit.
            w.Server.MobDamage = 5000;
            w.Bot.Config.AttackSkillIds.Add(WorldFixture.AttackSkill);
            // Potions are off so nothing delays the death.
            w.Bot.Config.AutoPotEnabled = false;
            w.Bot.Config.AutoReturnAfterDeath = true;
            // A wait of 0 seconds lets the bot act on death at once.
            w.Bot.Config.SetInt("Death_WaitResSec", 0);
            // This switch is the only difference between the two death tests.
            w.Bot.Config.SetBool("Scroll_ResScroll", resScroll);
            w.Login();
            w.Bot.StartBot();
            WorldFixture.WaitFor(() => w.Bot.State.DeathCount == 1, 20);
        }

        [Fact]
        public void Death_IsFollowedByRebirthInTown()
        {
            using (var w = new WorldFixture())
            {
                HuntUntilDeath(w, false);
                // The 0x3053 packet must reach the server before the town check.
                w.Next(0x3053);
                // The bot counts as reborn in town once it is alive again and in Jangan's core
                // region.
                WorldFixture.WaitFor(() => !w.Bot.State.IsDead && w.Bot.State.RegionId == TownCatalog.Jangan.CoreRegionId);
                // Rebirth restores the full 1000 HP.
                Assert.Equal(1000u, w.Bot.State.CurHp);
                // Three NPCs are the potion seller, storage and gate the fixture placed in Jangan.
                WorldFixture.WaitFor(() => w.Bot.State.Npcs.Count == 3);
            }
        }

        [Fact]
        public void Death_WithResurrectionScrollOn_RevivesInPlace()
        {
            using (var w = new WorldFixture())
            {
                HuntUntilDeath(w, true);
                // Damage drops to 1 so the revived character lives long enough for the checks.
                w.Server.MobDamage = 1;
                // Slot 16 holds the resurrection scroll.
                Assert.Equal(16, w.Next(0x704C).ReadByte());
                WorldFixture.WaitFor(() => !w.Bot.State.IsDead);
                // A region outside the safe town means the character revived in place rather than
                // in town.
                Assert.False(w.Db.IsSafeTownRegion(w.Bot.State.RegionId));
                // The only scroll is used up.
                Assert.Null(w.Bot.FindInventoryItem(ItemKind.ResScroll));
            }
        }
    }
}
