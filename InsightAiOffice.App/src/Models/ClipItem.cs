/*
 * Holds one text entry with its creation time and pin flag, and derives display strings from them;
 * the derived properties carry JsonIgnore, so only Text, CreatedAt and Pinned are serialized.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace InsightAiOffice.App.Models;

public class ClipItem : INotifyPropertyChanged
{
    public string Text { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    private bool _pinned;
    public bool Pinned
    {
        get => _pinned;
        // Unchanged values are skipped, and PinGlyph is raised too because it depends on Pinned.
        set { if (_pinned == value) return; _pinned = value; OnPropertyChanged(nameof(Pinned)); OnPropertyChanged(nameof(PinGlyph)); }
    }

    /// <summary>
    /// Flattened text over 90 characters is cut to its first 90 plus an ellipsis.
    /// </summary>
    [JsonIgnore] public string Preview => Clip().Length <= 90 ? Clip() : Clip()[..90] + "…";
    [JsonIgnore]
    public string RelativeTime
    {
        get
        {
            // Measured against now on each read and never raised as a change; 150 minutes ago
            // falls to the hours branch and shows 2時間前.
            TimeSpan d = DateTime.Now - CreatedAt;
            if (d.TotalSeconds < 60) return "たった今";
            if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes}分前";
            if (d.TotalHours < 24) return $"{(int)d.TotalHours}時間前";
            if (d.TotalDays < 7) return $"{(int)d.TotalDays}日前";
            return CreatedAt.ToString("M/d");
        }
    }
    [JsonIgnore] public string PinGlyph => Pinned ? "\uE735" : "\uE734";

    /// <summary>
    /// Null Text becomes empty, and line breaks become spaces before trimming.
    /// </summary>
    private string Clip() => (Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
