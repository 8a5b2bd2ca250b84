/*
 * Computes raised item stack limits and tracks which stack size is the original value and which is
 * one this code applied.
 */
using System;
namespace GearAndStorage.Core
{
    internal static class StackPolicy
    {
        internal static int Limit(int original, int increasePercent)
        {
            // Items whose limit is 1 or less are never raised.
            if (original <= 1) return original;
            int percent = Math.Max(0, Math.Min(500, increasePercent));
            // The percent is clamped to 0..500, and the result is rounded up and capped at 65535.
            // For example, 50 at 25% gives (50*125+99)/100 = 63.
            return (int)Math.Min(ushort.MaxValue, ((long)original * (100 + percent) + 99) / 100);
        }

        /// <summary>
        /// Saved amounts are trimmed only when the limit is 1 or less; larger stacks load as saved.
        /// </summary>
        internal static int LoadedAmount(int saved, int limit) => limit <= 1 ? Math.Min(saved, limit) : saved;
    }

    /// <summary>Separates the unchanged prefab value from our synchronized runtime value.</summary>
    internal sealed class StackBaseline
    {
        internal int Original { get; private set; }
        internal int Applied { get; private set; }
        private readonly System.Collections.Generic.HashSet<int> appliedValues = new System.Collections.Generic.HashSet<int>();
        internal StackBaseline(int original) { Original = Applied = original; appliedValues.Add(original); }
        internal int Update(int current, int percent)
        {
            // A current value that differs from the last applied one is taken as a new original,
            // and earlier applied values are forgotten.
            if (current != Applied) { Original = current; appliedValues.Clear(); appliedValues.Add(current); }
            Applied = StackPolicy.Limit(Original, percent);
            appliedValues.Add(Applied);
            return Applied;
        }
        /// <summary>
        /// Returns the original when current is one of the applied values; otherwise current is
        /// returned unchanged.
        /// </summary>
        internal int OriginalForCopy(int current) => appliedValues.Contains(current) ? Original : current;
    }
}
