using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace Broadside
{
	/// <summary>
	/// Shows the two helm keys where the game shows its own key hints, bottom right, built
	/// from the game's Primary Attack line rather than written afresh so the box is the
	/// game's own.
	/// </summary>
	public static class KwHelmKeys
	{
		public const string Container = "Broadside_HelmKeys";

		/// <summary>The key hints' own keyboard line, copied for both new lines: it carries
		/// the hint background, the key box and the text shadow.</summary>
		public const string Template = "CombatHints/Keyboard/PrimaryAttack";

		private static readonly (string Name, string Key, string Words)[] Lines =
		{
			("Broadside_Nudge", "H", "Push off"),
			("Broadside_Bail", "B", "Bail (in the flooded hold)"),
		};

		private static GameObject list;

		// The key hints that lacked the template, so the lookup is not retried on them.
		private static KeyHints missing;
		private static Ship steered;
		private static bool ours;

		public static void Install()
		{
			// Headless servers have no graphics device and no hints to extend.
			if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
			{
				return;
			}

			var holder = new GameObject(Container + "Ticker");
			// Survives scene loads; the hint list itself is rebuilt when the key hints it hangs
			// under are new.
			UnityEngine.Object.DontDestroyOnLoad(holder);
			holder.AddComponent<KwHelmKeysTicker>();
		}

		public static void Tick()
		{
			// Clear is only asked while steering; with nothing to show, an already made list is
			// hidden without making one.
			var showing = Steering() && Clear();
			var go = showing ? List() : list;

			if (go != null && go.activeSelf != showing)
			{
				go.SetActive(showing);
			}
		}

		/// <summary>Only while the local player, alive, steers one of this mod's ships.</summary>
		private static bool Steering()
		{
			var local = Player.m_localPlayer;
			var ship = local != null && !local.IsDead() ? local.GetControlledShip() : null;

			// Looked up once per ship rather than once per frame.
			if (ship != steered)
			{
				// The component test runs only when the controlled ship changes, null included.
				var belongs = ship != null && ship.GetComponent<KwShipBody>() != null;
				steered = ship;
				ours = belongs;
			}

			return ship != null && ours;
		}

		private static bool Clear() => !InventoryGui.IsVisible() && !Minimap.IsOpen() &&
			!Menu.IsVisible() && !Hud.InRadial() && !Game.IsPaused() &&
			(Chat.instance == null || !Chat.instance.IsChatDialogWindowVisible());

		private static GameObject List()
		{
			var hints = KeyHints.instance;

			// Returns the existing list, or null while there are no key hints or this set already
			// lacked the template.
			if (list != null || hints == null || hints == missing)
			{
				return list;
			}

			var template = hints.transform.Find(Template);

			if (template == null)
			{
				missing = hints;

				// One line, because a warning per frame would drown the log if a set renames
				// the key.
				Log.Warn("Helm key list off: the game's key hints have no " + Template + ".");
				return null;
			}

			list = Make(hints.transform, template);
			return list;
		}

		private static GameObject Make(Transform hints, Transform template)
		{
			var go = new GameObject(Container, typeof(RectTransform));
			var rect = (RectTransform)go.transform;
			rect.SetParent(hints, false);

			// Stretched over the key hints like the game's own rows, pivoted at the bottom
			// right.
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.pivot = new Vector2(1f, 0f);
			rect.offsetMin = Vector2.zero;
			rect.offsetMax = Vector2.zero;

			var layout = go.AddComponent<HorizontalLayoutGroup>();
			// Takes spacing and alignment from the game's own row when it has one, so the lines
			// sit like the stock hints.
			var row = template.parent != null ? template.parent.GetComponent<HorizontalLayoutGroup>() : null;
			layout.spacing = row != null ? row.spacing : 40f;
			layout.childAlignment = row != null ? row.childAlignment : TextAnchor.MiddleRight;
			layout.childControlWidth = true;
			layout.childControlHeight = true;
			layout.childForceExpandWidth = false;
			layout.childForceExpandHeight = false;

			foreach (var (name, key, words) in Lines)
			{
				Line(go.transform, template.gameObject, name, key, words);
			}

			// Hidden until the first tick decides it, so neither line flashes somewhere else.
			go.SetActive(false);
			return go;
		}

		private static void Line(Transform row, GameObject template, string name, string key, string words)
		{
			var copy = UnityEngine.Object.Instantiate(template, row, false);
			copy.name = name;
			// Activated in case the template line was inactive when copied.
			copy.SetActive(true);
			Set(copy.transform, "Text", words);
			Set(copy.transform, "key_bkg/Key", key);
		}

		private static void Set(Transform line, string path, string text)
		{
			var part = line.Find(path);
			var label = part != null ? part.GetComponent<TMP_Text>() : null;

			// A missing text part leaves the copy's original words instead of failing.
			if (label != null)
			{
				label.text = text;
			}
		}
	}

	public sealed class KwHelmKeysTicker : MonoBehaviour
	{
		private void Update()
		{
			try
			{
				KwHelmKeys.Tick();
			}
			catch (Exception err)
			{
				// Reported and swallowed so one bad frame does not stop later ticks.
				PatchGuard.Guard.Report(err, "Broadside helm keys");
			}
		}
	}
}
