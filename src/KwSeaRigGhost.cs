namespace Broadside;

using System.Collections.Generic;
using UnityEngine;
using System;

// The held plan's view, shown through the shared ghost under a key made of the plan's text
// and placement.
public static class KwSeaRigGhost
{
    // A mast's ghost, with its planned cloths when the ship is drawn.
    public static void Mast(KwSeaShip ship, KwBpPiece piece, int index)
    {
        string saved = KwSeaPiece.Text(piece);
        // The index is in the key, so the same text and place at another slot shows a separate
        // ghost.
        string key = "rigmast|" + index + "|" + saved + "|" + Place(piece);
        KwSeaGhost.Show(ship, key, new[] { piece }, false);
        if (KwShipBody.Drawn && KwMastSpec.TryParse(saved, out KwMastSpec mast))
        {
            KwSailPreview.ShowOn(ship.Visual, key, piece.Position, piece.Rotation, () => Cloths(ship, piece, index, mast));
        }
    }

    public static void Sprit(KwSeaShip ship, KwBpPiece piece, KwBowsprit spec, KwJibStay stay)
    {
        string key = "rigsprit|" + KwSeaPiece.Text(piece) + "|" + (stay != null ? stay.Key : "") + "|" + Place(piece);
        KwSeaGhost.Show(ship, key, new[] { piece }, false);
        if (KwShipBody.Drawn)
        {
            KwSailPreview.ShowOn(ship.Visual, key, piece.Position, piece.Rotation, () => KwBowspritTool.Jibs(spec, stay));
        }
    }

    public static void Cap(KwSeaShip ship, KwBpPiece piece, bool solid)
    {
        // The tier id is part of the key, so changing only the tier still refreshes the ghost.
        KwSeaGhost.Show(ship, "rigcap|" + KwSeaPiece.Text(piece) + "|" + KwBiomeTiers.Of(piece.Data).Id + "|" + Place(piece), new[] { piece }, solid);
    }

    public static void Clear()
    {
        KwSeaGhost.Clear();
        KwSailPreview.Hide();
    }

    // Nothing to let go of here.
    public static void Unhover()
    {
    }

    private static string Place(KwBpPiece piece)
    {
        // Rounding to 3 and 4 decimals stops tiny float differences from rebuilding the ghost.
        return piece.Position.ToString("F3") + piece.Rotation.ToString("F4");
    }

    // The planned mast's cloths, and the rig around it with the planned piece in its place.
    private static List<(Mesh, Material, Matrix4x4)> Cloths(KwSeaShip ship, KwBpPiece piece, int index, KwMastSpec mast)
    {
        List<KwSailLayout> layouts = KwSailLayout.Of(mast);
        List<(Mesh, Material, Matrix4x4)> drawn = layouts.ConvertAll(s => (KwSailCanvas.Cloth(s, 1f), KwSailLooks.Of(s.Spec), Matrix4x4.Translate(KwMesh.ToUnity(s.ClothOrigin))));
        List<KwBpPiece> widened = new(ship.Blueprint.Pieces);
        // An index outside the blueprint means a new piece, which is appended.
        if (index >= 0 && index < widened.Count) { widened[index] = piece; } else { widened.Add(piece); }
        foreach ((Mesh mesh, Material material) in KwRigGhost.Meshes(new KwRigPlan(new KwRigShip(widened, piece), layouts), layouts))
        {
            drawn.Add((mesh, material, Matrix4x4.identity));
        }

        return drawn;
    }
}
