/*
 * The plug-in's entry point. On load it binds three settings, applies the Harmony patches found in
 * its own assembly and keeps itself in a static field so that Log can reach its logger. Each
 * frame, Update ticks the enemy ally and then the bot's brain, reads keys for the menu and acts on
 * a pick, while OnGUI draws the said line and the menu. The menu is a small state machine:
 * m_screen holds the screen and m_row the chosen row, and Rows, RowText and Portrait all branch on
 * the same screen value. A pick dismisses any partner of either kind before the new one comes.
 */
namespace CoopBot
{
    using System;
    using BepInEx;
    using BepInEx.Configuration;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// The plug-in that the loader starts: it binds the settings, applies every patch class, runs the
    /// partners' turns each frame, and shows the partner menu and its own lines on screen.
    /// </summary>
    [BepInPlugin("coopbot", "Coop Bot", "1.0.0")]
    public class CoopBotPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The bot's brain; null while there is no bot.
        /// </summary>
        public static CoopBotBrain Brain;
        public static ConfigEntry<PartnerKind> PartnerMode;
        public static ConfigEntry<string> AllyGuid;
        public static ConfigEntry<BotCharacter> Character;

        // A said line stays on screen for 4 seconds.
        private const float SayTime = 4f;
        // The menu shows at most 8 rows; the window scrolls with the chosen row.
        private const int VisibleRows = 8;
        /// <summary>
        /// Menu screens held in m_screen; Closed is 0, so a new plug-in starts with the menu shut.
        /// </summary>
        private const int Closed = 0, KindScreen = 1, CharacterScreen = 2, EnemyScreen = 3;
        private static CoopBotPlugin s_instance;
        private static string s_line;
        private static float s_lineUntil;
        private int m_screen, m_row;

        private void Awake()
        {
            // Log and Say both reach the logger through this field, so they need Awake to have run
            // first.
            s_instance = this;
            PartnerMode = Config.Bind("Partner", "PartnerMode", PartnerKind.Player, "Player: a bot player beside you. Enemy: an enemy ally.");
            AllyGuid = Config.Bind("Partner", "AllyGuid", "", "The enemy database guid of the ally.");
            Character = Config.Bind("Partner", "Character", BotCharacter.Cultist, "The bot's character.");
            new Harmony("coopbot").PatchAll(typeof(CoopBotPlugin).Assembly);
            Log("Coop Bot loaded. H opens the partner menu.");
        }

        /// <summary>
        /// Shows the line on screen for a few seconds, and logs it.
        /// </summary>
        public static void Say(string line)
        {
            s_line = line;
            // A new line replaces the old one and restarts its four seconds; OnGUI shows it while
            // Time.time is below s_lineUntil.
            s_lineUntil = Time.time + SayTime;
            Log(line);
        }

        public static void Log(string line)
        {
            s_instance.Logger.LogInfo(line);
        }

