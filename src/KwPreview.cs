using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside
{
    /// <summary>
    /// The ghosts of the tools: a translucent picture of the parts a span drag would build,
    /// and the ghost of each tool that draws its own, in place of the game's placement ghost.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class KwPreview
    {
        private static GameObject shown;
        private static Mesh mesh;

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            PatchGuard.Guard.Run("Broadside preview", Refresh, __instance);
        }

        private static void Refresh(Player player)
        {
            // Only the local player's placement drives the ghosts and hover text.
            if (player != Player.m_localPlayer)
            {
                return;
            }
            string tool = SelectedTool(player);
            // Hover text is handled before the own-preview tools run, so it can clear when the
            // opening tool is not held.
            KwOpeningHover.Unless(tool);
            KwCapTool.Frame(player, tool == KwCapTool.Tool);
            if (tool != null && KwForm.IsOpen && player.m_placementGhost != null)
            {
                // The game's own ghost is put away while a form is open.
                player.m_placementGhost.SetActive(false);
            }

            // A tool that draws its own ghost ends the frame here, before span plans are worked
            // out.
            if (OwnPreview(player, tool))
            {
                return;
            }

            var pending = tool == null ? (KwClick?)null : KwTools.Pending(tool);
            var aim = pending == null ? (KwClick?)null : KwTools.Aim(player);
            var resolved = aim == null ? (KwClick?)null : KwTools.Resolve(aim.Value, tool);
            List<KwPlan> plans = null;
            // A drag ending on the piece it started from makes no span, so no plans are asked for.
            if (resolved != null && resolved.Value.Piece != pending.Value.Piece)
            {
                KwSpans.Plans(pending.Value, resolved.Value, KwTools.Slant(), tool, out plans, true);
            }
            if (plans == null || plans.Count == 0)
            {
                Hide();
                return;
            }

            Show(tool, KwRailField.Spaced(tool, plans), LastTier(tool));
        }

        private static KwBiomeTier LastTier(string tool)
        {
            // The rail tool takes its tier from the deck; a tool with no part falls back to the
            // meadows tier.
            var part = tool == "rail" ? KwPart.Deck : KwBiomeTiers.PartOf(tool);
            return part == null
                ? KwBiomeTiers.Meadows
                : KwBiomeField.Last(part.Value);
        }

        /// <summary>The tool behind the piece held for placement, or null.</summary>
        private static string SelectedTool(Player player)
        {
            Piece held = player.InPlaceMode() ? player.GetSelectedPiece() : null;
            // Only placeable pieces named with the tool prefix are tools; the rest of the name is
            // the tool's id.
            if (held == null || !held.name.StartsWith("KW_tool_"))
            {
                return null;
            }
            return held.name.Substring("KW_tool_".Length);
        }

        /// <summary>
        /// Draws the ghost of a tool that draws its own; false when no such tool is held,
        /// leaving the span ghost to decide.
        /// </summary>
        private static bool OwnPreview(Player player, string tool)
        {
            if (KwEdit.Preview())
            {
                return true;
            }
            if (KwSeaTools.Hover(player, tool))
            {
                Hide();
                return true;
            }
            if (KwSpanForm.IsOpenFor(tool))
            {
                KwSpanForm.Preview();
                return true;
            }
            if (tool == "ladder")
            {
                Ladder(player);
                return true;
            }
            if (tool == "keel" || tool == "rib")
            {
                KwShapeTool.Preview();
                return true;
            }
            if (tool == "sail")
            {
                KwSailTool.Preview();
                return true;
            }
            if (tool == "bowsprit")
            {
                KwBowspritTool.Preview();
                return true;
            }
            if (KwHouseTools.Preview(tool) || KwRoofRailTool.Preview(tool))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The ladder the tool would place where the player is looking; hidden when there is
        /// none to place.
        /// </summary>
        private static void Ladder(Player player)
        {
            if (KwPierLadderTool.Preview(player))
            {
                return;
            }
            var plan = KwLadderTool.Hover(player);
            if (plan == null)
            {
                Hide();
                return;
            }
            Show("ladder|" + plan.ToString(), plan.Top, plan.Turn,
                transform => KwLadder.Mesh(plan.Length), false);
        }

        /// <summary>
        /// The ghost of the parts a drag would build, at the tier last chosen for their part:
        /// one part, or the spaced run of them as one mesh.
        /// </summary>
        public static void Show(string tool, List<KwPlan> plans, KwBiomeTier tier)
        {
            var part = KwBiomeTiers.PartOf(tool);
            var skin = part == null ? KwPrefabs.Planks : KwBiomeLooks.For(part.Value, tier);
            var first = plans[0];
            // With several parts, deck heights are rounded to 5 cm so that small drifts do not
            // rebuild the combined mesh every frame; a single part rounds to 1 mm.
            float step = plans.Count > 1 ? 0.05f : 0.001f;
            Show(tool + "|" + tier.Id + "|" + string.Join(";",
                plans.ConvertAll(p => Key(tool, p, step))),
                first.Position, Quaternion.LookRotation(first.Direction), transform =>
                plans.Count == 1 ? Part(tool, first, tier) : Parts(tool, plans, tier), skin);
        }

        private static string Key(string tool, KwPlan plan, float step)
        {
            var s = plan.Span;
            // Decks are also told apart by their deck heights, rounded to the step.
            string deck = tool == "deck"
                ? string.Format("|{0}|{1}", Mathf.Round(s.DeckA / step), Mathf.Round(s.DeckB / step))
                : "";
            return string.Join("|", new object[]
            {
                s.Family, s.FrameA, s.FrameB, s.Length.ToString("F3"), s.End, s.Rail + deck,
                plan.Position.ToString("F2"), plan.Direction.ToString("F2")
            });
        }

        private static Mesh Part(string tool, KwPlan plan, KwBiomeTier tier)
        {
            var def = new KwSeatAt(KwKeelLines.World(), plan.Position, plan.Direction)
                .Seated(plan.Span).Def(tool);
            if (tool == "deck")
            {
                def.Boards = KwDeckLayout.Of(tier);
            }
            var made = KwMesh.Build(def, false);
            if (tool == "planking")
            {
                KwPlankShift.Apply(made, plan.Position, plan.Direction);
            }
            return made;
        }

        /// <summary>
        /// One combined mesh of every part of a drag's spacing, laid into the first part's
        /// own space.
        /// </summary>
        private static Mesh Parts(string tool, List<KwPlan> plans, KwBiomeTier tier)
        {
            Vector3 origin = plans[0].Position;
            // Each part is laid into the first part's space because the ghost object is placed and
            // turned as the first part.
            Quaternion back = Quaternion.Inverse(Quaternion.LookRotation(plans[0].Direction));
            var parts = plans.ConvertAll(p => new CombineInstance
            {
                mesh = Part(tool, p, tier),
                transform = Matrix4x4.TRS(back * (p.Position - origin),
                    back * Quaternion.LookRotation(p.Direction), Vector3.one)
            }).ToArray();
            // 32-bit indices, because a long run of combined parts can go past the 65,535 vertices
            // that 16-bit indices can reach.
            var combined = new Mesh { indexFormat = IndexFormat.UInt32 };
            combined.CombineMeshes(parts, true, true);
            // The meshes of the single parts are only needed while combining, and are destroyed
            // after it.
            foreach (var part in parts)
            {
                Object.Destroy(part.mesh);
            }
            return combined;
        }

        /// <summary>The ghost in the hull's or the planks' material.</summary>
        public static void Show(string next, Vector3 position, Quaternion turn,
            System.Func<Transform, Mesh> build, bool hull)
        {
            Show(next, position, turn, build, hull ? KwPrefabs.Hull : KwPrefabs.Planks);
        }

        /// <summary>
        /// Shows the ghost, rebuilding its mesh only when <paramref name="next"/>, the key of
        /// what it is drawn from, has changed.
        /// </summary>
        public static void Show(string next, Vector3 position, Quaternion turn,
            System.Func<Transform, Mesh> build, Material solid)
        {
            GameObject preview = Preview();
            preview.SetActive(true);
            // The ghost is shown again even when the key has not changed, but its position and
            // mesh are kept as they were.
            if (next == key)
            {
                return;
            }
            key = next;
            preview.transform.SetPositionAndRotation(position, turn);
            if (mesh != null)
            {
                // The old mesh belongs to this class and is destroyed before it is replaced.
                Object.Destroy(mesh);
            }
            mesh = build(preview.transform);
            preview.GetComponent<MeshFilter>().sharedMesh = mesh;
            preview.GetComponent<MeshRenderer>().sharedMaterial = Glass(solid);
        }

        public static void Hide()
        {
            if (shown != null && shown.activeSelf)
            {
                shown.SetActive(false);
            }
            // The key is cleared so the next Show rebuilds, even with the same key as before it
            // was hidden.
            key = "";
            KwLookPreview.Hide();
        }

        private static GameObject Preview()
        {
            if (shown != null)
            {
                return shown;
            }
            shown = new GameObject("KwPreview");
            shown.AddComponent<MeshFilter>();
            var renderer = shown.AddComponent<MeshRenderer>();
            // The ghost casts and receives no shadows, so it does not darken the world around it.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return shown;
        }

        private static string key = "";

        private static readonly Dictionary<Material, Material> glass =
            new Dictionary<Material, Material>();

        internal static Material Glass(Material solid)
        {
            if (solid == null)
            {
                return null;
            }
            Material cached;
            // One glass material per solid one is cached and reused, so no new material is made
            // each frame.
            if (glass.TryGetValue(solid, out cached))
            {
                return cached;
            }
            // If neither shader is found, the solid material is used and the ghost is drawn
            // opaque.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (shader == null)
            {
                return solid;
            }
            cached = new Material(shader)
            {
                mainTexture = solid.mainTexture,
                color = new Color(1f, 1f, 1f, Opacity),
                renderQueue = (int)RenderQueue.Transparent
            };
            glass[solid] = cached;
            return cached;
        }

        private const float Opacity = 0.35f;
    }
}
