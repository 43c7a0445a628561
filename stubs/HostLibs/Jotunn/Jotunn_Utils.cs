// Stand-in for Jotunn.Utils, written from the mod's calls: the network compatibility attribute.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }

        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness)
        {
            Level = level; Strictness = strictness;
        }
    }
}
