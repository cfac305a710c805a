using System.Collections.Generic;

namespace Broadside;

// A set of items the armory finds in the assembly.
public interface IKwItemSet
{
    IEnumerable<KwItemDef> Items();
}
