// Stand-in for the game's assembly (the global namespace, Dungeonator and Pathfinding): only the members that
// CoopBot, its start and its tests call, with plain bodies written from those calls; nothing here is the
// game's own code. The methods that CoopBot patches keep their names and the parameter names that the
// patches bind, one overload each, and are kept from inlining so that the patches take.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Game types kept to plain fields and simple per-frame motion. Bodies move by their velocity each
/// Update. Enemies either follow a behaviour velocity or walk straight to a path point. Bullets
/// start half a unit from the owner's centre and vanish on a wall or an empty or out-of-grid cell.
/// Rooms only list the enemies registered with them. GameManager.Instance and its Dungeon's cell
/// grid are shared statics that player, enemy and bullet updates read, so the host has to set them
/// before any of those updates run.
/// </summary>
public enum CoreDamageTypes { None }

public enum CollisionLayer { PlayerCollider, EnemyCollider, Projectile }

public enum VectorConversions { Round, Floor }

public struct IntVector2
{
    public int x, y;

    public IntVector2(int x, int y) { this.x = x; this.y = y; }
}

public static class VectorExtensions
{
    public static IntVector2 ToIntVector2(this Vector2 v, VectorConversions how)
    {
        return how == VectorConversions.Round
            ? new IntVector2((int)Math.Round(v.x), (int)Math.Round(v.y))
            : new IntVector2((int)Math.Floor(v.x), (int)Math.Floor(v.y));
    }

    public static Vector2 XY(this Vector3 v) { return new Vector2(v.x, v.y); }
}

public static class BraveUtility
{
    /// <summary>Snaps to the 1/16-unit pixel grid.</summary>
    public static Vector2 QuantizeVector(Vector2 v) { return new Vector2((float)Math.Round(v.x * 16f) / 16f, (float)Math.Round(v.y * 16f) / 16f); }
}

/// <summary>The game's assets by path and extension; the host puts them here.</summary>
public static class BraveResources
{
    public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

    public static Object Load(string path, string extension) { return Assets.TryGetValue(path + extension, out Object o) ? o : null; }
}

public static class ShaderCache
{
    private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

    public static Shader Acquire(string name)
    {
        if (!s_shaders.TryGetValue(name, out Shader s))
        {
            s_shaders[name] = s = new Shader(name);
        }
        return s;
    }
}

public static class SaveManager
{
    public static string SavePath;
}

public class MidGameSaveData
{
    public GameManager.GameType savedGameType;
    public string midGameSaveGuid;
}

public class GameStatsManager
{
    public static GameStatsManager Instance;
    public string midGameSaveGuid;

    /// <summary>The game's own session stats are not modelled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginNewSession() { }
}

public class Dungeon
{
    public DungeonData data;
}

public class PrototypeDungeonRoom
{
    public enum RoomCategory { NORMAL, BOSS }
}

public class GameManager
{
    public enum GameType { SINGLE_PLAYER, COOP_2_PLAYER }

    public static GameManager Instance;
    public PlayerController PrimaryPlayer, SecondaryPlayer;
    public Dungeon Dungeon;
    public bool IsFoyer, IsLoadingLevel;
    public GameType CurrentGameType;

    public static bool HasInstance { get { return Instance != null; } }

    /// <summary>The midgame save records a new save guid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMidgameSave() { GameStatsManager.Instance.midGameSaveGuid = Guid.NewGuid().ToString("N"); }

    /// <summary>The save's game type is restored; a two-player save gets a new second player beside the first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GeneratePlayersFromMidGameSave(MidGameSaveData loadedSave)
    {
        if (SecondaryPlayer != null)
        {
            Object.Destroy(SecondaryPlayer.gameObject);
        }
        SecondaryPlayer = null;
        CurrentGameType = loadedSave.savedGameType;
        if (CurrentGameType == GameType.COOP_2_PLAYER)
        {
            GameObject go = Object.Instantiate((GameObject)BraveResources.Load("PlayerCoopCultist", ".prefab"));
            go.transform.position = PrimaryPlayer.CenterPosition + new Vector2(1.5f, 0f);
            SecondaryPlayer = go.GetComponent<PlayerController>();
        }
    }

    /// <summary>The game's data and scenes are not modelled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearActiveGameData() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCharacterSelect() { }
}

public class SpeculativeRigidbody : MonoBehaviour
{
    public Vector2 Velocity;
    public List<PixelCollider> PixelColliders = new List<PixelCollider>();

    public Vector2 UnitCenter { get { return transform.position.XY(); } }

    public void RemoveCollisionLayerIgnoreOverride(int mask) { PixelColliders.ForEach(delegate (PixelCollider c) { c.CollisionLayerIgnoreOverride &= ~mask; }); }

    /// <summary>Collisions are not simulated.</summary>
    public void Initialize() { }
    public void Reinitialize() { }

