/*
 * Checks the developer console, capture mode and route navigator by driving a loaded game with
 * simulated key presses, typed text and frame or second stepping. DrivingGame is an xUnit class
 * fixture: the game is built and put on a drive once, and all tests in DevConsoleTests share it.
 * State such as Time.timeScale, GameSettings flags, console history and the console log therefore
 * carries from one test to the next. Each test's constructor resets the time scale and closes a
 * console left open. Run diffs the console log around a command, and the fixture's log listener
 * lets capture-mode checks read Unity log messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>One loaded Durbanville drive shared by the dev console, capture mode and route navigator checks.</summary>
public sealed class DrivingGame : IDisposable
{
    public readonly Game Game;
    /// <summary>
    /// Holds every logged message since the fixture was built; a test that counts messages clears
    /// it first.
    /// </summary>
    public readonly List<string> Logs = new List<string>();

    public DrivingGame()
    {
        // The game must reach the menu and start the drive before any test runs; a failed assert
        // here fails the fixture and with it every test in the class.
        Game = new Game(null, StandIns.Prefs).AtMenu();
        Assert.True(Game.Drive("Durbanville"));
        // The listener is attached after the drive loads, so messages logged while loading are not
        // collected.
        Application.logMessageReceived += OnLog;
    }

    void OnLog(string message, string stack, LogType type)
    {
        Logs.Add(message);
    }

    public void Dispose()
    {
        // Application.logMessageReceived is static, so the handler is removed before the game goes
        // away to stop it from still collecting messages.
        Application.logMessageReceived -= OnLog;
        Game.Dispose();
    }
}

/// <summary>Issue 7: dev console keys and commands, capture mode, route navigator.</summary>
public class DevConsoleTests : IClassFixture<DrivingGame>
{
    readonly DrivingGame d;
    readonly Game game;

    public DevConsoleTests(DrivingGame d)
    {
        this.d = d;
        game = d.Game;
        // Tests run in no fixed order on the shared game, so a scale changed by an earlier test is
        // reset here.
        Time.timeScale = 1f;
        if (DevConsole.Instance.IsOpen) Toggle();
    }

    /// <summary>
    /// These lookups run on each access, so they always see the current scene objects rather than
    /// ones cached by an earlier test.
    /// </summary>
    static TMP_InputField Field => Game.Find("ConsoleInput").GetComponent<TMP_InputField>();
    static string LogText => Game.Find("DevConsolePanel").transform.Find("Scroll/Content").GetComponent<TMP_Text>().text;
    static bool IsOpen => Game.Find("DevConsolePanel") != null && DevConsole.Instance.IsOpen;

    void Toggle()
    {
        game.Press("backquote");
        game.Frames(2);
    }

    /// <summary>Runs one command in the open console; returns what it added to the console's log.</summary>
    string Run(string command)
    {
        string before = LogText;
        game.Type(command);
        game.Press("enter");
        game.Frames(10);
        string after = LogText;
        // Example: before "A\n" and after "A\nB\n" gives "B\n". If the log no longer starts with
        // its old text, as after clear, the whole log is returned.
        return after.StartsWith(before) ? after.Substring(before.Length) : after;
    }

    [Fact]
    public void BackquoteOpensEnterRunsArrowsWalkHistoryEscapeCloses()
    {
        Toggle();
        Assert.True(IsOpen);
        Assert.True(game.Shows("type command"));
        Assert.Contains("[LOG]</color> hello one", Run("log hello one"));
        Run("log hello two");
        game.Press("upArrow");
        Assert.Equal("log hello two", Field.text);
        game.Press("upArrow");
        Assert.Equal("log hello one", Field.text);
        game.Press("downArrow");
        Assert.Equal("log hello two", Field.text);
        game.Press("downArrow");
        // Stepping down past the newest history entry leaves an empty field.
        Assert.Equal("", Field.text);
        game.Press("upArrow");
        game.Press("enter");
        game.Frames(10);
        // Splitting on the marker yields one more piece than there are occurrences, so 2 means the
        // recalled command ran exactly once more.
        Assert.Equal(2, LogText.Split("[LOG]</color> hello two").Length - 1);
        game.Type("log hello three");
        Field.onSubmit.Invoke(Field.text);   // in Unity the field may take the Enter (and submit) before the console's Update
        game.Press("enter");
        game.Frames(10);
        // Exactly one occurrence means a submit event and the Enter key press in the same edit do
        // not run the command twice.
        Assert.Equal(1, LogText.Split("[LOG]</color> hello three").Length - 1);
        Toggle();
        game.Seconds(1);
        Assert.False(IsOpen);
        Assert.False(game.Shows("type command"));
        Toggle();
        Assert.True(IsOpen);
        game.Press("escape");
        game.Seconds(1);
        Assert.False(IsOpen);
        Assert.False(game.Shows("PAUSED"));
        // With the setting off, backquote must not open the console; the setting is restored so
        // later tests can still open it.
        GameSettings.ShowDevConsole = false;
        Toggle();
        Assert.False(IsOpen);
        GameSettings.ShowDevConsole = true;
    }

    [Fact]
    public void EachCommandPrintsItsResult()
    {
        Toggle();
        Assert.Contains("Available commands", Run("help"));
        Assert.Contains("TimeScale: 1.00", Run("stats"));
        Assert.Matches("Loaded tiles: [1-9]", Run("tiles"));
        string masks = Path.Combine(GameSettings.CacheMapAssetsRoot, "AutonomousMaskCache");
        // The mask folders are written while the game runs, so the test waits for both before
        // counting files.
        Assert.True(game.Until(() => Directory.Exists(Path.Combine(masks, "roof")) && Directory.Exists(Path.Combine(masks, "tree")), 120));
        int Files(string kind) => Directory.GetFiles(Path.Combine(masks, kind), "*.png").Length;
        int Said(string cache, string what) => int.Parse(Regex.Match(cache, what + @" mask cache: (\d+)").Groups[1].Value);
        int roofs = Files("roof"), trees = Files("tree");
        string cache = Run("cache");
        Assert.Matches("Cached tiles: [1-9]", cache);
        // The reported count must lie between the file counts taken before and after the command.
        Assert.InRange(Said(cache, "Roof"), roofs, Files("roof"));   // masks may still be written while the command runs
        Assert.InRange(Said(cache, "Tree"), trees, Files("tree"));
        string[] dems = Directory.GetFiles(Path.Combine(game.DataDir, "ElevationCache"));
        Assert.NotEmpty(dems);
        Assert.Matches("Removed [1-9][0-9]* elevation cache file", Run("clearelev"));
        // Every elevation file found before clearelev must be gone afterwards.
        Assert.DoesNotContain(dems, File.Exists);
        Assert.Matches("Road: .+ (Road|Street)", Run("pos"));
        Assert.Contains("Multiplayer not active", Run("net"));
        Assert.Contains("VoiceChatManager not available", Run("voice"));
        Assert.Contains("GC collected", Run("gc"));
        Assert.Contains("FPS: 60", Run("fps"));
        Assert.Contains("Time.timeScale set to 2.00", Run("timescale 2"));
        Assert.Equal(2f, Time.timeScale);
        Assert.Contains("Quality set to 0 (Low)", Run("quality 0"));
        Assert.Contains("Quality set to 2 (High)", Run("quality 2"));
        Assert.Equal(2, QualitySettings.GetQualityLevel());
        Assert.Contains("Pixel art mode: <color=#AAFFAA>ON", Run("pixelart"));
        Assert.True(GameSettings.PixelArtMode);
        Assert.Contains("resolution set to 64px", Run("pixelres 64"));
        Assert.Equal(64, GameSettings.PixelArtResolution);
        // maplogs flips a flag, so the first call reports ON and the second OFF; the order
        // matters.
        Assert.Contains("ON", Run("maplogs"));
        Assert.Contains("OFF", Run("maplogs"));
        Assert.Contains("Applied seam fix around tile", Run("fixseams"));
        Assert.Contains("[LOG]</color> hello", Run("log hello"));
        Assert.Contains("Unknown command: bogus", Run("bogus"));
        Run("clear");
        // Output printed before clear must not survive it.
        Assert.DoesNotContain("Available commands", LogText);
    }

    [Fact]
    public void BadValuesAreRefusedAndOutOfRangeOnesClamped()
    {
        Toggle();
        Assert.Contains("Usage: timescale", Run("timescale fast"));
        Assert.Contains("Usage: timescale", Run("timescale"));
        Assert.Equal(1f, Time.timeScale);
        // 50 is above the range, so it is clamped to 10 rather than refused.
        Assert.Contains("set to 10.00", Run("timescale 50"));
        Assert.Equal(10f, Time.timeScale);
        Run("timescale 1");
        int res = GameSettings.PixelArtResolution;
        // 2 is refused with usage text and leaves the resolution unchanged.
        Assert.Contains("Usage: pixelres", Run("pixelres 2"));
        Assert.Equal(res, GameSettings.PixelArtResolution);
        Assert.Contains("Usage: log", Run("log"));
    }

    [Fact]
    public void KTogglesCaptureModeWithPeriodicStateLogAndCtrlKTakesAScreenshot()
    {
        string dir = Path.Combine(game.DataDir, "Captures");
        d.Logs.Clear();
        // Ctrl is held only for this one press, so Ctrl+K takes a screenshot without turning
        // capture mode on.
        InputHost.SetKey("leftCtrl", true);
        game.Press("k");
        InputHost.SetKey("leftCtrl", false);
        game.Frames(1);
        Assert.Single(Directory.GetFiles(dir, "capture_*.png"));
        Assert.DoesNotContain(d.Logs, l => l.Contains("CAPTURE ON"));
        game.Press("k");
        Assert.Contains(d.Logs, l => l.Contains("CAPTURE ON"));
        string state = d.Logs.Single(l => l.StartsWith("[CaptureMode] ● GPS="));
        Assert.Matches(@"GPS=-33\.8\d+, 18\.6\d+", state);
        Assert.Contains("Elevation source: OK", state);
        Assert.Matches(@"Tiles: [1-9]\d* loaded", state);
        Time.timeScale = 5f; // the periodic log counts scaled time: 3.2 s here are 16 s of game time
        game.Seconds(3.2f);
        // After 16 s of game time exactly one more state line has been logged beyond the one
        // printed when capture began.
        Assert.Equal(2, d.Logs.Count(l => l.StartsWith("[CaptureMode] ● GPS=")));
        game.Press("k");
        Assert.Contains(d.Logs, l => l.Contains("CAPTURE OFF"));
        game.Seconds(3.2f);
        // With capture off, no further state lines appear over the same span.
        Assert.Equal(2, d.Logs.Count(l => l.StartsWith("[CaptureMode] ● GPS=")));
    }

    [Fact]
    public void RouteNavigatorDrawsRouteAutopilotsToWaypointsStopsWhenDoneOrClearedAndWCancels()
    {
        var car = Game.Find("PlayerCar").transform;
        var nav = car.GetComponent<RouteNavigator>();
        var controller = car.GetComponent<CarController>();
        var line = Game.Find("RouteLineRenderer").GetComponent<LineRenderer>();
        Vector3 ahead = car.forward;
        nav.SetRoute(new List<Vector3> { car.position + ahead * 12f, car.position + ahead * 25f });
        // Two waypoints give three line points.
        Assert.Equal(3, line.positionCount);
        Assert.NotNull(Game.Find("WP_0"));
        Assert.NotNull(Game.Find("WP_1"));
        nav.AutopilotEnabled = true;
        // The first waypoint is reached when one remains; finishing the last one must turn
        // autopilot off, empty the line and remove the markers.
        Assert.True(game.Until(() => nav.RemainingCount == 1, 30));
        Assert.True(game.Until(() => !nav.IsActive, 30));
        Assert.False(nav.AutopilotEnabled);
        Assert.Equal(0, line.positionCount);
        Assert.Null(Game.Find("WP_1"));
        Assert.True(game.Until(() => controller.GetSpeedKmh() < 1f, 15));

        nav.SetRoute(new List<Vector3> { car.position + car.forward * 200f });
        nav.AutopilotEnabled = true;
        game.Seconds(1);
        Assert.True(controller.GetSpeedKmh() > 5f);
        // Clearing mid-drive must also empty the line and remove the markers, and the car must
        // then come to a stop.
        nav.ClearRoute();
        game.Frames(1);
        Assert.Equal(0, line.positionCount);
        Assert.Null(Game.Find("WP_0"));
        Assert.True(game.Until(() => controller.GetSpeedKmh() < 1f, 15));

        nav.SetRoute(new List<Vector3> { car.position + car.forward * 200f });
        nav.AutopilotEnabled = true;
        game.Seconds(1);
        // Pressing W takes back manual control: autopilot switches off, but the route stays
        // active.
        game.Press("w");
        Assert.False(nav.AutopilotEnabled);
        Assert.True(nav.IsActive);
    }
}
