/*
 * Compares two versions of a collection and lists the changes as key/value pairs in the form
 * MergeUtils applies. A null value removes a key, an empty value marks an object added whole, and
 * any other value is the new setting. Parameters and named items are paired by a merge walk over
 * both lists sorted by name, and indexed items are paired by position. A nested object's own Diff
 * output is prefixed with that item's key and "/".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorlaRex
{
    class SOLTATRODiff
    {
        #region Internal tools

        /// <summary>
        /// Example: base {a=1, b=2} and other {b=3, c=4} give (a,null), (b,"3"), (c,"4").
        /// Parameters whose values are equal give no entry.
        /// </summary>
        public static List<KeyValuePair<string, string>> Diff(IList<SOLTATROParameter> baseItems,
            IList<SOLTATROParameter> otherItems)
        {
            var diff = new List<KeyValuePair<string, string>>();

            // A null list is treated as empty, which is how Diff(null) on an object lists all of
            // its content as additions.
            var baseList = baseItems != null ?
                baseItems.OrderBy(x => x.Name).ToList() :
                new List<SOLTATROParameter>();

            var otherList = otherItems != null ?
                otherItems.OrderBy(x => x.Name).ToList() :
                 new List<SOLTATROParameter>();

            SOLTATROParameter baseParameter = null;
            int i = 0;

            foreach (var otherParameter in otherList)
            {
                // The condition sets baseParameter, so whenever i < Count below it holds baseList[i].
                while (i < baseList.Count && (baseParameter = baseList[i]).Name.CompareTo(otherParameter.Name) < 0)
                {
                    diff.Add(new KeyValuePair<string, string>(baseParameter.Name, null));
                    i++;
                }

                if (i < baseList.Count && otherParameter.Name.CompareTo(baseParameter.Name) == 0)
                {
                    if (baseParameter.Value != otherParameter.Value)
                    {
                        diff.Add(new KeyValuePair<string, string>(baseParameter.Name, otherParameter.Value));
                    }
                    i++;
                }
                else
                {
                    diff.Add(new KeyValuePair<string, string>(otherParameter.Name, otherParameter.Value));
                }
            }

            for (; i < baseList.Count; i++)
            {
                diff.Add(new KeyValuePair<string, string>(baseList[i].Name, null));
            }

            return diff;
        }

        /// <summary>
        /// A matched item gives no marker, only its inner changes, so an unchanged item produces no
        /// keys at all. An item only in otherItems gives the "" marker followed by its whole
        /// content from Diff(null). An item only in baseItems gives just the null marker, with no
        /// child keys.
        /// </summary>
        public static List<KeyValuePair<string, string>> Diff<T>(IList<T> baseItems,
            IList<T> otherItems,
            string format) where T : IPHMIObject
        {
            var diff = new List<KeyValuePair<string, string>>();

            var baseList = baseItems != null ?
                baseItems.OrderBy(x => x.Name).ToList() :
                new List<T>();

            var otherList = otherItems != null ?
                otherItems.OrderBy(x => x.Name).ToList() :
                 new List<T>();

            IPHMIObject baseObject = null;
            int i = 0;

            foreach (var otherObject in otherList)
            {
                // Find in baseList skipping any not found items
                while (i < baseList.Count && (baseObject = baseList[i]).Name.CompareTo(otherObject.Name) < 0)
                {
                    diff.Add(new KeyValuePair<string, string>(string.Format(format, baseObject.Name), null));
                    i++;
                }

                List<KeyValuePair<string, string>> innerDiff;
                // Found
                if (i < baseList.Count && baseObject.Name.CompareTo(otherObject.Name) == 0)
                {
                    innerDiff = baseObject.Diff(otherObject);
                    i++;
                }
                // Just add - not existent in base object
                else
                {
                    diff.Add(new KeyValuePair<string, string>(string.Format(format, otherObject.Name),
                        string.Empty));

                    innerDiff = otherObject.Diff(null);
                }

                foreach (var kvp in innerDiff)
                {
                    diff.Add(
                        new KeyValuePair<string, string>(
                            string.Format(format, otherObject.Name) + "/" + kvp.Key, 
                            kvp.Value));
                }
            }

            for (; i < baseList.Count; i++)
            {
                diff.Add(new KeyValuePair<string, string>(
                    string.Format(format, baseList[i].Name),
                    null));
            }

            return diff;
        }

        /// <summary>
        /// Items are paired by index without sorting. Example: 2 base and 4 other items give inner
        /// diffs for 0 and 1, then a "" marker with full content for 2 and for 3. With 4 base and 2
        /// other items, null markers come for 2 and 3, and ApplyOrderedPatch's truncation at 2
        /// already covers 3.
        /// </summary>
        public static List<KeyValuePair<string, string>> OrderedDiff<T>(IList<T> baseItems,
            IList<T> otherItems,
            string format) where T : IPHMIObject
        {
            var diff = new List<KeyValuePair<string, string>>();

            var baseList = baseItems != null ?
                baseItems.ToList() :
                new List<T>();

            var otherList = otherItems != null ?
                otherItems.ToList() :
                 new List<T>();

            for (int i = 0; i < otherList.Count; i++)
            {
                List<KeyValuePair<string, string>> innerDiff;
                if (i < baseList.Count)
                {
                    var baseObject = baseList[i];
                    innerDiff = baseObject.Diff(otherList[i]);
                }
                else
                {
                    diff.Add(new KeyValuePair<string, string>(string.Format(format, i),
                        string.Empty));

                    innerDiff = otherList[i].Diff(null);
                }

                foreach (var kvp in innerDiff)
                {
                    diff.Add(
                        new KeyValuePair<string, string>(
                            string.Format(format, i) + "/" + kvp.Key,
                            kvp.Value));
                }
            }

            for (int i = otherList.Count; i < baseList.Count; i++)
            {
                diff.Add(new KeyValuePair<string, string>(
                    string.Format(format, i),
                    null));
            }

            return diff;
        }

        /// <summary>
        /// The comparison depends on order, so the same pairs in another order count as different.
        /// Keys and values are compared with string ==, which is ordinal and treats two nulls as
        /// equal.
        /// </summary>
        public static bool Equal(List<KeyValuePair<string, string>> diff1,
            List<KeyValuePair<string, string>> diff2)
        {
            // length does not match
            if (diff1.Count != diff2.Count)
            {
                return false;
            }

            for (int i = 0; i < diff1.Count; i++)
            {
                if (diff1[i].Key != diff2[i].Key ||
                    diff1[i].Value != diff2[i].Value)
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}
