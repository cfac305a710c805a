using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/* The waterline drawn on a hull standing in a dock, while its blueprint table is open or a KW_ piece is
 * being placed near it.  One mesh behind the whole waterline, rebuilt only when the ship changes. */
public sealed class KwDockWaterline : MonoBehaviour
{
    /// <summary>
    /// Checks run at most every 0.35 s, not every frame.
    /// </summary>
    private const float Every = 0.35f;

    private static KwDockWaterline instance;
    /// <summary>
    /// Static: once the table's window fails, no waterline instance tries it again.
    /// </summary>
    private static bool noShelf;

    private MeshRenderer shown;
    private Mesh mesh;
    /// <summary>
    /// Null until the first build, so the first key always triggers a rebuild.
    /// </summary>
    private int? drawn;
    private float next;
    private bool broken;
    private bool any;

    private readonly List<Piece> ship = new List<Piece>();

    /// <summary>A dock's span on a hull, by the key the save keeps it under.</summary>
    private static readonly int SpanHash = StringExtensionMethods.GetStableHashCode("kw_span");

    public static void Ensure()
    {
        // Created only when KwShipBody.Drawn is set. A destroyed instance compares equal to null,
        // so a new one can be made.
        if (instance == null && KwShipBody.Drawn)
            instance = new GameObject("KW_dockwaterline").AddComponent<KwDockWaterline>();
    }

    private void Awake()
    {
        // 32-bit indices let the mesh go past 65535 vertices.
        mesh = new Mesh { name = "KW_dock_waterline", indexFormat = IndexFormat.UInt32 };
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        shown = gameObject.AddComponent<MeshRenderer>();
        shown.shadowCastingMode = ShadowCastingMode.Off;
        shown.receiveShadows = false;
        shown.enabled = false;
        shown.lightProbeUsage = LightProbeUsage.Off;
        shown.reflectionProbeUsage = ReflectionProbeUsage.Off;

        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (shader != null)
            shown.sharedMaterial = new Material(shader) { name = "KW_dock_waterline", renderQueue = 3001 };
        else broken = Fail("the game has no see-through shader");
    }

    private void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (shown != null && shown.sharedMaterial != null) Destroy(shown.sharedMaterial);
    }

    private void Update()
    {
        // Once broken, this instance stays off; nothing resets the flag.
        if (broken || Time.time < next) return;
        next = Time.time + Every;
        // Any exception that escapes the guard turns the waterline off for good and hides it.
        try { PatchGuard.Guard.Run("Broadside dock waterline", Tick); }
        catch (Exception)
        {
            broken = true;
            Hide();
        }
    }

    private void Tick()
    {
        KwBpDockInfo dock = Wanted();
        // A dock whose ship has no KW_gen_ piece shows nothing.
        if (dock is null || !FindShip(dock)) { Hide(); return; }

        int key = Key(dock);
        if (key != drawn) Rebuild(dock, key);
        shown.enabled = any;
    }

    private void Hide()
    {
        if (shown != null) shown.enabled = false;
    }

    /// <summary>The dock whose hull should be seen: at the open table, or about to be built on.</summary>
    private static KwBpDockInfo Wanted()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return null;

        Component table = OpenTable();
        // An open table wins over a piece being placed.
        if (table != null) return KwBpDock.Find(table.transform.position);
        if (!Designing(player)) return null;
        return KwBpDock.Find(player.transform.position);
    }

    /// <summary>Placing a KW_ piece other than a blueprint one.</summary>
    private static bool Designing(Player player)
    {
        Piece selected = player.InPlaceMode() ? player.GetSelectedPiece() : null;
        string name = selected != null ? selected.name : "";
        return name.StartsWith("KW_", StringComparison.Ordinal) && !name.StartsWith("KW_bp_", StringComparison.Ordinal);
    }

    /// <summary>The station of the table whose window is open, if any.</summary>
    private static Component OpenTable()
    {
        if (noShelf) return null;
        try
        {
            BlueprintShelf.Shelf shelf = KwBpShelf.Shelf;
            return shelf.IsOpen ? shelf.Station : null;
        }
        catch (Exception exc) { noShelf = Fail($"the table's window is not there ({exc.Message})"); return null; }
    }

    private bool FindShip(KwBpDockInfo dock)
    {
        ship.Clear();
        ship.AddRange(KwBpDock.Ship(dock));
        return ship.Exists(piece => KwBpDock.NameOf(piece)?.StartsWith("KW_gen_", StringComparison.Ordinal) == true);
    }

    private int Key(KwBpDockInfo dock)
    {
        // The piece hashes are added, so the key does not depend on piece order; overflow wraps.
        // The count is appended so that adding or removing a piece changes the key.
        int key = dock.Frame.position.GetHashCode() * 31 + dock.Frame.rotation.GetHashCode();
        foreach (Piece piece in ship) key += piece.m_nview.GetZDO().m_uid.GetHashCode() * 0x01000193;
        return key * 31 + ship.Count;
    }

    private void Rebuild(KwBpDockInfo dock, int key)
    {
        drawn = key;

        KwBlueprint hull = KwBpStrays.Trim(Capture(dock.Frame));
        KwWaterlineDraw made = KwWaterlineShape.Of(hull, KwWaterlineLevel.OnDock(hull));
        // Cleared before the empty check, so an empty result leaves none of the old line.
        mesh.Clear();
        any = !made.Empty;
        if (!any) return;

        mesh.SetVertices(made.Points);
        mesh.SetColors(made.Colors);
        mesh.SetTriangles(made.Triangles, 0);
        mesh.RecalculateBounds();
        // The points are relative to the frame, so the object is moved onto it.
        transform.SetPositionAndRotation(dock.Frame.position, dock.Frame.rotation);
    }

    /// <summary>The ship at its frame, as a blueprint: each piece's name, place and turn relative to the
    /// frame, and the dock's span where the piece has one.</summary>
    private KwBlueprint Capture(Transform frame)
    {
        // The inverse turn brings world offsets into frame space. With the frame turned 90° about
        // y, a piece 2 m along world x lands at local (0, 0, 2).
        Quaternion back = Quaternion.Inverse(frame.rotation);
        KwBlueprint made = new KwBlueprint("");
        foreach (Piece piece in ship)
        {
            // A missing kw_span reads as empty, and the piece gets no values.
            string span = piece.m_nview.GetZDO().GetString(SpanHash, "");
            List<KwBpValue> values = span.Length > 0
                ? new List<KwBpValue> { new KwBpValue(SpanHash, span) }
                : new List<KwBpValue>();

            Transform where = piece.transform;
            made.Pieces.Add(new KwBpPiece(KwBpDock.NameOf(piece), back * (where.position - frame.position), back * where.rotation, values));
        }
        return made;
    }

    private static bool Fail(string why)
    {
        Log.Warn($"Dock waterline off: {why}");
        // Always true, so callers can set their off flag in one line.
        return true;
    }
}

/* Starts the dock waterline once the local player has spawned. */
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
public static class KwDockWaterlineSpawn
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        try
        {
            // Only the local player's spawn starts it. Exceptions are logged so they cannot break
            // the spawn.
            if (__instance == Player.m_localPlayer) KwDockWaterline.Ensure();
        }
        catch (Exception exc) { Log.Error($"Broadside dock waterline could not start: {exc}"); }
    }
}
