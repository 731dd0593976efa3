/*
 * Produces a 32×32 height grid for a latitude/longitude box by trying three sources in turn: a
 * JSON file in the persistent-data cache, the elevation HTTP service queried in batches of up to
 * 100 points, and then a MapillaryImageSampler on the same GameObject. Only grids from the service
 * are written back to the cache; a grid read from the cache or made by the sampler is not. HTTP
 * calls run in a coroutine whose outcome completes a Task, so FetchElevationGrid can be awaited.
 * LastError is shared state that each call of FetchElevationGrid overwrites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Fetches SRTM elevation grids (metres ASL) for a bounding box from an OpenTopoData-style
/// service, with a DEM disk cache and the Mapillary image sampler as fallback.
/// </summary>
public class TerrainElevationFetcher : MonoBehaviour
{
    /// <summary>
    /// Samples per side for service grids: 32×32 = 1024 points, which at 100 per request makes 11
    /// requests, ten of 100 and a last of 24. The value is part of the cache key, so grids of
    /// another size never read these files.
    /// </summary>
    private const int GRID_SIZE = 32;
    private const int MAX_LOCATIONS_PER_REQUEST = 100;   // OpenTopoData's limit
    /// <summary>
    /// Extra attempts after a 429 reply, so one batch is sent at most four times.
    /// </summary>
    private const int MAX_RATE_LIMIT_RETRIES = 3;
    private const string CACHE_DIR_NAME = "ElevationCache";
    private const string CACHE_EXT = ".dem.json";

    /// <summary>
    /// Heights on a Size×Size grid spanning the box, Heights[row from south, column from west].
    /// </summary>
    public class ElevationGrid
    {
        /// <summary>Samples per side.</summary>
        public readonly int Size;
        /// <summary>Metres ASL, [row from south, column from west].</summary>
        public readonly float[,] Heights;
        /// <summary>Bounds of the grid in degrees.</summary>
        public readonly double SouthLat, WestLon, NorthLat, EastLon;

        /// <summary>Allocates a zero grid over the box.</summary>
        public ElevationGrid(int size, double south, double west, double north, double east)
        {
            Size = size;
            Heights = new float[size, size];
            SouthLat = south;
            WestLon = west;
            NorthLat = north;
            EastLon = east;
        }

        /// <summary>Bilinear height at a point; points outside the box take the nearest edge.</summary>
        public float GetElevationAt(double lat, double lon)
        {
            // Fractional grid position. For Size 32, a latitude 40% of the way from south to north
            // gives fy = 0.4 × 31 = 12.4, so rows 12 and 13 are blended with weight 0.4 toward row
            // 13.
            double fy = Math.Clamp((lat - SouthLat) / (NorthLat - SouthLat) * (Size - 1), 0, Size - 1);
            double fx = Math.Clamp((lon - WestLon) / (EastLon - WestLon) * (Size - 1), 0, Size - 1);
            int r0 = (int)fy, c0 = (int)fx;
            // On the north or east edge fy or fx equals Size - 1, and r0 + 1 would index past the
            // array; Min keeps it on the last row or column, where the weight is 0 anyway.
            int r1 = Math.Min(r0 + 1, Size - 1), c1 = Math.Min(c0 + 1, Size - 1);
            float ty = (float)(fy - r0), tx = (float)(fx - c0);
            float south = Mathf.Lerp(Heights[r0, c0], Heights[r0, c1], tx);
            float north = Mathf.Lerp(Heights[r1, c0], Heights[r1, c1], tx);
            return Mathf.Lerp(south, north, ty);
        }

        /// <summary>Lowest grid sample.</summary>
        public float MinSampledHeight()
        {
            // Starts at MaxValue so that any sample is lower; a grid of size 0 returns MaxValue
            // itself.
            float min = float.MaxValue;
            foreach (float h in Heights)
                min = Math.Min(min, h);
            return min;
        }

        /// <summary>Highest grid sample.</summary>
        public float MaxSampledHeight()
        {
            float max = float.MinValue;
            foreach (float h in Heights)
                max = Math.Max(max, h);
            return max;
        }
    }

    /// <summary>Reason of the last failed fetch, null when it succeeded.</summary>
    public string LastError { get; private set; }

    /// <summary>Elevation grid of the box from the disk cache, the elevation service or Mapillary; grid null on failure.</summary>
    public async Task<(ElevationGrid grid, bool fromCache)> FetchElevationGrid(double south, double west, double north, double east)
    {
        // Building the path also creates the cache directory if it is missing.
        string cachePath = Path.Combine(GetElevationCacheDirectory(), GetCacheKey(south, west, north, east) + CACHE_EXT);
        try
        {
            if (File.Exists(cachePath))
            {
                // A file that DeserializeGrid rejects with null is not an error: control falls
                // through to the service, and the new result overwrites the file.
                ElevationGrid cached = MapillaryImageSampler.DeserializeGrid(File.ReadAllText(cachePath), south, west, north, east);
                if (cached != null)
                {
                    LastError = null;
                    return (cached, true);
                }
            }

            var (grid, error) = await FetchFromService(south, west, north, east);
            if (grid != null)
            {
                // Only service grids are written to disk.
                File.WriteAllText(cachePath, MapillaryImageSampler.SerializeGrid(grid));
                Debug.Log($"[ElevFetcher] DEM {south:F4},{west:F4} → {grid.MinSampledHeight():F1}..{grid.MaxSampledHeight():F1} m");
                LastError = null;
                return (grid, false);
            }

            // The sampler is looked up on the same GameObject; without one the result is a null
            // grid.
            Debug.LogWarning($"[ElevFetcher] Elevation service failed ({error}) — trying Mapillary altitudes");
            var sampler = GetComponent<MapillaryImageSampler>();
            grid = sampler != null ? await sampler.FetchElevationGridAsync(south, west, north, east) : null;
            // When the sampler also fails, the service's error text is kept, not anything from the
            // sampler.
            LastError = grid != null ? null : error;
            return (grid, false);
        }
        catch (Exception ex)
        {
            // Any exception from reading or writing the cache file or from the awaited fetches
            // ends here with a null grid and fromCache false.
            LastError = ex.Message;
            Debug.LogWarning($"[ElevFetcher] Elevation fetch failed: {ex.Message}");
            return (null, false);
        }
    }

    private static async Task<(ElevationGrid grid, string error)> FetchFromService(double south, double west, double north, double east)
    {
        var ci = CultureInfo.InvariantCulture;
        // Heights start at 0 and are filled batch by batch; the grid is returned only after every
        // batch succeeds.
        var grid = new ElevationGrid(GRID_SIZE, south, west, north, east);
        int total = GRID_SIZE * GRID_SIZE;

        for (int start = 0; start < total; start += MAX_LOCATIONS_PER_REQUEST)
        {
            // Points in this batch: 100, except the last, which takes the 24 left over from 1024.
            int count = Math.Min(MAX_LOCATIONS_PER_REQUEST, total - start);
            var locations = new StringBuilder();
            for (int i = start; i < start + count; i++)
            {
                // Point i is row i / 32 and column i % 32, with row 0 on the south edge; for
                // example, i = 33 gives row 1, column 1. Dividing by GRID_SIZE - 1 puts row 31
                // exactly on north and column 31 on east, so the samples span the whole box.
                int row = i / GRID_SIZE, col = i % GRID_SIZE;
                double lat = south + (north - south) * row / (GRID_SIZE - 1);
                double lon = west + (east - west) * col / (GRID_SIZE - 1);
                if (i > start) locations.Append('|');
                // Invariant culture keeps the decimal point a '.', whatever the device locale, and
                // '|' separates points in the locations parameter; coordinates go out with six
                // decimals.
                locations.Append(lat.ToString("F6", ci)).Append(',').Append(lon.ToString("F6", ci));
            }
            string url = GameSettings.ElevationApiUrl + "?locations=" + locations;

            (string json, long code) = await GetAsync(url);
            // Only a 429 reply is retried, up to three times with a 1.1 s pause before each; any
            // other failure leaves the loop at once.
            for (int attempt = 0; code == 429 && attempt < MAX_RATE_LIMIT_RETRIES; attempt++)
            {
                await Task.Delay(1100);   // the public service allows one request a second
                (json, code) = await GetAsync(url);
            }
            // GetCoroutine gives null text for every result that is not a success, so a 429 that
            // lasts through the retries, a timeout or any other HTTP error abandons the whole grid
            // with 'HTTP <code>'.
            if (json == null)
                return (null, $"HTTP {code}");

            // Elevations are pulled out by regex rather than a JSON parser and assigned in the
            // order they appear, so the results must come back in request order; a count that
            // differs rejects the batch instead of misplacing values.
            MatchCollection matches = Regex.Matches(json, @"""elevation""\s*:\s*(null|-?[0-9.eE+-]+)");
            if (matches.Count != count)
                return (null, $"expected {count} elevations, got {matches.Count}");

            for (int k = 0; k < count; k++)
            {
                // A value that is not a valid number also leaves h at 0.
                float.TryParse(matches[k].Groups[1].Value, NumberStyles.Float, ci, out float h);   // null (no data) → 0
                // start + k is the same flat index used to build the request, so each height lands
                // on the cell its coordinate came from.
                grid.Heights[(start + k) / GRID_SIZE, (start + k) % GRID_SIZE] = h;
            }
        }
        return (grid, null);
    }

    private static Task<(string json, long code)> GetAsync(string url)
    {
        // Bridges the coroutine to a Task: both branches of GetCoroutine set a result, and the
        // returned task completes when one of them does.
        var tcs = new TaskCompletionSource<(string, long)>();
        CoroutineRunner.Run(GetCoroutine(url, tcs));
        return tcs.Task;
    }

    private static IEnumerator GetCoroutine(string url, TaskCompletionSource<(string, long)> tcs)
    {
        using (var req = UnityWebRequest.Get(url))
        {
            req.SetRequestHeader("User-Agent", "OSMTA-RacingGame/1.0");
            // In seconds; a request that times out takes the failure branch below.
            req.timeout = 20;
            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
                tcs.SetResult((req.downloadHandler.text, req.responseCode));
            else
            {
                Debug.LogWarning($"[ElevFetcher] HTTP error ({req.responseCode}): {req.error}");
                // Failures complete the task with a result rather than an exception, so callers
                // test json for null instead of catching.
                tcs.SetResult((null, req.responseCode));
            }
        }
    }

    /// <summary>A flat grid at one height, used when no elevation source answers.</summary>
    public static ElevationGrid CreateUniformElevationGrid(int size, double south, double west, double north, double east, float metersAsl)
    {
        var grid = new ElevationGrid(size, south, west, north, east);
        for (int r = 0; r < size; r++)
            for (int c = 0; c < size; c++)
                grid.Heights[r, c] = metersAsl;
        return grid;
    }

    /// <summary>Deletes the cached DEM files; returns how many were deleted.</summary>
    public static int InvalidateDiskElevationCaches()
    {
        int removed = 0;
        // Only files with the DEM extension are removed, and other files in the directory stay.
        // The directory is created first if it is missing, so an empty cache gives 0.
        foreach (string file in Directory.GetFiles(GetElevationCacheDirectory(), "*" + CACHE_EXT))
        {
            File.Delete(file);
            removed++;
        }
        Debug.Log($"[ElevFetcher] Removed {removed} cached DEM file(s)");
        return removed;
    }

    /// <summary>Directory of the DEM disk cache (created when missing).</summary>
    public static string GetElevationCacheDirectory()
    {
        string dir = Path.Combine(Application.persistentDataPath, CACHE_DIR_NAME);
        // CreateDirectory does nothing when the directory already exists, so this can be called on
        // every fetch.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string GetCacheKey(double south, double west, double north, double east)
    {
        var ci = CultureInfo.InvariantCulture;
        // Five decimals is about a metre of latitude. Boxes whose corners agree after rounding
        // share one file, and the GRID_SIZE prefix keeps grids of other sizes apart.
        return $"dem{GRID_SIZE}_{south.ToString("F5", ci)}_{west.ToString("F5", ci)}_{north.ToString("F5", ci)}_{east.ToString("F5", ci)}";
    }
}
