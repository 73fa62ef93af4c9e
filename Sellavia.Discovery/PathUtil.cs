namespace Sellavia.Discovery;

internal static class PathUtil
{
    /// <summary>
    /// Returns a lowercase, absolute, backslash-separated path without a trailing backslash, or
    /// null, so results can be compared ordinally.
    /// </summary>
    public static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Environment variables are expanded before the fully-qualified check, so
        // "%ProgramFiles%\x" is accepted.
        var s = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')).Replace('/', '\\');
        if (!Path.IsPathFullyQualified(s)) return null; // relative paths are not resolved
        try { return Path.GetFullPath(s).TrimEnd('\\').ToLowerInvariant(); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>The file named by an icon spec (a path with an optional ",index"), or null when it is
    /// not an .exe.</summary>
    public static string? ExeFromIconSpec(string icon) => FileFromIconSpec(icon, ".exe");

    /// <summary>The file named by an icon spec (a path with an optional ",index"), or null when it is
    /// not an .ico.</summary>
    public static string? IconFileFromSpec(string icon) => FileFromIconSpec(icon, ".ico");

    private static string? FileFromIconSpec(string icon, string extension)
    {
        if (string.IsNullOrWhiteSpace(icon)) return null;
        var path = icon.Trim().Trim('"');
        var comma = path.LastIndexOf(',');
        // A comma counts as an index separator only when no backslash follows it, so a comma
        // inside a folder name stays part of the path.
        if (comma > 0 && !path[(comma + 1)..].Contains('\\')) path = path[..comma].Trim('"');
        return path.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>Strict containment: true only for paths below <paramref name="dir"/>, never for the
    /// directory itself.</summary>
    public static bool IsUnder(string path, string dir) =>
        path.Length > dir.Length && path.StartsWith(dir, StringComparison.Ordinal) && path[dir.Length] == '\\';

    /// <summary>Levels below the drive root: 0 for the root itself ("c:"), 1 for a folder directly under it.</summary>
    public static int Depth(string path) => path.Count(c => c == '\\');
}
