/*
 * Checks that pet commands sent through chat run for the player who sent them and answer as shouts
 * under that player's name, that a marked request repeated with the same id runs only once, and
 * that a chat listing shows only the sender's pets. Each test works inside a using-scoped Session,
 * either typing lines or calling Chat.RPC_ChatMessage directly the way a message from another peer
 * would arrive.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DecorativePet.Tests
{
    public sealed class ChatTests
    {
        /// <summary>
        /// The marker is a zero-width space and a tag; the tests follow it with a request id, a bar
        /// and the command, as in "first|pet spawn Wolf A".
        /// </summary>
        private const string Marked = "\u200B[DecorativePetCmd] ";

        [Fact]
        public void ChatPetCommandRunsForSenderAndAnswersAsShout()
        {
            using (Session session = new Session())
            {
                string output = session.Type("/pet spawn Boar Bob", "/pet list", "/pet follow");
                Assert.Contains("[Shout] Player: [DecorativePet] Spawned Boar 'Bob' for Player.", output);
                Assert.Contains("[Shout] Player: [DecorativePet] Boar 'Bob' — owner: Player", output);
                Assert.Contains("[Shout] Player: [DecorativePet] Pet mode: follow.", output);
                // The typed command itself must never show up in chat; only the replies do.
                Assert.DoesNotContain("pet spawn", output);
                Assert.Equal("Player", Session.Zdo(Session.All<Character>("Boar").Single(), "owner"));
                Assert.Contains("[Normal] Player: /hello", session.Type("/hello"));
                Chat.instance.m_input.text = "hello there";
                Chat.instance.InputText();
                Assert.EndsWith("[Normal] Player: hello there\n", session.Output);
            }
        }

        [Fact]
        public void RepeatedRequestRunsOnceAndNewRequestRunsAgain()
        {
            using (Session session = new Session())
            {
                UserInfo sender = new UserInfo { Name = "Player" };
                // Type 2 is Talker.Type.Shout (Whisper 0, Normal 1); the next message repeats the
                // id "first" and must not spawn a second wolf.
                Chat.instance.RPC_ChatMessage(7L, new Vector3(0f, 0f, 0f), 2, sender, Marked + "first|pet spawn Wolf A");
                Chat.instance.RPC_ChatMessage(7L, new Vector3(0f, 0f, 0f), 2, sender, Marked + "first|pet spawn Wolf A");
                Assert.Single(Session.All<Character>("Wolf"));
                Chat.instance.RPC_ChatMessage(7L, new Vector3(0f, 0f, 0f), 2, sender, Marked + "second|pet spawn Wolf A");
                Assert.Equal(2, Session.All<Character>("Wolf").Length);
            }
        }

        [Fact]
        public void ChatListShowsOnlyTheSendersPets()
        {
            using (Session session = new Session())
            {
                Chat.instance.RPC_ChatMessage(9L, new Vector3(10f, 0f, 0f), 2, new UserInfo { Name = "Other" }, Marked + "x|pet spawn Deer Bambi");
                // The pet is expected 2 m along x from the position the message carries (10
                // becomes 12) and 1.5 m below it.
                Assert.Equal(new Vector3(12f, -1.5f, 0f), Session.All<Character>("Deer").Single().transform.position);
                session.Type("pet spawn Wolf Rex");
                string chat = session.Type("/pet list");
                Assert.Contains("Wolf 'Rex' — owner: Player", chat);
                Assert.DoesNotContain("Bambi", chat);
                // The console listing, unlike the chat one, shows every player's pets.
                Assert.Contains("Deer 'Bambi' — owner: Other", session.Type("pet list"));
            }
        }
    }
}