        private void Update()
        {
            // Both partners act before keys are read, so a pick or dismiss made this frame first
            // shows in the next frame's ticks.
            AllyPartner.Tick();
            if (Brain != null)
            {
                Brain.Tick();
            }
            if (Input.GetKeyDown(KeyCode.H))
            {
                // Shift+H dismisses both partners; H alone opens or closes the menu.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    // The ally's dismiss announces only when an ally was active; the bot's dismiss
                    // stays silent when no bot is out.
                    AllyPartner.Dismiss(AllyPartner.Active);
                    BotSpawner.Dismiss(true);
                }
                else
                {
                    // From any open screen, H closes the menu.
                    Open(m_screen == Closed ? KindScreen : Closed);
                }
            }
            if (m_screen == Closed)
            {
                return;
            }
            // last is never below 0, so an empty list clamps m_row to 0; on the kind screen last
            // is 1, and two DownArrows leave m_row at 1.
            int last = Mathf.Max(0, Rows() - 1);
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                m_row = Mathf.Clamp(m_row - 1, 0, last);
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                m_row = Mathf.Clamp(m_row + 1, 0, last);
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape shuts the menu from the kind screen and steps back to it from either
                // list.
                Open(m_screen == KindScreen ? Closed : KindScreen);
            }
            else if (Input.GetKeyDown(KeyCode.Return) && m_row < Rows())
            {
                // The bound check covers an empty enemy list, where m_row is 0 but no row exists.
                Pick();
            }
        }

        private void Open(int screen)
        {
            m_screen = screen;
            m_row = 0;
        }

        // The partner kind opens its list; a character or an enemy sets the settings and brings that partner.
        private void Pick()
        {
            if (m_screen == KindScreen)
            {
                // Rows on the kind screen follow PartnerKind's values, so the row number picks the
                // list.
                Open(m_row == (int)PartnerKind.Player ? CharacterScreen : EnemyScreen);
                return;
            }
            // Copied first because Open(Closed) resets both m_screen and m_row.
            int screen = m_screen, row = m_row;
            Open(Closed);
            AllyPartner.Dismiss(false);
            if (screen == CharacterScreen)
            {
                // Character rows follow BotCharacter's order, which is also the order of
                // BotSpawner's prefab names.
                Character.Value = (BotCharacter)row;
                PartnerMode.Value = PartnerKind.Player;
                BotSpawner.Spawn(Character.Value);
                return;
            }
            // The row indexes the list that Choices returns at the moment of the pick.
            AllyGuid.Value = AllyPartner.Choices()[row].myGuid;
            PartnerMode.Value = PartnerKind.Enemy;
            BotSpawner.Dismiss(false);
            AllyPartner.Summon(AllyGuid.Value);
        }

        private int Rows()
        {
            // The kind screen always has 2 rows, the character screen one per BotCharacter value,
            // and the enemy screen one per choice.
            return m_screen == KindScreen ? 2 : m_screen == CharacterScreen ? Enum.GetValues(typeof(BotCharacter)).Length : AllyPartner.Choices().Count;
        }

        private string RowText(int row)
        {
            if (m_screen == KindScreen)
            {
                return row == (int)PartnerKind.Player ? "Player bot" : "Enemy ally";
            }
            return m_screen == CharacterScreen ? ((BotCharacter)row).ToString() : AllyPartner.Choices()[row].name;
        }

        private MenuStyle.AnimInfo Portrait(int row)
        {
            if (m_screen == EnemyScreen)
            {
                return MenuStyle.EnemyPortrait(AllyPartner.Choices()[row].myGuid);
            }
            if (m_screen == KindScreen)
            {
                // On the kind screen the portraits preview the saved character and the saved ally.
                return row == (int)PartnerKind.Player ? MenuStyle.BotPortrait(Character.Value) : MenuStyle.EnemyPortrait(AllyGuid.Value);
            }
            return MenuStyle.BotPortrait((BotCharacter)row);
        }

        private void OnGUI()
        {
            if (Time.time < s_lineUntil)
            {
                GUI.Label(new Rect(20f, 20f, 600f, 26f), s_line);
            }
            if (m_screen == Closed)
            {
                return;
            }
            int rows = Rows();
            string title = m_screen == KindScreen ? "Choose a partner" : m_screen == CharacterScreen ? "Choose a character" : "Choose an enemy";
            Rect panel = new Rect(20f, 56f, 320f, 48f + VisibleRows * 30f);
            // With no row to choose, the panel gets no portrait.
            MenuStyle.DrawPanel(panel, title, m_row < rows ? Portrait(m_row) : null);
            // The window keeps the chosen row in its last place once the choice passes the visible rows.
            int first = Mathf.Max(0, m_row - VisibleRows + 1);
            // For example, with m_row at 10, first is 3, so rows 3 to 10 are drawn and the chosen
            // row sits in the eighth place.
            for (int i = first; i < rows && i < first + VisibleRows; i++)
            {
                // Each row is 30 units tall below a 40-unit title band, so eight rows fit in the
                // panel's 288-unit height.
                Rect row = new Rect(panel.x + 8f, panel.y + 40f + (i - first) * 30f, panel.width - 16f, 28f);
                if (i == m_row)
                {
                    MenuStyle.FillRect(row, MenuStyle.Highlight);
                }
                MenuStyle.DrawAnimated(Portrait(i), new Rect(row.x + 2f, row.y + 1f, 26f, 26f));
                GUI.Label(new Rect(row.x + 34f, row.y + 4f, row.width - 34f, 24f), (i == m_row ? "> " : "") + RowText(i));
            }
        }
    }
}
