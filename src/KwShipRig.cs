/*
 * Builds the ship carriage's scene nodes under a root that holds yaw/pitch/mv_gun. It adds four
 * wheel nodes with wood and metal meshes, the quoin node and its wedge, bearing and ring nodes on
 * the gun, and breeching anchor, eye and rope nodes, then places the quoin and lays the breeching
 * once. Gun finds the barrel node by that path and is also used by KwShipRecoil. All rope segments
 * on both sides share the mesh built for the first one.
 */
using UnityEngine;

namespace Broadside;

public static class KwShipRig
{
    public static void Fit(Transform root, KwShipSpec ship)
    {
        var yaw = root.Find("yaw");
        foreach ((string name, Vector3 hub, float radius) in ship.Trucks())
            Truck(yaw, name, hub, radius, ship);
        var quoin = KwCannonBody.Node(yaw, "quoin", Vector3.zero);
        KwArmMeshes.Child(quoin, $"quoin_{Look(ship.Wood)}", b => KwShipCarriage.Quoin(b, ship), ship.Wood);
        var gun = Gun(root);
        if (gun != null) Barrel(gun, ship);
        Ropes(root, yaw, ship);
        // The null-conditionals skip placing and laying when either helper cannot be made.
        KwQuoin.Of(root, ship)?.Place();
        KwBreeching.Of(root, ship)?.Lay();
    }

    public static Transform? Gun(Transform root)
    {
        var yaw = root.Find("yaw");
        var pitch = yaw != null ? yaw.Find("pitch") : null;
        return pitch != null ? pitch.Find("mv_gun") : null;
    }

    private static void Truck(Transform yaw, string name, Vector3 hub, float radius, KwShipSpec ship)
    {
        var node = KwCannonBody.Node(yaw, name, hub);
        // The sign of the hub's y picks the face for the bolt heads: trucks at positive y get them
        // on the +y face.
        float side = Mathf.Sign(hub.y);
        float width = ship.Width;
        KwArmMeshes.Child(node, $"{name}_{Look(ship.Wood)}",
            b => KwShipCarriage.Truck(b, radius, width), ship.Wood);
        KwArmMeshes.Child(node, $"{name}_{Look(ship.Metal)}",
            b => KwShipIrons.TruckBolts(b, radius, width, side), ship.Metal);
    }

    private static void Barrel(Transform gun, KwShipSpec ship)
    {
        for (int i = 0; i < ship.Bears.Length; ++i)
            KwCannonBody.Node(gun, $"quoin_bears_{i}", new(ship.Bears[i].x, 0, -ship.Bears[i].y));
        foreach (float side in Sides)
            KwCannonBody.Node(gun, KwBreeching.Named("br_ring_", side), ship.Ring(side));
    }

    private static void Ropes(Transform root, Transform yaw, KwShipSpec ship)
    {
        Mesh? line = null;
        foreach (float side in Sides)
        {
            KwCannonBody.Node(root, KwBreeching.Named("br_anchor_", side), ship.Anchor(side));
            KwCannonBody.Node(yaw, KwBreeching.Named("br_eye_", side), ship.Eye(side));
            // Eleven segments per side are built, suffixed 0 to 10.
            for (int i = 0; i <= 10; ++i)
                line = Length(root, KwBreeching.Named("br_rope_", side) + i, ship, line);
        }
    }

    private static Mesh Length(Transform root, string name, KwShipSpec ship, Mesh? line)
    {
        var node = KwCannonBody.Node(root, name, Vector3.zero);
        float radius = ship.Rope;
        // Only the first call builds a unit-length rope along x at the rope radius. Its mesh is
        // handed back, so all 22 segments use that one shared mesh.
        if (line == null)
            return KwArmMeshes.Child(node, $"{name}_linen",
                b => Solid.Log(b, Vector3.zero, new(1, 0, 0), radius, 6), KwLook.Linen)
                .GetComponent<MeshFilter>().sharedMesh;
        var rope = new GameObject($"{name}_linen") { layer = node.gameObject.layer };
        rope.transform.SetParent(node, false);
        rope.AddComponent<MeshFilter>().sharedMesh = line;
        var renderer = rope.AddComponent<MeshRenderer>();
        var material = KwTierMaterials.Of(KwLook.Linen);
        // The material is assigned only when one exists for Linen; otherwise the renderer keeps
        // its default.
        if (material != null) renderer.sharedMaterial = material;
        return line;
    }

    /// <summary>
    /// Mesh names use the lower-case look name.
    /// </summary>
    private static string Look(KwLook look) => look.ToString().ToLowerInvariant();

    private static readonly float[] Sides = { 1f, -1f };
}
