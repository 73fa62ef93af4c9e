using System.Diagnostics;
using System.Text.Json;

namespace Sellavia.Discovery;

/// <summary>Packaged (Store/MSIX) apps, as the shell's Apps folder lists them: name and AUMID.</summary>
internal static class AppsFolderReader
{
    public static IEnumerable<RawApp> Read()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("the Apps folder is Windows'");
        var start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"Get-StartApps | ConvertTo-Json -Compress\"")
        {
            RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (output.Trim().Length == 0) return [];
        using var json = JsonDocument.Parse(output);
        // one app comes back as an object, several as an array
        var items = json.RootElement.ValueKind == JsonValueKind.Array ? json.RootElement.EnumerateArray().ToList() : [json.RootElement];
        return items
            .Select(i => (Name: i.GetProperty("Name").GetString(), Id: i.GetProperty("AppID").GetString()))
            // only packaged apps have an AUMID ("family!app"); desktop entries come from the shortcuts
            .Where(a => a.Name is not null && a.Id is not null && a.Id.Contains('!') && !NotAnApp.ByName(a.Name))
            .Select(a => new RawApp { Source = "appsfolder", Name = a.Name!, Aumid = a.Id })
            .ToList();
    }
}
