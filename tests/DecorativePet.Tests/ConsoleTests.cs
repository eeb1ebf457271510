/*
 * Checks the pet console command typed as plain lines: the settings file written on the first
 * start and read back on the next, usage text, spawning, renaming, follow and stay, ignoring and
 * attacking, removal, listing, and refusal of world changes on a client. Each test runs in its own
 * Session and reads results from the printed output, from GameObject.Live, and through Session.All
 * and Session.Zdo.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DecorativePet.Tests
{
    public sealed class ConsoleTests
    {
        [Fact]
        public void StartWritesSettingsAndUsesEditedValueNextStart()
        {
            string folder, config;
            using (Session session = new Session())
            {
                folder = session.Folder;
                Assert.Contains("Decorative Pet 1.5.0 loaded", session.Output);
                Assert.DoesNotContain("Failed to initialize", session.Output);
                config = Path.Combine(folder, "BepInEx", "config", "ua.jallerix.decorativepet.cfg");
                string text = File.ReadAllText(config);
                foreach (string key in new[] { "DefaultPrefab = Wolf", "DefaultName = Рекс", "FollowDistance = 3", "TeleportDistance = 15" })
                    Assert.Contains(key, text);
                Assert.True(Harmony.HasAnyPatches("ua.jallerix.decorativepet"));
            }
            // Disposing the session must remove every Harmony patch the plugin made.
            Assert.False(Harmony.HasAnyPatches("ua.jallerix.decorativepet"));
            // A new Session on the same folder shows the edited file is read back: ConfigFile.Read
            // splits "DefaultPrefab = Boar" at '=' and trims both sides, so the default prefab
            // becomes Boar.
            File.WriteAllText(config, File.ReadAllText(config).Replace("DefaultPrefab = Wolf", "DefaultPrefab = Boar"));
            using (Session session = new Session(folder: folder))
            {
                Assert.Contains("Spawned Boar 'Рекс'", session.Type("pet spawn"));
                Assert.Single(Session.All<Character>("Boar"));
            }
        }

        [Fact]
        public void PetHelpAndUnknownSubcommandPrintUsageAndDefaults()
        {
            using (Session session = new Session())
            {
                string output = session.Type("pet", "pet help", "pet dance");
                // Splitting on the usage line and subtracting one counts its occurrences: bare
                // "pet", "pet help" and the unknown "pet dance" must each print it, giving 3.
                Assert.Equal(3, output.Split("/pet spawn [Prefab] [Name] | /pet name <Name>").Length - 1);
                Assert.Equal(3, output.Split("Default prefab: Wolf; default name: Рекс.").Length - 1);
            }
        }

        [Fact]
        public void SpawnMakesTamedNamedPetBesideItsOwner()
        {
            using (Session session = new Session())
            {
                // The words after the prefab form the name, spaces included.
                Assert.Contains("Spawned Wolf 'Rex the Brave' for Player.", session.Type("pet spawn Wolf Rex the Brave"));
                Character wolf = Session.All<Character>("Wolf").Single();
                Assert.True(wolf.m_tamed);
                Assert.Equal(wolf.m_maxHealth, wolf.m_health);
                Assert.StartsWith("Rex the Brave\n", wolf.GetHoverName());
                // The new pet stands 2 m from the player, compared to three decimal places.
                Assert.Equal(2f, Vector3.Distance(wolf.transform.position, Player.m_localPlayer.transform.position), 3);
                // A new pet's ZDO holds its owner and prefab, follows by default ("1") and does
                // not ignore enemies ("0").
                Assert.Equal(new[] { "Player", "Wolf", "1", "0" }, new[] { "owner", "prefab", "follow", "ignore_enemies" }.Select(k => Session.Zdo(wolf, k)));
            }
        }

        [Fact]
        public void SpawnWithoutArgumentsUsesDefaultsAndUnknownPrefabIsReported()
        {
            using (Session session = new Session())
            {
                session.Type("pet spawn");
                Assert.Equal("Рекс", Session.Zdo(Session.All<Character>("Wolf").Single(), "name"));
                Assert.Contains("Vanilla prefab not found: Dragon.", session.Type("pet spawn Dragon"));
                // The failed spawn leaves only the earlier wolf besides the player.
                Assert.Single(GameObject.Live, o => o.name != "Player");
            }
        }

        [Fact]
        public void SpawnAndRemoveAreRefusedOffTheServer()
        {
            using (Session session = new Session())
            {
                session.Type("pet spawn");
                // From here on the peer is a client; both refusals must leave the one wolf in
                // place.
                ZNet.instance.m_isServer = false;
                Assert.Contains("Spawn must be handled by the world host/server.", session.Type("pet spawn"));
                Assert.Contains("Remove must be handled by the world host/server.", session.Type("pet remove"));
                Assert.Single(Session.All<Character>("Wolf"));
            }
        }

        [Fact]
        public void RenameRenamesOwnedPetsAndNeedsAName()
        {
            using (Session session = new Session())
            {
                session.Type("pet spawn Boar Bob");
                Assert.Contains("Renamed 1 pet(s) to 'Max'.", session.Type("pet name Max"));
                Character boar = Session.All<Character>("Boar").Single();
                // The hover name starts with the new name followed by a line break.
                Assert.StartsWith("Max\n", boar.GetHoverName());
                Assert.Equal("Max", Session.Zdo(boar, "name"));
                Assert.Contains("Usage: /pet name <new name>", session.Type("pet name"));
            }
        }

        [Fact]
        public void FollowingPetIsBroughtBackAndStayingPetIsNot()
        {
            using (Session session = new Session())
            {
                // Walking 30 m puts the player at x = 30; after a frame at least 0.6 s long, the
                // following pet is expected at x = 31.5, 1.5 m from the player.
                session.Type("pet spawn", "pet follow", "walk 30 0", "wait 0.6");
                Character wolf = Session.All<Character>("Wolf").Single();
                Assert.Equal(new Vector3(31.5f, 0f, 0f), wolf.transform.position);
                // After stay, the player walks on to x = 60, but the pet must remain at 31.5 with
                // no follow target.
                session.Type("pet stay", "walk 30 0", "wait 0.6");
                Assert.Equal(new Vector3(31.5f, 0f, 0f), wolf.transform.position);
                Assert.Null(wolf.gameObject.GetComponent<MonsterAI>().m_follow);
                session.Type("pet follow");
                // A fresh player body at x = -30 replaces the destroyed one as the local player;
                // the pet must find it and end 1.5 m from it, at -28.5.
                GameObject body = (GameObject)UnityEngine.Object.Instantiate(new GameObject("Player", typeof(Player)), new Vector3(-30f, 0f, 0f), Quaternion.identity);
                UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
                Player.m_localPlayer = body.GetComponent<Player>();
                Player.m_localPlayer.m_playerName = "Player";
                session.Type("wait 0.6");
                Assert.Equal(new Vector3(-28.5f, 0f, 0f), wolf.transform.position);
                Assert.Same(body, wolf.gameObject.GetComponent<MonsterAI>().m_follow);
            }
        }

        [Fact]
        public void IgnoringPetNeitherTargetsNorAttacksAndAttackRestoresIt()
        {
            using (Session session = new Session())
            {
                // The Greyling spawns 5 m from the player, within the 10 m in which a tamed
                // MonsterAI picks wild prey, so the wolf bites it in the same frame: 20 health
                // down to 10.
                Assert.Contains("Wolf attacks Greyling with bite.", session.Type("pet spawn", "spawn Greyling"));
                // The first empty line runs one more frame, in which a second bite takes the
                // Greyling to 0 and destroys it; after "pet ignore" a new Greyling gets a frame
                // but keeps all 20 health.
                session.Type("", "pet ignore", "spawn Greyling", "");
                MonsterAI wolf = Session.All<MonsterAI>("Wolf").Single();
                Assert.Null(wolf.m_targetCreature);
                // Ignoring is expected to empty the attack list, which alone stops
                // MonsterAI.UpdateAI from attacking even with a target.
                Assert.Empty(wolf.m_attacks);
                Assert.Equal(20f, Session.All<Character>("Greyling").Single().m_health);
                Assert.Contains("Wolf attacks Greyling with bite.", session.Type("pet attack"));
                Assert.Equal(new[] { "bite" }, wolf.m_attacks);
            }
        }

        [Fact]
        public void RemoveTakesPetsOutOfTheWorld()
        {
            using (Session session = new Session())
            {
                session.Type("pet spawn", "pet spawn Boar");
                // Both pets, a Wolf and a Boar, go, leaving only the player object.
                Assert.Contains("Removed 2 pet(s).", session.Type("pet remove"));
                Assert.DoesNotContain(GameObject.Live, o => o.name != "Player");
                Assert.Contains("No decorative pets found for this player.", session.Type("pet list"));
            }
        }

        [Fact]
        public void ListShowsEveryPetWithPrefabNameAndOwner()
        {
            using (Session session = new Session())
            {
                string output = session.Type("pet spawn Wolf Rex", "pet spawn Lox Big One", "pet list");
                Assert.Contains("[DecorativePet] Wolf 'Rex' — owner: Player", output);
                Assert.Contains("[DecorativePet] Lox 'Big One' — owner: Player", output);
            }
        }
    }
}
