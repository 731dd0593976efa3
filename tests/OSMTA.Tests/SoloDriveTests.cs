/*
 * Each test builds a Game from StandIns.Prefs, gets to the menu and drives to Durbanville, either
 * by key presses or through the Driving helper. It then checks the scene by object-name prefix,
 * the UI text and the PlayerCar transform. Count and Car go through Game's static lookups, so they
 * read whichever game is currently running. Every Game is disposed by its using declaration.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Issue 3: geocode, load and render the map, drive, stream tiles, cache, cameras, maps, pause.</summary>
public class SoloDriveTests
{
    static int Count(string prefix) => Game.Active(prefix).Count;

    /// <summary>
    /// Car is looked up again on each use, so it finds the car of a later drive; Game.Find returns
    /// null when no car exists, and reading .transform then throws.
    /// </summary>
    static Transform Car => Game.Find("PlayerCar").transform;

    [Fact]
    public void DriveToAPlaceShowsLoadingThenTheRenderedMapAndHud()
    {
        using var game = new Game(null, StandIns.Prefs).AtMenu();
        game.Press("enter");
        game.Type("Durbanville");
        game.Press("enter");
        // A "%" progress text must appear as soon as the place name is submitted, before the HUD's
        // "km/h" shows up within the limit of 120.
        Assert.True(game.Shows("%"));
        Assert.True(game.Until(() => game.Shows("km/h"), 120));
        Assert.True(Count("Road") > 5);
        Assert.True(Count("Intersection") > 0);
        Assert.True(Count("PinBuilding") > 10);
        Assert.Equal(1, Count("GroundTerrain"));
        game.Frames(31);
        Assert.True(game.Shows("Durbanville"));
        // The street label is a UI text ending in "Road" or "Street".
        Assert.Contains(game.Ui(), t => t.EndsWith("Road") || t.EndsWith("Street"));
    }

    /// <summary>
    /// The caller owns the returned game and must dispose it; the drive is asserted to succeed.
    /// </summary>
    static Game Driving()
    {
        var game = new Game(null, StandIns.Prefs).AtMenu();
        Assert.True(game.Drive("Durbanville"));
        return game;
    }

    /// <summary>
    /// Holds the key for the given game time and then releases it; the extra frame lets the release
    /// be processed before the caller reads the car's state.
    /// </summary>
    static void Hold(Game game, string key, float seconds)
    {
        UnityEngine.InputSystem.InputHost.SetKey(key, true);
        game.Seconds(seconds);
        UnityEngine.InputSystem.InputHost.SetKey(key, false);
        game.Frames(1);
    }

    [Fact]
    public void UnknownPlaceGivesAMessageAndReturnsToTheMenu()
    {
        using var game = new Game(null, StandIns.Prefs).AtMenu();
        // Drive returns false for a place that cannot be found, and the game stays at the GARAGE
        // menu without spawning a car.
        Assert.False(game.Drive("Atlantis"));
        Assert.True(game.Shows("Could not find \"Atlantis\""));
        Assert.True(game.Shows("GARAGE"));
        Assert.Null(Game.Find("PlayerCar"));
    }

    [Fact]
    public void ThrottleSteerBrakeAndReverseMoveTheCarOnTheGround()
    {
        using var game = Driving();
        Vector3 start = Car.position;
        Hold(game, "w", 2f);
        // The speed readout is the UI text made only of digits.
        Assert.True(int.Parse(game.Ui().First(t => t.All(char.IsDigit))) > 10);
        Vector3 moved = Car.position;
        Assert.True(Vector3.Distance(start, moved) > 5f);
        // A ray cast from 50 units above and reaching 100 units down must hit ground within 3
        // units of the car's height, so the car rests on the terrain.
        Assert.True(Physics.Raycast(moved + Vector3.up * 50f, Vector3.down, out var hit, 100f));
        Assert.True(Mathf.Abs(hit.point.y - moved.y) < 3f);

        float yaw = Car.eulerAngles.y;
        Hold(game, "d", 1f);
        // DeltaAngle handles wrap-around, so a turn from 355 to 5 degrees counts as 10.
        Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, Car.eulerAngles.y)) > 5f);

        // The first 4 seconds on "s" brake the forward motion; the next 2 seconds must move the
        // car backwards by more than 1 unit along its forward axis.
        Hold(game, "s", 4f);
        Vector3 before = Car.position;
        Hold(game, "s", 2f);
        Assert.True(Vector3.Dot(Car.position - before, Car.forward) < -1f);
    }

    [Fact]
    public void TilesStreamInAheadAndUnloadBehind()
    {
        using var game = Driving();
        Assert.True(game.Until(() => Count("Tile_") >= 3, 120));
        // The GameObject references are kept because a destroyed Unity object compares equal to
        // null, which is how the next check sees an unloaded tile.
        var first = Game.Find("MapRoot").GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Tile_")).Select(t => t.gameObject).ToList();
        Car.position += new Vector3(0f, 0f, 3000f);   // more than the unload radius (3 tiles) from every first tile
        // The test passes once every tile from the snapshot is gone and new tiles have loaded
        // around the car's new position.
        Assert.True(game.Until(() => first.All(t => t == null) && Count("Tile_") > 0, 180));
    }

    [Fact]
    public void SecondStartLoadsFromTheDiskCacheWithTheServicesStopped()
    {
        string dataDir;
        // The first run fills the data directory and is disposed before the second game opens it.
        using (var game = Driving())
            dataDir = game.DataDir;
        var log = new List<string>();
        Application.LogCallback collect = (message, stack, type) => log.Add(message);
        // The second game starts on that directory without StandIns.Prefs.
        using var again = new Game(dataDir).AtMenu();
        // The listener is attached only around the drive and is removed in finally, so a failing
        // drive does not leave it on the static event.
        Application.logMessageReceived += collect;
        try
        {
            Assert.True(again.Drive("Durbanville"));
        }
        finally
        {
            Application.logMessageReceived -= collect;
        }
        Assert.Contains(log, l => l.Contains("CACHED"));
        Assert.True(Count("PinBuilding") > 10);
    }

    [Fact]
    public void CameraViewsCycleFullMapTogglesAndMinimapFollows()
    {
        using var game = Driving();
        var cam = Game.Find("MainCamera").GetComponent<TopDownCamera>();
        var seen = new HashSet<CameraMode>();
        // Five presses that produce five distinct modes mean "c" cycles through at least five
        // views without repeating a mode within those presses.
        for (int i = 0; i < 5; i++)
        {
            game.Press("c");
            seen.Add(cam.GetCameraMode());
        }
        Assert.Equal(5, seen.Count);
        var map = Game.Find("FullMapView").GetComponent<FullMapView>();
        game.Press("m");
        Assert.True(map.IsOpen);
        game.Press("m");
        Assert.False(map.IsOpen);
        Hold(game, "w", 2f);
        var rig = Game.Find("MinimapCameraRig").transform;
        // The minimap rig must match the car's x and z to 1 decimal place after the car has moved.
        Assert.Equal(Car.position.x, rig.position.x, 1);
        Assert.Equal(Car.position.z, rig.position.z, 1);
    }

    [Fact]
    public void PauseResumesOrQuitsToMenuAndDriveWorksAgain()
    {
        using var game = Driving();
        game.Press("escape");
        Assert.True(game.Shows("PAUSED"));
        // Enter on the pause menu's default entry resumes the game.
        game.Press("enter");
        Assert.False(game.Shows("PAUSED"));
        Assert.True(game.Shows("km/h"));
        game.Press("gamepad/start");
        Assert.True(game.Shows("PAUSED"));   // the start press that opens the menu does not also choose RESUME
        game.Press("gamepad/start");
        Assert.False(game.Shows("PAUSED"));
        game.Press("escape");
        // "s" moves the selection down one entry, and enter then quits to the GARAGE menu.
        game.Press("s");
        game.Press("enter");
        Assert.True(game.Shows("GARAGE"));
        Assert.Null(Game.Find("PlayerCar"));
        Assert.True(game.Drive("Durbanville"));
        Assert.True(Count("PinBuilding") > 10);
    }
}
