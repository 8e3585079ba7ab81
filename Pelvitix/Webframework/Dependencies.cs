using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Pelvitix.Webframework
{
    /// <summary>
    /// Records directed relations between string keys and returns everything reachable from one
    /// key, ordered by the depth at which each was last reached.
    /// </summary>
    public class Dependencies
    {

        public void Clear()
        {
            _Relations.Clear();
        }
        public void Add(string src, string target)
        {
            // Duplicate pairs are ignored, so each relation is stored once no matter how often it
            // is added.
            if (_Relations.Find(rec => src == rec.Src && target == rec.Target) == null)
            {
                DepItem item = new DepItem();
                item.Src = src;
                item.Target = target;
                _Relations.Add(item);
            }
        }

        /// <summary>
        /// Returns a linearized list of all nodes being the target of a transitive dependency. <br/>
        /// The order is derived from the depth of the relations.
        /// </summary>
        /// <param name="src">is the start node of the relations to be examined.</param>
        public List<string> GetTagetKeys(string src)
        {
            List<string> list = new List<string>();
            // A null start key yields an empty list rather than an error.
            if (src != null)
            {
                int currCount = 0;
                int level = 0;

                KeyCollector collector = new KeyCollector();
                collector.Collect(src, level, _Relations, list);

                // start the loop: loop until the number of elements in the collector hasn't grown anymore
                while (currCount != collector.Count)
                {
                    level++;
                    currCount = collector.Count;
                    // Only the keys reached on the previous level are expanded with the higher level.
                    List<string> next = new List<string>();
                    // add all new relations per source key
                    foreach (string src_i in list)
                    {
                        collector.Collect(src_i, level, _Relations, next);
                    }
                    list = next;
                }
                // The final sort uses the last level stored per key, so a key reachable by both a
                // short and a long path is placed by the longer one when later passes reach it.
                collector.ToList(list, true);
            }
            return list;
        }

        private List<DepItem> _Relations = new List<DepItem>();

        [DebuggerDisplay("{Src} --> : {Target}")]
        class DepItem
        {
            internal string Src;
            internal string Target;
        }



        /// <summary>
        /// The Collector collects all transitive target relations and remembers its level<br/>
        /// The level may vary if there are several map paths.<br/>
        /// After the last level was passed as argument, the last assigned value is the valid one!
        /// </summary>
        class KeyCollector : IComparer<string>
        {
            public int Count
            {
                get { return _Order.Count; }
            }

            /// <summary>
            /// Keys missing from the map compare as level zero, because TryGetValue leaves the out
            /// value at its default.
            /// </summary>
            public int Compare(string s1, string s2)
            {
                int pos1, pos2;
                _Order.TryGetValue(s1, out pos1);
                _Order.TryGetValue(s2, out pos2);
                return pos1.CompareTo(pos2);
            }

            private Dictionary<string, int> _Order = new Dictionary<string, int>();
            /// <summary>
            /// Stores step for every target of src and adds each target once to reached.
            /// </summary>
            internal void Collect(string src, int step, List<DepItem> relations, List<string> reached)
            {
                foreach (DepItem item in relations)
                {
                    if (item.Src == src)
                    {
                        // Overwriting rather than adding keeps each key once and lets a later,
                        // deeper pass move it further back.
                        _Order[item.Target] = step;
                        if (!reached.Contains(item.Target))
                            reached.Add(item.Target);
                    }
                }
            }

            public void ToList(List<string> targets, bool sorted = false)
            {
                targets.Clear();
                foreach (KeyValuePair<string, int> kvp in _Order)
                {
                    targets.Add(kvp.Key);
                }
                if (sorted)
                {
                    targets.Sort(this);
                }
            }
        }
    }
}
