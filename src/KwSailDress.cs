using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwSailDress
{
    public const string ClothName = "cloth";
    public const string LashingsName = "lashings";
    public const string GaffName = "gaff";

    public static string Cloth(int sail)
    {
        return ClothName + sail;
    }

    private static string Gaff(int sail)
    {
        return GaffName + sail;
    }

    // The saved state becomes the visible state. Returns the layouts put there, so the crew can answer
    // to the same layouts by index; null when the saved state does not read as a mast.
    public static List<KwSailLayout> Dress(Transform piece, string saved)
    {
        if (!KwMastSpec.TryParse(saved, out KwMastSpec mast))
        {
            return null;
        }

        List<KwSailLayout> sails = KwSailLayout.Of(mast);
        Material rope = KwSailCloth.Rope;

        for (int i = 0; i < sails.Count; i++)
        {
            KwSailLayout s = sails[i];

            Part(piece, Cloth(i), KwSailCanvas.Cloth(s, 1f), KwSailLooks.Of(s.Spec), s.ClothOrigin);

            // A gaff sail's own gaff.
            if (s.Spec.Shape == 2)
            {
                Part(piece, Gaff(i), KwSailShapes.GaffSpar(s), KwPrefabs.Planks, s.ClothOrigin);
            }
        }

        Part(piece, LashingsName, KwSailShapes.Lashings(sails), rope, Vector3.zero);
        KwSailRigging.Rig(piece, sails, rope);
        KwPennant.Add(piece, mast);
        // The climb is told whether the piece sits on a ship.
        KwMastClimb.Add(piece, mast, piece.GetComponentInParent<Ship>() != null);

        for (int i = 0; i < sails.Count; i++)
        {
            // Every sail is posed fully hoisted after all parts exist, as rigging lines may reach
            // other sails.
            Pose(piece, sails, i, 1f);
        }

        return sails;
    }

    public static void Pose(Transform piece, List<KwSailLayout> sails, int i, float f)
    {
        Transform cloth = piece.Find(Cloth(i));

        if (cloth != null)
        {
            Hoisted(piece, cloth, sails, i, f);
        }
    }

    // One sail set to how far it is hoisted: its bolt rope, its cloth, its gaff and the lines that follow it.
    public static void Hoisted(Transform piece, Transform cloth, List<KwSailLayout> sails, int i, float f)
    {
        KwSailLayout s = sails[i];

        KwSailRigging.Bolt(cloth, s, f, KwSailCloth.Rope);
        KwSailMotion.Pose(cloth, s, f);

        // The gaff runs from the top of the cloth at its throat out to its peak.
        Transform gaff = piece.Find(Gaff(i));

        if (gaff != null)
        {
            (Vector3 top, Vector3 peak) = KwSailCanvas.Top(s, f);

            gaff.localPosition = cloth.localPosition + cloth.localRotation * KwMesh.ToUnity(top);
            // The gaff's forward axis is laid from throat to peak and stretched to that length
            // plus 0.2.
            gaff.localRotation = cloth.localRotation * Quaternion.LookRotation(KwMesh.ToUnity(peak - top));
            gaff.localScale = new Vector3(1f, 1f, (peak - top).magnitude + 0.2f);
        }

        KwSailRigging.Follow(piece, sails, i, f, KwSailCloth.Rope);
    }

    // Replaces a part of the piece by name: the old one is renamed and destroyed, the new one placed at
    // its kit position.
    private static Transform Part(Transform piece, string name, Mesh mesh, Material material, Vector3 kit)
    {
        Transform old = piece.Find(name);

        if (old != null)
        {
            // Renamed before destroying, because destruction waits for the frame end and a Find by
            // the same name would still return the old part.
            old.name = name + "_gone";
            Object.Destroy(old.gameObject);
        }

        GameObject part = new GameObject(name) { layer = piece.gameObject.layer };
        part.transform.SetParent(piece, false);
        part.transform.localPosition = KwMesh.ToUnity(kit);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        // Marks the part as owning its mesh.
        part.AddComponent<KwMeshOwner>();

        return part.transform;
    }
}
