/*
 * Keeps a deadline three seconds after each marking for every marked target, and doubles each
 * quantity in a list of object/count pairs. Marking prunes expired entries first, and Take
 * consumes a mark whether or not it is still within its deadline.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Mivolor
{
    internal sealed class ChainLoot
    {
        private readonly Dictionary<ZDOID, double> marks = new Dictionary<ZDOID, double>();
        private readonly List<ZDOID> expired = new List<ZDOID>();

        public void Mark(ZDOID target, double now)
        {
            expired.Clear();
            foreach (KeyValuePair<ZDOID, double> mark in marks)
                if (mark.Value < now)
                    expired.Add(mark.Key);
            foreach (ZDOID key in expired)
                marks.Remove(key);
            marks[target] = now + 3.0;
        }

        public void Forget(ZDOID target)
        {
            marks.Remove(target);
        }

        public bool Take(ZDOID target, double now)
        {
            // The mark is removed before the deadline is checked, so a second Take for the same
            // target returns false.
            return marks.Remove(target, out double deadline) && now <= deadline;
        }

        public void Clear()
        {
            marks.Clear();
        }

        public static void DoubleQuantities(List<KeyValuePair<GameObject, int>> items)
        {
            for (int index = 0; index < items.Count; index++)
            {
                KeyValuePair<GameObject, int> item = items[index];
                // Values above 0x3FFFFFFF would overflow when doubled, so they saturate at
                // int.MaxValue; a count of 5 becomes 10.
                int amount = item.Value > 0x3FFFFFFF ? int.MaxValue : item.Value * 2;
                items[index] = new KeyValuePair<GameObject, int>(item.Key, amount);
            }
        }
    }
}
