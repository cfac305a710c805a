// Stand-in for the game's characters and the local player: plain, written from what the plug-in calls; building and hovering really run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public static readonly List<Character> s_characters = new List<Character>();
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public GameObject m_visual;
    public Transform m_eye;
    public BaseAI m_baseAI;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_maxAirAltitude;
    public float m_health = 25f;
    public string m_name = "";
    public bool m_walk;
    public bool m_run;
    public bool m_dead;
    public bool m_pvp;
    public Action<float, Character> m_onDamaged;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (m_eye == null) m_eye = transform;
        s_characters.Add(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    // Walks by the move direction at the walking, jogging or running speed; nothing collides.
    public void FixedUpdate() => transform.position += m_moveDir * (m_walk ? m_walkSpeed : m_run ? m_runSpeed : m_speed) * Time.fixedDeltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool TakeInput() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpdateRotation(float turnSpeed, float dt)
    {
        Quaternion want = Quaternion.LookRotation(m_lookDir.y == 0f ? m_lookDir : new Vector3(m_lookDir.x, 0f, m_lookDir.z));
        transform.rotation = Quaternion.RotateTowards(transform.rotation, want, turnSpeed * dt);
        return Quaternion.Angle(transform.rotation, want);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEyeRotation() { if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir); }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : default;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsPVPEnabled() => m_pvp;
    /// <summary>
    /// Always false in this stub, unlike the game, which reports whether the character is in water
    /// deep enough to swim.
    /// </summary>
    public bool IsSwimming() => false;
    /// <summary>
    /// Always true in this stub, unlike the game, which reports whether the character is touching
    /// the ground.
    /// </summary>
    public bool IsOnGround() => true;
    /// <summary>
    /// Always false in this stub, unlike the game, which reports whether a dodge is under way.
    /// </summary>
    public bool InDodge() => false;
    public virtual bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool GetWalk() => m_walk;
    public void SetWalk(bool walk) => m_walk = walk;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        m_lookYaw = Quaternion.LookRotation(new Vector3(m_lookDir.x, 0f, m_lookDir.z));
    }
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public CapsuleCollider GetCollider() => m_collider;
    public BaseAI GetBaseAI() => m_baseAI;
    public bool HaveStamina(float amount = 0f) => true;
    public void UseStamina(float amount) { }
    public virtual Ship GetStandingOnShip() => null;
    /// <summary>
    /// Always false in this stub whatever the position, unlike the game, which judges an interior
    /// by the position's height.
    /// </summary>
    public static bool InInterior(Vector3 position) => false;

    /// <summary>
    /// Takes the raw total from health at once and passes no attacker to m_onDamaged; in the game,
    /// damage goes to the owner over the network and the character's resistances apply first.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        float total = hit.GetTotalDamage();
        m_health -= total;
        m_onDamaged?.Invoke(total, null);
        if (m_health <= 0f) m_dead = true;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) { }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    public float GetHoverOffset() => 0f;
    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public bool m_handsHidden;

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public Inventory GetInventory() => m_inventory;


    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else m_rightItem = item;
        item.m_equipped = true;
        if (this is Player player) player.SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item)
        {
            m_rightItem = null;
            if (this is Player player) player.SetPlaceMode(null);
        }
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_rightItem == item || m_leftItem == item);

    public void HideHandItems(bool onlyRightHand = false, bool animation = true) => m_handsHidden = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true) => m_handsHidden = false;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static bool m_debugMode;

    public long m_playerID = 1;
    public string m_playerName = "Player";
    public PieceTable m_buildPieces;
    public Piece m_selectedPiece;
    public GameObject m_placementGhost;
    public GameObject m_placementMarkerInstance;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRotation;
    public int m_manualSnapPoint = -1;
    public int m_placeRayMask = Physics.DefaultRaycastLayers;
    public int m_placeWaterRayMask = ~0;
    public int m_removeRayMask = Physics.DefaultRaycastLayers;
    public int m_interactMask = Physics.DefaultRaycastLayers & ~LayerMask.GetMask("Water");
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_lookPitch;
    public bool m_noPlacementCost;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public Piece m_hoveringPiece;
    public Transform m_attachPoint;
    public Transform m_attachPointCamera;
    public Rigidbody m_lastAttachBody;
    public bool m_attached;
    public IDoodadController m_doodadController;
    public bool m_teleporting;
    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public readonly List<Transform> m_tempSnapPoints1 = new List<Transform>();
    public readonly List<Transform> m_tempSnapPoints2 = new List<Transform>();
    public readonly List<Piece> m_tempPieces = new List<Piece>();

    public bool AlternativePlacementActive => ZInput.GetButton("AltPlace");

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_localPlayer != this) return;
        bool take = TakeInput();
        FindHoverObject(out m_hovering, out m_hoveringCreature);
        // Use takes what is looked at; held with the alternative button, its other use.
        if (take && ZInput.GetButtonDown("Use") && m_hovering != null)
            m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, ZInput.GetButton("AltPlace"));
        UpdateWearNTearHover();
        if (InPlaceMode()) UpdatePlacement(take, Time.deltaTime);
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        UpdatePlacementGhost(false);
        if (takeInput)
        {
            UpdateBuildGuiInput();
            // The wheel turns the ghost a notch at a time.
            m_placeRotation -= Math.Sign(Input.mouseScrollDelta.y);
            Piece selected = GetSelectedPiece();
            // A valid spot's own requirements are checked before trying, and taken once it is placed.
            if (ZInput.GetButtonDown("Attack") && m_placementStatus == PlacementStatus.Valid && !HaveRequirements(selected, RequirementMode.CanBuild))
                Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            else if (ZInput.GetButtonDown("Attack") && TryPlacePiece(selected) && !NoCostCheat()
                && !ZoneSystem.instance.GetGlobalKey(selected.FreeBuildKey())) ConsumeResources(selected.m_resources, 0);
            if (ZInput.GetButtonDown("Remove")) RemovePiece();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TakeInput() => !IsDead() && !InCutscene() && !IsTeleporting();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_lookDir = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            m_moveDir = Vector3.zero;
            return;
        }
        m_moveDir = movedir;
        m_run = run;
    }

    public override bool IsPlayer() => true;
    public override bool IsTeleporting() => m_teleporting;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    /// <summary>
    /// Always false in this stub, unlike the game, which reports the debug fly flag.
    /// </summary>
    public bool InDebugFlyMode() => false;
    public bool NoCostCheat() => m_noPlacementCost;
    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(p => p.GetPlayerID() == playerID);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (MessageHud.instance != null && this == m_localPlayer) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void PlayButtonSound() { }

    // Building

    public bool InPlaceMode() => m_buildPieces != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (buildPieces == null) m_selectedPiece = null;
        else if (m_selectedPiece == null || !buildPieces.m_pieces.Contains(m_selectedPiece.gameObject))
            m_selectedPiece = buildPieces.m_pieces.Count > 0 && buildPieces.m_pieces[0] != null ? buildPieces.m_pieces[0].GetComponent<Piece>() : null;
        UpdateAvailablePiecesList();
        SetupPlacementGhost();
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces == null) return;
        m_buildPieces.m_availablePieces.Clear();
        foreach (GameObject prefab in m_buildPieces.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null) m_buildPieces.m_availablePieces.Add(piece);
        }
    }

    public Piece GetSelectedPiece() => m_buildPieces != null ? m_selectedPiece : null;

    public bool SetSelectedPiece(Piece p)
    {
        if (m_buildPieces == null || p == null || !m_buildPieces.m_pieces.Contains(p.gameObject)) return false;
        if (m_selectedPiece != p)
        {
            m_selectedPiece = p;
            SetupPlacementGhost();
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuildGuiInput() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRotatePiece(Piece piece) => piece != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = UnityEngine.Object.Instantiate(piece.gameObject);
        ZNetView.m_forceDisableInit = was;
        m_placementGhost.name = piece.gameObject.name;
        foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>()) collider.enabled = false;
        m_placementGhost.SetActive(false);
    }

    /// <summary>
    /// Does nothing in this stub, unlike the game, which switches the ghost's look between valid
    /// and invalid.
    /// </summary>
    public void SetPlacementGhostValid(bool valid) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            if (m_placementMarkerInstance != null) m_placementMarkerInstance.SetActive(false);
            return;
        }
        Piece piece = m_placementGhost.GetComponent<Piece>();
        bool water = piece != null && piece.m_waterPiece;
        if (PieceRayTest(out Vector3 point, out Vector3 normal, out Piece onPiece, out Heightmap heightmap, out Collider waterSurface, water))
        {
            m_placementStatus = PlacementStatus.Valid;
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f));
            m_tempPieces.Clear();
            if (FindClosestSnapPoints(m_placementGhost.transform, 0.5f, out Transform a, out Transform b, m_tempPieces))
                m_placementGhost.transform.position += b.position - a.position;
            if (Location.IsInsideNoBuildLocation(m_placementGhost.transform.position)) m_placementStatus = PlacementStatus.NoBuildZone;
            if (m_placementMarkerInstance != null)
            {
                m_placementMarkerInstance.SetActive(true);
                m_placementMarkerInstance.transform.position = point;
            }
        }
        else
        {
            m_placementStatus = PlacementStatus.Invalid;
            m_placementGhost.SetActive(false);
            if (m_placementMarkerInstance != null) m_placementMarkerInstance.SetActive(false);
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        int mask = water ? m_placeWaterRayMask : m_placeRayMask;
        if (eye != null && Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, mask)
            && hit.collider != null && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance
            && (hit.collider.attachedRigidbody == null || hit.collider.attachedRigidbody.isKinematic))
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            waterSurface = hit.collider.gameObject.layer == LayerMask.NameToLayer("Water") ? hit.collider : null;
            return true;
        }
        point = Vector3.zero;
        normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = null;
        b = null;
        float best = float.MaxValue;
        m_tempSnapPoints1.Clear();
        ghost.GetComponent<Piece>()?.GetSnapPoints(m_tempSnapPoints1);
        if (m_tempSnapPoints1.Count == 0) return false;
        m_tempSnapPoints2.Clear();
        Piece.GetSnapPoints(ghost.position, 10f, m_tempSnapPoints2, pieces);
        foreach (Transform mine in m_tempSnapPoints1)
            foreach (Transform other in m_tempSnapPoints2)
            {
                float d = Vector3.Distance(mine.position, other.position);
                if (d < maxSnapDistance && d < best)
                {
                    best = d;
                    a = mine;
                    b = other;
                }
            }
        return a != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null) return false;
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, NoCostCheat());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool noCost)
    {
        GameObject made = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        made.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 1f, noCost);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)) return true;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && req.m_amount > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null && req.m_amount > 0)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount * multiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        if (eye == null || !Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, m_removeRayMask)
            || Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved || !piece.CanBeRemoved()) return false;
        if (Location.IsInsideNoBuildLocation(piece.transform.position)) return false;
        // A piece that wears is removed through its own removal call, which drops its resources.
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null && wear.m_nview != null && wear.m_nview.IsValid())
        {
            wear.Remove();
            return true;
        }
        piece.DropResources();
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject);
        else UnityEngine.Object.Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyPiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece != null && m_buildPieces != null) SetSelectedPiece(piece);
    }

    // Hovering

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        if (eye == null) return;
        // The player's own body, which the camera's ray may pass through, is skipped.
        RaycastHit hit = Physics.RaycastAll(eye.position, eye.forward, 50f, m_interactMask, QueryTriggerInteraction.Ignore)
            .FirstOrDefault(h => h.collider.attachedRigidbody == null || h.collider.attachedRigidbody.gameObject != gameObject);
        if (hit.collider == null) return;
        if (m_eye != null && Vector3.Distance(m_eye.position, hit.point) >= m_maxInteractDistance) return;
        // A collider whose own object is hoverable is hovered itself; any other, as its body.
        hover = hit.collider.attachedRigidbody != null && hit.collider.GetComponent<Hoverable>() == null
            ? hit.collider.attachedRigidbody.gameObject : hit.collider.gameObject;
        hoverCreature = hit.collider.GetComponentInParent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTearHover()
    {
        m_hoveringPiece = null;
        if (!InPlaceMode()) return;
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        if (eye != null && Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, m_removeRayMask)
            && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
    }

    public GameObject GetHoverObject() => m_hovering;
    public Piece GetHoveringPiece() => InPlaceMode() ? m_hoveringPiece : null;

    // Attaching and steering

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachPointCamera = cameraPos;
        m_lastAttachBody = attachPoint != null ? attachPoint.GetComponentInParent<Rigidbody>() : null;
        if (hideWeapons) HideHandItems();
        if (attachPoint != null) transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        m_attachPoint = null;
        m_attachPointCamera = null;
    }

    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public Transform GetAttachCameraPoint() => m_attachPointCamera;

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;

    public void StopDoodadControl()
    {
        IDoodadController was = m_doodadController;
        m_doodadController = null;
        if (was != null && was.IsValid()) was.OnUseStop(this);
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public Ship GetControlledShip() => m_doodadController is ShipControlls helm && helm.IsValid() ? helm.m_ship : null;

    public override Ship GetStandingOnShip()
    {
        foreach (Ship ship in Ship.s_currentShips)
            if (ship.IsPlayerInBoat(this)) return ship;
        return null;
    }
}
