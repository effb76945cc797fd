/*
 * Compares the shape text of two presentations by reading the slide XML parts straight from the
 * zip package. ExtractItems yields one entry per text-bearing shape as slide position, shape name
 * and text. CalculateChanges keys these as "slide_name" on each side and reports a key with
 * differing text as modified and a key on one side only as deleted or added. Slides are matched by
 * position, so inserting a slide shifts every later key.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using InsightAiOffice.Core.Models.Compare;

namespace InsightAiOffice.Core.Services.Compare
{
    public class PptxDiffService : IDocumentDiffService
    {
        // Only the zip package format is read; the binary .ppt format is not offered.
        public IReadOnlyList<string> SupportedExtensions { get; } = new[] { ".pptx" };

        /// <summary>
        /// The DrawingML and PresentationML main namespaces: paragraphs and text runs live in the
        /// first, shapes and their properties in the second.
        /// </summary>
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        /// <summary>
        /// Captures the number in a part name such as "ppt/slides/slide12.xml" so parts can sort
        /// numerically.
        /// </summary>
        private static readonly Regex SlideNumRegex = new(@"slide(\d+)\.xml$", RegexOptions.Compiled);

        public List<CompareChange> CalculateChanges(string leftFilePath, string rightFilePath)
        {
            var leftItems = ExtractItems(leftFilePath);
            var rightItems = ExtractItems(rightFilePath);

            var changes = new List<CompareChange>();

            var leftDict = new Dictionary<string, (int slideIdx, string name, string text)>();
            foreach (var item in leftItems)
            {
                // TryAdd keeps the first shape with a given key; a later shape on the same slide
                // with the same name is left out of the comparison.
                leftDict.TryAdd($"{item.slideIdx}_{item.name}", item);
            }

            var rightDict = new Dictionary<string, (int slideIdx, string name, string text)>();
            foreach (var item in rightItems)
            {
                rightDict.TryAdd($"{item.slideIdx}_{item.name}", item);
            }

            var allKeys = new HashSet<string>(leftDict.Keys);
            allKeys.UnionWith(rightDict.Keys);

            // Keys sort as strings, so "10_..." comes before "2_..." and changes follow that order
            // rather than slide order.
            foreach (var key in allKeys.OrderBy(k => k))
            {
                bool hasLeft = leftDict.TryGetValue(key, out var left);
                bool hasRight = rightDict.TryGetValue(key, out var right);

                if (hasLeft && hasRight)
                {
                    if (left.text != right.text)
                    {
                        changes.Add(new CompareChange
                        {
                            Location = $"Slide {left.slideIdx} / {left.name}",
                            Category = $"Slide {left.slideIdx}",
                            Type = ChangeType.Modified,
                            OldValue = left.text,
                            NewValue = right.text
                        });
                    }
                }
                else if (hasLeft)
                {
                    changes.Add(new CompareChange
                    {
                        Location = $"Slide {left.slideIdx} / {left.name}",
                        Category = $"Slide {left.slideIdx}",
                        Type = ChangeType.Deleted,
                        OldValue = left.text
                    });
                }
                else if (hasRight)
                {
                    changes.Add(new CompareChange
                    {
                        Location = $"Slide {right.slideIdx} / {right.name}",
                        Category = $"Slide {right.slideIdx}",
                        Type = ChangeType.Added,
                        NewValue = right.text
                    });
                }
            }

            return changes;
        }

        private static List<(int slideIdx, string name, string text)> ExtractItems(string path)
        {
            var items = new List<(int slideIdx, string name, string text)>();
            // A file that cannot be opened as a package throws, so the caller sees the error.
            using (var archive = ZipFile.OpenRead(path))
            {
                var slideEntries = archive.Entries
                    .Where(e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                             && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(e => SlideNum(e.FullName))
                    .ToList();

                int slideOrder = 0;
                foreach (var entry in slideEntries)
                {
                    // The counter advances before parsing, so a slide that fails to load is
                    // skipped without shifting the positions of later slides.
                    slideOrder++;
                    XDocument doc;
                    try { using var s = entry.Open(); doc = XDocument.Load(s); }
                    catch { continue; }

                    int shapeIdx = 0;
                    foreach (var sp in doc.Descendants(P + "sp"))
                    {
                        // Every shape is counted, including those skipped for having no text, so a
                        // fallback name like "Shape_3" means the third shape on the slide.
                        shapeIdx++;
                        // Runs within a paragraph are joined with no separator and paragraphs with
                        // "\n"; the whole shape text is then trimmed.
                        var paragraphs = sp.Descendants(A + "p").Select(par =>
                            string.Concat(par.Descendants(A + "t").Select(t => t.Value)));
                        var text = string.Join("\n", paragraphs).Trim();
                        if (string.IsNullOrEmpty(text)) continue;

                        var name = sp.Descendants(P + "cNvPr").FirstOrDefault()?.Attribute("name")?.Value;
                        items.Add((slideOrder, string.IsNullOrWhiteSpace(name) ? $"Shape_{shapeIdx}" : name, text));
                    }
                }
            }
            return items;
        }

        private static int SlideNum(string fullName)
        {
            var m = SlideNumRegex.Match(fullName);
            // Names that do not end in digits followed by ".xml" give 0 and so sort first.
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
    }
}
