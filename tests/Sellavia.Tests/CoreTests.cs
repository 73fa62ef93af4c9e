/*
 * Tests the app and file search core. It covers the SearchEngine's local ranking and the file
 * index and matcher over a real temporary folder tree. It also covers persistence of history and
 * settings in a data folder, the name normalizer and score ladder in LocalMatcher, and the merging
 * of local and remote folder hits.
 */
using Sellavia.Core;
using Sellavia.Core.Files;
using Sellavia.Core.Search;
using Sellavia.Discovery;

namespace Sellavia.Tests;

public class CoreTests
{
    /// <summary>
    /// Builds an engine over fresh settings and loads one entity per name, with ids "id0", "id1"
    /// and so on by position.
    /// </summary>
    internal static SearchEngine Engine(params string[] names)
    {
        var engine = new SearchEngine(Settings.Load(TestFiles.TempDir()));
        engine.Load(names.Select((n, i) => new Entity { Id = $"id{i}", Name = n, Exe = $"/apps/{i}.exe" }));
        return engine;
    }

    [Fact]
    public void Local_finds_apps_by_name_word_start_and_initials_best_first()
    {
        var engine = Engine("Visual Studio Code", "Steam", "Vivaldi", "Paint.NET");

        // A whole-name match comes first.
        Assert.Equal("Steam", engine.Local("steam")[0].App.Entity.Name);
        // Only the two names beginning with "vi" match, with Visual Studio Code ahead of Vivaldi.
        Assert.Equal(["Visual Studio Code", "Vivaldi"], engine.Local("vi").Select(r => r.App.Entity.Name));
        // Query words can match word starts anywhere in the name. The single result shows that
        // Steam, which also begins with "st", is left out.
        Assert.Equal("Visual Studio Code", Assert.Single(engine.Local("stu code")).App.Entity.Name);
        // "vsc" matches by the initials of the three words.
        Assert.Equal("Visual Studio Code", Assert.Single(engine.Local("vsc")).App.Entity.Name);
        // "paint net" matches Paint.NET because the dot counts as a word break, and Find looks the
        // hit's id back up to the app.
        Assert.Equal("Paint.NET", engine.Find(engine.Local("paint net")[0].App.Entity.Id)!.Entity.Name);
        Assert.Empty(engine.Local("zzz"));
    }

    [Fact]
    public async Task FileIndex_and_FileMatcher_find_folders_and_files_by_name_or_folder_words()
    {
        var root = TestFiles.TempDir();
        Directory.CreateDirectory(Path.Combine(root, "Taxes 2024", "Receipts"));
        Directory.CreateDirectory(Path.Combine(root, "AppData", "Taxes"));
        Directory.CreateDirectory(Path.Combine(root, ".hidden"));
        File.WriteAllText(Path.Combine(root, "Taxes 2024", "Receipts", "scan-001.pdf"), "x");
        File.WriteAllText(Path.Combine(root, "Taxes 2024", "summary.xlsx"), "x");
        var index = new FileIndex([root]);

        // Start completes the scan before Ready is checked.
        await index.Start();

        Assert.True(index.Ready);
        // Only "Taxes 2024" and "Receipts" count as folders. AppData, the Taxes folder inside it
        // and .hidden are all left out of the index.
        Assert.Equal((2, 2), (index.FolderCount, index.FileCount));
        // With folders only, "taxes" finds a single folder at score 0.95; AppData/Taxes does not
        // appear because it was never indexed.
        var folder = Assert.Single(FileMatcher.Search(index.Entries, "taxes", true, 10));
        Assert.Equal((Path.Combine(root, "Taxes 2024"), 0.95), (folder.Entry.Path, folder.Score));
        var file = FileMatcher.Search(index.Entries, "summary", false, 10)[0].Entry;
        // Extension has no dot, and Key is the name without its extension.
        Assert.Equal(("summary.xlsx", "xlsx", "summary"), (file.Name, file.Extension, file.Key));
        // no file is named so, but their folders are
        Assert.Equal(["scan-001.pdf"], FileMatcher.Search(index.Entries, "taxes receipts", false, 10).Select(h => h.Entry.Name));
    }

