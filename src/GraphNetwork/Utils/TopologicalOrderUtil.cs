using System;
using System.Collections.Generic;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.GraphNetwork.Utils;

/// <summary>
/// Handles topological ordering calculations for nodes.
/// </summary>
public static class TopologicalOrderUtil
{
    private const string CLASS_NAME = nameof(TopologicalOrderUtil);

    /// <summary>
    /// Computes longest-path layer positions for nodes.
    /// Each node's layer is determined by the longest path from root nodes (sources).
    /// </summary>
    /// <typeparam name="TKey">Type used to identify nodes (e.g. InstanceGuid, int, MongoId).</typeparam>
    /// <param name="nodeKeys">All node keys/identifiers that need layers.</param>
    /// <param name="getPredecessors">Function returning incoming connections for each node key.</param>
    /// <param name="keyComparer">Optional custom equality comparer for TKey. Defaults to EqualityComparer&lt;TKey&gt;.Default.</param>
    /// <returns>Dictionary mapping each node key to its layer index.</returns>
    public static Dictionary<TKey, int> ComputeLongestPathLayers<TKey>(
        IEnumerable<TKey> nodeKeys,
        Func<TKey, IEnumerable<TKey>> getPredecessors,
        IEqualityComparer<TKey>? keyComparer = null)
    {
        if (nodeKeys == null) throw new ArgumentNullException(nameof(nodeKeys));
        if (getPredecessors == null) throw new ArgumentNullException(nameof(getPredecessors));

        // Both the cache and the cycle guard share this comparer, so keys that are equal for it
        // count as one node.
        var comparer       = keyComparer ?? EqualityComparer<TKey>.Default;
        var pathLengths    = new Dictionary<TKey, int>(comparer);
        var visiting       = new HashSet<TKey>(comparer); // cycle guard

        // Depth-first longest-path recursion
        int LongestPathTo(TKey id)
        {
            if (pathLengths.TryGetValue(id, out var cached))
                return cached;

            // A key already on the current recursion path means a loop; the key is cached as 0 so
            // the recursion ends.
            if (!visiting.Add(id))
            {
                DevelopmentLogger.LogWarning(CLASS_NAME, $"Cycle detected at key={id}; clamping to layer 0");
                pathLengths[id] = 0;          // break the cycle
                return 0;
            }

            var maxIncoming = 0;
            var predecessors = getPredecessors(id);

            // A null predecessor result is treated like no predecessors, so the node becomes a
            // root at layer 0.
            if (predecessors != null)
            {
                foreach (var srcId in predecessors)
                {
                    // Each predecessor adds one layer. For C→B→A, C is 0, B is 1 and A is 2.
                    var lengthViaSource = LongestPathTo(srcId) + 1;
                    if (lengthViaSource > maxIncoming)
                        maxIncoming = lengthViaSource;
                }

            }

            visiting.Remove(id);
            // This overwrites any 0 cached while the loop was being broken, so only nodes read
            // during that loop keep the clamped value.
            pathLengths[id] = maxIncoming;
            return maxIncoming;
        }

        foreach (var key in nodeKeys)
        {
            // Predecessors reached through recursion are also added to the result, even when they
            // are not in nodeKeys.
            if (!pathLengths.ContainsKey(key))
                LongestPathTo(key);
        }

        return pathLengths;
    }
}
