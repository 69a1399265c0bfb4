namespace CoopBot
{
    using System.Collections.Generic;
    using Dungeonator;
    using UnityEngine;

    /// <summary>
    /// Drives the bot each frame on the ally's rules and numbers, and holds the helpers on the floor's cells
    /// that both partners steer by. A walkable cell is one that AllyPartner.OpenFloor accepts.
    /// </summary>
    public class CoopBotBrain
    {
        public readonly PlayerController Bot;
        public readonly BotCharacter Character;
        private const float Speed = 6f;
        private static readonly int[] s_dx = { 1, -1, 0, 0 }, s_dy = { 0, 0, 1, -1 };
        private float m_roomMismatchSince = -1f, m_nextShot;

        public CoopBotBrain(PlayerController bot, BotCharacter character)
        {
            Bot = bot;
            Character = character;
        }

        /// <summary>
        /// The bot's turn: reseat, dodge, follow the player, or shoot the nearest foe in sight.
        /// </summary>
        public void Tick()
        {
            PlayerController prim = GameManager.Instance.PrimaryPlayer;
            // A roll carries the bot until it ends.
            if (Bot == null || prim == null || Bot.healthHaver.IsDead || Bot.IsDodgeRolling)
            {
                return;
            }
            Vector2 bpos = Bot.specRigidbody.UnitCenter, ppos = prim.specRigidbody.UnitCenter;
            float distToPlayer = Vector2.Distance(bpos, ppos);
            // As the ally: another room for more than 0.5s, or a gap of more than 30 units, reseats it.
            if (prim.CurrentRoom != null && Bot.CurrentRoom != prim.CurrentRoom)
            {
                if (m_roomMismatchSince < 0f)
                {
                    m_roomMismatchSince = Time.time;
                }
                if (Time.time - m_roomMismatchSince > 0.5f)
                {
                    m_roomMismatchSince = -1f;
                    PlaceNearPlayer(prim);
                }
                return;
            }
            m_roomMismatchSince = -1f;
            if (distToPlayer > 30f)
            {
                PlaceNearPlayer(prim);
                return;
            }
            // A bullet whose path will hit gets a dodge roll across its line.
            Vector2 esc;
            if (AllyPartner.BulletWillHit(bpos, out esc))
            {
                Bot.StartDodgeRoll(esc);
                return;
            }
            List<AIActor> foes = AllyPartner.Foes(Bot.CurrentRoom);
            if (foes.Count == 0)
            {
                // It walks to the player while more than 4 units away and stops within 2.5.
                if (distToPlayer > 4f)
                {
                    Bot.specRigidbody.Velocity = (ppos - bpos).normalized * Speed;
                }
                else if (distToPlayer < 2.5f)
                {
                    Bot.specRigidbody.Velocity = Vector2.zero;
                }
                return;
            }
            Bot.specRigidbody.Velocity = Vector2.zero;
            // It aims at the nearest foe with no wall between them and fires at most every 0.3s.
            AIActor target = null;
            float best = float.MaxValue;
            foreach (AIActor e in foes)
            {
                float d = Vector2.Distance(e.specRigidbody.UnitCenter, bpos);
                if (d < best && !CoverBlocks(bpos, e.specRigidbody.UnitCenter))
                {
                    best = d;
                    target = e;
                }
            }
            if (target != null && Bot.CurrentGun != null && Time.time >= m_nextShot)
            {
                m_nextShot = Time.time + 0.3f;
                Bot.CurrentGun.Fire(Bot, (target.specRigidbody.UnitCenter - bpos).normalized);
            }
        }

        // Rings from 2 to 5 units round the player, 16 points each; the first spot with room in the player's
        // room wins, and with none the bot stays put.
        private void PlaceNearPlayer(PlayerController prim)
        {
            Vector2 ppos = prim.specRigidbody.UnitCenter;
            for (int ring = 2; ring <= 5; ring++)
            {
                for (int a = 0; a < 16; a++)
                {
                    Vector2 c = ppos + (Vector2)(Quaternion.Euler(0f, 0f, a * 22.5f) * Vector3.right) * ring;
                    if (HasRoom(c) && Data().GetAbsoluteRoomFromPosition(Cell(c)) == prim.CurrentRoom)
                    {
                        Bot.transform.position = c;
                        Bot.specRigidbody.Velocity = Vector2.zero;
                        return;
                    }
                }
            }
        }

        /// <summary>v turned 90 degrees counter-clockwise.</summary>
        public static Vector2 Perp(Vector2 v)
        {
            return new Vector2(-v.y, v.x);
        }

        /// <summary>
        /// A body of that radius moving straight from one point to the other would touch a cell that isn't
        /// walkable: the four corners of its box are checked every quarter unit.
        /// </summary>
        public static bool MoveBlocked(Vector2 from, Vector2 to, float radius)
        {
            return AlongLine(from, to, delegate (Vector2 p)
            {
                return !Walkable(Cell(p + new Vector2(-radius, -radius))) || !Walkable(Cell(p + new Vector2(radius, -radius)))
                    || !Walkable(Cell(p + new Vector2(-radius, radius))) || !Walkable(Cell(p + new Vector2(radius, radius)));
            });
        }

        /// <summary>The cell under the point is a pit.</summary>
        public static bool Pit(Vector2 p)
        {
            return CellIs(p, CellType.PIT);
        }

        /// <summary>A body fits at the point: its cell and the four next to it are walkable.</summary>
        public static bool HasRoom(Vector2 p)
        {
            IntVector2 c = Cell(p);
            for (int d = 0; d < 4; d++)
            {
                if (!Walkable(new IntVector2(c.x + s_dx[d], c.y + s_dy[d])))
                {
                    return false;
                }
            }
            return Walkable(c);
        }

        /// <summary>A wall stands on the straight line between the spot and the foe.</summary>
        public static bool CoverBlocks(Vector2 spot, Vector2 foe)
        {
            return AlongLine(spot, foe, delegate (Vector2 p) { return CellIs(p, CellType.WALL); });
        }

        /// <summary>
        /// A walk over walkable cells joins the two points. The search is breadth-first and gives up after
        /// 1000 cells, so a far or sealed spot counts as out of reach.
        /// </summary>
        public static bool CanReach(Vector2 from, Vector2 to)
        {
            IntVector2 start = Cell(from), goal = Cell(to);
            if (!Walkable(start) || !Walkable(goal))
            {
                return false;
            }
            HashSet<IntVector2> seen = new HashSet<IntVector2> { start };
            Queue<IntVector2> open = new Queue<IntVector2>();
            open.Enqueue(start);
            for (int budget = 1000; open.Count > 0 && budget > 0; budget--)
            {
                IntVector2 c = open.Dequeue();
                if (c.x == goal.x && c.y == goal.y)
                {
                    return true;
                }
                for (int d = 0; d < 4; d++)
                {
                    IntVector2 n = new IntVector2(c.x + s_dx[d], c.y + s_dy[d]);
                    if (Walkable(n) && seen.Add(n))
                    {
                        open.Enqueue(n);
                    }
                }
            }
            return false;
        }

        private static DungeonData Data()
        {
            return GameManager.Instance.Dungeon.data;
        }

        private static IntVector2 Cell(Vector2 p)
        {
            return p.ToIntVector2(VectorConversions.Floor);
        }

        // The cell under the point is in the floor's bounds and of that type.
        private static bool CellIs(Vector2 p, CellType type)
        {
            IntVector2 c = Cell(p);
            DungeonData data = Data();
            return data.CheckInBoundsAndValid(c.x, c.y) && data[c.x, c.y].type == type;
        }

        private static bool Walkable(IntVector2 c)
        {
            return AllyPartner.OpenFloor(Data(), c.x, c.y);
        }

        // True when the test holds at any point of the line, sampled every quarter unit, ends included.
        private static bool AlongLine(Vector2 from, Vector2 to, System.Predicate<Vector2> test)
        {
            int steps = (int)(Vector2.Distance(from, to) * 4f) + 1;
            for (int i = 0; i <= steps; i++)
            {
                if (test(from + (to - from) * ((float)i / steps)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
