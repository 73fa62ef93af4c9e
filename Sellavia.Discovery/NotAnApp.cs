namespace Sellavia.Discovery;

/// <summary>
/// One catalogue for whether something that registered itself is an application rather than an
/// uninstaller, a document or a link.
/// </summary>
internal static class NotAnApp
{
    /// <remarks>Matched anywhere inside the name, ignoring case.</remarks>
    private static readonly string[] NameWords =
        ["uninstall", "readme", "read me", "release notes", "license", "licence", "manual", "website", "help"];

    /// <summary>An uninstaller spelled the way the vendor spells it: <c>unins000.exe</c>, <c>uninst.exe</c>.</summary>
    private static readonly string[] ExePrefixes = ["unins", "uninst", "uninstall"];

    /// <summary>Targets that are links or documents rather than programs. Matched at the end only, so
    /// folders and product names that contain the letters survive.</summary>
    private static readonly string[] NonExeTargets =
        [".url", ".txt", ".pdf", ".htm", ".html", ".chm", ".rtf", ".md", ".ini", ".log"];

    /// <summary>
    /// Substring match, so a name like "Helper" also counts as not an app.
    /// </summary>
    public static bool ByName(string name)
        => NameWords.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the file name is tested against the prefixes; the cache folders are searched across the
    /// whole path.
    /// </summary>
    public static bool ByExe(string? exe)
        => exe is not null
           && (ExePrefixes.Any(p => Path.GetFileName(exe).StartsWith(p, StringComparison.OrdinalIgnoreCase))
               || InstallerCacheDirs.Any(d => exe.Contains(d, StringComparison.OrdinalIgnoreCase)));

    /// <remarks>Folders where installers keep their cached packages and bootstrappers.</remarks>
    private static readonly string[] InstallerCacheDirs =
        ["\\package cache\\", "\\windows\\installer\\"];

    /// <summary>
    /// Case-insensitive suffix test; a target with no extension is never rejected here.
    /// </summary>
    public static bool ByTarget(string target)
        => NonExeTargets.Any(e => target.EndsWith(e, StringComparison.OrdinalIgnoreCase));
}
