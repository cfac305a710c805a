// Stand-in for the game's world: a flat sea at a fixed level over a plain shore (land on one side of z = 0, seabed on the other), a settable wind, no zones closed to building.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys { NoBuildCost, NoWorkbench, DungeonBuild }

public enum LiquidType { Water, Tar, All = 10 }

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 65536 + y;
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}

public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public Vector2s m_sector;
        public int m_index;

        public SectorIndex(Vector2s sector, int index)
        {
            m_sector = sector;
            m_index = index;
        }

        public bool Equals(SectorIndex other) => m_sector.Equals(other.m_sector) && m_index == other.m_index;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => m_sector.GetHashCode() * 31 + m_index;
    }

    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    // A plain shore along z = 0: land on the side z <= 0, shallows out to z = m_shallowsReach, seabed beyond them.
    public float m_groundHeight = 31f;
    public float m_shallowsHeight = 27f;
    public float m_shallowsReach = 20f;
    public float m_seabedHeight = 10f;
    public float GroundAt(Vector3 p) => p.z <= 0f ? m_groundHeight : p.z <= m_shallowsReach ? m_shallowsHeight : m_seabedHeight;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString().ToLowerInvariant());
    public float GetGroundHeight(Vector3 p) => GroundAt(p);
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GroundAt(p);
        return true;
    }
    /// <summary>
    /// Always true with the bare ground height, and heightMargin is ignored; the game casts down
    /// against solid ground and objects and can return false.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GroundAt(p);
        return true;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    public float GetHeight(float wx, float wy) => ZoneSystem.instance != null ? ZoneSystem.instance.GroundAt(new Vector3(wx, 0f, wy)) : 0f;
    public Heightmap.Biome GetBiome(Vector3 point) => GetHeight(point.x, point.z) < (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;

    public Color GetPaintMask(Vector3 point) => Color.clear;
}

public class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new List<WaterVolume>();
    public static float s_waterTime;
    public MeshRenderer m_waterSurface;

    public void OnEnable() => Instances.Add(this);
    public void OnDisable() => Instances.Remove(this);
    public void Update() => s_waterTime += Time.deltaTime;

    /// <summary>
    /// The point and waveFactor are ignored and the surface is flat at the sea level, where the
    /// game adds waves at the point.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
}

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        type == LiquidType.Tar ? -10000f : GetSeaLevel();

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut == null && WaterVolume.Instances.Count > 0) previousAndOut = WaterVolume.Instances[0];
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p) : GetSeaLevel();
    }

    private static float GetSeaLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
    public bool m_night;

    public void Awake() => instance = this;

    public Vector3 GetWindDir() => m_windDir.normalized;
    public float GetWindIntensity() => m_windIntensity;
    public Vector4 GetWindForce() => new Vector4(m_windDir.normalized.x, m_windDir.normalized.y, m_windDir.normalized.z, m_windIntensity);
    public void SetWind(Vector3 dir, float intensity)
    {
        m_windDir = dir;
        m_windIntensity = intensity;
    }
    /// <summary>
    /// A flag set by hand, where the game works night out from the time of day.
    /// </summary>
    public static bool IsNight() => instance != null && instance.m_night;
}

public class Location : MonoBehaviour
{
    public static bool IsInsideNoBuildLocation(Vector3 point) => false;
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>
    /// Always grants access, where the game refuses it inside another player's active ward.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardWarn = false) => true;
}

public class ParticleMist : MonoBehaviour
{
    /// <summary>
    /// Always false, where the game checks the mist between viewer and point.
    /// </summary>
    public static bool IsMistBlocked(Vector3 checkPosition, Vector3 viewerPosition) => false;
}