    /// <summary>The body moves by its velocity each frame.</summary>
    private void Update() { transform.position = UnitCenter + Velocity * Time.deltaTime; }

    internal override Component Copy()
    {
        SpeculativeRigidbody copy = (SpeculativeRigidbody)base.Copy();
        copy.PixelColliders = PixelColliders.ConvertAll(delegate (PixelCollider c) { return c.Copy(); });
        return copy;
    }
}

public class PixelCollider
{
    public CollisionLayer CollisionLayer;
    public bool IsTrigger;
    public int CollisionLayerIgnoreOverride;

    internal PixelCollider Copy() { return (PixelCollider)MemberwiseClone(); }
}

public static class CollisionMask
{
    public static int LayerToMask(params CollisionLayer[] layers)
    {
        int mask = 0;
        foreach (CollisionLayer l in layers)
        {
            mask |= 1 << (int)l;
        }
        return mask;
    }
}

public class HealthHaver : MonoBehaviour
{
    public float currentHealth = 3f;
    public bool IsDead;
    public bool IsVulnerable = true;

    public float GetCurrentHealth() { return currentHealth; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes)
    {
        if (IsVulnerable && !IsDead)
        {
            currentHealth = Math.Max(0f, currentHealth - damage);
            IsDead = currentHealth <= 0f;
        }
    }
}

public class GameActor : MonoBehaviour
{
    public HealthHaver healthHaver { get { return GetComponent<HealthHaver>(); } }
    public SpeculativeRigidbody specRigidbody { get { return GetComponent<SpeculativeRigidbody>(); } }
    public Vector2 CenterPosition { get { return specRigidbody.UnitCenter; } }
}

public class Gun
{
    public int PickupObjectId;
    public string name;
    public float damage = 5f;

    public Projectile Fire(GameActor owner, Vector2 direction) { return Projectile.Launch(owner, new ProjectileData { damage = damage, speed = 12f }, direction); }
}

public class GunInventory
{
    public List<Gun> AllGuns = new List<Gun>();
}

public static class PickupObjectDatabase
{
    public static readonly List<Gun> Guns = new List<Gun>();

    public static Gun GetById(int id) { return Guns.Find(delegate (Gun g) { return g.PickupObjectId == id; }); }
}

public class PlayerController : GameActor
{
    public RoomHandler CurrentRoom;
    public bool IsGhost;
    public GunInventory inventory = new GunInventory();
    private float m_rollUntil = -1f;

    public bool IsPrimaryPlayer { get { return GameManager.Instance.PrimaryPlayer == this; } }
    public bool IsDodgeRolling { get { return Time.time < m_rollUntil; } }
    public Gun CurrentGun { get { return inventory.AllGuns.Count > 0 ? inventory.AllGuns[0] : null; } }

    public bool IgnoredByCamera { [MethodImpl(MethodImplOptions.NoInlining)] get { return false; } }

    /// <summary>A 0.7s roll at 9 units/s.</summary>
    public void StartDodgeRoll(Vector2 direction)
    {
        m_rollUntil = Time.time + 0.7f;
        specRigidbody.Velocity = direction.normalized * 9f;
    }

