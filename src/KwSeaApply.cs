using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// A change written into a blueprint, kept, so it can be shown.
    public readonly struct KwSeaChange
    {
        public KwSeaChange(int index, KwBpPiece old, KwBpPiece now)
        {
            Index = index;
            Old = old;
            New = now;
        }

        public int Index { get; }

        public KwBpPiece Old { get; }

        public KwBpPiece New { get; }

        /// <summary>
        /// Only one of Added, Removed and Changed is true for a change; a change with both sides
        /// null is none of them.
        /// </summary>
        public bool Added => Old == null && New != null;

        public bool Removed => Old != null && New == null;

        public bool Changed => Old != null && New != null;

        /// The piece it is about now, or the one it left.
        public KwBpPiece Either => New ?? Old;
    }

    /// What was written into a blueprint.
    public sealed class KwSeaChanges
    {
        public KwSeaChanges(List<KwSeaChange> all)
        {
            All = all;
        }

        public List<KwSeaChange> All { get; }

        public bool Empty => All.Count == 0;

        /// The ones a kind of part is about, by the old piece or the new one.
        public KwSeaChanges Mine(KwSeaKind kind) => Where(p => kind.Owns(p));

        public KwSeaChanges Where(Func<KwBpPiece, bool> which)
        {
            // A change counts when either side matches, so a swap between kinds shows under both.
            return new KwSeaChanges(All.FindAll(c => (c.Old != null && which(c.Old)) || (c.New != null && which(c.New))));
        }

        public bool Any(Func<KwBpPiece, bool> which)
        {
            return All.Exists(c => (c.Old != null && which(c.Old)) || (c.New != null && which(c.New)));
        }

        /// The indexes that were changed.
        public HashSet<int> Indices()
        {
            return new HashSet<int>(All.ConvertAll(c => c.Index));
        }

        public override string ToString()
        {
            // Example: "+12 Door, -3 Rail" marks an added piece at index 12 and one removed at
            // index 3; "~" is a replaced piece.
            return string.Join(", ", All.ConvertAll(c => (c.Added ? "+" : c.Removed ? "-" : "~") + c.Index + " " + (c.Either?.Prefab ?? "?")));
        }
    }

    /// Making a change to a ship at sea, by cutting a blueprint.
    ///
    /// A change is the blueprint the ship would stand on: copy it, cut the part off, put a new one on. Whether a change may be made is a second question asked of the same edit.
    public static class KwSeaApply
    {
        /// The prefab a missing piece stands in for, so a missing part keeps the index of the one it was.
        public const string Gone = "KW_sea_gone";

        /// Most pieces lost and added at the same time, well more than a person does.
        public const int Most = 64;

        public static bool IsGone(KwBpPiece piece) => piece == null || piece.Prefab == Gone;

        /// <summary>
        /// The tombstone keeps the old place so the list never shrinks and later indexes never
        /// shift.
        /// </summary>
        public static KwBpPiece Tombstone(KwBpPiece removed)
        {
            return new KwBpPiece(Gone, removed.Position, removed.Rotation, new List<KwBpValue>());
        }

        /// What is wrong with an edit, or nothing.
        public static string Why(KwBlueprint blueprint, KwSeaEdit edit, Func<KwBpPiece, bool> owned)
        {
            // Both an empty edit and one above Most parts are refused.
            if (edit.Parts.Count == 0 || edit.Parts.Count > Most) return "Nothing to change";
            var seen = new HashSet<int>();
            foreach (KwSeaPart part in edit.Parts)
            {
                if (part.Index < 0)
                {
                    // A new piece still has to be of a kind the caller owns.
                    if (part.Piece == null || !owned(part.Piece)) return "That cannot be built at sea";
                    continue;
                }
                // Order matters: the bound check comes before the index read, and a repeated index
                // fails like one already gone.
                if (part.Index >= blueprint.Pieces.Count || IsGone(blueprint.Pieces[part.Index]) || !seen.Add(part.Index))
                {
                    return "That part is no longer there";
                }
                // Both the piece being replaced and its replacement must be owned.
                if (!owned(blueprint.Pieces[part.Index]) || (part.Piece != null && !owned(part.Piece)))
                {
                    return "Only railings, doors and windows, ladders and the rig change at sea";
                }
            }
            return null;
        }

        /// The cut itself, onto any blueprint.
        public static KwSeaChanges Apply(KwBlueprint blueprint, KwSeaEdit edit)
        {
            // Apply does no checks itself; Why is expected to have passed the same edit first.
            var changes = new List<KwSeaChange>();
            foreach (KwSeaPart part in edit.Parts)
            {
                if (part.Index < 0)
                {
                    // New pieces go on the end in edit order, so their indexes depend on the count
                    // at that moment.
                    blueprint.Pieces.Add(part.Piece);
                    changes.Add(new KwSeaChange(blueprint.Pieces.Count - 1, null, part.Piece));
                    continue;
                }
                KwBpPiece old = blueprint.Pieces[part.Index];
                // A removal leaves a tombstone rather than a hole.
                blueprint.Pieces[part.Index] = part.Piece ?? Tombstone(old);
                changes.Add(new KwSeaChange(part.Index, old, part.Piece));
            }
            // Sorted by index, so the list no longer follows the edit's order.
            changes.Sort(static (a, b) => a.Index.CompareTo(b.Index));
            return new KwSeaChanges(changes);
        }

        public static KwBlueprint Copy(KwBlueprint blueprint)
        {
            var copy = new KwBlueprint(blueprint.Name);
            // The list is new but the pieces are shared, so Apply on the copy changes no piece of
            // the original.
            copy.Pieces.AddRange(blueprint.Pieces);
            return copy;
        }

        /// The blueprint as one more change would leave it.
        public static KwBlueprint Tried(KwBlueprint blueprint, KwSeaEdit edit)
        {
            KwBlueprint copy = Copy(blueprint);
            Apply(copy, edit);
            return copy;
        }

        /// The same turn the other way round.
        public static Quaternion Back(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        /// The same turn with only its heading left in it.
        public static Quaternion Yaw(Quaternion q)
        {
            Vector3 f = q * Vector3.forward;
            // Half the heading angle, since a quaternion holds half angles. Example: facing +x
            // gives Atan2(1,0)=π/2, a=π/4, a 90° turn about y.
            float a = Mathf.Atan2(f.x, f.z) / 2f;
            return new Quaternion(0f, Mathf.Sin(a), 0f, Mathf.Cos(a));
        }

        /// Where a piece stands on the hull, in the ship's own shape, from the one kit measurement of it.
        public static Vector3 OnShip(KwBpPiece piece, Vector3 kit)
        {
            // The kit point is turned into Unity axes, rotated by the piece and moved to where it
            // stands.
            return piece.Position + piece.Rotation * KwMesh.ToUnity(kit);
        }
    }
}
