// Stand-in for the game's ship and its helm: plain, written from what the plug-in calls; speed, rudder, sail force and who is aboard really work.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public static readonly List<Ship> s_currentShips = new List<Ship>();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public ShipControlls m_shipControlls;
    public readonly List<Player> m_players = new List<Player>();
    public Speed m_speed;
    public float m_rudder;
    public float m_rudderValue;
    public float m_rudderSpeed = 0.5f;
    public float m_rudderRotationMax = 30f;
    public float m_sailForceFactor = 0.1f;
    public float m_sailForceOffset;
    public float m_stearForce = 0.5f;
    public float m_stearForceOffset = -10f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_backwardForce = 50f;
    public float m_dampingForward = 0.01f;
    public float m_dampingSideway = 0.05f;
    public float m_angularDamping = 0.01f;
    public float m_minWaterImpactForce = 2.5f;
    public float m_waterImpactDamage = 10f;
    public float m_upsideDownDmg = 20f;
    public float m_ashlandsDamage = 20f;
    public bool m_ashlandsReady;
    public float m_sailSize;
    public Vector3 m_sailForce;
    public Vector3 m_windChangeVelocity;
    public float m_upsideDownTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_shipControlls = GetComponentInChildren<ShipControlls>();
    }

    public void OnEnable() => s_currentShips.Add(this);
    public void OnDisable() => s_currentShips.Remove(this);

    /// Who is aboard: the players standing on or attached to this ship's body.
    public void FixedUpdate()
    {
        m_players.Clear();
        foreach (Player player in Player.GetAllPlayers())
        {
            Transform at = player.IsAttached() ? player.GetAttachPoint() : null;
            if (at != null ? at.IsChildOf(transform) : Physics.Raycast(player.transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1.5f,
                Physics.DefaultRaycastLayers & ~LayerMask.GetMask("Water"))
                && hit.collider != null && hit.collider.transform.IsChildOf(transform))
                m_players.Add(player);
        }
    }

    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return null;
        foreach (Ship ship in s_currentShips)
            if (ship.IsPlayerInBoat(player)) return ship;
        return null;
    }

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    public bool IsPlayerInBoat(long playerID) => m_players.Exists(p => p.GetPlayerID() == playerID);
    public bool IsPlayerInBoat(ZDOID zdoid) => m_players.Exists(p => p.GetZDOID() == zdoid);
    public bool HaveControllingPlayer() => m_players.Count > 0 && m_shipControlls != null && m_shipControlls.HaveValidUser();
    public float GetRudderValue() => m_rudderValue;
    public Speed GetSpeedSetting() => m_speed;

    public void Forward()
    {
        if (m_speed == Speed.Back) m_speed = Speed.Stop;
        else if (m_speed == Speed.Stop) m_speed = Speed.Slow;
        else if (m_speed < Speed.Full) m_speed++;
    }

    public void Backward()
    {
        if (m_speed == Speed.Stop) m_speed = Speed.Back;
        else if (m_speed > Speed.Back) m_speed = m_speed == Speed.Slow ? Speed.Stop : m_speed - 1;
    }

    public void ApplyControlls(Vector3 dir)
    {
        if (dir.z > 0.5f) Forward();
        else if (dir.z < -0.5f) Backward();
        m_rudder = dir.x;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        bool manned = HaveControllingPlayer();
        UpdateControlls(fixedDeltaTime);
        UpdateSail(fixedDeltaTime);
        UpdateRudder(fixedDeltaTime, manned);
        if (m_nview != null && !m_nview.IsOwner()) return;
        // Only counts time spent upside down and never deals m_upsideDownDmg, unlike the game,
        // which damages a ship that stays capsized.
        UpdateUpsideDmg(fixedDeltaTime);
        TakeAshlandsDamage(fixedDeltaTime);
        if (m_players.Count == 0)
        {
            m_speed = Speed.Stop;
            m_rudderValue = 0f;
        }
        if (m_body == null) return;
        float share = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        Vector3 sail = GetSailForce(share, fixedDeltaTime);
        m_body.AddForceAtPosition(sail, m_body.worldCenterOfMass + transform.up * m_sailForceOffset, ForceMode.VelocityChange);
        if (m_speed == Speed.Slow || m_speed == Speed.Back)
        {
            float direction = m_speed == Speed.Back ? -1f : 1f;
            m_body.AddForce(transform.forward * (m_backwardForce * direction * fixedDeltaTime), ForceMode.VelocityChange);
        }
        // Nothing here turns the hull, because the rudder only rotates m_rudderObject in this
        // stub; in the game, the rudder also applies steering force.
        ApplyEdgeForce(fixedDeltaTime);
    }

    /// <summary>
    /// Does nothing in this stub, unlike the game, which reads the networked speed and rudder
    /// settings here.
    /// </summary>
    public void UpdateControlls(float dt) { }

    public void UpdateSail(float dt) => UpdateSailSize(dt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSailSize(float dt)
    {
        float want = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        m_sailSize = Mathf.MoveTowards(m_sailSize, want, dt / 2f);
        if (m_sailObject != null) m_sailObject.transform.localScale = new Vector3(1f, Mathf.Max(0.01f, m_sailSize), 1f);
    }

    public void UpdateRudder(float dt, bool haveControllingPlayer)
    {
        if (!haveControllingPlayer) m_rudder = 0f;
        m_rudderValue = Mathf.Clamp(Mathf.MoveTowards(m_rudderValue, m_rudder, m_rudderSpeed * dt), -1f, 1f);
        if (m_rudderObject != null) m_rudderObject.transform.localRotation = Quaternion.Euler(0f, m_rudderRotationMax * -m_rudderValue, 0f);
    }

    public void UpdateUpsideDmg(float dt)
    {
        if (transform.up.y < 0f) m_upsideDownTimer += dt;
        else m_upsideDownTimer = 0f;
    }

    /// <summary>
    /// Does nothing in this stub, unlike the game, which damages a ship sailing in the Ashlands.
    /// </summary>
    public void TakeAshlandsDamage(float dt) { }

    public void ApplyEdgeForce(float dt) { }

    public Vector3 GetSailForce(float sailSize, float dt)
    {
        Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.zero;
        float intensity = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        float along = Mathf.Max(0f, Vector3.Dot(wind, transform.forward));
        Vector3 wanted = transform.forward * (along * intensity * m_sailForceFactor * sailSize);
        m_sailForce = Vector3.SmoothDamp(m_sailForce, wanted, ref m_windChangeVelocity, 1f, 99f, dt);
        return m_sailForce;
    }
}

