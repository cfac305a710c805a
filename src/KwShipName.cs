namespace Broadside;

using System.Collections.Generic;
using PatchGuard;
using UnityEngine;

/// <summary> The ship's name, kept on the ship's ZDO so every board and hover
/// on any peer reads the same name. </summary>
public sealed class KwShipName : MonoBehaviour
{
  private const string Call = "KW_ShipName";

  private ZNetView view;
  private readonly List<KwShipNameBoard> boards = new();
  private string saved = "";
  /// <summary>
  /// Starts as a value no clean name equals, so the first Refresh always shows the name on the
  /// boards.
  /// </summary>
  private string shown = "\u0001";
  private bool adopted;

  /// <summary>
  /// The ZDO's name wins once it is set, even when empty; before that the name saved on a board
  /// stands in.
  /// </summary>
  public string Name =>
    view != null && view.IsValid() && view.GetZDO().GetString(KwNameBoard.Hash, out string name)
      ? name : saved;

  public static KwShipName Of(Transform ship, KwBpPiece board)
  {
    KwShipName keeper = ship.GetComponent<KwShipName>() ?? ship.gameObject.AddComponent<KwShipName>();
    // Registering only once per ship keeps a second board from adding the RPC again or starting a
    // second Refresh timer.
    if (keeper.view == null)
    {
      keeper.view = ship.GetComponent<ZNetView>();
      keeper.view.Register<string>(Call, (_, text) =>
        Guard.Run("Broadside ship name", () => keeper.Named(text)));
      keeper.InvokeRepeating(nameof(Refresh), 0.5f, 1f);
    }
    // Only the first board with a saved name gives it; later boards cannot replace it.
    if (keeper.saved.Length == 0)
      keeper.saved = KwNameBoard.Clean(KwBpData.Text(board.Data, KwNameBoard.Hash));
    return keeper;
  }

  public void Add(KwShipNameBoard board) => boards.Add(board);

  /// <summary> Ask the ship's owner to set it. </summary>
  public void Ask(string text)
  {
    if (view != null && view.IsValid())
      view.InvokeRPC(Call, KwNameBoard.Clean(text));
  }

  private void Named(string text)
  {
    // Only the owner writes the ZDO; the RPC reaches every peer, but the others drop it.
    if (view == null || !view.IsValid() || !view.IsOwner()) return;
    string clean = KwNameBoard.Clean(text);
    view.GetZDO().Set(KwNameBoard.Hash, clean);
    // Also kept under the ship's own name key.
    if (clean.Length > 0) view.GetZDO().Set(KwShipKeys.NameHash, clean);
  }

  private void Refresh()
  {
    Guard.Run("Broadside ship name", () =>
    {
      Adopt();
      string name = Name;
      // Boards are only touched when the name changes.
      if (name == shown) return;
      shown = name;
      foreach (KwShipNameBoard board in boards)
        if (board != null) board.Show(name);
    });
  }

  /// <summary> A ship whose ZDO has no name yet gets the one its board saved,
  /// written to the ZDO by the owner. </summary>
  private void Adopt()
  {
    // Tried until this peer first owns the ship, then never again, so a name set later is not
    // overwritten by the saved one.
    if (adopted || view == null || !view.IsValid() || !view.IsOwner()) return;
    adopted = true;
    if (saved.Length > 0 && !view.GetZDO().GetString(KwNameBoard.Hash, out _))
      Named(saved);
  }

  private void OnDestroy()
  {
    if (view != null) view.Unregister(Call);
  }
}
