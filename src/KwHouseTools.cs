/*
 * Sends a click or a hover preview to the house tool its name picks, with doorway and window
 * sharing one opening preview; false means the name is not a house tool, so the caller can try
 * others.
 */
namespace Broadside;

public static class KwHouseTools
{
  public static bool Click(Player player, string tool)
  {
    if (tool == "doorway")
      KwDoorwayTool.Click(player);
    else if (tool == "window")
      KwWindowTool.Click(player);
    else if (tool == "cabin")
      KwCabinTool.Click(player);
    else
      return false;
    return true;
  }

  public static bool Preview(string tool)
  {
    if (tool == "doorway" || tool == "window")
      KwOpeningHover.Frame(Player.m_localPlayer, tool);
    else if (tool == "cabin")
      KwCabinTool.Preview();
    else
      return false;
    return true;
  }
}
