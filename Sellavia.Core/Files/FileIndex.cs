using Sellavia.Core.Search;

namespace Sellavia.Core.Files;

/// <summary>
/// The folders and files under the user's folders, built once on a background thread. Hidden and
/// system folders and AppData are left out: they hold what programs keep, not what the user looks for.
/// </summary>
public sealed class FileIndex(IReadOnlyList<string> roots)
{
    private volatile IReadOnlyList<FileEntry> _entries = [];

    /// <summary>The profile's tree.</summary>
    public static IReadOnlyList<string> UserRoots() => [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)];

    /// <summary>A snapshot: the list is replaced, never changed, so a reader can keep it.</summary>
    public IReadOnlyList<FileEntry> Entries => _entries;
    public bool Ready { get; private set; }
    public int FolderCount { get; private set; }
    public int FileCount { get; private set; }

    /// <summary>Raised on the background thread once the index is ready.</summary>
    public event Action? Built;

    public Task Start() => Task.Run(() =>
    {
        var entries = new List<FileEntry>();
        foreach (var root in roots.Where(Directory.Exists)) Walk(new DirectoryInfo(root), entries);
        _entries = entries;
        FolderCount = entries.Count(e => e.IsFolder);
        FileCount = entries.Count - FolderCount;
        Ready = true;
        Built?.Invoke();
    });

    private static void Walk(DirectoryInfo dir, List<FileEntry> entries)
    {
        IEnumerable<FileSystemInfo> items;
        try { items = dir.EnumerateFileSystemInfos().ToList(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { return; }
        foreach (var item in items)
        {
            if (item.Attributes.HasFlag(FileAttributes.Hidden) || item.Attributes.HasFlag(FileAttributes.System) || item.Name.StartsWith('.')) continue;
            var folder = item is DirectoryInfo;
            if (folder && (item.Name.Equals("AppData", StringComparison.OrdinalIgnoreCase) || item.Attributes.HasFlag(FileAttributes.ReparsePoint))) continue;
            entries.Add(new FileEntry
            {
                Path = item.FullName,
                Name = item.Name,
                IsFolder = folder,
                Modified = item.LastWriteTimeUtc,
                Extension = folder ? "" : item.Extension.TrimStart('.').ToLowerInvariant(),
                Key = LocalMatcher.Normalize(folder ? item.Name : Path.GetFileNameWithoutExtension(item.Name)),
            });
            if (folder) Walk((DirectoryInfo)item, entries);
        }
    }
}
