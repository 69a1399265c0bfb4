/*
 * Drives the CoopBot plug-in through the example host's key and command steps and checks the game
 * state that follows. Each test first spawns a Marine bot with the shared key sequence. The tests
 * then check how the bot fights, dodges and follows, how the game counts it as the second player,
 * what happens when the host dies in a boss room, how its guns carry over to the next bot, and how
 * it is adopted on continue.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dungeonator;
using UnityEngine;
using Xunit;

namespace CoopBot.Tests
{
    public class BotTests : HostTest
    {
        [Fact]
        public void PickedCharacterJoinsAsABotThatFightsDodgesAndFollows()
        {
            Assert.Contains("Bot online: Marine. Shift+H dismisses it.", Run(SpawnMarine));
            PlayerController bot = CoopBotPlugin.Brain.Bot;
            Assert.Same(bot, GameManager.Instance.SecondaryPlayer);
            Assert.Equal(GameManager.GameType.COOP_2_PLAYER, GameManager.Instance.CurrentGameType);
            // The Gunner, hidden behind the wall block, is nearer than the Grunt in sight: the bot shoots the Grunt.
            List<AIActor> foes = Host.Room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
            // Per the floor layout in StartTests, this point sits just past the wall block on x
            // 14-15, y 8-12.
            foes[1].transform.position = new Vector2(16.5f, 10f);
            Run("wait:3");
            Projectile[] shots = StaticReferenceManager.AllProjectiles.Where(p => p.Owner == bot).ToArray();
            Assert.NotEmpty(shots);
            // Every bot shot has a small upward speed, so none climbed toward the foe moved to y
            // 10.
            Assert.All(shots, p => Assert.True(p.specRigidbody.Velocity.y < 2f));
            // With the room clear it walks to the player.
            Host.Player.transform.position = new Vector2(20f, 3f);
            // Moving the host first makes the later distance check prove the bot travelled to it.
            Run("kill", "wait:30");
            Assert.True(Vector2.Distance(bot.CenterPosition, Host.Player.CenterPosition) < 4f);
            // A bullet on course for it makes it roll.
            Projectile shot = Projectile.Launch(foes[0], new ProjectileData(), new Vector2(-1f, 0f));
            // Placed three units right of the bot and moving in the negative x direction, the
            // bullet heads straight at it.
            shot.transform.position = bot.CenterPosition + new Vector2(3f, 0f);
            Run("wait:1");
            Assert.True(bot.IsDodgeRolling);
        }

        [Fact]
        public void GameTreatsTheBotAsThePartner()
        {
            Run(SpawnMarine);
            PlayerController bot = CoopBotPlugin.Brain.Bot;
            Assert.True(bot.IgnoredByCamera);
            Assert.False(Host.Player.IgnoredByCamera);
            // The door reports zero distance for the bot but a real distance for the host.
            Assert.Equal(0f, Host.Door.GetDistanceToPlayer(bot.specRigidbody));
            Assert.NotEqual(0f, Host.Door.GetDistanceToPlayer(Host.Player.specRigidbody));
            // The hurt step prints one damage line for the bot, with the source, the damage types,
            // whether it was standing and its health.
            Assert.Contains("Bot damage: 1.0 from 'Spikes' types=None standing (hit) hp=3.0", Run("hurt"));
            Assert.DoesNotContain("Bot damage", Run("kill"));
            // A non-primary player in a one-player game skips its late update, so never finds its room.
            Run("LeftShift+H");
            PlayerController stray = UnityEngine.Object.Instantiate((GameObject)BraveResources.Load("PlayerMarine", ".prefab")).GetComponent<PlayerController>();
            stray.transform.position = new Vector2(12f, 5f);
            Run("wait:1");
            Assert.Null(stray.CurrentRoom);
            Assert.NotNull(Host.Player.CurrentRoom);
        }

        [Fact]
        public void BossRoomDeathKeepsTheBotAndTheCameraFollowsIt()
        {
            Run(SpawnMarine);
            // Marking the room as a boss room makes the host's death take the boss-room path.
            Host.Room.area.PrototypeRoomCategory = PrototypeDungeonRoom.RoomCategory.BOSS;
            Run("die");
            Assert.NotNull(CoopBotPlugin.Brain);
            Assert.True(Host.Player.IgnoredByCamera);
            Assert.False(CoopBotPlugin.Brain.Bot.IgnoredByCamera);
        }

        [Fact]
        public void LoadoutComesBackWithTheNextBotUntilANewSession()
        {
            Run(SpawnMarine);
            Run("LeftShift+H");
            string file = Path.Combine(SaveManager.SavePath, "coopbot_loadout.json");
            // Dismissing the bot writes its gun ids to the save folder.
            Assert.Equal("{\"GunIds\":[102]}", File.ReadAllText(file));
            // The file alone brings it back, as in a later process.
            BotSpawner.Saved = null;
            // One more DownArrow than SpawnMarine, which the assertion shows picks the Pilot.
            Run("H", "Return", "DownArrow", "DownArrow", "DownArrow", "Return");
            Assert.Equal(BotCharacter.Pilot, CoopBotPlugin.Brain.Character);
            Assert.Equal(new[] { 102 }, CoopBotPlugin.Brain.Bot.inventory.AllGuns.Select(g => g.PickupObjectId));
            // A new run deletes the file and clears the in-memory copy.
            Run("newrun");
            Assert.False(File.Exists(file));
            Assert.Null(BotSpawner.Saved);
        }

        [Fact]
        public void ContinueAdoptsTheSecondPlayerWithTheSavedCharacterOrTheSetting()
        {
            Run(SpawnMarine);
            Run("save");
            // The setting is changed after the save, so the continue can show whether the saved
            // character or the setting wins.
            CoopBotPlugin.Character.Value = BotCharacter.Robot;
            Run("select", "continue");
            Assert.Same(GameManager.Instance.SecondaryPlayer, CoopBotPlugin.Brain.Bot);
            Assert.Equal(BotCharacter.Marine, CoopBotPlugin.Brain.Character);
            // A save with no record falls back to the setting.
            GameStatsManager.Instance.midGameSaveGuid = "unrecorded";
            Run("continue");
            Assert.Equal(BotCharacter.Robot, CoopBotPlugin.Brain.Character);
            // A one-player continue adopts nothing.
            Run("select");
            // A save marked single-player goes straight to player generation, with no bot to
            // adopt.
            GameManager.Instance.GeneratePlayersFromMidGameSave(new MidGameSaveData { savedGameType = GameManager.GameType.SINGLE_PLAYER });
            Assert.Null(CoopBotPlugin.Brain);
        }
    }
}
