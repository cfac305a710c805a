// Stand-in for the game's networked object data (ZDO, ZDOID, ZDOMan, ZDOVars): values kept in this one process.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public long m_owner;
    public bool Persistent = true;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private bool m_valid = true;
    // Every value set on this object by key hash; read by the saved-values store.
    public readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public bool IsValid() => m_valid;
    public void Invalidate() => m_valid = false;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool HasOwner() => m_owner != 0L;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; DataRevision++; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; DataRevision++; }

    private void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }
    private T Take<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, ZDOID value) => Set(GetHashZDOID(name), value);
    public void Set(KeyValuePair<int, int> hashes, ZDOID value) { Set(hashes.Key, value.UserID); Set(hashes.Value, (long)value.ID); }

    public float GetFloat(string name, float defaultValue = 0f) => Take(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Take(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Take(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => Take(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(hash, defaultValue);
    public bool GetString(int hash, out string value) => (value = Take<string>(hash, null)) != null;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Take(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Take(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Take(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(hash, defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long user = GetLong(hashes.Key, 0L);
        uint id = (uint)GetLong(hashes.Value, 0L);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public ZDOMan(long sessionID) { instance = this; s_sessionID = sessionID; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        ZNetScene.instance?.OnZDODestroyed(zdo);
        zdo.Invalidate();
    }

    // Adds the objects whose position lies in the given zone.
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> seen = null)
    {
        // Scans every object and ignores seen in this stub, where the game's ZDOMan looks the
        // objects up by their sector.
        foreach (ZDO zdo in m_objectsByID.Values)
            if (ZoneSystem.GetZone(zdo.GetPosition()).Equals(sector)) objects.Add(zdo);
    }

    /// <summary>
    /// Both overloads send nothing in this stub, where the game's ZDOMan sends the object to peers
    /// right away.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public void ForceSendZDO(ZDOID id) { }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
}
