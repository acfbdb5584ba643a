/*
 * Runs a full party round trip across two game processes. This process makes a party, and a second
 * process is scripted to join it by the code. The test then checks this side's member list and the
 * text the second process printed before it quit.
 */
using Xunit;

namespace Torrara.Tests
{
    public class PartyTests
    {
        [Fact]
        public async System.Threading.Tasks.Task A_party_made_here_is_found_by_its_code_and_joined_by_another_player()
        {
            _ = Started.Plugin;
            ServerList.CreateParty();
            Assert.True(Started.Until(() => ServerList.InParty && ServerList.Code.Length > 0, 10f), "no party made");
            string code = ServerList.Code;
            // The steps run in order in the second process, and its standard output, read below,
            // must hold the party lines it showed.
            var other = Started.Other("Bob", "76561190000000012", "frames 60", "click PARTY", "click JOIN BY CODE",
                "type " + code, "press Enter", "wait 6", "ui", "quit");
            try
            {
                Assert.True(Started.Until(() => Party.Members.Exists(m => m.Name == "Bob"), 40f), "Bob never joined");
                Assert.Equal(2, Party.Members.Count);
                Assert.True(SteamNet.IAmOwner);
                // Reading starts before the wait for exit, so the redirected output is drained
                // while the process still runs.
                var shown = other.StandardOutput.ReadToEndAsync();
                Assert.True(Started.Until(() => other.HasExited, 30f), "Bob never finished");
                string text = await shown;
                Assert.Contains("In Tester's party", text);
                Assert.Contains("-- SQUAD 2/", text);
            }
            finally
            {
                // Kill(true) ends the whole process tree if it hung, and leaving the party lets
                // later tests make a new one.
                if (!other.HasExited) other.Kill(true);
                ServerList.LeaveParty();
            }
        }
    }
}
