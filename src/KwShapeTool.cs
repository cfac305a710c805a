/*
 * Runs the keel and rib forms. A click finds a site and the piece aimed at, and Open keeps them in
 * static fields with the tool name, then opens a form. Each edit runs Changed, which rebuilds the
 * saved part text and redraws the preview. Done runs Changed once more with the final values, then
 * builds one part at the site, or, for more than one rib, spawns a rib at each spot KwRibRow gives
 * along the keel. Open must run before Changed, Preview or Done. lastKeel, lastShape and lastFrame
 * outlive the form and become the next form's starting values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Shaping by hand: keels, and the ribs that set their shape. A keel goes where you look (on the dock,
    // or at a keel to join); a rib goes on a keel, as many as you like spread along it. Preview while you
    // pick the shape, then build.
    public static class KwShapeTool
    {
        public const string Keel = "keel";
        public const string Rib = "rib";

        /// <summary>
        /// The index picked from this list is clamped to KwRibs.Families and used as an index into
        /// it, so both lists are read in the same order.
        /// </summary>
        internal static readonly string[] Shapes =
            { "Viking", "Round", "Rounded", "Galleon", "Flat (barge)", "Deep V", "Wineglass" };

        // What the next rib takes from the last.
        public static string LastShape => KwRibs.Families[lastShape];
        public static KwFrame LastFrame => lastFrame;

        /// <summary>
        /// The picked curve index is cast straight to KwKeelCurve by position. JoinCurves leaves
        /// out the flat stern, so a joining keel cannot choose one.
        /// </summary>
        internal static readonly string[] Curves = { "Quick", "Oval", "Flat stern" };
        internal static readonly string[] JoinCurves = { "Quick", "Oval" };

        // Which tool the form is open for, and the text its part is saved as.
        private static string open = "";
        /// <summary>
        /// Changed builds this from the keel spec or from KwRibs.Save, and it goes unchanged to the
        /// preview and to Build or Spawn.
        /// </summary>
        private static string saved = "";
        /// <summary>
        /// This is passed to KwKeelPick.Click as the previous keel's settings, and every keel
        /// Changed replaces it.
        /// </summary>
        private static KwKeelSpec lastKeel = new(4f, 0f, KwKeelCurve.Quick, true, 1f, KwKeel.Standard);
        private static KwSite site;
        private static int lastShape;
        private static KwFrame lastFrame = KwFrame.Preset(3);
        private static KwBiomeTier tier = KwBiomeTiers.Meadows;
        /// <summary>
        /// This is how many ribs to spread. Changed rounds it and keeps it at 1 or more.
        /// </summary>
        private static int count = 1;

        // The piece the form was opened on: a row of ribs is spread along it.
        private static Piece keel;

        private const float FirstPost = 1f;

        // Whether this keel joins another keel's end: it then has no post and no flat stern.
        private static bool joining;

        /// <summary>
        /// Clicks are ignored while any form is open. For the keel tool, a missing aim only gives a
        /// hint, and a null start from KwKeelPick opens nothing. A rib needs a "Keel top" snappoint
        /// on a keel.
        /// </summary>
        public static void Click(Player player, string tool)
        {
            if (KwForm.IsOpen)
            {
                return;
            }
            var aim = KwTools.Aim(player);
            if (tool == Keel)
            {
                var started = aim == null ? null : KwKeelPick.Click(player, aim.Value, lastKeel);
                if (aim == null)
                {
                    Say(player, "Click a keel block on the dock or near a keel's open end; elsewhere on a keel changes it");
                }
                if (started != null)
                {
                    // This is set before the form opens so that every later Changed reads it: a
                    // joining keel is given no post, and its curve is clamped to JoinCurves.
                    joining = started.Exact;
                    Open(player, Keel, started.Site, aim.Value.Piece, KeelFields(started), started.Title);
                }
                return;
            }
            var at = aim == null ? null : KwShapeSites.Rib(aim.Value);
            if (at == null)
            {
                Say(player, "Click a keel where the rib should stand");
                return;
            }
            Open(player, Rib, at, aim.Value.Piece, RibFields(), "New rib");
        }

        /// <summary>
        /// The site, tool and aimed piece are stored together. The biome field is added last, after
        /// the tool's own fields.
        /// </summary>
        private static void Open(Player player, string tool, KwSite at, Piece piece, List<KwField> fields,
            string title)
        {
            (site, open, keel) = (at, tool, piece);
            fields.Add(KwBiomeField.Field(KwPart.Keel));
            KwForm.Open(title, fields, Changed, values => Done(player, values));
        }

        private static List<KwField> KeelFields(KwKeelStart start)
        {
            var spec = start.Spec;
            var body = spec.Body;
            return new List<KwField>
            {
                KwField.Number("length", "Length", spec.Length, 1f, 50f, start.Exact ? 0.01f : 0.5f, "m"),
                KwField.Number("rise", "Rise at its end", spec.Rise, 0f, 8f, start.Exact ? 0.01f : 0.1f, "m"),
                KwField.Choice("curve", "Curve", start.Exact ? JoinCurves : Curves, (int)spec.Curve),
                KwField.Number("post_height", "Post height", spec.PostAbove, 1f, 12f, 0.25f, "m"),
                KwField.Number("width", "Keel width", body.Half * 2f, 0.1f, 0.6f, 0.02f, "m"),
                KwField.Number("depth", "Keel depth", body.Depth, 0.1f, 0.8f, 0.05f, "m"),
            };
        }

        private static List<KwField> RibFields()
        {
            return new List<KwField>
            {
                KwField.Choice("shape", "Shape", Shapes, lastShape),
                KwField.Number("width", "Width", lastFrame.Beam, 1.5f, 14f, 0.25f, "m"),
                KwField.Number("height", "Height", lastFrame.Height, 0.8f, 10f, 0.1f, "m"),
                KwField.Number("count", "How many (spread evenly)", count, 1f, 40f, 1f, ""),
            };
        }

        /// <summary>
        /// The form's width field is the full width, but KwKeelBody takes half: a width of 0.3
        /// gives a half of 0.15. The rib count rounds, so 2.6 becomes 3, and 0 becomes 1.
        /// </summary>
        private static void Changed(KwFormValues values)
        {
            if (open == Keel)
            {
                var body = new KwKeelBody(values.Number("width") / 2f, values.Number("depth"));
                var rise = values.Number("rise");
                var curve = (KwKeelCurve)Mathf.Clamp(values.ChoiceIndex("curve"), 0, (joining ? JoinCurves : Curves).Length - 1);
                lastKeel = new KwKeelSpec(values.Number("length"), rise, curve, !joining,
                    values.Number("post_height"), body);
                saved = lastKeel.ToString();
            }
            else
            {
                lastShape = Mathf.Clamp(values.ChoiceIndex("shape"), 0, KwRibs.Families.Length - 1);
                // The last argument is the half-width of the keel body under the site, or 0.15
                // when there is no site.
                lastFrame = new KwFrame(values.Number("width"), values.Number("height"), 0,
                    site != null ? site.Body.Half : 0.15f);
                saved = KwRibs.Save(KwRibs.Families[lastShape], lastFrame);
                count = Mathf.Max(1, Mathf.RoundToInt(values.Number("count")));
            }
            tier = KwBiomeField.Picked(values, KwPart.Keel);
            Preview();
        }

        // Where the part's origin sits: a keel's is set by its depth, a rib's is the site itself.
        private static Vector3 Origin(KwSite at)
        {
            return open == Keel ? at.KeelOrigin(lastKeel.Body.Depth) : at.Point;
        }

        /// <summary>
        /// With no site or no open form, the preview is hidden. For a row of ribs, the first spot
        /// replaces the origin, so the whole row is drawn relative to it.
        /// </summary>
        public static void Preview()
        {
            var at = site;
            if (at == null || !KwForm.IsOpen)
            {
                KwPreview.Hide();
                return;
            }
            var tool = open;
            var text = saved;
            var origin = Origin(at);
            var row = Row(at);
            if (row != null && row.Count > 0)
            {
                origin = row[0].position;
            }
            // The label joins the tool, text, tier, origin and rib count, so a change to any of
            // them gives a different label.
            var label = tool + "|" + text + "|" + tier.Id + "|" + origin.ToString("F2") + "|" + (row?.Count ?? 1);
            KwPreview.Show(label, origin, at.Turn, preview =>
            {
                if (row == null)
                {
                    // A null mesh from MeshFor becomes an empty mesh, so the preview always gets a
                    // mesh.
                    return KwGenerated.MeshFor(tool, text, null, out _, null, null,
                        new KwSeatAt(KwKeelLines.World(), origin, Vector3.forward)) ?? new Mesh();
                }
                return RowMesh(text, origin, at.Turn, row);
            }, KwBiomeLooks.For(KwPart.Keel, tier));
        }

        // The spread ribs, or null when one is the whole shape.
        private static List<(Vector3 position, Quaternion rotation)> Row(KwSite at)
        {
            // A row is only made for the rib tool with a count above one and a stored keel piece.
            // Otherwise a single part is built at the site.
            return open == Rib && count > 1 && keel != null ? KwRibRow.Spots(keel, at.Turn, count) : null;
        }

        // The row as one mesh, each rib at its own spot, for the preview's own shader.
        private static Mesh RowMesh(string text, Vector3 origin, Quaternion turn,
            List<(Vector3 position, Quaternion rotation)> row)
        {
            var one = KwGenerated.MeshFor(Rib, text, null, out _, null, null);
            if (one == null)
            {
                return new Mesh();
            }
            // The preview is placed at origin with turn, so each spot is moved into that frame by
            // the inverse rotation. The spot at the origin itself ends up at zero.
            var back = Quaternion.Inverse(turn);
            var parts = row.ConvertAll(s => new CombineInstance
            {
                mesh = one,
                transform = Matrix4x4.TRS(back * (s.position - origin), back * s.rotation, Vector3.one),
            }).ToArray();
            // UInt32 indices let the combined mesh of up to 40 ribs go past the 65,535-vertex
            // limit of 16-bit indices.
            var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.CombineMeshes(parts, true, true);
            // CombineMeshes copies the vertex data, so the single rib mesh can be destroyed once
            // the row is made.
            UnityEngine.Object.Destroy(one);
            return mesh;
        }

        /// <summary>
        /// The site is cleared and the preview hidden before any check, so a cancelled form (null
        /// values) leaves nothing behind.
        /// </summary>
        private static void Done(Player player, KwFormValues values)
        {
            var at = site;
            site = null;
            KwPreview.Hide();
            if (values == null || at == null || player == null)
            {
                return;
            }
            // The site is restored only while Changed runs, so the rib frame takes the site's keel
            // half-width, and then it is cleared again.
            site = at;
            Changed(values);
            site = null;
            var row = Row(at);
            if (row == null)
            {
                KwTools.Build(player, open, Origin(at), at.Turn, saved, tier);
                return;
            }
            BuildRow(player, row);
        }

        private static void BuildRow(Player player, List<(Vector3 position, Quaternion rotation)> row)
        {
            foreach (var rib in row)
            {
                KwTools.Spawn(player, Rib, rib.position, rib.rotation, saved, tier);
            }
            if (row.Count > 0)
            {
                Say(player, row.Count == 1 ? "1 rib built" : $"{row.Count} ribs built, spread evenly along the keel");
            }
            else
            {
                // An empty row gets this message instead of a count of ribs built.
                Say(player, "Every rib point there already has a rib");
            }
        }

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
