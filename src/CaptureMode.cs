using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// CaptureMode — a developer-only overlay for screen-recording scenes.
///
/// Toggle:
///   • Press K to turn the overlay on or off.
///   • Ctrl+K (or Cmd+K) takes a screenshot at any time.
///
/// While on:
///   • A red ● CAPTURE badge sits top-right so the recording has an
///     unmistakable start marker.
///   • An info block appears top-right below the badge showing GPS,
///     elevation fetcher status, and tile count; the state is also
///     logged every few seconds.
///   • Screenshots are written as PNGs to persistentDataPath/Captures/.
/// </summary>
public class CaptureMode : MonoBehaviour
{
    public static CaptureMode Instance { get; private set; }

    // Wired up from Bootstrap once the scene is fully constructed.
    MapStreamer      _streamer;
    MapRenderer      _mapRenderer;
    TerrainElevationFetcher _elevFetcher;

    // Mutable overlay state — updated in Update, read in OnGUI.
    bool _active;
    float _autoLogTimer;                       // dev logs every N seconds
    const float AUTO_LOG_INTERVAL = 15f;

    // Pre-built styles so OnGUI doesn't allocate every frame.
    GUIStyle _recStyle;
    GUIStyle _infoStyle;
    string _lastInfo = "";

    static string ScreenshotDir =>
        Path.Combine(Application.persistentDataPath, "Captures");

    /// <summary>
    /// Only the duplicate component is destroyed, not its GameObject, so other components on that
    /// object keep running.
    /// </summary>
    void Awake()
    {
        // Singleton-ish — keep only one overlay component.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
    }

    /// <summary>
    /// Any argument may be null. LogCurrentState then falls back to "unknown", "no fetcher" and 0
    /// tiles.
    /// </summary>
    public void Initialize(MapStreamer streamer, MapRenderer renderer, TerrainElevationFetcher elev)
    {
        _streamer     = streamer;
        _mapRenderer  = renderer;
        _elevFetcher  = elev;
    }

    void Update()
    {
        // K key toggles capture mode on/off. Ctrl+K / Cmd+K takes a
        // screenshot for quick stills.
        var kb = Keyboard.current;
        if (kb == null) return;

        // The Command keys count as Ctrl so the shortcut also works on macOS.
        bool ctrlHeld = kb.ctrlKey.isPressed || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;

        // Ctrl+K → single screenshot.
        if (ctrlHeld && kb.kKey.wasPressedThisFrame)
        {
            TakeScreenshot();
            return;
        }

        // K alone → toggle mode.
        if (!ctrlHeld && kb.kKey.wasPressedThisFrame)
        {
            _active = !_active;
            if (_active)
            {
                // The first log is made directly below. The reset puts the next automatic one a
                // full interval later.
                _autoLogTimer = 0f;   // immediate first log
                LogCurrentState();
                TakeScreenshot();
                Debug.Log("[CaptureMode] ● CAPTURE ON — press K again to stop, Ctrl+K to snapshot");
            }
            else
            {
                Debug.Log("[CaptureMode] ■ CAPTURE OFF");
            }
        }

        if (_active)
        {
            _autoLogTimer += Time.deltaTime;
            // The timer resets to zero instead of subtracting the interval, so each frame's
            // overshoot is dropped.
            if (_autoLogTimer >= AUTO_LOG_INTERVAL)
            {
                _autoLogTimer = 0f;
                LogCurrentState();
            }
        }
    }

    void OnGUI()
    {
        // OnGUI can run several times per frame. It only reads state that Update and
        // LogCurrentState write.
        if (!_active) return;

        // Styles are built here, not in Awake, because GUI.skin is only usable inside OnGUI.
        BuildStyles();

        // Red ● CAPTURE badge — always top-right so it's in frame in any clip.
        // Pulses using sin() on time so the recording shows motion.
        float pulse = Mathf.Abs(Mathf.Sin(Time.time * 2f));
        // GUI.color tints every later control, so it is restored after the badge.
        Color save = GUI.color;
        GUI.color = new Color(1f, pulse * 0.3f, pulse * 0.3f, 0.95f);
        float w = 220f, h = 28f;
        // 220×28 with a 12 px margin. On a 1920-wide screen x is 1688 and the badge ends at y 40.
        GUI.Label(new Rect(Screen.width - w - 12f, 12f, w, h),
                  "● CAPTURE  [K stop · Ctrl+K snap]", _recStyle);
        GUI.color = save;

        // Info block top-right below the badge — small enough to not
        // obscure the game but legible in a screen recording.
        if (!string.IsNullOrEmpty(_lastInfo))
        {
            float iw = 340f, ih = 120f;
            // y 44 starts just under the badge, which ends at 40.
            GUI.Box(new Rect(Screen.width - iw - 8f, 44f, iw, ih), "");
            GUI.Label(new Rect(Screen.width - iw - 4f, 48f, iw - 8f, ih - 8f),
                      _lastInfo, _infoStyle);
        }
    }

    void LogCurrentState()
    {
        double lat = 0, lon = 0;
        string coords = "unknown";
        // When no position is available, coords reads "unknown" while lat and lon stay 0.
        if (_streamer != null && _streamer.TryGetPlayerGeoPosition(out lat, out lon))
            coords = $"{lat:F6}, {lon:F6}";

        // A null LastError is reported as OK.
        string elev = _elevFetcher != null
            ? (_elevFetcher.LastError != null ? $"FAIL ({_elevFetcher.LastError})" : "OK")
            : "no fetcher";

        string mapillary = $"https://www.mapillary.com/app/?lat={lat:F6}&lng={lon:F6}&z=17";
        string osm       = $"https://www.openstreetmap.org/#map=17/{lat:F6}/{lon:F6}";

        int tiles = _streamer != null ? _streamer.LoadedTileCount : 0;
        _lastInfo = $"GPS: {coords}\nElev fetcher: {elev}\n" +
                    $"Tiles: {tiles} loaded (full quality)";

        Debug.Log("[CaptureMode] ● GPS=" + coords + "\n" +
                  "  Elevation source: " + elev + "\n" +
                  "  Mapillary: " + mapillary + "\n" +
                  "  OSM: " + osm + "\n" +
                  $"  Tiles: {tiles} loaded (full quality)");
    }

    void TakeScreenshot()
    {
        if (!Directory.Exists(ScreenshotDir)) Directory.CreateDirectory(ScreenshotDir);
        // The millisecond part keeps names distinct for several shots within one second.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        string path = Path.Combine(ScreenshotDir, $"capture_{stamp}.png");
        // Unity writes the file at the end of the frame, so this log line comes before the PNG
        // exists.
        ScreenCapture.CaptureScreenshot(path);
        Debug.Log("[CaptureMode] Screenshot → " + path);
    }

    void BuildStyles()
    {
        if (_recStyle != null) return;
        _recStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleRight,
        };
        _recStyle.normal.textColor = Color.red;

        _infoStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize    = 11,
            wordWrap    = true,
            alignment   = TextAnchor.UpperLeft,
        };
        _infoStyle.normal.textColor = new Color(0.9f, 1f, 0.9f);
    }
}
