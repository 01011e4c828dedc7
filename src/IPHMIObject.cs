/*
 * Contract for named objects that can be cloned, diffed against another object into key/value
 * pairs, and patched.
 */
using System.Collections.Generic;

namespace LorlaRex
{
    public interface IPHMIObject 
    {
        string Name { get; set; }

        IPHMIObject Clone();

        List<KeyValuePair<string, string>> Diff(IPHMIObject other);

        void ApplyPatch(List<KeyValuePair<string, string>> diff, string skipUntil, bool clearBeforeApply);
    }
}
