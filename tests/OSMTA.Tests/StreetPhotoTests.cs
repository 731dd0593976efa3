/*
 * Drive starts a Game with facade photos turned on. It clears MapRenderer's private
 * usePinBuildingPrototype flag by reflection, so that buildings appear as
 * "Buildings/ExactBuilding_<id>". It then drives to the town, either solo or as a lobby host. The
 * tests watch cache files under DataDir, such as FacadeCache "<id>_<face>.png", RoofCache
 * "<id>.png" and MapAssets/BuildingHeightCache, and read the buildings' materials. An applied
 * photo is recognised by a white _BaseColor, and a 4-pixel-wide texture marks the colour fallback.
 * Several tests dispose the first game and start another one on the same DataDir with the
 * Mapillary keys dropped, so any photo or height that shows up must come from the cache or from a
 * server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Issue 5: facade and roof photos, heights from photos, the embedded map server, the no-token fallback.</summary>
public class StreetPhotoTests
{
    /// <summary>The services' stand-in with facade photos on, less any key named in drop.</summary>
    static (string, string)[] Prefs(string[] drop, params (string, string)[] more)
    {
        // Keeps every pair of StandIns.Prefs whose key is not in drop, then appends
        // UseFacadePhotos=1 and finally the extra pairs.
        return StandIns.Prefs.Where(p => !drop.Contains(p.key)).Append(("UseFacadePhotos", "1")).Concat(more).ToArray();
    }

    /// <summary>
    /// Dropping both keys makes a later game depend on cached or served textures.
    /// </summary>
    static readonly string[] NoMapillary = { "MapillaryApiBaseUrl", "MapillaryAccessToken" };

    /// <summary>Starts the game with exact buildings (MapRenderer's inspector flag off) and drives to the town, solo or as a lobby's host.</summary>
    static Game Drive(string dir, (string, string)[] prefs, bool host = false)
    {
        var game = new Game(dir, prefs).AtMenu();
        // The flag is set on the first MapRenderer found, inactive ones included, before any tile
        // loads, so that every building loaded afterwards is built as an exact building.
        var renderer = UnityEngine.Object.FindObjectsByType<MapRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)[0];
        typeof(MapRenderer).GetField("usePinBuildingPrototype", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(renderer, false);
        if (!host)
        {
            Assert.True(game.Drive("Durbanville"));
            return game;
        }
        void Click(string label) => game.Click(label);
        // For a host, the test leaves the default menu entry, clicks HOST GAME, waits for a lobby
        // code and clicks START GAME!; after two frames the typed town name is submitted.
        game.Press("downArrow");
        game.Press("enter");
        Click("HOST GAME");
        Assert.True(game.Until(() => game.Shows("Lobby code:"), 15));
        Click("START GAME!");
        game.Frames(2);
        game.Type("Durbanville");
        game.Press("enter");
        Assert.True(game.Until(() => game.Shows("km/h"), 120));
        return game;
    }

    static string[] Files(Game game, params string[] dir)
    {
        // The directory segments are joined under DataDir; a missing directory gives an empty
        // array, so callers can poll before the cache exists.
        string d = Path.Combine(dir.Prepend(game.DataDir).ToArray());
        return Directory.Exists(d) ? Directory.GetFiles(d) : new string[0];
    }

    /// <summary>A building of the first (seed) tile, the one the car starts in.</summary>
    static MeshRenderer Building(long id)
    {
        // Returns null when the building is not in the scene.
        return Game.Find("Buildings/ExactBuilding_" + id)?.GetComponent<MeshRenderer>();
    }

    static Texture2D Tex(Material m) => (Texture2D)m.GetTexture("_BaseMap");

    /// <summary>The projector's texture on the material (it sets the tint to white), else null.</summary>
    static Texture2D Photo(Material m) => m.GetColor("_BaseColor") == Color.white ? Tex(m) : null;

    /// <summary>Waits for a photo on a face of a seed building, cached on disk; returns the building and face.</summary>
    static (long id, int face) SeedPhoto(Game game)
    {
        // Each cache file name is split at '_' into a building id and a face; for example,
        // "123_2.png" gives (123, 2). Only buildings present in the scene are kept.
        IEnumerable<(long, int)> Cached() => Files(game, "FacadeCache").Select(f => Path.GetFileNameWithoutExtension(f).Split('_'))
            .Select(n => (long.Parse(n[0]), int.Parse(n[1]))).Where(k => Building(k.Item1) != null);
        Assert.True(game.Until(() => Cached().Any()));
        var (id, face) = Cached().First();
        // The face's material must then show the 1024-pixel-wide photo within a limit of 5.
        Assert.True(game.Until(() => Photo(Building(id).sharedMaterials[face])?.width == 1024, 5));
        return (id, face);
    }

    [Fact]
    public void BuildingsNearAPhotoGetFacadeAndRoofTexturesThatTheNextStartReadsFromTheCache()
    {
        using var game = Drive(null, Prefs(new string[0]));
        var (id, face) = SeedPhoto(game);
        Assert.True(game.Until(() => File.Exists(Path.Combine(game.DataDir, "RoofCache", id + ".png"))));
        // Roofs get a satellite crop of the footprint, not the chain's flat colour, in later tiles too.
        Texture2D[] Roofs() => UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
            .Where(r => r.name.StartsWith("ExactBuilding_")).Select(r => Photo(r.sharedMaterials.Last())).ToArray();
        // Requiring more photo roofs than the number of exact buildings that exist now means that
        // roofs of later-loaded buildings must also get photos.
        int seed = Roofs().Length;
        Assert.True(game.Until(() => Roofs().Count(t => t != null) > seed));
        // No roof may use the 4-pixel fallback texture.
        Assert.DoesNotContain(Roofs(), t => t?.width == 4);
        game.Dispose();
        using var again = Drive(game.DataDir, Prefs(NoMapillary));
        // With the Mapillary keys gone, the photo on this face can only come from FacadeCache.
        Assert.True(again.Until(() => Photo(Building(id).sharedMaterials[face])?.width == 1024, 10));
    }

    [Fact]
    public void ABuildingWithoutAHeightTagGetsItsHeightFromAPhotoAndTheNextStartUsesIt()
    {
        using var game = Drive(null, Prefs(new string[0]));
        Assert.True(game.Until(() => Files(game, "MapAssets", "BuildingHeightCache").Length > 0));
        string file = Files(game, "MapAssets", "BuildingHeightCache")[0];
        // The building id is the part of the file name before the first '.'.
        long id = long.Parse(Path.GetFileName(file).Split('.')[0]);
        // Reads the number after "height": with the closing brace trimmed; for example,
        // {"height":12.5} gives 12.5.
        float height = float.Parse(File.ReadAllText(file).Split("\"height\":")[1].TrimEnd('}'), CultureInfo.InvariantCulture);
        game.Dispose();
        using var again = Drive(game.DataDir, Prefs(NoMapillary));
        // The rebuilt mesh's height must equal the cached value to 2 decimal places.
        Assert.Equal(height, Building(id).GetComponent<MeshFilter>().sharedMesh.bounds.size.y, 2);
    }

    [Fact]
    public void ThePhotosRooflineIsMeasuredFromItsTopRow()
    {
        // A 100 px photo: bright sky over the top 30 rows, a dark wall below (pixel rows start at the bottom, as in Unity).
        var px = new Color32[100 * 100];
        for (int i = 0; i < px.Length; i++)
            px[i] = i / 100 >= 70 ? new Color32(200, 220, 255, 255) : new Color32(60, 50, 40, 255);
        var photo = new Texture2D(100, 100);
        photo.SetPixels32(px);
        photo.Apply();
        var detect = typeof(MapillaryBuildingHeightEstimator).GetMethod("DetectRooflineFraction", BindingFlags.NonPublic | BindingFlags.Static);
        // The sky covers 30 of the 100 rows, so the expected roofline fraction is 0.3, measured
        // from the top, with a tolerance of 0.05.
        Assert.InRange((float)detect.Invoke(null, new object[] { photo }), 0.25f, 0.35f);
    }

    [Fact]
    public void TheMapServerServesTheCacheWhileTheGameRunsAndASecondGameGetsTheTextureFromIt()
    {
        // Binding port 0 makes the OS choose a free port, which is read and then released so the
        // game's server can listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.ConnectionClose = true;
        var game = Drive(null, Prefs(new string[0], ("MapServerEnabled", "1"), ("MapServerPort", url.Split(':')[2])));
        var (id, face) = SeedPhoto(game);
        byte[] png = File.ReadAllBytes(Path.Combine(game.DataDir, "FacadeCache", $"{id}_{face}.png"));
        // The status JSON must report "ok" and a facadeCount that starts with a digit from 1 to 9,
        // so at least one facade is cached.
        Assert.Matches("\"status\":\"ok\".*\"facadeCount\":[1-9]", http.GetStringAsync(url + "/api/status").Result);
        // The served bytes must be identical to the cached PNG file.
        Assert.Equal(png, http.GetByteArrayAsync($"{url}/api/facade/{id}/{face}").Result);
        game.Dispose();

        // The first game started again in the player (it keeps its settings), serving while a second game drives.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "OSMTA.Player.dll")}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["OSMTA_DATA"] = game.DataDir },
        };
        using var first = Process.Start(start);
        var said = new List<string>();
        // Output lines arrive on another thread, so the list is locked both here and when it is
        // read.
        first.OutputDataReceived += (_, e) => { lock (said) said.Add(e.Data); };
        first.BeginOutputReadLine();
        try
        {
            // Wait for its log line rather than polling the port: .NET's HttpListener.Start can fail on a connection arriving mid-start.
            Assert.True(SpinWait.SpinUntil(() => { lock (said) return said.Any(l => l != null && l.Contains("[EmbeddedMapServer] Started")); }, 30000),
                string.Join("\n", said));
            // The second game has a fresh data directory, no Mapillary keys and MapServerUrl
            // pointing at the player, so its photo has to come from the server.
            using var second = Drive(null, Prefs(NoMapillary, ("MapServerUrl", url)));
            Assert.True(second.Until(() => Photo(Building(id).sharedMaterials[face])?.width == 1024, 10));
            var served = new Texture2D(2, 2);
            served.LoadImage(png);
            // Decoded pixels are compared, and the second game must also save the texture to its
            // own FacadeCache.
            Assert.Equal(served.GetPixels32(), Photo(Building(id).sharedMaterials[face]).GetPixels32());
            Assert.True(File.Exists(Path.Combine(second.DataDir, "FacadeCache", $"{id}_{face}.png")));
        }
        finally
        {
            // The player process is killed even when an assertion fails.
            first.Kill();
        }
    }

    [Fact]
    public void TheHostOfAnOnlineGamePutsNewTexturesToTheDedicatedServer()
    {
        using var game = Drive(null, Prefs(new string[0]), host: true);
        var (id, face) = SeedPhoto(game);
        // The dedicated server's base URL is taken from StandIns.Prefs.
        string api = StandIns.Prefs.First(p => p.key == "DedicatedServerHttpBaseUrl").value + "/api/";
        // The validation callback returns true, so any server certificate is accepted.
        using var https = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        // Returns the response body on a success status, otherwise null, so Until keeps polling
        // until the upload shows up.
        byte[] Stored(string path) => https.GetAsync(api + path).Result is var r && r.IsSuccessStatusCode ? r.Content.ReadAsByteArrayAsync().Result : null;
        Assert.True(game.Until(() => Stored($"facade/{id}/{face}") != null, 10));
        Assert.Equal(File.ReadAllBytes(Path.Combine(game.DataDir, "FacadeCache", $"{id}_{face}.png")), Stored($"facade/{id}/{face}"));
        // The roof texture of the same building must also have been uploaded byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(game.DataDir, "RoofCache", id + ".png")), Stored($"roof/{id}"));
    }

    [Fact]
    public void WithoutATokenFacadesTakeTheirBuildingsOwnColourAndNothingFails()
    {
        var errors = new List<string>();
        // Only Error and Exception log entries are collected.
        Application.LogCallback log = (text, _, type) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(text); };
        // Only the token is dropped; the Mapillary base URL stays.
        using var game = Drive(null, Prefs(new[] { "MapillaryAccessToken" }));
        Application.logMessageReceived += log;
        try
        {
            var buildings = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Where(r => r.name.StartsWith("ExactBuilding_")).ToList();
            IEnumerable<Material> Fallbacks() => buildings.SelectMany(r => r.sharedMaterials).Where(m => Photo(m)?.width == 4);
            Assert.True(game.Until(() => Fallbacks().Count() > 30));
            foreach (Material m in Fallbacks())
            {
                Color wall = m.GetColor("_Color"), got = Tex(m).GetPixels()[0];
                // The first pixel of each fallback texture must match the material's _Color within
                // a summed RGB difference of 0.02.
                Assert.True(Mathf.Abs(wall.r - got.r) + Mathf.Abs(wall.g - got.g) + Mathf.Abs(wall.b - got.b) < 0.02f, $"{wall} vs {got}");
            }
            // Without a token, no facade file is written.
            Assert.Empty(Files(game, "FacadeCache"));
            Assert.Empty(errors);
            Assert.True(game.Shows("km/h"));
        }
        finally { Application.logMessageReceived -= log; }
    }
}
