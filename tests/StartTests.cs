/*
 * Checks the plug-in's startup and the floor helpers the bot uses to decide where it can move,
 * shoot and walk. The first test counts the patch classes and checks each patched method is owned
 * by "coopbot". The second probes fixed cells of the host's floor, then walls off a cell and
 * checks that the path check turns false.
 */
using System;
using System.Reflection;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CoopBot.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void PluginBindsItsSettingsAppliesEveryPatchAndSays()
        {
            Assert.NotNull(CoopBotPlugin.PartnerMode);
            Assert.NotNull(CoopBotPlugin.AllyGuid);
            Assert.NotNull(CoopBotPlugin.Character);
            int patches = 0;
            foreach (Type t in typeof(CoopBotPlugin).Assembly.GetTypes())
            {
                HarmonyPatch p = t.GetCustomAttribute<HarmonyPatch>();
                if (p != null)
                {
                    patches++;
                    // Each patch class's target method must list the plug-in's Harmony id among
                    // its owners.
                    Assert.Contains("coopbot", Harmony.GetPatchInfo(AccessTools.Method(p.info.declaringType, p.info.methodName)).Owners);
                }
            }
            Assert.Equal(11, patches);
            CoopBotPlugin.Say("Hello there.");
            // The message comes out in the next steps' output, prefixed "screen: ".
            Assert.Contains("screen: Hello there.", Run("newrun"));
        }

        [Fact]
        public void HelpersReadTheFloorsCells()
        {
            // The wall block stands on x 14-15, y 8-12; the pit on x 5-6, y 15-16.
            Assert.True(CoopBotBrain.MoveBlocked(new Vector2(12f, 10f), new Vector2(18f, 10f), 0.32f));
            // The pit blocks movement in the same way the wall does.
            Assert.True(CoopBotBrain.MoveBlocked(new Vector2(3.5f, 15.5f), new Vector2(8.5f, 15.5f), 0.32f));
            Assert.False(CoopBotBrain.MoveBlocked(new Vector2(12f, 4f), new Vector2(18f, 4f), 0.32f));
            Assert.True(CoopBotBrain.CoverBlocks(new Vector2(12f, 10f), new Vector2(18f, 10f)));
            // The pit blocks movement but not line of sight.
            Assert.False(CoopBotBrain.CoverBlocks(new Vector2(3.5f, 15.5f), new Vector2(8.5f, 15.5f)));
            Assert.True(CoopBotBrain.Pit(new Vector2(5.5f, 15.5f)));
            Assert.False(CoopBotBrain.Pit(new Vector2(7.5f, 15.5f)));
            Assert.False(CoopBotBrain.HasRoom(new Vector2(7.5f, 15.5f)));
            Assert.True(CoopBotBrain.HasRoom(new Vector2(8.5f, 15.5f)));
            Assert.True(CoopBotBrain.CanReach(new Vector2(8f, 10f), new Vector2(25.5f, 5.5f)));
            // Walls round one cell seal it off.
            DungeonData data = GameManager.Instance.Dungeon.data;
            for (int i = 0; i < 9; i++)
            {
                // For i from 0 to 8 this covers x 24-26 and y 4-6, and only i = 4 gives (25, 5),
                // the cell that holds the target (25.5, 5.5).
                data[24 + i % 3, 4 + i / 3].type = i == 4 ? CellType.FLOOR : CellType.WALL;
            }
            Assert.False(CoopBotBrain.CanReach(new Vector2(8f, 10f), new Vector2(25.5f, 5.5f)));
        }
    }
}
