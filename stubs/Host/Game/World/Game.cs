// Stand-in for the game's session, camera, input controller and update hub, and a way to start a world with a local player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PlayerStatType { Builds }

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public Vector3? m_customSpawnPoint;
    public Vector3? m_logoutPoint;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public readonly Dictionary<string, float> m_builtPieces = new Dictionary<string, float>();

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public void ClearCustomSpawnPoint() => m_customSpawnPoint = null;
    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;

    public void IncrementStatBuildPiecePlaced(string name, float amount, bool cheat)
    {
        if (cheat) return;
        m_builtPieces.TryGetValue(name, out float was);
        m_builtPieces[name] = was + amount;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static bool s_paused;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public bool m_respawnAfterDeath;

    public void Awake() => instance = this;

    public static bool IsPaused() => s_paused;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount, bool cheat = false)
    {
        if (cheat) return;
        m_playerProfile.m_playerStats.TryGetValue(stat, out float was);
        m_playerProfile.m_playerStats[stat] = was + amount;
    }

    /// <summary>
    /// This always succeeds on the first call and ignores dt. The game's version returns false
    /// while the spawn area is still loading, and checks that a bed spawn point still exists before
    /// using it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        if (m_playerProfile.HaveLogoutPoint())
        {
            point = m_playerProfile.m_logoutPoint.Value;
            usedLogoutPoint = true;
            return true;
        }
        point = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : Vector3.zero;
        return true;
    }
}

public class MonoUpdaters : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        foreach (Ship ship in Ship.s_currentShips.ToArray())
            if (ship != null) ship.CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>
    /// This is empty, and FixedUpdate drives only ships; the game's update hub runs the custom
    /// per-frame updates of many component types.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public AudioListener m_listner;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_minWaterDistance = 0.3f;
    public float m_nearClipPlaneMin = 0.1f;
    public float m_nearClipPlaneMax = 0.5f;
    public LayerMask m_blockCameraMask;
    public Vector3 m_offset = new Vector3(0f, 0f, 0f);
    public static bool s_freeFly;

    public void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_listner = GetComponentInChildren<AudioListener>();
    }

    public void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    public static bool InFreeFly() => s_freeFly;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        if (Player.m_localPlayer == null) return;
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.SetPositionAndRotation(pos, rot);
        UpdateListner();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        Transform eye = player.GetAttachCameraPoint() ?? player.m_eye;
        rot = Quaternion.LookRotation(player.GetLookDir());
        float max = player.GetStandingOnShip() != null ? m_maxDistanceBoat : m_maxDistance;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, max);
        pos = eye.position + rot * m_offset - rot * Vector3.forward * m_distance;
        if (Physics.Raycast(eye.position, (pos - eye.position).normalized, out RaycastHit hit, m_distance, m_blockCameraMask))
            pos = hit.point + hit.normal * 0.1f;
        float water = Floating.GetLiquidLevel(pos, 1f, LiquidType.All) + m_minWaterDistance;
        if (pos.y < water) pos.y = water;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateListner()
    {
        if (m_listner != null && Player.m_localPlayer != null) m_listner.transform.position = Player.m_localPlayer.m_eye.position;
    }
}

public class PlayerController : MonoBehaviour
{
    public Player m_character;

    public void Awake() => m_character = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InInventoryEtc() => InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || TextInput.IsVisible() || Menu.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look = false) => !InInventoryEtc() && !Game.IsPaused();

    public void FixedUpdate()
    {
        if (m_character == null || Player.m_localPlayer != m_character) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = new Vector3(Input.GetAxis("Horizontal"), 0f, Input.GetAxis("Vertical"));
        m_character.SetControls(move, ZInput.GetButton("Attack"), ZInput.GetButton("Attack"), false, false,
            ZInput.GetButton("Block"), ZInput.GetButton("Block"), ZInput.GetButton("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false);
    }

    public void LateUpdate()
    {
        if (m_character != null && Player.m_localPlayer == m_character && TakeInput(true)) m_character.SetMouseLook(ZInput.GetMouseDelta());
    }
}

/// Starts a world for the start program and the tests: the session objects and a local player holding the hammer.
public static class GameWorld
{
    /// Creates the session objects (game, the sea's and the ground's heights and colliders, wind, camera, update hub) once.
    public static GameObject Start()
    {
        if (Game.instance != null) return Game.instance.gameObject;
        var main = new GameObject("_GameMain");
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<MonoUpdaters>();
        main.AddComponent<Game>();
        WorldGenerator.instance = new WorldGenerator();
        // The world's colliders, matching the zone heights: the shore, the shallows, the seabed and the sea surface.
        ZoneSystem zone = ZoneSystem.instance;
        Flat("shore", "terrain", zone.m_groundHeight, zone.m_groundHeight - zone.m_seabedHeight, false).AddComponent<Heightmap>();
        Flat("shallows", "terrain", zone.m_shallowsHeight, zone.m_shallowsHeight - zone.m_seabedHeight, true, zone.m_shallowsReach).AddComponent<Heightmap>();
        Flat("seabed", "terrain", zone.m_seabedHeight, 2f, true).AddComponent<Heightmap>();
        Flat("sea surface", "Water", zone.m_waterLevel, 1f, true);
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        new GameObject("Listener", typeof(AudioListener)).transform.SetParent(camera.transform, false);
        camera.AddComponent<GameCamera>();
        return main;
    }

    private const float Reach = 10000f;

    /// A flat box on a layer, its top at a height, over the shore's side (z <= 0) or the sea's (z > 0), out to a reach from the shore line.
    private static GameObject Flat(string name, string layer, float top, float depth, bool sea, float reach = Reach)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = new Vector3(0f, top - depth / 2f, sea ? reach / 2f : -reach / 2f);
        go.AddComponent<BoxCollider>().size = new Vector3(Reach * 2f, depth, reach);
        return go;
    }

    /// Spawns the local player at a point, holding the hammer when the item database has one.
    public static Player SpawnPlayer(Vector3 position)
    {
        Start();
        var go = new GameObject("Player");
        go.transform.position = position;
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        Player player = go.AddComponent<Player>();
        player.m_eye = eye.transform;
        go.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = hammer;
            player.GetInventory().AddItem(item);
            player.EquipItem(item);
        }
        player.OnSpawned();
        return player;
    }
}
