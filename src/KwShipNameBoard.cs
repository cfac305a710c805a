/*
 * Places a name board at its piece's pose under the holder, with a child box collider to hover and
 * use. It links the board to the ship's single KwShipName keeper, which pushes name changes back
 * through Show. Use opens a text dialog after a private-area access check. Access is checked again
 * when the text comes back, and only then is the keeper asked to rename the ship.
 */
namespace Broadside;

using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary> A name board on a ship: it shows the ship's name and, with access,
/// sets it. </summary>
public sealed class KwShipNameBoard : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
  private KwShipName ship;
  private List<TMP_Text> texts = new();

  public static void Make(Transform ship, Transform holder, KwBpPiece piece)
  {
    GameObject part = new("name_board") { layer = LayerMask.NameToLayer("item") };
    part.transform.SetParent(holder, false);
    part.transform.SetLocalPositionAndRotation(piece.Position, piece.Rotation);
    GameObject hit = new("hit") { layer = part.layer };
    hit.transform.SetParent(part.transform, false);
    hit.AddComponent<BoxCollider>().center = new Vector3(0f, 0f, 0.025f);
    hit.GetComponent<BoxCollider>().size = new Vector3(1.7f, 0.4f, 0.11f);
    KwShipNameBoard board = part.AddComponent<KwShipNameBoard>();
    // Of creates the ship's keeper or reuses it, so all boards on a ship share one name. The
    // keeper only takes a board's saved text while it has none yet.
    board.ship = KwShipName.Of(ship, piece);
    board.texts = KwNameText.Add(part.transform);
    board.ship.Add(board);
    KwHoverForward.OnColliders(part.transform);
  }

  public void Show(string name) => KwNameText.Show(texts, name);

  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    // Held use, a missing keeper or a missing text dialog do nothing.
    if (hold || ship == null || TextInput.instance == null) return false;
    if (!PrivateArea.CheckAccess(base.transform.position,
      0f, true, false)) return false;
    // The dialog limits the name to 32 characters.
    TextInput.instance.RequestText(this, "The ship's name",
      32);
    return true;
  }

  public string GetText() => ship != null ? ship.Name : "";

  public void SetText(string text)
  {
    if (ship != null && PrivateArea.CheckAccess(base.transform.position,
      0f, true, false)) ship.Ask(text);
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
  public string GetHoverText() => KwNameBoardPiece.Hover(GetText());
  public string GetHoverName() => "Name board";
  public float GetHoverOffset() => 0f;
}
