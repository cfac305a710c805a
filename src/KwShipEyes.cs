/*
 * Runs after every camera update. When the local player counts as inside, it puts the camera at
 * the eye, brings the near clip in and draws the player's renderers as shadow only. Otherwise it
 * restores every recorded renderer and the near clip, and lets KwShipSteady hold the view. The
 * static fields carry this between frames: hidden keeps each renderer's former shadow mode, near
 * keeps the camera's clip from before entering, and scanned keeps the last scan time.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

// The view of a player inside a ship: under one of its decks, or below
// the water's level on a ship with its own body. There the camera is put
// at the player's head, its near clip brought in, and the player's own
// body drawn as shadow only, so it does not block the view.
[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
public static class KwShipEyes
{
	// How far above the player's eye a deck still counts as over him.
	private const float Ceiling = 2.6f;
	// The near clip plane while inside.
	private const float Near = 0.05f;
	// How long one pass over the player's renderers holds.
	private const float Rescan = 0.5f;
	// How far under the water's level plus this the eye must be to count
	// as below the sea.
	private const float Margin = 0.35f;
	// A roof nearer than this counts even when it is only a cabin's.
	private const float LowRoof = 1.2f;

	private static readonly Dictionary<Renderer, ShadowCastingMode> hidden
		= new Dictionary<Renderer, ShadowCastingMode>();
	private static float scanned;
	/// <summary>
	/// -1 means no original clip is saved; Eyes saves it only once per stay inside, so later frames
	/// do not overwrite it with Near.
	/// </summary>
	private static float near = -1f;
	/// <summary>
	/// Built on first use in UnderDeck and reused afterwards.
	/// </summary>
	private static int mask;

	[HarmonyPostfix]
	private static void Postfix(GameCamera __instance)
	{
		KwShipBody.Step("Broadside ship eyes", () => Look(__instance));
	}

	private static void Look(GameCamera game)
	{
		Player player = Player.m_localPlayer;
		Camera camera = game.GetComponent<Camera>();
		if (player == null || camera == null || !Inside(player))
		{
			// Leave runs on every frame outside, even with a null camera; with nothing recorded
			// and no saved clip it changes nothing.
			Leave(camera);
			if (player != null)
			{
				KwShipSteady.Hold(game, player);
			}
			return;
		}
		KwShipSteady.Reset();
		Eyes(game, camera, player);
	}

	// The view at the player's head, lifted clear of the water if the sea
	// is inside the ship there.
	private static void Eyes(GameCamera game, Camera camera, Player player)
	{
		Vector3 head = player.m_eye.position;
		Ship ship = player.GetStandingOnShip();
		if (ship != null && KwShipSeaInside.SeaAt(ship, head))
		{
			// Where the sea is inside the ship, the camera is raised to at least the water level
			// plus the game's minimum water distance.
			head.y = Mathf.Max(head.y,
				Floating.GetLiquidLevel(head, 1f, LiquidType.All)
				+ game.m_minWaterDistance);
		}
		game.transform.position = head;
		if (near < 0f)
		{
			near = camera.nearClipPlane;
		}
		camera.nearClipPlane = Near;
		// The player's renderers are scanned again every half second, so renderers added in the
		// meantime get hidden too.
		if (hidden.Count == 0 || Time.time - scanned > Rescan)
		{
			Hide(player);
		}
	}

	// Under a ship's deck, or below the sea on a ship with its own body,
	// while free to move about.
	private static bool Inside(Player player)
	{
		// A player who is dead, attached, in a cutscene, has the blueprint camera out, or has no
		// eye never counts as inside.
		if (player.IsDead() || player.IsAttached() || player.InCutscene()
			|| KwBpCamera.Out || player.m_eye == null)
		{
			return false;
		}
		return UnderDeck(player) || BelowSea(player);
	}

	// The eye under the water's level, on a ship with its own body.
	private static bool BelowSea(Player player)
	{
		Ship ship = player.GetStandingOnShip();
		if (ship == null
			|| ship.GetComponent<KwShipBody>() == null)
		{
			return false;
		}
		Vector3 head = player.m_eye.position;
		// The eye must be below the liquid level plus Margin; water at 10 gives a threshold of
		// 10.35.
		return head.y < Floating.GetLiquidLevel(head, 1f, LiquidType.All)
			+ Margin;
	}

	// A deck over the player's eye: a ship's own deck, or a built deck
	// piece; a cabin roof or house part only when it is low.
	private static bool UnderDeck(Player player)
	{
		mask = mask != 0
			? mask
			: LayerMask.GetMask("piece", "vehicle");
		Vector3 eye = player.m_eye.position;
		if (!Physics.Raycast(eye, Vector3.up, out RaycastHit hit,
			Ceiling, mask, QueryTriggerInteraction.Ignore))
		{
			return false;
		}
		// Only a hit nearer than LowRoof lets a cabin roof or house part count. A roof 1.5 above
		// the eye does not count, but a deck 2.5 above does.
		bool low = hit.distance < LowRoof;
		// Colliders on a ship's own body are told apart by their names; any other hit is judged by
		// its piece's prefab name.
		if (hit.collider.GetComponentInParent<KwShipBody>() != null)
		{
			return hit.collider.name == "deck"
				|| (low && hit.collider.name == "cabin_roof");
		}
		Piece piece = hit.collider.GetComponentInParent<Piece>();
		string name = piece != null ? Utils.GetPrefabName(piece.gameObject) : "";
		return name == "KW_gen_deck" || (low && KwHouses.IsPart(name));
	}

	// Draws every renderer on the player as shadow only, each one
	// remembered with the state it had.
	private static void Hide(Player player)
	{
		scanned = Time.time;
		Transform visual = player.m_visual != null
			? player.m_visual.transform : player.transform;
		foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>())
		{
			// Renderers already recorded are skipped, so their first remembered mode is kept, not
			// the shadow-only mode set here.
			if (hidden.ContainsKey(renderer))
			{
				continue;
			}
			// Renderers that are already shadow-only are not recorded, so Leave never changes
			// them.
			if (renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
			{
				hidden[renderer] = renderer.shadowCastingMode;
				renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
			}
		}
	}

	private static void Leave(Camera camera)
	{
		foreach (KeyValuePair<Renderer, ShadowCastingMode> left in hidden)
		{
			// A renderer destroyed while hidden compares equal to null in Unity and is skipped.
			if (left.Key != null)
			{
				left.Key.shadowCastingMode = left.Value;
			}
		}
		hidden.Clear();
		if (camera != null && near >= 0f)
		{
			camera.nearClipPlane = near;
		}
		near = -1f;
	}
}
