/*
 * Lays the walkable hold floor inside a placed hull part. Lay asks KwSole for the floor definition
 * and finds placed deck pieces nearby, so that gaps are cut beneath them. It then builds a visual
 * mesh and a collision mesh and hands both to the part's "sole" child. KwSoleMeshes owns that mesh
 * pair and destroys the previous pair whenever a new one is worn or the component is destroyed.
 * Low tells whether saved span text holds a deck lying within half a metre of its hold floor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwSoleDock
{
    /// <summary>
    /// Extra search radius beyond half the floor's length when looking for decks.
    /// </summary>
    public const float Reach = 30f;

    private const string Child = "sole";
    private static readonly string DeckPrefab = "KW_gen_deck";
    /// <summary>
    /// Shared buffer for the radius search; it is cleared before and after each use.
    /// </summary>
    private static readonly List<Piece> Found = new List<Piece>();

    /// <summary>Lays a span's floor into the part's own model, discarding a previous one first.</summary>
    public static void Lay(Transform part, KwSpan span, List<Station> stations, KwBiomeTier tier)
    {
        Transform model = part.Find("model");
        if (model == null) return;
        KwDef sole = KwSole.Def(span, stations, KwSole.Seed(part.position, part.forward));
        // A null floor, where the edge has fewer than two points, skips dressing and falls through
        // to wearing no meshes.
        if (sole != null) KwSole.Dress(sole, KwSole.Gaps(part.position, part.forward, sole, Decks(part, sole)), tier);
        Mesh look = sole != null ? KwMesh.Build(sole, false) : null;
        // An empty visual mesh is destroyed at once and treated as no floor.
        if (look != null && look.vertexCount == 0) { Object.Destroy(look); look = null; }
        // A collider is built only alongside a visible floor.
        Mesh hard = look != null ? KwMesh.Build(sole, true) : null;
        // Passing nulls disables the renderer and collider and frees the previous pair, so a
        // vanished floor clears the old one.
        Meshes(model).Wear(look,
            hard, KwBiomeLooks.For(KwPart.Deck, tier) ?? KwPrefabs.Planks);
    }

    /// <summary>
    /// The same half-metre rule Gaps uses: the deck's lower end must be below the higher of the two
    /// end frames' floor heights plus 0.5.
    /// </summary>
    public static bool Low(string saved)
        => KwSpan.TryParse(saved ?? "", out KwSpan span)
        && span.Def("deck") is KwDef deck
        && (float.IsNaN(deck.DeckZEnd) ? deck.DeckZ : Mathf.Min(deck.DeckZ, deck.DeckZEnd))
            < Mathf.Max(KwSole.Height(span.Family, span.FrameA), KwSole.Height(span.Family, span.FrameB))
                + 0.5f;

    /// <summary>The decks a floor passes below: every placed deck piece near the part, with its span.</summary>
    private static List<(Vector3, Vector3, KwDef)> Decks(Transform part, KwDef floor)
    {
        List<(Vector3, Vector3, KwDef)> decks = new List<(Vector3, Vector3, KwDef)>();
        // The floor's length is taken as its last station's X.
        float length = floor.Stations[floor.Stations.Count - 1].X;
        Found.Clear();
        // The search centres on the floor's midpoint along the part's forward.
        Piece.GetAllPiecesInRadius(part.position + part.forward * (length / 2f),
            length / 2f + Reach, Found);
        foreach (Piece piece in Found)
        {
            // Only pieces of the generated deck prefab are considered; destroyed pieces are
            // skipped.
            if (piece == null || Utils.GetPrefabName(piece.gameObject) != DeckPrefab) continue;
            ZDO zdo = piece.GetComponent<ZNetView>()?.GetZDO();
            // A deck is used only when its networked data carries span text that parses.
            if (zdo != null && KwSpan.TryParse(zdo.GetString("kw_span", ""), out KwSpan attached))
                decks.Add((piece.transform.position, piece.transform.forward, attached.Def("deck")));
        }
        Found.Clear();
        return decks;
    }

    private static KwSoleMeshes Meshes(Transform model)
    {
        Transform child = model.Find(Child);
        KwSoleMeshes meshes = child != null ? child.GetComponent<KwSoleMeshes>() : null;
        if (meshes != null) return meshes;
        GameObject made = new GameObject(Child) { layer = model.gameObject.layer };
        // Parented without keeping its world position, so the child sits at the model's own
        // origin.
        made.transform.SetParent(model, false);
        made.AddComponent<MeshFilter>();
        made.AddComponent<MeshRenderer>();
        made.AddComponent<MeshCollider>();
        return made.AddComponent<KwSoleMeshes>();
    }
}

/// <summary>One model's floor mesh pair: a discarded pair is destroyed here, so meshes do not pile up.</summary>
public sealed class KwSoleMeshes : MonoBehaviour
{
    private Mesh look, hard;

    public void Wear(Mesh newLook, Mesh newHard, Material material)
    {
        // The new meshes are assigned before the old pair is destroyed, so the components never
        // hold a destroyed mesh.
        GetComponent<MeshFilter>().sharedMesh = newLook;
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        renderer.enabled = newLook != null;
        // A null material keeps the renderer's current one.
        if (material != null) renderer.sharedMaterial = material;
        MeshCollider floor = GetComponent<MeshCollider>();
        floor.sharedMesh = newHard;
        floor.enabled = newHard != null;
        Let();
        look = newLook; hard = newHard;
    }

    private void OnDestroy() => Let();

    private void Let()
    {
        if (look != null) Destroy(look);
        if (hard != null) Destroy(hard);
    }
}
