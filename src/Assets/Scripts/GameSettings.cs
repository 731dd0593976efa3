using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Game-wide settings. Player choices and server addresses are kept in PlayerPrefs
/// (key = member name); the rest holds for the session only.
/// </summary>
public static class GameSettings
{
    // ── Session state ────────────────────────────────────────────────────────

    /// <summary>Location the next game loads.</summary>
    public static string SelectedLocation { get; set; } = "Durbanville, South Africa";
    /// <summary>True while an online session is set up or running.</summary>
    public static bool IsMultiplayer { get; set; }
    /// <summary>True when this client created the lobby.</summary>
    public static bool IsHost { get; set; }

    // ── Player (saved) ───────────────────────────────────────────────────────

    /// <summary>Name shown to other players.</summary>
    public static string PlayerName { get => GetString(nameof(PlayerName), "Player"); set => SetString(nameof(PlayerName), value); }
    /// <summary>Last lobby code typed or assigned.</summary>
    public static string LastLobbyCode { get => GetString(nameof(LastLobbyCode), ""); set => SetString(nameof(LastLobbyCode), value); }
    /// <summary>Selected car, an index into CarStyleNames (0 = procedural car).</summary>
    public static int CarStyle { get => GetInt(nameof(CarStyle), 0); set => SetInt(nameof(CarStyle), value); }

    /// <summary>Garage names of the car styles.</summary>
    public static readonly string[] CarStyleNames = { "CLASSIC", "SEDAN", "HATCHBACK", "PICKUP", "SPORTS", "SUV", "VAN", "TRUCK", "BUS" };
    /// <summary>Prefab under Resources/Vehicles for each style ("" = procedural).</summary>
    public static readonly string[] VehiclePrefabNames = { "", "Sedan", "Hatchback", "Pickup", "Sports", "SUV", "Van", "Truck", "Bus" };

    // ── Options (saved) ──────────────────────────────────────────────────────

    /// <summary>Detail level 0..2.</summary>
    public static int Quality { get => GetInt(nameof(Quality), 1); set => SetInt(nameof(Quality), value); }
    /// <summary>Labels of the quality levels.</summary>
    public static readonly string[] QualityNames = { "LOW", "MEDIUM", "HIGH" };
    /// <summary>Music volume 0..1.</summary>
    public static float MusicVolume { get => PlayerPrefs.GetFloat(nameof(MusicVolume), 0.5f); set => SetFloat(nameof(MusicVolume), value); }
    /// <summary>Effects volume 0..1.</summary>
    public static float SfxVolume { get => PlayerPrefs.GetFloat(nameof(SfxVolume), 0.8f); set => SetFloat(nameof(SfxVolume), value); }
    /// <summary>Camera view 0..4 (see CameraViewNames).</summary>
    public static int CameraView { get => GetInt(nameof(CameraView), 1); set => SetInt(nameof(CameraView), value); }
    /// <summary>Labels of the camera views.</summary>
    public static readonly string[] CameraViewNames = { "CLOSE", "NORMAL", "FAR", "CHASE", "HOOD" };
    /// <summary>Orthographic zoom of the top-down views 0..2.</summary>
    public static readonly float[] CameraZoomSizes = { 40f, 60f, 90f };
    /// <summary>True for the chase and hood views.</summary>
    public static bool IsPerspectiveCamera => CameraView >= 3;
    /// <summary>Show the minimap in game.</summary>
    public static bool ShowMinimap { get => GetBool(nameof(ShowMinimap), true); set => SetBool(nameof(ShowMinimap), value); }
    /// <summary>Voice chat on.</summary>
    public static bool VoiceChatEnabled { get => GetBool(nameof(VoiceChatEnabled), true); set => SetBool(nameof(VoiceChatEnabled), value); }
    /// <summary>Push-to-talk (false = open mic).</summary>
    public static bool VoiceChatPushToTalk { get => GetBool(nameof(VoiceChatPushToTalk), true); set => SetBool(nameof(VoiceChatPushToTalk), value); }
    /// <summary>Allow the ` dev console.</summary>
    public static bool ShowDevConsole { get => GetBool(nameof(ShowDevConsole), true); set => SetBool(nameof(ShowDevConsole), value); }
    /// <summary>Developer mode flag.</summary>
    public static bool DevMode { get => GetBool(nameof(DevMode), false); set => SetBool(nameof(DevMode), value); }

