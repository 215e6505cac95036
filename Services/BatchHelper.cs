/*
 * Splits a sequence into consecutive chunks of at most maxItems by grouping on index divided by
 * maxItems. For example, five items with maxItems 2 give [a,b], [c,d], [e].
 */
using System.Collections.Generic;
using System.Linq;

namespace Services
{
    public static class BatchHelper
    {
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> items, int maxItems)
        {
            // Evaluation is deferred; a maxItems of 0 throws DivideByZeroException once the result
            // is enumerated.
            return items.Select((item, inx) => new { item, inx })
                        .GroupBy(x => x.inx / maxItems)
                        .Select(g => g.Select(x => x.item));
        }
    }
}
