using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Data;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using InsightAiOffice.App.Helpers;
using InsightAiOffice.App.Models;
using InsightAiOffice.App.Services;

namespace InsightAiOffice.App.Views
{
    public partial class MemoView : UserControl
    {
        private readonly MemoService _service = new();
        private readonly ObservableCollection<MemoNode> _tree = new();
        private readonly DispatcherTimer _saveTimer;

        private readonly ClipHistoryService _clipService = new();
        private readonly ObservableCollection<ClipItem> _clips = new();
        private ICollectionView? _clipView;

        private MemoNode? _current;
        private bool _loading;
        // ドラッグ
        private Point _dragStart;
        private MemoNode? _pressNode;

        public event EventHandler? CloseRequested;

        public MemoView()
        {
            InitializeComponent();
            MemoTree.ItemsSource = _tree;

            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _saveTimer.Tick += (_, _) =>
            {
                // Stopped before saving so the tick fires once per burst of typing.
                _saveTimer.Stop();
                SaveCurrent();
            };

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            RefreshTree();
            InitClipHistory();
            RefreshLocalization();
        }

        /// <summary>
        /// Any language other than "en" shows Japanese.
        /// </summary>
        private static string Tr(string ja, string en)
            => LanguageManager.CurrentLanguage == "en" ? en : ja;

        /// <summary>開いている間に表示言語が切り替わったら呼ぶ。</summary>
        public void RefreshLocalization()
        {
            NewMemoBtn.ToolTip = Tr("新規メモ", "New note");
            NewFolderBtn.ToolTip = Tr("新規フォルダ", "New folder");
            DeleteNodeBtn.ToolTip = Tr("削除", "Delete");
            MemoHeaderTitle.Text = Tr("メモ", "Notes");
            SearchHint.Text = Tr("メモを検索...", "Search notes...");
            CloseMemoBtn.ToolTip = Tr("メモを閉じる", "Close notes");
            HistoryBtn.ToolTip = Tr("クリップボード履歴から貼り付け（ピン留め・検索）", "Paste from clipboard history (pin & search)");
            HistoryBtnText.Text = Tr("履歴", "History");
            FromClipBtn.ToolTip = Tr("クリップボードの内容で新規メモ", "New note from clipboard");
            FromClipText.Text = Tr("クリップから", "From clipboard");
            FmtH1Btn.ToolTip = Tr("見出し (#)", "Heading (#)");
            FmtBoldBtn.ToolTip = Tr("太字 (**)", "Bold (**)");
            FmtListBtn.ToolTip = Tr("箇条書き (-)", "Bullet list (-)");
            FmtCheckBtn.ToolTip = Tr("チェックリスト (- [ ])", "Checklist (- [ ])");
            FmtLinkBtn.ToolTip = Tr("リンク ([]())", "Link ([]())");
            ClipHistoryTitle.Text = Tr("クリップボード履歴", "Clipboard History");
            ClipSearchHint.Text = Tr("履歴を検索...", "Search history...");
            ClipEmptyHint.Text = Tr("コピーすると、ここに履歴がたまります。\n★でピン留めすると上に固定されます。",
                                    "Copied text collects here.\nPin with ★ to keep it at the top.");
            ClipClearBtn.ToolTip = Tr("ピン留め以外の履歴をすべて削除", "Delete all non-pinned items");
            ClipClearText.Text = Tr("ピン以外を消去", "Clear non-pinned");
            ClipFooterText.Text = Tr("クリックで挿入 ・ ★でピン留め", "Click to insert · ★ to pin");
            // The title is reset only when no note is open, so an open note's name is kept.
            if (_current == null) MemoTitleText.Text = Tr("メモを選択または作成してください", "Select or create a note");
            EmptyHint.Text = Tr("左のツリーからメモを選ぶか、＋で新規作成してください", "Select a note from the tree on the left, or click + to create one.");
        }

