/*
 * Merges and applies key/value diffs in which a key is a path of segments joined by "/", a null
 * value removes a key and everything under it, and an empty value marks a sub-object that was
 * added or entered. MergeDiff combines two such diffs, and the first one wins on keys and subtrees
 * they share. The ApplyPatch overloads write a diff into a settings collection, into a list of
 * items matched by name, or into a list matched by index. For list items, each item's group of
 * keys goes to that item's own ApplyPatch, with the item key plus "/" as the prefix to strip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorlaRex
{
    public class MergeUtils
    {
        /// <summary>
        /// Walks both diffs together in one pass, with k as the cursor into the sorted secondary
        /// list; primaryDiff is taken in its given order, so it must already be ordered the same
        /// way. Example: primary [("A",""),("A/x","1"),("B",null)] and secondary
        /// [("A/y","2"),("B/z","3"),("C","4")] give A, A/x, B, C. A/y and B/z are dropped because
        /// the primary diff rewrites A and removes B, and C is appended at the end.
        /// </summary>
        public static List<KeyValuePair<string, string>> MergeDiff(
            List<KeyValuePair<string, string>> primaryDiff,
            List<KeyValuePair<string, string>> secondaryDiff)
        {
            var res = new List<KeyValuePair<string, string>>();

            var secondaryDiffList = secondaryDiff.OrderBy(x => x.Key).ToList();

            KeyValuePair<string, string> secondaryItem = new KeyValuePair<string,string>();

            // skipPrefix and removePrefix hold the key of the last primary entry whose value was
            // empty or null. Primary keys under the first are copied through, and primary keys
            // under the second are dropped because the null entry already covers them.
            string skipPrefix = null;
            string removePrefix = null;

            int k = 0;

            foreach (var pKvp in primaryDiff)
            {
                // If skip previous region
                if (skipPrefix != null)
                {
                    // Skip
                    if (pKvp.Key.StartsWith(skipPrefix))
                    {
                        res.Add(pKvp);
                        continue;
                    }
                    // Reset
                    else
                    {
                        skipPrefix = null;
                    }
                }
                // If (Null) region started
                if (removePrefix != null)
                {
                    // Skip from primary once inside region
                    if (pKvp.Key.StartsWith(removePrefix))
                    {
                        continue;
                    }
                    // Reset
                    else
                    {
                        removePrefix = null;
                    }
                }

                // Skip from secondaryDiff until within or after region
                for (;
                    k < secondaryDiffList.Count &&
                    (secondaryItem = secondaryDiffList[k]).Key.CompareTo(pKvp.Key) <= 0;
                    k++)
                {
                    // A secondary key equal to the primary key, or a prefix of it such as its
                    // parent's marker, is not copied, so the primary entry takes its place;
                    // smaller keys are copied in order.
                    if (!pKvp.Key.StartsWith(secondaryItem.Key))
                    {
                        res.Add(secondaryItem);
                    }
                }

                // Skip secondary child keys
                // If within region
                while (k < secondaryDiffList.Count &&
                    (secondaryItem = secondaryDiffList[k]).Key.StartsWith(pKvp.Key))
                {
                    // Secondary keys that start with the primary key text, its children in sorted
                    // order, are skipped so the primary entry alone decides that subtree.
                    k++;
                }

                // If starting region, keep that fact for the next iteration
                if (pKvp.Value == string.Empty)
                {
                    skipPrefix = pKvp.Key;
                }
                // Null means the key should be removed, and everything inside
                else if (pKvp.Value == null)
                {
                    removePrefix = pKvp.Key;
                }

                res.Add(pKvp);
            }

            // Secondary keys sorting after the last primary key are appended unchanged.
            for (; k < secondaryDiffList.Count; k++)
            {
                res.Add(secondaryDiffList[k]);
            }

            return res;
        }

        /// <summary>
        /// Each key is made relative by cutting everything up to and including the first occurrence
        /// of skipUntil. For example, "Station[Name='A']/" turns "Station[Name='A']/Port" into
        /// "Port", and keys without it are used whole. A null value removes the setting; any other
        /// value, even an empty string, is stored through the indexer.
        /// </summary>
        public static void ApplyPatch(SOLTATROParameterCollection settings, List<KeyValuePair<string, string>> diff, string skipUntil)
        {
            foreach (var kvp in diff)
            {
                string key;
                int i;
                if (skipUntil != null && (i = kvp.Key.IndexOf(skipUntil)) != -1)
                {
                    key = kvp.Key.Substring(i + skipUntil.Length);
                }
                else
                {
                    key = kvp.Key;
                }

                if (kvp.Value == null)
                {
                    settings.Remove(key);
                }
                else
                {
                    settings[key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Keys are grouped by the text the built pattern matches. For "Station[Name='{0}']" the
        /// pattern is Station\[Name='([^']+)'\], so each group holds one item's keys in their diff
        /// order. If a group's first key is the item marker, null removes the item and empty finds
        /// or creates it; otherwise the group lists changes to an item that must already exist.
        /// </summary>
        public static void ApplyPatch<T>(IList<T> itemList,
            List<KeyValuePair<string, string>> diff,
            string format) where T : IPHMIObject, new()
        {
            // Only square brackets in format are escaped, and a name runs up to the next quote.
            Regex regex = new Regex(string.Format(
                format.Replace("[", "\\[").Replace("]", "\\]"), "([^']+)"));

            var baseDiff = diff.GroupBy(x => regex.Match(x.Key).Value);
            
            foreach (var elgr in baseDiff)
            {
                var name = regex.Match(elgr.Key).Groups[1].Value;

                // True only for the marker key itself, such as "Station[Name='A']";
                // "Station[Name='A']/Port" does not end with it. A marker whose value is neither
                // null nor empty matches neither branch below, and its group changes nothing.
                if (elgr.ElementAt(0).Key.EndsWith(string.Format(format, name)))
                {
                    // Remove
                    if (elgr.ElementAt(0).Value == null)
                    {
                        try
                        {
                            // First throws when no item has the name, and the empty catch makes
                            // removing an absent item a no-op.
                            itemList.Remove(itemList.First(x => x.Name == name));
                        }
                        catch
                        {
                        }
                    }
                    else if (elgr.ElementAt(0).Value == string.Empty)
                    {
                        bool inserted = false;
                        T item;
                        try
                        {
                            item = itemList.First(x => x.Name == name);
                        }
                        catch
                        {
                            // No item has this name, so a new T is named and added, and
                            // inserted=true lets its ApplyPatch clear it before applying.
                            item = new T();
                            item.Name = name;
                            itemList.Add(item);
                            inserted = true;
                        }

                        item.ApplyPatch(
                            elgr.Skip(1).ToList(),
                            string.Format(format, name) + "/",
                            inserted);
                    }
                }
                else
                {
                    // Any failure here, including no item with this name, becomes SOLTATROException.
                    try
                    {
                        itemList.First(x => x.Name == name).ApplyPatch(
                            elgr.ToList(),
                            string.Format(format, name) + "/",
                            false);
                    }
                    catch
                    {
                        throw new SOLTATROException("Applying patch internal error!");
                    }
                }
            }
        }
        /// <summary>
        /// Works like the named overload but addresses items by position: the {0} in format is
        /// matched as digits, and that number is the list index. Every key must contain a match,
        /// because an empty capture makes int.Parse throw FormatException when the groups are
        /// ordered.
        /// </summary>
        public static void ApplyOrderedPatch<T>(IList<T> itemList,
            List<KeyValuePair<string, string>> diff,
            string format) where T : IPHMIObject, new()
        {
            Regex regex = new Regex(string.Format(
                format.Replace("[", "\\[").Replace("]", "\\]"), "(\\d+)"));

            // Groups are taken in ascending index order, as the keys may come sorted as strings.
            var baseDiff = diff.GroupBy(x => regex.Match(x.Key).Value)
                .OrderBy(x => int.Parse(regex.Match(x.Key).Groups[1].Value));

            foreach (var elgr in baseDiff)
            {
                int i = int.Parse(regex.Match(elgr.Key).Groups[1].Value);

                if (elgr.ElementAt(0).Key.EndsWith(string.Format(format, i)))
                {
                    // Remove
                    if (elgr.ElementAt(0).Value == null)
                    {
                        // A removal truncates the list, removing from the end down to i so the
                        // remaining indexes stay valid. Example: with 5 items and i=3, indexes 4
                        // then 3 go, leaving 3 items. At or past the end nothing happens, so later
                        // null markers for higher indexes have no effect.
                        for (int j = itemList.Count - 1; j >= i; j--)
                        {
                            itemList.RemoveAt(j);
                        }
                    }
                    else if (elgr.ElementAt(0).Value == string.Empty)
                    {
                        bool inserted = false;
                        T item;
                        // A new item is appended, not inserted at i; added indexes follow the
                        // existing ones, and the groups come in ascending order.
                        if (i >= itemList.Count)
                        {
                            item = new T();
                            itemList.Add(item);
                            inserted = true;
                        }
                        else
                        {
                            item = itemList[i];
                        }

                        item.ApplyPatch(
                            elgr.Skip(1).ToList(),
                            string.Format(format, i) + "/",
                            inserted);
                    }
                }
                else
                {
                    // An index past the end, or any failure inside the item's ApplyPatch, is
                    // rethrown as SOLTATROException.
                    try
                    {
                        itemList[i].ApplyPatch(
                            elgr.ToList(),
                            string.Format(format, i) + "/",
                            false);
                    }
                    catch
                    {
                        throw new SOLTATROException("Applying patch internal error!");
                    }
                }
            }
        }
    }
}
