/*
 * Builds a terrain elevation grid for a latitude/longitude box by requesting up to 200 images from
 * the Mapillary images endpoint. It takes each image's computed position and altitude and
 * interpolates those altitudes onto a 32×32 grid with inverse-distance weighting.
 * FetchElevationGridAsync runs the whole path in order: token check, disk cache lookup, an HTTP
 * fetch through a coroutine bridged to a Task, hand-rolled JSON scanning, interpolation, then a
 * cache write. Grids are cached as small JSON files under the persistent data path, keyed by the
 * box rounded to 0.005-degree steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Fetches Mapillary streetlevel imagery within a bounding box and uses
/// computed_altitude from each image to drive an IDW elevation grid.
/// Returns null when the sample is too sparse.
/// </summary>
public class MapillaryImageSampler : MonoBehaviour
{
    private static string ImagesEndpoint => GameSettings.MapillaryApiBaseUrl + "/images";
    private const string CACHE_DIR_NAME = "MapillaryElevCache";
    private const string CACHE_EXT      = ".melev.json";
    /// <summary>
    /// With fewer parsed images than this, FetchElevationGridAsync returns null without writing a
    /// cache file, so the same box is requested again on the next call.
    /// </summary>
    private const int    MIN_IMAGES_FOR_TRUST = 6;

    // How strongly nearby images dominate each grid cell (lower = smoother blend)
    private const float IDW_POWER = 2f;

    private static string CacheDir
    {
        get
        {
            string d = Path.Combine(Application.persistentDataPath, CACHE_DIR_NAME);
            if (!Directory.Exists(d)) Directory.CreateDirectory(d);
            return d;
        }
    }

    // -------------------------------------------------------------------------
    // Public entry point
    // -------------------------------------------------------------------------

    /// <summary>
    /// Tries to build an ElevationGrid for the bbox from Mapillary image altitudes.
    /// Returns null when the sample is sparse or the token is absent.
    /// </summary>
    public async Task<TerrainElevationFetcher.ElevationGrid> FetchElevationGridAsync(
        double south, double west, double north, double east)
    {
        string token = GameSettings.MapillaryAccessToken;
        if (string.IsNullOrEmpty(token)) return null;

        // Boxes whose edges round to the same 0.005-degree steps share one cache file, so a
        // slightly different nearby box can be served a grid computed for its neighbour's bounds.
        string cacheKey  = GetCacheKey(south, west, north, east);
        string cachePath = Path.Combine(CacheDir, cacheKey + CACHE_EXT);

        // Cache hit
        if (File.Exists(cachePath))
        {
            // A read exception or a null result from DeserializeGrid falls through to a fresh
            // network fetch instead of failing the call.
            try
            {
                var cached = DeserializeGrid(File.ReadAllText(cachePath), south, west, north, east);
                if (cached != null)
                {
                    Debug.Log($"[MapillarySampler] Cache hit: {cacheKey}");
                    return cached;
                }
            }
            catch (Exception ex) { Debug.LogWarning("[MapillarySampler] Cache read error: " + ex.Message); }
        }

        // Fetch images from Mapillary Graph API
        string url  = BuildUrl(south, west, north, east, token);
        string json = await FetchJsonAsync(url);
        if (json == null) return null;

        List<ImageAltitude> images = ParseImages(json);
        if (images.Count < MIN_IMAGES_FOR_TRUST)
        {
            Debug.Log($"[MapillarySampler] Only {images.Count} images in bbox — not enough for IDW, skipping.");
            return null;
        }

        Debug.Log($"[MapillarySampler] {images.Count} images → building IDW elevation grid for {cacheKey}");
        int gridSize = 32;
        var grid = new TerrainElevationFetcher.ElevationGrid(gridSize, south, west, north, east);

        for (int row = 0; row < gridSize; row++)
        {
            // Dividing by gridSize - 1 puts row 0 exactly on south and row 31 exactly on north;
            // row 16 sits at 16/31 ≈ 0.516 of the span. Columns run west to east the same way.
            double cellLat = south + (north - south) * ((double)row / (gridSize - 1));
            for (int col = 0; col < gridSize; col++)
            {
                double cellLon = west + (east - west) * ((double)col / (gridSize - 1));
                grid.Heights[row, col] = IDWElevation(cellLat, cellLon, images);
            }
        }

        // A failed write is only logged, and the computed grid is still returned.
        try { File.WriteAllText(cachePath, SerializeGrid(grid)); }
        catch (Exception ex) { Debug.LogWarning("[MapillarySampler] Cache write failed: " + ex.Message); }

        return grid;
    }

    // -------------------------------------------------------------------------
    // IDW
    // -------------------------------------------------------------------------

    private static float IDWElevation(double lat, double lon, List<ImageAltitude> images)
    {
        // Each image is weighted by 1/d² of its flat-earth distance. For example, altitudes of 100
        // m at 10 m and 200 m at 20 m give weights 0.01 and 0.0025, so the result is (1 + 0.5) /
        // 0.0125 = 120 m.
        double wSum = 0, zWSum = 0;
        foreach (var img in images)
        {
            // Approximate distance in metres using flat-earth for local areas
            double dLat = (lat - img.Lat);
            // Longitude differences shrink with cos(latitude), so both axes are in comparable
            // units before the conversion at 111,320 m per degree. At 60° latitude, one degree of
            // longitude counts as half a degree of latitude.
            double dLon = (lon - img.Lon) * Math.Cos(lat * Math.PI / 180.0);
            double distM = Math.Sqrt(dLat * dLat + dLon * dLon) * 111320.0;

            // Returning here avoids dividing by a near-zero distance. The first image within half
            // a metre wins outright, even if a later image is closer.
            if (distM < 0.5) return (float)img.Altitude; // exact hit

            double w = 1.0 / Math.Pow(distM, IDW_POWER);
            wSum  += w;
            zWSum += w * img.Altitude;
        }
        // wSum is zero only for an empty list, which the caller's minimum-count check rules out.
        return wSum > 0 ? (float)(zWSum / wSum) : 0f;
    }

    // -------------------------------------------------------------------------
    // HTTP
    // -------------------------------------------------------------------------

    private static string BuildUrl(double south, double west, double north, double east, string token)
    {
        var ci = CultureInfo.InvariantCulture;
        // The bbox value is ordered west, south, east, north. Invariant culture keeps the decimal
        // separator a point, so it cannot turn into a comma that would split the list in some
        // locales.
        return $"{ImagesEndpoint}?" +
               $"fields=id,computed_geometry,computed_altitude&" +
               $"bbox={west.ToString("F6", ci)},{south.ToString("F6", ci)},{east.ToString("F6", ci)},{north.ToString("F6", ci)}&" +
               $"limit=200&access_token={token}";
    }

    private static async Task<string> FetchJsonAsync(string url)
    {
        // The coroutine completes this source exactly once, with either the body text or null,
        // which lets async code await a Unity web request.
        var tcs = new TaskCompletionSource<string>();
        CoroutineRunner.Run(FetchCoroutine(url, tcs));
        return await tcs.Task;
    }

    private static IEnumerator FetchCoroutine(string url, TaskCompletionSource<string> tcs)
    {
        using (var req = UnityWebRequest.Get(url))
        {
            req.SetRequestHeader("User-Agent", "OSMTA-RacingGame/1.0");
            // The timeout is in seconds; a timed-out request takes the error branch and yields
            // null.
            req.timeout = 20;
            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
                tcs.SetResult(req.downloadHandler.text);
            else
            {
                Debug.LogWarning("[MapillarySampler] HTTP error: " + req.error);
                tcs.SetResult(null);
            }
        }
    }

    // -------------------------------------------------------------------------
    // JSON parsing  — extract computed_geometry.coordinates + computed_altitude
    // -------------------------------------------------------------------------

    private readonly struct ImageAltitude
    {
        public readonly double Lat, Lon, Altitude;
        public ImageAltitude(double lat, double lon, double altitude)
            { Lat = lat; Lon = lon; Altitude = altitude; }
    }

    /// <summary>
    /// Scans the raw text instead of deserializing it. Each coordinates array after the data key is
    /// read as [longitude, latitude] and paired with the first computed_altitude found within 300
    /// characters after it. Images with no parsable altitude in that window, or with an altitude
    /// outside -500 to 9000, are dropped.
    /// </summary>
    private static List<ImageAltitude> ParseImages(string json)
    {
        var result = new List<ImageAltitude>();

        // The Graph API returns {"data":[{"id":"...","computed_geometry":{...},"computed_altitude":N}]}
        // We need coordinates from computed_geometry.coordinates = [lon, lat]
        // and computed_altitude as a separate top-level field on the same node.
        int dataStart = json.IndexOf("\"data\"", StringComparison.Ordinal);
        if (dataStart < 0) return result;

        // Walk through the coordinate arrays one after another
        int pos = dataStart;
        while (true)
        {
            // Find the next "coordinates" key
            int geomIdx = json.IndexOf("\"coordinates\"", pos, StringComparison.Ordinal);
            if (geomIdx < 0) break;

            // Extract [lon, lat] array
            int arrOpen  = json.IndexOf('[', geomIdx);
            int arrClose = json.IndexOf(']', arrOpen + 1);
            if (arrOpen < 0 || arrClose < 0) break;

            string[] coords = json.Substring(arrOpen + 1, arrClose - arrOpen - 1).Split(',');
            double lng = 0, lat = 0;
            if (coords.Length >= 2
                && double.TryParse(coords[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lng)
                && double.TryParse(coords[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lat))
            {
                // Find computed_altitude within 300 chars after the geometry block
                int altKeyIdx = json.IndexOf("\"computed_altitude\"", arrClose,
                    Math.Min(300, json.Length - arrClose), StringComparison.Ordinal);
                if (altKeyIdx >= 0)
                {
                    // The value runs from just after the colon to the next comma, closing brace or
                    // newline, so "computed_altitude":42.5} yields 42.5.
                    int colonIdx = json.IndexOf(':', altKeyIdx) + 1;
                    int endIdx   = json.IndexOfAny(new char[] { ',', '}', '\n' }, colonIdx);
                    if (endIdx > colonIdx)
                    {
                        if (double.TryParse(json.Substring(colonIdx, endIdx - colonIdx).Trim(),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out double alt))
                        {
                            // Sanity: altitude should be physically plausible
                            if (alt > -500 && alt < 9000)
                                result.Add(new ImageAltitude(lat, lng, alt));
                        }
                    }
                }
            }

            // Advancing past the closing bracket visits each coordinates key once and keeps the
            // scan moving forward.
            pos = arrClose + 1;
        }

        return result;
    }

    // -------------------------------------------------------------------------
    // Cache
    // -------------------------------------------------------------------------

    private static string GetCacheKey(double south, double west, double north, double east)
    {
        // Dividing by 0.005 and rounding snaps each edge to a 0.005-degree step; a south edge of
        // 47.6012 becomes 9520.
        long rs = (long)Math.Round(south / 0.005), rw = (long)Math.Round(west / 0.005),
             rn = (long)Math.Round(north / 0.005), re = (long)Math.Round(east  / 0.005);
        return $"mapelev_{rs}_{rw}_{rn}_{re}";
    }

    internal static string SerializeGrid(TerrainElevationFetcher.ElevationGrid g)
    {
        var sb = new StringBuilder();
        // Heights are written row by row as one flat array with two decimals. For example, size 2
        // gives {"size":2,"heights":[h00,h01,h10,h11]}, and DeserializeGrid reads them back in the
        // same order.
        sb.Append("{\"size\":").Append(g.Size).Append(",\"heights\":[");
        for (int r = 0; r < g.Size; r++)
            for (int c = 0; c < g.Size; c++)
            {
                if (r > 0 || c > 0) sb.Append(',');
                sb.Append(g.Heights[r, c].ToString("F2", CultureInfo.InvariantCulture));
            }
        sb.Append("]}");
        return sb.ToString();
    }

    internal static TerrainElevationFetcher.ElevationGrid DeserializeGrid(
        string json, double south, double west, double north, double east)
    {
        var sizeM = System.Text.RegularExpressions.Regex.Match(json, @"""size""\s*:\s*(\d+)");
        if (!sizeM.Success) return null;
        // The box is not stored in the file, so the caller's bounds are applied to whatever
        // heights the file holds.
        int size = int.Parse(sizeM.Groups[1].Value);
        var grid = new TerrainElevationFetcher.ElevationGrid(size, south, west, north, east);

        int arrS = json.IndexOf('['), arrE = json.LastIndexOf(']');
        if (arrS < 0 || arrE < 0) return null;

        string[] parts = json.Substring(arrS + 1, arrE - arrS - 1).Split(',');
        int idx = 0;
        // If the file holds fewer than size² values, the remaining cells keep whatever the grid
        // constructor set. An unparsable entry is skipped but still uses up its cell position.
        for (int r = 0; r < size && idx < parts.Length; r++)
            for (int c = 0; c < size && idx < parts.Length; c++, idx++)
                if (float.TryParse(parts[idx].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    grid.Heights[r, c] = v;

        return grid;
    }
}
