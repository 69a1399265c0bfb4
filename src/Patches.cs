/*
 * Harmony patches fit a bot-controlled player and an ally into the game, and MenuStyle draws the
 * menu screens. The camera getter postfix and the door distance postfix rewrite a result only when
 * the current brain's bot is involved. A player's death outside a boss room, clearing game data,
 * and loading character select all end the same way: BotSpawner.Dismiss(false) when a brain
 * exists, then AllyPartner.Dismiss(false). MenuStyle keeps lazily built state (a white pixel, a
 * title style, portrait caches), and its GUI calls belong inside Unity's OnGUI.
 */
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace CoopBot
{
    /// <summary>
    /// The getter is named "get_IgnoredByCamera", so the postfix runs after the property getter and
    /// may overwrite what it returned.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "get_IgnoredByCamera")]
    public static class BotCameraPatch
    {
        // The camera ignores the bot. When the primary player is down while the bot still lives,
        // the camera ignores the primary player instead and follows the bot.
        public static void Postfix(PlayerController __instance, ref bool __result)
        {
            CoopBotBrain brain = CoopBotPlugin.Brain;
            // Without a brain or bot, every player keeps the getter's own value.
            if (brain == null || brain.Bot == null)
            {
                return;
            }
            PlayerController primary = GameManager.Instance.PrimaryPlayer;
            // A dead player counts as a ghost, and a missing primary player never does.
            bool primaryGhost = primary != null && (primary.IsGhost || primary.healthHaver.IsDead);
            bool botIsGhost = brain.Bot.IsGhost || brain.Bot.healthHaver.IsDead;
            // Only the primary player is ignored here, so the bot and any other player get false.
            if (primaryGhost && !botIsGhost)
            {
                // The bot and any third player become visible to the camera.
                __result = __instance == primary;
            }
            else if (brain.Bot == __instance)
            {
                // Players other than the bot keep the original value in this branch.
                __result = true;
            }
        }
    }

    // Doors treat the bot as standing right at them.
    [HarmonyPatch(typeof(DungeonDoorController), "GetDistanceToPlayer")]
    public static class DoorDistancePatch
    {
        /// <summary>
        /// Harmony binds playerRigidbody by name to the original method's parameter, and distances
        /// for other rigidbodies stay as computed.
        /// </summary>
        public static void Postfix(SpeculativeRigidbody playerRigidbody, ref float __result)
        {
            CoopBotBrain brain = CoopBotPlugin.Brain;
            if (brain != null && brain.Bot != null && playerRigidbody == brain.Bot.specRigidbody)
            {
                __result = 0f;
            }
        }
    }

    // When a player other than the bot dies outside a boss room, the bot and the ally are dismissed.
    [HarmonyPatch(typeof(PlayerController), "Die")]
    public static class PrimaryDeathPatch
    {
        /// <summary>
        /// The prefix returns nothing, so Die always runs afterwards.
        /// </summary>
        public static void Prefix(PlayerController __instance)
        {
            CoopBotBrain brain = CoopBotPlugin.Brain;
            // The bot's own death never dismisses anything here.
            if (__instance == null || (brain != null && __instance == brain.Bot))
            {
                return;
            }
            // A missing room or area is treated as a non-boss room, so dismissal goes ahead.
            RoomHandler currentRoom = __instance.CurrentRoom;
            if (currentRoom != null && currentRoom.area != null
                && currentRoom.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS)
            {
                return;
            }
            if (brain != null)
            {
                BotSpawner.Dismiss(false);
            }
            // The ally is dismissed whether or not a brain exists.
            AllyPartner.Dismiss(false);
        }
    }

    // Clearing the game data dismisses the bot and the ally.
    [HarmonyPatch(typeof(GameManager), "ClearActiveGameData")]
    public static class ClearGameDataPatch
    {
        public static void Prefix()
        {
            if (CoopBotPlugin.Brain != null)
            {
                BotSpawner.Dismiss(false);
            }
            AllyPartner.Dismiss(false);
        }
    }

    /// <summary>
    /// Returning to character select dismisses the bot and the ally, like ClearGameDataPatch.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "LoadCharacterSelect")]
    public static class LoadSelectPatch
    {
        public static void Prefix()
        {
            if (CoopBotPlugin.Brain != null)
            {
                BotSpawner.Dismiss(false);
            }
            AllyPartner.Dismiss(false);
        }
    }

    // In a single-player game, a player that is not the primary one skips its late update.
    [HarmonyPatch(typeof(PlayerController), "LateUpdate")]
    public static class StrayPlayerPatch
    {
        public static bool Prefix(PlayerController __instance)
        {
            // Returning false makes Harmony skip the original LateUpdate. HasInstance is checked
            // before Instance is read, so a missing GameManager lets the update run.
            return __instance.IsPrimaryPlayer || !GameManager.HasInstance
                || GameManager.Instance.CurrentGameType != GameManager.GameType.SINGLE_PLAYER;
        }
    }

    /// <summary>
    /// Used as the key of the bot portrait cache and passed to BotSpawner.PrefabName to find the
    /// player prefab.
    /// </summary>
    public enum BotCharacter
    {
        Cultist,
        Convict,
        Marine,
        Pilot,
        Robot,
        Hunter,
        Bullet,
        Paradox,
        Gunslinger,
    }

    public enum PartnerKind
    {
        Player,
        Enemy,
    }

    // The shared look of the menu screens: a dark violet panel with a light violet trim and title (TrimColor),
    // and the Highlight strip for the chosen row.
    public static class MenuStyle
    {
        public static readonly Color TrimColor = new Color(0.72f, 0.45f, 1f, 1f);
        public static readonly Color Highlight = new Color(0.62f, 0.32f, 0.95f, 0.4f);
        /// <summary>
        /// Components are RGBA in the range 0 to 1, and the alpha of 0.93 leaves the panel slightly
        /// see-through.
        /// </summary>
        private static readonly Color PanelColor = new Color(0.1f, 0.05f, 0.16f, 0.93f);
        /// <summary>
        /// Both caches also store null results, so a failed load is not retried on later frames.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, AnimInfo> s_enemyPortraits =
            new System.Collections.Generic.Dictionary<string, AnimInfo>();
        private static readonly System.Collections.Generic.Dictionary<BotCharacter, AnimInfo> s_botPortraits =
            new System.Collections.Generic.Dictionary<BotCharacter, AnimInfo>();
        private static Texture2D s_pixel;
        private static GUIStyle s_title;

        // An animation as a list of sprite frames, played at Fps frames per second.
        public class AnimInfo
        {
            public readonly System.Collections.Generic.List<tk2dSpriteDefinition> Frames =
                new System.Collections.Generic.List<tk2dSpriteDefinition>();
            public float Fps = 10f;
        }

        /// <summary>
        /// One 1x1 white texture serves every fill, and GUI.color tints it to any color.
        /// </summary>
        private static Texture2D Pixel()
        {
            if (s_pixel == null)
            {
                s_pixel = new Texture2D(1, 1);
                s_pixel.SetPixel(0, 0, Color.white);
                s_pixel.Apply();
            }
            return s_pixel;
        }

        public static void FillRect(Rect r, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, Pixel());
            // Resetting to white keeps later GUI draws from inheriting the tint.
            GUI.color = Color.white;
        }

        // Panel, trim, and the title. With a header animation the title starts right of it.
        public static void DrawPanel(Rect r, string title, AnimInfo header)
        {
            FillRect(r, PanelColor);
            // Four 2-pixel bands form the trim along the top, bottom, left and right edges, inside
            // the panel rect.
            FillRect(new Rect(r.x, r.y, r.width, 2f), TrimColor);
            FillRect(new Rect(r.x, r.yMax - 2f, r.width, 2f), TrimColor);
            FillRect(new Rect(r.x, r.y, 2f, r.height), TrimColor);
            FillRect(new Rect(r.xMax - 2f, r.y, 2f, r.height), TrimColor);
            float titleX = r.x + 12f;
            if (header != null)
            {
                DrawAnimated(header, new Rect(r.x + 8f, r.y + 6f, 26f, 26f));
                titleX = r.x + 40f;
            }
            // The style is built on first draw because GUI.skin is only usable during GUI code.
            if (s_title == null)
            {
                s_title = new GUIStyle(GUI.skin.label);
                s_title.fontStyle = FontStyle.Bold;
                s_title.normal.textColor = TrimColor;
            }
            // The label width stops 8 pixels short of the right edge: for a 300-wide panel it is
            // 280 without a header and 252 with one.
            GUI.Label(new Rect(titleX, r.y + 8f, r.width - (titleX - r.x) - 8f, 26f), title, s_title);
        }

        // Cropped to the sprite's UV bounds, then fitted into the rect with its aspect kept, centered.
        public static bool DrawSpriteDef(tk2dSpriteDefinition def, Rect r)
        {
            // Without four UVs there is no quad to crop, and false lets the caller fall back.
            if (def == null || def.uvs == null || def.uvs.Length < 4)
            {
                return false;
            }
            Material mat = def.materialInst != null ? def.materialInst : def.material;
            Texture tex = mat != null ? mat.mainTexture : null;
            if (tex == null)
            {
                return false;
            }
            // Starting min at 1 and max at 0 lets the first UV set both bounds, for UVs within 0
            // to 1.
            float minX = 1f, minY = 1f, maxX = 0f, maxY = 0f;
            foreach (Vector2 uv in def.uvs)
            {
                minX = Mathf.Min(minX, uv.x);
                minY = Mathf.Min(minY, uv.y);
                maxX = Mathf.Max(maxX, uv.x);
                maxY = Mathf.Max(maxY, uv.y);
            }
            // The aspect is in texture pixels: 0.1 by 0.05 UV on a 512 texture gives 51.2 by 25.6,
            // which is 2. In a 60x40 rect, h = min(40, 60/2) = 30, w = 60, and the sprite sits 5
            // pixels down.
            float aspect = (maxX - minX) * tex.width / Mathf.Max(1f, (maxY - minY) * tex.height);
            float h = Mathf.Min(r.height, r.width / Mathf.Max(0.01f, aspect));
            float w = h * aspect;
            GUI.DrawTextureWithTexCoords(
                new Rect(r.x + (r.width - w) / 2f, r.y + (r.height - h) / 2f, w, h),
                tex, Rect.MinMaxRect(minX, minY, maxX, maxY), true);
            return true;
        }

        public static bool DrawAnimated(AnimInfo info, Rect r)
        {
            if (info == null || info.Frames.Count == 0)
            {
                return false;
            }
            // Real time ignores time scale and pauses. At 2.35 s with Fps 10 and 4 frames, 23 % 4
            // = 3, and every caller shares this clock.
            int i = (int)(Time.realtimeSinceStartup * info.Fps) % info.Frames.Count;
            return DrawSpriteDef(info.Frames[i], r);
        }

        // The sprite frames of an animation clip, or null when it has none.
        public static AnimInfo FromClip(tk2dSpriteAnimationClip clip)
        {
            if (clip == null || clip.frames == null)
            {
                return null;
            }
            AnimInfo info = new AnimInfo();
            // A clip with zero or negative fps falls back to 10.
            info.Fps = clip.fps > 0f ? clip.fps : 10f;
            foreach (tk2dSpriteAnimationFrame frame in clip.frames)
            {
                // Frames with no collection or with an out-of-range spriteId are skipped instead
                // of throwing.
                if (frame != null && frame.spriteCollection != null
                    && frame.spriteId >= 0 && frame.spriteId < frame.spriteCollection.spriteDefinitions.Length)
                {
                    info.Frames.Add(frame.spriteCollection.spriteDefinitions[frame.spriteId]);
                }
            }
            // Returning null for an empty result lets DrawAnimated's null check cover clips with
            // no usable frames.
            return info.Frames.Count > 0 ? info : null;
        }

        // A character's portrait is the current sprite of its player prefab.
        public static AnimInfo BotPortrait(BotCharacter character)
        {
            if (!s_botPortraits.TryGetValue(character, out AnimInfo info))
            {
                // The prefab is loaded once per character, and a failed load caches null.
                GameObject prefab = BraveResources.Load(BotSpawner.PrefabName(character), ".prefab") as GameObject;
                if (prefab != null)
                {
                    info = Still(prefab.GetComponent<tk2dBaseSprite>());
                }
                s_botPortraits[character] = info;
            }
            return info;
        }

        // An enemy's portrait is the current sprite of its database prefab.
        public static AnimInfo EnemyPortrait(string guid)
        {
            if (!s_enemyPortraits.TryGetValue(guid, out AnimInfo info))
            {
                // The first request may load the enemy from the database. Later requests are
                // served from the cache.
                AIActor enemy = EnemyDatabase.GetOrLoadByGuid(guid);
                info = enemy != null ? Still(enemy.sprite) : null;
                s_enemyPortraits[guid] = info;
            }
            return info;
        }

        /// <summary>
        /// The result has one frame, so DrawAnimated always picks index 0 whatever the Fps is.
        /// </summary>
        private static AnimInfo Still(tk2dBaseSprite spr)
        {
            if (spr == null || spr.CurrentSprite == null)
            {
                return null;
            }
            AnimInfo info = new AnimInfo();
            info.Frames.Add(spr.CurrentSprite);
            return info;
        }
    }
}
