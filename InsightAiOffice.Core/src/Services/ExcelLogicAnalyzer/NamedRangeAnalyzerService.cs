/*
 * Lists a Syncfusion XlsIO workbook's defined names: first the workbook collection with scope
 * "Workbook", then each worksheet's names scoped by sheet name, each tagged with a usage class
 * from its name and formula text. A failure on one name skips only that name, and a failure
 * reading a collection skips the rest of it. Errors from enumerating the worksheets themselves are
 * not caught. AnalyzeValidations always returns an empty list.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using InsightAiOffice.Core.Models.ExcelAnalysis;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer
{
    public class NamedRangeAnalyzerService
    {
        public List<NamedRangeEntry> AnalyzeNamedRanges(Syncfusion.XlsIO.IWorkbook workbook)
        {
            var names = new List<NamedRangeEntry>();

            try
            {
                for (int i = 0; i < workbook.Names.Count; i++)
                {
                    // A null name makes ClassifyUsage throw, and this catch then skips the entry.
                    try
                    {
                        var name = workbook.Names[i];
                        names.Add(new NamedRangeEntry
                        {
                            Name = name.Name,
                            RefersTo = name.Value ?? "",
                            Scope = "Workbook",
                            Usage = ClassifyUsage(name.Name, name.Value ?? "")
                        });
                    }
                    catch { /* Skip problematic named ranges */ }
                }
            }
            catch { /* Workbook may not have named ranges accessible */ }

            // Also check worksheet-level names
            foreach (Syncfusion.XlsIO.IWorksheet sheet in workbook.Worksheets)
            {
                try
                {
                    for (int i = 0; i < sheet.Names.Count; i++)
                    {
                        try
                        {
                            var name = sheet.Names[i];
                            names.Add(new NamedRangeEntry
                            {
                                Name = name.Name,
                                RefersTo = name.Value ?? "",
                                Scope = sheet.Name,
                                Usage = ClassifyUsage(name.Name, name.Value ?? "")
                            });
                        }
                        catch { /* Skip */ }
                    }
                }
                catch { /* Skip */ }
            }

            return names;
        }

        public List<ValidationRuleEntry> AnalyzeValidations(Syncfusion.XlsIO.IWorkbook workbook)
        {
            // Data validation analysis is limited in Syncfusion Essential XlsIO
            return new List<ValidationRuleEntry>();
        }

        /// <summary>
        /// Print_Area and Print_Titles are matched by name first. Otherwise, a formula with neither
        /// a sheet separator '!' nor an absolute '$' marker is a Constant, as in "=0.08", while
        /// "=Sheet1!$A$1:$B$5" is a DataRange.
        /// </summary>
        private static NamedRangeUsage ClassifyUsage(string name, string refersTo)
        {
            if (name.Equals("Print_Area", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Print_Titles", StringComparison.OrdinalIgnoreCase))
                return NamedRangeUsage.PrintArea;

            if (!refersTo.Contains('!') && !refersTo.Contains('$'))
                return NamedRangeUsage.Constant;

            return NamedRangeUsage.DataRange;
        }
    }
}
