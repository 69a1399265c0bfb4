/*
 * Drives the enemy-ally partner through the host: Run presses keys and runs commands, then returns
 * the printed text. Each test checks that text along with the settings, the ally actor and the
 * room's enemies. One test walks the partner menu and both choice lists. The others summon an
 * enemy ally and check its side, its fighting, dodging, cover and following, its bullets' damage
 * and tint, when a fallen ally returns, and which ways of leaving remove both partners.
 */
using System.Collections.Generic;
using System.Linq;
using Dungeonator;
using UnityEngine;
using Xunit;

namespace CoopBot.Tests
{
    public class AllyTests : HostTest
    {
        [Fact]
        public void MenuMovesGoesBackAndPicks()
        {
            // H opens the partner menu, DownArrow puts the cursor on the enemy-ally row, and
            // Return opens the list of enemies with the first one marked.
            string printed = Run("H", "DownArrow", "Return");
            Assert.Contains("screen: > Enemy ally", printed);
            // Boss-tab and unnamed entries are left out; the rest are sorted by name.
            Assert.Equal(new[] { "Grunt", "Gunner", "Phantom" }, AllyPartner.Choices().Select(e => e.name));
            Assert.EndsWith("screen: Choose an enemy\n  screen: > Grunt\n  screen: Gunner\n  screen: Phantom\n", printed);
            // Eight DownArrows from the top of the character list land on its ninth row,
            // Gunslinger.
            printed = Run("Escape", "Return", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow");
            // Nine characters in eight rows: the window has scrolled past the first.
            Assert.EndsWith("screen: Convict\n  screen: Marine\n  screen: Pilot\n  screen: Robot\n  screen: Hunter\n  screen: Bullet\n  screen: Paradox\n  screen: > Gunslinger\n", printed);
            // Escape steps back one screen at a time: first to the partner menu, then out of the
            // menus, after which no choosing screen prints.
            Assert.Contains("screen: Choose a partner", Run("Escape"));
            Assert.DoesNotContain("Choose", Run("Escape"));
            // Return on the first menu row opens the character list, and DownArrow then Return
            // picks its second row, Convict, which is the row just below the one scrolled out of
            // view above.
            Run("H", "Return", "DownArrow", "Return");
            Assert.Equal(BotCharacter.Convict, CoopBotPlugin.Character.Value);
            Assert.Equal(PartnerKind.Player, CoopBotPlugin.PartnerMode.Value);
            Assert.Equal(BotCharacter.Convict, CoopBotPlugin.Brain.Character);
        }

        [Fact]
        public void PickedEnemyJoinsThePlayersSide()
        {
            Assert.Contains("Ally online: Grunt. Shift+H dismisses it.", Run(SummonGrunt));
            Assert.Equal(PartnerKind.Enemy, CoopBotPlugin.PartnerMode.Value);
            Assert.Equal("grunt01", CoopBotPlugin.AllyGuid.Value);
            Assert.Same(Host.Player, AllyPartner.Actor.CompanionOwner);
            Assert.False(AllyPartner.Actor.CanTargetPlayers);
            Assert.Equal(AllyPartner.BulletColor, AllyPartner.Actor.OutlineColor);
            Assert.Contains("Ally: can't load that enemy.", Run("H", "DownArrow", "Return", "DownArrow", "DownArrow", "Return"));
        }

        [Fact]
        public void AllyFightsDodgesTakesCoverAndFollows()
        {
            Run(SummonGrunt);
            Run("wait:2");
            AIActor ally = AllyPartner.Actor;
            // The room gives its live enemies in the order they were registered, so foes[0] is the
            // same enemy on every run.
            List<AIActor> foes = Host.Room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
            // It focuses the nearest foe, which is steered onto one of the pair.
            Assert.Same(foes[0].specRigidbody, ally.OverrideTarget);
            Assert.NotNull(foes[0].OverrideTarget);
            // A bullet on course for it: it dashes across the bullet's line.
            Projectile shot = Projectile.Launch(foes[1], new ProjectileData(), new Vector2(1f, 0f));
            shot.transform.position = ally.CenterPosition - new Vector2(2f, 0f);
            Run("wait:1");
            Assert.True(Mathf.Abs(Vector2.Dot(ally.BehaviorVelocity, shot.specRigidbody.Velocity)) < 0.01f);
            UnityEngine.Object.Destroy(shot.gameObject);
            // Hurt, it makes for a spot that walls off every foe.
            Run("hurt", "wait:20");
            Assert.All(foes.Take(3), f => Assert.True(CoopBotBrain.CoverBlocks(ally.CenterPosition, f.CenterPosition)));
            // With the room clear it walks back to the player.
            foes.Take(3).ToList().ForEach(f => f.healthHaver.ApplyDamage(100f, Vector2.zero, "Test", CoreDamageTypes.None));
            Run("wait:60");
            Assert.False(ally.BehaviorOverridesVelocity);
            Assert.True(Vector2.Distance(ally.CenterPosition, Host.Player.CenterPosition) < 4f);
        }

        [Fact]
        public void AllyBulletsHitHarderOnACopyAndKeepTheTintOnlyWhileTheAllysOwn()
        {
            string printed = Run(SummonGrunt);
            printed = Run("wait:1", "fire");
            // The ally's bullet carries 25 damage against the Gunner's default 10, while the
            // bank's own data stays at 10, so the raise is made on a copy.
            Assert.Contains("bullet of Grunt damage 25.0 colour RGBA(0.35, 0.65, 1.00, 1.00)", printed);
            Assert.Contains("bullet of Gunner damage 10.0 colour none", printed);
            Projectile shot = StaticReferenceManager.AllProjectiles.Single(p => p.Owner == AllyPartner.Actor);
            Assert.Equal(10f, AllyPartner.Actor.bulletBank.Bullet.damage);
            // Setting the Owner to the player removes the tint, so the colour holds only while the
            // ally owns the bullet.
            shot.Owner = Host.Player;
            Assert.NotEqual(AllyPartner.BulletColor, shot.GetComponent<Renderer>().material.GetColor("_OverrideColor"));
        }

        [Fact]
        public void FallenAllyReturnsToAClearRoomThreeSecondsAfterTheLastSummonUnlessTheModeChanged()
        {
            Run(SummonGrunt);
            AllyPartner.Actor.healthHaver.ApplyDamage(100f, Vector2.zero, "Test", CoreDamageTypes.None);
            // "Ally fell." prints, but the foes are still alive, so the ally doesn't come back.
            string printed = Run("wait:40");
            Assert.Contains("Ally fell.", printed);
            Assert.DoesNotContain("Ally online", printed);
            CoopBotPlugin.PartnerMode.Value = PartnerKind.Player;
            // Once kill clears the room, no ally returns, because the mode is now Player.
            Assert.DoesNotContain("Ally online", Run("kill", "wait:40"));
            CoopBotPlugin.PartnerMode.Value = PartnerKind.Enemy;
            AllyPartner.Summon("grunt01");
            AllyPartner.Actor.healthHaver.ApplyDamage(100f, Vector2.zero, "Test", CoreDamageTypes.None);
            // The ally returns after 28 waits but within 31 of the summon.
            Assert.DoesNotContain("Ally online", Run("wait:28"));
            Assert.Contains("Ally online: Grunt.", Run("wait:3"));
        }

        [Fact]
        public void PartnersLeaveOnShiftHDeathClearingAndCharacterSelect()
        {
            // Shift+H prints no dismissal when no partner is present.
            Assert.DoesNotContain("dismissed", Run("LeftShift+H"));
            foreach (string leave in new[] { "LeftShift+H", "clear", "select", "die" })
            {
                Run(SpawnMarine);
                AllyPartner.Summon("grunt01");
                string printed = Run(leave, "wait:1");
                Assert.Null(CoopBotPlugin.Brain);
                Assert.Null(AllyPartner.Actor);
                Assert.Null(GameManager.Instance.SecondaryPlayer);
                // Only Shift+H prints both dismissal lines; the other exits remove the partners
                // silently.
                Assert.Equal(leave == "LeftShift+H", printed.Contains("Ally dismissed.") && printed.Contains("Bot dismissed."));
            }
        }
    }
}
