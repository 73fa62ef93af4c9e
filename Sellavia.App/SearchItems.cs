using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using Sellavia.Core;
using Sellavia.Core.Files;
using Sellavia.Core.Search;

namespace Sellavia.App;

/// <summary>A heading over a group of rows; Count is set when the group holds more than it shows.</summary>
public sealed record HeaderItem(string Title, bool CanClear, int Count);

public sealed record RecentItem(HistoryEntry Entry, ImageSource? Icon)
{
    public string Query => Entry.Query;
}

public sealed record ResultItem(SearchResult Result, string Name, string Description, ImageSource? Icon);

public sealed record FileItem(FileEntry Entry, ImageSource? Icon, string? Why);

/// <summary>One group of the results (recent, applications, folders, files, found inside) and its list box.</summary>
public sealed class ResultSection(string key) : INotifyPropertyChanged
{
    private HeaderItem _header = new("", false, 0);

    public string Key { get; } = key;

    public HeaderItem Header
    {
        get => _header;
        set { _header = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Header))); }
    }

    public int VisibleRows { get; set; }
    public ObservableCollection<object> Rows { get; } = [];
    /// <summary>Set once the section's ListBox has loaded.</summary>
    public ListBox? View { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Brings Rows to the new rows in place: rows equal to the ones shown stay, so the highlight survives.</summary>
    public void Sync(List<object> rows)
    {
        while (Rows.Count > rows.Count) Rows.RemoveAt(Rows.Count - 1);
        for (var i = 0; i < rows.Count; i++)
        {
            if (i >= Rows.Count) Rows.Add(rows[i]);
            else if (!Equals(Rows[i], rows[i])) Rows[i] = rows[i];
        }
    }
}
