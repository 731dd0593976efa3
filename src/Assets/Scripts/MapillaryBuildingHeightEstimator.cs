using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Estimates building heights from Mapillary street-level photos.
///
/// How it works (single-view approximation):
///   1. Find the nearest Mapillary photo to the building centroid (within ~50 m).
///   2. Detect the roofline row in the photo's thumbnail.
///   3. Convert the roofline position into an angle above the horizon.
///   4. Derive the height above the camera from trigonometry:
///        Δh = d * tan(θ)  where d = horizontal distance, θ = angle above horizon.
///   5. Add the camera mount height and clamp to [2.5 m, 80 m].
/// </summary>
public class MapillaryBuildingHeightEstimator : MonoBehaviour
{
    // ── Config ───────────────────────────────────────────────────────────────
    static string ImagesEndpoint => GameSettings.MapillaryApiBaseUrl + "/images";
    const string CACHE_DIR_NAME = "BuildingHeightCache";
    const string CACHE_EXT      = ".bheight.json";

    /// <summary>Approximate mount height of a street-level camera above ground.</summary>
    const float ASSUMED_CAM_MOUNT_HEIGHT = 1.5f;

    /// <summary>Vertical FOV of the photo in degrees (approx for 4:3 sensor).</summary>
    const float ASSUMED_VERT_FOV_DEG = 58f;

    /// <summary>
    /// Detection threshold for horizontal edge strength in roofline detection.
    /// Targets confident architectural edges: rooflines, windows, door frames.
    /// </summary>
    const float EDGE_THRESHOLD = 28f;

    /// <summary>Minimum plausible building height (above assumed camera level).</summary>
    const float MIN_BUILDING_HEIGHT = 2.5f;

    /// <summary>Maximum plausible building height (above assumed camera level).</summary>
    const float MAX_BUILDING_HEIGHT = 80f;

    // ── Cache ────────────────────────────────────────────────────────────────

    static string CacheDir
    {
        get
        {
            string d = Path.Combine(GameSettings.CacheMapAssetsRoot, CACHE_DIR_NAME);
            // Creates the folder on first use, so callers can write into it directly.
            if (!Directory.Exists(d)) Directory.CreateDirectory(d);
            return d;
        }
    }

    readonly Dictionary<long, float> _memCache = new();