    /// <summary>A roll ends with the body at rest.</summary>
    private void Update()
    {
        if (m_rollUntil >= 0f && !IsDodgeRolling)
        {
            m_rollUntil = -1f;
            specRigidbody.Velocity = Vector2.zero;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die() { healthHaver.IsDead = true; }

    /// <summary>Each late update the player finds the room it stands in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { CurrentRoom = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(CenterPosition.ToIntVector2(VectorConversions.Floor)); }

    internal override Component Copy()
    {
        PlayerController copy = (PlayerController)base.Copy();
        copy.inventory = new GunInventory();
        copy.inventory.AllGuns.AddRange(inventory.AllGuns);
        return copy;
    }
}

public class CompanionController : MonoBehaviour
{
    public PlayerController m_owner;

    public void Initialize(PlayerController owner) { m_owner = owner; }
}

public class AIActor : GameActor
{
    public enum AwakenAnimationType { Default }
    public enum ActorState { Normal }

    public PlayerController CompanionOwner;
    public bool IsNormalEnemy = true, CanTargetPlayers = true, CanTargetEnemies, IgnoreForRoomClear, IsHarmlessEnemy;
    public bool BehaviorOverridesVelocity;
    public Vector2 BehaviorVelocity;
    public SpeculativeRigidbody OverrideTarget;
    public RoomHandler ParentRoom;
    public float MovementSpeed = 3f;
    public ActorState State;
    public IntVector2 Clearance = new IntVector2(1, 1);
    public Color? OutlineColor;
    private Vector2? m_pathTo;

    public AIBulletBank bulletBank { get { return GetComponent<AIBulletBank>(); } }
    public tk2dBaseSprite sprite { get { return GetComponent<tk2dBaseSprite>(); } }

    /// <summary>The enemy's target: the one it is steered to, else the primary player when it may target players.</summary>
    public SpeculativeRigidbody TargetRigidbody
    {
        get { return OverrideTarget != null ? OverrideTarget : CanTargetPlayers ? GameManager.Instance.PrimaryPlayer.specRigidbody : null; }
    }

    public static AIActor Spawn(AIActor prefab, Vector2 position, RoomHandler room, bool correctForWalls, AwakenAnimationType awakenAnimType, bool autoEngage)
    {
        GameObject go = Object.Instantiate(prefab.gameObject);
        go.transform.position = position;
        AIActor a = go.GetComponent<AIActor>();
        a.ParentRoom = room;
        room.RegisterEnemy(a);
        return a;
    }

    public string GetActorName() { return name; }

    public void SetOutlines(bool on) { OutlineColor = on ? Color.white : (Color?)null; }
    public void SetOverrideOutlineColor(Color color) { OutlineColor = color; }

    /// <summary>No path search: the actor walks straight to the point.</summary>
    public void PathfindToPosition(Vector2 targetPosition, Vector2? overridePathEnd, bool smooth, object cellValidator, object extraWeightingFunction, object overridePathableTypes, bool canPassOccupied)
    {
        m_pathTo = targetPosition;
    }

    public void ClearPath() { m_pathTo = null; }

    /// <summary>The game's part of enemy AI: one shot at the target, through the bullet bank or the shooter.</summary>
    public void ShootAtTarget()
    {
        SpeculativeRigidbody target = TargetRigidbody;
        AIBulletBank bank = bulletBank;
        AIShooter shooter = GetComponent<AIShooter>();
        if (target == null || healthHaver.IsDead || (bank == null && shooter == null))
        {
            return;
        }
        Vector2 dir = (target.UnitCenter - CenterPosition).normalized;
        Action<Projectile> hook = bank != null ? bank.OnProjectileCreated : shooter.PostProcessProjectile;
        Projectile p = Projectile.Launch(this, bank != null ? bank.Bullet : shooter.Bullet, dir);
        if (hook != null)
        {
            hook(p);
        }
    }

    /// <summary>The behaviour's velocity when it overrides, else straight along the path; nothing when dead.</summary>
    private void Update()
    {
        Vector2 v = Vector2.zero;
        if (!healthHaver.IsDead && BehaviorOverridesVelocity)
        {
            v = BehaviorVelocity;
        }
        else if (!healthHaver.IsDead && m_pathTo.HasValue && Vector2.Distance(m_pathTo.Value, CenterPosition) > 0.5f)
        {
            v = (m_pathTo.Value - CenterPosition).normalized * MovementSpeed;
        }
        specRigidbody.Velocity = v;
    }
}

public class AIBulletBank : MonoBehaviour
{
    public ProjectileData Bullet = new ProjectileData();
    public Action<Projectile> OnProjectileCreated;
}

public class AIShooter : MonoBehaviour
{
    public ProjectileData Bullet = new ProjectileData();
    public Action<Projectile> PostProcessProjectile;
}

public class ProjectileData
{
    public float damage = 10f, speed = 8f;

    public ProjectileData() { }
    public ProjectileData(ProjectileData source) { damage = source.damage; speed = source.speed; }
}

public static class StaticReferenceManager
{
    public static readonly List<Projectile> AllProjectiles = new List<Projectile>();
}

public class Projectile : MonoBehaviour
{
    public ProjectileData baseData;
    public bool collidesWithPlayer = true;
    private GameActor m_owner;

    public SpeculativeRigidbody specRigidbody { get { return GetComponent<SpeculativeRigidbody>(); } }

    public GameActor Owner
    {
        get { return m_owner; }
        [MethodImpl(MethodImplOptions.NoInlining)] set { m_owner = value; }
    }

    /// <summary>A bullet from the owner's centre along the direction; a player's bullets pass players.</summary>
    public static Projectile Launch(GameActor owner, ProjectileData data, Vector2 direction)
    {
        GameObject go = new GameObject("Bullet");
        go.transform.position = owner.CenterPosition + direction * 0.5f;
        go.AddComponent<SpeculativeRigidbody>().Velocity = direction * data.speed;
        go.AddComponent<Renderer>();
        go.AddComponent<tk2dBaseSprite>();
        Projectile p = go.AddComponent<Projectile>();
        p.baseData = data;
        p.collidesWithPlayer = !(owner is PlayerController);
        p.Owner = owner;
        StaticReferenceManager.AllProjectiles.Add(p);
        return p;
    }

    /// <summary>A bullet is gone once it reaches a wall or leaves the floor; nothing else stops it.</summary>
    private void Update()
    {
        IntVector2 c = transform.position.XY().ToIntVector2(VectorConversions.Floor);
        DungeonData data = GameManager.Instance.Dungeon.data;
        if (!data.CheckInBoundsAndValid(c.x, c.y) || data[c.x, c.y].type == CellType.WALL)
        {
            StaticReferenceManager.AllProjectiles.Remove(this);
            Object.Destroy(gameObject);
        }
    }
}

public class EnemyDatabaseEntry
{
    public string name, myGuid;
    public bool isInBossTab;
    /// <summary>Null for an entry whose prefab doesn't load.</summary>
    public AIActor prefab;
}

public class EnemyDatabase
{
    public static EnemyDatabase Instance;
    public List<EnemyDatabaseEntry> Entries = new List<EnemyDatabaseEntry>();

    public static bool HasInstance { get { return Instance != null; } }

    public static AIActor GetOrLoadByGuid(string guid)
    {
        EnemyDatabaseEntry e = Instance.Entries.Find(delegate (EnemyDatabaseEntry x) { return x.myGuid == guid; });
        return e != null ? e.prefab : null;
    }
}

public class tk2dSpriteDefinition
{
    public Vector2[] uvs;
    public Material material, materialInst;
}

public class tk2dSpriteCollectionData
{
    public tk2dSpriteDefinition[] spriteDefinitions;
}

public class tk2dSpriteAnimationFrame
{
    public tk2dSpriteCollectionData spriteCollection;
    public int spriteId;
}

public class tk2dSpriteAnimationClip
{
    public tk2dSpriteAnimationFrame[] frames;
    public float fps;
}

public class tk2dBaseSprite : MonoBehaviour
{
    public enum SpriteMaterialOverrideMode { NONE, OVERRIDE_MATERIAL_SIMPLE }

    public SpriteMaterialOverrideMode OverrideMaterialMode;
    public tk2dSpriteDefinition CurrentSprite;

    public Renderer renderer { get { return GetComponent<Renderer>(); } }
}

public class DungeonDoorController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDistanceToPlayer(SpeculativeRigidbody playerRigidbody) { return Vector2.Distance(transform.position.XY(), playerRigidbody.UnitCenter); }
}

namespace Dungeonator
{
    public enum CellType { WALL, FLOOR, PIT }

