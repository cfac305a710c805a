using UnityEngine;

namespace Broadside;

public sealed class KwBandsShown : MonoBehaviour {
    const string Holder = "bands";

    /// <summary>
    /// Takes out whatever a part previously wore, and draws what it wears now.
    /// </summary>
    public static void Dress(Transform part, string saved, KwDef def, KwBiomeTier tier) {
        Transform model = part.Find("model");
        KwPaint.Strip(saved, out string planking);
        if (model == null) return;
        foreach (KwBandsShown old in model.GetComponentsInChildren<KwBandsShown>(true)) {
            // Destroy takes effect at the end of the frame, so the old holder is renamed right
            // away to keep it apart from the new one.
            old.gameObject.name = "bands_gone";
            Object.Destroy(old.gameObject);
        }

        if (!KwShipBody.Drawn || def == null || planking.Length == 0) return;

        // The holder takes the model's layer, so the bands render and are culled with the hull.
        var holder = new GameObject(Holder) { layer = model.gameObject.layer };
        holder.transform.SetParent(model, false);
        holder.AddComponent<KwBandsShown>().Show(part, def, planking, tier);
    }

    void Show(Transform part, KwDef def, string paint, KwBiomeTier tier) {
        foreach ((int colour, Mesh mesh) in KwBandMesh.Meshes(def, paint)) {
            // Each mesh is recorded before any skip, so OnDestroy frees it even when its colour
            // has no look.
            meshes.Add(mesh);
            Material look = KwPaintLooks.For(tier, colour);
            if (look == null) continue;
            KwPlankShift.Apply(mesh, part);
            var child = new GameObject("band_" + KwPaint.Names[colour]) { layer = gameObject.layer };
            child.transform.SetParent(transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = look;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    void OnDestroy() {
        // The meshes this part made are freed here rather than left to the garbage collector, which
        // never frees them: a Mesh is a native object.
        foreach (Mesh mesh in meshes) { if (mesh != null) Object.Destroy(mesh); }
        meshes.Clear();
    }

    readonly System.Collections.Generic.List<Mesh> meshes = new System.Collections.Generic.List<Mesh>();
}
