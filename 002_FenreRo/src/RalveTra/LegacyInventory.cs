/*
 * Keeps a fixed list of hex digests and merges them into a caller's map from file name to accepted
 * digests, under the bootstrap package name. AddTo creates an ordinal set for that name when it is
 * missing, adds every digest, and returns the same dictionary it was given.
 */
using System.Collections.Generic;

namespace RalveTra {
    internal static class LegacyInventory {
        static readonly string[] Bootstrap = {
            "11bc9bfe591c73ee87979d6e1ea84628a5d7c47ab8c10d005b01fa201bd098ff",
            "1b91da92ba173ee67aa42f33fd634e0ef90a0530eae86a7461882e58cb12c598",
            "77267e3d0d13626157ce1c6869f71190a434cc30e92ac171d6fa95290f4c7937",
            "f0446b113f199388aed42199b354a3fbd3fb7d05f404f5a669ec1cc9b7e3eb1d",
            "201b780c55b0c1021c42a0e3a5f8b6b0226dc20b47d1f73983925f14f1024f55",
            "d30b61170254e29c80272f3315dfdabe71a29793c4a256d39d956ca889d860ae",
            "974d2488b67e8e3b727ea01fc7240bb62b8c3dc61c1267bbbffec94aea1bc2d9"
        };
        /// <summary>
        /// Yields the entries one at a time, so callers can read the digests but never get the
        /// array itself to change.
        /// </summary>
        internal static IEnumerable<string> BootstrapHashes { get { foreach (var hash in Bootstrap) yield return hash; } }
        internal static Dictionary<string, HashSet<string>> AddTo(Dictionary<string, HashSet<string>> known) {
            HashSet<string> bootstrap;
            if (!known.TryGetValue("valtaren.bootstrap.wotmod", out bootstrap))
                known["valtaren.bootstrap.wotmod"] = bootstrap = new HashSet<string>(System.StringComparer.Ordinal);
            // UnionWith skips digests that are already present, so calling AddTo twice on the same
            // map leaves the set unchanged.
            bootstrap.UnionWith(BootstrapHashes);
            return known;
        }
    }
}
