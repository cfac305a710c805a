// Stand-in for the game's building parts with their own behaviour (beds, doors, ladders, carts, fires, stands) and its effects: plain, written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
    float GetHoverOffset();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public interface IEquipmentVisual
{
    void Setup(int style);
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// variant and seed are ignored, so every enabled prefab is spawned; the game's EffectList
    /// filters its effects by variant and can randomize their rotation.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, int seed = 0)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class ZSFX : MonoBehaviour
{
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_volumeModifier = 1f;

    public void SetVolumeModifier(float v) => m_volumeModifier = v;
}

public class EffectArea : MonoBehaviour { }
public class SmokeSpawner : MonoBehaviour { }
public class CinderSpawner : MonoBehaviour { }

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;
    public float m_fadeInDuration = 0.2f;
}

public class LightLod : MonoBehaviour
{
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 GetLightReferencePoint() => GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    public ZNetView m_nview;
    public long m_owner;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCurrent()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null && profile.HaveCustomSpawnPoint() && Vector3.Distance(profile.GetCustomSpawnPoint(), GetSpawnPoint()) < 1f;
    }

    /// <summary>
    /// Any registered fireplace within 10 units counts, lit or not; the game's bed requires warmth
    /// from a burning fire covering it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckFire(Humanoid human)
    {
        foreach (Fireplace fire in Fireplace.s_fireplaces)
            if (fire != null && Vector3.Distance(fire.transform.position, transform.position) < 10f) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player)) return false;
        if (m_owner == 0) m_owner = player.GetPlayerID();
        if (m_owner != player.GetPlayerID()) return false;
        if (!IsCurrent())
        {
            if (!CheckFire(human))
            {
                human.Message(MessageHud.MessageType.Center, "$msg_bednofire");
                return false;
            }
            Game.instance?.GetPlayerProfile().SetCustomSpawnPoint(GetSpawnPoint());
            human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => IsCurrent() ? "$piece_bed_currentspawn" : "$piece_bed_setspawn";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => "$piece_bed";

    public float GetHoverOffset() => 0f;
}

public class Door : MonoBehaviour
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
}

public class Ladder : MonoBehaviour, Interactable, Hoverable
{
    public Transform m_targetPos;
    public float m_useDistance = 2f;
    public string m_name = "$piece_ladder";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPos == null) return false;
        if (Vector3.Distance(character.transform.position, m_targetPos.position) > m_useDistance + 10f) return false;
        character.transform.SetPositionAndRotation(m_targetPos.position, m_targetPos.rotation);
        character.SetLookDir(m_targetPos.forward);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public float GetHoverOffset() => 0f;
}

public class Vagon : MonoBehaviour, Interactable, Hoverable
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();
    public ZNetView m_nview;
    public Container m_container;
    public Rigidbody m_body;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_container = GetComponentInChildren<Container>();
        m_instances.Add(this);
    }

    public void OnDestroy() => m_instances.Remove(this);

    public void FixedUpdate() => UpdateMass();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMass()
    {
        if (m_container == null || m_nview != null && !m_nview.IsOwner()) return;
        SetMass(m_baseMass + m_container.GetInventory().GetTotalWeight() * m_itemWeightMassFactor);
    }

    public void SetMass(float mass)
    {
        if (m_body != null) m_body.mass = mass;
    }

    public Character m_attachedTo;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_attachedTo = m_attachedTo == character ? null : character;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_attachedTo != null ? "$piece_cart_detach" : "$piece_cart_attach";
    public string GetHoverName() => "$piece_cart";
    public float GetHoverOffset() => 0f;
}

public class Fish : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOutOfWater() => transform.position.y > Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water);
}

public class Fireplace : MonoBehaviour, Interactable
{
    public static readonly List<Fireplace> s_fireplaces = new List<Fireplace>();
    public string m_name = "";
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_playerBaseObject;
    public GameObject m_emptyObject;
    public GameObject m_halfObject;
    public GameObject m_fullObject;
    public SmokeSpawner m_smokeSpawner;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public float m_checkTerrainOffset = 0.2f;
    public float m_coverCheckOffset = 0.5f;
    public Vector3 m_igniteCapsuleStart;
    public Vector3 m_igniteCapsuleEnd;

    public void OnEnable() => s_fireplaces.Add(this);
    public void OnDisable() => s_fireplaces.Remove(this);

    // Feeds it one of the user's fuel items, up to the most it holds.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (hold || !user.GetInventory().HaveItem(fuel) || zdo.GetFloat(ZDOVars.s_fuel) + 1f > m_maxFuel) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel) + 1f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Burns its fuel down, its lit fire shown while any is left.
    public void Update()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null) return;
        // Every instance burns fuel each frame by the local frame time, with no ownership check;
        // the game's fireplace has only its ZDO owner burn fuel, by elapsed network time.
        zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel) - Time.deltaTime / m_secPerFuel));
        if (m_enabledObject != null) m_enabledObject.SetActive(zdo.GetFloat(ZDOVars.s_fuel) > 0f);
    }
}

public class ItemStand : MonoBehaviour
{
    [Flags]
    public enum Orientation { m_attachHorizontal = 1, m_attachVertical = 2 }

    [Serializable]
    public class OrientationSettings
    {
        public Orientation m_orientations;
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Vector3 m_scale = Vector3.one;
    }

    public Transform m_attachOther;

    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item != null ? item.transform.Find("attach") : null;
        return attach != null ? attach.gameObject : null;
    }

    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;
}

public class StationExtension : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
