namespace CoopBot
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Brings the bot in and out: a second player of the chosen character beside the primary player, with the
    /// saved loadout, driven by a CoopBotBrain.
    /// </summary>
    public static class BotSpawner
    {
        /// <summary>
        /// The bot's guns, as pickup ids.
        /// </summary>
        [Serializable]
        public class Loadout
        {
            public List<int> GunIds = new List<int>();
        }

        /// <summary>
        /// The loadout of the last bot dismissed in this session; null before one and after a new session.
        /// </summary>
        public static Loadout Saved;

        // The game's player prefab of each character, in BotCharacter's order.
        private static readonly string[] s_prefabs =
        {
            "PlayerCoopCultist", "PlayerConvict", "PlayerMarine", "PlayerRogue", "PlayerRobot",
            "PlayerGuide", "PlayerBullet", "PlayerEevee", "PlayerGunslinger",
        };

        public static string PrefabName(BotCharacter character)
        {
            return s_prefabs[(int)character];
        }

        /// <summary>
        /// Replaces any bot with a new one of that character, 1.5 units right of the primary player, and
        /// makes the game a two-player game with it as the second player.
        /// </summary>
        public static void Spawn(BotCharacter character)
        {
            Dismiss(false);
            GameManager gm = GameManager.Instance;
            PlayerController prim = gm.PrimaryPlayer;
            if (prim == null || prim.CurrentRoom == null)
            {
                CoopBotPlugin.Say("Bot: no room to spawn into.");
                return;
            }
            GameObject prefab = BraveResources.Load(PrefabName(character), ".prefab") as GameObject;
            if (prefab == null)
            {
                CoopBotPlugin.Say("Bot: can't load that character.");
                return;
            }
            PlayerController bot = UnityEngine.Object.Instantiate(prefab).GetComponent<PlayerController>();
            bot.transform.position = prim.CenterPosition + new Vector2(1.5f, 0f);
            bot.CurrentRoom = prim.CurrentRoom;
            gm.SecondaryPlayer = bot;
            gm.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
            // The loadout kept in this session wins; the file is the fallback.
            Loadout lo = Saved ?? BotPersistence.ReadLoadout();
            if (lo != null)
            {
                bot.inventory.AllGuns.Clear();
                foreach (int id in lo.GunIds)
                {
                    Gun gun = PickupObjectDatabase.GetById(id);
                    if (gun != null)
                    {
                        bot.inventory.AllGuns.Add(gun);
                    }
                }
            }
            Adopt(bot, character);
        }

        /// <summary>
        /// With a bot out: keeps and writes its loadout, removes it and returns the game to one player.
        /// </summary>
        public static void Dismiss(bool announce)
        {
            CoopBotBrain brain = CoopBotPlugin.Brain;
            CoopBotPlugin.Brain = null;
            if (brain == null || brain.Bot == null)
            {
                return;
            }
            Saved = new Loadout();
            foreach (Gun gun in brain.Bot.inventory.AllGuns)
            {
                Saved.GunIds.Add(gun.PickupObjectId);
            }
            BotPersistence.WriteLoadout(Saved);
            GameManager.Instance.SecondaryPlayer = null;
            GameManager.Instance.CurrentGameType = GameManager.GameType.SINGLE_PLAYER;
            UnityEngine.Object.Destroy(brain.Bot.gameObject);
            if (announce)
            {
                CoopBotPlugin.Say("Bot dismissed.");
            }
        }

        /// <summary>
        /// The game's continue has made the second player already: it becomes the bot, with that character.
        /// </summary>
        public static void AdoptForContinue(BotCharacter character)
        {
            PlayerController second = GameManager.Instance.SecondaryPlayer;
            if (second != null)
            {
                Adopt(second, character);
            }
        }

        private static void Adopt(PlayerController bot, BotCharacter character)
        {
            CoopBotPlugin.Brain = new CoopBotBrain(bot, character);
            CoopBotPlugin.Say("Bot online: " + character + ". Shift+H dismisses it.");
        }
    }
}
