using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// One part of a ship's blueprint, changed by index. A negative index is a new piece.
    public sealed class KwSeaPart
    {
        public KwSeaPart(int index, KwBpPiece piece)
        {
            Index = index;
            Piece = piece;
        }

        public int Index { get; }

        /// The new piece, or nothing where the old one is taken away.
        public KwBpPiece Piece { get; }

        public static KwSeaPart Add(KwBpPiece piece) => new KwSeaPart(-1, piece);

        public static KwSeaPart Change(int index, KwBpPiece piece) => new KwSeaPart(index, piece);

        public static KwSeaPart Remove(int index) => new KwSeaPart(index, null);
    }

    /// Making, comparing and sending the pieces of a change.
    public static class KwSeaPiece
    {
        static readonly int SpanHash = "kw_span".GetStableHashCode();

        /// A piece that is written onto a ship's wall.
        public static KwBpPiece Make(string prefab, Vector3 at, Quaternion turn, string text, KwBiomeTier tier)
        {
            var data = new List<KwBpValue> { new KwBpValue(SpanHash, text) };
            if (tier != null) data.Add(new KwBpValue(KwBiomeTiers.Hash, tier.Id));
            return new KwBpPiece(prefab, at, turn, data);
        }

        /// The piece with a new text, its other values kept.
        public static KwBpPiece With(KwBpPiece old, string text, KwBiomeTier tier)
        {
            return Placed(old, old.Position, old.Rotation, text, tier);
        }

        /// The piece with a new text and biome, and where it stands on the hull now.
        public static KwBpPiece Placed(KwBpPiece old, Vector3 at, Quaternion turn, string text, KwBiomeTier tier)
        {
            // The span text is always replaced; the biome tier is kept unless a new one is given.
            var data = old.Data.FindAll(v => v.Hash != SpanHash && (tier == null || v.Hash != KwBiomeTiers.Hash));
            // The text goes first, as Make puts it.
            data.Insert(0, new KwBpValue(SpanHash, text));
            if (tier != null) data.Add(new KwBpValue(KwBiomeTiers.Hash, tier.Id));
            return new KwBpPiece(old.Prefab, at, turn, data);
        }

        public static string Text(KwBpPiece piece) => KwBpData.Text(piece.Data, SpanHash) ?? "";

        public static bool Tiered(KwBpPiece piece) => KwBpData.Text(piece.Data, KwBiomeTiers.Hash) != null;

        public static bool Same(KwBpPiece a, KwBpPiece b)
        {
            // Position within 1 mm (squared 0.000001) and angle within 0.01°, so float drift
            // counts as the same.
            if (a.Prefab != b.Prefab || (a.Position - b.Position).sqrMagnitude > 0.000001f
                || Quaternion.Angle(a.Rotation, b.Rotation) > 0.01f || a.Data.Count != b.Data.Count)
            {
                return false;
            }
            foreach (KwBpValue value in a.Data)
            {
                // Values are matched by hash in any order; a repeated hash could match the same
                // entry twice.
                if (!b.Data.Exists(v => v.Hash == value.Hash && Equals(v.Value, value.Value))) return false;
            }
            return true;
        }

        /// A part's prefab name, where it stands, and its data, as an RPC carries it.
        public static void Write(ZPackage pkg, KwBpPiece piece)
        {
            pkg.Write(piece.Prefab);
            pkg.Write(piece.Position);
            pkg.Write(piece.Rotation);
            pkg.Write(piece.Data.Count);
            foreach (KwBpValue value in piece.Data)
            {
                pkg.Write(value.Hash);
                // Kinds: 0 string, 1 int, 2 anything else, written as a float, or 0 when it isn't
                // a float.
                int kind = value.Value is string ? 0 : value.Value is int ? 1 : 2;
                pkg.Write(kind);
                if (kind == 0) pkg.Write((string)value.Value);
                else if (kind == 1) pkg.Write((int)value.Value);
                else pkg.Write(value.Value is float f ? f : 0f);
            }
        }

        public static KwBpPiece Read(ZPackage pkg)
        {
            string prefab = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            Quaternion turn = pkg.ReadQuaternion();
            int count = pkg.ReadInt();
            var data = new List<KwBpValue>();
            // Data is read up to 64 values; more leaves the package misaligned for what follows.
            for (int i = 0; i < count && i < 64; i++)
            {
                int hash = pkg.ReadInt();
                int kind = pkg.ReadInt();
                object value = kind == 0 ? (object)pkg.ReadString() : kind == 1 ? (object)pkg.ReadInt() : (object)pkg.ReadSingle();
                data.Add(new KwBpValue(hash, value));
            }
            return new KwBpPiece(prefab, at, turn, data);
        }
    }

    /// What changed at sea: one revision of a ship's blueprint, against another, by index.
    ///
    /// Nothing in it is trusted by the server.
    public sealed class KwSeaEdit
    {
        public KwSeaEdit(string kind, int revision, string done, List<KwSeaPart> parts)
        {
            Kind = kind;
            Revision = revision;
            Done = done;
            Parts = parts;
        }

        /// The kind of part the change is about.
        public string Kind { get; }

        /// The revision of the blueprint the changes are against, so a second edit does not take the first one's place.
        public int Revision { get; }

        /// The change's own word, for what the player is told has been done.
        public string Done { get; }

        public List<KwSeaPart> Parts { get; }

        public ZPackage Write()
        {
            var pkg = new ZPackage();
            // Format number; Read rejects any other value.
            pkg.Write(1);
            pkg.Write(Kind ?? "");
            pkg.Write(Revision);
            pkg.Write(Done ?? "");
            pkg.Write(Parts.Count);
            foreach (KwSeaPart part in Parts)
            {
                pkg.Write(part.Index);
                // A flag before each piece, so a removal has no piece bytes.
                pkg.Write(part.Piece != null);
                if (part.Piece != null) KwSeaPiece.Write(pkg, part.Piece);
            }
            return pkg;
        }

        /// None where the bytes were not what this build sends.
        public static KwSeaEdit Read(ZPackage pkg)
        {
            try
            {
                // Any read failure or other format gives null rather than a partial edit.
                if (pkg.ReadInt() != 1) return null;
                string kind = pkg.ReadString();
                int revision = pkg.ReadInt();
                string done = pkg.ReadString();
                int count = pkg.ReadInt();
                var parts = new List<KwSeaPart>();
                for (int i = 0; i < count && i < 256; i++)
                {
                    int index = pkg.ReadInt();
                    parts.Add(new KwSeaPart(index, pkg.ReadBool() ? KwSeaPiece.Read(pkg) : null));
                }
                // A count over 256 gives null, because fewer parts were read than claimed.
                return parts.Count == count ? new KwSeaEdit(kind, revision, done, parts) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
