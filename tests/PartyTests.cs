/*
 * Tests of the party jobs with two bots in one stand-in world (WorldFixture): an invitation by
 * name, which the bot leaves to the player without auto accept, forms the party, whose data
 * follows a member's move and ends with a kick; the automatic answer to an invitation follows the
 * name list; a party match entry is listed, joined through its master's answer and deleted.
 */
using Stubs;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test builds its own WorldFixture in a using block, so its world and bots are disposed
    /// at the end.
    /// </summary>
    public sealed class PartyTests
    {
        [Fact]
        public void InviteByName_LeftToThePlayerWithoutAutoAccept_FormsTheParty_ThatFollowsAMoveAndEndsWithAKick()
        {
            using (var w = new WorldFixture())
            {
                w.Login();
                // LoginVeli logs in a second bot as Veli in the same world as the main bot.
                BotEngine veli = w.LoginVeli();
                bool invited = false;
                // The flag is set when an invitation packet, 0x3080, reaches Veli.
                veli.Proxy.OnServerPacket += p => { if (p.Opcode == 0x3080) invited = true; };
                // The invitation by name is sent only after Veli appears in the main bot's list of
                // nearby players.
                WorldFixture.WaitFor(() => w.Bot.PartyPet.NearbyPlayers.ContainsKey(w.Veli.UniqueId));

                // AutoAcceptParty is not set here, so Veli's bot leaves the invitation unanswered
                // and the test sends the answer itself.
                Assert.True(w.Bot.PartyPet.InvitePlayerByName("Veli"));
                WorldFixture.WaitFor(() => invited);
                var yes = new SilkroadPacket(0x3080);
                yes.WriteByte(1);
                veli.Proxy.SendToAgentServer(yes);
                // w.Next reads what the world server received; the answer's first byte is the 1
                // just sent.
                Assert.Equal(1, w.Next(0x3080).ReadByte());
                WorldFixture.WaitFor(() => w.Bot.PartyPet.Members.ContainsKey(w.Veli.UniqueId) && veli.PartyPet.Members.ContainsKey(w.Character.UniqueId));
                Assert.Equal(w.Character.UniqueId, veli.PartyPet.LeaderId);

                veli.SendWalkTo(w.Veli.X, w.Veli.Y + 20);
                // Veli starts at SpotY, so the inviter's copy of Veli's member data must show Y
                // near SpotY + 20, within one unit.
                WorldFixture.WaitFor(() => System.Math.Abs(w.Bot.PartyPet.Members[w.Veli.UniqueId].WorldY - (WorldFixture.SpotY + 20)) < 1);

                w.Bot.PartyPet.SendPartyKick(w.Veli.UniqueId);
                // A kick must clear the party on both sides.
                WorldFixture.WaitFor(() => w.Bot.State.PartyMemberCount == 0 && veli.State.PartyMemberCount == 0);
            }
        }

        [Fact]
        public void PartyInvite_IsRefusedFromAnUnlistedName_AndAcceptedFromAListedOne()
        {
            using (var w = new WorldFixture())
            {
                w.Bot.Config.AutoAcceptParty = true;
                // The main bot, Alim, accepts invitations only from Kara, so Veli's invitation is
                // refused.
                w.Bot.Config.PartyWhitelist = "Kara";
                w.Login();
                BotEngine veli = w.LoginVeli();
                veli.Config.AutoAcceptParty = true;
                // Veli's list names Alim after a comma and a space, so entries must be split and
                // trimmed for Alim to match.
                veli.Config.PartyWhitelist = "Kara, Alim";
                WorldFixture.WaitFor(() => w.Bot.PartyPet.NearbyPlayers.ContainsKey(w.Veli.UniqueId) && veli.PartyPet.NearbyPlayers.ContainsKey(w.Character.UniqueId));

                Assert.True(veli.PartyPet.InvitePlayerByName("Alim"));
                // Answer 2 is the refusal of Veli's invitation by Alim's bot.
                Assert.Equal(2, w.Next(0x3080).ReadByte());
                Assert.True(w.Bot.PartyPet.InvitePlayerByName("Veli"));
                Assert.Equal(1, w.Next(0x3080).ReadByte());
                // Two members means both sides are counted once the party is formed.
                WorldFixture.WaitFor(() => w.Bot.State.PartyMemberCount == 2);
            }
        }

        [Fact]
        public void PartyMatchEntry_IsListed_JoinedThroughItsMaster_AndDeletedOrEndedWithTheSession()
        {
            using (var w = new WorldFixture())
            {
                // Auto accept on the master's side lets the join request below be answered without
                // the test.
                w.Bot.Config.AutoAcceptParty = true;
                w.Login();
                BotEngine veli = w.LoginVeli();
                SilkroadPacket list = null;
                veli.Proxy.OnServerPacket += p => { if (p.Opcode == 0xB06C) list = p; };
                Assert.True(w.Bot.StatParty.OpenPartyMatchNow());
                // ActivePartyMatchId becomes non-zero only after the listing is confirmed.
                WorldFixture.WaitFor(() => w.Bot.StatParty.ActivePartyMatchId != 0);

                veli.Proxy.SendToAgentServer(new SilkroadPacket(0x706C));
                WorldFixture.WaitFor(() => list != null);
                // The reply starts with two bytes, each 1, then the entry id and the master's
                // name.
                Assert.Equal(1, list.ReadByte());
                Assert.Equal(1, list.ReadByte());
                var join = new SilkroadPacket(0x706D);
                // The entry id read from the list is copied into the join request, so the request
                // names the listed entry.
                join.WriteUInt(list.ReadUInt());
                Assert.Equal("Alim", list.ReadAscii());
                veli.Proxy.SendToAgentServer(join);
                WorldFixture.WaitFor(() => w.Bot.PartyPet.Members.ContainsKey(w.Veli.UniqueId) && veli.PartyPet.Members.ContainsKey(w.Character.UniqueId));

                Assert.True(w.Bot.StatParty.DeletePartyMatchNow());
                WorldFixture.WaitFor(() => w.Bot.StatParty.ActivePartyMatchId == 0);

                // A lost session takes its listing with it, so the next session lists anew.
                Assert.True(w.Bot.StatParty.OpenPartyMatchNow());
                WorldFixture.WaitFor(() => w.Bot.StatParty.ActivePartyMatchId != 0);
                // Dropping the session must reset ActivePartyMatchId to 0 without a delete
                // request.
                w.Bot.Proxy.DisconnectSession();
                WorldFixture.WaitFor(() => w.Bot.StatParty.ActivePartyMatchId == 0);
            }
        }
    }
}
