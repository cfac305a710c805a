using System;
using System.Collections.Generic;
using BundlePrefabs;
using UnityEngine;

namespace Broadside;

// One of our models, and how a cargo piece uses it.
//
// A bundle becomes its prefab once, the first time somewhere asks for it. A bundle that will not
// load takes down its own piece and no other.
public static class KwCargoModel
{
    private const float Gloss = 0.1f;
    private const float RopeWidth = 0.035f;

    private static readonly Dictionary<string, GameObject> sources = new Dictionary<string, GameObject>();

    public static bool Screens => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

    // The game's own rope material, taken off the longship.
    public static Material Rope { get; private set; }

    public static GameObject Source(string bundle)
    {
        // A failed bundle is cached as null too, so it is not retried and is logged only once.
        if (sources.TryGetValue(bundle, out var made))
        {
            return made;
        }

        try
        {
            // The bundle is embedded in the assembly.
            var asset = EmbeddedBundle.Load(typeof(KwCargoModel).Assembly, bundle);
            made = EmbeddedBundle.Prefab(asset, bundle);
        }
        catch (Exception error)
        {
            Log.Error($"Broadside: the {bundle} model did not load, so its piece is not built: {error.Message}");
        }
        return sources[bundle] = made;
    }

    // The placement menu's icon, from the bundle; none if it will not load.
    public static Sprite Icon(string bundle)
    {
        try
        {
            // Nothing is cached here; every call loads again.
            return EmbeddedBundle.Load(typeof(KwCargoModel).Assembly, bundle).LoadAsset<Sprite>(bundle + "_icon");
        }
        catch (Exception)
        {
            return null;
        }
    }

    // The source, instanced under the piece as its model, on the piece's layer, and made every
    // look its wear shows.
    public static GameObject Wear(GameObject piece, GameObject source)
    {
        // Not keeping world position, so the model takes its local pose under the piece.
        var model = UnityEngine.Object.Instantiate(source, piece.transform, false);
        model.name = "model";
        foreach (var part in model.GetComponentsInChildren<Transform>(true))
        {
            // On the piece's layer, so casts and masks that find the piece find its model.
            part.gameObject.layer = piece.layer;
        }
        var wear = piece.GetComponent<WearNTear>();
        if (wear != null)
        {
            // Every wear state shows the same model; no wet look and no fragments on breaking.
            wear.m_new = wear.m_worn = wear.m_broken = model;
            wear.m_wet = null;
            wear.m_fragmentRoots = null;
        }
        return model;
    }

    // Each renderer's materials dressed in the game piece's body material, and those that move
    // given the moving variant.
    public static void Dress(GameObject model, GameObject gamePiece, string bodyRenderer, Func<Renderer, bool> moves)
    {
        // Without a graphics device there is nothing to borrow, and the bundle's own materials stay.
        var body = Screens ? GameMaterials.Borrow(gamePiece, bodyRenderer, false) : null;
        // Null both without a graphics device and when the game piece has no such material.
        if (body == null)
        {
            // Only worth a warning where something is drawn.
            if (Screens)
            {
                Log.Warn($"Broadside: no {bodyRenderer} material on {gamePiece?.name}; {model.transform.parent?.name} wears its bundle's placeholder.");
            }
            return;
        }
        foreach (var instance in model.GetComponentsInChildren<Renderer>(true))
        {
            // With no test given, every renderer counts as moving.
            var moved = moves == null || moves(instance);
            instance.sharedMaterials = Array.ConvertAll(instance.sharedMaterials, material => Dressed(body, material, moved));
        }
    }

    private static Material Dressed(Material body, Material placeholder, bool moved)
    {
        // An empty slot gets the body material as it is.
        var source = placeholder == null ? body : GameMaterials.Plain(GameMaterials.Dress(body, placeholder), Gloss);
        return moved ? Moving(source) : source;
    }

    // A copy marked as a moving object, with the value noise and ripples off; one per source.
    private static readonly Dictionary<Material, Material> moving = new Dictionary<Material, Material>();
    private static Material Moving(Material source)
    {
        // Shaders without these properties are used unchanged.
        if (!source.HasProperty("_ValueNoise") || !source.HasProperty("_MoveableObject"))
        {
            return source;
        }
        // A destroyed copy is made again.
        if (moving.TryGetValue(source, out var made) && made != null)
        {
            return made;
        }

        // A copy, so the shared source material stays as it was.
        var copy = new Material(source) { name = source.name + " (moving)" };
        copy.SetFloat("_ValueNoise", 0f);
        copy.SetFloat("_ValueNoiseVertex", 0f);
        copy.DisableKeyword("_VALUENOISEVERTEX_ON");
        copy.SetFloat("_RippleDistance", 0f);
        copy.SetFloat("_MoveableObject", 1f);
        copy.EnableKeyword("_MOVEABLEOBJECT_ON");
        return moving[source] = copy;
    }

    // A rope drawn with the game's own rope material, when one is found.
    public static LineRenderer Line(Transform parent, string name, ZNetScene scene)
    {
        // No renderer off a server, which draws none.
        if (!Screens)
        {
            return null;
        }
        // Looked up again on each call while no rope material has been found.
        Rope ??= FindRope(scene);

        var child = new GameObject(name) { layer = parent.gameObject.layer };
        child.transform.SetParent(parent, false);
        var line = child.AddComponent<LineRenderer>();
        // Positions are given in world space, and none are set here, so nothing is drawn until the
        // caller fills them in.
        line.useWorldSpace = true;
        line.widthMultiplier = KwCargoModel.RopeWidth;
        line.textureMode = LineTextureMode.Tile;
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.positionCount = 0;
        if (Rope != null)
        {
            line.sharedMaterial = Rope;
        }
        return line;
    }

    private static Material FindRope(ZNetScene scene)
    {
        // Takes the first line on the ship whose material name contains rope.
        var reference = scene.GetPrefab("VikingShip");
        foreach (var drawn in reference != null ? reference.GetComponentsInChildren<LineRenderer>(true) : new LineRenderer[0])
        {
            if (drawn.sharedMaterial != null && drawn.sharedMaterial.name.ToLowerInvariant().Contains("rope"))
            {
                return drawn.sharedMaterial;
            }
        }
        return null;
    }
}
