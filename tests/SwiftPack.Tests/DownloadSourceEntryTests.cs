using System.Text.Json;
using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

public class DownloadSourceEntryTests
{
    [Fact]
    public void NumberedDependencyAndSupersedenceKeys_LoadIntoTheLists_AndSaveBackRenumbered()
    {
        var entry = JsonSerializer.Deserialize<DownloadSourceEntry>(
            "{\"DependencyAppName1\":\"VC++\",\"DependencyAppID1\":\"g1\",\"DependencyAutoInstall1\":\"Yes\"," +
            "\"DependencyAppID3\":\"g3\",\"DependencyAutoInstall2\":\"Yes\"," +
            "\"SupersedenceAppName1\":\"Old\",\"SupersedenceUninstallPreviousVersion1\":\"\",\"Custom\":\"kept\"}")!;

        // Index 2 has only a flag key and gives no item. Index 3 lacks AutoInstall, which reads as
        // "No".
        Assert.Equal(new[] { "VC++|g1|Yes", "|g3|No" }, entry.Dependencies.Select(d => $"{d.AppName}|{d.AppID}|{d.AutoInstall}"));
        // An empty UninstallPreviousVersion reads as "No".
        Assert.Equal("Old|No", string.Join(";", entry.Supersedences.Select(s => $"{s.AppName}|{s.UninstallPreviousVersion}")));

        // Saving writes the lists as they are now: the gap closes, a dropped item's keys go, blank flags save as "No".
        entry.Dependencies.RemoveAt(0);
        entry.Supersedences.Clear();
        using var saved = JsonDocument.Parse(JsonSerializer.Serialize(entry));
        var keys = saved.RootElement.EnumerateObject().Where(p => p.Name.StartsWith("Dependency") || p.Name.StartsWith("Supersedence"))
            .ToDictionary(p => p.Name, p => p.Value.GetString());
        // The remaining item becomes number 1 and its missing name saves as "". The cleared
        // supersedences leave no keys.
        Assert.Equal(new Dictionary<string, string?> { ["DependencyAppName1"] = "", ["DependencyAppID1"] = "g3", ["DependencyAutoInstall1"] = "No" }, keys);
        // Keys the class does not know survive the round trip.
        Assert.Equal("kept", saved.RootElement.GetProperty("Custom").GetString());
    }
}
