/*
 * Splits a payment across ordered sources greedily, draining each source fully before moving on to
 * the next.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace GearAndStorage.Core
{
    public static class PaymentPlanner
    {
        public static int[] Allocate(IReadOnlyList<int> available, int amount)
        {
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            var result = new int[available.Count];
            for (int i = 0; i < available.Count; i++)
            {
                if (available[i] < 0) throw new ArgumentOutOfRangeException(nameof(available));
                int take = Math.Min(amount, available[i]);
                result[i] = take;
                amount -= take;
            }
            // The result is null when the sources together fall short. For example, available
            // [3,4] with amount 5 gives [3,2], and amount 9 gives null.
            return amount == 0 ? result : null;
        }
    }
}
