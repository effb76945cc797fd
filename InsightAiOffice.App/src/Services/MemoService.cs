/*
 * Stores notes as Markdown files under a per-user local application data folder, where subfolders
 * act as note folders. BuildTree walks that folder recursively into MemoNode trees, and TitleOf
 * and MemoMatches read file contents for display titles and filtering. The create, rename, move
 * and delete methods return the resulting path (or null on a rejected move) so callers can refresh
 * or reselect tree nodes. Most file operations swallow exceptions and fall back to an empty
 * string, the original path or null instead of throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InsightAiOffice.App.Models;

namespace InsightAiOffice.App.Services
{
    /// <summary>
    /// メモ管理：フォルダ＋Markdown（md）ファイル。
    /// </summary>
    public class MemoService
    {
        /// <summary>メモ保存ルート（FileStorageService とは独立）</summary>
        public string RootPath { get; }

        public MemoService()
        {
            RootPath = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "JalneDor", "IAOF", "notes");
            // Creating the root here lets BuildDir and CreateMemo assume it exists;
            // CreateDirectory does nothing if it already does.
            Directory.CreateDirectory(RootPath);
        }

        /// <summary>
        /// フォルダ階層ツリーを構築（先にフォルダ、次にメモ。filter があれば該当ノードだけに絞る）。
        /// </summary>
        public List<MemoNode> BuildTree(string filter = null)
        {
            // A blank or whitespace-only filter becomes null, which BuildDir treats as "no
            // filtering" and so keeps empty folders.
            var f = string.IsNullOrWhiteSpace(filter) ? null : filter.Trim();
            return BuildDir(RootPath, f);
        }

        private List<MemoNode> BuildDir(string dir, string filter)
        {
            var nodes = new List<MemoNode>();
            // Folders are sorted by full path ignoring case; when a filter is set, a folder is
            // dropped unless some file below it matched.
            foreach (var sub in Directory.GetDirectories(dir).OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase))
            {
                var children = BuildDir(sub, filter);
                if (filter != null && children.Count == 0) continue;
                var folder = new MemoNode { Name = Path.GetFileName(sub), FullPath = sub, IsFolder = true };
                foreach (var c in children) folder.Children.Add(c);
                nodes.Add(folder);
            }
            // Only .md files are listed, newest last-write time first, and always after the
            // subfolders at the same level.
            foreach (var file in Directory.GetFiles(dir, "*.md").OrderByDescending(File.GetLastWriteTime))
            {
                if (filter != null && !MemoMatches(file, filter)) continue;
                nodes.Add(new MemoNode { Name = TitleOf(file), FullPath = file, IsFolder = false });
            }
            return nodes;
        }

        /// <summary>メモの先頭非空行をタイトルとして返す（なければ「無題」）</summary>
        public static string TitleOf(string path)
        {
            try
            {
                foreach (var line in File.ReadLines(path))
                {
                    // Leading Markdown markers are stripped, so "## - Meeting notes" yields
                    // "Meeting notes"; a line made only of markers counts as blank.
                    var t = line.TrimStart('#', ' ', '\t', '-', '*').Trim();
                    // Titles longer than 40 characters keep their first 40 and get an ellipsis
                    // appended.
                    if (!string.IsNullOrWhiteSpace(t)) return t.Length > 40 ? t[..40] + "…" : t;
                }
            }
            catch { }
            return "無題";
        }

        /// <summary>タイトルまたは本文にキーワードを含むか（大小無視）</summary>
        private static bool MemoMatches(string path, string filter)
        {
            try
            {
                // The file name is checked before reading the body, so a name match skips the file
                // read; read errors count as no match.
                if (Path.GetFileNameWithoutExtension(path).Contains(filter, System.StringComparison.OrdinalIgnoreCase))
                    return true;
                return File.ReadAllText(path).Contains(filter, System.StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public string ReadMemo(string path)
        {
            // A missing or unreadable file gives an empty string, so callers cannot tell it apart
            // from an empty note.
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch { return ""; }
        }

        public void WriteMemo(string path, string content)
        {
            // Write failures are swallowed, so the caller gets no signal that the content was not
            // saved.
            try { File.WriteAllText(path, content); } catch { }
        }

        /// <summary>指定フォルダ（省略時：ルート）に新しいメモを作成してフルパスを返す</summary>
        public string CreateMemo(string folder, string initialContent = "")
        {
            var dir = string.IsNullOrEmpty(folder) ? RootPath : folder;
            Directory.CreateDirectory(dir);
            // The file name comes from local time down to milliseconds, and WriteAllText creates
            // the file or replaces one already at that path.
            var name = System.DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var path = Path.Combine(dir, $"memo_{name}.md");
            File.WriteAllText(path, initialContent);
            return path;
        }

        /// <summary>親フォルダ配下に新しいフォルダを作成する（同名回避連番付き）</summary>
        public string CreateFolder(string parent, string name)
        {
            var dir = string.IsNullOrEmpty(parent) ? RootPath : parent;
            // Unlike most methods here, this one has no try/catch, so a null name or a failed
            // CreateDirectory throws to the caller.
            var safe = SanitizeName(name);
            var path = Path.Combine(dir, safe);
            // Because i starts at 1 and is pre-incremented, the first alternative is "Work (2)",
            // then "Work (3)", for an existing "Work".
            int i = 1;
            while (Directory.Exists(path)) path = Path.Combine(dir, $"{safe} ({++i})");
            Directory.CreateDirectory(path);
            return path;
        }

        public void Delete(string path, bool isFolder)
        {
            try
            {
                // A folder is deleted with everything inside it; errors are ignored.
                if (isFolder) Directory.Delete(path, recursive: true);
                else File.Delete(path);
            }
            catch { }
        }

        public string RenameFolder(string path, string newName)
        {
            try
            {
                var parent = Path.GetDirectoryName(path);
                var dest = Path.Combine(parent!, SanitizeName(newName));
                // If a folder with the new name already exists or the move throws, the original
                // path is returned unchanged, with no numbering.
                if (!Directory.Exists(dest)) { Directory.Move(path, dest); return dest; }
            }
            catch { }
            return path;
        }

        /// <summary>
        /// メモ／フォルダを別フォルダに移動する（ドラッグ＆ドロップ用）。
        /// フォルダを自身・配下に移動しようとした場合や同一フォルダへの移動は移動しない。
        /// 移動先のパス（拒否・失敗は null）を返す。既存と同名なら連番を付ける。
        /// </summary>
        public string Move(string srcPath, string destFolder, bool isFolder)
        {
            try
            {
                // Empty input, a missing target folder or any exception below all return null,
                // which the caller treats as "not moved".
                if (string.IsNullOrEmpty(srcPath) || string.IsNullOrEmpty(destFolder)) return null;
                if (!Directory.Exists(destFolder)) return null;

                // 同一フォルダへの移動は何もしない
                if (string.Equals(Path.GetDirectoryName(srcPath), destFolder,
                        System.StringComparison.OrdinalIgnoreCase))
                    return null;

                if (isFolder)
                {
                    var src = Path.GetFullPath(srcPath);
                    var dst = Path.GetFullPath(destFolder);
                    // 自身・配下へは不可
                    if (string.Equals(src, dst, System.StringComparison.OrdinalIgnoreCase)) return null;
                    // Appending the separator means moving "notes\A" into "notes\A\B" is rejected
                    // while moving it into "notes\AB" is allowed.
                    if (dst.StartsWith(src + Path.DirectorySeparatorChar,
                            System.StringComparison.OrdinalIgnoreCase))
                        return null;
                }

                var name = Path.GetFileName(srcPath);
                var dest = Path.Combine(destFolder, name);

                if (isFolder)
                {
                    // A folder name clash rejects the move, while files are renumbered below.
                    if (Directory.Exists(dest)) return null;
                    Directory.Move(srcPath, dest);
                }
                else
                {
                    var baseName = Path.GetFileNameWithoutExtension(name);
                    var ext = Path.GetExtension(name);
                    // An existing "memo.md" leads to "memo (2).md", then "memo (3).md", keeping
                    // the extension.
                    int i = 1;
                    while (File.Exists(dest)) dest = Path.Combine(destFolder, $"{baseName} ({++i}){ext}");
                    File.Move(srcPath, dest);
                }
                return dest;
            }
            catch { return null; }
        }

        private static string SanitizeName(string name)
        {
            var s = name.Trim();
            // Each character invalid in a file name becomes an underscore; a name that ends up
            // blank falls back to the default folder name.
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return string.IsNullOrWhiteSpace(s) ? "新しいフォルダ" : s;
        }
    }
}
