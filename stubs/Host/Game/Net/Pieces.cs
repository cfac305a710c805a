// Stand-in for the game's build pieces, piece tables and structure wear: pieces are tracked and wear keeps its health in the ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0, Free = 1, ToolBuild = 2, StandOnShip = 4, Transport = 8, Sloped = 16, Sleeping = 32, ShipRail = 64,
        Salable = 128, Outdoor = 256, OnWater = 512, OceanLevel = 1024, WakeUp = 2048, small = 4096, Built = 8192, BlueprintPrefab = 16384
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public bool m_randomInitBuildRotation;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_vegetationGroundOnly;
    public bool m_allowedInDungeons;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_noClipping;
    public float m_extraPlacementDistance;
    public Heightmap.Biome m_onlyInBiome;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public ZNetView m_nview;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public long GetCreator() => m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0L;

    public void SetCreator(long uid, Splatform.PlatformUserID platformUser = default)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    // Snap points are the children tagged "snappoint".
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.CompareTag("snappoint")) points.Add(child);
        }
    }

    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece == null || Vector3.Distance(point, piece.transform.position) >= radius) continue;
            // Pieces are found by their colliders, so one whose colliders are all off (the placement ghost) is not.
            Collider[] colliders = piece.GetComponentsInChildren<Collider>();
            if (colliders.Length > 0 && Array.TrueForAll(colliders, c => !c.enabled)) continue;
            pieces.Add(piece);
            piece.GetSnapPoints(points);
        }
    }

    // Drops each recoverable requirement at the piece.
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position + Vector3.up, Quaternion.identity);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public bool m_canRemovePieces = true;
    public Vector2Int m_selectedPiece;

    public Piece GetSelectedPiece() => m_availablePieces.Count > 0 ? m_availablePieces[Mathf.Clamp(m_selectedPiece.x, 0, m_availablePieces.Count - 1)] : null;
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    [Serializable]
    public struct BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public GameObject m_fragmentRoots;
    public bool m_autoCreateFragments = true;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public MaterialType m_materialType;
    public float m_health = 100f;
    public float m_support = 1f;
    public float m_healthPercentage = 1f;
    public bool m_staticPosition = true;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;
    public List<Collider> m_colliders;
    public List<BoundData> m_bounds;
    public List<Renderer> m_renderers;
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<bool>("RPC_Remove", RPC_Remove);
        m_nview.Register("RPC_Repair", RPC_Repair);
        m_healthPercentage = Mathf.Clamp01(GetHealth() / m_health);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetMaxSupport() => m_materialType switch { MaterialType.Stone => 1000f, MaterialType.Iron => 1500f, MaterialType.HardWood => 140f, _ => 100f };

    public void SetupColliders()
    {
        m_colliders = new List<Collider>(GetComponentsInChildren<Collider>());
        m_bounds = new List<BoundData>();
        foreach (Collider collider in m_colliders)
        {
            Bounds b = collider.bounds;
            m_bounds.Add(new BoundData { m_pos = b.center, m_rot = Quaternion.identity, m_size = b.size });
        }
    }

    /// <summary>
    /// Does nothing in this stub, where the game's WearNTear tints the piece's renderers to mark it
    /// as targeted.
    /// </summary>
    public void Highlight() { }

    public List<Renderer> GetHighlightRenderers() => new List<Renderer>(GetComponentsInChildren<Renderer>(true));

    /// <summary>
    /// Support is set straight to the material's maximum in this stub. The game's version works it
    /// out from the pieces this one rests on, so here a piece never loses support.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        if (!m_supports) return;
        m_support = GetMaxSupport();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_support, m_support);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f) return;
        ApplyDamage(hit.GetTotalDamage(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_healthPercentage = Mathf.Clamp01(health / m_health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hitData, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }

    private void RPC_Repair(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_healthPercentage = 1f;
    }

    public void Remove(bool sync = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Remove", false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Destroy(null, blockDrop);
    }

    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_onDestroyed?.Invoke();
        m_destroyedEffect?.Create(transform.position, transform.rotation, transform);
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }
}