        private void InitClipHistory()
        {
            var loaded = _clipService.Load();
            foreach (var c in loaded) _clips.Add(c);

            var cvs = new CollectionViewSource { Source = _clips };
            // Pinned entries come first (true sorts above false when descending), and within each
            // group the newest come first.
            cvs.SortDescriptions.Add(new SortDescription(nameof(ClipItem.Pinned), ListSortDirection.Descending));
            cvs.SortDescriptions.Add(new SortDescription(nameof(ClipItem.CreatedAt), ListSortDirection.Descending));
            _clipView = cvs.View;
            _clipView.Filter = ClipFilter;
            ClipList.ItemsSource = _clipView;
        }

        private bool ClipFilter(object obj)
        {
            var q = ClipSearchBox?.Text;
            if (string.IsNullOrWhiteSpace(q)) return true;
            return obj is ClipItem item
                   && item.Text.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // ============================================================
        // クリップボード監視
        // ============================================================
        private const int WM_CLIPBOARDUPDATE = 0x031D;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        private IntPtr _hwnd = IntPtr.Zero;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = Window.GetWindow(this);
                // A view that is not hosted in a window gets no clipboard history updates.
                if (window == null) return;
                // EnsureHandle creates the window handle if needed. The hook is added before the
                // listener is registered so no WM_CLIPBOARDUPDATE is missed.
                _hwnd = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
                System.Windows.Interop.HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
                AddClipboardFormatListener(_hwnd);
            }
            catch { }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_hwnd != IntPtr.Zero) RemoveClipboardFormatListener(_hwnd);
                // OnLoaded adds the hook again when the view comes back.
                if (_hwnd != IntPtr.Zero) System.Windows.Interop.HwndSource.FromHwnd(_hwnd)?.RemoveHook(WndProc);
            }
            catch { }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_CLIPBOARDUPDATE)
            {
                try
                {
                    // Clipboard calls can throw when another process holds the clipboard. Such
                    // updates are silently skipped.
                    if (Clipboard.ContainsText())
                    {
                        var text = Clipboard.GetText();
                        if (!string.IsNullOrWhiteSpace(text))
                            AddClip(text);
                    }
                }
                catch { }
            }
            // handled is left false, so other hooks still see the message.
            return IntPtr.Zero;
        }

        private void AddClip(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // Exact, case-sensitive match. Copying the same text again only moves the entry to the
            // top by refreshing its time.
            var existing = _clips.FirstOrDefault(c => c.Text == text);
            if (existing != null)
            {
                existing.CreatedAt = DateTime.Now;
            }
            else
            {
                _clips.Insert(0, new ClipItem { Text = text, CreatedAt = DateTime.Now });
                // ピン以外の古い順から100件以内に抑える
                foreach (var dead in _clips.Where(c => !c.Pinned)
                                           .OrderByDescending(c => c.CreatedAt)
                                           .Skip(ClipHistoryService.RecentCap).ToList())
                    _clips.Remove(dead);
            }
            // The view does not re-sort when a property of an existing item changes, so a refresh
            // is needed after CreatedAt is updated.
            _clipView?.Refresh();
            _clipService.Save(_clips);
        }

        private void PersistClips() => _clipService.Save(_clips);

        // ============================================================
        // ツリー
        // ============================================================
        private void RefreshTree(string? filter = null)
        {
            _tree.Clear();
            foreach (var n in _service.BuildTree(filter))
                _tree.Add(n);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            RefreshTree(SearchBox.Text);
        }

        private void MemoTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is not MemoNode node || node.IsFolder)
                return;

            // The previous note is written before _current switches. Otherwise its unsaved edits
            // would be lost or written under the new note.
            SaveCurrent();
            // Suppresses MemoEditor_TextChanged while the file contents are assigned, so opening a
            // note is not treated as an edit.
            _loading = true;
            _current = node;
            MemoEditor.Text = _service.ReadMemo(node.FullPath);
            MemoEditor.IsEnabled = true;
            MemoFormatBar.IsEnabled = true;
            EmptyHint.Visibility = Visibility.Collapsed;
            MemoTitleText.Text = node.Name;
            SaveStatus.Text = "";
            _loading = false;
            MemoEditor.Focus();
        }

        private void MemoEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading || _current == null) return;
            SaveStatus.Text = Tr("編集中…", "Editing…");
            // Stop then Start restarts the interval, so one save happens 600 ms after the last
            // keystroke rather than on every change.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        private void SaveCurrent()
        {
            if (_current == null) return;
            _service.WriteMemo(_current.FullPath, MemoEditor.Text);
            // The node name and header are refreshed from the path after each write.
            var newTitle = MemoService.TitleOf(_current.FullPath);
            _current.Name = newTitle;
            MemoTitleText.Text = newTitle;
            SaveStatus.Text = Tr("保存しました ✓", "Saved ✓");
        }

        /// <summary>新規作成先フォルダ（選択中フォルダ／選択中メモの親／直下）。</summary>
        private string TargetFolder()
        {
            if (MemoTree.SelectedItem is MemoNode node)
            {
                if (node.IsFolder) return node.FullPath;
                // GetDirectoryName returns null for a root path; the memo root is used then.
                return Path.GetDirectoryName(node.FullPath) ?? _service.RootPath;
            }
            return _service.RootPath;
        }

        private void NewMemo_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrent();
            var created = _service.CreateMemo(TargetFolder(), "");
            RefreshTree(string.IsNullOrEmpty(SearchBox.Text) ? null : SearchBox.Text);
            SelectByPath(created);
        }

        private void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            var name = InputDialog.Show(Window.GetWindow(this), Tr("新規フォルダ", "New folder"), Tr("フォルダ名を入力してください", "Enter a folder name"),
                                        Tr("新しいフォルダ", "New folder"), "\uE8F4");
            if (string.IsNullOrWhiteSpace(name)) return;
            _service.CreateFolder(TargetFolder(), name!);
            RefreshTree(null);
        }

        private void DeleteNode_Click(object sender, RoutedEventArgs e)
        {
            if (MemoTree.SelectedItem is not MemoNode node) return;

            var what = node.IsFolder ? Tr("フォルダ（中のメモも含む）", "folder (including its notes)") : Tr("メモ", "note");
            var msg = Tr($"この{what}を削除しますか？\n{node.Name}", $"Delete this {what}?\n{node.Name}");
            if (!ConfirmDialog.Show(Window.GetWindow(this), Tr("削除の確認", "Confirm deletion"), msg,
                                    Tr("削除", "Delete"), false)) return;

            // The open note goes when it is deleted itself or with the folder that holds it.
            if (_current != null && (_current.FullPath == node.FullPath || node.IsFolder && IsInside(_current.FullPath, node.FullPath)))
            {
                // _current is cleared before the editor text is emptied. The resulting TextChanged
                // then sees no current note and schedules no save of empty text.
                _current = null;
                MemoEditor.Text = "";
                MemoEditor.IsEnabled = false;
                MemoFormatBar.IsEnabled = false;
                EmptyHint.Visibility = Visibility.Visible;
                MemoTitleText.Text = Tr("メモを選択または作成してください", "Select or create a note");
            }
            _service.Delete(node.FullPath, node.IsFolder);
            RefreshTree(null);
        }

        private void SelectByPath(string path)
        {
            var node = FindNode(_tree, path);
            // Ancestors are expanded so the selected note becomes visible in the tree.
            if (node != null) { node.IsSelected = true; ExpandParents(_tree, path); }
        }

        private void ExpandParents(IEnumerable<MemoNode> nodes, string targetPath)
        {
            foreach (var n in nodes)
            {
                // The separator is appended so a folder "Notes" does not match a path under
                // "Notes2". The comparison ignores case, like Windows paths.
                if (n.IsFolder && targetPath.StartsWith(n.FullPath + Path.DirectorySeparatorChar,
                                     StringComparison.OrdinalIgnoreCase))
                {
                    n.IsExpanded = true;
                    ExpandParents(n.Children, targetPath);
                }
            }
        }

        private static MemoNode? FindNode(IEnumerable<MemoNode> nodes, string path)
        {
            foreach (var n in nodes)
            {
                if (string.Equals(n.FullPath, path, StringComparison.OrdinalIgnoreCase)) return n;
                var hit = FindNode(n.Children, path);
                if (hit != null) return hit;
            }
            return null;
        }

        // ============================================================
        // ドラッグ & ドロップ（フォルダ間移動）
        // ============================================================
        private void MemoTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(null);
            _pressNode = NodeFromEvent(e.OriginalSource);
        }

        private void MemoTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _pressNode == null) return;
            var pos = e.GetPosition(null);
            // A drag only starts once the pointer leaves the system drag threshold. A plain click
            // therefore still selects.
            if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // DoDragDrop blocks until the drop ends. _pressNode is then cleared so further moves
            // with the button held do not start another drag.
            try { DragDrop.DoDragDrop(MemoTree, _pressNode, DragDropEffects.Move); }
            catch { }
            _pressNode = null;
        }

        private void MemoTree_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(MemoNode)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void MemoTree_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(typeof(MemoNode)) is not MemoNode dragged) return;
            var target = NodeFromEvent(e.OriginalSource);

            // Dropping onto a note moves into that note's folder. Dropping onto empty space moves
            // to the root.
            string destFolder = target != null
                ? (target.IsFolder ? target.FullPath : Path.GetDirectoryName(target.FullPath) ?? _service.RootPath)
                : _service.RootPath;

            // Pending edits are written to the old path before the file moves away from it.
            SaveCurrent();
            var newPath = _service.Move(dragged.FullPath, destFolder, dragged.IsFolder);
            if (newPath != null)
            {
                // Computed before RefreshTree replaces every node; the comparison uses the path
                // the note had before the move.
                bool wasOpened = !dragged.IsFolder && _current?.FullPath == dragged.FullPath;
                RefreshTree(string.IsNullOrEmpty(SearchBox.Text) ? null : SearchBox.Text);
                if (wasOpened)
                {
                    // Clearing _current first means the selection change below skips SaveCurrent.
                    // Without it, SaveCurrent would write the editor text back to the note's old
                    // path, which no longer holds the file.
                    _current = null;          // パスが変わったので作り直す
                    SelectByPath(newPath);
                }
                if (dragged.IsFolder) FollowCurrent(dragged.FullPath, newPath);
                SaveStatus.Text = Tr("移動しました", "Moved");
            }
            e.Handled = true;
        }

        // ============================================================
        // コンテキストメニュー
        // ============================================================
        private void MemoTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Selecting the node first makes DeleteNode_Click and TargetFolder, which read
            // SelectedItem, act on the clicked node.
            var node = NodeFromEvent(e.OriginalSource);
            if (node != null) node.IsSelected = true;
            ShowContextMenu(node);
            e.Handled = true;
        }

        private void MemoTree_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                DeleteNode_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F2)
            {
                if (MemoTree.SelectedItem is MemoNode n && n.IsFolder)
                {
                    RenameFolder(n);
                    e.Handled = true;
                }
            }
        }

        private void ShowContextMenu(MemoNode? node)
        {
            var menu = new ContextMenu();

            void Item(string header, Action act)
            {
                var mi = new MenuItem { Header = header };
                mi.Click += (_, _) => act();
                menu.Items.Add(mi);
            }

            // Create items appear for folders and blank space. A note gets only reveal and delete.
            if (node == null || node.IsFolder)
            {
                Item(Tr("新規メモ", "New note"), () => NewMemo_Click(this, new RoutedEventArgs()));
                Item(Tr("新規サブフォルダ", "New subfolder"), () => NewFolder_Click(this, new RoutedEventArgs()));
            }
            if (node != null)
            {
                if (node.IsFolder)
                    Item(Tr("名前を変更 (F2)", "Rename (F2)"), () => RenameFolder(node));
                menu.Items.Add(new Separator());
                Item(Tr("エクスプローラーで表示", "Show in Explorer"), () => RevealInExplorer(node));
                Item(Tr("削除 (Del)", "Delete (Del)"), () => DeleteNode_Click(this, new RoutedEventArgs()));
            }
            if (menu.Items.Count > 0) menu.IsOpen = true;
        }

        private void RenameFolder(MemoNode node)
        {
            var newName = InputDialog.Show(Window.GetWindow(this), Tr("名前を変更", "Rename"), Tr("新しいフォルダ名", "New folder name"),
                                       node.Name, "\uE8F4");
            if (string.IsNullOrWhiteSpace(newName)) return;
            // Pending edits are written to the old path before the folder is renamed.
            SaveCurrent();
            var renamed = _service.RenameFolder(node.FullPath, newName!);
            RefreshTree(null);
            FollowCurrent(node.FullPath, renamed);
        }

        private static bool IsInside(string path, string folder)
            => path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// When the open note lay in a folder that moved from oldFolder to newFolder, it is opened
        /// again at its new path, so later saves go there.
        /// </summary>
        private void FollowCurrent(string oldFolder, string newFolder)
        {
            if (_current == null || !IsInside(_current.FullPath, oldFolder)) return;
            var path = newFolder + _current.FullPath[oldFolder.Length..];
            // Cleared first, so the selection change skips SaveCurrent to the old path.
            _current = null;
            SelectByPath(path);
        }

        private void RevealInExplorer(MemoNode node)
        {
            try
            {
                if (node.IsFolder)
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{node.FullPath}\"");
                else
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{node.FullPath}\"");
            }
            catch { }
        }

        private MemoNode? NodeFromEvent(object? originalSource)
        {
            // OriginalSource is an inner element of the item template, so the lookup walks up to
            // the TreeViewItem and uses its data.
            var item = FindAncestor<TreeViewItem>(originalSource as DependencyObject);
            return item?.DataContext as MemoNode;
        }

        /// <summary>
        /// The nearest T at or above d, walking the visual tree (the logical tree for content elements
        /// such as a Run), or null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
        {
            while (d != null && d is not T)
                d = d is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as T;
        }

        // ============================================================
        // クリップから新規メモ
        // ============================================================
        private void MemoFromClipboard_Click(object sender, RoutedEventArgs e)
        {
            string text;
            // Clipboard failures are treated the same as an empty clipboard.
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch { text = ""; }

            if (string.IsNullOrWhiteSpace(text))
            {
                SaveStatus.Text = Tr("クリップボードが空です", "Clipboard is empty");
                return;
            }

            SaveCurrent();
            var created = _service.CreateMemo(TargetFolder(), text);
            RefreshTree(string.IsNullOrEmpty(SearchBox.Text) ? null : SearchBox.Text);
            SelectByPath(created);
        }

        // ============================================================
        // クリップボード履歴
        // ============================================================
        private void ClipboardHistory_Click(object sender, RoutedEventArgs e)
        {
            // Refreshed explicitly because setting an already empty box raises no TextChanged.
            ClipSearchBox.Text = "";
            _clipView?.Refresh();
            ClipEmptyHint.Visibility = _clips.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClipPopup.IsOpen = true;
            ClipSearchBox.Focus();
        }

        private void ClipSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ClipSearchHint.Visibility = string.IsNullOrEmpty(ClipSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            _clipView?.Refresh();
        }

        private void ClipInsert_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not ClipItem item) return;
            ClipPopup.IsOpen = false;

            // An enabled editor means a note is open. Otherwise the clip becomes a new note in the
            // target folder.
            if (MemoEditor.IsEnabled)
            {
                InsertText(item.Text);
            }
            else
            {
                // エディタが開いていなければ、その内容で新規メモを作る
                SaveCurrent();
                var created = _service.CreateMemo(TargetFolder(), item.Text);
                RefreshTree(string.IsNullOrEmpty(SearchBox.Text) ? null : SearchBox.Text);
                SelectByPath(created);
            }
        }

        private void ClipPin_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not ClipItem item) return;
            // The view is refreshed so the item moves into or out of the pinned group at the top.
            item.Pinned = !item.Pinned;
            _clipView?.Refresh();
            PersistClips();
        }

        private void ClipDelete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not ClipItem item) return;
            _clips.Remove(item);
            _clipView?.Refresh();
            ClipEmptyHint.Visibility = _clips.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            PersistClips();
        }

        private void ClipClearAll_Click(object sender, RoutedEventArgs e)
        {
            // Snapshot taken so items can be removed while iterating. Pinned entries are kept.
            foreach (var dead in _clips.Where(c => !c.Pinned).ToList())
                _clips.Remove(dead);
            _clipView?.Refresh();
            ClipEmptyHint.Visibility = _clips.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            PersistClips();
        }

        private void CloseMemo_Click(object sender, RoutedEventArgs e)
        {
            // The open note is written before the host is asked to close the view.
            SaveCurrent();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void InsertText(string text)
        {
            if (!MemoEditor.IsEnabled) return;
            int caret = MemoEditor.SelectionStart;
            // Replacing Text resets the caret, so it is placed after the inserted text. The
            // current selection is not replaced.
            MemoEditor.Text = MemoEditor.Text.Insert(caret, text);
            MemoEditor.SelectionStart = caret + text.Length;
            MemoEditor.Focus();
        }

        // ============================================================
        // 簡易マークダウン整形バー
        // ============================================================
        private void PrefixLine(string prefix)
        {
            if (!MemoEditor.IsEnabled) return;
            string text = MemoEditor.Text;
            int caret = MemoEditor.SelectionStart;
            // caret == 0 is guarded because LastIndexOf with a start index of -1 throws. Otherwise
            // the search begins just left of the caret. Example: text "ab\ncd" with caret 4 finds
            // '\n' at 2, so lineStart is 3. With no newline, -1 + 1 gives 0.
            int lineStart = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
            MemoEditor.Text = text.Insert(lineStart, prefix);
            // Assigning Text resets the caret, so it is restored and shifted by the prefix length.
            // The prefix was inserted at or before the caret.
            MemoEditor.SelectionStart = caret + prefix.Length;
            MemoEditor.Focus();
        }

        private void FmtH1_Click(object sender, RoutedEventArgs e) => PrefixLine("# ");
        private void FmtList_Click(object sender, RoutedEventArgs e) => PrefixLine("- ");
        private void FmtCheck_Click(object sender, RoutedEventArgs e) => PrefixLine("- [ ] ");

        private void FmtBold_Click(object sender, RoutedEventArgs e)
        {
            if (!MemoEditor.IsEnabled) return;
            string sel = MemoEditor.SelectedText;
            if (!string.IsNullOrEmpty(sel))
            {
                int start = MemoEditor.SelectionStart;
                MemoEditor.SelectedText = $"**{sel}**";
                // Skips the leading "**" so the original text stays selected between the markers.
                MemoEditor.SelectionStart = start + 2;
                MemoEditor.SelectionLength = sel.Length;
            }
            else
            {
                InsertText("****");
                // Puts the caret between the two marker pairs. Example: caret 5 becomes 9 after
                // the insert, then 7.
                MemoEditor.SelectionStart -= 2;
            }
            MemoEditor.Focus();
        }

        private void FmtLink_Click(object sender, RoutedEventArgs e)
        {
            // When no note is open, InsertText does nothing.
            string sel = MemoEditor.SelectedText;
            string label = string.IsNullOrEmpty(sel) ? Tr("テキスト", "text") : sel;
            // The selection becomes the label, so it is taken out before the link goes in.
            if (MemoEditor.IsEnabled && !string.IsNullOrEmpty(sel)) MemoEditor.SelectedText = "";
            InsertText($"[{label}](url)");
        }
    }
}
