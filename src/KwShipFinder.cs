/*
 * Keeps on the server a table of ship object ids, each with the time it was last heard of. The
 * table is filled by a one-time scan of each world's objects and by launch notices from clients. A
 * client asks with its player id, and the server answers through a routed call. The answer holds a
 * count, then the id, position and name of each ship whose creator or last helmsman matches.
 * Entries whose object has gone are dropped on a later ask once Grace has passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// Finding a player's ships when they are out beyond the loaded area.
//
// The server keeps a list of every ship it has heard of: those it finds
// in its world, and those it is told of when launched. Asked by a player,
// it answers with the ships that player made or last steered, each with
// its id, its position and its name.
public static class KwShipFinder
{
	public const string AskCall = "KW_ShipWhere";
	public const string AnswerCall = "KW_ShipsAre";
	public const string TellCall = "KW_ShipLaunched";

	/// <summary>
	/// Prefab hash that marks a ship object; both the scan and the lookups compare against it.
	/// </summary>
	private static readonly int Hash = "KW_ship".GetStableHashCode();
	// A ship the server cannot find for longer than this after it was
	// last heard of is dropped from the list.
	private const float Grace = 60f;

	// Every ship the server knows of, and when it was last heard of.
	private static readonly Dictionary<ZDOID, float> ships
		= new Dictionary<ZDOID, float>();
	// The world whose ships were already scanned.
	private static ZDOMan scanned;

	// The calls, set up with the routed rpc at game start.
	public static void Register(ZRoutedRpc rpc)
	{
		rpc.Register<long>(AskCall, (long sender, long player) =>
			PatchGuard.Guard.Run("Broadside ship pins",
				() => Answer(sender, player)));
		rpc.Register<ZDOID>(TellCall, (long _, ZDOID id) =>
			PatchGuard.Guard.Run("Broadside ship pins",
				() => Known(id)));
	}

	// A ship launched or built is told to the server.
	public static void Tell(ZDOID id)
	{
		ZRoutedRpc.instance?.InvokeRoutedRPC(TellCall, id);
	}

	private static bool Serving
	{
		get { return ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null; }
	}

	private static void Known(ZDOID id)
	{
		if (Serving)
		{
			// On clients the notice is ignored; on the server it adds the entry or refreshes its
			// time.
			ships[id] = Time.time;
		}
	}

	// The player's ships, sent back to whoever asked.
	private static void Answer(long sender, long player)
	{
		if (!Serving || player == 0)
		{
			return; // Not the server, or asked without knowing who.
		}
		List<ZDO> mine = Mine(player);
		ZPackage answer = new ZPackage();
		// The count goes first, so the reader knows how many id, position and name triples follow.
		answer.Write(mine.Count);
		foreach (ZDO zdo in mine)
		{
			answer.Write(zdo.m_uid);
			answer.Write(zdo.GetPosition());
			answer.Write(zdo.GetString(KwShipKeys.NameHash, "Ship"));
		}
		ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerCall, answer);
	}

	// Which ships are this player's, out of the ones the server knows of.
	// A ship no longer found is dropped once its grace has run out.
	private static List<ZDO> Mine(long player)
	{
		ZDOMan man = ZDOMan.instance;
		// A new ZDOMan, as after loading another world, triggers a full scan. Older entries are
		// not cleared, but they fail the lookup below and drop out once their grace is past.
		if (!ReferenceEquals(scanned, man))
		{
			Scan(man);
		}
		List<ZDO> mine = new List<ZDO>();
		List<ZDOID> gone = null;
		foreach (KeyValuePair<ZDOID, float> known in ships)
		{
			ZDO zdo = man.GetZDO(known.Key);
			if (zdo == null || zdo.GetPrefab() != Hash)
			{
				// A missing object stays listed for Grace seconds after it was last heard of: told
				// of at 100 s, it goes at the first ask after 160 s.
				if (Time.time - known.Value > Grace)
				{
					(gone ?? (gone = new List<ZDOID>())).Add(known.Key);
				}
				continue;
			}
			if (zdo.GetLong(KwShipKeys.ByHash, 0L) == player
				|| zdo.GetLong(KwShipKeys.HelmHash, 0L) == player)
			{
				mine.Add(zdo);
			}
		}
		// Removal waits until after the loop, since a Dictionary cannot be changed while it is
		// being enumerated.
		gone?.ForEach(id => ships.Remove(id));
		return mine;
	}

	// The ship stamped with this id, out of the ones the server knows of, or null.
	public static ZDO ById(long id)
	{
		ZDOMan man = ZDOMan.instance;
		if (id == 0 || man == null)
		{
			return null;
		}
		// Unlike Mine, this needs only a ZDOMan, not the server. It matches on the KwShipRiders id
		// key rather than on the prefab, and it removes no stale entries.
		if (!ReferenceEquals(scanned, man))
		{
			Scan(man);
		}
		foreach (ZDOID known in ships.Keys)
		{
			ZDO zdo = man.GetZDO(known);
			if (zdo != null && zdo.GetLong(KwShipRiders.IdHash, 0L) == id)
			{
				return zdo;
			}
		}
		return null;
	}

	// Every ship in the world, in one pass the first time this world is
	// asked about.
	private static void Scan(ZDOMan man)
	{
		scanned = man;
		foreach (ZDO obj in man.m_objectsByID.Values)
		{
			if (obj.GetPrefab() == Hash)
			{
				// Each ship found is stamped with the scan time, so it counts as freshly heard of.
				ships[obj.m_uid] = Time.time;
			}
		}
	}
}
