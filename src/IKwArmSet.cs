using System.Collections.Generic;

namespace Broadside;

// A set of weapons the armory finds in the assembly.
public interface IKwArmSet
{
    IEnumerable<KwArmDef> Arms();
}
