using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// A pennant at the masthead: one mesh, a child of the mast, so a mast taken down
/// takes its pennant with it, streaming with the wind as the ship meets it.
/// </summary>
public sealed class KwPennant : MonoBehaviour
{
    public const string Name = "pennant";

    const int Segments = 12;

    /// <summary>
    /// How long a pennant farther off than <see cref="Near"/> waits between
    /// redraws, and how far off it is no longer drawn at all.
    /// </summary>
    const float Far = 0.05f, Near = 35f, Range = 80f;

    /// <summary>
    /// Two vertices, a top and a bottom, for each point from the hoist to the fly.
    /// </summary>
    Vector3[] vertices = new Vector3[2 * (Segments + 1)];
    float length;
    float width;
    float wait;
    UnityEngine.Mesh mesh;
    Renderer look;
    KwShipWind ship;
    bool broken;

    /// <summary>
    /// Puts a pennant on the mast as its spec asks, taking away any it had.
    /// </summary>
    public static void Add(Transform mast, KwMastSpec spec)
    {
        var past = mast.Find(Name);
        // The old pennant is renamed before Destroy, which takes effect only at the end of the
        // frame, so a later Find by Name in the same frame does not pick it up.
        if (past != null) { past.name = Name + "_gone"; Object.Destroy(past.gameObject); }
        var tops = spec.Tops;
        // Any old pennant is always removed, even when a new one is not drawn.
        if (tops.HasPennant is false || KwShipBody.Drawn is false)
            return;

        var child = new GameObject(Name) { layer = mast.gameObject.layer };
        child.transform.SetParent(mast, false);

        // Just under the top of the staff.
        child.transform.localPosition = KwMesh.ToUnity(new(0, 0, tops.StaffTop(spec.Mast) - 0.03f));
        child.AddComponent<MeshFilter>();
        var drawn = child.AddComponent<MeshRenderer>();
        drawn.sharedMaterial = KwPennantLook.Of(tops.Pennant, spec);
        drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        child.AddComponent<KwMeshOwner>();
        var pennant = child.AddComponent<KwPennant>();
        // A mast of 10 gives a pennant 3 long and 0.42 wide, clamped to 0.4; a mast of 2 gives 1.5
        // by 0.18.
        pennant.length = Mathf.Clamp(0.3f * spec.Mast, 1.5f, 5f);
        pennant.width = Mathf.Clamp(0.03f * spec.Mast + 0.12f, 0.18f, 0.4f);
    }

    void Start()
    {
        mesh = new UnityEngine.Mesh { name = "KW_pennant" };
        mesh.MarkDynamic();
        Shape(vertices, length, width, Vector3.back, Vector3.up, 0f, 0f);
        mesh.vertices = vertices;
        mesh.uv = Uvs();
        mesh.triangles = Triangles();
        GetComponent<MeshFilter>().sharedMesh = mesh;
        look = GetComponent<Renderer>();
        ship = GetComponentInParent<KwShipWind>();
        Draw();
    }

    void Update()
    {
        if (broken || mesh == null || KwIcons.CanRender is false)
            return;

        // Far off it is redrawn only now and then.
        wait -= Time.deltaTime;
        if (wait > 0f)
            return;

        var camera = Utils.GetMainCamera();
        float range = camera != null ? (camera.transform.position - transform.position).sqrMagnitude : float.MaxValue;
        // Near the camera wait is set to 0 and it is redrawn every frame; beyond 35 it is redrawn
        // every 0.05 s.
        wait = range > Near * Near ? Far : 0f;
        // Distances are compared squared to avoid a square root.
        if ((look != null && !look.isVisible) || range > Range * Range)
            return;

        // While broken is set, a Draw that throws out of the guard leaves the flag set, so that
        // pennant stops updating rather than failing every frame.
        broken = true;
        PatchGuard.Guard.Run("Broadside pennant", p => p.Draw(), this);
        broken = false;
    }

