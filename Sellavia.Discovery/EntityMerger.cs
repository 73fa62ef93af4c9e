/*
 * Groups raw app observations from several sources into one entity per installed app. Merge links
 * entry indexes in a union-find in three steps: first by shared keys (exe plus name, AUMID, source
 * id, specific install folder, normalized name), then by attaching lone exes found under an app's
 * folder, then by attaching entries outside platform groups whose exe one platform group claims.
 * Each resulting group is then built into an Entity, taking each field from sources in a fixed
 * priority order. Each Entity's id is hashed from its most stable identifier.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Sellavia.Discovery;

public static partial class EntityMerger
{
    /// <summary>
    /// Source order for the name, exe, AUMID and launch URI; First in Build never returns an entry
    /// whose source is missing from the list it is given.
    /// </summary>
    private static readonly string[] NamePriority =
        ["appsfolder", "steam", "epic", "gog", "riot", "shortcut", "uninstall"];
    private static readonly string[] PublisherPriority =
        ["uninstall", "appsfolder", "riot", "steam", "epic", "gog", "shortcut"];

    /// <summary>
    /// Shared roots that many apps install under; SpecificDir drops an install dir equal to one of
    /// these, so it cannot link unrelated apps.
    /// </summary>
    private static readonly string[] GenericDirs =
    [
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
    ];

    /// <summary>
    /// Groups holding one of these sources count as platform groups in AttachOrphansByExe; shortcut
    /// and uninstall entries alone never make one.
    /// </summary>
    private static readonly HashSet<string> PrimarySources = ["appsfolder", "steam", "epic", "gog", "riot"];

    /// <summary>
    /// Stripped by NormalizeName, so a name ending in " for " plus the lowercased user name
    /// normalizes like the same name without it.
    /// </summary>
    private static readonly string ForUserSuffix = " for " + Environment.UserName.ToLowerInvariant();

    public sealed record Result(IReadOnlyList<Entity> Entities, IReadOnlyList<Entity> NotLaunchable);

    public static Result Merge(IReadOnlyList<RawApp> raws)
    {
        // Normalized the same way as install dirs, so the lookup in SpecificDir compares like with
        // like; OfType drops folders that fail to normalize.
        var generic = GenericDirs.Select(PathUtil.Normalize).OfType<string>().ToHashSet();
        var uf = new UnionFind(raws.Count);

        // Maps each key to the first index that produced it; each later index with that key is
        // unioned with it, so N entries sharing a key take N-1 unions.
        var owner = new Dictionary<string, int>();
        void Share(string? key, int i)
        {
            if (key is null) return;
            if (owner.TryGetValue(key, out var j)) uf.Union(i, j);
            else owner[key] = i;
        }

        var dirs = new string?[raws.Count];
        var exes = new string?[raws.Count];
        for (var i = 0; i < raws.Count; i++)
        {
            var r = raws[i];
            exes[i] = PathUtil.Normalize(r.Exe);
            dirs[i] = SpecificDir(r.InstallDir, generic);
            var name = NormalizeName(r.Name);

            // The exe key includes the normalized name, so one launcher exe that starts several
            // differently named apps does not merge them.
            Share(exes[i] is { } e ? $"exe:{e}|{name}" : null, i);
            Share(r.Aumid is { } a ? $"aumid:{a.ToLowerInvariant()}" : null, i);
            // Uninstall ids are excluded here and in StableId, so they never link or anchor a
            // group.
            Share(r.SourceId is { } s && r.Source != "uninstall" ? $"src:{r.Source}:{s}" : null, i);
            Share(dirs[i] is { } d ? $"dir:{d}" : null, i);
            // Names shorter than three characters after normalization, including empty ones, do
            // not link.
            Share(name.Length >= 3 ? $"name:{name}" : null, i);
        }

        // Both passes read the groups formed by key sharing, and AttachOrphansByExe sees the
        // groups as AttachLoneExes left them.
        AttachLoneExes(raws, uf, dirs, exes);
        AttachOrphansByExe(raws, uf, exes);

        // GroupBy keeps first-seen order, so each group lists its raws in input order, which
        // decides ties in Build and StableId.
        var groups = Enumerable.Range(0, raws.Count).GroupBy(uf.Find)
            .Select(g => g.Select(i => raws[i]).ToList());

        var launchable = new List<Entity>();
        var orphans = new List<Entity>();
        foreach (var g in groups)
        {
            var e = Build(g);
            (e.Exe is null && e.Aumid is null && e.LaunchUri is null ? orphans : launchable).Add(e);
        }

        return new Result(
            launchable.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            orphans.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>Each exe joins the deepest install directory it lies under. When all exes collected
    /// under one directory are the same file with the same name, they join the app that owns the
    /// directory.</summary>
    private static void AttachLoneExes(IReadOnlyList<RawApp> raws, UnionFind uf, string?[] dirs, string?[] exes)
    {
        // Maps each specific install dir to the first entry declaring it; that entry stands for
        // the app owning the folder.
        var atDir = Enumerable.Range(0, raws.Count).Where(i => dirs[i] is not null)
            .GroupBy(i => dirs[i]!).ToDictionary(g => g.Key, g => g.First());

        var groups = new Dictionary<string, List<int>>();
        for (var i = 0; i < raws.Count; i++)
        {
            if (exes[i] is not { } exe) continue;
            // Picks the deepest declared dir strictly above the exe: c:\games\foo\bin\foo.exe goes
            // to c:\games\foo\bin when both it and c:\games\foo are declared. MaxBy yields null
            // when no dir contains it.
            var container = atDir.Keys.Where(d => PathUtil.IsUnder(exe, d)).MaxBy(PathUtil.Depth);
            if (container is null) continue;
            if (!groups.TryGetValue(container, out var members)) groups[container] = members = [];
            members.Add(i);
        }

        // Shortcuts to foo.exe named "Foo" and "Foo (x64)" both normalize to "foo" and join; a
        // second exe or name in the folder blocks the whole group.
        foreach (var (dir, members) in groups)
            if (members.Select(i => exes[i]).Distinct().Count() == 1
                && members.Select(i => NormalizeName(raws[i].Name)).Distinct().Count() == 1)
                foreach (var i in members) uf.Union(i, atDir[dir]);
    }

    /// <summary>An entry outside every platform group joins the platform group that claims its exe,
    /// as long as exactly one group claims it.</summary>
    private static void AttachOrphansByExe(IReadOnlyList<RawApp> raws, UnionFind uf, string?[] exes)
    {
        // Roots of groups holding at least one primary-source entry, taken after AttachLoneExes
        // has run.
        var platforms = Enumerable.Range(0, raws.Count)
            .Where(i => PrimarySources.Contains(raws[i].Source))
            .Select(uf.Find).ToHashSet();

        // Maps each exe to the platform roots containing an entry with it; two or more roots make
        // the exe ambiguous, so it attaches nothing.
        var claimed = new Dictionary<string, HashSet<int>>();
        for (var i = 0; i < raws.Count; i++)
        {
            if (exes[i] is { } e && platforms.Contains(uf.Find(i)))
            {
                if (!claimed.TryGetValue(e, out var roots)) claimed[e] = roots = [];
                roots.Add(uf.Find(i));
            }
        }

        // Union puts i's root under the platform root, which stays a root; other entries of i's
        // old group then find it in platforms and are skipped.
        for (var i = 0; i < raws.Count; i++)
            if (exes[i] is { } exe
                && !platforms.Contains(uf.Find(i))
                && claimed.TryGetValue(exe, out var roots)
                && roots.Count == 1)
                uf.Union(i, roots.First());
    }

    private static string? SpecificDir(string? dir, HashSet<string> generic)
    {
        var n = PathUtil.Normalize(dir);
        // Depth 0 is a bare drive root: Normalize turns "C:\" into "c:" by trimming the trailing
        // backslash.
        return n is null || generic.Contains(n) || PathUtil.Depth(n) < 1 ? null : n;
    }

    private static Entity Build(List<RawApp> group)
    {
        // Walks sources in priority order and, within one source, in group order, returning the
        // first entry that passes has.
        RawApp? First(string[] priority, Func<RawApp, bool> has) =>
            priority.SelectMany(s => group.Where(r => r.Source == s)).FirstOrDefault(has);

        var pick = First(NamePriority, _ => true)!;
        // Prefers an exe that exists on disk, falling back to the first recorded one in the same
        // order.
        var exe = First(NamePriority,
            r => r.Exe is { } e && File.Exists(e))?.Exe
            ?? First(NamePriority, r => r.Exe is not null)?.Exe;
        var version = VersionReader.Read(exe);

        // Args come only from an entry whose exe normalizes to the chosen exe, keeping arguments
        // with their own program. InstallDir ignores shortcuts and puts uninstall and appsfolder
        // last. IconPath takes the first non-null value in group order from any source. Publisher
        // falls back to the exe's version company name.
        var entity = new Entity
        {
            Id = StableId(group),
            Name = pick.Name,
            Publisher = First(PublisherPriority, r => !string.IsNullOrWhiteSpace(r.Publisher))?.Publisher
                        ?? version?.CompanyName,
            Exe = exe,
            Args = group.FirstOrDefault(r =>
                r.Args is not null && PathUtil.Normalize(r.Exe) == PathUtil.Normalize(exe))?.Args,
            Aumid = First(NamePriority, r => r.Aumid is not null)?.Aumid,
            InstallDir = First(["steam", "epic", "gog", "riot", "uninstall", "appsfolder"],
                r => !string.IsNullOrWhiteSpace(r.InstallDir))?.InstallDir,
            LaunchUri = First(NamePriority, r => r.LaunchUri is not null)?.LaunchUri,
            IconPath = group.Select(r => r.IconPath).FirstOrDefault(p => p is not null),
            Version = version,
        };
        entity.Sources.AddRange(group.Select(r => r.Source).Distinct());
        entity.Names.AddRange(group.Select(r => r.Name).Distinct(StringComparer.OrdinalIgnoreCase));
        // TryAdd keeps the first id seen when a group has several entries from one source.
        foreach (var r in group.Where(r => r.SourceId is not null))
            entity.SourceIds.TryAdd(r.Source, r.SourceId!);
        return entity;
    }

    private static string StableId(List<RawApp> group)
    {
        // Anchor precedence is AUMID, then a source:id pair, then the normalized exe, then the
        // normalized name, so the id stays the same across runs while the anchor does.
        var anchor = group.Select(r => r.Aumid).FirstOrDefault(a => a is not null)?.ToLowerInvariant()
                     ?? group.Select(r => r.SourceId is not null && r.Source != "uninstall" ? $"{r.Source}:{r.SourceId}" : null)
                       .FirstOrDefault(k => k is not null)
                     ?? group.Select(r => PathUtil.Normalize(r.Exe)).FirstOrDefault(e => e is not null)
                     ?? NormalizeName(group[0].Name);
        // Keeps the first 12 lowercase hex digits of the SHA-256, i.e. 48 bits.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(anchor)))[..12];
    }

    /// <summary>
    /// Matches trademark signs and architecture tags, either in parentheses or as whole words.
    /// </summary>
    [GeneratedRegex("[®™©]|\\((x64|x86|64-bit|32-bit|64 bit|32 bit)\\)|\\b(x64|x86|64-bit|32-bit)\\b")]
    private static partial Regex Noise();

    /// <summary>
    /// Matches a trailing version such as " v2.1.0" or " 2024"; the leading whitespace is required,
    /// so "Foo2" keeps its digit.
    /// </summary>
    [GeneratedRegex(@"\s+v?\d+(\.\d+)*\s*$")]
    private static partial Regex VersionTail();

    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NonAlnum();

    /// <summary>
    /// For "Foo Bar (x64) 2.1.0": lowercased, "(x64)" becomes a space, " 2.1.0" is cut, and
    /// dropping non-letters and non-digits yields "foobar".
    /// </summary>
    internal static string NormalizeName(string name)
    {
        var s = name.Trim().ToLowerInvariant();
        if (s.EndsWith(ForUserSuffix, StringComparison.Ordinal))
            s = s[..^ForUserSuffix.Length];
        s = Noise().Replace(s, " ");
        s = VersionTail().Replace(s, "");
        return NonAlnum().Replace(s, "");
    }

    private sealed class UnionFind(int n)
    {
        private readonly int[] _parent = [.. Enumerable.Range(0, n)];

        /// <summary>
        /// Uses path halving: each step repoints x to its grandparent, shortening the chain for
        /// later calls.
        /// </summary>
        public int Find(int x)
        {
            while (_parent[x] != x) x = _parent[x] = _parent[_parent[x]];
            return x;
        }

        /// <summary>
        /// Hangs a's root under b's root, with no ranking; for two members of one set it writes the
        /// root onto itself and changes nothing.
        /// </summary>
        public void Union(int a, int b) => _parent[Find(a)] = Find(b);
    }
}
