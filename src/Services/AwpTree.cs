/*
 * Indexes element records by their CWA, CWP and IWP tags for cascading selection and filtering.
 * Register feeds two structures from each record: CwaTree, which lists the distinct CWPs and IWPs
 * under each CWA for the Get methods, and _byTriple, which groups records by their exact trimmed
 * triple for Filter. AwpTreeBuilder registers a whole list at once, and all comparisons ignore
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalviLia.Services;

public sealed class AwpTree
{
    /// <summary>CWA → CWP → set of IWP (case-insensitive, distinct).</summary>
    public Dictionary<string, Dictionary<string, HashSet<string>>> CwaTree { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, List<ElementRecord>> _byTriple =
        new(StringComparer.OrdinalIgnoreCase);

    public void Register(ElementRecord rec)
    {
        var cwa = (rec.Cwa ?? "").Trim();
        // Records without a CWA after trimming are left out of both structures, so no filter can
        // return them.
        if (string.IsNullOrEmpty(cwa)) return;

        var cwp = (rec.Cwp ?? "").Trim();
        var iwp = (rec.Iwp ?? "").Trim();

        if (!CwaTree.TryGetValue(cwa, out var cwpDict))
            CwaTree[cwa] = cwpDict = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // A record without a CWP is kept under the empty key; GetCwps hides that key, but GetIwps
        // with an empty cwp still reaches its IWPs.
        var cwpKey = cwp.Length > 0 ? cwp : "";
        if (!cwpDict.TryGetValue(cwpKey, out var iwps))
            cwpDict[cwpKey] = iwps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (iwp.Length > 0) iwps.Add(iwp);

        // The key is built from the trimmed values joined by the unit separator (U+001F), which
        // typed values do not contain, so Filter's split gives back the three parts.
        var key = $"{cwa}\u001F{cwp}\u001F{iwp}";
        if (!_byTriple.TryGetValue(key, out var list))
            _byTriple[key] = list = new List<ElementRecord>();
        list.Add(rec);
    }

    public List<string> GetCwas() =>
        CwaTree.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

    public List<string> GetCwps(string cwa)
    {
        if (!CwaTree.TryGetValue(cwa, out var cwpDict)) return new List<string>();
        return cwpDict.Keys.Where(k => k.Length > 0).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public List<string> GetIwps(string cwa, string cwp)
    {
        if (!CwaTree.TryGetValue(cwa, out var cwpDict)) return new List<string>();
        if (!cwpDict.TryGetValue(cwp, out var iwps)) return new List<string>();
        return iwps.Where(k => k.Length > 0).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Filters records to only those matching cwa/cwp/iwp selection.</summary>
    public List<ElementRecord> Filter(string cwa, string cwp, string iwp)
    {
        var result = new List<ElementRecord>();
        // An empty cwp or iwp acts as a wildcard, while cwa must always match: Filter("A", "", "")
        // returns every record under A, and Filter("A", "P1", "") returns those under A and P1
        // with any IWP.
        bool filterCwp = !string.IsNullOrEmpty(cwp);
        bool filterIwp = !string.IsNullOrEmpty(iwp);

        // Every group is scanned on each call, so the cost grows with the number of distinct
        // triples.
        foreach (var kvp in _byTriple)
        {
            var parts = kvp.Key.Split('\u001F');
            var rK = parts[0]; var pK = parts[1]; var iK = parts[2];
            if (!string.Equals(rK, cwa, StringComparison.OrdinalIgnoreCase)) continue;
            if (filterCwp && !string.Equals(pK, cwp, StringComparison.OrdinalIgnoreCase)) continue;
            if (filterIwp && !string.Equals(iK, iwp, StringComparison.OrdinalIgnoreCase)) continue;
            result.AddRange(kvp.Value);
        }
        return result;
    }

    public int CountFiltered(string cwa, string cwp, string iwp) => Filter(cwa, cwp, iwp).Count;
}

internal static class AwpTreeBuilder
{
    public static AwpTree Build(List<ElementRecord> all)
    {
        var tree = new AwpTree();
        foreach (var r in all) tree.Register(r);
        return tree;
    }
}
