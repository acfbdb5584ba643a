/*
 * Checks that a chat message handed to the receiver reaches the chat log, and that short ids made
 * from any 64-bit input, including zero and the maximum, stay from 1 to 900000 and repeat for the
 * same input.
 */
using Xunit;

namespace Torrara.Tests
{
    public class MessageTests
    {
        [Fact]
        public void A_chat_line_from_another_player_reaches_the_chat_through_the_router()
        {
            _ = Started.Plugin;
            Started.Hear(4242, PartyChat.ChatMessage, KillNet.ToEveryone, w => w.Write("hello from far away"));
            KillNet.Receive(Host.Dispatch);
            Assert.Contains(PartyChat.Lines, l => l.Text.Contains("hello from far away"));
        }

        [Fact]
        public void Short_ids_stay_in_their_readable_range()
        {
            foreach (ulong steam in new[] { 0UL, 1UL, 76561197960265728UL, ulong.MaxValue })
                Assert.InRange(SteamNet.IdOf(steam), 1, 900000);
            Assert.Equal(SteamNet.IdOf(76561197960265729UL), SteamNet.IdOf(76561197960265729UL));
        }
    }
}
