/*
 * Computes a line-level diff of two texts from a longest-common-subsequence table.
 * CalculateChanges reads both files and hands the lines to ComputeDiff, which the PDF comparison
 * also calls page by page. ComputeDiff fills the table, walks it back from the end to list
 * single-line additions and deletions, then merges a deletion directly followed by an addition
 * into one modification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InsightAiOffice.Core.Models.Compare;

namespace InsightAiOffice.Core.Services.Compare
{
    public class TextDiffService : IDocumentDiffService
    {
        public IReadOnlyList<string> SupportedExtensions { get; } = new[] { ".txt", ".md", ".log", ".json", ".xml", ".html", ".css", ".js" };

        public List<CompareChange> CalculateChanges(string leftFilePath, string rightFilePath)
        {
            // A missing file counts as empty, so the other file appears wholly added or deleted.
            var leftLines = File.Exists(leftFilePath) ? File.ReadAllLines(leftFilePath) : Array.Empty<string>();
            var rightLines = File.Exists(rightFilePath) ? File.ReadAllLines(rightFilePath) : Array.Empty<string>();

            return ComputeDiff(leftLines, rightLines);
        }

        public static List<CompareChange> ComputeDiff(string[] leftLines, string[] rightLines)
        {
            var changes = new List<CompareChange>();
            
            int m = leftLines.Length;
            int n = rightLines.Length;
            
            // dp[i,j] holds the longest common subsequence length of the first i left lines and
            // first j right lines; time and memory grow with m times n.
            var dp = new int[m + 1, n + 1];
            for (int i = 1; i <= m; i++)
            {
                for (int j = 1; j <= n; j++)
                {
                    if (leftLines[i - 1] == rightLines[j - 1])
                        dp[i, j] = dp[i - 1, j - 1] + 1;
                    else
                        dp[i, j] = Math.Max(dp[i - 1, j], dp[i, j - 1]);
                }
            }
            
            int x = m, y = n;
            var diffOps = new List<(char op, int leftIdx, int rightIdx, string leftText, string rightText)>();
            
            while (x > 0 || y > 0)
            {
                if (x > 0 && y > 0 && leftLines[x - 1] == rightLines[y - 1])
                {
                    x--; y--;
                }
                else if (y > 0 && (x == 0 || dp[x, y - 1] >= dp[x - 1, y]))
                {
                    // Stored indices are 1-based line numbers: the right line for additions, the
                    // left line for deletions.
                    diffOps.Add(('+', -1, y, null, rightLines[y - 1]));
                    y--;
                }
                else
                {
                    diffOps.Add(('-', x, -1, leftLines[x - 1], null));
                    x--;
                }
            }
            diffOps.Reverse();
            
            int idx = 0;
            while (idx < diffOps.Count)
            {
                var op = diffOps[idx];
                // Only an adjacent pair merges: a run -,-,+,+ gives Deleted, Modified, Added. A
                // modification is located by its left line number.
                if (op.op == '-' && idx + 1 < diffOps.Count && diffOps[idx + 1].op == '+')
                {
                    var nextOp = diffOps[idx + 1];
                    changes.Add(new CompareChange
                    {
                        Location = $"Line {op.leftIdx}",
                        Category = "",
                        Type = ChangeType.Modified,
                        OldValue = op.leftText,
                        NewValue = nextOp.rightText
                    });
                    idx += 2;
                }
                else if (op.op == '-')
                {
                    changes.Add(new CompareChange
                    {
                        Location = $"Line {op.leftIdx}",
                        Category = "",
                        Type = ChangeType.Deleted,
                        OldValue = op.leftText
                    });
                    idx++;
                }
                else
                {
                    changes.Add(new CompareChange
                    {
                        Location = $"Line {op.rightIdx}",
                        Category = "",
                        Type = ChangeType.Added,
                        NewValue = op.rightText
                    });
                    idx++;
                }
            }

            return changes;
        }
    }
}
