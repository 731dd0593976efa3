/*
 * Streams map tiles around a player on a fixed latitude/longitude grid, building each tile's
 * terrain, satellite texture and roads, and unloading tiles that drift too far away. StreamLoop
 * periodically turns the player position into a tile index, ranks missing nearby tiles and queues
 * them. ProcessQueue drains that queue one tile at a time through LoadFullTile, throttling after
 * uncached fetches. The loops share loadedTiles, loadingTiles and requestQueue, so a tile key is
 * in loadingTiles from the moment it is queued until its roads are built. In multiplayer, clients
 * ask the host for tile data and the host answers requests and pushes caches for tiles it loads.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Tile-based dynamic map loading.
/// Loads OSM data in tiles around the player and unloads tiles that fall outside the unload radius.
/// </summary>
public class MapStreamer : MonoBehaviour
{
    /// <summary>
    /// Initialize overwrites loadRadius, unloadRadius and checkInterval from GameSettings, so only
    /// tileSize and requestDelay keep their inspector values at runtime.
    /// </summary>
    [Header("Tile Settings")]
    [SerializeField] private double tileSize = 0.005; // ~500m per tile
    [SerializeField] private int loadRadius = 1;     // Load 1-ring at a time
    [SerializeField] private int unloadRadius = 3;    // Keep some tiles longer for back-tracking without instant pop
    [SerializeField] private float checkInterval = 1.0f;
    [SerializeField] private float requestDelay = 5.0f; 

    private Transform player;
    private OSMDataFetcher fetcher;
    private MapRenderer mapRenderer;
    private TerrainElevationFetcher elevationFetcher;
    private SatelliteTileLoader satelliteLoader;
    /// <summary>
    /// Keyed "tx_tz" by absolute grid index; a value may be null or a destroyed object, and the
    /// streaming loop treats such an entry as not loaded.
    /// </summary>
    private readonly Dictionary<string, GameObject> loadedTiles = new Dictionary<string, GameObject>();
    /// <summary>
    /// Holds the parsed map data of each built tile so the later satellite upgrade can reuse it; it
    /// is cleared together with loadedTiles on unload.
    /// </summary>
    private readonly Dictionary<string, OSMMapData> tileMapDataCache = new Dictionary<string, OSMMapData>();
    
    /// <summary>
    /// Keys that are queued or still being built, used to stop the same tile from being queued
    /// twice.
    /// </summary>
    private readonly HashSet<string> loadingTiles = new HashSet<string>();
    private readonly Queue<(int tx, int tz, string key)> requestQueue = new Queue<(int, int, string)>();
    
    private double centerLat;
    private double centerLon;
    private SimpleNetworkManager subscribedNetworkManager;
    /// <summary>
    /// Checked while LoadFullTile waits on tasks, so a load in progress stops instead of touching a
    /// torn-down scene.
    /// </summary>
    private bool isShuttingDown;
    /// <summary>
    /// Makes the centre-ground satellite upgrade start at most once, after the first tile's terrain
    /// is built.
    /// </summary>
    private bool centreSatelliteUpgradeStarted;

    public int LoadedTileCount => loadedTiles.Count;   // Count is fine — Unity "fake null" details don't matter here
    public int LoadingTileCount => loadingTiles.Count;
    public int SkeletonTileCount => 0; 
    public int ExploredTileCount => 0;
    public double TileSize => tileSize;

    /// <summary>
    /// Cache keys the host is already serving, so repeated client requests for one key do not start
    /// parallel fetches.
    /// </summary>
    private readonly HashSet<string> hostRequestInFlight = new HashSet<string>();
    /// <summary>
    /// Cell size used to turn the quantized indices inside a fetcher cache key back into degrees in
    /// PreloadExternalTiles.
    /// </summary>
    private const double CACHE_GRID_SNAP_DEG = 0.005;

    /// <summary>
    /// Gives (0, 0) and false before a player is assigned, so callers can tell that case apart from
    /// a real tile at the grid origin.
    /// </summary>
    public bool TryGetPlayerTile(out int tx, out int tz)
    {
        if (player == null)
        {
            tx = 0; tz = 0;
            return false;
        }

        (tx, tz) = GetPlayerTile();
        return true;
    }

    /// <summary>
    /// Each call starts another pair of streaming and queue loops, and it subscribes to the current
    /// network manager; optional helpers found on this GameObject are handed to the renderer first.
    /// </summary>
    public void Initialize(Transform playerTransform, OSMDataFetcher dataFetcher, MapRenderer renderer, double lat, double lon)
    {
        this.player = playerTransform;
        this.fetcher = dataFetcher;
        this.mapRenderer = renderer;
        this.centerLat = lat;
        this.centerLon = lon;
        this.elevationFetcher = GetComponent<TerrainElevationFetcher>();
        this.satelliteLoader = GetComponent<SatelliteTileLoader>();

        var facadeProjector = GetComponent<MapillaryFacadeProjector>();
        if (elevationFetcher != null)
            mapRenderer.SetElevationFetcher(elevationFetcher);
        if (satelliteLoader != null)
            mapRenderer.SetSatelliteLoader(satelliteLoader);
        if (facadeProjector != null)
            mapRenderer.SetFacadeProjector(facadeProjector);

        BindNetworkTileRequestListener(SimpleNetworkManager.Instance);

        loadRadius = GameSettings.TileLoadRadius;
        unloadRadius = GameSettings.TileUnloadRadius;
        checkInterval = GameSettings.TileCheckInterval;
        
        StartCoroutine(StreamLoop());
        StartCoroutine(ProcessQueue());
    }

    /// <summary>
    /// With no player, the outputs stay at the map centre and the result is false. Example: at
    /// centerLat 0 and MapScale 1, a player at x = 111.32 gives a longitude 0.001 degrees east of
    /// centre.
    /// </summary>
    public bool TryGetPlayerGeoPosition(out double latitude, out double longitude)
    {
        latitude = centerLat;
        longitude = centerLon;
        if (player == null)
            return false;

        const double metersPerLat = 111320d;
        double metersPerLon = 111320d * Math.Cos(centerLat * Math.PI / 180d);
        longitude = centerLon + (player.position.x / (metersPerLon * GameSettings.MapScale));
        latitude = centerLat + (player.position.z / (metersPerLat * GameSettings.MapScale));
        return true;
    }

    private void OnDestroy()
    {
        isShuttingDown = true;
        StopAllCoroutines();
        BindNetworkTileRequestListener(null);
    }

    private void OnApplicationQuit()
    {
        isShuttingDown = true;
        StopAllCoroutines();
        BindNetworkTileRequestListener(null);
    }

    /// <summary>
    /// Uses the same flat approximation as TryGetPlayerGeoPosition, then floors degrees by
    /// tileSize, so indices are absolute grid cells, not offsets from the centre. With tileSize
    /// 0.005, longitude 0.0123 becomes tx 2 and latitude -0.0012 becomes tz -1.
    /// </summary>
    private (int tx, int tz) GetPlayerTile()
    {
        if (player == null) return (0, 0);
        
        const double metersPerLat = 111320.0;
        double metersPerLon = 111320.0 * Math.Cos(centerLat * Math.PI / 180.0);

        double lon = centerLon + (player.position.x / (metersPerLon * GameSettings.MapScale));
        double lat = centerLat + (player.position.z / (metersPerLat * GameSettings.MapScale));

        return ((int)Math.Floor(lon / tileSize), (int)Math.Floor(lat / tileSize));
    }

    /// <summary>
    /// A perspective camera sees farther, so its radii can only grow the base radius, never shrink
    /// it.
    /// </summary>
    private int GetEffectiveLoadRadius()
    {
        if (!GameSettings.IsPerspectiveCamera) return loadRadius;
        return Mathf.Max(loadRadius, GameSettings.PerspectiveTileLoadRadius);
    }

    private int GetEffectiveUnloadRadius()
    {
        if (!GameSettings.IsPerspectiveCamera) return unloadRadius;
        return Mathf.Max(unloadRadius, GameSettings.PerspectiveTileUnloadRadius);
    }

    /// <summary>
    /// The perspective interval is held to at least 0.2 seconds so the scan cannot run every frame.
    /// </summary>
    private float GetEffectiveCheckInterval()
    {
        if (!GameSettings.IsPerspectiveCamera) return checkInterval;
        return Mathf.Max(0.2f, GameSettings.PerspectiveTileCheckInterval);
    }

    private IEnumerator StreamLoop()
    {
        // Delays the first scan by two seconds before the regular interval starts.
        yield return new WaitForSeconds(2f);

        while (true)
        {
            yield return new WaitForSeconds(GetEffectiveCheckInterval());
            
            // Binding again on every pass picks up a network manager created after Initialize; the
            // call returns at once if nothing changed.
            BindNetworkTileRequestListener(SimpleNetworkManager.Instance);
            if (player == null) continue;

            var ptile = GetPlayerTile();
            int effLoadRadius = GetEffectiveLoadRadius();
            int effUnloadRadius = GetEffectiveUnloadRadius();
            bool isPerspectiveCamera = GameSettings.IsPerspectiveCamera;
            Vector3 playerForward = player.forward;

            var candidates = new List<(int x, int z, string key, float priority)>();
            for (int dx = -effLoadRadius; dx <= effLoadRadius; dx++)
            {
                for (int dz = -effLoadRadius; dz <= effLoadRadius; dz++)
                {
                    int tx = ptile.tx + dx;
                    int tz = ptile.tz + dz;
                    string key = $"{tx}_{tz}";
                    
                    // An entry whose GameObject was destroyed compares equal to null under Unity's
                    // rules, so that tile is requested again.
                    if (!loadedTiles.TryGetValue(key, out var existing) || existing == null)
                    {
                        if (!loadingTiles.Contains(key))
                        {
                            float chebyshev = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz));
                            float manhattan = Mathf.Abs(dx) + Mathf.Abs(dz);
                            float forwardDot = dx * playerForward.x + dz * playerForward.z;
                            float aheadScore = forwardDot > 0f ? (isPerspectiveCamera ? forwardDot * 1.25f : forwardDot * 0.5f) : 0f;
                            float lateralScore = isPerspectiveCamera
                                ? Mathf.Abs(Vector2.Dot(new Vector2(dx, dz), new Vector2(-playerForward.z, playerForward.x))) * 0.1f
                                : 0f;
                            // Lower values load first. Example with a perspective camera facing
                            // +x: the player's own tile scores 0; the tile ahead (1,0) gives 2 + 1
                            // - 1.25 + 0 = 1.75; the tile behind (-1,0) gives 3; the diagonal
                            // (1,1) gives 2 + 2 - 1.25 + 0.1 = 2.85.
                            float priority = chebyshev * 2f + manhattan - aheadScore + lateralScore;
                            candidates.Add((tx, tz, key, priority));
                        }
                    }
                }
            }

            // Inner rings first (nearest Chebyshev before farther, then directional bias, then Manhattan).
            candidates.Sort((a, b) => a.priority.CompareTo(b.priority));

            // A positive limit caps loaded plus loading tiles and also turns off unloading below;
            // zero or less means no cap.
            int devCap = GameSettings.DevSectorLimit;

            foreach (var fetch in candidates)
            {
                // Counts tiles that are still loading as well, so a burst of queued requests
                // cannot overshoot the cap.
                if (devCap > 0 && (loadedTiles.Count + loadingTiles.Count) >= devCap)
                    break;
                if (loadingTiles.Contains(fetch.key)) continue;

                loadingTiles.Add(fetch.key);
                requestQueue.Enqueue((fetch.x, fetch.z, fetch.key));
            }

            if (devCap <= 0)
            {
                List<string> keysToUnload = new List<string>();
                foreach (var kvp in loadedTiles)
                {
                    // Keys are "tx_tz", and negative indices keep their minus signs because the
                    // split is only on the underscore.
                    var parts = kvp.Key.Split('_');
                    int tx = int.Parse(parts[0]);
                    int tz = int.Parse(parts[1]);
                    
                    // Uses Chebyshev distance, so the kept area is a square. With the player at
                    // (10,5) and radius 3, tile (14,5) is 4 away and is unloaded, while (13,8)
                    // stays.
                    if (Mathf.Max(Mathf.Abs(tx - ptile.tx), Mathf.Abs(tz - ptile.tz)) > effUnloadRadius)
                    {
                        keysToUnload.Add(kvp.Key);
                        if (kvp.Value != null) Destroy(kvp.Value);
                    }
                }

                // Removal waits until after the loop because a dictionary cannot change while it
                // is being enumerated.
                foreach (var key in keysToUnload) 
                {
                    loadedTiles.Remove(key);
                    tileMapDataCache.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// Handles one tile at a time, checking again every half second while the queue is empty.
    /// </summary>
    private IEnumerator ProcessQueue()
    {
        while (true)
        {
            if (requestQueue.Count == 0)
            {
                yield return new WaitForSeconds(0.5f);
                continue;
            }

            var req = requestQueue.Dequeue();
            int tx = req.tx;
            int tz = req.tz;
            string key = req.key;
            
            // A tile may have been built or registered after it was queued; its loading mark is
            // dropped here because LoadFullTile will not run for it.
            if (loadedTiles.TryGetValue(key, out var existingTile) && existingTile != null)
            {
                loadingTiles.Remove(key);
                continue;
            }

            bool wasCached = false;
            yield return StartCoroutine(LoadFullTile(tx, tz, key, (bool cached) => { wasCached = cached; }));

            // The pause applies only after a tile that was not from cache and only if more tiles
            // wait, which paces live API traffic without slowing cached loads.
            if (!wasCached && requestQueue.Count > 0)
            {
                yield return new WaitForSeconds(requestDelay);
            }
        }
    }

    /// <summary>
    /// Load a single tile at full detail: OSM data, terrain elevation, and renderer geometry.
    /// </summary>
    private IEnumerator LoadFullTile(int tx, int tz, string key, Action<bool> onComplete)
    {
        
        // Centre of cell index tz. With tileSize 0.005 and tz 10, this is 0.05 + 0.0025 = 0.0525,
        // and halfTile is 0.0025.
        double tileCenterLat = (tz * tileSize) + (tileSize * 0.5);
        double tileCenterLon = (tx * tileSize) + (tileSize * 0.5);
        double halfTile = tileSize * 0.5;

        string cacheKey = OSMDataFetcher.GetCacheKeyForRequest(tileCenterLat, tileCenterLon, halfTile);
        // A non-host client first asks the host for this tile and polls the local cache for up to
        // about four seconds of frame time, then goes on to the normal fetch either way.
        if (GameSettings.IsMultiplayer && !GameSettings.IsHost && SimpleNetworkManager.Instance != null)
        {
            SimpleNetworkManager.Instance.SendTileRequest(cacheKey, tileCenterLat, tileCenterLon, halfTile);

            float remoteCacheWait = 0f;
            while (remoteCacheWait < 4f)
            {
                string remoteJson = OSMDataFetcher.GetCachedTileJson(cacheKey);
                if (!string.IsNullOrEmpty(remoteJson))
                    break;

                remoteCacheWait += Time.deltaTime;
                yield return null;
            }
        }

        const int tileElevGridSize = 32;
        int maxRetries = 2;
        OSMMapData mapData = null;
        bool fromCache = false;

        // Allows maxRetries + 1 = 3 attempts, waiting requestDelay times 1 and then times 2
        // between them (5 s and 10 s with the default delay).
        for (int attempt = 0; attempt <= maxRetries; attempt++)
        {
            var fetchTask = fetcher.FetchMapData(tileCenterLat, tileCenterLon, halfTile);
            while (!fetchTask.IsCompleted)
            {
                if (isShuttingDown)
                    yield break;
                yield return null;
            }

            if (fetchTask.IsFaulted || fetchTask.Result.mapData == null)
            {
                if (attempt < maxRetries)
                {
                    yield return new WaitForSeconds(requestDelay * (attempt + 1)); 
                    continue;
                }
                Debug.LogWarning($"[MapStreamer] Tile {key} OSM fetch failed after {maxRetries + 1} attempts — " +
                                 "rendering terrain + satellite placeholder (no vector roads) to avoid map holes.");
                // An empty data set still lets terrain and satellite imagery be built, so the tile
                // is not left as a hole.
                mapData = new OSMMapData();
                fromCache = false;
                break;
            }

            (mapData, fromCache) = fetchTask.Result;
            break;
        }

        if (mapData == null)
            mapData = new OSMMapData();

        TerrainElevationFetcher.ElevationGrid elevGrid = null;
        if (elevationFetcher != null && GameSettings.UseTerrainElevation)
        {
            var elevTask = elevationFetcher.FetchElevationGrid(
                tileCenterLat - halfTile, tileCenterLon - halfTile,
                tileCenterLat + halfTile, tileCenterLon + halfTile);
            while (!elevTask.IsCompleted)
            {
                if (isShuttingDown)
                    yield break;
                yield return null;
            }
            if (!elevTask.IsFaulted)
                elevGrid = elevTask.Result.grid;
            else
                Debug.LogWarning($"[MapStreamer] Elevation task fault for tile {key}: {elevTask.Exception?.GetBaseException().Message}");
        }

        // This covers both a faulted elevation task and a task that finished without a grid.
        if (elevGrid == null && elevationFetcher != null && GameSettings.UseTerrainElevation)
        {
            // Prefer the world base elevation over 0 m ASL so roads + terrain
            // share the same vertical baseline when no elevation grid is available.
            double latMin = tileCenterLat - halfTile, lonMin = tileCenterLon - halfTile;
            double latMax = tileCenterLat + halfTile, lonMax = tileCenterLon + halfTile;
            float uniformAsl = mapRenderer.TryGetWorldBaseElevation(out float worldBaseAsl)
                ? worldBaseAsl
                : 0f;
            elevGrid = TerrainElevationFetcher.CreateUniformElevationGrid(
                tileElevGridSize,
                latMin, lonMin,
                latMax, lonMax,
                uniformAsl);
            Debug.LogWarning($"[MapStreamer] Tile {key} elevation unavailable — uniform {uniformAsl:F1} m ASL fallback (keeps roads/terrain aligned).");
        }

        Texture2D quickSatTexture = null;
        if (satelliteLoader != null && GameSettings.UseTerrainSatelliteTextures)
        {
            yield return satelliteLoader.StartCoroutine(
                satelliteLoader.FetchTerrainTileQuick(tileCenterLat, tileCenterLon, tileSize,
                    tex => { quickSatTexture = tex; }));
        }

        var tileObj = new GameObject($"Tile_{key}");
        tileObj.transform.SetParent(transform);

        // Terrain is built before stitching and road rendering because both of those depend on the
        // ground geometry.
        yield return mapRenderer.StartCoroutine(mapRenderer.RenderTileTerrain(mapData, tileObj, elevGrid, quickSatTexture,
            skeletonMode: false,
            tileHintLat: tileCenterLat, tileHintLon: tileCenterLon));
        // Align ground + ring neighbours onto one ASL field before roads snap to terrain,
        // so segments spanning two loaded tiles share identical edge samples (no gaps/steps).
        if (GameSettings.UseTerrainElevation && elevGrid != null)
        {
            // 31 for the 32-sample grid; the same value goes to both stitch calls.
            int n = tileElevGridSize - 1;
            TerrainEdgeStitcher.StitchLoadedTileWithNeighbors(transform, tx, tz, n);
            if (mapRenderer != null && mapRenderer.GroundParentTransform != null)
            {
                // The seed tile index comes from the map centre, using the same floor rule as
                // GetPlayerTile.
                int centreTx = (int)Math.Floor(centerLon / tileSize);
                int centreTz = (int)Math.Floor(centerLat / tileSize);
                TerrainEdgeStitcher.StitchCentreGroundToRing(
                    mapRenderer.GroundParentTransform, transform, centreTx, centreTz, n);
            }
        }
        // Pushes the new and stitched transforms into the physics scene at once, so physics
        // queries made afterwards see the current terrain.
        Physics.SyncTransforms();
        if (!centreSatelliteUpgradeStarted && satelliteLoader != null && GameSettings.UseTerrainSatelliteTextures)
        {
            centreSatelliteUpgradeStarted = true;
            StartCoroutine(UpgradeCentreSatelliteAsync());
        }

        yield return mapRenderer.StartCoroutine(mapRenderer.RenderTileRoads(mapData, tileObj, 
            skeletonMode: false, elevGrid: elevGrid));

        // The tile counts as loaded only after its roads exist; until then its key stays in
        // loadingTiles, which keeps the scan from requesting it again.
        loadedTiles[key] = tileObj;
        tileMapDataCache[key] = mapData;
        loadingTiles.Remove(key);

        if (GameSettings.UseTerrainElevation)
        {
            // Runs after registration, on roads around this tile, so roads that cross into it can
            // fit the newly stitched ground.
            mapRenderer.SnapRoadMeshesToTerrainNearTile(transform, tx, tz);
        }

        if (satelliteLoader != null && GameSettings.UseTerrainSatelliteTextures)
        {
            // Started and not awaited, so the queue moves on while the better image downloads.
            StartCoroutine(UpgradeSatelliteAsync(key, tileObj, tileCenterLat, tileCenterLon, tileSize));
        }


        // The host sends each tile it builds to peers, using the same cache key clients ask for.
        if (GameSettings.IsMultiplayer &&
            GameSettings.IsHost &&
            SimpleNetworkManager.Instance != null)
        {
            string tileJson = OSMDataFetcher.GetCachedTileJson(cacheKey);
            if (!string.IsNullOrEmpty(tileJson))
                SimpleNetworkManager.Instance.SendTileCache(cacheKey, tileJson);
        }

        if (GameSettings.VerboseRuntimeLogs)
        {
            Debug.Log($"[MapStreamer] Loaded: {key} [{(fromCache ? "CACHED" : "API")}] " +
                      $"{mapData.Roads.Count} roads, buildingData={mapData.Buildings.Count}, " +
                      $"elev={elevGrid != null}, sat={quickSatTexture != null} (queue: {requestQueue.Count})");
        }

        // Reports whether the data came from cache, which ProcessQueue uses to decide whether to
        // pause.
        onComplete?.Invoke(fromCache);
    }

    /// <summary>
    /// Background coroutine that fetches higher-resolution satellite imagery after the
    /// tile's roads are already spawned with the quick preview, then hands it to the
    /// renderer to upgrade the tile's texture. If the fetch fails, the preview stays in place.
    /// </summary>
    private IEnumerator UpgradeSatelliteAsync(string key, GameObject tileObj,
                                              double lat, double lon, double tileSizeDeg)
    {
        Texture2D hiRes = null;
        yield return satelliteLoader.StartCoroutine(
            satelliteLoader.FetchTerrainTileWithRetry(lat, lon, tileSizeDeg,
                tex => { hiRes = tex; }, maxAttempts: 3, retryDelay: 0.6f));
        // If the tile was unloaded during the download, its map data has already left
        // tileMapDataCache, so the upgrade is skipped.
        if (hiRes != null && tileObj != null &&
            tileMapDataCache.TryGetValue(key, out var cachedMap) && cachedMap != null)
        {
            double halfTile = tileSizeDeg * 0.5;
            mapRenderer.UpgradeTileSatelliteTexture(tileObj, hiRes, cachedMap,
                lat - halfTile, lon - halfTile, lat + halfTile, lon + halfTile);
        }
    }

    /// <summary>
    /// Fetches the high-resolution satellite crop of the centre (seed) tile once the ring starts stitching,
    /// and hands it to the renderer for the centre ground.
    /// </summary>
    private IEnumerator UpgradeCentreSatelliteAsync()
    {
        double halfTile = tileSize * 0.5;
        // Snaps the map centre to the centre of its grid cell, the same cell the stitcher treats
        // as the seed tile.
        double lat = Math.Floor(centerLat / tileSize) * tileSize + halfTile;
        double lon = Math.Floor(centerLon / tileSize) * tileSize + halfTile;
        var fetchTask = fetcher.FetchMapData(lat, lon, halfTile);
        while (!fetchTask.IsCompleted)
            yield return null;

        Texture2D hiRes = null;
        yield return satelliteLoader.StartCoroutine(
            satelliteLoader.FetchTerrainTileWithRetry(lat, lon, tileSize,
                tex => { hiRes = tex; }, maxAttempts: 3, retryDelay: 0.6f));
        if (hiRes != null && !fetchTask.IsFaulted && fetchTask.Result.mapData != null)
        {
            mapRenderer.UpgradeCentreGroundSatellite(hiRes, fetchTask.Result.mapData,
                lat - halfTile, lon - halfTile, lat + halfTile, lon + halfTile);
        }
    }

    /// <summary>Registers a pre-built tile GameObject so streaming does not re-request it.</summary>
    public void RegisterPrerenderedTile(string key, GameObject tileObj)
    {
        // An existing entry is left as it is, so a built tile is never replaced by a later
        // registration.
        if (!loadedTiles.ContainsKey(key))
            loadedTiles[key] = tileObj;
    }

    public GameObject GetTileObject(string key)
    {
        return loadedTiles.TryGetValue(key, out var obj) ? obj : null;
    }

    /// <summary>
    /// Bootstrap calls this once the seed tile finishes; logs how many registered tiles have geometry.
    /// </summary>
    public void MarkInitialTilesLoaded(double lat, double lon, double radius)
    {
        // Counts only entries that still hold a live GameObject; the position and radius arguments
        // do not change the result.
        int n = 0;
        foreach (var kv in loadedTiles)
        {
            if (kv.Value != null)
                n++;
        }

        Debug.Log($"[MapStreamer] Bootstrap preload done: {n} tile(s) with geometry in range.");
    }

    public List<string> GetLoadedCacheKeys()
    {
        var keys = new List<string>();
        foreach (string key in loadedTiles.Keys)
        {
            string[] parts = key.Split('_');
            if (parts.Length >= 2 && int.TryParse(parts[0], out int tx) && int.TryParse(parts[1], out int tz))
            {
                // These locals hide the centerLat and centerLon fields; they hold each tile's own
                // centre, so the keys match what LoadFullTile builds.
                double centerLat = (tz * tileSize) + (tileSize * 0.5);
                double centerLon = (tx * tileSize) + (tileSize * 0.5);
                keys.Add(OSMDataFetcher.GetCacheKeyForRequest(centerLat, centerLon, tileSize * 0.5));
            }
        }
        return keys;
    }

    public void PreloadExternalTiles(string[] cacheKeys)
    {
        if (cacheKeys == null || cacheKeys.Length == 0)
            return;

        int queued = 0;
        int cap = GameSettings.DevSectorLimit;

        foreach (string cacheKey in cacheKeys)
        {
            if (cap > 0 && (loadedTiles.Count + loadingTiles.Count) >= cap)
                break;

            string[] parts = cacheKey.Split('_');
            // Only keys with at least seven underscore-separated parts are read; parts 3 and 4 are
            // taken as cell indices on the 0.005-degree grid, and anything that does not parse is
            // skipped.
            if (parts.Length < 7) continue;
            if (!long.TryParse(parts[3], out long latQ) || !long.TryParse(parts[4], out long lonQ))
                continue;

            // Uses the cell centre to avoid edge rounding. Example: latQ 10 gives 0.0525, which
            // with tileSize 0.005 lands in tz 10.
            double lat = (latQ + 0.5) * CACHE_GRID_SNAP_DEG;
            double lon = (lonQ + 0.5) * CACHE_GRID_SNAP_DEG;

            int tz = (int)Math.Floor(lat / tileSize);
            int tx = (int)Math.Floor(lon / tileSize);
            string tileKey = $"{tx}_{tz}";

            // If tileSize differs from the cache grid, several keys can fall into one tile, and
            // this check queues that tile only once.
            if (loadedTiles.ContainsKey(tileKey) || loadingTiles.Contains(tileKey))
                continue;

            loadingTiles.Add(tileKey);
            requestQueue.Enqueue((tx, tz, tileKey));
            queued++;
        }

        if (queued > 0)
            Debug.Log($"[MapStreamer] PreloadExternalTiles: queued {queued} new tile(s) from host map_state.");
    }

    private void HandleTileRequestReceived(NetTileRequestData request)
    {
        // Only the host answers requests, and an empty key or one already being served is ignored.
        if (!GameSettings.IsMultiplayer || !GameSettings.IsHost || SimpleNetworkManager.Instance == null)
            return;
        if (string.IsNullOrEmpty(request.CacheKey) || hostRequestInFlight.Contains(request.CacheKey))
            return;

        hostRequestInFlight.Add(request.CacheKey);
        StartCoroutine(ServeRequestedTile(request));
    }

    private IEnumerator ServeRequestedTile(NetTileRequestData request)
    {
        try
        {
            string tileJson = OSMDataFetcher.GetCachedTileJson(request.CacheKey);
            if (string.IsNullOrEmpty(tileJson))
            {
                // A fetch is made only on a cache miss; the cache is read again afterwards, and if
                // it is still empty nothing is sent.
                var fetchTask = fetcher.FetchMapData(request.Latitude, request.Longitude, request.Radius);
                while (!fetchTask.IsCompleted)
                    yield return null;

                tileJson = OSMDataFetcher.GetCachedTileJson(request.CacheKey);
            }

            if (!string.IsNullOrEmpty(tileJson) && SimpleNetworkManager.Instance != null)
                SimpleNetworkManager.Instance.SendTileCache(request.CacheKey, tileJson);
        }
        finally
        {
            // Clears the in-flight mark when the coroutine finishes, so a later request for the
            // same key is served again.
            hostRequestInFlight.Remove(request.CacheKey);
        }
    }

    private void BindNetworkTileRequestListener(SimpleNetworkManager net)
    {
        // Calling again with the same manager does nothing, so the handler is never added twice;
        // passing null only unsubscribes.
        if (subscribedNetworkManager == net)
            return;

        if (subscribedNetworkManager != null)
            subscribedNetworkManager.OnTileRequestReceived -= HandleTileRequestReceived;

        subscribedNetworkManager = net;
        if (subscribedNetworkManager != null)
            subscribedNetworkManager.OnTileRequestReceived += HandleTileRequestReceived;
    }
}