    [Fact]
    public void History_survives_a_reload_and_moves_repeats_to_the_top()
    {
        var dir = TestFiles.TempDir();
        var history = new History(dir);
        history.Add("steam", "id1", "Steam");
        history.Add("taxes", "path:/home/u/Taxes", "Taxes");
        // The same app id again, with different query casing, replaces the first entry rather than
        // adding one. It moves to the top and keeps the newest query text.
        history.Add("STEAM", "id1", "Steam");

        // A new History over the same folder reads what the first one wrote.
        var reloaded = new History(dir);
        Assert.Equal([("STEAM", "id1"), ("taxes", "path:/home/u/Taxes")], reloaded.Recent(5).Select(e => (e.Query, e.AppId)));
        // Recent(n) caps the list at n entries.
        Assert.Single(reloaded.Recent(1));
        reloaded.Clear();
        // Clear is persisted: a third instance finds nothing.
        Assert.Empty(new History(dir).Recent(5));
    }

    [Fact]
    public void Settings_round_trip_through_the_data_folder()
    {
        var dir = TestFiles.TempDir();
        var settings = Settings.Load(dir);
        settings.GatewayKey = "key";
        settings.SearchLeft = 12.5;
        settings.UltraFolders.Add("/docs");
        // Save writes to the folder given to Load, so a second Load there sees the key, the number
        // and the folder list.
        settings.Save();

        var again = Settings.Load(dir);
        Assert.Equal(("key", 12.5, "/docs"), (again.GatewayKey, again.SearchLeft, again.UltraFolders.Single()));
    }

    /// <summary>
    /// Accents are dropped, and Đ/đ become "dj", a letter Unicode does not decompose into d plus a
    /// mark. Runs of punctuation and spaces collapse to single spaces, and the ends are trimmed.
    /// </summary>
    [Theory]
    [InlineData("Čačak Đorđe", "cacak djordje")]
    [InlineData("  Foo---Bar_(x64)!! ", "foo bar x64")]
    [InlineData("Ünïcödé", "unicode")]
    public void Normalize_folds_accents_and_punctuation(string text, string expected) =>
        Assert.Equal(expected, LocalMatcher.Normalize(text));

    [Fact]
    public void Scores_rank_whole_name_then_start_word_starts_initials_and_inside()
    {
        // The queries run from the whole name down to a substring inside a word. Sorted
        // descending, the scores must equal themselves, so each step of the ladder outranks the
        // next.
        double[] scores = [.. new[] { "visual studio", "visual", "vis stu", "vs", "sual" }.Select(q => LocalMatcher.Score(q, "Visual Studio"))];
        Assert.Equal(scores.OrderDescending(), scores);
        // No two kinds of match may tie.
        Assert.Equal(5, scores.Distinct().Count());
        // the good-match line: word starts are good, initials are not
        Assert.True(scores[2] >= LocalMatcher.Good && scores[3] < LocalMatcher.Good);
        // Words in the wrong order do not count as a good match.
        Assert.True(LocalMatcher.Score("studio visual", "Visual Studio Code") < LocalMatcher.Good);
    }

    [Fact]
    public void FolderSummaries_merge_keeps_one_row_a_path_local_first()
    {
        FileHit Hit(string path, double score) => new(new FileEntry { Path = path, Name = Path.GetFileName(path), IsFolder = true }, score);
        // Local hits keep their order and come first. Remote "/B" is dropped as the same path as
        // local "/b" despite its higher score, so path comparison ignores case. Only the new "/c"
        // is appended.
        var merged = FolderSummaries.Merge([Hit("/a", 0.9), Hit("/b", 0.6)], [Hit("/B", 1), Hit("/c", 1)]);
        Assert.Equal(["/a", "/b", "/c"], merged.Select(h => h.Entry.Path));
    }
}
