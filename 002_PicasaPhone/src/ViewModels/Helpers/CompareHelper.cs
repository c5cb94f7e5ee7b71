using System;
using System.Collections.Generic;
using System.Linq;

namespace PicasaPhone.ViewModels.Helpers
{
    /// <summary>
    /// Provides diff functions
    /// </summary>
    static class CompareHelper
    {
        /// <summary>
        /// Transforms from to to, causing insert, delete and replace operations
        /// </summary>
        public static void Compare<T>(
            IList<T> from, IList<T> to,
            IEqualityComparer<T> comparer,
            Action<int, T> insert,
            Action<int, T, T> replace, 
            Action<int> remove)
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");
            if (comparer == null) throw new ArgumentNullException("comparer");
            if (insert == null) throw new ArgumentNullException("insert");
            if (replace == null) throw new ArgumentNullException("replace");
            if (remove == null) throw new ArgumentNullException("remove");
            // Both dictionaries use the given comparer, so items count as the same whenever the
            // comparer says they are equal.
            Dictionary<T, T> moveToValues = new Dictionary<T, T>(comparer);
            Dictionary<T, object> toSet = new Dictionary<T, object>(comparer);
            for (int toIdx = 0; toIdx < to.Count; ++toIdx)
            {
                toSet[to[toIdx]] = null;
            }
            // Removes from the end first so earlier indexes in from stay valid while removing.
            for (int fromIdx = from.Count - 1; fromIdx >= 0; --fromIdx)
            {
                T item = from[fromIdx];
                if (toSet.ContainsKey(item))
                {
                    moveToValues[item] = item; // Move these to new index
                }
                else
                {
                    remove(fromIdx);
                }
            }
            for (int toIdx = 0; toIdx < to.Count; ++toIdx)
            {
                T item = to[toIdx];
                T moveFrom;
                if (moveToValues.TryGetValue(item, out moveFrom))
                {
                    // replace receives the surviving from item and the matching to item, so the
                    // caller can keep the old instance at the new index.
                    replace(toIdx, moveFrom, item);
                }
                else
                {
                    insert(toIdx, item);
                }
            }
        }
    }
}