    // ── Dev console toggles ──────────────────────────────────────────────────

    /// <summary>Log every streamed tile and texture (session only).</summary>
    public static bool VerboseRuntimeLogs { get; set; }
    /// <summary>Pixelate satellite textures.</summary>
    public static bool PixelArtMode { get => GetBool(nameof(PixelArtMode), false); set => SetBool(nameof(PixelArtMode), value); }
    /// <summary>Pixel art size in pixels (0 = native).</summary>
    public static int PixelArtResolution { get => GetInt(nameof(PixelArtResolution), 128); set => SetInt(nameof(PixelArtResolution), value); }
    /// <summary>Drape satellite imagery on the terrain.</summary>
    public static bool UseTerrainSatelliteTextures { get => GetBool(nameof(UseTerrainSatelliteTextures), true); set => SetBool(nameof(UseTerrainSatelliteTextures), value); }

    // ── World ────────────────────────────────────────────────────────────────

    /// <summary>Build terrain from elevation grids.</summary>
    public static bool UseTerrainElevation { get; set; } = true;
    /// <summary>World units per metre.</summary>
    public static float MapScale { get; set; } = 1f;
    /// <summary>Tile ring radius loaded around the car (top-down views).</summary>
    public static int TileLoadRadius { get; set; } = 1;
    /// <summary>Tile distance beyond which tiles unload (top-down views).</summary>
    public static int TileUnloadRadius { get; set; } = 3;
    /// <summary>Seconds between streaming checks (top-down views).</summary>
    public static float TileCheckInterval { get; set; } = 1f;
    /// <summary>Tile load radius in the perspective views.</summary>
    public static int PerspectiveTileLoadRadius { get; set; } = 2;
    /// <summary>Tile unload radius in the perspective views.</summary>
    public static int PerspectiveTileUnloadRadius { get; set; } = 4;
    /// <summary>Seconds between streaming checks in the perspective views.</summary>
    public static float PerspectiveTileCheckInterval { get; set; } = 0.5f;
    /// <summary>Cap on loaded tiles (0 = no cap).</summary>
    public static int DevSectorLimit { get; set; }
    /// <summary>Far clip of the top-down camera.</summary>
    public static float TopDownFarClip { get; set; } = 600f;
    /// <summary>Far clip of the chase camera.</summary>
    public static float PerspectiveFarClipChase { get; set; } = 1500f;
    /// <summary>Far clip of the hood camera.</summary>
    public static float PerspectiveFarClipHood { get; set; } = 1500f;
    /// <summary>Plain box buildings.</summary>
    public static bool SimplifiedBuildings { get; set; }
    /// <summary>Use building prefabs instead of generated meshes.</summary>
    public static bool UsePrefabBuildings { get; set; }
    /// <summary>Place trees.</summary>
    public static bool TreesEnabled { get; set; } = true;
    /// <summary>Place lamps and roadside props.</summary>
    public static bool RoadProps { get; set; } = true;
    /// <summary>Most floors a facade gets.</summary>
    public static int MaxBuildingFloors { get; set; } = 8;
    /// <summary>Root folder of the map asset caches.</summary>
    public static string CacheMapAssetsRoot => Path.Combine(Application.persistentDataPath, "MapAssets");

    // ── Services (saved; defaults are the public services) ──────────────────

