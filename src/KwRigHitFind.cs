using UnityEngine;

namespace Broadside;

/// <summary>Finds ship parts and collision records there.</summary>
internal static class KwRigHitFind
{
    /// <summary>The named fitting that sits at one piece's position.</summary>
    public static Transform Fitting(Transform fittings, string name, KwRigPiece piece)
    {
        if (fittings == null)
        {
            return null;
        }
        foreach (Transform child in fittings)
        {
            // The match is by name and a position within 0.01 of the piece, so two fittings of one
            // name at one spot return the first.
            if (child.name == name && (child.localPosition - piece.Piece.Position).sqrMagnitude < 0.0001f)
            {
                return child;
            }
        }
        return null;
    }

    /// <summary>Every top collider on one mast, with how far along the mast each one sits.</summary>
    public static System.Collections.Generic.List<(Collider collider, float along)> Tops(Transform colliders, KwRigPiece mast)
    {
        System.Collections.Generic.List<(Collider, float)> tops = new System.Collections.Generic.List<(Collider, float)>();
        for (int i = 0; colliders != null && i < colliders.childCount; i++)
        {
            Transform child = colliders.GetChild(i);
            Vector3 kit = mast.ToKit(child.localPosition);
            bool owns = child.TryGetComponent<KwMastTopOf>(out KwMastTopOf owner)
                ? owner.Index == mast.Index : new Vector2(kit.x, kit.y).magnitude < 3f && kit.z > 0.5f;
            if (child.name == "top" && owns && child.TryGetComponent<Collider>(out Collider collider))
            {
                tops.Add((collider, mast.Main.Along(kit)));
            }
        }
        return tops;
    }

    /// <summary>A cap's hit box middle, halfway up the main pole.</summary>
    public static Vector3 CapMiddle(KwRigPiece cap)
    {
        return new Vector3(0f, 0f, cap.Main.Length / 2f);
    }

    /// <summary>A cap's hit box size, from its spec and the main pole's length.</summary>
    public static Vector3 CapSize(KwRigPiece cap)
    {
        KwCapSpec spec = cap.Cap.Value;
        return new Vector3(spec.Depth + 0.5f * spec.Length, spec.Width + 0.06f,  cap.Main.Length);
    }

    /// <summary>A spar cut short at one length along it.</summary>
    public static KwRigSpar Stump(KwRigSpar spar, float at)
    {
        // A stump is never shorter than 0.4 or longer than the spar itself.
        float foot = Mathf.Clamp(at, 0.4f, spar.Length);
        return new KwRigSpar(spar.Part, spar.A, spar.At(foot), spar.R0, spar.Radius(foot), 0f, spar.Sides);
    }
}
