using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>Grants this assembly access to the non-public members of the
    /// named assembly.</summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : global::System.Attribute
    {
        /// <summary>
        /// The runtime reads the name from the attribute's metadata, so nothing is stored.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