    /// <summary>Overpass API interpreter URL.</summary>
    public static string OverpassInterpreterUrl => GetString(nameof(OverpassInterpreterUrl), "https://overpass-api.de/api/interpreter");
    /// <summary>Overpass API status URL.</summary>
    public static string OverpassStatusUrl => GetString(nameof(OverpassStatusUrl), "https://overpass-api.de/api/status");
    /// <summary>Nominatim search URL.</summary>
    public static string NominatimSearchUrl => GetString(nameof(NominatimSearchUrl), "https://nominatim.openstreetmap.org/search");
    /// <summary>OpenTopoData-style elevation dataset URL.</summary>
    public static string ElevationApiUrl => GetString(nameof(ElevationApiUrl), "https://api.opentopodata.org/v1/srtm30m");
    /// <summary>Satellite tile template with {z}/{x}/{y} ("" = MapTiler, then Esri).</summary>
    public static string SatelliteTileServer => GetString(nameof(SatelliteTileServer), "");
    /// <summary>MapTiler API key ("" = not used).</summary>
    public static string MapTilerApiKey => GetString(nameof(MapTilerApiKey), "");
    /// <summary>MapTiler satellite tile template, used when MapTilerApiKey is set.</summary>
    public static string MapTilerSatelliteUrl => GetString(nameof(MapTilerSatelliteUrl),
        "https://api.maptiler.com/tiles/satellite/{z}/{x}/{y}.jpg?key=YOUR_MAPTILER_API_KEY");
    /// <summary>Esri World Imagery tile template, the last satellite fallback.</summary>
    public static string EsriImageryUrl => GetString(nameof(EsriImageryUrl),
        "https://services.arcgisonline.com/arcgis/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}");
    /// <summary>Mapillary Graph API base URL.</summary>
    public static string MapillaryApiBaseUrl => GetString(nameof(MapillaryApiBaseUrl), "https://graph.mapillary.com");
    /// <summary>Mapillary access token ("" = no Mapillary).</summary>
    public static string MapillaryAccessToken => GetString(nameof(MapillaryAccessToken), "");
    /// <summary>Project Mapillary photos onto facades.</summary>
    public static bool UseFacadePhotos => GetBool(nameof(UseFacadePhotos), false);
    /// <summary>Dedicated relay server "host:port".</summary>
    public static string DedicatedServerEndpoint => GetString(nameof(DedicatedServerEndpoint), "");
    /// <summary>Dedicated server HTTPS base URL ("/api/..." is appended).</summary>
    public static string DedicatedServerHttpBaseUrl => GetString(nameof(DedicatedServerHttpBaseUrl), "");
    /// <summary>Pinned hash of the dedicated server's certificate ("" = none).</summary>
    public static string DedicatedServerCertificatePin => GetString(nameof(DedicatedServerCertificatePin), "");
    /// <summary>Map asset server URL for solo play ("" = off).</summary>
    public static string MapServerUrl => GetString(nameof(MapServerUrl), "");
    /// <summary>Run the embedded map server.</summary>
    public static bool MapServerEnabled => GetBool(nameof(MapServerEnabled), false);
    /// <summary>Port of the embedded map server.</summary>
    public static int MapServerPort => GetInt(nameof(MapServerPort), 8080);

    // ── Location history (saved) ─────────────────────────────────────────────

    private const int MaxRecentLocations = 8;

    /// <summary>Previously driven locations, most recent first (saved as one '|'-separated string).</summary>
    public static List<string> RecentLocations
    {
        get
        {
            var list = new List<string>();
            foreach (string s in GetString(nameof(RecentLocations), "").Split('|'))
                if (s.Length > 0) list.Add(s);
            return list;
        }
    }

    /// <summary>Puts a location at the top of the history (no duplicates, capped).</summary>
    public static void AddRecentLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location)) return;
        location = location.Replace('|', ' ').Trim();
        var list = RecentLocations;
        list.RemoveAll(s => string.Equals(s, location, System.StringComparison.OrdinalIgnoreCase));
        list.Insert(0, location);
        if (list.Count > MaxRecentLocations) list.RemoveRange(MaxRecentLocations, list.Count - MaxRecentLocations);
        SetString(nameof(RecentLocations), string.Join("|", list));
    }

    // ── PlayerPrefs helpers ──────────────────────────────────────────────────

    private static string GetString(string key, string def) => PlayerPrefs.GetString(key, def);
    private static int GetInt(string key, int def) => PlayerPrefs.GetInt(key, def);
    private static bool GetBool(string key, bool def) => PlayerPrefs.GetInt(key, def ? 1 : 0) != 0;

    private static void SetString(string key, string value)
    {
        PlayerPrefs.SetString(key, value ?? "");
        PlayerPrefs.Save();
    }

    private static void SetInt(string key, int value)
    {
        PlayerPrefs.SetInt(key, value);
        PlayerPrefs.Save();
    }

    private static void SetFloat(string key, float value)
    {
        PlayerPrefs.SetFloat(key, value);
        PlayerPrefs.Save();
    }

    private static void SetBool(string key, bool value) => SetInt(key, value ? 1 : 0);
}
