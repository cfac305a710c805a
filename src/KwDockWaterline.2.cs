using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>Showing the hull's waterline over a dry dock while its design table is
/// open or a Broadside piece is selected.
///
/// <para>The ship's pieces on the dock are captured as a blueprint in the dock's
/// frame and the waterline is drawn from it as a mesh of its own. Any failure logs a
/// warning once and turns the mark off.</para>
/// </summary>
public sealed class KwDockWaterline : MonoBehaviour
{
    private const float Every = 0.35f;

    private static readonly int SpanHash = StringExtensionMethods.GetStableHashCode("kw_span");
    private static KwDockWaterline instance;
    private static bool noShelf;
    private readonly List<Piece> ship = new List<Piece>();
    private MeshRenderer shown;
    private Mesh mesh;
    private int? drawn;
    private float next;
    private bool broken;
    private bool any;

    /// <summary>Make sure the mark is running. Called on the local player's spawn.</summary>
    public static void Ensure()
    {
        // Only one mark object exists, and only when hulls are drawn at all.
        if (instance == null && KwShipBody.Drawn)
            instance = new GameObject("KW_dockwaterline").AddComponent<KwDockWaterline>();
    }

    private void Awake()
    {
        mesh = new Mesh { name = "KW_dock_waterline", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        shown = gameObject.AddComponent<MeshRenderer>();
        shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        shown.receiveShadows = false;
        shown.enabled = false;
        shown.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        shown.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        // A built-in see-through shader; without one the mark stays off.
        Shader sprite = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (sprite != null)
            shown.sharedMaterial = new Material(sprite) { name = "KW_dock_waterline", renderQueue = 3001 };
        else broken = Fail("the game has no see-through shader");
    }

    private void OnDestroy()
    {
        if (mesh != null) UnityEngine.Object.Destroy(mesh);
        if (shown != null && shown.sharedMaterial != null) UnityEngine.Object.Destroy(shown.sharedMaterial);
    }

    private void Update()
    {
        // The scan runs every 0.35 s rather than every frame.
        if (broken || Time.time < next) return;
        next = Time.time + Every;
        try {
            PatchGuard.Guard.Run("Broadside dock waterline", Tick);
        } catch (Exception) {
            // Any escaped failure turns the mark off until the object is rebuilt.
            broken = true;
            Hide();
        }
    }

    // Every interval: find the dock, and rebuild the mark only when the dock or the
    // ship on it changed (Key).
    private void Tick()
    {
        KwBpDockInfo dock = Wanted();
        if (dock == null || !FindShip(dock)) { Hide(); return; }
        int key = Key(dock);
        // A null key never equals a number, so the first tick always builds.
        if (key != drawn) Rebuild(dock, key);
        shown.enabled = any;
    }

    private void Hide()
    {
        if (shown != null) shown.enabled = false;
    }

    /// <summary>The dock whose hull's waterline should be shown, or none: the one at
    /// the open design table, else the one at the player while he has a Broadside
    /// piece selected.</summary>
    private static KwBpDockInfo Wanted()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return null;
        Component table = OpenTable();
        if (table != null) return KwBpDock.Find(table.transform.position);
        if (!Designing(player)) return null;
        return KwBpDock.Find(player.transform.position);
    }

    /// <summary>Whether the local player, in place mode, has a Broadside piece other
    /// than a blueprint selected.</summary>
    private static bool Designing(Player player)
    {
        Piece selected = player.InPlaceMode() ? player.GetSelectedPiece() : null;
        string piece = selected != null ? selected.name : "";
        // Blueprint pieces start with KW_bp_ and do not turn the mark on.
        return piece.StartsWith("KW_", StringComparison.Ordinal) && !piece.StartsWith("KW_bp_", StringComparison.Ordinal);
    }

    /// <summary>The design table while its window is open. If the window cannot be
    /// reached, this check is off for good.</summary>
    private static Component OpenTable()
    {
        // Once the window has failed, it is never probed again.
        if (noShelf) return null;
        try {
            var shelf = KwBpShelf.Shelf;
            return shelf.IsOpen ? shelf.Station : null;
        } catch (Exception why) {
            noShelf = Fail("the table's window is not there (" + why.Message + ")");
            return null;
        }
    }

    /// <summary>Collect the ship's pieces into the scratch list; false while none of
    /// them is a generated hull piece.</summary>
    private bool FindShip(KwBpDockInfo dock)
    {
        ship.Clear();
        ship.AddRange(KwBpDock.Ship(dock));
        // A dock holding only non-hull pieces shows no mark.
        return ship.Exists(piece => KwBpDock.NameOf(piece)?.StartsWith("KW_gen_", StringComparison.Ordinal) == true);
    }

    /// <summary>One number per situation that changes what the mark shows: the dock's
    /// frame, every ship piece's uid, and the piece count.</summary>
    private int Key(KwBpDockInfo dock)
    {
        int key = dock.Frame.position.GetHashCode() * 31 + dock.Frame.rotation.GetHashCode();
        foreach (Piece piece in ship) {
            // The uid hashes are added, so the key does not depend on the order of pieces.
            key += piece.m_nview.GetZDO().m_uid.GetHashCode() * 16777619;
        }
        return key * 31 + ship.Count;
    }

    /// <summary>Rebuild the mark: capture the pieces as a blueprint, take its waterline
    /// on the dock, and mesh it (KwWaterlineShape.Of). The mark rides the dock's
    /// frame.</summary>
    private void Rebuild(KwBpDockInfo dock, int key)
    {
        drawn = key;
        KwBlueprint ship = KwBpStrays.Trim(Capture(dock.Frame));
        KwWaterlineDraw draw = KwWaterlineShape.Of(ship, KwWaterlineLevel.OnDock(ship));
        mesh.Clear();
        any = !draw.Empty;
        // The object is not moved either, but nothing is shown while the mark is empty.
        if (!any) return; // empty mesh, nothing to bound
        mesh.SetVertices(draw.Points);
        mesh.SetColors(draw.Colors);
        mesh.SetTriangles(draw.Triangles, 0);
        mesh.RecalculateBounds();
        transform.SetPositionAndRotation(dock.Frame.position, dock.Frame.rotation);
    }

    /// <summary>The ship's pieces as a blueprint expressed in the dock's frame.</summary>
    private KwBlueprint Capture(Transform frame)
    {
        Quaternion into = Quaternion.Inverse(frame.rotation);
        var blueprint = new KwBlueprint("");
        foreach (Piece piece in ship) {
            // Only the span value is carried over into the blueprint; other saved values are
            // dropped.
            string span = piece.m_nview.GetZDO().GetString(SpanHash, "");
            var values = span.Length > 0 ? new List<KwBpValue> { new KwBpValue(SpanHash, span) } : new List<KwBpValue>();
            Transform transform = piece.transform;
            // Positions and rotations are expressed relative to the dock, so the drawn mesh can
            // ride the dock's transform.
            blueprint.Pieces.Add(new KwBpPiece(KwBpDock.NameOf(piece), into * (transform.position - frame.position), into * transform.rotation, values));
        }
        return blueprint;
    }

    // The failure is logged once, after which the mark stays off.
    private static bool Fail(string why)
    {
        Log.Warn("Dock waterline off: " + why);
        return true;
    }
}

/// <summary>Start the mark on the local player's spawn, logging any failure.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
public static class KwDockWaterlineSpawn
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        try {
            if (__instance == Player.m_localPlayer) KwDockWaterline.Ensure();
        } catch (Exception why) {
            Log.Error($"Broadside dock waterline could not start: {why}");
        }
    }
}
