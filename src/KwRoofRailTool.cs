using UnityEngine;

namespace Broadside;

/// The rail tool on a cabin's roof: a form for the sides and the post spacing, the rail's ghost
/// while it is open, and the rail built when it is done.
public static class KwRoofRailTool
{
    private static KwRoofSite site;

    /// False for any other tool, or when the rail tool is not aimed at a roof, so the click goes on.
    public static bool Click(Player player, string tool)
    {
        KwClick? aim = tool == "rail" && !KwForm.IsOpen ? KwTools.Aim(player) : null;
        KwRoofSite roof = aim != null && KwTools.Resolve(aim.Value, tool) == null ? KwRoofSite.Of(aim.Value.Piece) : null;
        if (roof == null) return false;
        if (roof.Railed() != null)
        {
            player.Message(MessageHud.MessageType.Center, "This roof has its railing already");
            return true;
        }
        site = roof;
        var fields = KwRailField.SideRows(KwRailField.LastSides);
        fields.Add(KwRailField.Spacing(KwRailField.LastSpacing));
        fields.Add(KwBiomeField.Field(KwPart.Deck));
        KwForm.Open("New roof railing", fields, KwRailField.Keep, form => Done(player, form));
        return true;
    }

    private static void Done(Player player, KwFormValues form)
    {
        KwRoofSite roof = site;
        site = null;
        KwPreview.Hide();
        if (form == null || roof == null) return;
        KwRailField.Keep(form);
        KwRoofRail rail = roof.Rail(KwRailField.LastSpacing, KwRailField.LastSides);
        // A roof with no edge turned on builds nothing.
        if (rail.On.Length > 0)
            KwTools.Build(player, "rail", roof.Origin, roof.Turn, rail.ToString(), KwBiomeField.Picked(form, KwPart.Deck));
    }

    /// The ghost of the rail being asked for, while its form is open.
    public static bool Preview(string tool)
    {
        KwRoofSite roof = tool == "rail" ? site : null;
        if (roof == null) return false;
        string text = roof.Rail(KwRailField.LastSpacing, KwRailField.LastSides).ToString();
        KwPreview.Show("rail|" + text, roof.Origin, roof.Turn, held => KwGenerated.MeshFor("rail", text, null, out _) ?? new Mesh(), false);
        return true;
    }
}