    public float GetCachedHeight(long osmId)
    {
        if (_memCache.TryGetValue(osmId, out float h)) return h;

        string path = Path.Combine(CacheDir,
            osmId + CACHE_EXT);
        if (!File.Exists(path)) return -1f;

        try
        {
            string json = File.ReadAllText(path);
            // Only unsigned digits and dots match. A missing or malformed value leaves the result
            // uncached (-1).
            var m = Regex.Match(json, @"""height""\s*:\s*([0-9.]+)");
            if (m.Success && float.TryParse(m.Groups[1].Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                _memCache[osmId] = v;
                return v;
            }
        }
        catch { }
        // Read or parse failures also land here and count as not cached.
        return -1f;
    }

    // ── Public API ───────────────────────────────────────────────────────────

    /// <summary>
    /// Fetches a height estimate for a single building from the nearest
    /// Mapillary photo. Designed to be called once per building at download time.
    /// Stores the result in the memory and disk caches.
    ///
    /// Parameters:
    ///   osmId      — OSM way id
    ///   buildingLat / buildingLon — centroid of building footprint
    /// </summary>
    public async Task FetchHeightAsync(long osmId,
        double buildingLat, double buildingLon)
    {
        // Stored heights are clamped to at least 2.5 m, so any positive value means a cached
        // result and the -1 "not cached" result falls through.
        if (GetCachedHeight(osmId) > 0f) return;

        string token = GameSettings.MapillaryAccessToken;
        // With no token configured, nothing is fetched and nothing is cached, so a later call
        // retries.
        if (string.IsNullOrEmpty(token)) return;

        // Find nearest Mapillary image within ~50 m
        var img = await FindNearestImageAsync(buildingLat, buildingLon, token);
        if (img == null) return;

        // Download the image thumbnail
        var tex = await DownloadTextureAsync(img.ThumbUrl);
        if (tex == null) return;

        // Compute roofline fraction in the image (0=top, 1=bottom)
        float roofFrac = DetectRooflineFraction(tex);
        // The texture is released before the result is checked, so it is freed on both the success
        // and the -1 path.
        UnityEngine.Object.Destroy(tex);
        if (roofFrac < 0f) return;

        // Estimate distance from building to photographer
        double dist = HaversineMetres(buildingLat, buildingLon, img.Lat, img.Lon);

        // Intersection distance check: if the photographer is very close (<2 m)
        // precision degrades; if very far (>200 m) angles become too small.
        if (dist < 2.0 || dist > 200.0) return;

        // Map the roofline's offset from the image centre onto the vertical FOV
        float vFovRad = ASSUMED_VERT_FOV_DEG * Mathf.Deg2Rad;
        // Row fraction 0.5 is the horizon. For example, roofFrac 0.3 gives (0.5 - 0.3) * 58° =
        // 11.6°; rows below the centre give negative angles.
        float angleAboveHorizon = (0.5f - roofFrac) * vFovRad;

        // Vertical offset from camera height to roofline
        float offset = (float)(dist * System.Math.Tan(angleAboveHorizon));
        // Continuing the example, at 20 m: 20 * tan(11.6°) ≈ 4.1 m, plus 1.5 m mount = 5.6 m. A
        // roofline at or below the horizon clamps up to 2.5 m.
        float estimatedHeight = Mathf.Clamp(
            ASSUMED_CAM_MOUNT_HEIGHT + offset,
            MIN_BUILDING_HEIGHT, MAX_BUILDING_HEIGHT);

        Debug.Log($"[HeightEst] Building {osmId}: roofFrac={roofFrac:F2} " +
                  $"dist={dist:F0}m angle={angleAboveHorizon*Mathf.Rad2Deg:F1}° " +
                  $"→ {estimatedHeight:F1}m");

        // The memory cache is set before the disk write, so the estimate survives for this session
        // even if the write fails.
        _memCache[osmId] = estimatedHeight;

        // Write to disk cache
        try
        {
            // Invariant culture keeps '.' as the decimal separator, which the regex in
            // GetCachedHeight expects.
            string json = $"{{\"osmId\":{osmId}," +
                $"\"height\":{estimatedHeight.ToString("F2", CultureInfo.InvariantCulture)}}}";
            File.WriteAllText(Path.Combine(CacheDir,
                osmId + CACHE_EXT), json);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[HeightEst] Cache write failed for {osmId}: {e.Message}");
        }
    }

    // ── Roofline detection ───────────────────────────────────────────────────

    /// <summary>
    /// Finds the most confident horizontal architectural edge in the image —
    /// the rooflines, window lines, door frames, and storefront boundaries that
    /// consistently appear in street-level urban photography.
    ///
    /// Scans the 10–70% vertical band and the centre 60% horizontal strip.
    /// For each column the topmost pixel whose vertical gradient exceeds
    /// EDGE_THRESHOLD is taken; the median y of those is the typical
    /// roofline position.
    ///
    /// Returns fraction from top: 0 = top row, 1 = bottom row.
    /// Returns -1 if no confident horizontal edge is found.
    /// </summary>
    static float DetectRooflineFraction(Texture2D tex)
    {
        int w = tex.width;
        int h = tex.height;
        var pix = tex.GetPixels32();

        // Convert to greyscale luminance
        float[] lum = new float[w * h];
        for (int i = 0; i < pix.Length; i++)
        {
            var c = pix[i];
            // Weighted sum of 0–255 channels, so luminance also spans 0–255 and EDGE_THRESHOLD is
            // on that scale.
            lum[i] = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
        }

        // Vertical gradient: how sharply luminance changes between adjacent rows.
        // Measures horizontal edges — rooflines, window sills, door frames,
        // storefronts — the architectural lines that matter for facade projection.
        float[] vrtGrad = new float[w * h];
        // The first and last rows have no neighbour on one side and keep a gradient of 0, so they
        // never count as edges.
        for (int y = 1; y < h - 1; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float above = lum[(y - 1) * w + x];
                float below = lum[(y + 1) * w + x];
                vrtGrad[y * w + x] = Math.Abs(below - above);
            }
        }

        // Rooflines live in the 10–70% band vertically and centre 60%
        // horizontally, where buildings reliably appear.
        int xMin = w / 5;
        int xMax = w * 4 / 5;
        int yMin = h / 10;
        int yMax = h * 7 / 10;

        // For each column in the centre strip, record the highest row
        // (lowest y) with a strong horizontal edge. y counts from the top;
        // the pixel rows start at the bottom.
        var candidateRows = new List<int>();

        for (int x = xMin; x < xMax; x++)
        {
            for (int y = yMin; y < yMax; y++)
            {
                // y counts from the top, but GetPixels32 row 0 is the bottom. With h = 256, y = 25
                // reads row 230.
                if (vrtGrad[(h - 1 - y) * w + x] > EDGE_THRESHOLD)
                {
                    candidateRows.Add(y);
                    break; // Take the highest strong edge per column
                }
            }
        }

        // At least a quarter of the scanned columns must show an edge. For w = 256, columns
        // 51..203 (153) need 38 hits.
        if (candidateRows.Count < (xMax - xMin) / 4)
            return -1f; // Not enough evidence

        candidateRows.Sort();
        // For an even count this takes the upper of the two middle values.
        int bestRow = candidateRows[candidateRows.Count / 2]; // median = typical roofline

        // Divided by the full height, so the result lies in [0.1, 0.7).
        return (float)bestRow / h;
    }

    // ── Mapillary API ────────────────────────────────────────────────────────

    class ImageMeta
    {
        public string ThumbUrl;
        public double Lat;
        public double Lon;
        public double Altitude;
        public float  CompassAngle;
    }

    static async Task<ImageMeta> FindNearestImageAsync(
        double buildingLat, double buildingLon, string token)
    {
        var inv = CultureInfo.InvariantCulture;
        // 0.00045° of latitude ≈ 50 m. The longitude half-width covers less ground away from the
        // equator.
        const double searchRadius = 0.00045; // ~50 m

        double minLon = buildingLon - searchRadius;
        double minLat = buildingLat - searchRadius;
        double maxLon = buildingLon + searchRadius;
        double maxLat = buildingLat + searchRadius;

        string query =
            $"{ImagesEndpoint}?fields=id,thumb_256_url,computed_geometry,computed_altitude,computed_compass_angle" +
            $"&bbox={minLon.ToString("F6", inv)},{minLat.ToString("F6", inv)}," +
            $"{maxLon.ToString("F6", inv)},{maxLat.ToString("F6", inv)}" +
            $"&limit=15" +
            $"&access_token={token}";

        string raw = await FetchJsonAsync(query);
        if (raw == null) return null;

        var imgs = ParseImageMetas(raw);
        if (imgs.Count == 0) return null;

        // Return the closest image to the building
        ImageMeta best = null;
        double bestDist = double.MaxValue;

        foreach (var i in imgs)
        {
            double d = HaversineMetres(buildingLat, buildingLon, i.Lat, i.Lon);
            // Images within 2 m are skipped, matching the 2 m lower bound in FetchHeightAsync. If
            // every image is that close, null is returned.
            if (d < bestDist && d >= 2.0)
            { best = i; bestDist = d; }
        }

        return best;
    }

    static List<ImageMeta> ParseImageMetas(string json)
    {
        var list = new List<ImageMeta>();
        var inv = CultureInfo.InvariantCulture;

        // Find the data array
        int idx = json.IndexOf("\"data\"", StringComparison.Ordinal);
        if (idx < 0) return list;

        int pos = idx;
        // Parse each image object
        while (true)
        {
            // thumb_256_url
            int ti = json.IndexOf("\"thumb_256_url\"", pos, StringComparison.Ordinal);
            if (ti < 0) break;
            // Skips past the 15-character quoted key. The next quote opens the value. IndexOf's -1
            // becomes 0 here, hence the <= 0 check.
            int tvs = json.IndexOf('"', ti + 16) + 1;
            int tve = json.IndexOf('"', tvs);
            if (tvs <= 0 || tve <= 0) break;
            string thumb = json.Substring(tvs, tve - tvs);

            // computed_geometry.coordinates  [lng, lat]
            int ci = json.IndexOf("\"coordinates\"", tve, StringComparison.Ordinal);
            if (ci < 0) break;
            // The GeoJSON order is [lon, lat], so coords[0] is longitude.
            int cs = json.IndexOf('[', ci), ce = json.IndexOf(']', cs + 1);
            if (cs < 0 || ce < 0) break;

            string[] coords = json.Substring(cs + 1, ce - cs - 1).Split(',');
            if (coords.Length < 2) { pos = ce + 1; continue; }
            if (!double.TryParse(coords[0].Trim(), NumberStyles.Float, inv, out double lon) ||
                !double.TryParse(coords[1].Trim(), NumberStyles.Float, inv, out double lat))
            { pos = ce + 1; continue; }

            // computed_altitude
            int ai = json.IndexOf("\"computed_altitude\"", ce,
                Math.Min(400, json.Length - ce), StringComparison.Ordinal);
            double alt = 0;
            // The key was searched for only in the 400 characters after the coordinates. If it is
            // absent or unparsable, alt stays 0.
            if (ai >= 0)
            {
                int av = json.IndexOf(':', ai) + 1;
                int ae = json.IndexOfAny(new[] { ',', '}' }, av);
                double.TryParse(json.Substring(av, ae - av).Trim(),
                    NumberStyles.Float, inv, out alt);
            }

            list.Add(new ImageMeta { ThumbUrl = thumb, Lat = lat, Lon = lon, Altitude = alt });
            pos = ce + 1;
        }

        return list;
    }

    static async Task<string> FetchJsonAsync(string url)
    {
        var tcs = new TaskCompletionSource<string>();
        CoroutineRunner.Run(JsonCoroutine(url, tcs));
        return await tcs.Task;
    }

    static IEnumerator JsonCoroutine(string url, TaskCompletionSource<string> tcs)
    {
        using var req = UnityWebRequest.Get(url);
        req.SetRequestHeader("User-Agent", "OSMTA-RacingGame/1.0");
        req.timeout = 15;
        yield return req.SendWebRequest();
        // Failures resolve to null rather than faulting the task, so callers only need a null
        // check.
        tcs.SetResult(req.result == UnityWebRequest.Result.Success
            ? req.downloadHandler.text : null);
    }

    // ── Texture download (async) ─────────────────────────────────────────────

    static async Task<Texture2D> DownloadTextureAsync(string url)
    {
        var tcs = new TaskCompletionSource<Texture2D>();
        CoroutineRunner.Run(TextureCoroutine(url, tcs));
        return await tcs.Task;
    }

    static IEnumerator TextureCoroutine(string url,
        TaskCompletionSource<Texture2D> tcs)
    {
        using var req = UnityWebRequestTexture.GetTexture(url);
        req.timeout = 15;
        yield return req.SendWebRequest();

        if (req.result == UnityWebRequest.Result.Success)
        {
            Texture2D tex = DownloadHandlerTexture.GetContent(req);
            tex.filterMode = FilterMode.Point;
            tcs.SetResult(tex);
        }
        else tcs.SetResult(null);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    static double HaversineMetres(double lat1, double lon1, double lat2, double lon2)
    {
        const double R   = 6371000.0;
        const double RAD = Math.PI / 180.0;
        double dLat = (lat2 - lat1) * RAD;
        double dLon = (lon2 - lon1) * RAD;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(lat1 * RAD) * Math.Cos(lat2 * RAD) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // R is the mean Earth radius in metres, so the result is a great-circle distance in
        // metres.
        return R * 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
}
