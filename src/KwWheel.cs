/*
 * Defines the captain's wheel piece and builds its prefab. All yields its one definition, whose
 * Setup adds a child named WheelName with the spoked wheel mesh and a box collider, an empty child
 * named AttachName where the helmsman stands, and the KwWheelHelm behaviour. KwWheelHelm.Init
 * finds both children by these names and disables itself when either is missing, so the names here
 * and there must stay in step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>The captain's wheel piece: its definition and the prefab's wheel and attach point.</summary>
    public static class KwWheel
    {
        /// <summary>
        /// Is compares against this exact string, so a prefab name with a suffix or in other case
        /// does not count as the wheel.
        /// </summary>
        public const string Prefab = "KW_helm";
        public const string WheelName = "wheel";
        public const string AttachName = "attach";
        public const float AxleZ = 1.1f;
        /// <summary>Degrees the wheel turns at full helm.</summary>
        public const float Turn = 280f;

        /// <summary>
        /// Hub places the wheel's child and Stand the attach point; both pass through
        /// KwMesh.ToUnity first, so they are in the mesh builder's axes rather than Unity's.
        /// </summary>
        public static readonly Vector3 Hub = new Vector3(-0.36f, 0f, 1.1f);
        public static readonly Vector3 Stand = new Vector3(-0.95f, 0f, 0f);

        public static bool Is(string prefab)
        {
            return prefab == Prefab;
        }

        public static IEnumerable<KwDef> All()
        {
            yield return new KwDef(Prefab, "Captain's wheel", "fitting")
            {
                Shape = KwWheelShapes.Stand,
                Wood = true,
                Setup = Setup,
            };
        }

        private static void Setup(GameObject prefab)
        {
            Transform wheel = Part(prefab.transform, WheelName, KwMesh.ToUnity(Hub), KwWheelShapes.Wheel, KwPrefabs.Planks);
            // Twice KwWheelShapes.Handle (2 × 0.72 = 1.44), so the collider's square reaches the
            // handle tips; 0.12 is its thickness.
            float span = 1.44f;
            wheel.gameObject.AddComponent<BoxCollider>().size = new Vector3(span, span, 0.12f);
            Transform attach = new GameObject(AttachName) { layer = prefab.layer }.transform;
            attach.SetParent(prefab.transform, false);
            attach.localPosition = KwMesh.ToUnity(Stand);
            prefab.AddComponent<KwWheelHelm>();
            prefab.GetComponent<Piece>().m_description = "Place on a deck or a cabin's roof, facing the bow. It steers the ship's rudder through a steering gear under the deck (a shaft with gears to a quadrant on the rudder's stock; up the cabin's back wall and under its roof to a wheel on the roof) in place of a deck tiller. E takes the helm; A and D turn the wheel.";
        }

        private static Transform Part(Transform parent, string name, Vector3 at, Action<MeshBuilder> shape, Material material)
        {
            GameObject part = new GameObject(name) { layer = parent.gameObject.layer };
            part.transform.SetParent(parent, false);
            part.transform.localPosition = at;
            MeshBuilder builder = new MeshBuilder(Vector3.zero);
            shape(builder);
            part.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh("KW_helm_" + name);
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            // Falls back to Planks when no material is given; if Planks is null too, the renderer
            // keeps its default material.
            Material look = material != null ? material : KwPrefabs.Planks;
            if (look != null)
                renderer.sharedMaterial = look;
            return part.transform;
        }
    }
}
