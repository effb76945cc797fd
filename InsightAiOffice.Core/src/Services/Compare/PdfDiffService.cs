/*
 * Compares two PDF files page by page on their extracted text. ExtractPages turns each page into
 * its non-empty lines, and pages with the same index go through TextDiffService.ComputeDiff, whose
 * line changes are relabelled with the page number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InsightAiOffice.Core.Models.Compare;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;

namespace InsightAiOffice.Core.Services.Compare
{
    public class PdfDiffService : IDocumentDiffService
    {
        public IReadOnlyList<string> SupportedExtensions { get; } = new[] { ".pdf" };

        public List<CompareChange> CalculateChanges(string leftFilePath, string rightFilePath)
        {
            var leftTextLines = ExtractPages(leftFilePath);
            var rightTextLines = ExtractPages(rightFilePath);

            var changes = new List<CompareChange>();

            var maxPages = Math.Max(leftTextLines.Count, rightTextLines.Count);
            for (int p = 0; p < maxPages; p++)
            {
                // A page present on one side only is compared against an empty array, so all its
                // lines come out as added or deleted.
                var left = p < leftTextLines.Count ? leftTextLines[p] : Array.Empty<string>();
                var right = p < rightTextLines.Count ? rightTextLines[p] : Array.Empty<string>();

                var pageDiffs = TextDiffService.ComputeDiff(left, right);
                foreach (var d in pageDiffs)
                {
                    changes.Add(new CompareChange
                    {
                        Location = $"Page {p + 1} / {d.Location}",
                        Category = $"Page {p + 1}",
                        Type = d.Type,
                        OldValue = d.OldValue,
                        NewValue = d.NewValue
                    });
                }
            }

            return changes;
        }

        private static List<string[]> ExtractPages(string path)
        {
            var pages = new List<string[]>();
            using var stream = File.OpenRead(path);
            using var doc = new PdfLoadedDocument(stream);
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                var text = doc.Pages[i].ExtractText()?.Trim() ?? "";
                // Removing empty entries drops blank lines, so adding or removing only blank lines
                // is not reported.
                var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                pages.Add(lines);
            }
            return pages;
        }
    }
}
