/*
 * Builds a formula dependency graph for a workbook. Build scans each sheet's used range, capped at
 * 2000 rows, and records every formula cell as a node together with the cells its formula
 * references. It then adds reverse "dependent" links, marks cells on reference cycles, and
 * computes each node's depth. Finally it derives entry points, terminals and per-sheet-pair
 * reference counts. The two dictionaries are cleared at the start of each Build, so an instance
 * only holds its latest build.
 */
using System.Text.RegularExpressions;
using InsightAiOffice.Core.Models.ExcelAnalysis;
using Syncfusion.XlsIO;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

/// <summary>
/// 数式参照依存グラフを構築。
/// </summary>
public partial class DependencyGraphBuilder
{
    /// <summary>
    /// One node per formula cell, keyed by its full address without regard to case; cells without
    /// formulas never get a node.
    /// </summary>
    private readonly Dictionary<string, CellDependency> _nodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Edges for the cycle and depth walks: the same key maps to the set of keys its formula
    /// references, including keys that have no node.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _precedentMap = new(StringComparer.OrdinalIgnoreCase);

    public DependencyGraph Build(IWorkbook workbook)
    {
        _nodes.Clear();
        _precedentMap.Clear();

        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            IRange? used = sheet.UsedRange;
            if (used == null) continue;

            // Limits the scan to at most 2000 rows starting at the first used row; formula cells
            // below that are not nodes and only appear as entry points if referenced.
            int maxRow = Math.Min(used.Row + 1999, used.LastRow);
            for (int r = used.Row; r <= maxRow; r++)
            {
                for (int c = used.Column; c <= used.LastColumn; c++)
                {
                    try
                    {
                        IRange cell = sheet.Range[r, c];
                        if (!cell.HasFormula) continue;

                        string formula = cell.Formula ?? "";
                        if (string.IsNullOrEmpty(formula)) continue;

                        var cellAddr = new CellAddress(sheet.Name, cell.AddressLocal);
                        var key = cellAddr.FullAddress;

                        var precedents = ExtractCellReferences(formula, sheet.Name);

                        var node = new CellDependency
                        {
                            Cell = cellAddr,
                            Formula = formula,
                            Precedents = precedents
                        };

                        _nodes[key] = node;
                        _precedentMap[key] = precedents.Select(x => x.FullAddress)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        // ignore per-cell errors
                    }
                }
            }
        }

        // 従属関係を構築 (dependents = precedentsを参照するセル)
        foreach (var (key, node) in _nodes)
        {
            // Reverses the edges: each formula cell is added to the Dependents of every precedent
            // that is itself a node; precedents without a node get no back-link.
            foreach (var prec in node.Precedents)
            {
                var precKey = prec.FullAddress;
                if (_nodes.TryGetValue(precKey, out var precNode))
                {
                    precNode.Dependents.Add(node.Cell);
                }
            }
        }

        var circularRefs = DetectCircularReferences();
        foreach (var cycle in circularRefs)
        {
            foreach (var cell in cycle)
            {
                if (_nodes.TryGetValue(cell.FullAddress, out var node))
                    node.IsCircular = true;
            }
        }

        CalculateDepths();

        var graph = new DependencyGraph
        {
            Nodes = _nodes.Values.ToList(),
            CircularRefs = circularRefs,
            MaxDepth = _nodes.Count > 0 ? _nodes.Values.Max(n => n.Depth) : 0
        };

        // Collects every referenced address once, so a cell referenced by many formulas yields one
        // entry point.
        var allPrecedentKeys = _nodes.Values
            .SelectMany(n => n.Precedents.Select(p => p.FullAddress))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Entry points are referenced cells that are not formula nodes, such as input constants.
        graph.EntryPoints = allPrecedentKeys
            .Where(p => !_nodes.ContainsKey(p))
            .Select(CellAddress.Parse)
            .ToList();

        // Terminals are formula cells that no other scanned formula references.
        graph.Terminals = _nodes.Values
            .Where(n => n.Dependents.Count == 0)
            .Select(n => n.Cell)
            .ToList();

        graph.CrossSheetDependencies = BuildCrossSheetDependencies();

