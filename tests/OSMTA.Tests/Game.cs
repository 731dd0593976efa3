using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the game as the player does: Bootstrap in the engine stand-in, frames stepped, keys pressed, UI read.</summary>
public sealed class Game : IDisposable
{
    /// <summary>
    /// One frame is 1/60 s, so Seconds(0.5f) steps 30 frames and Seconds(0.51f) steps 31.
    /// </summary>
    public const float Dt = 1f / 60f;
    public readonly string DataDir;
    /// <summary>No test reaches beyond this machine: every server address points at a closed local port unless a test sets it.</summary>
    public const string Closed = "http://127.0.0.1:9";

    public Game(string dataDir = null, params (string key, string value)[] prefs)
    {
        // Without a folder each Game gets a fresh temp folder. Restart passes the old one back, so
        // saved files carry over.
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("osmta-test-").FullName;
        // Set before the Bootstrap object is made below.
        Environment.SetEnvironmentVariable("OSMTA_DATA", DataDir);
        EngineHost.Reset();
        // Every service address goes to the closed port first, so a test that sets nothing cannot
        // reach out.
        foreach (string key in new[] { "OverpassInterpreterUrl", "OverpassStatusUrl", "NominatimSearchUrl", "ElevationApiUrl",
                                       "SatelliteTileServer", "EsriImageryUrl", "MapTilerSatelliteUrl", "MapillaryApiBaseUrl", "DedicatedServerHttpBaseUrl" })
            PlayerPrefs.SetString(key, Closed);
        // This endpoint is host:port with no scheme, unlike the URLs above.
        PlayerPrefs.SetString("DedicatedServerEndpoint", "127.0.0.1:9");
        // Written after the closed defaults, so a test's prefs win.
        foreach (var (key, value) in prefs)
            PlayerPrefs.SetString(key, value);
        new GameObject("Bootstrap").AddComponent<Bootstrap>();
        Frames(2);
    }

    /// <summary>Starts the game again on the same data folder, as a restart would.</summary>
    public Game Restart()
    {
        // Only the folder is passed on, not the prefs, so after Restart every service points at
        // the closed port again.
        return new Game(DataDir);
    }

    public void Frames(int n)
    {
        for (int i = 0; i < n; i++)
            EngineHost.Step(Dt);
    }

    public void Seconds(float s)
    {
        // Rounds up, so never fewer frames than the seconds asked for; 0 gives no frames.
        Frames(Mathf.CeilToInt(s / Dt));
    }

    /// <summary>Runs frames until the condition holds or the timeout passes; returns whether it held.</summary>
    public bool Until(Func<bool> condition, float timeoutSeconds = 30f)
    {
        // The timeout is wall-clock time, not game time. The condition is checked before each
        // frame, so if it already holds no frame runs.
        var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            EngineHost.Step(Dt);
        }
        return true;
    }

    public void Press(string key)
    {
        Assert.True(InputHost.SetKey(key, true), key);
        // One frame held down and one released, so the game sees a press and then a release.
        Frames(1);
        InputHost.SetKey(key, false);
        Frames(1);
    }

    public void Type(string text)
    {
        InputHost.Type(text);
        Frames(1);
    }

    /// <summary>Every active UI text, in hierarchy order.</summary>
    public List<string> Ui()
    {
        var texts = new List<string>();
        void Walk(Transform t)
        {
            // An inactive object hides its whole subtree.
            if (!t.gameObject.activeInHierarchy) return;
            var text = t.GetComponent<TMP_Text>();
            if (text != null && !string.IsNullOrEmpty(text.text)) texts.Add(text.text);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
        }
        foreach (var root in EngineHost.RootObjects) Walk(root.transform);
        return texts;
    }

    public bool Shows(string text)
    {
        return Ui().Any(t => t.Contains(text));
    }

    /// <summary>From the main menu: DRIVE, type the place, Enter; runs frames until the game or the menu shows again.</summary>
    public bool Drive(string place, float timeoutSeconds = 120f)
    {
        Press("enter");
        Type(place);
        Press("enter");
        // "Could not" ends the wait early, but only "km/h" counts as success. A timeout also gives
        // false.
        return Until(() => Shows("km/h") || Shows("Could not"), timeoutSeconds) && Shows("km/h");
    }

    /// <summary>Skips the intro to the main menu.</summary>
    public Game AtMenu()
    {
        Press("space");
        return this;
    }

    /// <summary>Active objects whose name starts with the prefix, in hierarchy order.</summary>
    public static List<Transform> Active(string prefix)
    {
        var found = new List<Transform>();
        void Walk(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t.name.StartsWith(prefix)) found.Add(t);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
        }
        foreach (var root in EngineHost.RootObjects) Walk(root.transform);
        return found;
    }

    /// <summary>The mouse: clicks the first active, interactable button whose label contains the text.</summary>
    public void Click(string label)
    {
        // First throws when no interactable button's label contains the text.
        EngineHost.RootObjects.SelectMany(r => r.GetComponentsInChildren<Button>())
            .First(b => b.interactable && b.GetComponentsInChildren<TMP_Text>().Any(t => t.text.Contains(label)))
            .onClick.Invoke();
        Frames(2);
    }

    public static GameObject Find(string name)
    {
        return GameObject.Find(name);
    }

    public void Dispose()
    {
        // Only the engine is reset; the data folder stays on disk for Restart or a second Game.
        EngineHost.Reset();
    }
}

/// <summary>The services' stand-in, started once in this process on free local ports.</summary>
public static class StandIns
{
    static WebApplication app;
    static (string, string)[] prefs;

    /// <summary>The PlayerPrefs that point the game at the running stand-in.</summary>
    public static (string key, string value)[] Prefs
    {
        get
        {
            if (app == null)
            {
                // Port 0 lets the OS pick free ports; app.Urls then holds the real addresses.
                app = OSMTA.StandIns.Program.Build(new[] { "--port", "0", "--relay-port", "0", "--https-port", "0" });
                app.StartAsync().GetAwaiter().GetResult();
                string url = app.Urls.First(u => u.StartsWith("http:"));
                var server = app.Services.GetRequiredService<OSMTA.StandIns.GameServer>();
                // Split at the first '=' only, so "Key=a=b" becomes ("Key", "a=b").
                prefs = OSMTA.StandIns.Program.Prefs(url).Concat(server.Prefs(app.Urls.First(u => u.StartsWith("https:"))))
                    .Select(p => p.Split('=', 2)).Select(kv => (kv[0], kv[1])).ToArray();
            }
            return prefs;
        }
    }
}
