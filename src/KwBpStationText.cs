using System.Text;
using UnityEngine;

namespace Broadside;

/// What the ship blueprint table's hover reads.
public static class KwBpStationText {
    /// The hover text: the table's name, its dry dock, the count of saved ships,
    /// whether a build is running, and the use key.
    public static string Compose(Vector3 at) {
        KwBpDockInfo dock = KwBpDock.Find(at);
        // An empty or missing dock shows 0 pieces.
        int ship = dock != null ? KwBpDock.Ship(dock).Count : 0;
        int ships = KwBpLibrary.Names().Count;
        StringBuilder text = new StringBuilder("Ship blueprint table");
        text.Append('\n').Append(DockLine(dock, ship)).Append('\n')
            .Append(ships == 1 ? "1 ship saved" : ships + " ships saved");
        if (KwBpJobs.Busy) text.Append("\n<color=orange>Building a ship...</color>");
        text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Open the ship plans: save, build, clear and share");
        return text.ToString();
    }

    /// The dock line: the dry dock's label and how much ship stands on it.
    private static string DockLine(KwBpDockInfo dock, int ship) {
        if (dock == null)
            return "<color=orange>No dry dock (a keel block guide or a row of keel blocks) within 12 m</color>";
        // One piece is singular and zero reads "empty".
        return "Dry dock: " + dock.Label + ", " +
            (ship == 1 ? "1 ship piece" : ship == 0 ? "empty" : ship + " ship pieces");
    }
}
