using System;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A dock material: everything the hull, the rails and the piece need that changes from
    /// one material to the next.
    /// </summary>
    public sealed class KwPierKind
    {
        // All in metres.
        public float Board { get; set; } = 0.25f;                 // plank width
        public float Gap { get; set; } = 0.012f;                  // gap between planks
        public float Thick { get; set; } = 0.06f;                 // plank face height
        public float BoardRun { get; set; } = 3f;                 // longest plank before a joint
        public Vector2 Joist { get; set; } = new Vector2(0.1f, 0.18f); // bearer width, depth
        public Vector2 Cap { get; set; } = new Vector2(0.16f, 0.18f);  // timber the pile heads land on
        public Vector2 Curb { get; set; } = new Vector2(0.12f, 0.1f);  // kerb width, height
        public float Post { get; set; } = 0.2f;                   // pile diameter
        /// <summary>How far below the deck top the cap's underside lies.</summary>
        public float CapFoot
        {
            // Negative, because it lies below the deck top. Wood gives -0.24 - 0.18 = -0.42, core
            // wood -0.52, and fine wood -0.37.
            get { return JoistFoot - Cap.y; }
        }

        public KwPierKind(string id, string label, string item, float health, bool round)
        {
            Id = id;
            Label = label;
            Item = item;
            Health = health;
            Round = round;
        }

        /// <summary>The kind's id: `wood`, `corewood`, `finewood`.</summary>
        public string Id { get; }
        public string Label { get; }
        public string Item { get; }
        public float Health { get; }
        public bool Round { get; }

        // Round logs wear like hardwood.
        public WearNTear.MaterialType Wear
        {
            get { return Round ? WearNTear.MaterialType.HardWood : WearNTear.MaterialType.Wood; }
        }
        public string Prefab
        {
            // OfPrefab matches against this name, so a changed prefix must match the built
            // prefabs.
            get { return "BS_pier_" + Id; }
        }

        // -- everything below is derived from the plain metres above.
        /// <summary>How far below the deck top the bearers' underside lies.</summary>
        public float JoistFoot => -Thick - Joist.y;

        /// <summary>Half a pile's diameter plus a small margin.</summary>
        public float PostIn => Post * 0.5f + 0.02f;
    }

    public static class KwPierKinds
    {
        /// <summary>
        /// Item must name a game item prefab; otherwise Requirements gives an empty recipe.
        /// </summary>
        public static readonly KwPierKind Wood = new KwPierKind("wood", "Wood", "Wood", 1000f, false);
        /// <summary>
        /// The initializer overrides the defaults after the constructor runs.
        /// </summary>
        public static readonly KwPierKind CoreWood = new KwPierKind("corewood", "Core wood", "RoundLog", 1500f, true)
        {
            Board = 0.3f, Gap = 0.015f, Thick = 0.08f, BoardRun = 2f,
            Joist = new Vector2(0.2f, 0.2f), Cap = new Vector2(0.24f, 0.24f), Curb = new Vector2(0.16f, 0.16f),
            Post = 0.3f,
        };
        public static readonly KwPierKind FineWood = new KwPierKind("finewood", "Fine wood", "FineWood", 1200f, false)
        {
            Board = 0.18f, Gap = 0.006f, Thick = 0.05f, BoardRun = 2f,
            Joist = new Vector2(0.1f, 0.16f), Cap = new Vector2(0.14f, 0.16f), Curb = new Vector2(0.1f, 0.09f),
            Post = 0.2f,
        };

        public static readonly KwPierKind[] All = { Wood, CoreWood, FineWood };

        /// <summary>A kind by its id; anything else reads as wood.</summary>
        public static KwPierKind Of(string id)
        {
            // Null or unknown ids fall back to wood.
            return Array.Find(All, k => k.Id == id) ?? Wood;
        }

        public static KwPierKind OfPrefab(string prefab)
        {
            // Unlike Of, this gives null when nothing matches.
            return Array.Find(All, k => k.Prefab == prefab);
        }

        /// <summary>The kind a number of steps along the list, wrapping either way.</summary>
        public static KwPierKind Step(KwPierKind kind, int steps)
        {
            int at = Array.IndexOf(All, kind) + steps;
            // The double modulo keeps negative steps in range. From wood, -1 gives (-1 % 3 + 3) %
            // 3 = 2, which is fine wood.
            return All[((at % All.Length) + All.Length) % All.Length];
        }
    }
}
