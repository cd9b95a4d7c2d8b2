/*
 * Tests of the engine's skill upgrade and training area switch against the stand-in world
 * (WorldFixture): a hunting bot that learns its attack skill's next level by itself keeps
 * attacking with that level, and a level-up to the active area's switch level moves the bot to
 * the next area.
 */
using System;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test builds its own WorldFixture inside a using block, and disposing it tears down that
    /// test's bot, relay, server and data folder.
    /// </summary>
    public sealed class SkillAndAreaTests
    {
        [Fact]
        public void AutoSkillUpgrade_KeepsAttackingWithTheNewLevel()
        {
            using (var w = new WorldFixture())
            {
                const uint next = 31;
                // Skill 31 goes into the database under skill 30's base name, with a second-level
                // code name, and costs 3 skill points to learn.
                w.Db.AddOrUpdateSkill(next, "SKILL_CH_COLD_GIGONGSA_A", "SKILL_CH_COLD_GIGONGSA_A_02", 2, 274, 1, 1000, 300, 0, 0, true, 1, false, false, null, null, reqLearnSp: 3);
                // Three points exactly covers the 3 that skill 31 asks for.
                w.Character.SkillPoints = 3;
                w.Bot.Config.AutoMasterySkillUp = true;
                w.Bot.Config.AttackSkillIds.Add(WorldFixture.AttackSkill);
                w.Login();
                w.Bot.StartBot();
                // The server must record skill 31 first. The bot's learned list must then drop
                // skill 30, which shows the bot read the upgrade back and did not only send it.
                WorldFixture.WaitFor(() => w.Character.Skills.Contains(next), 20);
                WorldFixture.WaitFor(() => !w.Bot.State.LearnedSkills.Contains(WorldFixture.AttackSkill));
                // The config's attack list holds only the new id, so the old id was swapped out
                // rather than kept next to it.
                Assert.Equal(new[] { next }, w.Bot.Config.AttackSkillIds);
                // The kill count is taken after the upgrade so that a later rise proves attacks
                // with the new level still land.
                int kills = w.Bot.State.Kills;
                WorldFixture.WaitFor(() => w.Bot.State.Kills > kills, 20);
            }
        }

        [Fact]
        public void LevelUpToTheAreasSwitchLevel_MovesTheBotToTheNextArea()
        {
            using (var w = new WorldFixture())
            {
                // Area B's centre is 80 units past the hunting spot. The two recorded waypoints at
                // +40 and +80 give the walk to B a route.
                float nextY = WorldFixture.SpotY + 80;
                // One experience point short of level 10's maximum, so the next experience gain
                // takes the character to level 11.
                w.Character.Exp = w.Db.GetMaxExpForLevel(10) - 1;
                w.Bot.Config.AttackSkillIds.Add(WorldFixture.AttackSkill);
                // Area A's switch level 11 matches the level the character reaches. B has no
                // switch level and is last in the list.
                w.Bot.Mellezo.TrainingAreas.Add(new NamedTrainingArea { Name = "A", CenterX = WorldFixture.SpotX, CenterY = WorldFixture.SpotY, AutoSwitchLevel = 11 });
                w.Bot.Mellezo.TrainingAreas.Add(new NamedTrainingArea { Name = "B", CenterX = WorldFixture.SpotX, CenterY = nextY });
                w.Bot.Config.RecordedRoute.Add(NavMeshPathfinder.MakeWaypoint(WorldFixture.SpotX, WorldFixture.SpotY + 40));
                w.Bot.Config.RecordedRoute.Add(NavMeshPathfinder.MakeWaypoint(WorldFixture.SpotX, nextY));
                w.Login();
                w.Bot.StartBot();
                WorldFixture.WaitFor(() => w.Bot.State.Level == 11, 20);
                WorldFixture.WaitFor(() => w.Bot.Mellezo.ActiveTrainingAreaIndex == 1);
                // The bot must actually arrive within 10 units of B's Y, not just change the
                // index.
                WorldFixture.WaitFor(() => Math.Abs(w.Character.Y - nextY) < 10, 20);
            }
        }
    }
}
