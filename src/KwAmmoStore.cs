/*
 * Counts and removes named ammunition through one abstract interface, backed either by a player's
 * inventory or by a tally laid over another store. KwAmmoTally never changes its source on Remove:
 * it records the amounts and subtracts them from the source's count, so callers can plan
 * consumption without spending anything.
 */
using System.Collections.Generic;

namespace Broadside;

public abstract class KwAmmoStore
{
    public abstract int Count(string name);

    public abstract void Remove(string name, int amount);

    private static readonly KwPackStore Shared = new KwPackStore(null);

    /// <summary>
    /// One shared instance is reused, so a store returned earlier is repointed at the newest
    /// player's inventory by every later call.
    /// </summary>
    public static KwAmmoStore Pack(Player player)
    {
        Shared.Inventory = player.GetInventory();
        return Shared;
    }
}

public sealed class KwPackStore : KwAmmoStore
{
    public KwPackStore(Inventory inventory) => Inventory = inventory;

    public Inventory Inventory { get; set; }

    public override int Count(string name)
    {
        return Inventory == null ? 0 : Inventory.CountItems(name);
    }

    public override void Remove(string name, int amount)
    {
        Inventory?.RemoveItem(name, amount);
    }
}

public sealed class KwAmmoTally : KwAmmoStore
{
    private readonly KwAmmoStore source;
    private readonly Dictionary<string, int> taken = new Dictionary<string, int>();

    public KwAmmoTally(KwAmmoStore source) => this.source = source;

    public override int Count(string name)
    {
        // For example, a source holding 10 with 3 recorded here returns 7.
        return source.Count(name) - (taken.TryGetValue(name, out var used) ? used : 0);
    }

    public override void Remove(string name, int amount)
    {
        // Repeated removals of the same name add up; a name seen for the first time starts from 0.
        taken[name] = (taken.TryGetValue(name, out var used) ? used : 0) + amount;
    }
}
