/*
 * A tree node for folders and entries: Children holds nested nodes, IsFolder picks the glyph, and
 * name, expansion and selection are observable, with new nodes expanded by default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace InsightAiOffice.App.Models;

public partial class MemoNode : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private bool _isSelected = false;

    public bool IsFolder { get; set; }
    public string Glyph => IsFolder ? "\uE8B7" : "\uE7C3"; // 📂 or 📄
    public string FullPath { get; set; } = "";

    public ObservableCollection<MemoNode> Children { get; } = new();
}
