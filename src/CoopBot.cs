/*
 * Spawns an enemy from the game's EnemyDatabase as a companion of the primary player, and then
 * steers it from static state built around the single Actor reference. Summon rewires the enemy's
 * flags, collision layers and projectile damage. Tick runs one step of control. It handles death,
 * which queues a respawn that TryRespawn fires once the room is clear. It reseats the ally beside
 * the player when they are split up, and makes it follow when no foes are left. Otherwise it runs
 * ShareAggro and then CombatMove. A Harmony postfix on the projectile owner setter tints bullets
 * blue when their owner is a companion, and untints them when the owner changes away. Dismiss
 * releases every steered enemy and destroys the ally.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace CoopBot
{
    /// <summary>
    /// A real enemy walks beside the player and fights its room - the list to pick
    /// from is the game's own EnemyDatabase.
    /// </summary>
    public static class AllyPartner
    {
        /// <summary>
        /// The live ally. Null means there is none, which is what Active reports and what makes
        /// Tick switch to respawn handling.
        /// </summary>
        public static AIActor Actor;
        /// <summary>
        /// Applied in Summon's projectile hook, so a bullet with 10 damage leaves at 25.
        /// </summary>
        public const float DamageMultiplier = 2.5f;

        public static bool Active { get { return Actor != null; } }

        /// <summary>
        /// Distance band to the focused foe, in world units. Below 5 the ally backs off, above 8.5
        /// it closes in, and in between it strafes.
        /// </summary>
        private const float PreferredMin = 5.0f, PreferredMax = 8.5f;
        /// <summary>
        /// Used both as the ally's outline color and as the bullet override color. ResetBullet
        /// compares against it to find the tints it set.
        /// </summary>
        public static readonly Color BulletColor = new Color(0.35f, 0.65f, 1f, 1f);

        /// <summary>
        /// Time.time deadlines that throttle repathing (every 0.5s), aggro sharing (every 0.25s)
        /// and cover searches (every 0.8s).
        /// </summary>
        private static float m_nextPath, m_nextAggro, m_nextCover;
        /// <summary>
        /// A value of -1 for m_lastHp means no reading yet, so the first sample isn't taken as
        /// damage. A value of -10 for m_lastHurt keeps a fresh ally out of the 2.5s hurt window
        /// that forces cover.
        /// </summary>
        private static float m_lastHp = -1f, m_lastHurt = -10f;
        /// <summary>
        /// A value of -1 means the ally and player are currently in the same room. Otherwise it
        /// holds the time the mismatch was first seen.
        /// </summary>
        private static float m_roomMismatchSince = -1f;
        private static bool m_pendingRespawn;
        /// <summary>
        /// m_nextRespawn is pushed 3s ahead by every summon, which spaces out respawn attempts.
        /// m_lastSummonAt only feeds the death log.
        /// </summary>
        private static float m_nextRespawn, m_lastSummonAt;
        /// <summary>
        /// m_strafeSign is ±1. m_dodgeUntil ends the current sidestep, and m_nextStrafe is when the
        /// strafe direction is rerolled.
        /// </summary>
        private static float m_strafeSign = 1f, m_dodgeUntil, m_nextStrafe;
        private static Vector2 m_dodgeDir;
        /// <summary>
        /// Enemies whose OverrideTarget this class has set, kept so they can be released later by
        /// ShareAggro or Dismiss.
        /// </summary>
        private static readonly HashSet<AIActor> s_steered = new HashSet<AIActor>();
        /// <summary>
        /// Bullets currently tinted as ally shots, kept so they can be untinted if their owner
        /// changes.
        /// </summary>
        private static readonly HashSet<Projectile> s_blue = new HashSet<Projectile>();
        private static bool m_hasCover; private static Vector2 m_coverSpot;

        private static List<EnemyDatabaseEntry> s_choices;

        public static List<EnemyDatabaseEntry> Choices()
        {
            // The list is built on the first call and that same list is returned afterwards.
            if (s_choices != null) return s_choices;
            s_choices = new List<EnemyDatabaseEntry>();
            if (!EnemyDatabase.HasInstance) return s_choices;
            foreach (EnemyDatabaseEntry e in EnemyDatabase.Instance.Entries)
            {
                // Boss-tab entries, null entries and unnamed entries are left out of the pickable
                // list.
                if (e == null || e.isInBossTab || string.IsNullOrEmpty(e.name)) continue;
                s_choices.Add(e);
            }
            // Ordinal name order gives a listing that doesn't depend on culture settings.
            s_choices.Sort(delegate (EnemyDatabaseEntry a, EnemyDatabaseEntry b) { return string.CompareOrdinal(a.name, b.name); });
            return s_choices;
        }

        /// <summary>Spawns a real enemy by database guid and makes it aid the player.</summary>
        public static void Summon(string guid)
        {
            PlayerController prim = GameManager.Instance.PrimaryPlayer;
            if (prim == null || prim.CurrentRoom == null) { CoopBotPlugin.Say("Ally: no room to summon into."); return; }
            AIActor proto = EnemyDatabase.GetOrLoadByGuid(guid);
            if (proto == null) { CoopBotPlugin.Say("Ally: can't load that enemy."); return; }
            // The spawn point is 1.5 units to the right of the player's center, inside the
            // player's current room.
            AIActor a = AIActor.Spawn(proto, prim.CenterPosition + new Vector2(1.5f, 0f), prim.CurrentRoom, true, AIActor.AwakenAnimationType.Default, true);
            if (a == null) { CoopBotPlugin.Say("Ally: that enemy can't be summoned here."); return; }
            // These flags turn the spawned enemy against its own side: it is owned by the player,
            // it is not a normal enemy, and it can target enemies but not players.
            a.CompanionOwner = prim;
            a.IsNormalEnemy = false;
            a.CanTargetPlayers = false;
            a.CanTargetEnemies = true;
            CompanionController cc = a.GetComponent<CompanionController>();
            if (cc == null) cc = a.gameObject.AddComponent<CompanionController>();
            cc.Initialize(prim);
            // Without this, the ally would count as a live enemy and keep the room from clearing.
            a.IgnoreForRoomClear = true;
            SpeculativeRigidbody body = a.specRigidbody;
            // Enemy colliders are moved to the player layer and made solid. Projectile and
            // player-collider bits are cleared from their ignore mask, so those layers are no
            // longer ignored. Reinitialize then applies the changes.
            body.RemoveCollisionLayerIgnoreOverride(CollisionMask.LayerToMask(CollisionLayer.PlayerCollider));
            foreach (PixelCollider c in body.PixelColliders)
            {
                if (c.CollisionLayer == CollisionLayer.EnemyCollider) {
                    c.CollisionLayer = CollisionLayer.PlayerCollider; c.IsTrigger = false; c.CollisionLayerIgnoreOverride &= ~CollisionMask.LayerToMask(CollisionLayer.Projectile, CollisionLayer.PlayerCollider);
                }
            }
            body.Reinitialize();
            // A new ProjectileData is built from the old one and only the new object is scaled, so
            // the object the bullet started with keeps its damage.
            Action<Projectile> boostDamage = delegate (Projectile p)
            {
                if (p == null || p.baseData == null) return;
                p.baseData = new ProjectileData(p.baseData);
                p.baseData.damage *= DamageMultiplier;
            };
            AIShooter aiShooter = a.GetComponent<AIShooter>();
            // Exactly one hook is attached: the bullet bank if the enemy has one, otherwise the
            // AIShooter post-process, and neither if both are missing.
            if (a.bulletBank != null) a.bulletBank.OnProjectileCreated += boostDamage;
            else if (aiShooter != null) aiShooter.PostProcessProjectile += boostDamage;
            a.SetOutlines(true);
            a.SetOverrideOutlineColor(BulletColor);
            Actor = a;
            m_lastSummonAt = Time.time;
            m_nextRespawn = Time.time + 3f;
            // Clears the HP baseline and cover state left over from any previous ally.
            m_lastHp = -1f; m_hasCover = false;
            CoopBotPlugin.Say("Ally online: " + a.GetActorName() + ". Shift+H dismisses it.");
        }

        /// <summary>
        /// One control step. It returns early after any dismiss, death or reseat, so combat logic
        /// only runs when the ally is alive, in the player's room, and within 30 units.
        /// </summary>
        public static void Tick()
        {
            // RecolorBullets only runs the throttled diagnostic log, and it does so even when no
            // ally exists.
            RecolorBullets();
            if (Actor == null) { TryRespawn(); return; }
            PlayerController prim = GameManager.Instance.PrimaryPlayer;
            // Dismiss clears m_pendingRespawn, so a dead or ghost player, or the foyer, also
            // cancels any queued respawn.
            if (prim == null || prim.healthHaver.IsDead || prim.IsGhost || GameManager.Instance.IsFoyer) { Dismiss(false); return; }
            if (Actor.healthHaver == null || Actor.healthHaver.IsDead)
            {
                CoopBotPlugin.Say("Ally fell.");
                CoopBotPlugin.Log("Ally diag: fell " + (Time.time - m_lastSummonAt).ToString("0.0") + "s after summon, hp=" + (Actor.healthHaver != null ? Actor.healthHaver.GetCurrentHealth() : 0f));
                // The respawn flag is set after Dismiss, because Dismiss clears it.
                Dismiss(false);
                // Summon a fresh one once the room is clear.
                m_pendingRespawn = true;
                return;
            }
            Vector2 apos = Actor.specRigidbody.UnitCenter, ppos = prim.specRigidbody.UnitCenter;
            float distToPlayer = Vector2.Distance(apos, ppos);
            if (prim.CurrentRoom != null && Actor.ParentRoom != prim.CurrentRoom)
            {
                // Teleports happen (doors, transitions) - let the pair separate
                // briefly, then reseat.
                if (m_roomMismatchSince < 0f) m_roomMismatchSince = Time.time;
                // After 0.5s of being in different rooms, the ally is moved next to the player. It
                // stands idle until then.
                if (Time.time - m_roomMismatchSince > 0.5f) { m_roomMismatchSince = -1f; PlaceNearPlayer(prim); }
                return;
            }
            m_roomMismatchSince = -1f;
            // Even within the same room, a gap over 30 units triggers a reseat instead of a long
            // walk.
            if (distToPlayer > 30f) { PlaceNearPlayer(prim); return; }

            float hp = Actor.healthHaver.GetCurrentHealth();
            // Any drop in HP since the last step stamps m_lastHurt, which opens the 2.5s window in
            // CombatMove that seeks cover.
            if (m_lastHp >= 0f && hp < m_lastHp) m_lastHurt = Time.time;
            m_lastHp = hp;

            // Their room - the one the player is in may differ the instant they cross.
            RoomHandler room = Actor.ParentRoom ?? prim.CurrentRoom;
            List<AIActor> foes = Foes(room);
            // With no foes, combat overrides are dropped. The ally repaths to the player at most
            // every 0.5s when farther than 4 units, stops under 2.5, and keeps its current path in
            // between.
            if (foes.Count == 0) {
                m_hasCover = false;
                Actor.OverrideTarget = null; Actor.BehaviorOverridesVelocity = false;
                if (distToPlayer > 4f && Time.time >= m_nextPath) {
                    m_nextPath = Time.time + 0.5f;
                    Actor.PathfindToPosition(ppos, null, true, null, null, null, false);
                } else if (distToPlayer < 2.5f) Actor.ClearPath();
                return;
            }
            // Retargeting foes runs at most four times a second.
            if (Time.time >= m_nextAggro) { m_nextAggro = Time.time + 0.25f; ShareAggro(foes, apos, ppos, prim); }
            CombatMove(room, foes, apos, ppos, distToPlayer);
        }

        /// <summary>
        /// Returns the room's live, enabled, non-harmless enemies that have a rigidbody.
        /// Companions, including the ally itself, are excluded. A null room or pool gives an empty
        /// list.
        /// </summary>
        internal static List<AIActor> Foes(RoomHandler room)
        {
            List<AIActor> foes = new List<AIActor>();
            if (room == null) return foes;
            List<AIActor> pool = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
            if (pool == null) return foes;
            for (int i = 0; i < pool.Count; i++)
            {
                AIActor e = pool[i];
                if (e == null || e == Actor || e.healthHaver == null || e.healthHaver.IsDead) continue;
                if (e.IsHarmlessEnemy || e.CompanionOwner != null || e.specRigidbody == null || !e.isActiveAndEnabled) continue;
                foes.Add(e);
            }
            return foes;
        }

        private static void ShareAggro(List<AIActor> foes, Vector2 apos, Vector2 ppos, PlayerController prim)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                AIActor e = foes[i];
                if (e == null || e.specRigidbody == null) continue;
                Vector2 ep = e.specRigidbody.UnitCenter;
                float da = Vector2.Distance(ep, apos), dp = Vector2.Distance(ep, ppos);
                // Only an enemy near one of us gets steered; distant ones are released.
                if (Mathf.Min(da, dp) > 14f) {
                    if (s_steered.Remove(e)) e.OverrideTarget = null;
                    continue;
                }
                // Each foe targets whichever of us is closer; near-ties alternate.
                bool toAlly = Mathf.Abs(da - dp) < 2f ? (e.GetInstanceID() & 1) == 0 : da < dp;
                e.OverrideTarget = toAlly ? Actor.specRigidbody : prim.specRigidbody;
                s_steered.Add(e);
            }
        }

        // The ally targets the nearest foe.
        private static void CombatMove(RoomHandler room, List<AIActor> foes, Vector2 apos, Vector2 ppos, float distToPlayer)
        {
            // Tick only calls this with a non-empty list, so focus is always found. It is the foe
            // nearest the ally.
            AIActor focus = null; float focusDist = float.MaxValue;
            for (int i = 0; i < foes.Count; i++)
            {
                float d = Vector2.Distance(foes[i].specRigidbody.UnitCenter, apos);
                if (d < focusDist) { focusDist = d; focus = foes[i]; }
            }
            Vector2 fpos = focus.specRigidbody.UnitCenter, move = Vector2.zero;
            Actor.OverrideTarget = focus.specRigidbody;
            // The ally moves at least at speed 3.5, even if its own movement speed is slower.
            float speed = Mathf.Max(3.5f, Actor.MovementSpeed);
            // A 0.3s dash out of the bullet's line beats taking the hit. Held
            // through the dash.
            if (Time.time < m_dodgeUntil) { move = m_dodgeDir * speed * 2.5f; }
            else {
                Vector2 esc;
                if (BulletWillHit(apos, out esc)) {
                    m_dodgeUntil = Time.time + 0.3f; m_dodgeDir = esc;
                    move = esc * speed * 2.5f;
                } else {
                // Under fire: use a spot that walls off every foe.
                if (Time.time - m_lastHurt < 2.5f || BulletsNear(apos)) {
                    // A cover spot is searched for when none is held. When one is held, it is
                    // re-searched at most every 0.8s, and only once it no longer blocks the line
                    // to the focus.
                    if (!m_hasCover || (Time.time >= m_nextCover && !CoopBotBrain.CoverBlocks(m_coverSpot, fpos))) {
                        m_nextCover = Time.time + 0.8f;
                        m_hasCover = FindCover(room, apos, foes, out m_coverSpot);
                    }
                    if (m_hasCover) {
                        // The ally walks to cover and holds still once within 0.45 units of it,
                        // skipping the range and strafe logic.
                        move = Vector2.Distance(apos, m_coverSpot) > 0.45f ? (m_coverSpot - apos).normalized * speed : Vector2.zero;
                        SetVelocity(move, speed); return;
                    }
                } else m_hasCover = false;
                Vector2 toF = (fpos - apos).normalized;
                // The ally backs straight away when closer than 5 units and advances when farther
                // than 8.5.
                if (focusDist < PreferredMin) move = -toF;
                else if (focusDist > PreferredMax) move = toF;
                else {
                    // The strafe side is rerolled at a random interval of 1.2 to 2.8 seconds.
                    if (Time.time > m_nextStrafe) { m_strafeSign = UnityEngine.Random.value < 0.5f ? -1f : 1f; m_nextStrafe = Time.time + UnityEngine.Random.Range(1.2f, 2.8f); }
                    move = CoopBotBrain.Perp(toF) * m_strafeSign * 0.7f;
                }
                if (move.sqrMagnitude > 0.01f) {
                    // Don't circle into a wall or a drop - flip the strafe first.
                    if (CoopBotBrain.MoveBlocked(apos, apos + move.normalized * 1.2f, 0.32f) || CoopBotBrain.Pit(apos + move.normalized * 1f)) {
                        m_strafeSign = -m_strafeSign;
                        // After flipping, the move turns perpendicular to the heading that was
                        // blocked.
                        move = CoopBotBrain.Perp(move.normalized) * m_strafeSign;
                    }
                }
                }
            }
            SetVelocity(move, speed);
        }

        /// <summary>
        /// Any move with length below 0.1 becomes a full stop. Any other move is rescaled to
        /// exactly the given speed, so only its direction matters.
        /// </summary>
        private static void SetVelocity(Vector2 move, float speed)
        {
            Actor.BehaviorOverridesVelocity = true;
            Actor.BehaviorVelocity = move.sqrMagnitude > 0.01f ? move.normalized * speed : Vector2.zero;
        }

        private static bool BulletsNear(Vector2 apos)
        {
            var all = StaticReferenceManager.AllProjectiles;
            // A squared distance of 100 means threats within 10 units count as under fire.
            for (int i = 0; i < all.Count; i++) { var p = all[i]; if (IsThreat(p) && (p.specRigidbody.UnitCenter - apos).sqrMagnitude < 100f) return true; }
            return false;
        }

        // Dodge sideways to a bullet whose path passes close to us.
        internal static bool BulletWillHit(Vector2 apos, out Vector2 dir)
        {
            dir = Vector2.zero;
            var all = StaticReferenceManager.AllProjectiles;
            for (int i = 0; i < all.Count; i++) {
                Projectile p = all[i];
                if (!IsThreat(p)) continue;
                Vector2 v = p.specRigidbody.Velocity;
                // Bullets slower than 0.5 units per second are ignored.
                if (v.sqrMagnitude < 0.25f) continue;
                Vector2 pos = p.specRigidbody.UnitCenter, rel = apos - pos;
                // A bullet moving away from us is no threat.
                if (Vector2.Dot(rel, v) < 0f) continue;
                float t = Mathf.Clamp(Vector2.Dot(rel, v) / v.sqrMagnitude, 0f, 0.6f);
                if ((rel - v * t).magnitude >= 1.2f) continue;
                Vector2 perp = CoopBotBrain.Perp(v.normalized);
                // The sidestep is perpendicular to the bullet's path. The other side is used if
                // that one has a wall within 1.2 units or a pit.
                dir = !CoopBotBrain.MoveBlocked(apos, apos + perp * 1.2f, 0.32f) && !CoopBotBrain.Pit(apos + perp) ? perp : -perp;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only bullets that can hit players count, and shots from players or any companion, the
        /// ally included, are not threats.
        /// </summary>
        private static bool IsThreat(Projectile p)
        {
            if (p == null || p.specRigidbody == null || !p.collidesWithPlayer) return false;
            if (p.Owner is PlayerController) return false;
            if (p.Owner is AIActor && ((AIActor)p.Owner).CompanionOwner != null) return false;
            return true;
        }

        // Good cover has wall between it and every foe.
        private static bool FindCover(RoomHandler room, Vector2 apos, List<AIActor> foes, out Vector2 spot)
        {
            spot = apos;
            var spots = new List<KeyValuePair<float, Vector2>>();
            for (int ring = 0; ring < 3; ring++) {
                float r = 2f + ring * 1.5f;
                for (int a = 0; a < 16; a++) {
                    Vector2 c = apos + (Vector2)(Quaternion.Euler(0f, 0f, a * 22.5f) * Vector3.right) * r;
                    if (CoopBotBrain.Pit(c) || CoopBotBrain.MoveBlocked(apos, c, 0.32f) || !CoopBotBrain.HasRoom(c)) continue;
                    int blocked = 0;
                    for (int f = 0; f < foes.Count; f++) if (CoopBotBrain.CoverBlocks(c, foes[f].specRigidbody.UnitCenter)) blocked++;
                    // The sort key is the ring radius plus up to 0.4 of random jitter, so nearer
                    // rings sort first and spots on the same ring are shuffled.
                    if (blocked >= foes.Count) spots.Add(new KeyValuePair<float, Vector2>(r + UnityEngine.Random.value * 0.4f, c));
                }
            }
            spots.Sort(delegate (KeyValuePair<float, Vector2> a, KeyValuePair<float, Vector2> b) { return a.Key.CompareTo(b.Key); });
            // Only the four best-ranked spots are tested with CanReach. The first one that passes
            // is used.
            for (int i = 0; i < spots.Count && i < 4; i++) {
                if (CoopBotBrain.CanReach(apos, spots[i].Value)) { spot = spots[i].Value; return true; }
            }
            return false;
        }

        /// <summary>
        /// Fires a queued respawn once 3s have passed since the last summon, with a living player
        /// outside the foyer and not loading, in a room with no room-clear enemies.
        /// </summary>
        private static void TryRespawn()
        {
            if (!m_pendingRespawn || Time.time < m_nextRespawn) return;
            GameManager gm = GameManager.Instance;
            PlayerController prim = gm.PrimaryPlayer;
            if (prim == null || prim.healthHaver.IsDead || prim.IsGhost || gm.IsFoyer || gm.IsLoadingLevel) return;
            // If the partner mode is no longer Enemy, or no guid is stored, the pending respawn is
            // dropped instead of waiting.
            if (CoopBotPlugin.PartnerMode.Value != PartnerKind.Enemy || string.IsNullOrEmpty(CoopBotPlugin.AllyGuid.Value)) { m_pendingRespawn = false; return; }
            RoomHandler room = prim.CurrentRoom;
            if (room == null || room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)) return; // clear it first
            // The flag is cleared before Summon, so a failed summon is not retried.
            m_pendingRespawn = false; m_nextRespawn = Time.time + 3f;
            Summon(CoopBotPlugin.AllyGuid.Value);
        }

        // A walkable cell: in bounds, not a top wall, and grid-connected floor.
        internal static bool OpenFloor(DungeonData data, int x, int y)
        {
            if (!data.CheckInBoundsAndValid(x, y) || data.isTopWall(x, y)) return false;
            CellData cell = data[x, y];
            return cell != null && cell.type == CellType.FLOOR && cell.isGridConnected;
        }

        // Seat the ally on open floor beside the player, in the player's room.
        private static void PlaceNearPlayer(PlayerController prim)
        {
            Dungeon dungeon = GameManager.Instance.Dungeon;
            if (dungeon == null || dungeon.data == null || prim.CurrentRoom == null) return;
            DungeonData data = dungeon.data;
            Vector2 ppos = prim.specRigidbody.UnitCenter;
            IntVector2? spot = null;
            for (int ring = 2; ring <= 5 && !spot.HasValue; ring++)
            {
                for (int a = 0; a < 16 && !spot.HasValue; a++)
                {
                    Vector2 c = ppos + (Vector2)(Quaternion.Euler(0f, 0f, a * 22.5f) * Vector3.right) * ring;
                    IntVector2 ci = c.ToIntVector2(VectorConversions.Round);
                    if (!OpenFloor(data, ci.x, ci.y) || CoopBotBrain.Pit(c)
                        || !OpenFloor(data, ci.x + 1, ci.y) || !OpenFloor(data, ci.x - 1, ci.y)
                        || !OpenFloor(data, ci.x, ci.y + 1) || !OpenFloor(data, ci.x, ci.y - 1)) continue;
                    if (data.GetAbsoluteRoomFromPosition(ci) == prim.CurrentRoom) spot = ci;
                }
            }
            if (!spot.HasValue) return;
            IntVector2 cell = spot.Value;
            Actor.specRigidbody.Initialize();
            // This is the offset from the transform to the collider center. Subtracting it places
            // the body's center, not its pivot, at the cell's clearance point.
            Vector2 body = Actor.specRigidbody.UnitCenter - Actor.transform.position.XY();
            Vector2 off = Pathfinder.GetClearanceOffset(cell, Actor.Clearance) - body;
            Actor.transform.position = BraveUtility.QuantizeVector(off);
            Actor.specRigidbody.Reinitialize();
            RoomHandler from = Actor.ParentRoom;
            // The ally is moved between rooms' enemy lists so that its ParentRoom matches the
            // player's room.
            if (from != prim.CurrentRoom) { if (from != null) from.DeregisterEnemy(Actor, true); Actor.ParentRoom = prim.CurrentRoom; prim.CurrentRoom.RegisterEnemy(Actor); }
        }

        private static float m_nextStatus;
        private static int s_tintedTotal;
        /// <summary>Logs the ally's state, at most every 3 seconds.</summary>
        private static void DiagnoseAlly()
        {
            if (Actor == null || Time.time < m_nextStatus) return;
            // The diagnostic logs at most once every 3 seconds.
            m_nextStatus = Time.time + 3f;
            CoopBotPlugin.Log("Ally diag: state=" + Actor.State + " hp=" + (Actor.healthHaver != null ? Actor.healthHaver.GetCurrentHealth() : 0f) + " allyBulletsTinted=" + s_tintedTotal);
        }


        // Gives each sprite of an ally bullet its own material, tinted blue.
        private static void TintBullet(Projectile p)
        {
            // Inactive child sprites are included too.
            tk2dBaseSprite[] all = p.gameObject.GetComponentsInChildren<tk2dBaseSprite>(true);
            for (int i = 0; i < all.Length; i++)
            {
                tk2dBaseSprite s = all[i];
                if (s == null || s.renderer == null) continue;
                s.OverrideMaterialMode = tk2dBaseSprite.SpriteMaterialOverrideMode.OVERRIDE_MATERIAL_SIMPLE;
                Material m = s.renderer.material;
                // Keep emission on sprites that have it.
                bool em = m.HasProperty("_EmissivePower");
                // The emissive shader is chosen when the material has emission, and the plain
                // tintable one otherwise. Emissive values are read before the shader swap and
                // written back after it.
                Shader want = em ? ShaderCache.Acquire("Brave/LitTk2dCustomFalloffTintableTiltedCutoutEmissive") : ShaderCache.Acquire("tk2d/CutoutVertexColorTintableTilted");
                if (m.shader != want) {
                    float ep = em ? m.GetFloat("_EmissivePower") : 0f, ecp = em ? m.GetFloat("_EmissiveColorPower") : 0f;
                    m.shader = want; m.EnableKeyword("BRIGHTNESS_CLAMP_ON");
                    if (em) { m.SetFloat("_EmissivePower", ep); m.SetFloat("_EmissiveColorPower", ecp); }
                }
                m.SetColor("_OverrideColor", BulletColor);
            }
        }

        private static void ResetBullet(Projectile p)
        {
            tk2dBaseSprite[] all = p.gameObject.GetComponentsInChildren<tk2dBaseSprite>(true);
            for (int i = 0; i < all.Length; i++)
            {
                tk2dBaseSprite s = all[i];
                if (s == null || s.renderer == null) continue;
                Material m = s.renderer.material;
                // The override color is cleared only if it still exactly equals the ally tint,
                // leaving any other override alone.
                if (m.HasProperty("_OverrideColor") && m.GetColor("_OverrideColor") == BulletColor) m.SetColor("_OverrideColor", new Color(0f, 0f, 0f, 0f));
            }
        }

        /// <summary>
        /// Only the throttled diagnostic runs here.
        /// </summary>
        private static void RecolorBullets() { DiagnoseAlly(); }

        public static void OnBulletOwner(Projectile p, GameActor owner)
        {
            if (p == null) return;
            try {
                AIActor ai = owner as AIActor;
                // Destroyed bullets are pruned from the set before the new one is tinted and
                // recorded.
                if (ai != null && ai.CompanionOwner != null) { s_blue.RemoveWhere(delegate (Projectile b) { return b == null; }); TintBullet(p); s_blue.Add(p); s_tintedTotal++; }
                else if (s_blue.Remove(p)) ResetBullet(p); // owners change mid-flight
            }
            catch (Exception e) { CoopBotPlugin.Log("Ally tint failed: " + e.Message); }
        }

        /// <summary>
        /// Releases every foe this class steered, destroys the ally's GameObject, and cancels any
        /// queued respawn. The announce flag only controls the chat message.
        /// </summary>
        public static void Dismiss(bool announce)
        {
            m_pendingRespawn = false;
            foreach (AIActor e in s_steered) if (e != null) e.OverrideTarget = null;
            s_steered.Clear();
            if (Actor != null) UnityEngine.Object.Destroy(Actor.gameObject);
            Actor = null; m_hasCover = false;
            if (announce) CoopBotPlugin.Say("Ally dismissed.");
        }
    }

    /// <summary>Tints a bullet whenever its owner is set to the ally.</summary>
    [HarmonyPatch(typeof(Projectile), "set_Owner")]
    public static class AllyBulletOwnerPatch
    {
        /// <summary>
        /// Runs after each owner assignment, so a bullet is re-evaluated every time its owner
        /// changes.
        /// </summary>
        public static void Postfix(Projectile __instance, GameActor value) { AllyPartner.OnBulletOwner(__instance, value); }
    }
}
