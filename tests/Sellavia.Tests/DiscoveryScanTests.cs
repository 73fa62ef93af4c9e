/*
 * Runs the whole app discovery over fake Steam and Epic libraries written to a temporary folder.
 * MakeLibraries lays out two Steam libraries linked by libraryfolders.vdf, one app installed in
 * both, and two Epic manifests. The caller supplies the text of one manifest, so a test can make
 * it broken. The tests check merging across libraries and stores, launch URIs and exe paths built
 * from the manifests, and that a failing source is reported as skipped while the rest still load.
 */
using Sellavia.Discovery;

namespace Sellavia.Tests;

public class DiscoveryScanTests
{
    /// <summary>
    /// Builds a Steam app manifest in the ACF text form, with installdir equal to the name.
    /// </summary>
    private static string Manifest(string id, string name) =>
        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n\t\"installdir\"\t\t\"{name}\"\n}}\n";

    /// <summary>A Steam folder with a second library, and an Epic manifest folder.</summary>
    private static (string Steam, string Epic) MakeLibraries(string epicHades)
    {
        var root = TestFiles.TempDir();
        string steam = Path.Combine(root, "Steam"), second = Path.Combine(root, "Games"), epic = Path.Combine(root, "Manifests");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        Directory.CreateDirectory(Path.Combine(second, "steamapps"));
        Directory.CreateDirectory(epic);
        // The libraryfolders.vdf in the main Steam folder lists both libraries; it is the only
        // link to the second one.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\" {{ \"path\" \"{steam}\" }}\n\t\"1\" {{ \"path\" \"{second}\" }}\n}}\n");
        File.WriteAllText(Path.Combine(steam, "steamapps", "appmanifest_570.acf"), Manifest("570", "Dota 2"));
        File.WriteAllText(Path.Combine(second, "steamapps", "appmanifest_1145360.acf"), Manifest("1145360", "Hades"));
        // the same app in two libraries: one entity by its source id
        File.WriteAllText(Path.Combine(second, "steamapps", "appmanifest_570.acf"), Manifest("570", "Dota 2 Beta"));
        // a.item takes the caller's text, valid or not.
        File.WriteAllText(Path.Combine(epic, "a.item"), epicHades);
        File.WriteAllText(Path.Combine(epic, "b.item"), """
            {"DisplayName": "Fortnite", "AppName": "Fortnite", "InstallLocation": "/games/Fortnite", "LaunchExecutable": "FortniteLauncher.exe",
             "CatalogNamespace": "fn", "CatalogItemId": "4fe7"}
            """);
        return (steam, epic);
    }

    [Fact]
    public void Run_finds_merges_and_names_apps_from_steam_and_epic()
    {
        var (steam, epic) = MakeLibraries("""{"DisplayName": "Hades", "AppName": "Min", "InstallLocation": "/games/Hades", "CatalogNamespace": "ns", "CatalogItemId": "c1"}""");

        var outcome = AppDiscovery.Run(steam, epic);

        // Four Steam manifests and two Epic ones come down to three entities, sorted by name.
        Assert.Equal(["Dota 2", "Fortnite", "Hades"], outcome.Apps.Entities.Select(e => e.Name));
        Assert.Equal(3, outcome.Count);
        var dota = outcome.Apps.Entities[0];
        Assert.Equal("steam://rungameid/570", dota.LaunchUri);
        Assert.Equal(["Dota 2", "Dota 2 Beta"], dota.Names);
        // found by steam and epic under one name: one entity, steam's id and URI first
        var hades = outcome.Apps.Entities[2];
        // Hades' Steam and Epic entries merge on the name. Steam supplies the launch URI, and the
        // Epic id is its AppName.
        Assert.Equal(["steam", "epic"], hades.Sources);
        Assert.Equal("Min", hades.SourceIds["epic"]);
        Assert.Equal("steam://rungameid/1145360", hades.LaunchUri);
        var fortnite = outcome.Apps.Entities[1];
        // The Epic URI joins namespace, item id and AppName with colons, URL-encoded as %3A, and
        // adds launch and silent flags.
        Assert.Equal("com.epicgames.launcher://apps/fn%3A4fe7%3AFortnite?action=launch&silent=true", fortnite.LaunchUri);
        // The exe is the install location joined with LaunchExecutable.
        Assert.Equal(Path.Combine("/games/Fortnite", "FortniteLauncher.exe"), fortnite.Exe);
        // Off Windows, the three sources that need Windows are reported as skipped.
        if (!OperatingSystem.IsWindows()) Assert.Equal(["appsfolder", "shortcut", "uninstall"], outcome.Skipped);
    }

    [Fact]
    public void A_failing_source_does_not_stop_the_scan()
    {
        // Only a.item is broken, yet Fortnite from the valid b.item is missing too: one bad
        // manifest drops the whole Epic source.
        var (steam, epic) = MakeLibraries("{ not json");

        var outcome = AppDiscovery.Run(steam, epic);

        Assert.Contains("epic", outcome.Skipped);
        // Steam still yields both of its apps.
        Assert.Equal(["Dota 2", "Hades"], outcome.Apps.Entities.Select(e => e.Name));
    }
}
