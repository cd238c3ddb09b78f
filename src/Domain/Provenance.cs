/*
 * Moves currency amounts between lists of lot ranges. Take consumes ranges from the front of a
 * source list and changes that list in place, Copy slices every range whole into a new list, and
 * Create makes a single range with a fresh lot id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroTec.Domain
{
    public static class Provenance
    {
        public static List<LotRange> Take(List<LotRange> source, long quantity)
        {
            // The whole source is summed before anything is removed, so a shortfall throws with
            // the source untouched. A quantity of zero returns an empty list.
            if (quantity < 0 || source.Sum(r => r.Count) < quantity) throw new InvalidOperationException("Currency conservation failure");
            List<LotRange> result = new List<LotRange>();
            while (quantity > 0)
            {
                LotRange first = source[0];
                long taken = Math.Min(quantity, first.Count);
                result.Add(first.Slice(0, taken));
                quantity -= taken;
                // Example: taking 5 from ranges counting 3 and 4 removes the first range whole,
                // then advances the second range's start by 2 and leaves it with a count of 2.
                if (taken == first.Count) source.RemoveAt(0);
                else { first.Start = checked(first.Start + taken); first.Count -= taken; }
            }
            return result;
        }
        public static List<LotRange> Copy(IEnumerable<LotRange> source) => source.Select(r => r.Slice(0, r.Count)).ToList();
        public static LotRange Create(long count, bool fresh, string run) => new LotRange { Lot = Guid.NewGuid().ToString("N"), Count = count, Fresh = fresh, Run = run };
    }
}
