using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// What an arc wears: the renderers and the dotted texture.
/// </summary>
public static class KwShotArcMaterials
{
    /// <summary>
    /// Render queue above the transparent range, so the arc draws after most transparent geometry.
    /// </summary>
    private const int Queue = 3100;

    public static Material Dotted()
    {
        // Falls back through the shaders in order; when none is found there is no material and no
        // arcs are drawn.
        Shader shader = Shader.Find("Sprites/Default") ??
            Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("UI/Default");
        if (shader == null)
        {
            return null;
        }

        return new Material(shader)
        {
            name = "Broadside shot arc",
            renderQueue = Queue,
            mainTexture = Dots()
        };
    }

    public static LineRenderer Line(Transform root, Material material)
    {
        GameObject go = new GameObject("arc");
        go.transform.SetParent(root, false);
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        // Positions are local to the root under the ship, so the arcs move with the hull between
        // redraws.
        line.useWorldSpace = false;
        line.loop = false;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.numCapVertices = 0;
        // The dot texture repeats once per segment, so the gap between arc points sets the dot
        // spacing.
        line.textureMode = LineTextureMode.RepeatPerSegment;
        return line;
    }

    /// <summary>
    /// The arc's pattern: one soft dot across eight pixels, repeated along the line. The
    /// alpha modulates the line's colour.
    /// </summary>
    private static Texture2D Dots()
    {
        Texture2D tex = new Texture2D(8, 1, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
            name = "Broadside shot dots"
        };
        float[] alpha = { 0f, 0f, 0.45f, 1f, 1f, 0.45f, 0f, 0f };
        for (int i = 0; i < alpha.Length; i++)
        {
            tex.SetPixel(i, 0, new Color(1f, 1f, 1f, alpha[i]));
        }

        // Makes the texture non-readable after upload; SetPixel on it would fail after this.
        tex.Apply(false, true);
        return tex;
    }
}
/// <summary>
/// The pooled lines that draw the arcs: each arc reuses a pooled strip and populates its
/// positions, converted to ship-local through the ship's inverse transform.
/// </summary>
public sealed class KwShotArcLook
{
    /// <summary>
    /// Line thickness per metre of camera distance, which keeps the arc a steady width on screen.
    /// </summary>
    private const float ArcWidth = 0.0022f;

    /// <summary>
    /// The width used without a camera, and the floor otherwise: at 5 m 0.0022 per metre gives
    /// 0.011, so 0.025 is used.
    /// </summary>
    private const float Least = 0.025f;
    private const float Dim = 0.3f;
    private static readonly Color Faint = new Color(1f, 1f, 1f, 0.5f);
    private readonly List<LineRenderer> arcs = new List<LineRenderer>();
    private UnityEngine.Vector3[] buffer = new UnityEngine.Vector3[160];
    private Transform root;
    private Transform ship;
    private Material dotted;
    private int arcsUsed;
    private bool shown;

    /// <summary>
    /// Parent the look under the ship, creating its root object the first time and again if
    /// it has been destroyed.
    /// </summary>
    public void Begin(Transform onShip)
    {
        // A destroyed root drops every pooled line with it, so the pool and the ship link start
        // over.
        if (root == null)
        {
            root = new GameObject("Broadside_ShotArcLines").transform;
            ship = null;
            shown = false;
            arcs.Clear();
        }

        if (ship != onShip)
        {
            root.SetParent(onShip, false);
            ship = onShip;
        }

        arcsUsed = 0;
        shown = true;
    }

    /// <summary>
    /// Write one arc's world-space positions into a pooled strip, converted to ship-local
    /// through the ship's inverse transform, dimmed while the arm is not ready.
    /// </summary>
    public void Arc(List<Vector3> points, bool ready)
    {
        // The material is made on first use and kept; if no shader was found, each later call
        // tries again.
        Material material = dotted ??= KwShotArcMaterials.Dotted();
        if (points.Count < 2 || material == null)
        {
            return;
        }

        LineRenderer line = Next(material);
        if (buffer.Length < points.Count)
        {
            // Grows to the next power of two so longer arcs seldom reallocate: 161 points gives a
            // buffer of 256.
            buffer = new Vector3[Mathf.NextPowerOfTwo(points.Count)];
        }

        for (int i = 0; i < points.Count; i++)
        {
            buffer[i] = ship.InverseTransformPoint(points[i]);
        }

        line.positionCount = points.Count;
        // SetPositions reads only the first positionCount entries, so stale entries past them do
        // no harm.
        line.SetPositions(buffer);
        line.startColor = line.endColor = Shade(Faint, ready);
        line.startWidth = Width(points[0], ArcWidth);
        line.endWidth = Width(points[points.Count - 1], ArcWidth);
    }

