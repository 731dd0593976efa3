using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class StreetPhotoTests
{
    readonly ITestOutputHelper o;
    public StreetPhotoTests(ITestOutputHelper o) { this.o = o; }

    static string NewData(params (string key, int value)[] ints)
    {
        string dir = Directory.CreateTempSubdirectory("osmta-test-").FullName;
        Environment.SetEnvironmentVariable("OSMTA_DATA", dir);
        foreach (var (k, v) in ints) PlayerPrefs.SetInt(k, v);
        return dir;
    }

    static void ExactBuildings()
    {
        var r = UnityEngine.Object.FindObjectsByType<MapRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)[0];
        typeof(MapRenderer).GetField("usePinBuildingPrototype", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(r, false);
    }

    [Fact]
    public void Explore()
    {
        var dir = NewData(("UseFacadePhotos", 1));
        using var game = new Game(dir, StandIns.Prefs);
        ExactBuildings();
        game.AtMenu();
        var t0 = DateTime.UtcNow;
        Assert.True(game.Drive("Durbanville"));
        o.WriteLine("drive " + (DateTime.UtcNow - t0));
        game.Seconds(20);
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) o.WriteLine(f + " " + new FileInfo(f).Length);
    }
}
