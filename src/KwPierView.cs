using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/// <summary>
/// The preview the dock tool draws ahead of the click.
/// </summary>
public static class KwPierView
{
    /// <summary>
    /// Shared alpha of both film tints, so an allowed and a refused dock are equally see-through.
    /// </summary>
    private const float Opacity = 0.55f;

    /// <summary>
    /// The queue the depth material draws on, just ahead of the film.
    /// </summary>
    private const int DepthQueue = 3990;

    private static readonly Color Allowed = new Color(1f, 1f, 1f, Opacity);
    private static readonly Color Refused = new Color(1f, 0.32f, 0.25f, Opacity);

    /// <summary>
    /// One film per solid material and refused state. An entry whose material has since been
    /// destroyed reads as null and is built again.
    /// </summary>
    private static readonly Dictionary<(Material Solid, bool Refused), Material> films = new();
    private static Material depth;
    /// <summary>
    /// The depth shader is looked up once. If it is missing, depth stays null and is never looked
    /// up again.
    /// </summary>
    private static bool sought;

    private static GameObject shown;
    private static Mesh mesh;
    private static KwPierPlan drawn;

    /// <summary>Shows the dock where a plan puts it, or hides it given none.</summary>
    public static void Show(KwPierPlan plan)
    {
        if (plan is null)
        {
            Hide();
            return;
        }
        GameObject view = View();
        view.SetActive(true);
        // The same plan object as last time only needs the view switched back on. Hide clears
        // drawn, so a plan shown again after a hide is rebuilt.
        if (ReferenceEquals(plan, drawn)) return;

        drawn = plan;
        view.transform.SetPositionAndRotation(plan.At, plan.Turn);
        Material solid = KwPierLooks.Of(plan.Kind);
        // The old mesh is destroyed before it is replaced; otherwise every new plan would leave
        // one behind.
        if (mesh != null) Object.Destroy(mesh);
        mesh = Build(plan, solid);
        Dress(view, mesh, Film(solid, plan.Why is not null));
    }

    /// <summary>Hides the dock.</summary>
    public static void Hide()
    {
        if (shown != null && shown.activeSelf) shown.SetActive(false);
        drawn = null;
    }

    /// <summary>One mesh of the whole structure ahead, all its sections in it.</summary>
    private static Mesh Build(KwPierPlan plan, Material solid)
    {
        KwPierMesh made = new();
        for (int i = 0; i < plan.Sections.Count; i++)
        {
            // Each section is shifted along z by its own offset, so all of them land in the one
            // mesh.
            made.Offset = new Vector3(0f, 0f, plan.Offsets[i]);
            KwPierShape.Build(made, plan.Sections[i], plan.Kind, null);
        }
        Mesh one = made.ToMesh("bs_pier_preview");
        Tile(one, solid);
        return one;
    }

    /// <summary>
    /// Lays the material's tiling and offset into the mesh's UVs, so the film shows the texture as the
    /// solid material would.
    /// </summary>
    private static void Tile(Mesh made, Material solid)
    {
        if (solid == null || !solid.HasProperty("_MainTex")) return;
        Vector2 tiling = solid.mainTextureScale;
        Vector2 offset = solid.mainTextureOffset;
        // Tiling (1, 1) with offset (0, 0) leaves the UVs as they are. With tiling (2, 2) and
        // offset (0.5, 0), the UV (0.25, 0.5) becomes (1, 1).
        if (tiling == Vector2.one && offset == Vector2.zero) return;

        List<Vector2> uvs = new(made.vertexCount);
        made.GetUVs(0, uvs);
        for (int i = 0; i < uvs.Count; i++)
            uvs[i] = Vector2.Scale(uvs[i], tiling) + offset;
        made.SetUVs(0, uvs);
    }

    /// <summary>
    /// What a view's mesh is shown in: the depth material on the view itself, and the film on its child,
    /// the depth one only where a film was found at all.
    /// </summary>
    private static void Dress(GameObject view, Mesh made, Material film)
    {
        // Child 0 is the "film" part that View adds.
        Transform shadow = view.transform.GetChild(0);

        view.GetComponent<MeshFilter>().sharedMesh = made;
        shadow.GetComponent<MeshFilter>().sharedMesh = made;

        MeshRenderer depthed = view.GetComponent<MeshRenderer>();
        depthed.sharedMaterial = Depth();
        // The depth pass runs only when both it and a film exist.
        depthed.enabled = depthed.sharedMaterial != null && film != null;

        shadow.GetComponent<MeshRenderer>().sharedMaterial = film;
    }

    private static GameObject View()
    {
        if (shown != null) return shown;
        shown = Part("KwPierPreview", null);
        // A fresh view has nothing on it, so the next Show builds even for the same plan.
        drawn = null;

        Part("film", shown.transform);
        return shown;
    }

    private static GameObject Part(string name, Transform parent)
    {
        GameObject made = new GameObject(name);
        if (parent != null) made.transform.SetParent(parent, false);
        made.AddComponent<MeshFilter>();
        MeshRenderer renderer = made.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return made;
    }

    /// <summary>
    /// The film over it: a translucent material carrying the solid's texture, tinted red when the game
    /// would refuse the dock.
    /// </summary>
    private static Material Film(Material solid, bool refused)
    {
        if (solid == null) return null;
        if (films.TryGetValue((solid, refused), out Material made) && made != null) return made;

        Shader unlit = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        // Without an unlit shader, the solid material itself is used, opaque and untinted. It is
        // not cached, so the lookup repeats on each call.
        if (unlit == null) return solid;

        // Queue 3991 is one past DepthQueue, so the depth pass is drawn first.
        made = new Material(unlit)
        {
            name = "bs_pier_preview",
            color = refused ? Refused : Allowed,
            renderQueue = 3991
        };
        made.mainTexture = solid.HasProperty("_MainTex") ? solid.mainTexture : null;
        films[(solid, refused)] = made;
        return made;
    }

    /// <summary>
    /// The depth-only one: writes depth without colour, so the film shows only its nearest faces.
    /// </summary>
    private static Material Depth()
    {
        if (sought) return depth;
        sought = true;

        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null) return null;

        depth = new Material(shader)
        {
            name = "bs_pier_preview_depth",
            renderQueue = DepthQueue
        };
        // Zero source and one destination keep the colour already there, so only depth is written.
        depth.SetInt("_SrcBlend", (int)BlendMode.Zero);
        depth.SetInt("_DstBlend", (int)BlendMode.One);
        depth.SetInt("_ZWrite", 1);
        depth.SetInt("_ZTest", (int)CompareFunction.LessEqual);
        depth.SetInt("_Cull", (int)CullMode.Back);
        return depth;
    }
}
