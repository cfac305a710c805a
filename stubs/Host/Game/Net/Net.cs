// Stand-in for the game's network objects (ZNet, ZNetScene, ZNetView, ZRoutedRpc, sync components): owner, server and peers are this one process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs every remote call inside this one process. ZRoutedRpc and ZNetView keep their handlers by
/// the stable hash of the call's name and pass each call to ZRpcCall, which builds the argument
/// list with the caller's id first. ZNetScene maps each ZDO to the view that took it on waking.
/// </summary>
internal static class ZRpcCall
{
    // Calls a handler as a remote call would arrive: a package argument comes fresh, read from its start.
    public static void Run(Delegate handler, long sender, object[] args)
    {
        if (handler == null) return;
        var types = handler.Method.GetParameters();
        var call = new object[types.Length];
        call[0] = sender;
        for (int i = 1; i < types.Length; i++)
        {
            object arg = i - 1 < args.Length ? args[i - 1] : null;
            Type want = types[i].ParameterType;
            if (arg is ZPackage pkg) arg = new ZPackage(pkg.GetArray());
            else if (arg != null && !want.IsInstanceOfType(arg) && arg is IConvertible) arg = Convert.ChangeType(arg, want);
            call[i] = arg;
        }
        handler.DynamicInvoke(call);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID = 1234567890L;
    private const long s_uid = 100000001L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan(s_uid);
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public static long GetUID() => s_uid;
    /// <summary>
    /// Always the server and never dedicated here; the game's ZNet answers by how the session was
    /// started.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public long GetWorldUID() => m_worldUID;
    public double GetTimeSeconds() => Time.time;
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(GetTimeSeconds()).Ticks);
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Calls for any other peer are dropped, since only local handlers exist; the game sends
        // them over the network.
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) ZRpcCall.Run(f, ZNet.GetUID(), parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetZDO.IsNone()) { InvokeRoutedRPC(targetPeerID, methodName, parameters); return; }
        ZNetView view = ZNetScene.instance?.FindInstance(targetZDO)?.GetComponent<ZNetView>();
        if (view != null) view.HandleRoutedRPC(methodName, ZNet.GetUID(), parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
    public GameObject GetPrefab() => ZNetScene.instance?.GetPrefab(m_zdo.GetPrefab());

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || (targetID != Everybody && targetID != ZNet.GetUID())) return;
        HandleRoutedRPC(method, ZNet.GetUID(), parameters);
    }

    public void HandleRoutedRPC(string method, long sender, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) ZRpcCall.Run(f, sender, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void Update()
    {
        // Only prunes views whose object or ZDO is gone; the game's scene also creates and
        // destroys objects as they come into and leave range.
        var near = m_instances.Keys.ToList();
        RemoveObjects(near, new List<ZDO>());
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public bool IsAreaReady(Vector3 point) => true;

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));

    // Makes the object a ZDO stands for, its view taking that ZDO on waking.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject made = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return made;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view != null)
        {
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    // Lets go of objects whose view is gone or whose data is no longer valid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (var pair in m_instances.ToList())
        {
            if (pair.Value != null && pair.Key.IsValid()) continue;
            m_instances.Remove(pair.Key);
            if (pair.Value != null) { pair.Value.ResetZDO(); UnityEngine.Object.Destroy(pair.Value.gameObject); }
        }
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;
    public float m_targetPosTimer;
    public bool m_wasOwner;
    public uint m_posRevision;
    public int m_lastUpdateFrame;
    public bool m_isKinematicBody;

    // The owner writes where the object is into its ZDO, so others read it there.
    public void LateUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        // Non-owners return here without reading the ZDO back, and scale and body velocity are
        // never synced. The game's component moves non-owned objects toward the stored position.
        if (view == null || !view.IsOwner()) return;
        ZDO zdo = view.GetZDO();
        if (m_syncPosition && zdo.GetPosition() != transform.position) zdo.SetPosition(transform.position);
        if (m_syncRotation && zdo.GetRotation() != transform.rotation) zdo.SetRotation(transform.rotation);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// Both setters do nothing here; the game's component sets the animator parameter and shares it
    /// through the ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBool(string name, bool value) { }
    public void SetTrigger(string name) { }
}
