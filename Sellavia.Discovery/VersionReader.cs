using System.Diagnostics;

namespace Sellavia.Discovery;

public static class VersionReader
{
    /// <summary>The exe's version resource, or null when there is no exe or it can't be read.</summary>
    public static FileVersionInfo? Read(string? exe)
    {
        if (exe is null || !File.Exists(exe)) return null;
        try { return FileVersionInfo.GetVersionInfo(exe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
