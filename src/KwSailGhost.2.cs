/*
 * Adds a child object with a baked mesh under a saved ship's ghost for each cloth its sail masts
 * and bowsprits carry. Dress walks the blueprint's pieces. Mast and Jibs build one cloth mesh per
 * sail or jib, Baked moves that mesh's vertices into the ghost's space, and Cloth parents a
 * renderer for it. Every mesh made is also appended to the caller's list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Dresses a saved ship's ghost with its sails: the sails of each mast and the jibs of each bowsprit.
    /// </summary>
    public static class KwSailGhost
    {
        public static void Dress(GameObject entry, KwBlueprint blueprint, Vector3 anchor, List<Mesh> meshes)
        {
            try
            {
                foreach (KwBpPiece piece in blueprint.Pieces)
                {
                    // Positions are taken relative to the anchor, so the baked meshes sit in the
                    // ghost entry's local space; scale is kept at one.
                    Matrix4x4 at = Matrix4x4.TRS(piece.Position - anchor, piece.Rotation, Vector3.one);
                    if (piece.Prefab == "KW_gen_sail")
                    {
                        Mast(entry, at, KwShipParts.Saved(piece), meshes);
                        KwRigGhost.Mast(entry, at, blueprint, piece, meshes);
                        continue;
                    }
                    if (piece.Prefab == "KW_gen_bowsprit")
                    {
                        Jibs(entry, at, blueprint, piece, meshes);
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure on any piece stops the whole walk, and cloths already added stay on
                // the ghost.
                Log.Warn("Broadside: the sails of the saved ship " + blueprint.Name +
                    " were left out of its ghost: " + exception.Message);
            }
        }

        private static void Mast(GameObject entry, Matrix4x4 at, string saved, List<Mesh> meshes)
        {
            if (!KwMastSpec.TryParse(saved, out KwMastSpec spec))
            {
                return;
            }
            foreach (KwSailLayout layout in KwSailLayout.Of(spec))
            {
                Mesh cloth = KwSailCanvas.Cloth(layout, 1f);
                // The layout's cloth origin is converted to Unity axes and applied before the
                // piece's matrix, so the cloth hangs at its own place on the mast.
                Cloth(entry, Baked(cloth, at * Matrix4x4.Translate(KwMesh.ToUnity(layout.ClothOrigin))),
                    KwSailLooks.Of(layout.Spec), meshes);
            }
        }

        private static void Jibs(GameObject entry, Matrix4x4 at, KwBlueprint blueprint, KwBpPiece piece, List<Mesh> meshes)
        {
            if (!KwBowsprit.TryParse(KwShipParts.Saved(piece), out KwBowsprit bowsprit) || bowsprit.Jibs == 0)
            {
                return;
            }
            KwJibStay stay = KwJibStay.InBlueprint(blueprint, piece);
            if (stay == null)
            {
                return;
            }
            foreach (KwJibCut cut in KwJibPlan.Of(bowsprit, stay))
            {
                Mesh cloth = KwSailCanvas.Cloth(KwJibDress.Layout(cut, bowsprit, stay), 1f);
                Cloth(entry, Baked(cloth, at * KwJibDress.ClothAt(cut)), KwJibDress.Look(cut, bowsprit), meshes);
            }
        }

        private static void Cloth(GameObject entry, Mesh mesh, Material look, List<Mesh> meshes)
        {
            meshes.Add(mesh);
            // The child takes the entry's layer so it renders with the rest of the ghost.
            // Parenting with worldPositionStays false leaves its local transform at identity,
            // which the baked vertices rely on.
            GameObject cloth = new GameObject("sail") { layer = entry.layer };
            cloth.transform.SetParent(entry.transform, false);
            cloth.AddComponent<MeshFilter>().sharedMesh = mesh;
            cloth.AddComponent<MeshRenderer>().sharedMaterial = look;
        }

        /// <summary>
        /// Changes the given mesh in place and returns that same instance.
        /// </summary>
        public static Mesh Baked(Mesh mesh, Matrix4x4 at)
        {
            Vector3[] vertices = mesh.vertices;
            for (int index = 0; index < vertices.Length; index++)
            {
                // MultiplyPoint3x4 applies only the affine part of the matrix. Normals are
                // recomputed from the moved vertices rather than transformed, and bounds are
                // recomputed because the vertices moved.
                vertices[index] = at.MultiplyPoint3x4(vertices[index]);
            }
            mesh.vertices = vertices;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
