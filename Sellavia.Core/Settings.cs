using System.Text.Json;

namespace Sellavia.Core;

/// <summary>The user's choices, kept as settings.json in the data folder.</summary>
public sealed class Settings
{
    public string GatewayKey { get; set; } = "";
    public bool SmartSearch { get; set; }
    public string Hotkey { get; set; } = "Alt+Space";
    public bool TourDone { get; set; }
    /// <summary>Null until the search window is moved.</summary>
    public double? SearchLeft { get; set; }
    public double? SearchTop { get; set; }
    /// <summary>system | light | dark</summary>
    public string Theme { get; set; } = "system";
    /// <summary>The folders Ultra Search reads.</summary>
    public List<string> UltraFolders { get; set; } = [];

    private string _file = "";

    public static Settings Load(string dataDir)
    {
        var file = Path.Combine(dataDir, "settings.json");
        var settings = File.Exists(file) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file)) ?? new() : new();
        settings._file = file;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(this));
    }
}