    /// <summary>
    /// Hide the arcs not used this call.
    /// </summary>
    public void End()
    {
        KwShotArcLook.Off(arcs, arcsUsed);
    }

    /// <summary>
    /// Hide the whole look; the pool is kept.
    /// </summary>
    public void Hide()
    {
        if (!shown)
        {
            return;
        }

        shown = false;
        KwShotArcLook.Off(arcs, 0);
    }

    /// <summary>
    /// The next pooled arc, creating and adopting one when the pool has no free entry left.
    /// </summary>
    private LineRenderer Next(Material material)
    {
        // An entry can be destroyed on its own while the list still holds it, so a new strip takes
        // its place.
        if (arcsUsed == arcs.Count || arcs[arcsUsed] == null)
        {
            LineRenderer strip = KwShotArcMaterials.Line(root, material);
            if (arcsUsed == arcs.Count)
            {
                arcs.Add(strip);
            }
            else
            {
                arcs[arcsUsed] = strip;
            }
        }

        LineRenderer line = arcs[arcsUsed++];
        // The check avoids setting enabled when it has not changed.
        if (!line.enabled)
        {
            line.enabled = true;
        }

        return line;
    }

    /// <summary>
    /// Switch off pooled entries from the index on.
    /// </summary>
    private static void Off(List<LineRenderer> pool, int from)
    {
        for (int i = from; i < pool.Count; i++)
        {
            if (pool[i] != null && pool[i].enabled)
            {
                pool[i].enabled = false;
            }
        }
    }

    /// <summary>
    /// Dim the arc's colour while the arm is not ready to fire.
    /// </summary>
    private static Color Shade(Color colour, bool ready)
    {
        if (!ready)
        {
            return new Color(colour.r, colour.g, colour.b, colour.a * Dim);
        }

        return colour;
    }

    /// <summary>
    /// The width that holds <paramref name="perMetre"/> of thickness per metre of the point's
    /// distance from the camera, never below the least width.
    /// </summary>
    private static float Width(Vector3 at, float perMetre)
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null)
        {
            return Least;
        }

        return Mathf.Max(Least,
            Vector3.Distance(camera.transform.position, at) * perMetre);
    }
}
/// <summary>
/// Where each arm aboard would land: a pooled dotted arc per arm along its muzzle's aim.
/// </summary>
public static class KwShotArcs
{
    /// <summary>
    /// Arcs are recomputed at most twenty times a second.
    /// </summary>
    public const float Every = 0.05f;

    private static readonly List<Vector3> points = new List<Vector3>();
    private static readonly KwShotArcLook look = new KwShotArcLook();
    private static float next;

    /// <summary>
    /// Whether the arms' arcs are shown.
    /// </summary>
    public static bool On { get; set; }

    /// <summary>
    /// Recompute and redraw every arm's arc; each call flies every arm's shot, so it is
    /// throttled.
    /// </summary>
    public static void Tick(Player captain, Ship ship, List<KwArm> aboard)
    {
        if (!On || captain == null || ship == null || aboard == null || aboard.Count == 0)
        {
            look.Hide();
            return;
        }

        if (Time.time < next)
        {
            return;
        }

        next = Time.time + Every;
        look.Begin(ship.transform);
        foreach (KwArm arm in aboard)
        {
            if (arm != null && arm.Link.Valid && arm.Frame != null)
            {
                Draw(arm, captain);
            }
        }

        look.End();
    }

    private static void Draw(KwArm arm, Player captain)
    {
        // The shot comes from the kind of load held on the arm's networked record.
        KwShot shot = KwArmTrigger.Of(arm.Def, arm.Link.Zdo.GetInt(arm.Link.LoadKind));
        KwStrike strike = KwShotPath.Fly(arm, shot, captain, points);
        MannedWeapons.WeaponState state = arm.State;
        // The strike point closes the arc, since kept points are only every few steps and never
        // under water.
        points.Add(strike.Point);
        // A busy arm shows dim even if it reports loaded.
        look.Arc(points, state.Loaded && !state.Busy);
    }
}
