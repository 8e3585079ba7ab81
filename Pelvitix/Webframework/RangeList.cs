/*
 * Stores IRangeListItem objects in a SortedList under upper-cased keys and finds the run of keys
 * that start with a search prefix. Add stores keys upper-cased and the indexer reads them
 * upper-cased, so lookups ignore case, and GetRange upper-cases the search text the same way. The
 * boolean GetRange calls FindMinValue for the first matching index and FindMaxValue for the last.
 * Both depend on the sort order keeping all keys with a shared prefix next to each other. The
 * overloads that return lists copy each match's Content, up to a maximum count.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Pelvitix.Webframework
{
	/// <summary>
	/// Verwaltung eines Bereiches aus einer Liste.
	/// </summary>
	public class RangeList : SortedList
	{
        /// <summary>
        /// Cap used by the two-argument GetRange, which asks for one entry more than this, 11 in
        /// all.
        /// </summary>
        public const int DefaultMaxValues = 10;

		public void Add(string key, IRangeListItem value)
		{
			// Null keys are dropped without notice. Other keys are stored upper-cased through the
			// inherited setter, which replaces any item already stored under the same key.
			if (key != null)
				this[key.ToUpper()] = value;
		}

        /// <summary>
        /// Ãbernimmt einen Array mit IRangeListItem-Objekten. Bisherige Items werden vorher entfernt.
        /// </summary>
        /// <param name="lst">Der neue Array</param>
        public void ReadList(IRangeListItem[] lst)
        {
            Clear();
            // Because Add skips null keys, items whose Key is null are left out of the new list.
            if (lst != null)
                foreach (var it in lst)
                    Add(it.Key, it);
        }

        public override object this[object key]
        {
            get
            {
                // Null and non-string keys return null before reaching the base lookup. String
                // keys are upper-cased to match how Add stores them.
                if ((key == null) || !(key is string))
                    return null;
                return base[((string)key).ToUpper()];
            }
        }

        /// <summary>
        /// Einen passenden String ermitteln
        /// </summary>
        /// <param name="sessionID">sessionID</param>
        /// <param name="searchString">Suchstring</param>
        /// <param name="minIdx">niedrigster Index</param>
        /// <param name="maxIdx">Hoechster Index</param>
        /// <returns>True, wenn ein Wert gefunden wurde.</returns>
        public bool GetRange(string sessionID, string searchString, out int minIdx, out int maxIdx)
        {
            // Every early false return leaves the outputs as an empty range, 0 to -1.
            minIdx = 0;
            maxIdx = -1;
            if (searchString == null)
                return false;
            if (Count == 0)
                return false;
            minIdx = 0;
            maxIdx = Count - 1;
            searchString = searchString.ToUpper();
            // Abschliessenden Bindestrich entfernen
            if ((searchString.EndsWith("-")) && (searchString.Length > 1))
            {
                // With a trailing hyphen, "AB-" first finds every key starting with "AB", then
                // narrows that range to keys starting with "AB-". For keys AB, AB-1, AB-2 the
                // first pass gives 0..2 and the narrowing gives 1..2. A lone "-" is not split off
                // and is searched as it stands.
                string searchStringN = searchString.Substring(0, searchString.Length - 1);
                minIdx = FindMinValue(searchStringN, minIdx, maxIdx);
                if (minIdx < 0)
                    return false;
                maxIdx = FindMaxValue(searchStringN, minIdx, maxIdx);
                for (int i = minIdx; i <= maxIdx; i++)
                {
                    string key = (string)GetKey(i);
                    if (key.StartsWith(searchString))
                    {
                        minIdx = i;
                        break;
                    }
                }
                // If the forward scan matched nothing, minIdx still points at the start of the
                // wider range, so this recheck is what reports that no key has the full prefix.
                if (!((string)GetKey(minIdx)).StartsWith(searchString))
                    return false;
                for (int i = maxIdx; i >= minIdx; i--)
                {
                    string key = (string)GetKey(i);
                    if (key.StartsWith(searchString))
                    {
                        maxIdx = i;
                        break;
                    }
                }
                return minIdx <= maxIdx;
            }
            else
            {
                // Without a trailing hyphen the two searches give the range directly. For keys A,
                // AB, ABC, B and the search "AB", FindMinValue returns 1 and FindMaxValue returns
                // 2.
                minIdx = FindMinValue(searchString, minIdx, maxIdx);
                if (minIdx < 0)
                    return false;
                maxIdx = FindMaxValue(searchString, minIdx, maxIdx);
            }
            return true;
        }

        public int GetRange(string sessionID, string searchString, int maxValues, List<string> result)
        {
            int minIdx;
            int maxIdx;

            int matchCount = 0;

            if (GetRange(sessionID, searchString, out minIdx, out maxIdx))
            {
                // matchCount counts every match, even when fewer are copied. With 15 matches and
                // maxValues 11, the loop adds 11 items and the method returns 15.
                matchCount = (maxIdx - minIdx) + 1;// hinzugefuegte werte zaehlen
                if (matchCount > maxValues)
                    maxIdx = minIdx + maxValues - 1;
                for (int i = minIdx; i <= maxIdx; i++)
                {
                    IRangeListItem item = (IRangeListItem)GetByIndex(i);
                    result.Add(item.Content);
                }
            }
            return matchCount;
        }

        /// <summary>
        /// Einen passenden String ermitteln
        /// </summary>
        /// <param name="sessionID">aktuelle Sitzung</param>
        /// <param name="searchString">Text, der im Bereich gesucht wird</param>
        /// <returns>String-Liste mit den gefundenen Elementen.</returns>
        public List<string> GetRange(string sessionID, string searchString)
        {
            // A normal search asks for DefaultMaxValues + 1 items, so a result with 11 entries
            // shows that more than 10 keys matched.
            int maxValues;
            // Spezialfall Liste zurückgeben?
            if (searchString == "@@ALL")
            {
                // "@@ALL" searches for the empty string, which every key starts with, so the whole
                // list is returned without a cap.
                searchString = String.Empty;
                maxValues = Int32.MaxValue;
            }
            else
                maxValues = DefaultMaxValues + 1;
            List<string> result = new List<string>();
            GetRange(sessionID, searchString, maxValues, result);
            return result;
        }

        private int FindMinValue(string searchString, int minIdx, int maxIdx)
        {
            // Binary search that narrows minIdx..maxIdx around the place where searchString would
            // sort. It stops when the range is one wide or neither end can move. The loop below
            // then scans forward for the first key with the prefix, or returns -1.
            for (; minIdx < maxIdx; )
            {
                int mid = (minIdx + maxIdx) / 2;
                string key = (string)GetKey(mid);
                if ((mid > minIdx) && (key.CompareTo(searchString) <= 0))
                    minIdx = mid;
                else if ((mid < maxIdx) && (key.CompareTo(searchString) >= 0))
                    maxIdx = mid;
                else
                    // Siehe http://www.dotnetperls.com/break
                    break;
            }
            for (int i = minIdx; i <= maxIdx; i++)
            {
                string key = (string)GetKey(i);
                if (key.StartsWith(searchString))
                    return i;
            }
            return -1;
        }

        private int FindMaxValue(string searchString, int minIdx, int maxIdx)
        {
            // minIdx moves up while the midpoint key still has the prefix, and maxIdx moves down
            // while it does not. Afterwards minIdx holds the last matching index found, and the
            // method returns it.
            for (; minIdx < maxIdx; )
            {
                // Rounds up so mid moves past minIdx and the loop keeps making progress.
                int mid = (minIdx + maxIdx + 1) / 2;
                string key = (string)GetKey(mid);
                bool startsWith = key.StartsWith(searchString);
                if ((mid < maxIdx) && !startsWith)
                    maxIdx = mid;
                else if ((mid > minIdx) && startsWith)
                    minIdx = mid;
                else
                    break;
            }
            // This loop checks only index maxIdx - 1 when it is at least maxIdx, so its body never
            // runs and minIdx is always returned.
            for (int i = maxIdx - 1; i >= maxIdx; i--)
            {
                string key = (string)GetKey(i);
                if (key.StartsWith(searchString))
                    return i;
            }
            return minIdx;
        }
	}
}
