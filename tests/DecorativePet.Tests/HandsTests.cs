/*
 * End-to-end checks of pet behaviour, driven by typing console commands into a hosted game through
 * Session and reading back the captured text, components and ZDO fields. The tests compare a pet
 * with a wild copy of the same prefab: the pet takes no damage, and pet items cannot be picked up.
 * They also check that looking at a pet adds a mode line and a screen food bar, that the texts
 * follow the language, and that "use" toggles the mode, feeds the pet or pets it, depending on
 * what is held and who owns the pet.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DecorativePet.Tests
{
    public sealed class HandsTests
    {
        [Fact]
        public void PetTakesNoDamageButWildCreatureDoes()
        {
            using (Session session = new Session())
            {
                // The wild Greyling loses exactly the 5 points dealt, so 20 drops to 15.
                Assert.Contains("Greyling: 15/20 health", session.Type("spawn Greyling", "hit 5"));
                session.Type("pet spawn Wolf Rex", "hit 20");
                Character wolf = Session.All<Character>("Wolf").Single();
                // Full health is compared with the wolf's own maximum, so a 20-point hit that
                // would hurt a wild creature changes nothing here.
                Assert.Equal(wolf.m_maxHealth, wolf.m_health);
            }
        }

        [Fact]
        public void LookingAtPetAddsModeLineAndShowsFoodBarAndMode()
        {
            using (Session session = new Session())
            {
                string output = session.Type("pet spawn Wolf Rex", "look");
                // The hover line offers the opposite action, "Ignore enemies", while the screen
                // line reports the current mode, Attack. After "pet ignore", both flip.
                Assert.Contains("Rex\n( Hungry )\nMode: Ignore enemies\n(2.0 m away)", output);
                Assert.EndsWith("[screen] Food: ---------- 0%   Mode: Attack\n", output);
                Assert.Contains("Mode: Allow attacks", session.Type("pet ignore", "look"));
                // The whole output is checked because the newest screen line is always at its end.
                Assert.EndsWith("[screen] Food: ---------- 0%   Mode: Ignore\n", session.Output);
            }
        }

        [Fact]
        public void UkrainianLanguageGivesUkrainianTexts()
        {
            using (Session session = new Session("Ukrainian"))
            {
                // The Ukrainian mode line is added even to a fish whose hover still shows its
                // pick-up prompt.
                Assert.Contains("Fish\n[E] Pick up\nРежим: нікого не чіпати", session.Type("pet spawn Fish Nemo", "look"));
                string output = session.Type("pet remove", "pet spawn Wolf Rex", "look");
                Assert.Contains("Rex\n( Hungry )\nРежим: нікого не чіпати", output);
                Assert.EndsWith("[screen] Їжа: ---------- 0%   Режим: Атака\n", output);
            }
        }

        [Fact]
        public void OwnerTogglesModeWithEmptyHandsAndFeedsWithFoodInHand()
        {
            using (Session session = new Session())
            {
                session.Type("pet spawn Wolf Rex");
                Character wolf = Session.All<Character>("Wolf").Single();
                Assert.Contains("Pet aggression: disabled.", session.Type("use"));
                Assert.Equal("1", Session.Zdo(wolf, "ignore_enemies"));
                Assert.Contains("Pet aggression: enabled.", session.Type("use"));
                // With CookedMeat in hand, "use" feeds the pet and fills the bar from 0% to 100%.
                // It does not toggle the mode, so the flag stays "0".
                string fed = session.Type("hold CookedMeat 30", "use", "look");
                Assert.Contains("Rex eats CookedMeat.", fed);
                Assert.Contains("[screen] Food: ########## 100%   Mode: Attack", fed);
                Assert.Equal("0", Session.Zdo(wolf, "ignore_enemies"));
            }
        }

        [Fact]
        public void OthersPetIsPettedNotToggled()
        {
            using (Session session = new Session())
            {
                // The spawn arrives as a chat RPC from user Other, so this wolf is not the local
                // player's. "use" then pets it, and its ignore flag stays "0".
                Chat.instance.RPC_ChatMessage(9L, new Vector3(0f, 1.5f, 0f), 2, new UserInfo { Name = "Other" }, "\u200B[DecorativePetCmd] x|pet spawn Wolf Rex");
                Assert.Contains("Rex is petted.", session.Type("use"));
                Assert.Equal("0", Session.Zdo(Session.All<Character>("Wolf").Single(), "ignore_enemies"));
            }
        }

        [Theory]
        [InlineData("Fish")]
        [InlineData("Wood")]
        [InlineData("Mushroom")]
        public void PetThingCannotBePickedUpButWildOneCan(string prefab)
        {
            using (Session session = new Session())
            {
                Assert.Contains("Nothing happens.", session.Type("pet spawn " + prefab + " Pet", "use"));
                session.Type("spawn " + prefab, "walk 0 5");
                Assert.Contains("You pick up " + prefab + ".", session.Type("use"));
                // After the pick-up, exactly one object with this name remains, which is the pet
                // that could not be taken.
                Assert.Single(GameObject.Live, o => o.name == prefab);
            }
        }
    }
}
