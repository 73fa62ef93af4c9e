/*
 * Starts discovered entities and opens files or folders, returning false with an error message
 * instead of throwing. Launch takes the first usable route: a store URI for steam or epic sources,
 * an app user model id through Explorer, an existing exe, then any other URI. OpenPath checks the
 * path exists, then either selects it in Explorer or opens it through the shell.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Sellavia.Discovery;

namespace Sellavia.App;

internal static class Launcher
{
    public static bool Launch(Entity e, out string? error)
    {
        // Set up front so that every successful return leaves error null.
        error = null;
        try
        {
            // A Steam/Epic launch URI goes through the shell protocol handler.
            // Anything else we can start directly.
            if (e.LaunchUri != null && (e.Sources.Contains("steam") || e.Sources.Contains("epic")))
            {
                Shell(e.LaunchUri);
            }
            else if (e.Aumid != null)
            {
                // UWP/MSIX: hand off to the AppsFolder shell activation.
                Process.Start(new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\" + e.Aumid) { UseShellExecute = false });
            }
            else if (e.Exe != null && File.Exists(e.Exe))
            {
                // WorkingDirectory matters: most games resolve their assets relative to the
                // folder the launcher runs in, not relative to their own exe.
                Process.Start(new ProcessStartInfo(e.Exe, e.Args ?? "")
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(e.Exe),
                });
            }
            else if (e.LaunchUri != null)
            {
                // Reached when the exe is null or not on disk, so a URI from a source other than
                // steam or epic still works as a fallback.
                Shell(e.LaunchUri);
            }
            else
            {
                error = $"{e.Name} has no way to start it";
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            error = $"Could not start {e.Name}: {ex.Message}";
            return false;
        }
    }

    public static bool OpenPath(string path, bool isFolder, bool reveal, out string? error)
    {
        error = null;
        // Checking first turns a moved or deleted item into a clear message before any process is
        // started.
        if (!(isFolder ? Directory.Exists(path) : File.Exists(path)))
        {
            error = $"{Path.GetFileName(path)} is no longer there";
            return false;
        }
        try
        {
            if (reveal)
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
            else
                Shell(path);
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            error = $"Could not open {Path.GetFileName(path)}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// UseShellExecute lets the OS hand URIs and documents to their registered handler instead of
    /// needing an executable.
    /// </summary>
    private static void Shell(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
}