    public class CellData
    {
        public CellType type;
        public bool isGridConnected;
        public RoomHandler parentRoom;
    }

    public class CellArea
    {
        public PrototypeDungeonRoom.RoomCategory PrototypeRoomCategory;
    }

    public class RoomHandler
    {
        public enum ActiveEnemyType { All, RoomClear }

        private readonly List<AIActor> m_enemies = new List<AIActor>();
        public CellArea area = new CellArea();

        /// <summary>The live enemies; for the room-clear check, less those that it ignores.</summary>
        public List<AIActor> GetActiveEnemies(ActiveEnemyType type)
        {
            return m_enemies.FindAll(delegate (AIActor e)
            {
                return e != null && !e.healthHaver.IsDead && (type == ActiveEnemyType.All || !e.IgnoreForRoomClear);
            });
        }

        public bool HasActiveEnemies(ActiveEnemyType type) { return GetActiveEnemies(type).Count > 0; }
        public void RegisterEnemy(AIActor enemy) { m_enemies.Add(enemy); }
        public void DeregisterEnemy(AIActor enemy, bool suppressErrors) { m_enemies.Remove(enemy); }
    }

    public class DungeonData
    {
        private readonly CellData[,] m_cells;

        public DungeonData(int width, int height) { m_cells = new CellData[width, height]; }

        public CellData this[int x, int y] { get { return m_cells[x, y]; } set { m_cells[x, y] = value; } }

        public bool CheckInBoundsAndValid(int x, int y)
        {
            return x >= 0 && y >= 0 && x < m_cells.GetLength(0) && y < m_cells.GetLength(1) && m_cells[x, y] != null;
        }

        /// <summary>A wall whose face looks down onto a cell that isn't wall.</summary>
        public bool isTopWall(int x, int y)
        {
            return CheckInBoundsAndValid(x, y) && m_cells[x, y].type == CellType.WALL && CheckInBoundsAndValid(x, y - 1) && m_cells[x, y - 1].type != CellType.WALL;
        }

        public RoomHandler GetAbsoluteRoomFromPosition(IntVector2 pos) { return CheckInBoundsAndValid(pos.x, pos.y) ? m_cells[pos.x, pos.y].parentRoom : null; }
    }
}

namespace Pathfinding
{
    public static class Pathfinder
    {
        /// <summary>The centre of a body of that clearance standing on the cell.</summary>
        public static Vector2 GetClearanceOffset(IntVector2 position, IntVector2 clearance) { return new Vector2(position.x + clearance.x / 2f, position.y + clearance.y / 2f); }
    }
}
