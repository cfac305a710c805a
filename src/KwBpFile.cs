/*
 * Writes blueprints as JSON text and reads them back. Write builds the text by hand: the name, the
 * format number, a note on the frame, then one row per piece, with every float written in the
 * invariant culture. Read hands the text to KwBpJson.Parse, which yields dictionaries, lists and
 * doubles, and builds the pieces through Exact. It then removes pieces whose prefab the running
 * game lacks, and passes what is left to KwBpBow.Fix. Any structural problem throws a
 * FormatException with a short reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Broadside
{
    /// The blueprint file: JSON through the mod's own reader. Format 1: a flat list
    /// of pieces, each with its prefab name, its position in metres and orientation
    /// as a quaternion (x, y, z, w) in the blueprint's frame, and its data by key
    /// name.
    public static class KwBpFile
    {
        public const int Format = 1;

        /// <summary>
        /// Written for people reading the file; Exact reads only "pieces", so the name, format and
        /// frame are never read back.
        /// </summary>
        const string FrameNote = "Unity axes of the dock's aft section: x right, y up, z forward; "
            + "metres from its origin on the ground at its aft end";

        public static string Write(KwBlueprint blueprint)
        {
            StringBuilder s = new StringBuilder("{\n  \"name\": ").Append(KwBpJson.Quote(blueprint.Name));
            s.Append(",\n  \"format\": ").Append(Format).Append(",\n  \"frame\": ").Append(KwBpJson.Quote(FrameNote));
            s.Append(",\n  \"pieces\": [");
            // Rows after the first are preceded by a comma, so there is never a trailing comma; an
            // empty list gives an empty array.
            for (int i = 0; i < blueprint.Pieces.Count; i++)
                s.Append(i == 0 ? "\n    " : ",\n    ").Append(Row(blueprint.Pieces[i]));
            return s.Append("\n  ]\n}\n").ToString();
        }

        public static KwBlueprint Read(string name, string text)
        {
            // Order matters: unknown prefabs are removed before KwBpBow.Fix sees the pieces.
            KwBlueprint blueprint = Exact(name, text);
            LeaveOutUnknown(blueprint);
            KwBpBow.Fix(blueprint);
            return blueprint;
        }

        /// Every piece, unaltered: the file as saved.
        public static KwBlueprint Exact(string name, string text)
        {
            Dictionary<string, object> root = KwBpJson.Parse(text) as Dictionary<string, object>;
            if (root == null) throw new FormatException("the file is not a JSON object");
            List<object> pieces = Get(root, "pieces") as List<object>;
            if (pieces == null) throw new FormatException("it has no \"pieces\" list");
            KwBlueprint blueprint = new KwBlueprint(name);
            // A row that is not an object makes the cast null, and the ?? turns that into a throw.
            foreach (object row in pieces)
                blueprint.Pieces.Add(Piece(row as Dictionary<string, object>
                    ?? throw new FormatException("a piece is not an object")));
            return blueprint;
        }

        /// Left out: pieces of prefabs the game has none of. Each warning is logged
        /// once, with how many of which.
        static readonly HashSet<string> Told = new HashSet<string>();

        /// <summary>
        /// Told holds the whole warning text, so the same warning for the same blueprint is logged
        /// only once, while a different count or set of prefabs logs again.
        /// </summary>
        static void LeaveOutUnknown(KwBlueprint blueprint)
        {
            // Unknown returns an empty result while ZNetScene has no instance, so nothing is
            // removed before the scene exists.
            SortedDictionary<string, int> unknown = Unknown(blueprint);
            if (unknown.Count == 0) return;
            int removed = blueprint.Pieces.RemoveAll(p => unknown.ContainsKey(p.Prefab));
            List<string> named = new List<string>();
            // Names come out in ordinal order with their counts: {"a": 3, "b": 1} gives "a x3, b".
            foreach (KeyValuePair<string, int> one in unknown)
                named.Add(one.Value > 1 ? one.Key + " x" + one.Value : one.Key);
            string warning = "Broadside blueprint " + blueprint.Name + ": left out "
                + removed + " piece" + (removed == 1 ? "" : "s")
                + " the game has no prefab for: " + string.Join(", ", named);
            if (Told.Add(warning)) Log.Warn(warning);
        }

        static SortedDictionary<string, int> Unknown(KwBlueprint blueprint)
        {
            SortedDictionary<string, int> unknown = new SortedDictionary<string, int>(StringComparer.Ordinal);
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return unknown;
            foreach (KwBpPiece piece in blueprint.Pieces)
                if (scene.GetPrefab(piece.Prefab) == null)
                {
                    int count;
                    // Counts each occurrence, so "removed" equals the sum of all the counts.
                    unknown[piece.Prefab] = unknown.TryGetValue(piece.Prefab, out count) ? count + 1 : 1;
                }
            return unknown;
        }

        static string Row(KwBpPiece piece)
        {
            Vector3 position = piece.Position;
            Quaternion orientation = piece.Rotation;
            StringBuilder s = new StringBuilder("{ \"prefab\": ").Append(KwBpJson.Quote(piece.Prefab));
            // Positions keep four decimals and rotations six, and trailing zeros are dropped by N.
            s.Append(", \"pos\": [").Append(N(position.x, 4)).Append(", ")
                .Append(N(position.y, 4)).Append(", ").Append(N(position.z, 4)).Append(']');
            s.Append(", \"rot\": [").Append(N(orientation.x, 6)).Append(", ").Append(N(orientation.y, 6))
                .Append(", ").Append(N(orientation.z, 6)).Append(", ").Append(N(orientation.w, 6)).Append(']');
            // The data is split by runtime type into "s", "i" and "f" sections; a value of any
            // other type is not written.
            Section(s, piece.Data, "s", v => v is string t ? KwBpJson.Quote(t) : null);
            Section(s, piece.Data, "i", v => v is int n ? n.ToString(CultureInfo.InvariantCulture) : null);
            // The "R" format writes a float that parses back to the same value.
            Section(s, piece.Data, "f", v => v is float n ? n.ToString("R", CultureInfo.InvariantCulture) : null);
            return s.Append(" }").ToString();
        }

        static void Section(StringBuilder s, List<KwBpValue> data, string kind, Func<object, string> format)
        {
            List<string> items = new List<string>();
            foreach (KwBpValue value in data)
            {
                string literal = format(value.Value);
                // Keys are written by name and read back through KwBpData.KeyHash.
                if (literal != null) items.Add(KwBpJson.Quote(KwBpData.KeyName(value.Hash)) + ": " + literal);
            }
            // A section with no items is left out entirely.
            if (items.Count > 0) s.Append(", \"").Append(kind).Append("\": { ").Append(string.Join(", ", items)).Append(" }");
        }

        /// <summary>
        /// The format "0.####" rounds and drops trailing zeros: 1.5 gives "1.5", and 3 gives "3".
        /// </summary>
        static string N(float value, int decimals) =>
            value.ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);

        static KwBpPiece Piece(Dictionary<string, object> row)
        {
            string prefab = Get(row, "prefab") as string;
            if (prefab == null) throw new FormatException("a piece has no \"prefab\"");
            List<float> position = Numbers(row, "pos", 3);
            List<float> orientation = Numbers(row, "rot", 4);
            List<KwBpValue> data = new List<KwBpValue>();
            Values(row, "s", data, v => v as string);
            // JSON numbers arrive as doubles. Math.Round rounds halves to even, so 2.5 is stored
            // as 2.
            Values(row, "i", data, v => v is double d ? (object)(int)Math.Round(d) : null);
            Values(row, "f", data, v => v is double d ? (object)(float)d : null);
            // Normalizing restores unit length after six-decimal rounding or hand editing.
            Quaternion rot = Quaternion.Normalize(new Quaternion(
                orientation[0], orientation[1], orientation[2], orientation[3]));
            return new KwBpPiece(prefab, new Vector3(position[0], position[1], position[2]), rot, data);
        }

        static List<float> Numbers(Dictionary<string, object> row, string key, int count)
        {
            List<float> result = new List<float>();
            // Non-numbers are skipped and then fail the count check: [1, "x", 2] for "pos" throws.
            if (Get(row, key) is List<object> list) foreach (object v in list) if (v is double d) result.Add((float)d);
            if (result.Count != count)
                throw new FormatException("a piece's \"" + key + "\" is not " + count + " numbers");
            return result;
        }

        static void Values(Dictionary<string, object> row, string kind, List<KwBpValue> data, Func<object, object> convert)
        {
            // A missing section, or one that is not an object, adds nothing.
            if (!(Get(row, kind) is Dictionary<string, object> items)) return;
            foreach (KeyValuePair<string, object> one in items)
            {
                object v = convert(one.Value);
                // Entries whose value the converter rejects, such as a string under "i", are
                // dropped.
                if (v != null) data.Add(new KwBpValue(KwBpData.KeyHash(one.Key), v));
            }
        }

        /// <summary>
        /// Returns null for a missing key, and callers treat that the same as a wrong type.
        /// </summary>
        static object Get(Dictionary<string, object> map, string key) =>
            map.TryGetValue(key, out object value) ? value : null;
    }
}