public class ShipControlls : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public Ship m_ship;
    public ZNetView m_nview;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public string m_hoverText = "$piece_ship_helm";
    public float m_maxUseRange = 10f;
    public long m_userID;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_ship = GetComponentInParent<Ship>();
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || player.IsAttached() || player.GetDoodadController() != null) return false;
        if (Vector3.Distance(player.transform.position, m_attachPoint != null ? m_attachPoint.position : transform.position) > m_maxUseRange) return false;
        RPC_RequestControl(player.GetPlayerID(), player.GetPlayerID());
        return true;
    }

    public void RPC_RequestControl(long sender, long playerID)
    {
        long user = GetUser();
        bool granted = user == 0 || user == playerID;
        if (granted) SetUser(playerID);
        RPC_RequestRespons(sender, granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (granted)
        {
            player.StartDoodadControl(this);
            if (m_attachPoint != null) player.AttachStart(m_attachPoint, gameObject, false, false, true, m_attachAnimation, m_detachOffset);
        }
        else player.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (GetUser() == playerID) SetUser(0);
    }

    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : m_userID;

    public void SetUser(long playerID)
    {
        m_userID = playerID;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
    }
    public bool HaveValidUser() => GetUser() != 0 && m_ship != null && m_ship.IsPlayerInBoat(GetUser());

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void OnUseStop(Player player)
    {
        RPC_ReleaseControl(player.GetPlayerID(), player.GetPlayerID());
        if (m_attachPoint != null) player.AttachStop();
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (m_ship != null) m_ship.ApplyControlls(moveDir);
    }

    public Component GetControlledComponent() => m_ship;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;

    public string GetHoverName() => m_hoverText;

    public float GetHoverOffset() => 0f;
}
