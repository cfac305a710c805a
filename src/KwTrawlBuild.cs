/*
 * Builds the trawl winch prefab by copying a bench prefab under the given parent, stripping it,
 * and adding hand-built meshes and colliders. The parts form two trees on the copy. The static
 * frame lives under the "model" child, together with the irons, the heel point and both box
 * colliders. The drum and the davit sit directly on the root, beside the model rather than under
 * it. Configure then sets up the Piece and WearNTear around that model, and the KwTrawlWinch
 * component is added last, once every child exists.
 */
using UnityEngine;

namespace Broadside;

/// <summary>Builds the trawl net winch piece.</summary>
public static class KwTrawlBuild
{
    /// <summary>
    /// Child names given to the built parts; Part also uses them as the suffix of each mesh's name.
    /// </summary>
    public const string Model = "model";
    public const string Drum = "drum";
    public const string Roll = "roll";
    public const string Davit = "davit";
    public const string Sheave = "sheave";
    public const string Heel = "heel";

    public static GameObject Make(GameObject floor)
    {
        var piece = BundlePrefabs.PrefabBench.Copy(floor, "BS_trawl_winch");
        // Stripping comes first, so the parts added below are the only geometry the copy keeps.
        KwPrefabs.Strip(piece);
        var model = Frame(piece);
        Turning(piece.transform);
        Configure(piece, model);
        piece.AddComponent<KwTrawlWinch>();
        return piece;
    }

    // The base with its colliders and its irons.
    static GameObject Frame(GameObject piece)
    {
        var model = Part(piece.transform, Model, Vector3.zero, KwTrawlShapes.Frame, KwPrefabs.Planks);
        Box(model, KwTrawlShapes.BodyMin, KwTrawlShapes.BodyMax);
        Box(model, KwTrawlShapes.PostMin, KwTrawlShapes.PostMax);
        KwPrefabs.Anchor(model);
        Part(model.transform, "irons", Vector3.zero, KwTrawlShapes.Irons, KwTierMaterials.Of(KwLook.Iron));
        // Heel is an empty marker under the model, so it moves with the frame and not with the
        // drum or davit.
        Pivot(model.transform, Heel, KwTrawlShapes.HeelAt);
        return model;
    }

    // The drum with its net roll, and the davit with its sheave.
    static void Turning(Transform piece)
    {
        var drum = Pivot(piece, Drum, KwTrawlShapes.AxleAt);
        Part(drum, "barrel", Vector3.zero, KwTrawlShapes.Barrel, KwPrefabs.Planks);
        Part(drum, "crank", Vector3.zero, KwTrawlShapes.Crank, KwTierMaterials.Of(KwLook.Iron));
        // Falls back to the plank material when KwTrawlNet.Hemp is null.
        var roll = Part(drum, Roll, Vector3.zero, KwTrawlShapes.Roll,
            KwTrawlNet.Hemp ?? KwPrefabs.Planks);
        // Squeezes the roll to 0.23 of its size across y and z while leaving its length along x
        // whole.
        roll.transform.localScale = new Vector3(1f, 0.23f, 0.23f);

        var davit = Pivot(piece, Davit, KwTrawlShapes.PivotAt);
        Part(davit, "arm", Vector3.zero, KwTrawlShapes.Arm, KwPrefabs.Planks);
        var sheave = Pivot(davit, Sheave, KwTrawlShapes.SheaveAt);
        Part(sheave, "wheel", Vector3.zero, KwTrawlShapes.Wheel, KwPrefabs.Planks);
    }

    /// <summary>
    /// Creates an empty child on the parent's layer. SetParent with false keeps the kit position as
    /// a local offset, converted to Unity axes by KwMesh.ToUnity.
    /// </summary>
    static Transform Pivot(Transform parent, string name, Vector3 kit)
    {
        var made = new GameObject(name) { layer = parent.gameObject.layer };
        made.transform.SetParent(parent, false);
        made.transform.localPosition = KwMesh.ToUnity(kit);
        return made.transform;
    }

    static GameObject Part(Transform parent, string name, Vector3 kit, System.Action<MeshBuilder> shape, Material material)
    {
        var made = Pivot(parent, name, kit).gameObject;
        var builder = new MeshBuilder(Vector3.zero);
        shape(builder);
        // The mesh is named "BS_trawl_winch_" plus the part name, for example
        // "BS_trawl_winch_barrel".
        made.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh("BS_trawl_winch_" + name);
        var render = made.AddComponent<MeshRenderer>();
        // A null material leaves the renderer's default material in place.
        if (material != null) render.sharedMaterial = material;
        return made;
    }

    static void Box(GameObject model, Vector3 min, Vector3 max)
    {
        var box = model.AddComponent<BoxCollider>();
        box.center = KwMesh.ToUnity((min + max) / 2f);
        var extent = KwMesh.ToUnity(max - min);
        // Abs keeps every size positive whatever sign the converted difference takes. For example,
        // kit min (0,0,0) and max (2,1,1) give a centre of (1,0.5,0.5) before conversion.
        box.size = new Vector3(Mathf.Abs(extent.x), Mathf.Abs(extent.y), Mathf.Abs(extent.z));
    }

    static void Configure(GameObject copy, GameObject model)
    {
        var piece = copy.GetComponent<Piece>();
        piece.m_name = "Trawl net winch";
        piece.m_description =
            "Build it on a launched ship at the stern or a side rail, its arm " +
            "reaching out over the water. E casts the trawl net astern while the " +
            "ship is afloat; sail or row slowly (1.5 to 4.5 m/s) to fill it, then " +
            "E hauls it in and the fish drop onto the deck.";
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_enabled = true;
        piece.m_usage = Piece.UsageTagFlags.ShipRail;

        var wear = copy.GetComponent<WearNTear>();
        if (wear == null) return;
        wear.m_noSupportWear = false;
        wear.m_noRoofWear = false;
        // The same model serves as the new, worn and broken look, so damage never swaps the
        // visual.
        wear.m_new = wear.m_worn = wear.m_broken = model;
        wear.m_wet = null;
        wear.m_fragmentRoots = null;
    }
}
