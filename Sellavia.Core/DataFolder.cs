namespace Sellavia.Core;

/// <summary>Where Sellavia keeps its data: settings, history, the content index and the models folder.</summary>
public static class DataFolder
{
    public static string Default => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sellavia");

    public static string Models(string dataDir) => Path.Combine(dataDir, "models");
}
