/*
 * Fetches satellite imagery in the Web Mercator tile grid, caches it as PNG files and hands back
 * Unity textures for the ground. FetchTile returns one whole zoom-18 tile. FetchTerrainTile builds
 * a crop for a square lat/lon box: it gets each zoom-19 tile through FetchSourceTile, stitches
 * them, trims to the exact bounds and caches the crop; the retry and quick variants wrap it. Each
 * download tries the MapTiler URL when an API key is set, then a custom template, then the Esri
 * URL, via DownloadTile and BuildTileUrl. Every result passes through MaybePixelate, and all
 * fetchers are coroutines that report through callbacks.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Async MapTiler / custom / ESRI satellite tile fetcher for the terrain ground texture.
/// Exposes LastError with the reason of the most recent failed FetchTile.
/// </summary>
public class SatelliteTileLoader : MonoBehaviour
{
    /// <summary>
    /// Read from GameSettings on every access, so a changed setting applies to the next download
    /// without reloading this component.
    /// </summary>
    private static string MAPTILER_SATELLITE_URL => GameSettings.MapTilerSatelliteUrl;
    private static string ESRI_IMAGERY_URL => GameSettings.EsriImageryUrl;

    /// <summary>
    /// Zoom for the single-tile path; the terrain path uses zoom 19, where each tile covers half
    /// the ground width and half the ground height of a zoom-18 tile.
    /// </summary>
    private const int TILE_ZOOM = 18;
    private const int TERRAIN_TILE_ZOOM = 19;

    void Start()
    {
        // Remove terrain cache files written in older cache formats.
        try {
            // Touching CacheDir also creates the folder, so GetFiles below does not fail on first
            // run; any other exception is swallowed so cleanup can never stop Start.
            string dir = CacheDir;
            foreach (string f in Directory.GetFiles(dir, "terrain_*.png")) File.Delete(f);
            foreach (string f in Directory.GetFiles(dir, "terrain_src_*.png")) File.Delete(f);
            foreach (string f in Directory.GetFiles(dir, "terr2_*.png")) File.Delete(f);
            foreach (string f in Directory.GetFiles(dir, "terr3_*.png")) File.Delete(f);
            foreach (string f in Directory.GetFiles(dir, "terr4_*.png")) File.Delete(f);
        } catch {}
    }

    /// <summary>Last error message from a failed FetchTile.</summary>
    public string LastError { get; private set; }

    /// <summary>
    /// Recomputed and checked on every access, so a folder deleted while running is recreated
    /// before the next read or write.
    /// </summary>
    static string CacheDir {
        get {
            string dir = Path.Combine(GameSettings.CacheMapAssetsRoot, "SatelliteCache");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// The callback's bool is true only when the texture came from the disk cache; on failure it
    /// gets (null, false) and LastError holds the reason.
    /// </summary>
    public IEnumerator FetchTile(double lat, double lon, Action<Texture2D, bool> onComplete)
    {
        // Clear last error at start of every fetch attempt
        LastError = null;
        if (!GameSettings.UseTerrainSatelliteTextures) {
            Debug.LogWarning("[SatLoader] UseTerrainSatelliteTextures=false — skipping terrain satellite fetch. Ground will use generated/fallback shading.");
            onComplete?.Invoke(null, false);
            yield break;
        }
        int zoom = TILE_ZOOM;
        // Standard slippy-map indices: at zoom 18 there are 262144 columns, so longitude 0 maps to
        // column 131072, and latitude 0 maps to row 131072.
        int tileX = LonToTileX(lon, zoom);
        int tileY = LatToTileY(lat, zoom);
        // The key depends only on zoom and tile indices, so any lat/lon inside the same tile
        // shares one cached file.
        string cacheKey = $"sat_v2_{zoom}_{tileX}_{tileY}";
        string cachePath = Path.Combine(CacheDir, cacheKey + ".png");

        if (File.Exists(cachePath))
        {
            byte[] cached = null;
            try { cached = File.ReadAllBytes(cachePath); }
            catch (Exception ex) { Debug.LogWarning("[SatLoader] Cache read failed: " + ex.Message); }
            // Files of 100 bytes or less are treated as unusable and fall through to a fresh
            // download, which then overwrites them.
            if (cached != null && cached.Length > 100)
            {
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (tex.LoadImage(cached))
                {
                    if (GameSettings.VerboseRuntimeLogs) Debug.Log("[SatLoader] Cache hit: " + cacheKey);
                    onComplete?.Invoke(MaybePixelate(tex), true); yield break;
                }
                UnityEngine.Object.Destroy(tex);
            }
        }

        Texture2D result   = null;
        string customTemplate = GameSettings.SatelliteTileServer;
        bool hasCustomTemplate = !string.IsNullOrWhiteSpace(customTemplate);
        // A custom template pointing at the same hosts as the first or last attempt is skipped, so
        // that server is not asked twice for one tile.
        bool customIsMapTiler = hasCustomTemplate && customTemplate.IndexOf("maptiler", StringComparison.OrdinalIgnoreCase) >= 0;
        bool customIsEsri = hasCustomTemplate && customTemplate.IndexOf("arcgisonline.com", StringComparison.OrdinalIgnoreCase) >= 0;

        // Sources run strictly in order and each later one runs only while result is still null,
        // so the first successful image wins.
        if (!string.IsNullOrEmpty(GameSettings.MapTilerApiKey))
        {
            yield return StartCoroutine(DownloadTile(
                BuildTileUrl(MAPTILER_SATELLITE_URL, zoom, tileX, tileY),
                tex => result = tex));
        }
        if (result == null && hasCustomTemplate && !customIsMapTiler && !customIsEsri)
        {
            yield return StartCoroutine(DownloadTile(
                BuildTileUrl(customTemplate, zoom, tileX, tileY),
                tex => result = tex));
        }
        if (result == null)
        {
            yield return StartCoroutine(DownloadTile(
                BuildTileUrl(ESRI_IMAGERY_URL, zoom, tileX, tileY),
                tex => result = tex));
        }

        if (result == null)
        {
            LastError = $"All satellite tile sources failed for {cacheKey}.";
            Debug.LogWarning("[SatLoader] " + LastError);
            onComplete?.Invoke(null, false); yield break;
        }

        try
        {
            // The tile is re-encoded as PNG regardless of the downloaded format, matching the .png
            // cache name; a failed write only logs and the texture is still delivered.
            byte[] png = result.EncodeToPNG();
            File.WriteAllBytes(cachePath, png);
            if (GameSettings.VerboseRuntimeLogs) Debug.Log("[SatLoader] Cached satellite tile: " + cacheKey);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[SatLoader] Cache write failed: " + ex.Message);
        }

        // The cache stores the unpixelated image, so changing pixel-art settings later still
        // starts from full detail.
        onComplete?.Invoke(MaybePixelate(result), false);
    }

    /// <summary>
    /// Non-downloading lookup for a local terrain texture: if the crop is already cached
    /// on disk it is loaded; otherwise onComplete is called with null and nothing is downloaded.
    /// </summary>
    public IEnumerator FetchTerrainTileQuick(double centreLat, double centreLon, double tileSizeDeg, Action<Texture2D> onComplete)
    {
        // This key must match the one FetchTerrainTile builds with its default zoom, or the quick
        // path would never find a cached crop.
        string cropKey = $"terr5_{TERRAIN_TILE_ZOOM}_{centreLat:F5}_{centreLon:F5}_{tileSizeDeg:F5}";
        string cropPath = Path.Combine(CacheDir, cropKey + ".png");
        if (File.Exists(cropPath)) {
            // Yielding the nested enumerator runs FetchTerrainTile inside this coroutine, so
            // onComplete is called by it rather than here.
            yield return FetchTerrainTile(centreLat, centreLon, tileSizeDeg, onComplete);
            yield break;
        }
        onComplete?.Invoke(null);
    }

    public IEnumerator FetchTerrainTile(double centreLat, double centreLon, double tileSizeDeg, Action<Texture2D> onComplete, int zoom = -1)
    {
        if (!GameSettings.UseTerrainSatelliteTextures) { onComplete?.Invoke(null); yield break; }
        if (zoom < 0) zoom = TERRAIN_TILE_ZOOM;
        // The box is square in degrees: for tileSizeDeg 0.002 it spans ±0.001 around the centre on
        // both axes.
        double gameSouth = centreLat - tileSizeDeg * 0.5;
        double gameNorth = centreLat + tileSizeDeg * 0.5;
        double gameWest  = centreLon - tileSizeDeg * 0.5;
        double gameEast  = centreLon + tileSizeDeg * 0.5;

        // Centre and size are rounded to five decimals in the key, so positions differing by less
        // than that share a crop file.
        string cropKey  = $"terr5_{zoom}_{centreLat:F5}_{centreLon:F5}_{tileSizeDeg:F5}";
        string cropPath = Path.Combine(CacheDir, cropKey + ".png");

        // Full local crop on disk → single read + decode + return.
        if (File.Exists(cropPath)) {
            byte[] diskCrop = null;
            try { diskCrop = File.ReadAllBytes(cropPath); } catch { }
            if (diskCrop != null && diskCrop.Length > 100) {
                var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (tex.LoadImage(diskCrop)) {
                    onComplete?.Invoke(MaybePixelate(tex));
                    yield break;
                } else { Destroy(tex); }
            }
        }

        // Tile range the crop needs at the chosen zoom (slightly wider than tileSizeDeg,
        // because tiles are fixed images in a fixed grid, never aligned to an arbitrary
        // centre point).
        int minTX = LonToTileX(gameWest,  zoom);
        // Nudging the east edge inward keeps an edge lying exactly on a tile boundary from pulling
        // in the column to its right; the north edge is nudged further north before flooring. Tile
        // rows grow southward, so the north edge gives the minimum row.
        int maxTX = LonToTileX(gameEast - 1e-9, zoom);
        int minTY = LatToTileY(gameNorth + 1e-9, zoom);
        int maxTY = LatToTileY(gameSouth, zoom);
        // Count of tiles per axis; a box inside one tile gives 1×1, one straddling a column
        // boundary gives 2×1.
        int numX  = maxTX - minTX + 1;
        int numY  = maxTY - minTY + 1;

        // Download every source tile the crop needs, one after another. Each one falls back
        // across the remote servers in turn (MapTiler → custom → Esri) until one returns an image.
        var tiles = new Texture2D[numY, numX];
        // Tiles are fetched one at a time, so a 2×2 box makes up to four sequential fetches, each
        // possibly trying three servers.
        for (int ty = 0; ty < numY; ty++) {
            for (int tx = 0; tx < numX; tx++) {
                Texture2D fetched = null;
                yield return StartCoroutine(FetchSourceTile(minTX + tx, minTY + ty, zoom, t => fetched = t));
                tiles[ty, tx] = fetched;
            }
        }

        // A failed source tile would leave a blank patch in the crop, cached for good: no crop, so the caller retries.
        foreach (Texture2D t in tiles) {
            // On the first missing tile every fetched texture is destroyed before reporting null,
            // so a partial crop is never stitched or cached.
            if (t != null) continue;
            foreach (Texture2D f in tiles) if (f != null) Destroy(f);
            onComplete?.Invoke(null);
            yield break;
        }

        // Stitch into one large pixel grid, northmost row first.
        int tileW = 256, tileH = 256; // replaced by the first tile's size
        // After the null check every tile exists, so this takes tiles[0,0]'s size; each tile is
        // then copied as tileW×tileH, so all are expected to share that size.
        for (int ty = 0; ty < numY && tileW == 256; ty++)
            for (int tx = 0; tx < numX; tx++)
                if (tiles[ty, tx] != null) { tileW = tiles[ty, tx].width; tileH = tiles[ty, tx].height; break; }
        int stitchW = numX * tileW;
        int stitchH = numY * tileH;
        // stitched is laid out top-down: row 0 is the northern edge, matching tile rows that grow
        // southward.
        Color[] stitched = new Color[stitchW * stitchH];
        for (int ty = 0; ty < numY; ty++) {
            for (int tx = 0; tx < numX; tx++) {
                if (tiles[ty, tx] == null) continue;
                Color[] src = tiles[ty, tx].GetPixels();
                int dstX = tx * tileW;
                // Unity's GetPixels returns rows bottom-up, so source row 0 is written to the last
                // row of this tile's block, flipping each tile into the top-down layout.
                int dstYBaseBottom = ty * tileH;
                for (int row = 0; row < tileH; row++) {
                    int dstIdx = (dstYBaseBottom + (tileH - 1 - row)) * stitchW + dstX;
                    int srcIdx = row * tileW;
                    for (int col = 0; col < tileW; col++)
                        stitched[dstIdx + col] = src[srcIdx + col];
                }
                // Each source tile is destroyed right after its pixels are copied; only the final
                // crop survives.
                UnityEngine.Object.Destroy(tiles[ty, tx]);
            }
        }

        // Crop to the exact requested lat/lon bounds.
        double cropTfL = LonToTileFrac(gameWest,  zoom);
        double cropTfE = LonToTileFrac(gameEast,  zoom);
        double cropTfT = LatToTileFrac(gameNorth, zoom);
        double cropTfB = LatToTileFrac(gameSouth, zoom);
        int cropPxX0 = Mathf.Clamp((int)((cropTfL - minTX) * tileW), 0, stitchW - 1);
        // The far edges round up with Ceiling and are clamped to at least one pixel past the near
        // edge, so the crop is never empty and never exceeds the stitched image.
        int cropPxX1 = Mathf.Clamp((int)Math.Ceiling((cropTfE - minTX) * tileW), cropPxX0 + 1, stitchW);
        int cropPxY0 = Mathf.Clamp((int)((cropTfT - minTY) * tileH), 0, stitchH - 1);
        int cropPxY1 = Mathf.Clamp((int)Math.Ceiling((cropTfB - minTY) * tileH), cropPxY0 + 1, stitchH);

        int cropW = cropPxX1 - cropPxX0, cropH = cropPxY1 - cropPxY0;
        Color[] cropped = new Color[cropW * cropH];
        for (int row = 0; row < cropH; row++) {
            // Reading stitched rows from the bottom of the crop upward turns the top-down grid
            // back into the bottom-up order SetPixels expects.
            int srcYBase = (cropPxY1 - 1 - row) * stitchW + cropPxX0;
            int dstIdx   = row * cropW;
            for (int col = 0; col < cropW; col++)
                cropped[dstIdx + col] = stitched[srcYBase + col];
        }
        // The crop's pixel size follows from zoom and latitude rather than a fixed resolution.
        var result = new Texture2D(cropW, cropH, TextureFormat.RGB24, false);
        result.filterMode = FilterMode.Bilinear;
        result.anisoLevel = 4;
        result.SetPixels(cropped);
        result.Apply();

        // Write the composed crop to disk BEFORE pixelation.
        try { File.WriteAllBytes(cropPath, result.EncodeToPNG()); }
        catch (Exception ex) { Debug.LogWarning("[SatLoader] TerrainTile crop write: " + ex.Message); }

        if (GameSettings.VerboseRuntimeLogs) Debug.Log($"[SatLoader] TerrainTile ready: {cropKey} ({cropW}×{cropH}px, {numX}×{numY} tiles, zoom{zoom})");
        onComplete?.Invoke(MaybePixelate(result));
    }

    /// <summary>
    /// Wraps FetchTerrainTile, which returns null when any source tile failed, and retries the
    /// whole crop.
    /// </summary>
    public IEnumerator FetchTerrainTileWithRetry(
        double centreLat,
        double centreLon,
        double tileSizeDeg,
        Action<Texture2D> onComplete,
        int maxAttempts = 3,
        float retryDelay = 0.6f,
        int zoom = -1)
    {
        // Arguments are floored to at least one attempt and a 0.05 s delay.
        maxAttempts = Mathf.Max(1, maxAttempts);
        retryDelay = Mathf.Max(0.05f, retryDelay);
        Texture2D result = null;

        for (int attempt = 1; attempt <= maxAttempts; attempt++) {
            result = null;
            yield return StartCoroutine(FetchTerrainTile(centreLat, centreLon, tileSizeDeg, tex => result = tex, zoom));
            if (result != null) {
                onComplete?.Invoke(result);
                yield break;
            }
            // The wait grows linearly and is skipped after the last attempt: with defaults, waits
            // are 0.6 s then 1.2 s across three attempts.
            if (attempt < maxAttempts)
                yield return new WaitForSeconds(retryDelay * attempt);
        }

        onComplete?.Invoke(null);
    }

    /// <summary>
    /// Fetches one raw tile for the terrain stitcher, using its own cache keys, so these files
    /// never collide with FetchTile's cached tiles even at the same zoom.
    /// </summary>
    private IEnumerator FetchSourceTile(int tileX, int tileY, int zoom, Action<Texture2D> onResult)
    {
        var key = $"tsrc_v2_{zoom}_{tileX}_{tileY}";
        var path = Path.Combine(CacheDir, key + ".png");
        if (File.Exists(path)) {
            byte[] cached = null;
            try { cached = File.ReadAllBytes(path); } catch { }
            if (cached != null && cached.Length > 100) {
                var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                // A cache hit returns immediately without a download; the caller owns and later
                // destroys the texture.
                if (tex.LoadImage(cached)) { onResult?.Invoke(tex); yield break; }
                Destroy(tex);
            }
        }
        Texture2D result = null;
        string customTemplate = GameSettings.SatelliteTileServer;
        bool hasCustomTemplate = !string.IsNullOrWhiteSpace(customTemplate);
        bool customIsMapTiler = hasCustomTemplate && customTemplate.IndexOf("maptiler", StringComparison.OrdinalIgnoreCase) >= 0;
        bool customIsEsri = hasCustomTemplate && customTemplate.IndexOf("arcgisonline.com", StringComparison.OrdinalIgnoreCase) >= 0;

        if (!string.IsNullOrEmpty(GameSettings.MapTilerApiKey)) {
            yield return StartCoroutine(DownloadTile(
                BuildTileUrl(MAPTILER_SATELLITE_URL, zoom, tileX, tileY), t => result = t));
        }
        if (result == null && hasCustomTemplate && !customIsMapTiler && !customIsEsri) {
            yield return StartCoroutine(DownloadTile(
                BuildTileUrl(customTemplate, zoom, tileX, tileY), t => result = t));
        }
        if (result == null) {
            yield return StartCoroutine(DownloadTile(
                BuildTileUrl(ESRI_IMAGERY_URL, zoom, tileX, tileY), t => result = t));
        }
        // Failure is reported with null rather than an exception; FetchTerrainTile relies on that
        // to abandon the crop.
        if (result == null) { Debug.LogWarning("[SatLoader] Source tile failed: " + key); onResult?.Invoke(null); yield break; }
        try { File.WriteAllBytes(path, result.EncodeToPNG()); }
        catch (Exception ex) { Debug.LogWarning("[SatLoader] Source tile cache write: " + ex.Message); }
        onResult?.Invoke(result);
    }

    // ── Geo helpers for sub-tile ───────────────────────────────────────────────────

    static double LonToTileFrac(double lon, int zoom) {
        // Same formula as LonToTileX without flooring, so the fractional part gives the position
        // inside the tile.
        return (lon + 180.0) / 360.0 * Math.Pow(2, zoom);
    }
    static double LatToTileFrac(double lat, int zoom) {
        double r = lat * Math.PI / 180.0;
        // Fraction counterpart of LatToTileY; latitudes near ±90° diverge, since the Mercator
        // projection has no finite row for the poles.
        return (1.0 - Math.Log(Math.Tan(r) + 1.0 / Math.Cos(r)) / Math.PI) / 2.0 * Math.Pow(2, zoom);
    }

    // ── Public API (Legacy) ───────────────────────────────────────────────────

    /// <summary>
    /// Fetches the correct sub-region of the satellite tile that matches the given lat/lon/bounds.
    /// Crops the tile image so the ground texture exactly covers the terrain's width/height in degrees.
    /// </summary>
    public IEnumerator FetchCroppedTile(double centreLat, double centreLon, double widthDeg, double heightDeg, Action<Texture2D> onComplete)
    {
        Texture2D fullTile = null;
        // Reuses FetchTile, including its cache and pixelation; the fromCache flag is ignored.
        yield return StartCoroutine(FetchTile(centreLat, centreLon, (tex, _) => { fullTile = tex; }));
        if (fullTile == null) { onComplete?.Invoke(null); yield break; }

        int zoom = TILE_ZOOM;
        int tileX = LonToTileX(centreLon, zoom);
        // Recomputes the same tile FetchTile used, so the bounds below describe the image actually
        // returned.
        int tileY = LatToTileY(centreLat, zoom);

        double tileWest   = TileXToLon(tileX,   zoom);
        double tileEast   = TileXToLon(tileX+1, zoom);
        double tileNorth  = TileYToLat(tileY,   zoom);
        double tileSouth  = TileYToLat(tileY+1, zoom);
        double tileWDeg   = tileEast  - tileWest;
        double tileHDeg   = tileNorth - tileSouth;

        double coverU = (centreLon - tileWest)  / tileWDeg;
        // Fractions of the tile from its west and north edges: a centre halfway across gives
        // coverU 0.5.
        double coverV = (tileNorth - centreLat) / tileHDeg;
        // Half the requested span in tile units on each side of the centre: widthDeg equal to half
        // a tile width gives u0 0.25 and u1 0.75, that is pixels 64 to 192 on a 256-wide tile.
        double u0 = coverU - widthDeg  / tileWDeg * 0.5;
        double u1 = coverU + widthDeg  / tileWDeg * 0.5;
        double v0 = coverV - heightDeg / tileHDeg * 0.5;
        double v1 = coverV + heightDeg / tileHDeg * 0.5;

        int texW    = fullTile.width, texH = fullTile.height;
        // Clamping limits the crop to this single tile; any part of the request beyond its edges
        // is dropped.
        int cropX   = Mathf.Clamp((int)(u0 * texW), 0, texW - 1);
        int cropX2  = Mathf.Clamp((int)(u1 * texW), cropX + 1, texW);
        int cropY   = Mathf.Clamp((int)(v0 * texH), 0, texH - 1);
        int cropY2  = Mathf.Clamp((int)(v1 * texH), cropY + 1, texH);
        int cropW   = Mathf.Max(1, cropX2 - cropX);
        int cropH   = Mathf.Max(1, cropY2 - cropY);

        // GetPixels measures y from the bottom, so the top-based v range is converted with texH −
        // cropY2.
        Color[] px  = fullTile.GetPixels(cropX, texH - cropY2, cropW, cropH);
        // The full tile is destroyed after cropping, so the texture FetchTile delivered is no
        // longer valid.
        Destroy(fullTile);
        var result  = new Texture2D(cropW, cropH, TextureFormat.RGB24, false);
        result.filterMode = FilterMode.Bilinear; result.anisoLevel = 4;
        result.SetPixels(px); result.Apply();

        onComplete?.Invoke(result);
    }

    // ── Geo helpers ───────────────────────────────────────────────────────────

    public static double TileXToLon(int x, int zoom)
        => x / Math.Pow(2, zoom) * 360.0 - 180.0;
    public static double TileYToLat(int y, int zoom)
    {
        // Returns the north edge latitude of row y as atan(sinh(n)); y = 2^(zoom−1) gives n = 0
        // and latitude 0.
        double n = Math.PI - 2.0 * Math.PI * y / Math.Pow(2, zoom);
        return 180.0 / Math.PI * Math.Atan(0.5 * (Math.Exp(n) - Math.Exp(-n)));
    }

    // ── Nearest-neighbor downsample to simulate pixel art aesthetic ──────────────
    public static Texture2D PixelateTexture(Texture2D src, int targetRes)
    {
        // Height keeps the aspect ratio: a 512×256 source at targetRes 128 gives 128×64, sampling
        // every fourth pixel.
        int tw = targetRes, th = Mathf.Max(1, Mathf.RoundToInt(targetRes * (float)src.height / src.width));
        float scaleX = (float)src.width  / tw, scaleY = (float)src.height / th;
        // GetPixels needs a readable texture; MaybePixelate keeps textures readable for this.
        Color[] pixels = src.GetPixels();
        Color[] newPx  = new Color[tw * th];

        for (int y = 0; y < th; y++)
        {
            // Floor picks the top-left source pixel of each block, nearest-neighbour with no
            // averaging, and the clamp keeps rounding inside the source.
            int srcY = Mathf.Clamp(Mathf.FloorToInt(y * scaleY), 0, src.height - 1);
            for (int x = 0; x < tw; x++)
            {
                int srcX = Mathf.Clamp(Mathf.FloorToInt(x * scaleX), 0, src.width - 1);
                var c = pixels[srcY * src.width + srcX];
                newPx[y * tw + x] = StylizePixelColor(c);
            }
        }

        var tex = new Texture2D(tw, th, TextureFormat.RGB24, false);
        // Point filtering keeps the enlarged pixels hard-edged when drawn.
        tex.filterMode = FilterMode.Point; tex.anisoLevel = 0;
        tex.SetPixels(newPx); tex.Apply();
        return tex;
    }

    /// <summary>
    /// Changes reach the GPU only after Apply, which this method does not call.
    /// </summary>
    private static void StylizeTextureInPlace(Texture2D tex)
    {
        if (tex == null) return;
        var pixels = tex.GetPixels32();
        if (pixels == null || pixels.Length == 0) return;
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = StylizePixelColor(pixels[i]);
        tex.SetPixels32(pixels);
    }

    private static Color StylizePixelColor(Color c)
    {
        // Unity's HSV components are all in 0–1, so hue 0.30 is about 108°.
        Color.RGBToHSV(c, out float h, out float s, out float v);
        // Positive when green exceeds the average of red and blue: (0.3, 0.5, 0.2) gives 1.0 − 0.3
        // − 0.2 = 0.5.
        float greenness = 2f * c.g - c.r - c.b;

        // Grass/green: wide hue span keeps greens (including desaturated sun-bleached ones).
        // The h > 0.16 lower bound keeps brown/olive transition colors out of the strict
        // grass hue; those are handled by the dirt branch instead.
        bool isStrictGrassHue = h > 0.16f && h < 0.46f;
        // Olive hues overlap the strict grass range between 0.16 and 0.19 and require green to be
        // at least 90% of red.
        bool isOliveHue = h > 0.10f && h < 0.19f && c.g > c.r * 0.90f;
        // Both the greenness and the saturation floor must pass, so grey pixels with a green hue
        // fall through to later branches.
        bool isGrass = (isStrictGrassHue || isOliveHue) && greenness > 0.03f && s > 0.10f;

        // Dirt/road: tan-brown earth. If we reach this branch, this pixel is NOT grass.
        bool isDirt = !isGrass && h > 0.03f && h < 0.13f && s > 0.18f && s < 0.55f && v > 0.45f;

        // Water: if we reach this branch, this pixel is NOT grass or dirt.
        bool isWater = !isGrass && !isDirt && v > 0.16f && s < 0.55f;

        // Mild tone-mapping that preserves most of the original colour.
        s = Mathf.Clamp01(s * 1.03f + 0.01f);
        // A 5% contrast stretch around mid-grey: v 0.8 becomes 0.815, v 0.2 becomes 0.185.
        v = Mathf.Clamp01((v - 0.5f) * 1.05f + 0.5f);

        if (isGrass)
        {
            s = Mathf.Clamp01(s * 1.10f);
            v = Mathf.Clamp01(v * 0.92f);
            // Nudges grass hue 8% toward 0.30: hue 0.25 becomes 0.254.
            h = Mathf.Lerp(h, 0.30f, 0.08f);
        }
        else if (isDirt)
        {
            // Stylized pixel-art earth: warm, natural brown.
            s = Mathf.Clamp01(s * 0.88f);
            // Dirt keeps its hue and only loses saturation and a little brightness.
            v = Mathf.Clamp01(v * 0.97f);
        }
        else if (isWater)
        {
            s = Mathf.Clamp01(s * 0.88f);
            // Everything else that is not too dark and not highly saturated lands here, so this
            // branch also covers many non-water surfaces.
            v = Mathf.Clamp01(v * 1.05f + 0.01f);
        }
        else if (h > 0.02f && h < 0.16f)
        {
            // Concrete/asphalt/neutral gray-beige: desaturate slightly but keep visible.
            s = Mathf.Clamp01(s * 0.96f);
            // Reached only by pixels in this hue range that are dark (v ≤ 0.16) or strongly
            // saturated (s ≥ 0.55); other hues get only the tone mapping above.
            v = Mathf.Clamp01(v * 0.95f);
        }

        Color stylized = Color.HSVToRGB(h, s, v);
        // Output is always opaque, whatever alpha the input had.
        stylized.a = 1f;
        return stylized;
    }

    private Texture2D MaybePixelate(Texture2D tex)
    {
        // Returns a possibly different texture; callers must use the return value, because the
        // input is destroyed when a downsampled copy replaces it.
        if (tex == null) return tex;
        if (GameSettings.PixelArtMode) {
            int res = GameSettings.PixelArtResolution;
            // A resolution of zero or less keeps full detail and only switches to point filtering,
            // with no recolouring.
            if (res <= 0) {
                tex.filterMode = FilterMode.Point;
                tex.anisoLevel = 0;
                // Apply with makeNoLongerReadable false keeps the CPU pixel copy, which later
                // GetPixels calls and PNG encoding need.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            } else {
                // Never upsamples: a 256-wide tile with resolution 512 stays 256 wide, though it
                // is still recoloured.
                int target = Mathf.Min(res, tex.width);
                var pix = PixelateTexture(tex, target);
                Destroy(tex); tex = pix;
            }
        } else {
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }
        InfoHUD.TrackSatelliteTexture(tex);
        return tex;
    }

    private IEnumerator DownloadTile(string url, Action<Texture2D> onResult)
    {
        // The using declaration disposes the request when the coroutine finishes or is stopped.
        using var req = UnityWebRequest.Get(url);
        req.SetRequestHeader("User-Agent", "OSMTA-RacingGame/1.0");
        // Seconds; a slow server fails over to the next source after 15 s.
        req.timeout = 15;
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success) {
            // Only the part before '?' is logged, so query parameters, such as a key substituted
            // by BuildTileUrl, stay out of the log.
            Debug.LogWarning($"[SatLoader] Download failed ({url.Split('?')[0]}): {req.error}");
            onResult?.Invoke(null); yield break;
        }
        var raw = req.downloadHandler.data;
        // Responses under 100 bytes are rejected before decoding, the same threshold the cache
        // readers use.
        if (raw == null || raw.Length < 100)  { onResult?.Invoke(null); yield break; }
        var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
        // A body that is not a decodable image reports null, so the caller moves on to the next
        // source.
        if (!tex.LoadImage(raw))               { Destroy(tex); onResult?.Invoke(null); yield break; }
        onResult?.Invoke(tex);
    }

    public static int LonToTileX(double lon, int zoom)
        => (int)System.Math.Floor((lon + 180.0) / 360.0 * System.Math.Pow(2, zoom));
    public static int LatToTileY(double lat, int zoom)
    {
        // Uses the Mercator y = ln(tan φ + sec φ); rows start at the north edge, so larger
        // latitudes give smaller rows.
        double r = lat * System.Math.PI / 180.0;
        return (int)System.Math.Floor(
            (1.0 - System.Math.Log(System.Math.Tan(r) + 1.0 / System.Math.Cos(r)) / System.Math.PI)
            / 2.0 * System.Math.Pow(2, zoom));
    }

    /// <summary>
    /// Every occurrence of each placeholder is replaced; templates without a key placeholder are
    /// unaffected by the key.
    /// </summary>
    static string BuildTileUrl(string template, int z, int x, int y)
        => template.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString())
           .Replace("YOUR_MAPTILER_API_KEY", Uri.EscapeDataString(GameSettings.MapTilerApiKey));
}
