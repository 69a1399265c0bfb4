/*
 * Builds a fixed test world from scratch and drives it one frame at a time. The constructor
 * empties the static state a previous Host left behind and lays the grid. It then registers each
 * character's prefab under the resource key that BotSpawner.Spawn loads, and the enemy prefabs in
 * the database, before it adds the plug-in. Program builds one Host, passes each argument to Step
 * in order, then calls Print with "end". Every step goes through EngineLoop.Frame, so Time.time
 * grows by 0.1 per frame and the live behaviours see that step's keys.
 */
namespace CoopBot.Example
{
    using System;
    using System.IO;
    using System.Linq;
    using Dungeonator;
    using UnityEngine;
    using Object = UnityEngine.Object;

    /// <summary>
    /// The host's part and no more. As the loader it starts the plug-in, once a process; as the game it lays
    /// one floor (a walled 30 x 20 room with a wall block, a pit and a door), puts the player, three foes,
    /// the enemy database and a player prefab for each character in it, begins a session, and runs a frame
    /// for each step: keys held for a frame, "wait:N", or a game event. It prints the actors, the bullets,
    /// the screen's text and the save folder's new files after each event and at the end.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Static, so one loader object serves every Host in the process. DontDestroyOnLoad keeps
        /// it through a later Host's NewScene, and the null check below adds the plug-in only once.
        /// </summary>
        private static GameObject s_loader;
        /// <summary>
        /// Print lists a save file only if it was last written at or after this time, one second
        /// before the Host was built. Files that earlier runs left in the shared folder are
        /// skipped.
        /// </summary>
        private readonly DateTime m_started = DateTime.UtcNow.AddSeconds(-1);
        public readonly RoomHandler Room = new RoomHandler();
        public readonly PlayerController Player;
        public readonly DungeonDoorController Door;

