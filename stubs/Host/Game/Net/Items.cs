// Stand-in for the game's items, inventories, containers, recipes and item database: kept for real in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps item prefabs, recipes, crafting stations, dropped items, grid inventories and containers
/// in this one process. ObjectDB finds a prefab by the stable hash of its name. ItemDrop writes its
/// item data into its ZDO. Container saves its whole Inventory into its ZDO as a base64 package
/// each time the inventory reports a change.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;

    public void Awake() => m_allStations.Add(this);
    public void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.GetInt("stack", 0) > 0) Load();
        else Save();
        s_instances.Add(this);
    }

    public void OnDestroy() => s_instances.Remove(this);

    public static void OnCreateNew(GameObject go, bool setWorldLevel = true) => OnCreateNew(go.GetComponent<ItemDrop>(), setWorldLevel);

    /// <summary>
    /// Does nothing here and ignores both arguments; the game's method prepares a freshly made
    /// item, setting its world level when setWorldLevel is true.
    /// </summary>
    public static void OnCreateNew(ItemDrop item, bool setWorldLevel = true)
    {
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject made = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = made.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName);
    }

    // Reads the item's data back from its ZDO.
    public void Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong("crafterID", m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString("crafterName", m_itemData.m_crafterName);
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
        public Vector3 GetScale(float quality) => Vector3.one * (1f + (quality - 1f) * m_shared.m_scaleByQuality);
        /// <summary>
        /// Gives only the base damages of the shared data; the game's version adds the per-level
        /// damage for the item's quality and world level.
        /// </summary>
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > m_variant ? m_shared.m_icons[m_variant] : null;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_value;
            public bool m_teleportable = true;
            public string m_ammoType = "";
            public int m_toolTier;
            public PieceTable m_buildPieces;
            public float m_scaleByQuality;
            public HitData.DamageTypes m_damages;
            public AttackSettings m_attack = new AttackSettings();
            public float m_attackForce;
            public float m_backstabBonus = 1f;
            public bool m_blockable = true;
            public bool m_dodgeable = true;
            public Skills.SkillType m_skillType;
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();

            [Serializable]
            public class AttackSettings
            {
                public float m_staggerMultiplier = 1f;
            }
        }
    }
}

public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public bool m_loading;

    /// <summary>
    /// The bkg sprite is ignored here; the game's inventory keeps it as its background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public void Changed() => m_onChanged?.Invoke();

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => Named(i, name, isPrefabName) && (quality < 0 || i.m_quality == quality));

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName)));

    // Whether any item the requirements would take is marked as cheated.
    public bool ItemCheated(Piece.Requirement[] resources, int qualityLevel, bool matchWorldLevel = true) =>
        resources.Any(r => r.m_resItem != null && m_inventory.Any(i => i.m_cheated && i.m_shared.m_name == r.m_resItem.m_itemData.m_shared.m_name));

    /// <summary>
    /// matchWorldLevel is ignored here, as it is by CountItems and the named RemoveItem. In the
    /// game, items below the current world level don't count when it is true.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    private static bool Named(ItemDrop.ItemData item, string name, bool isPrefabName) =>
        isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    private int FreeStackSpace(string name, int quality) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_quality == quality).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FreeStackSpace(item.m_shared.m_name, item.m_quality) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var have in m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality).ToList())
        {
            int put = Mathf.Min(left, have.m_shared.m_maxStackSize - have.m_stack);
            have.m_stack += put;
            left -= put;
            if (left == 0) break;
        }
        while (left > 0)
        {
            var slot = FindEmptySlot().Value;
            var stack = left == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            stack.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            stack.m_gridPos = slot;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>
    /// allowSwap is ignored here: a different or overfull item already in the slot makes this
    /// return false. The game can swap the two items when allowSwap is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowSwap = false)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            return AddItem(copy, new Vector2i(x, y));
        }
        if (there.m_shared.m_name != item.m_shared.m_name || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
        there.m_stack += amount;
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_loading = true;
        try
        {
            pkg.ReadInt();
            int count = pkg.ReadInt();
            m_inventory.Clear();
            for (int n = 0; n < count; n++)
            {
                string name = pkg.ReadString();
                int stack = pkg.ReadInt();
                float durability = pkg.ReadSingle();
                var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
                bool equipped = pkg.ReadBool();
                int quality = pkg.ReadInt();
                int variant = pkg.ReadInt();
                long crafterID = pkg.ReadLong();
                string crafterName = pkg.ReadString();
                var custom = new Dictionary<string, string>();
                int pairs = pkg.ReadInt();
                for (int p = 0; p < pairs; p++) custom[pkg.ReadString()] = pkg.ReadString();
                int worldLevel = pkg.ReadInt();
                bool pickedUp = pkg.ReadBool();
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
                if (prefab == null) continue;
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = stack;
                item.m_durability = durability;
                item.m_equipped = equipped;
                item.m_quality = quality;
                item.m_variant = variant;
                item.m_crafterID = crafterID;
                item.m_crafterName = crafterName;
                item.m_customData = custom;
                item.m_worldLevel = worldLevel;
                item.m_pickedUp = pickedUp;
                AddItem(item, pos);
            }
        }
        finally { m_loading = false; }
        Changed();
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_loading;
    public GameObject m_open;
    public GameObject m_closed;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public Inventory m_inventory;
    private bool m_inUse;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = Save;
        if (TryGetComponent(out WearNTear wear)) wear.m_onDestroyed += OnDestroyed;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            string items = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
            m_loading = true;
            if (items.Length > 0) m_inventory.Load(new ZPackage(items));
            m_loading = false;
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<long>("RequestStack", RPC_RequestStack);
        }
    }

    private void Save()
    {
        if (m_loading || m_inventory.m_loading || m_nview == null || m_nview.GetZDO() == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
    }

    // All it holds drops where it stood.
    private void OnDestroyed()
    {
        if (!m_nview.IsOwner()) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) ItemDrop.DropItem(item, 0, transform.position + Vector3.up * 0.5f, transform.rotation);
        m_inventory.RemoveAll();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
    public float GetHoverOffset() => 0f;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_nview.InvokeRPC("RequestOpen", 0L);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID) => m_inUse = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID) { }
}
