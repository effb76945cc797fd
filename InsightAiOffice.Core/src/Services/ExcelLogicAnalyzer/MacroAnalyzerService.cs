/*
 * Scans the VBA project of a Syncfusion XlsIO workbook and builds a MacroAnalysisResult by plain
 * text and regex matching of each module's source. Analyze walks the modules in order, and
 * AnalyzeModule classifies each module by name and splits its code into procedures with
 * ProcedureRegex. Each procedure body is then searched on its own for called procedures, cell
 * addresses, external objects and risk keywords. Module results are rolled up into line and
 * procedure totals, a case-insensitive list of CreateObject ProgIDs and the highest procedure
 * risk.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using InsightAiOffice.Core.Models.ExcelAnalysis;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer
{
    public partial class MacroAnalyzerService
    {
        public MacroAnalysisResult Analyze(Syncfusion.XlsIO.IWorkbook workbook)
        {
            var result = new MacroAnalysisResult();
            if (!workbook.HasMacros)
                return result;

            result.HasMacros = true;

            // Any exception is swallowed, so modules and totals already added stay in the returned
            // result, and fields not yet assigned keep their defaults.
            try
            {
                var vbaProject = workbook.VbaProject;
                if (vbaProject == null)
                    return result;

                for (int i = 0; i < vbaProject.Modules.Count; i++)
                {
                    var module = vbaProject.Modules[i];
                    var macroModule = AnalyzeModule(module);
                    result.Modules.Add(macroModule);
                    result.TotalProcedureCount += macroModule.Procedures.Count;
                    result.TotalLineCount += macroModule.LineCount;
                }

                // Collect all external dependencies
                result.ExternalDependencies = result.Modules
                    .SelectMany(m => m.References)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Overall risk = max risk across all procedures
                result.OverallRisk = result.Modules
                    .SelectMany(m => m.Procedures)
                    .Select(p => p.SecurityRisk)
                    .DefaultIfEmpty(RiskLevel.None)
                    .Max();
            }
            catch
            {
                // Macro analysis is best-effort
            }

            // DefaultIfEmpty makes a project with no matched procedures report None, since Max on
            // an empty sequence would throw.
            return result;
        }

        private MacroModule AnalyzeModule(Syncfusion.Office.IVbaModule module)
        {
            // Null code counts as empty text, and splitting on '\n' always yields at least one
            // piece, so LineCount is never below 1; "A\nB\n" counts 3.
            var code = module.Code ?? "";
            var lines = code.Split('\n');
            return new MacroModule
            {
                ModuleName = module.Name,
                Type = ClassifyModuleType(module),
                RawCode = code,
                LineCount = lines.Length,
                References = ExtractReferences(code),
                Procedures = ExtractProcedures(code, module.Name)
            };
        }

        /// <summary>
        /// The first matching test wins, so "SheetForm" is a Sheet rather than a UserForm; the
        /// "Form" test is case-sensitive while the prefix tests are not.
        /// </summary>
        private MacroModuleType ClassifyModuleType(Syncfusion.Office.IVbaModule module)
        {
            var name = module.Name ?? "";
            if (name.Equals("ThisWorkbook", StringComparison.OrdinalIgnoreCase))
                return MacroModuleType.ThisWorkbook;
            if (name.StartsWith("Sheet", StringComparison.OrdinalIgnoreCase))
                return MacroModuleType.Sheet;
            if (name.StartsWith("frm", StringComparison.OrdinalIgnoreCase) || name.Contains("Form"))
                return MacroModuleType.UserForm;
            if (name.StartsWith("cls", StringComparison.OrdinalIgnoreCase))
                return MacroModuleType.Class;
            return MacroModuleType.Standard;
        }

        /// <summary>
        /// ProcedureRegex is anchored per line with no leading whitespace, so only declarations
        /// starting in the first column are found, one procedure per match in source order.
        /// </summary>
        private List<MacroProcedure> ExtractProcedures(string code, string moduleName)
        {
            var procedures = new List<MacroProcedure>();

            foreach (Match match in ProcedureRegex().Matches(code))
            {
                var declType = match.Groups["type"].Value;
                var name = match.Groups["name"].Value;

                // Get the procedure body
                var body = ExtractProcedureBody(code, match.Index);

                var proc = new MacroProcedure
                {
                    Name = name,
                    Type = declType.Equals("Function", StringComparison.OrdinalIgnoreCase)
                        ? ProcedureType.Function
                        : declType.StartsWith("Property", StringComparison.OrdinalIgnoreCase)
                            ? ProcedureType.Property
                            : ProcedureType.Sub,
                    RawCode = body,
                    LineCount = body.Split('\n').Length
                };

                // Detect trigger type
                proc.Trigger = DetectTrigger(name, moduleName);

                // Extract called procedures
                proc.CalledProcedures = ExtractCalledProcedures(body, name);

                // Extract cell access
                ExtractCellAccess(body, proc);

                // Extract external calls
                proc.ExternalCalls = ExtractExternalCalls(body);

                // Assess security risk
                proc.SecurityRisk = AssessRisk(body);

                procedures.Add(proc);
            }

            return procedures;
        }

        /// <summary>
        /// Takes the earliest end marker of any kind after the declaration and includes it in the
        /// body; with none, the body runs to the end of the code. Example: for "Sub A()\nX\nEnd
        /// Sub" from 0, "\nEnd Sub" is at 9, so endIndex is 9 + 8 = 17 and all 17 characters are
        /// returned.
        /// </summary>
        private string ExtractProcedureBody(string code, int startIndex)
        {
            // Find matching End Sub/End Function
            var endPatterns = new[] { "\nEnd Sub", "\nEnd Function", "\nEnd Property" };
            int endIndex = code.Length;
            foreach (var pattern in endPatterns)
            {
                var idx = code.IndexOf(pattern, startIndex, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0 && idx < endIndex)
                    endIndex = idx + pattern.Length;
            }
            return code.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Rules run in order and the first wins: Workbook_Open is labelled "Auto_Open", and
        /// Worksheet_Change is caught by the _Change rule before the worksheet rule. An empty
        /// string means no trigger was recognised.
        /// </summary>
        private string DetectTrigger(string procName, string moduleName)
        {
            // Auto-execution patterns
            if (procName.Equals("Auto_Open", StringComparison.OrdinalIgnoreCase) ||
                procName.Equals("Workbook_Open", StringComparison.OrdinalIgnoreCase))
                return "Auto_Open";

            // Event handler patterns
            if (procName.Contains("_Click", StringComparison.OrdinalIgnoreCase))
                return $"{procName} (Button Click)";
            if (procName.Contains("_Change", StringComparison.OrdinalIgnoreCase))
                return $"{procName} (Change Event)";
            if (procName.Contains("_BeforeSave", StringComparison.OrdinalIgnoreCase))
                return $"{procName} (Before Save)";
            if (procName.Contains("_BeforeClose", StringComparison.OrdinalIgnoreCase))
                return $"{procName} (Before Close)";
            if (moduleName.StartsWith("Sheet", StringComparison.OrdinalIgnoreCase) &&
                procName.StartsWith("Worksheet_", StringComparison.OrdinalIgnoreCase))
                return $"{procName} (Worksheet Event)";

            return "";
        }

        /// <summary>
        /// Names are kept once, case-insensitively, and the procedure's own name is dropped.
        /// Example: "Call Helper(1)" and "  DoWork 5" give Helper and DoWork, while "x = 1" gives
        /// nothing because '=' follows the name.
        /// </summary>
        private List<string> ExtractCalledProcedures(string body, string selfName)
        {
            var called = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in CallRegex().Matches(body))
            {
                // Group 1 holds the name of the "Call X" form, group 2 that of a bare call.
                var name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (name.Length > 0 && !name.Equals(selfName, StringComparison.OrdinalIgnoreCase))
                    called.Add(name);
            }
            return called.ToList();
        }

        /// <summary>
        /// Example: Range("A1").Value = 5 is a write of A1 because .Value is part of the match,
        /// while Range("A1").Font.Bold = True is a read because the text after the match starts
        /// with ".Font".
        /// </summary>
        private void ExtractCellAccess(string body, MacroProcedure proc)
        {
            // Read patterns
            foreach (Match m in RangeAccessRegex().Matches(body))
            {
                // Range("A1") fills group 1, [A1] group 4, and Cells(row, col) groups 2 and 3, which
                // are turned into an A1 address: Cells(2, 3) gives "C2".
                var cellRef = m.Groups[1].Success ? m.Groups[1].Value
                    : m.Groups[4].Success ? m.Groups[4].Value
                    : ColumnLetters(int.Parse(m.Groups[3].Value)) + m.Groups[2].Value;

                // Determine if it's a write (assignment target) or read
                // Simple heuristic: if the reference is followed by =, it's a write
                // This holds all text after the match to the end of the body, not just the rest of
                // the line, so only what directly follows the reference decides write or read.
                var following = body.Substring(m.Index + m.Length);
                if (following.TrimStart().StartsWith("=") && !following.TrimStart().StartsWith("=="))
                    proc.CellsWritten.Add(cellRef);
                else
                    proc.CellsRead.Add(cellRef);
            }
        }

        /// <summary>
        /// Builds letters in bijective base 26 from the last letter backwards. Example: 28 gives
        /// (27 % 26) = 1, so 'B', then column = 27 / 26 = 1 gives 'A', so "AB"; 0 or less gives "".
        /// </summary>
        private static string ColumnLetters(int column)
        {
            var letters = "";
            for (; column > 0; column = (column - 1) / 26)
                letters = (char)('A' + (column - 1) % 26) + letters;
            return letters;
        }

        /// <summary>
        /// These are substring tests, not whole-word ones, so "PowerShell" also yields Shell.
        /// </summary>
        private List<string> ExtractExternalCalls(string body)
        {
            var calls = new List<string>();
            if (body.Contains("Shell", StringComparison.OrdinalIgnoreCase)) calls.Add("Shell");
            if (body.Contains("CreateObject", StringComparison.OrdinalIgnoreCase)) calls.Add("CreateObject");
            if (body.Contains("FileSystemObject", StringComparison.OrdinalIgnoreCase)) calls.Add("FileSystem");
            if (body.Contains("ADODB", StringComparison.OrdinalIgnoreCase)) calls.Add("Database");
            if (body.Contains("XMLHTTP", StringComparison.OrdinalIgnoreCase) ||
                body.Contains("WinHttp", StringComparison.OrdinalIgnoreCase)) calls.Add("HTTP");
            if (body.Contains("Environ", StringComparison.OrdinalIgnoreCase)) calls.Add("Environment");
            return calls.Distinct().ToList();
        }

        /// <summary>
        /// Entries are regex patterns matched as whole words, so "Open.*For Output" spans text, but
        /// a name such as "Skill" does not match "Kill".
        /// </summary>
        private static readonly string[] HighRiskKeywords = { "Shell", "CreateObject", "WScript", "Kill", "Open.*For Output", "SendKeys", "PowerShell", "cmd.exe" };
        private static readonly string[] MediumRiskKeywords = { "FileSystemObject", "ADODB", "XMLHTTP", "WinHttp", "Environ", "Registry", "API" };
        private static readonly string[] LowRiskKeywords = { "MsgBox", "InputBox", "UserForm", "DoEvents" };

        /// <summary>
        /// Tiers are checked from High down, and the first tier with any whole-word match decides.
        /// Without Singleline, the ".*" in "Open.*For Output" spans only one line.
        /// </summary>
        private RiskLevel AssessRisk(string body)
        {
            if (HighRiskKeywords.Any(k => Regex.IsMatch(body, $@"\b(?:{k})\b", RegexOptions.IgnoreCase)))
                return RiskLevel.High;
            if (MediumRiskKeywords.Any(k => Regex.IsMatch(body, $@"\b(?:{k})\b", RegexOptions.IgnoreCase)))
                return RiskLevel.Medium;
            if (LowRiskKeywords.Any(k => Regex.IsMatch(body, $@"\b(?:{k})\b", RegexOptions.IgnoreCase)))
                return RiskLevel.Low;
            return RiskLevel.None;
        }

        /// <summary>
        /// Only string literals passed to CreateObject are captured, not variables. Duplicates are
        /// removed case-sensitively here, and Analyze merges them case-insensitively across
        /// modules.
        /// </summary>
        private List<string> ExtractReferences(string code)
        {
            var refs = new List<string>();
            // Simple reference detection from code
            if (code.Contains("CreateObject", StringComparison.OrdinalIgnoreCase))
            {
                foreach (Match m in CreateObjectRegex().Matches(code))
                    refs.Add(m.Groups[1].Value);
            }
            return refs.Distinct().ToList();
        }

        /// <summary>
        /// Allows an optional Public or Private and an optional Static, then Sub, Function or
        /// Property plus one word, and needs "(" after the name.
        /// </summary>
        [GeneratedRegex(@"^(Public\s+|Private\s+)?(Static\s+)?(?<type>Sub|Function|Property\s+\w+)\s+(?<name>\w+)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
        private static partial Regex ProcedureRegex();

        /// <summary>
        /// "Call X" fills group 1. A bare call is a statement that starts with a name other than a
        /// VBA keyword, followed by its arguments or the end of the line; it fills group 2.
        /// </summary>
        [GeneratedRegex(@"\bCall\s+(\w+)|^[ \t]*(?!(?:Call|Sub|Function|Property|End|Exit|Dim|ReDim|Set|Let|Const|If|Else|ElseIf|For|Next|Do|Loop|While|Wend|With|Select|Case|GoTo|On|Resume|Return|Private|Public|Static|Option|Attribute|Open|Close|Print|Stop)\b)([A-Za-z]\w*)[ \t]*(?=[ \t]+[^=\s]|\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
        private static partial Regex CallRegex();

        /// <summary>
        /// A trailing .Value, .Value2 or .Formula belongs to the match, so an assignment through it
        /// is seen as a write.
        /// </summary>
        [GeneratedRegex(@"(?:Range\(\s*""([^""]+)""\s*\)|Cells\(\s*(\d+)\s*,\s*(\d+)\s*\)|\[([A-Z]+\d+)\])(?:\.(?:Value2?|Formula)\b)?", RegexOptions.IgnoreCase)]
        private static partial Regex RangeAccessRegex();

        [GeneratedRegex(@"CreateObject\(\s*""([^""]+)""\s*\)", RegexOptions.IgnoreCase)]
        private static partial Regex CreateObjectRegex();
    }
}