        public Host()
        {
            // The game leaves the last run, if any, before the new floor.
            if (GameManager.HasInstance)
            {
                GameManager.Instance.ClearActiveGameData();
            }
            EngineLoop.NewScene();
            // These lists are static and outlive a Host, so they are emptied before this floor
            // adds its own guns and bullets.
            StaticReferenceManager.AllProjectiles.Clear();
            PickupObjectDatabase.Guns.Clear();
            // Every run uses the same temp folder, which is why Print filters its files by write
            // time.
            SaveManager.SavePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "coopbot-saves")).FullName;
            // Cells run from 0 to 31 by 0 to 21, and the outer ring is wall, which leaves a 30 x
            // 20 floor inside.
            DungeonData data = new DungeonData(32, 22);
            for (int x = 0; x < 32; x++)
            {
                for (int y = 0; y < 22; y++)
                {
                    // Inside the ring, x 14-15 with y 8-12 is a 2 x 5 wall block; cell (14, 10),
                    // for example, is wall.
                    bool wall = x == 0 || y == 0 || x == 31 || y == 21 || (x >= 14 && x <= 15 && y >= 8 && y <= 12);
                    // x 5-6 with y 15-16 is a 2 x 2 pit, and a cell that is neither wall nor pit
                    // is floor.
                    bool pit = x >= 5 && x <= 6 && y >= 15 && y <= 16;
                    // Every cell, walls and pits too, names Room as its parent room.
                    data[x, y] = new CellData { type = wall ? CellType.WALL : pit ? CellType.PIT : CellType.FLOOR, isGridConnected = true, parentRoom = Room };
                }
            }
            GameManager.Instance = new GameManager { Dungeon = new Dungeon { data = data } };
            GameStatsManager.Instance = new GameStatsManager();
            Texture2D texture = new Texture2D(32, 32);
            tk2dSpriteDefinition look = new tk2dSpriteDefinition
            {
                material = new Material(ShaderCache.Acquire("tk2d/BlendVertexColor")) { mainTexture = texture },
                uvs = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
            };
            // Each character gets gun id 100 plus its enum index, so index 2 gets 102. It also
            // gets a 3-hp prefab named by BotSpawner.PrefabName, and that gun is added to the
            // prefab's inventory.
            foreach (BotCharacter c in Enum.GetValues(typeof(BotCharacter)))
            {
                Gun gun = new Gun { PickupObjectId = 100 + (int)c, name = c + " Pistol" };
                PickupObjectDatabase.Guns.Add(gun);
                GameObject prefab = Body(BotSpawner.PrefabName(c), Vector2.zero, 3f, CollisionLayer.PlayerCollider, look);
                prefab.AddComponent<PlayerController>().inventory.AllGuns.Add(gun);
                // Inactive, so FindObjectsOfType, and with it every Update and every Print, passes
                // it over. A copy made by Instantiate starts active.
                prefab.SetActive(false);
                // Stored under the name plus ".prefab"; BotSpawner.Spawn asks BraveResources.Load
                // for the same name with that extension.
                BraveResources.Assets[prefab.name + ".prefab"] = prefab;
            }
            // The player stands at (8, 5), left of the wall block, with 3 hp.
            GameObject player = Body("Player", new Vector2(8f, 5f), 3f, CollisionLayer.PlayerCollider, look);
            Player = player.AddComponent<PlayerController>();
            Player.CurrentRoom = Room;
            GameManager.Instance.PrimaryPlayer = Player;
            Door = new GameObject("Door").AddComponent<DungeonDoorController>();
            // On the top wall row, y 21.
            Door.transform.position = new Vector2(16f, 21f);
            EnemyDatabase.Instance = new EnemyDatabase();
            // Grunt and Warden carry a bullet bank and Gunner a shooter. The fourth entry has an
            // empty name, and Phantom has no prefab at all.
            AIActor grunt = Enemy("Grunt", "grunt01", false, look);
            grunt.gameObject.AddComponent<AIBulletBank>();
            AIActor gunner = Enemy("Gunner", "gunner02", false, look);
            gunner.gameObject.AddComponent<AIShooter>();
            Enemy("Warden", "warden03", true, look).gameObject.AddComponent<AIBulletBank>();
            Enemy("", "nameless04", false, look);
            EnemyDatabase.Instance.Entries.Add(new EnemyDatabaseEntry { name = "Phantom", myGuid = "phantom05" });
            // Two grunts and a gunner, all right of the wall block at x 14-15.
            AIActor.Spawn(grunt, new Vector2(22f, 6f), Room, true, AIActor.AwakenAnimationType.Default, true);
            AIActor.Spawn(gunner, new Vector2(24f, 12f), Room, true, AIActor.AwakenAnimationType.Default, true);
            AIActor.Spawn(grunt, new Vector2(20f, 16f), Room, true, AIActor.AwakenAnimationType.Default, true);
            // The plug-in is added last, so its Awake, which AddComponent sends at once, finds the
            // floor, the player and the databases already in place.
            if (s_loader == null)
            {
                s_loader = new GameObject("Loader");
                Object.DontDestroyOnLoad(s_loader);
                s_loader.AddComponent<CoopBotPlugin>();
            }
            GameStatsManager.Instance.BeginNewSession();
        }

        // A body with health, a collider of that layer and a look.
        private static GameObject Body(string name, Vector2 at, float hp, CollisionLayer layer, tk2dSpriteDefinition look)
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<SpeculativeRigidbody>().PixelColliders.Add(new PixelCollider { CollisionLayer = layer });
            go.AddComponent<HealthHaver>().currentHealth = hp;
            go.AddComponent<tk2dBaseSprite>().CurrentSprite = look;
            return go;
        }

        // An enemy prefab with 15 hp, in the database.
        private static AIActor Enemy(string name, string guid, bool boss, tk2dSpriteDefinition look)
        {
            GameObject go = Body(name, Vector2.zero, 15f, CollisionLayer.EnemyCollider, look);
            go.SetActive(false);
            AIActor a = go.AddComponent<AIActor>();
            EnemyDatabase.Instance.Entries.Add(new EnemyDatabaseEntry { name = name, myGuid = guid, isInBossTab = boss, prefab = a });
            return a;
        }

        /// <summary>
        /// One step: keys joined by '+' held for a frame (the screen is printed), "wait:N" frames, or a game
        /// event through the game's own method and a frame (all is printed).
        /// </summary>
        public void Step(string step)
        {
            GameManager gm = GameManager.Instance;
            // The named game events leave the switch and get one frame and a full Print. Any other
            // string is a wait or a key chord, and it returns early.
            switch (step)
            {
                case "save": gm.DoMidgameSave(); break;
                case "continue":
                    gm.GeneratePlayersFromMidGameSave(new MidGameSaveData { savedGameType = GameManager.GameType.COOP_2_PLAYER, midGameSaveGuid = GameStatsManager.Instance.midGameSaveGuid });
                    break;
                case "newrun": GameStatsManager.Instance.BeginNewSession(); break;
                case "die": gm.PrimaryPlayer.Die(); break;
                case "select": gm.LoadCharacterSelect(); break;
                case "clear": gm.ClearActiveGameData(); break;
                case "fire":
                    // Only active actors are found, so the inactive enemy prefabs do not fire.
                    Array.ForEach(Object.FindObjectsOfType<AIActor>(), delegate (AIActor a) { a.ShootAtTarget(); });
                    break;
                case "hurt":
                    // Hurt hits companions (enemies with a CompanionOwner) and the secondary
                    // player, 1 hp each. Plain enemies and the primary player are spared.
                    foreach (GameActor a in Object.FindObjectsOfType<GameActor>().Where(a => a is AIActor ? ((AIActor)a).CompanionOwner != null : a == gm.SecondaryPlayer))
                    {
                        a.healthHaver.ApplyDamage(1f, Vector2.zero, "Spikes", CoreDamageTypes.None);
                    }
                    break;
                case "kill":
                    foreach (AIActor a in Room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All))
                    {
                        // The damage equals the current health, so each active enemy of Room drops
                        // to zero in one hit.
                        a.healthHaver.ApplyDamage(a.healthHaver.GetCurrentHealth(), Vector2.zero, "Host", CoreDamageTypes.None);
                    }
                    break;
                default:
                    if (step.StartsWith("wait:"))
                    {
                        // "wait:10" parses 10 and runs ten frames with no key held and nothing
                        // printed. "wait:0" runs none, and a non-number throws.
                        for (int i = int.Parse(step.Substring(5)); i > 0; i--)
                        {
                            EngineLoop.Frame();
                        }
                        return;
                    }
                    // "LeftShift+H" holds LeftShift and H for one frame, and a name that is not a
                    // KeyCode throws. Only the screen is printed after it.
                    EngineLoop.Frame(step.Split('+').Select(Enum.Parse<KeyCode>).ToArray());
                    Console.WriteLine("== " + step);
                    PrintScreen();
                    return;
            }
            EngineLoop.Frame();
            Print(step);
        }

        public void Print(string title)
        {
            // The engine loop adds 0.1 per frame, so after 12 frames this reads 1.2.
            Console.WriteLine("== " + title + " (t=" + Time.time.ToString("0.0") + ")");
            foreach (GameActor a in Object.FindObjectsOfType<GameActor>())
            {
                AIActor e = a as AIActor;
                PlayerController p = a as PlayerController;
                // An actor that is not an AIActor is read as a PlayerController. The room reads
                // main when the enemy's ParentRoom, or the player's CurrentRoom, is Room.
                string line = "  " + a.name + " at " + a.CenterPosition + " vel " + a.specRigidbody.Velocity
                    + " hp " + a.healthHaver.GetCurrentHealth().ToString("0.0") + " room " + ((e != null ? e.ParentRoom : p.CurrentRoom) == Room ? "main" : "-");
                if (e != null)
                {
                    line += " target " + Name(e.TargetRigidbody) + (e.CompanionOwner != null ? " ally of " + e.CompanionOwner.name + ", outline " + e.OutlineColor : "");
                }
                else
                {
                    line += " camera-ignored " + p.IgnoredByCamera + " door " + Door.GetDistanceToPlayer(p.specRigidbody).ToString("0.0")
                        + " guns [" + string.Join(", ", p.inventory.AllGuns.Select(g => g.name)) + "]";
                }
                Console.WriteLine(line);
            }
            foreach (Projectile b in StaticReferenceManager.AllProjectiles)
            {
                // Renderer.material makes an empty material on first read, so a bullet shows none
                // unless something set _OverrideColor.
                Material m = b.GetComponent<Renderer>().material;
                Console.WriteLine("  bullet of " + Name(b.Owner) + " damage " + b.baseData.damage.ToString("0.0")
                    + " colour " + (m.HasProperty("_OverrideColor") ? m.GetColor("_OverrideColor").ToString() : "none"));
            }
            PrintScreen();
            // Sorted by full path, and each file's whole text is printed.
            foreach (string f in Directory.GetFiles(SaveManager.SavePath).Where(f => File.GetLastWriteTimeUtc(f) >= m_started).OrderBy(f => f))
            {
                Console.WriteLine("  saved " + Path.GetFileName(f) + ": " + File.ReadAllText(f));
            }
        }

        private static void PrintScreen()
        {
            // Drawn is cleared before each frame's OnGUI pass, so this is the text of the last
            // frame only.
            GUI.Drawn.ForEach(delegate (string s) { Console.WriteLine("  screen: " + s); });
        }

        private static string Name(Component c)
        {
            // Null and destroyed objects both compare equal to null, so either one prints a dash.
            return c != null ? c.name : "-";
        }
    }
}
