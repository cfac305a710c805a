/*
 * Turns a mast's rope plan into meshes for two uses. For a saved ship's ghost, each mesh is baked
 * with the piece's matrix and hung under the entry on its own child object. For the build preview,
 * meshes go back to the caller with an identity transform. Both paths build their meshes through
 * Meshes. Any exception on either path leaves the ropes out and logs a warning, so the rest of the
 * ghost or preview is still drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// A saved ship's ghost, rigging and all, and the mast's ropes in its build
// preview.
namespace Broadside
{
    public static class KwRigGhost
    {
        public static void Mast(
            GameObject entry,
            Matrix4x4 at,
            KwBlueprint blueprint,
            KwBpPiece piece,
            List<Mesh> meshes
        )
        {
            try
            {
                // A piece whose saved data does not parse as a mast gets no ropes and no warning.
                if (!KwMastSpec.TryParse(KwShipParts.Saved(piece), out KwMastSpec mast))
                {
                    return;
                }

                List<KwSailLayout> sails = KwSailLayout.Of(mast);
                // The rigging ship is read from every blueprint piece, with this mast piece as its
                // origin, so ties land on the saved hull around it.
                var rigging = new KwRigPlan(
                    new KwRigShip(blueprint.Pieces, piece),
                    sails
                );
                foreach ((Mesh mesh, Material look) in Meshes(rigging, sails))
                {
                    Part(entry, KwSailGhost.Baked(mesh, at), look, meshes);
                }
            }
            catch (Exception exception)
            {
                Log.Warn(
                    "Broadside: a mast's ropes were left out of the saved ship "
                        + blueprint.Name
                        + "'s ghost: "
                        + exception.Message
                );
            }
        }

        // The same shapes the finished mast is given, for the preview: the
        // ship is only looked at while its body is drawn.
        public static List<(Mesh Mesh, Material Look, Matrix4x4 Transform)> Preview(
            List<(Mesh Mesh, Material Look, Matrix4x4 Transform)> cloths,
            KwMastSpec mast,
            Vector3 at,
            Quaternion turn
        )
        {
            try
            {
                List<KwSailLayout> sails = KwSailLayout.Of(mast);
                // Without a drawn body the plan has no ship, so every tie comes back null and each
                // side or deck rope sags to its loose point instead.
                KwRigShip body = KwShipBody.Drawn ? KwRigSource.Dock(at, turn) : null;
                foreach ((Mesh mesh, Material look) in Meshes(new KwRigPlan(body, sails), sails))
                {
                    cloths.Add((mesh, look, Matrix4x4.identity));
                }
            }
            catch (Exception exception)
            {
                Log.Warn("Broadside: the mast's ropes were left out of its preview: " + exception.Message);
            }

            return cloths;
        }

        // One mesh for all the ropes, plus the meshes of their ties.
        public static List<(Mesh Mesh, Material Look)> Meshes(
            KwRigPlan plan,
            List<KwSailLayout> sails
        )
        {
            // A single builder takes every rope's tube, so all ropes share one mesh and one
            // material.
            MeshBuilder ropes = new MeshBuilder(Vector3.zero);
            foreach (KwRigRope rope in KwRigRopes.All(plan, sails))
            {
                KwTieShapes.Tube(ropes, rope.Points, rope.Width);
            }

            // The plan makes its ties lazily as KwRigRopes.All asks for them, so the tie list is
            // complete only after the loop above has run.
            List<(Mesh Mesh, Material Look)> meshes = KwTieLook.Meshes(plan.Ties);
            meshes.Add((ropes.ToMesh("kw_ropes"), KwSailCloth.Rope));
            return meshes;
        }

        private static void Part(GameObject entry, Mesh mesh, Material look, List<Mesh> meshes)
        {
            // Each mesh goes into the caller's list as well as onto its renderer.
            meshes.Add(mesh);
            // The child keeps the entry's layer and is parented without keeping its world
            // position, so it sits at the entry's origin; the mesh already carries the piece
            // matrix.
            var part = new GameObject("rigging") { layer = entry.layer };
            part.transform.SetParent(entry.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var shown = part.AddComponent<MeshRenderer>();
            shown.sharedMaterial = look;
        }
    }
}
