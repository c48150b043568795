/*
 * Holds plain data types and helpers for planning: a snapshot that captures and restores a list
 * along with a per-item count, a greedy allocator that turns needs into withdrawals from stocks,
 * and parsers for comma lists and INI-style sections. The helpers keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MagicHammer
{
    /// <summary>
    /// Captures item references and their counts; Restore writes the counts back first and then
    /// replaces the destination's contents with the captured items in their original order.
    /// </summary>
    sealed class ReferenceSnapshot<T> where T : class
    {
        readonly T[] items;
        readonly int[] counts;

        internal ReferenceSnapshot(IEnumerable<T> source, Func<T, int> getCount)
        {
            // ToArray takes a copy, so later changes to the source sequence do not alter the
            // snapshot.
            items = source.ToArray();
            counts = items.Select(getCount).ToArray();
        }

        internal void Restore(IList<T> destination, Action<T, int> setCount)
        {
            for (int i=0; i<items.Length; i++)
                setCount(items[i], counts[i]);

            destination.Clear();
            foreach (var item in items)
                destination.Add(item);
        }
    }

    internal sealed class Need
    {
        internal string Key;
        internal int Amount;
    }

    internal sealed class Stock
    {
        internal string Key;
        internal int Available;
        internal object Tag;
    }

    internal sealed class Withdrawal
    {
        internal Stock Stock;
        internal int Amount;
    }

    internal static class Planning
    {
        /// <summary>
        /// Needs with a non-positive amount are dropped and needs with the same key are summed;
        /// stocks are drawn on in list order. For needs wood 3 and wood 4 with stocks wood 5 and
        /// wood 10, the result is 5 from the first stock and 2 from the second. Any shortfall
        /// returns null and discards the partial plan.
        /// </summary>
        internal static List<Withdrawal> Create(IEnumerable<Need> needs,
            IList<Stock> stocks)
        {
            var result = new List<Withdrawal>();
            foreach (var group in needs.Where(n => n.Amount > 0).GroupBy(n => n.Key))
            {
                int remaining = group.Sum(n => n.Amount);
                foreach (var stock in stocks.Where(s => s.Key == group.Key))
                {
                    // A negative Available counts as zero, so it contributes nothing and produces
                    // no withdrawal.
                    int taken = Math.Min(remaining, Math.Max(0, stock.Available));
                    if (taken > 0)
                        result.Add(new Withdrawal { Stock = stock, Amount = taken });
                    remaining -= taken;
                    if (remaining == 0)
                        break;
                }
                if (remaining > 0)
                    return null;
            }
            return result;
        }

        /// <summary>
        /// Empty entries are dropped and matching ignores case, e.g. " Wood, ,stone,WOOD" gives
        /// {Wood, stone}.
        /// </summary>
        internal static HashSet<string> ParseList(string text)
        {
            return new HashSet<string>(
                text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads key=value pairs from every section whose header matches, ignoring case; lines
        /// before any header are ignored, later duplicate keys overwrite earlier ones, and text
        /// after # or ; in a value is cut off.
        /// </summary>
        internal static Dictionary<string, string>
            ReadSection(IEnumerable<string> lines,
                string section)
        {
            var result = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            bool active = false;
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                    active = string.Equals(line.Substring(1,
                        line.Length - 2).Trim(), section,
                        StringComparison.OrdinalIgnoreCase);
                else
                { int i = line.IndexOf('=');
                  // The i > 0 check requires a non-empty key before '='.
                  if (active && i > 0)
                      result[line.Substring(0, i).Trim()] = line.Substring(i + 1)
                          .Split(new[] { '#', ';' })[0].Trim(); }
            }
            return result;
        }
    }
}
