/*
 * Builds the definitions for the build menu's tool pieces and for the parts those tools spawn. All
 * yields one tool entry per tool, each with a small icon model and its help text from KwToolWords,
 * and then one part entry per name in Tools. Tool and part names are a shared prefix plus the tool
 * name, which is how other code recognises a tool piece and recovers its tool. Label supplies the
 * display words for both.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The tool pieces in the build menu, each with its icon model, and the
    // parts they build.
    public static class KwToolPieces
    {
        /// <summary>
        /// KwTools and KwToolSwitch treat any piece whose name starts with this as a tool and strip
        /// it off to get the tool name, so the rest must match the strings used here.
        /// </summary>
        public const string ToolPrefix = "KW_tool_";
        /// <summary>
        /// Spawn instantiates this plus the tool name, and Resolve compares whole names such as
        /// KW_gen_deck, so renaming breaks both.
        /// </summary>
        public const string PartPrefix = "KW_gen_";

        /// <summary>
        /// Parts are made for exactly these names; doorway and window get tool pieces below but are
        /// not listed, so All makes no part for them.
        /// </summary>
        public static readonly string[] Tools = { "planking", "deck", "rail", "ladder", "keel", "rib", "sail", "bowsprit", "castle", "cabin", "cap" };

        public static IEnumerable<KwDef> All()
        {
            yield return Tool("planking", Planks);
            yield return Tool("deck", Boards);
            yield return Tool("rail", Rail);

            KwDef ladder = Tool("ladder", b => KwLadder.Shape(b, 1.2f));
            ladder.Pivot = new Vector2(0f, -1.2f);
            yield return ladder;

            KwDef keel = Tool("keel", b => KwKeel.Custom(new KwKeelSpec(2f, 0.5f, KwKeelCurve.Quick, true, 1f, KwKeel.Standard)).Shape(b));
            keel.Pivot = new Vector2(0f, -0.35f);
            yield return keel;

            yield return Tool("rib", b => KwRibs.Custom("round", new KwFrame(1.6f, 1f, 0, 0.15f), 0f).Shape(b));
            yield return Tool("sail", b => KwSailShapes.Rig(KwMastSpec.Lone(new KwSailSpec(0, 1.6f, 1.2f, 0.8f, ""))).Shape(b));
            yield return Tool("bowsprit", b => new KwBowsprit(1.6f, 15f, 0, "", default(KwSailPattern)).Def().Shape(b));
            yield return KwCapTool.Def();
            yield return Tool("cabin", KwCabinTool.Mark);
            yield return Tool("doorway", KwDoorwayTool.Mark);
            yield return Tool("window", KwWindowTool.Mark);

            foreach (string tool in Tools) yield return Part(tool);
        }

        // The piece a tool builds; some carry their own component.
        private static KwDef Part(string tool)
        {
            // Every part is wood except planking; Part("deck") gives KW_gen_deck, labelled Deck,
            // in group gen.
            KwDef part = new KwDef(PartPrefix + tool, Label(tool), "gen") { Wood = tool != "planking" };

            // Only ladder, sail, bowsprit and cap get a Setup from this method.
            if (tool == "ladder") part.Setup = prefab => prefab.AddComponent<KwLadderClimb>();
            else if (tool == "sail") part.Setup = prefab => prefab.AddComponent<KwSailRig>();
            else if (tool == "bowsprit") part.Setup = prefab => prefab.AddComponent<KwJibRig>();
            else if (tool == "cap") part.Setup = KwCapTool.Part;

            return part;
        }

        public static string Label(string tool)
        {
            // Castle and cabin share the label Cabin, and any name not listed, rail included,
            // falls to Railing.
            switch (tool) {
                case "planking": return "Planking";
                case "deck"    : return "Deck";
                case "ladder"  : return "Ladder";
                case "keel"    : return "Keel";
                case "rib"     : return "Rib";
                case "sail"    : return "Mast and sail";
                case "bowsprit": return "Bowsprit";
                case "cap"     : return "Post cap";
                case "castle"  :
                case "cabin"   : return "Cabin";
                case "doorway" : return "Doorway";
                case "window"  : return "Window";
                default        : return "Railing";
            }
        }

        private static KwDef Tool(string tool, System.Action<MeshBuilder> shape)
        {
            // Setup sets rotation on the prefab's Piece, so the wheel turns only the tools listed
            // in Turns.
            return new KwDef(ToolPrefix + tool, KwToolWords.Name(tool), "tool") {
                Description = KwToolWords.Of(tool),
                Wood        = true,
                Shape       = shape,
                Setup       = prefab => prefab.GetComponent<Piece>().m_canRotate = Turns(tool)
            };
        }

        // The tools whose direction the wheel turns.
        private static bool Turns(string tool) =>
            tool == "keel" || tool == "sail" || tool == "bowsprit" || tool == "doorway" || tool == "window";

        // Icon models: three stepped planks, four stacked boards, a railing.
        private static void Planks(MeshBuilder b)
        {
            // Each step is 0.1 higher and 0.18 further back; step 2 spans y 0.2 to 0.25 and z 0.36
            // to 0.52.
            for (int i = 0; i < 3; i++)
                Solid.Box(b, new Vector3(0f, 0.1f * i, 0.18f * i), new Vector3(1.2f, 0.1f * i + 0.05f, 0.18f * i + 0.16f));
        }

        private static void Boards(MeshBuilder b)
        {
            // Four boards 0.18 tall with 0.02 gaps, stacked from y -0.4 up to 0.38, each 0.05
            // thick.
            for (int i = 0; i < 4; i++)
                Solid.Box(b, new Vector3(0f, -0.4f + 0.2f * i, 0f), new Vector3(1.2f, -0.22f + 0.2f * i, 0.05f));
        }

        private static void Rail(MeshBuilder b)
        {
            // A top rail at z 0.7 to 0.78 and a thicker bottom rail at z 0 to 0.12, with three
            // posts filling the gap between them.
            Solid.Box(b, new Vector3(0f, -0.04f, 0.7f), new Vector3(1.2f, 0.04f, 0.78f));
            Solid.Box(b, new Vector3(0f, -0.06f, 0f), new Vector3(1.2f, 0.06f, 0.12f));
            foreach (float x in new[] { 0.1f, 0.6f, 1.1f })
                Solid.Box(b, new Vector3(x - 0.04f, -0.04f, 0.12f), new Vector3(x + 0.04f, 0.04f, 0.7f));
        }
    }
}
