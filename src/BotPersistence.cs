namespace CoopBot
{
    using System;
    using BepInEx.Configuration;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// Logs damage dealt to the bot. Observe-only prefix: the original runs untouched.
    /// </summary>
    [HarmonyPatch(typeof(HealthHaver), "ApplyDamage")]
    public static class BotDamageLog
    {
        public static void Prefix(HealthHaver __instance, float damage, string sourceName, CoreDamageTypes damageTypes)
        {
            CoopBotBrain brain = CoopBotPlugin.Brain;
            // Every HealthHaver's damage passes through this prefix, so anything that isn't the
            // bot's own healthHaver returns before any strings are built.
            if (brain == null || brain.Bot == null || __instance != brain.Bot.healthHaver)
            {
                return;
            }
            // Dodge-roll state and vulnerability are logged because a hit during a roll or while
            // invulnerable may be ignored by the game.
            string state = brain.Bot.IsDodgeRolling ? "rolling" : "standing";
            string vuln = __instance.IsVulnerable ? "hit" : "ignored";
            CoopBotPlugin.Log("Bot damage: " + damage.ToString("0.0") + " from '" + sourceName +
                "' types=" + damageTypes + " " + state + " (" + vuln + ") hp=" + __instance.GetCurrentHealth().ToString("0.0"));
        }
    }

    /// <summary>
    /// One run's record: the midgame save GUID and the bot's character, re-read by the
    /// continue hook.
    /// </summary>
    [Serializable]
    public class BotRunRecord
    {
        public string MidGameSaveGuid;
        public BotCharacter Character;
    }

    /// <summary>
    /// Persists the bot's state as JSON next to the game's saves: one file for its loadout
    /// and one per midgame-save GUID for its character.
    /// </summary>
    public static class BotPersistence
    {
        private static string LoadoutPath
        {
            get { return System.IO.Path.Combine(SaveManager.SavePath, "coopbot_loadout.json"); }
        }

        /// <summary>
        /// One file per GUID; nothing here removes old run files, so they accumulate beside the
        /// saves.
        /// </summary>
        private static string RunPath(string guid)
        {
            return System.IO.Path.Combine(SaveManager.SavePath, "coopbot_run_" + guid + ".json");
        }

        /// <summary>
        /// Failures are only logged; a write error never reaches the game's save path.
        /// </summary>
        public static void WriteLoadout(BotSpawner.Loadout lo)
        {
            try
            {
                System.IO.File.WriteAllText(LoadoutPath, JsonUtility.ToJson(lo));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Coop Bot: could not write loadout: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null both when no file exists and when reading or parsing throws; callers can't
        /// tell these cases apart.
        /// </summary>
        public static BotSpawner.Loadout ReadLoadout()
        {
            try
            {
                if (!System.IO.File.Exists(LoadoutPath))
                {
                    return null;
                }
                return JsonUtility.FromJson<BotSpawner.Loadout>(System.IO.File.ReadAllText(LoadoutPath));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Coop Bot: could not read loadout: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Clears the saved loadout.
        /// </summary>
        public static void DeleteLoadout()
        {
            // Deleting a file that doesn't exist is skipped, so calling this on every new session
            // is harmless.
            try
            {
                if (System.IO.File.Exists(LoadoutPath))
                {
                    System.IO.File.Delete(LoadoutPath);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Coop Bot: could not delete loadout: " + ex.Message);
            }
        }

        public static void WriteRun(string guid, BotCharacter character)
        {
            try
            {
                // The GUID is stored inside the record as well as in the file name.
                System.IO.File.WriteAllText(RunPath(guid), JsonUtility.ToJson(new BotRunRecord
                {
                    MidGameSaveGuid = guid,
                    Character = character,
                }));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Coop Bot: could not write run record: " + ex.Message);
            }
        }

        public static BotRunRecord ReadRun(string guid)
        {
            // A null or empty GUID has no run file; returning null here leads callers to their
            // fallback.
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }
            try
            {
                if (!System.IO.File.Exists(RunPath(guid)))
                {
                    return null;
                }
                return JsonUtility.FromJson<BotRunRecord>(System.IO.File.ReadAllText(RunPath(guid)));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Coop Bot: could not read run record: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// After the game writes its midgame save, writes the bot's companion record keyed to
    /// the same save GUID, when a bot exists and the GUID is set.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "DoMidgameSave")]
    public static class MidgameSaveHook
    {
        public static void Postfix()
        {
            CoopBotBrain brain = CoopBotPlugin.Brain;
            if (brain == null || brain.Bot == null)
            {
                return;
            }
            // The GUID is read after the game's own save has run, so the record is keyed to the
            // save just written.
            string guid = GameStatsManager.Instance.midGameSaveGuid;
            // Without a GUID the file name would have nothing to tell saves apart, so nothing is
            // written.
            if (string.IsNullOrEmpty(guid))
            {
                return;
            }
            BotPersistence.WriteRun(guid, brain.Character);
        }
    }

    /// <summary>
    /// When a two-player save is continued, adopts the bot with the character stored for
    /// that save. No matching record falls back to the setting.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "GeneratePlayersFromMidGameSave")]
    public static class ContinueBotHook
    {
        /// <summary>
        /// loadedSave is the parameter of the patched method, bound by name; only two-player saves
        /// get a bot, so single-player continues return here.
        /// </summary>
        public static void Postfix(MidGameSaveData loadedSave)
        {
            if (loadedSave == null || loadedSave.savedGameType != GameManager.GameType.COOP_2_PLAYER)
            {
                return;
            }
            BotRunRecord rec = BotPersistence.ReadRun(loadedSave.midGameSaveGuid);
            // A missing or unreadable record gives null, so the character falls back to the
            // configured value rather than failing the continue.
            BotSpawner.AdoptForContinue(rec != null ? rec.Character : CoopBotPlugin.Character.Value);
        }
    }

    /// <summary>
    /// A fresh session starts clean: the saved loadout is forgotten and its file deleted.
    /// </summary>
    [HarmonyPatch(typeof(GameStatsManager), "BeginNewSession")]
    public static class NewRunHook
    {
        public static void Postfix()
        {
            // The in-memory loadout is cleared as well as the file, so a session started in the
            // same process can't reuse the old loadout.
            BotSpawner.Saved = null;
            BotPersistence.DeleteLoadout();
        }
    }
}
