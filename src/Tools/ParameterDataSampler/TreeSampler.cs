using System.Collections.Generic;
using System.Linq;

namespace GH_Plugin.InlineChat.Tools.ParameterDataSampler
{
    /// <summary>
    /// Chooses which indices to sample from a list of length n.
    /// </summary>
    public static class TreeSampler
    {
        // One item per band.
        public const int SAMPLE_COUNT = 1;

        // First N + last N + middle N (in-order, indices semantically sorted ascending).
        // If the count is small enough that all three bands would overlap (n <= 3*sampleCount),
        // collapse to the full ascending range — no point producing a "middle" band that
        // duplicates the head and tail.
        public static List<int> ComputeSampleIndices(int n, int sampleCount)
        {
            if (n <= 0 || sampleCount <= 0) return new List<int>();
            // For example, with n=3 and a count of 1, this returns 0, 1, 2, which is every index.
            if (n <= 3 * sampleCount) return Enumerable.Range(0, n).ToList();

            var set = new SortedSet<int>();
            for (int i = 0; i < sampleCount; i++) set.Add(i);
            for (int i = 0; i < sampleCount; i++) set.Add(n - 1 - i);

            // For example, with n=10 and sampleCount=1, middle is (10-1)/2 = 4, which gives 0, 4
            // and 9. The SortedSet removes any overlap and keeps the indices in ascending order.
            int middle = (n - sampleCount) / 2;
            for (int i = 0; i < sampleCount; i++) set.Add(middle + i);

            return set.ToList();
        }
    }
}