    /// <summary>
    /// Reshapes the pennant to the wind as it is now.
    /// </summary>
    void Draw()
    {
        var (down_wind, strength) = Air();
        // Server time is taken modulo an hour to keep float precision for the phase, and peers
        // then ripple in step.
        float now = ZNet.instance != null ? (float)(ZNet.instance.GetTimeSeconds() % 3600) : Time.time;
        var up = transform.InverseTransformDirection(Vector3.up);
        Shape(vertices, length, width, transform.InverseTransformDirection(down_wind), up, strength, now);
        mesh.vertices = vertices;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// The wind as the pennant meets it — the world's wind less the ship's own
    /// movement — and how strongly it blows, with a gentle one where there is no
    /// weather to read.
    /// </summary>
    (Vector3 wind, float strength) Air()
    {
        var environment = EnvMan.instance;
        if (environment == null)
            return (Vector3.back, 0.3f);

        var weather = Mathf.Clamp01(environment.GetWindIntensity());
        // A still day still gives half the speed of a full gale (√0.25 = 0.5 of 22).
        float speed = 22f * Mathf.Sqrt(Mathf.Lerp(0.25f, 1f, weather));
        var wind = environment.GetWindDir();
        var sailed = ship != null ? ship.Velocity : Vector3.zero;

        // The wind minus the ship's movement: the breeze as the burgee meets it.
        var meets = new Vector3(wind.x, 0f, wind.z).normalized * speed - new Vector3(sailed.x, 0f, sailed.z);
        // Strength reaches full only at full weather with an apparent wind at the base speed; the
        // ratio is capped at 1.5 and the whole clamped to 1.
        return (meets, Mathf.Clamp01(weather * Mathf.Min(1.5f, meets.magnitude / speed)));
    }

    /// <summary>
    /// Lays the pennant's vertices in pairs from the hoist to the fly: blown down
    /// the wind, drooping where the wind is light, and rippling with time.
    /// </summary>
    public static void Shape(Vector3[] into, float length, float width, Vector3 wind, Vector3 up, float strength, float now)
    {
        up = up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.up;

        // The wind's way across the mast, or a fixed one when there is none.
        var across = wind - up * Vector3.Dot(wind, up);
        var down_wind = across.sqrMagnitude > 1e-6f
            ? across.normalized
            : Vector3.Cross(up, Vector3.right).normalized;

        // How far it droops, how deep it ripples and how fast, by the wind's strength.
        var way = Vector3.Cross(up, down_wind).normalized;
        var sweep = -up * (width / 2f);
        // A light wind throws each segment as much as 1.15 rad below level, so it droops; a strong
        // one only 0.12.
        float passed = Mathf.Lerp(1.15f, 0.12f, strength);
        float drop = (0.03f + 0.05f * strength) * length;
        float beat = 0.45f + 1.05f * strength;
        float step = length / Segments;

        // The hoist, straight down the staff.
        into[0] = Vector3.zero;
        // The hoist's two points are a full width apart, while later pairs are spaced by half on
        // each side.
        into[1] = -up * width;

        for (int i = 1; i <= Segments; i++)
        {
            float v = (float)i / Segments;
            float phase = 2f * Mathf.PI * (1.2f * v - beat * now);
            float way_off = passed * (0.7f + 0.6f * v);
            var thrown = down_wind * Mathf.Cos(way_off) - up * Mathf.Sin(way_off);
            sweep += thrown * step;

            float length_passed = drop * v * v;

            // The ripple grows toward the fly, twisting the cloth as it passes.
            float lateral = 0.18f * Mathf.Cos(phase) * Mathf.Min(1f, 8f * length_passed);
            var spine = sweep + way * (length_passed * Mathf.Sin(phase));

            var edge = up - thrown * Vector3.Dot(up, thrown);
            var normal = edge.normalized;
            normal = normal * Mathf.Cos(lateral) + Vector3.Cross(thrown, normal) * Mathf.Sin(lateral);
            // The cloth tapers to 8% of its width at the fly.
            float half = width * (1f - 0.92f * v) / 2f;

            into[2 * i] = spine + normal * half;
            into[2 * i + 1] = spine - normal * half;
        }
    }

    /// <summary>
    /// The cloth's texture coordinates, a strip across the middle of the sail's.
    /// </summary>
    static Vector2[] Uvs()
    {
        var uvs = new Vector2[2 * (Segments + 1)];
        for (int i = 0; i <= Segments; i++)
        {
            uvs[2 * i] = new Vector2(0.3f + 0.4f * i / Segments, 0.6f);
            // v runs from 0.6 to 0.4, taking the pennant from the middle band of the sail texture.
            uvs[2 * i + 1] = new Vector2(0.3f + 0.4f * i / Segments, 0.4f);
        }

        return uvs;
    }

    /// <summary>
    /// Two triangles for each segment between one pair of vertices and the next.
    /// </summary>
    static int[] Triangles()
    {
        var triangles = new int[6 * Segments];
        for (int i = 0; i < Segments; i++)
        {
            // The winding must agree with the vertex order in Shape for the faces to point the
            // right way.
            int a = 2 * i, b = a + 1, c = a + 2, d = a + 3;
            triangles[6 * i] = a;
            triangles[6 * i + 1] = c;
            triangles[6 * i + 2] = b;
            triangles[6 * i + 3] = b;
            triangles[6 * i + 4] = c;
            triangles[6 * i + 5] = d;
        }

        return triangles;
    }
}

/// <summary>
/// The pennant's cloth: the sails' own, or linen dyed a colour, each dye made
/// once and shared between ships that match.
/// </summary>
public static class KwPennantLook
{
    /// <summary>
    /// The pennant in the sails' own cloth.
    /// </summary>
    public const string Cloth = "cloth";

