using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace Broadside;

/// <summary>The cloth materials a sail is shown in, one per sail type, made from the game's own linen sail material.</summary>
public static class KwSailCloth
{
    /// <summary>
    /// Tags are saved with a sail, so changing these strings loses the cloth of sails already
    /// built.
    /// </summary>
    public const string Plain = "linen";
    public const string Default = "rawhide";
    private const string Linen = "sail_white";

    /// <summary>
    /// The order matters: Names reads the first three entries by index, and Sail falls back to the
    /// second entry, the plain linen.
    /// </summary>
    private static readonly (string Type, string Label, float Drive, string Item, string Texture, Color Tint)[] Sails =
    {
        (Default, "Raw hide", 0.8f, "DeerHide", "game:sail_hide", new Color(0.62f, 0.46f, 0.32f)),
        (Plain, "Linen thread", 1f, "LinenThread", "", Color.white),
        ("scalehide", "Scale hide", 1.25f, "ScaleHide", "sail_scale.png", new Color(0.5f, 0.55f, 0.47f)),
    };

    private static readonly Dictionary<string, Material> Made = new Dictionary<string, Material>();

    /// <summary>The rope a new sheet or lashing is drawn in: the game's own, so a sheet holding a hull together looks like the rigging it is.</summary>
    public static Material Rope { get; private set; }

    /// <summary>Every sail type's tag.</summary>
    public static List<string> Names { get { return new List<string> { Sails[0].Type, Sails[1].Type, Sails[2].Type }; } }

    /// <summary>The tags the build menu offers: the raw hide alone.</summary>
    public static List<string> Offered { get { return new List<string> { Default }; } }

    /// <summary>The cloth a new sail opens with: the one given if it is offered, otherwise the default.</summary>
    public static string ForNew(string type)
    {
        // A tag that is not offered, including null, opens as the default.
        return Offered.Contains(type) ? type : Default;
    }

    public static void Find(ZNetScene scene)
    {
        // Cleared first so that finding again on a new scene leaves no material from the old one
        // behind.
        Made.Clear();
        KwSailLooks.Clear();
        Material linen = FindLinen(scene);
        Material hide = KwSailHide.Raft(scene);
        Rope = FindRope(scene);
        // Without the linen, nothing is made and Of falls back to planks for every tag.
        if (linen != null)
            foreach ((string type, _, _, _, string texture, Color tint) in Sails)
                Made[type] = Dress(linen, type, texture, tint, hide);
        Log.Info("Broadside: sails " + string.Join(", ", Made.Keys) + " on " + (linen != null ? linen.name : "nothing")
            + ", the hide " + (hide != null ? hide.name : "not found") + "; rope " + (Rope != null ? Rope.name : "none") + ".");
    }

    /// <summary>The game's linen sail material off its ships. Null until it has loaded.</summary>
    private static Material FindLinen(ZNetScene scene)
    {
        foreach (string kind in new[] { "VikingShip", "Karve" })
        {
            GameObject ship = scene.GetPrefab(kind);
            // A missing prefab is skipped rather than stopping the search; inactive children are
            // searched too.
            foreach (Renderer renderer in ship != null ? ship.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
                foreach (Material m in renderer.sharedMaterials)
                    if (m != null && m.name.StartsWith(Linen)) return m;
        }
        return null;
    }

    private static Material Dress(Material linen, string type, string texture, Color tint, Material raft)
    {
        // The linen itself is shared, so it must never be changed through this return.
        if (texture.Length == 0) return linen;
        Material made = new Material(linen) { name = "broadside_sail_" + type };
        // The "game:" texture needs the raft's hide material; without it the copy falls back to a
        // tint.
        bool dressed = texture == "game:sail_hide" ? raft != null && KwSailHide.Dress(made, raft) : Embedded(made, texture);
        // The tint multiplies the linen colour, so a white tint leaves it as it is.
        if (!dressed) made.color = linen.color * tint;
        return made;
    }

    /// The cloth embedded in the dll, with its normal map where there is one.
    private static bool Embedded(Material made, string texture)
    {
        Texture2D map = Load(texture, false);
        if (map == null) return false;
        made.mainTexture = map;
        // White so the texture shows in its own colours and is not tinted by the linen's colour.
        made.color = Color.white;
        // The normal map is looked for under the same name with "_n" added, read as linear data.
        Texture2D normal = Load(texture.Replace(".png", "_n.png"), true);
        if (normal != null && made.HasProperty("_BumpMap"))
        {
            made.SetTexture("_BumpMap", normal);
            made.SetFloat("_BumpScale", 1f);
        }
        if (made.HasProperty("_Glossiness")) made.SetFloat("_Glossiness", 0.1f);
        return true;
    }

    private static Texture2D Load(string file, bool linear)
    {
        using Stream stream = typeof(KwSailCloth).Assembly.GetManifestResourceStream("Broadside.assets." + file);
        if (stream == null) return null;
        byte[] bytes = new byte[stream.Length];
        // A single Read call; the decode assumes it filled the buffer.
        stream.Read(bytes, 0, bytes.Length);
        Texture2D t = KwSailPixels.Decode(bytes, Path.GetFileNameWithoutExtension(file), linear);
        if (t == null) return null;
        // Point filtering and clamping keep the texture's pixels sharp and stop the edges wrapping
        // round.
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;
        return t;
    }

    /// The rope material off the ship's sheet line, so a sheet and a lashing look as a hull's own rigging does.
    private static Material FindRope(ZNetScene scene)
    {
        GameObject ship = scene.GetPrefab("VikingShip");
        foreach (LineRenderer line in ship != null ? ship.GetComponentsInChildren<LineRenderer>(true) : new LineRenderer[0])
            if (line.sharedMaterial != null && line.sharedMaterial.name.ToLowerInvariant().Contains("rope"))
                return line.sharedMaterial;
        return null;
    }

    /// The cloth a tag dresses a sail in, the plain cloth for one this version no longer has, the planks if no cloth was made.
    public static Material Of(string type)
    {
        // An unknown tag gets the plain linen, and planks only when no cloth was made at all.
        return Made.TryGetValue(type, out Material m) || Made.TryGetValue(Plain, out m) ? m : KwPrefabs.Planks;
    }

    public static string Label(string type)
    {
        return Sail(type).Label;
    }

    public static float Drive(string type)
    {
        return Sail(type).Drive;
    }

    public static string Item(string type)
    {
        return Sail(type).Item;
    }

    private static (string Type, string Label, float Drive, string Item, string Texture, Color Tint) Sail(string type)
    {
        foreach ((string Type, string Label, float Drive, string Item, string Texture, Color Tint) sail in Sails)
            if (sail.Type == type) return sail;
        // An unknown tag reads as linen's label, drive and item.
        return Sails[1];
    }
}
