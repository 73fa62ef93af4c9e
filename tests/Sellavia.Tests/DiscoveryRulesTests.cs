/*
 * Tests the rules that turn raw app sightings into launchable entities. It covers merging
 * observations from different sources, normalizing names for matching, parsing Valve's VDF text
 * format, rejecting things that are not apps, and the path helpers. Each test feeds literal inputs
 * and checks exact outputs.
 */
using Sellavia.Discovery;

namespace Sellavia.Tests;

public class DiscoveryRulesTests
{
    [Fact]
    public void Merge_joins_observations_of_one_app_and_keeps_different_apps_apart()
    {
        // The three Foo rows join. The uninstall entry's noisy name normalizes to the same key as
        // "Foo Editor", and the shortcut shares only an AUMID, in different case, with the
        // apps-folder row. The two Steam rows share source id 42. The last row has no exe, AUMID
        // or launch URI.
        var raws = new List<RawApp>
        {
            new() { Source = "uninstall", Name = "Foo Editor (x64) 2.1", Publisher = "Foo Ltd", SourceId = "{FOO}" },
            new() { Source = "appsfolder", Name = "Foo Editor", Aumid = "Foo.Editor!App" },
            new() { Source = "shortcut", Name = "Foo Ed", Aumid = "FOO.EDITOR!APP", Exe = @"C:\Foo\foo.exe" },
            new() { Source = "steam", Name = "Bar Game", SourceId = "42", LaunchUri = "steam://rungameid/42" },
            new() { Source = "steam", Name = "Bar Game Deluxe", SourceId = "42" },
            new() { Source = "uninstall", Name = "Lonely Readme Thing", Publisher = "Nobody" },
        };

        var result = EntityMerger.Merge(raws);

        // Entities come back sorted by name, and the row that cannot be launched is not among
        // them.
        Assert.Equal(["Bar Game", "Foo Editor"], result.Entities.Select(e => e.Name));
        var foo = result.Entities.Single(e => e.Name == "Foo Editor");
        Assert.Equal("Foo Ltd", foo.Publisher); // uninstall wins the publisher
        // The first-seen casing of the AUMID is kept.
        Assert.Equal("Foo.Editor!App", foo.Aumid);
        // Sources keep their input order.
        Assert.Equal(["uninstall", "appsfolder", "shortcut"], foo.Sources);
        // Names holds the three distinct names seen.
        Assert.Equal(3, foo.Names.Count);
        var bar = result.Entities.Single(e => e.Name == "Bar Game");
        Assert.Equal("42", bar.SourceIds["steam"]);
        Assert.Equal("Lonely Readme Thing", Assert.Single(result.NotLaunchable).Name);
        // the id is stable for the same anchor
        Assert.Equal(foo.Id, EntityMerger.Merge(raws).Entities.Single(e => e.Name == "Foo Editor").Id);
    }

    [Theory]
    [InlineData("Foo Editor (x64) 2.1", "fooeditor")]
    [InlineData("Bar™ Studio v10", "barstudio")]
    [InlineData("Baz 64-bit", "baz")]
    [InlineData("Čudo Šah", "čudošah")]
    public void NormalizeName_drops_noise_versions_and_punctuation(string name, string expected) =>
        Assert.Equal(expected, EntityMerger.NormalizeName(name));

    [Fact]
    public void Vdf_reads_comments_escapes_and_nested_blocks()
    {
        // The sample has a // comment, escaped quotes, an unquoted value and a nested block on one
        // line.
        var node = Vdf.Parse("""
            "AppState"
            {
                // a comment line
                "appid"     "570"
                "name"      "Dota \"2\""
                "installdir" dota
                "UserConfig" { "language" "english" }
            }
            """);
        // Lookups ignore key case: "AppState" is found as "appstate" and "appid" as "APPID".
        var state = node.Child("appstate")!;
        Assert.Equal("570", state.Get("APPID"));
        // The escaped quotes come back unescaped.
        Assert.Equal("Dota \"2\"", state.Get("name"));
        Assert.Equal("dota", state.Get("installdir"));
        Assert.Equal("english", state.Child("userconfig")!.Get("language"));
    }

    [Theory]
    [InlineData("Uninstall Foo", null, null, true)]
    [InlineData("Foo Helper", null, null, true)]
    [InlineData("Foo", "C:/Foo/unins000.exe", null, true)]
    [InlineData("Foo", @"C:\ProgramData\Package Cache\x\setup.exe", null, true)]
    [InlineData("Foo", null, @"C:\Foo\manual.PDF", true)]
    [InlineData("Foo", @"C:\Foo\foo.exe", @"C:\Foo\foo.exe", false)]
    public void NotAnApp_rejects_uninstallers_documents_and_links(string name, string? exe, string? target, bool rejected) =>
        Assert.Equal(rejected, NotAnApp.ByName(name) || NotAnApp.ByExe(exe) || target is not null && NotAnApp.ByTarget(target));

    [Theory]
    [InlineData("\"C:\\Foo\\foo.exe\",0", "C:\\Foo\\foo.exe")]
    [InlineData("C:\\Foo, Inc\\foo.exe", "C:\\Foo, Inc\\foo.exe")]
    [InlineData("C:\\Foo\\foo.ico", null)]
    [InlineData("", null)]
    public void ExeFromIconSpec_strips_the_index_and_keeps_exes_only(string spec, string? expected) =>
        Assert.Equal(expected, PathUtil.ExeFromIconSpec(spec));

    [Fact]
    public void PathUtil_rules_that_hold_off_Windows()
    {
        // Normalize is Windows path logic: off Windows no path is fully qualified in its form, so
        // it yields null for every path there; only the string rules are tested here.
        if (!OperatingSystem.IsWindows()) Assert.Null(PathUtil.Normalize("/tmp/x"));
        // IsUnder compares whole path segments, so c:\games\foobar is not under c:\games\foo.
        Assert.True(PathUtil.IsUnder(@"c:\games\foo\bin\a.exe", @"c:\games\foo"));
        Assert.False(PathUtil.IsUnder(@"c:\games\foobar", @"c:\games\foo"));
        // Depth counts the folders below the drive: games and foo give 2.
        Assert.Equal(2, PathUtil.Depth(@"c:\games\foo"));
    }
}