    static readonly (string Code, string Label, Color Colour)[] Colours = new[]
    {
        ("", "None", UnityEngine.Color.white),
        (Cloth, "As the sails", UnityEngine.Color.white),
        ("red", "Red", new UnityEngine.Color(0.62f, 0.13f, 0.1f)),
        ("blue", "Blue", new UnityEngine.Color(0.16f, 0.26f, 0.56f)),
        ("green", "Green", new UnityEngine.Color(0.2f, 0.42f, 0.2f)),
        ("yellow", "Yellow", new UnityEngine.Color(0.82f, 0.66f, 0.2f)),
        ("black", "Black", new UnityEngine.Color(0.12f, 0.11f, 0.1f)),
        ("white", "White", new UnityEngine.Color(1f, 0.98f, 0.94f)),
    };

    /// <summary>
    /// Materials are cached by code for the life of the game, and one that has been destroyed is
    /// made again.
    /// </summary>
    static readonly Dictionary<string, Material> Dyed = new();

    /// <summary>
    /// How many of those are always offered: none and the sails' own cloth; a
    /// colour the ship already bears is offered as well.
    /// </summary>
    const int Offered = 2;

    /// <summary>
    /// The picker's choices: those always offered, and the current one.
    /// </summary>
    public static string[] Choices(string code)
    {
        int has = Index(code);
        var choices = new List<string>();
        for (int i = 0; i < Colours.Length; i++)
            if (i < Offered || i == has) choices.Add(Colours[i].Label);
        return choices.ToArray();
    }

    public static string Label(string code) => Colours[Index(code)].Label;

    public static int Index(string code)
    {
        if (string.IsNullOrEmpty(code))
            return 0;
        for (int i = 1; i < Colours.Length; i++)
            if (Colours[i].Code == code) return i;
        // An unknown code is shown and drawn as the sails' cloth.
        return 1;
    }

    /// <summary>
    /// The code behind what the user picked.
    /// </summary>
    public static string CodeOf(string label)
    {
        foreach (var (code, name, _) in Colours)
            if (name == label) return code;
        // A label that is not found maps to the sails' cloth; "None" maps to "".
        return Cloth;
    }

    /// <summary>
    /// The material for a pennant code; one in the sails' cloth takes the cloth of
    /// <paramref name="mast"/>'s first sail.
    /// </summary>
    public static Material Of(string code, KwMastSpec mast)
    {
        int index = Index(code);
        // Both none and the cloth take the sail cloth here; Add already skips a pennant with no
        // code.
        if (index <= 1)
            return KwSailCloth.Of(mast.Sails.Count > 0 ? mast.Sails[0].Cloth : "linen");

        var name = Colours[index].Code;
        if (Dyed.TryGetValue(name, out var dyed) && dyed != null)
            return dyed;
        var basis = KwSailCloth.Of("linen");
        if (basis == null)
            return null;

        dyed = new Material(basis) { name = $"broadside_pennant_{name}", color = Colours[index].Colour };
        Dyed[name] = dyed;
        return dyed;
    }
}