        return graph;
    }

    private List<CellAddress> ExtractCellReferences(string formula, string currentSheet)
    {
        // For SUM(Sheet2!$A$1:B10) this yields Sheet2!A1 and Sheet2!B10: only the two corners of a
        // range are recorded, not the cells between them.
        var refs = new List<CellAddress>();

        foreach (Match m in CellRefWithSheetRegex().Matches(formula))
        {
            var sheetGroup = m.Groups["sheet"].Value.Trim('\'');
            var cellRef = m.Groups["cell"].Value.Replace("$", "");

            if (string.IsNullOrEmpty(sheetGroup))
                sheetGroup = currentSheet;

            refs.Add(new CellAddress(sheetGroup, cellRef));
            // The second corner of a range belongs to the same sheet as the first.
            if (m.Groups["end"].Success)
                refs.Add(new CellAddress(sheetGroup, m.Groups["end"].Value.Replace("$", "")));
        }

        // Duplicate references in one formula collapse to one precedent, e.g. A1+A1*2 gives a
        // single A1.
        return refs.DistinctBy(r => r.FullAddress).ToList();
    }

    private List<List<CellAddress>> DetectCircularReferences()
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inStack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cycles = new List<List<CellAddress>>();

        foreach (var key in _nodes.Keys)
        {
            if (!visited.Contains(key))
                DfsDetectCycle(key, visited, inStack, new List<string>(), cycles);
        }

        return cycles;
    }

    /// <summary>
    /// Depth-first walk along precedent edges: visited prevents re-walking, stack holds the keys on
    /// the current path, and path keeps their order so a cycle can be cut out of it.
    /// </summary>
    private void DfsDetectCycle(string key, HashSet<string> visited, HashSet<string> stack,
        List<string> path, List<List<CellAddress>> cycles)
    {
        visited.Add(key);
        stack.Add(key);
        path.Add(key);

        if (_precedentMap.TryGetValue(key, out var precKeys))
        {
            foreach (var prec in precKeys)
            {
                if (!_nodes.ContainsKey(prec)) continue;
                if (!visited.Contains(prec))
                    DfsDetectCycle(prec, visited, stack, path, cycles);
                else if (stack.Contains(prec))
                {
                    // Reaching a key that is still on the stack closes a loop. For A1=B1 and
                    // B1=A1, starting at A1 gives path [A1, B1]; then A1 is found at index 0, so
                    // the cycle is [A1, B1].
                    int idx = path.IndexOf(prec);
                    if (idx >= 0)
                    {
                        var cycle = path.Slice(idx, path.Count - idx)
                            .Select(CellAddress.Parse)
                            .ToList();
                        if (cycle.Count > 0) cycles.Add(cycle);
                    }
                }
            }
        }

        // Pops the key on the way back so that path and stack only describe the active branch.
        path.RemoveAt(path.Count - 1);
        stack.Remove(key);
    }

    private void CalculateDepths()
    {
        var memo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in _nodes.Keys)
            CalculateDepth(key, memo, new HashSet<string>());
    }

    /// <summary>
    /// Depth is the longest chain of formula-node precedents below a cell. If A1 is a constant,
    /// B1=A1*2 and C1=B1+1, then A1 has no node, B1 gets 0 and C1 gets 1.
    /// </summary>
    private int CalculateDepth(string key, Dictionary<string, int> memo, HashSet<string> visiting)
    {
        if (memo.TryGetValue(key, out var cached)) return cached;
        // A key already being visited is part of a cycle; returning 0 stops the recursion there
        // instead of looping forever.
        if (visiting.Contains(key)) return 0;

        visiting.Add(key);
        int maxPrecDepth = 0;

        if (_precedentMap.TryGetValue(key, out var precs))
        {
            foreach (var prec in precs)
            {
                if (!_nodes.ContainsKey(prec)) continue;
                var d = CalculateDepth(prec, memo, visiting) + 1;
                if (d > maxPrecDepth) maxPrecDepth = d;
            }
        }

        visiting.Remove(key);
        // Memoised results let later roots reuse depths computed during earlier walks.
        memo[key] = maxPrecDepth;

        if (_nodes.TryGetValue(key, out var node))
            node.Depth = maxPrecDepth;

        return maxPrecDepth;
    }

    private List<CrossSheetDependency> BuildCrossSheetDependencies()
    {
        var pairMap = new Dictionary<(string, string), CrossSheetDependency>();

        foreach (var node in _nodes.Values)
        {
            foreach (var prec in node.Precedents)
            {
                if (prec.SheetName.Equals(node.Cell.SheetName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // One entry per ordered (referring sheet, referenced sheet) pair.
                var key = (node.Cell.SheetName, prec.SheetName);
                if (!pairMap.TryGetValue(key, out var dep))
                {
                    dep = new CrossSheetDependency
                    {
                        SourceSheet = node.Cell.SheetName,
                        TargetSheet = prec.SheetName
                    };
                    pairMap[key] = dep;
                }

                // Counts precedent addresses, so a range such as Sheet2!A1:A5 adds 2 (one per
                // corner); only the first three formulas seen are kept as samples.
                dep.ReferenceCount++;
                if (dep.SampleFormulas.Count < 3)
                    dep.SampleFormulas.Add(node.Formula);
            }
        }

        return pairMap.Values.ToList();
    }

    /// <summary>
    /// A quoted sheet name runs between the quotes; an unquoted one is a run of word characters and
    /// dots, so no formula text before it is taken in. The cell part only matches upper-case column
    /// letters of 1 to 3 characters followed by a row number, with an optional ":end" corner.
    /// </summary>
    [GeneratedRegex(@"(?:(?:'(?<sheet>[^']+)'|(?<sheet>[\w.]+))!)?(?<cell>\$?[A-Z]{1,3}\$?\d+)(?::(?<end>\$?[A-Z]{1,3}\$?\d+))?")]
    private static partial Regex CellRefWithSheetRegex();
}
