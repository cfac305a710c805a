using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The post caps: carved fittings set on top of a stem or stern post,
    // sized to that post and made of the wood its keel is.
    public static class KwCaps
    {
        // One def for each style that is sold as a piece of its own.
        public static IEnumerable<KwDef> All()
        {
            // Only the styles named in Hammered get a piece of their own; the other heads are
            // reached through the Post cap tool's marker alone.
            foreach (string name in Hammered) yield return Def(Find(name));
        }

        public const string Prefix = "KW_cap_";

        // Half the foot's footprint at its base.
        public const float FootHalfX = 0.16f;
        public const float FootHalfY = 0.21f;

        /// <summary>
        /// The order matters: the tool stores a style as an index into this array, and Styles[0] is
        /// the fallback for any unknown style id.
        /// </summary>
        public static readonly KwCapStyle[] Styles =
        {
            Head("dragon", "Dragon head"),
            Head("serpent", "Serpent head"),
            Head("wolf", "Wolf head"),
            Head("raven", "Raven head"),
            Head("horse", "Horse head"),
            new KwCapStyle("scroll", "Scroll", KwCapCurls.Scroll, 0.08f, stem: true),
            new KwCapStyle("tail", "Tail curl", KwCapCurls.Tail, 0.12f, stem: true),
            new KwCapStyle("finial", "Finial", KwCapSmall.Finial, KwCapSmall.FinialFoot),
            new KwCapStyle("plain", "Plain", KwCapSmall.Plain, KwCapSmall.Board, flat: true),
        };

        // The styles sold as pieces of their own.
        static readonly string[] Hammered = { "scroll", "dragon", "tail", "finial", "plain" };

        static KwCapStyle Head(string id, string name)
        {
            // Every head uses the scroll's shape and foot as its mesh; the head's own model name
            // is carried on separately.
            return new KwCapStyle(id, name, KwCapCurls.Scroll, 0.08f, stem: true, head: "kw_head_" + id);
        }

        public static KwCapStyle Find(string id)
        {
            // Returns null for an unknown id; callers fall back to Styles[0].
            return Array.Find(Styles, s => s.Id == id);
        }

        public static int IndexOf(string id)
        {
            return Array.FindIndex(Styles, s => s.Id == id);
        }

        /// <summary>
        /// True for the tool-made cap and for every per-style piece, so either counts when looking
        /// for a cap already on a post.
        /// </summary>
        public static bool Is(string prefab) => prefab == KwCapSpec.Made || prefab.StartsWith(Prefix, StringComparison.Ordinal);

        // The block a cap stands on: the fixed base footprint, rising to a top
        // of the given half sizes at `height`.
        public static void Foot(KwCapPen pen, float height, float topX, float topY)
        {
            // Eight corners, base ring first then top ring, both in the same winding; the base is
            // the fixed footprint whatever the top.
            pen.Hexa(new[]
            {
                new Vector3(-FootHalfX, -FootHalfY, 0), new Vector3(FootHalfX, -FootHalfY, 0),
                new Vector3(FootHalfX, FootHalfY, 0), new Vector3(-FootHalfX, FootHalfY, 0),
                new Vector3(-topX, -topY, height), new Vector3(topX, -topY, height), new Vector3(topX, topY, height), new Vector3(-topX, topY, height),
            });
        }

        public static void Draw(MeshBuilder b, KwCapSpec spec)
        {
            KwCapStyle style = Find(spec.Style) ?? Styles[0];
            // Stem styles keep the form at unit length and stretch in the pen instead, so the
            // length bends with the lean rather than scaling the whole form.
            KwCapForm form = new KwCapForm(spec.Width, spec.Depth, style.Stem ? 1 : spec.Length, style.Foot, style.Flat);
            // Facing inboard is half a turn about the vertical axis, applied after the form's own
            // mapping.
            Func<Vector3, Vector3> orient = spec.Inboard ? (p) => Turned(form.Map(p)) : form.Map;
            // Lean reaches the pen only for styles that lean; the rest always get zero.
            style.Shape(new KwCapPen(b, orient, style.Stem ? spec.Length : 1f, style.Leans ? spec.Lean : 0f));

            // Carving UVs over the whole cap.
            b.MapUv(KwKeelUv.Carving);
        }

        static Vector3 Turned(Vector3 p)
        {
            return new Vector3(-p.x, -p.y, p.z);
        }

        static KwDef Def(KwCapStyle style)
        {
            Action<MeshBuilder> shape = b =>
            {
                // The per-style piece is drawn unmapped at unit length with no lean.
                style.Shape(new KwCapPen(b, null, 1f, 0f));
                b.MapUv(KwKeelUv.Carving);
            };
            KwDef def = new KwDef(Prefix + style.Id, "Post cap, " + style.Name.ToLowerInvariant(), "fitting")
            {
                Shape = shape,
                Wood = true,
                Setup = Describe,
            };

            if (style.Head != null)
            {
                // Head pieces build their model at the same 0.4 by 0.3 default size the tool's
                // placeholder uses.
                def.Model = (scene, piece) => KwCapHeads.Model(piece, new KwCapSpec(style.Id, 0.4f, 0.3f, 1f));
            }

            // The single snap sits at the foot's origin, where it meets the post top.
            def.Snaps.Add(("Cap foot", Vector3.zero));
            return def;
        }

        static void Describe(GameObject prefab)
        {
            prefab.GetComponent<Piece>().m_description = "A carved cap for a stem or stern post, carved from what its keel is made of. The Post cap tool changes it.";
            prefab.AddComponent<KwTierCap>();
        }
    }

    // One carving: its shape, the foot it stands on, and whether it runs the
    // post's length (and so leans).
    public sealed class KwCapStyle
    {
        public KwCapStyle(string id, string name, Action<KwCapPen> shape, float foot, bool flat = false, bool stem = false, string head = null)
        {
            Id = id;
            Name = name;
            Shape = shape;
            Foot = foot;
            Flat = flat;
            Stem = stem;
            Head = head;
        }

        public string Id { get; }
        public string Name { get; }
        public Action<KwCapPen> Shape { get; }

        public float Foot { get; }
        public bool Flat { get; }

        // The head's own model name, when it has a model of its own.
        public string Head { get; }

        public bool Stem { get; }
        public bool Leans { get { return Stem; } }
    }
}
