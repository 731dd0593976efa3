/*
 * Supplies facade and roof textures for map buildings. MapTextureChain tries the disk cache, then
 * the map server, then (for facades only) Mapillary street-level imagery, and saves any network
 * result to disk. Last comes a solid-colour texture for facades; roofs get null instead. The
 * Mapillary lookup queries images in a small box around the face, keeps the one whose camera
 * heading best looks at the wall, and downloads it. Network work runs as coroutines on a hidden
 * CoroutineRunner and is bridged back to async Tasks through TaskCompletionSource, which each
 * coroutine completes when its request ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

// ─── Mapillary: street-level imagery via the Graph API ───────────────────────
/// <summary>
/// Mapillary Graph API, spatial query around the face node.
/// </summary>
public class MapillarySource : IMapTextureSource
{
    /// <summary>
    /// Read from GameSettings on every use.
    /// </summary>
    static string ImagesEndpoint => GameSettings.MapillaryApiBaseUrl + "/images";

    public async Task<Texture2D> GetFacadeAsync(long osmId, int faceIndex, double faceLat, double faceLon, float faceBearing)
    {
        string token = GameSettings.MapillaryAccessToken;
        // With no token no request is made, and the chain moves on.
        if (string.IsNullOrEmpty(token)) return null;

        // ~60 m bounding box around the face node
        double delta = 0.00054;
        // The same degree offset is used for latitude and longitude, e.g. lat 48.0 gives s
        // 47.99946 and n 48.00054.
        double s = faceLat - delta, n = faceLat + delta;
        double w = faceLon - delta, e = faceLon + delta;

        // The bbox is written west,south,east,north, with six decimals in invariant culture, so a
        // locale that uses comma decimals cannot break the list.
        string url = $"{ImagesEndpoint}?fields=id,thumb_1024_url,computed_geometry,computed_compass_angle" +
                     $"&bbox={w.ToString("F6", CultureInfo.InvariantCulture)},{s.ToString("F6", CultureInfo.InvariantCulture)}" +
                     $",{e.ToString("F6", CultureInfo.InvariantCulture)},{n.ToString("F6", CultureInfo.InvariantCulture)}" +
                     $"&limit=20" +
                     $"&access_token={token}";

        string json = await FetchJsonAsync(url);
        if (json == null) return null;

        // Null when no image heads within 60° of the wanted angle.
        string best = PickBestImageUrl(json, faceBearing);
        if (best == null) return null;

        var tcs = new TaskCompletionSource<Texture2D>();
        CoroutineRunner.Run(DownloadImageCoroutine(best, token, tcs));
        return await tcs.Task;
    }

    // Mapillary street-level imagery doesn't cover roofs.
    public Task<Texture2D> GetRoofAsync(long osmId, double s, double w, double n, double e)
        => Task.FromResult<Texture2D>(null);

    // Parse Graph API JSON and return the thumb_1024_url whose compass angle
    // is closest to the opposite of the wall normal (camera faces the wall).
    static string PickBestImageUrl(string json, float faceBearing)
    {
        // A camera facing the wall points against its bearing, e.g. bearing 90 gives 270 and
        // bearing 300 gives 120.
        float wanted = (faceBearing + 180f) % 360f;
        string bestUrl = null;
        float bestDiff = float.MaxValue;

        // Scans the text by hand from the "data" key instead of parsing the JSON.
        int dataStart = json.IndexOf("\"data\"");
        if (dataStart < 0) return null;

        int pos = dataStart;
        while (true)
        {
            int urlKey = json.IndexOf("\"thumb_1024_url\"", pos);
            if (urlKey < 0) break;

            // 17 is the 16-character quoted key plus one, which skips the colon; the next quote
            // opens the value.
            int uStart = json.IndexOf('"', urlKey + 17) + 1;
            int uEnd = json.IndexOf('"', uStart);
            // A missing quote makes IndexOf return -1, so uStart becomes 0 and the scan stops.
            if (uStart <= 0 || uEnd <= 0) break;
            string imgUrl = json.Substring(uStart, uEnd - uStart);

            float compass = 0f;
            int compKey = json.IndexOf("\"computed_compass_angle\"", urlKey);
            // The angle is used only if it appears after this entry's URL key and within 400
            // characters of it; otherwise compass stays 0.
            if (compKey > 0 && compKey < urlKey + 400)
            {
                int colon = json.IndexOf(':', compKey) + 1;
                int comma = json.IndexOfAny(new[] { ',', '}' }, colon);
                if (float.TryParse(json.Substring(colon, comma - colon).Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                    compass = parsed;
            }

            // DeltaAngle wraps around, e.g. compass 350 against wanted 10 gives 20, not 340.
            float diff = Mathf.Abs(Mathf.DeltaAngle(compass, wanted));
            if (diff < bestDiff) { bestDiff = diff; bestUrl = imgUrl; }

            // The next search resumes after this URL, so each entry is looked at once.
            pos = uEnd;
        }

        // A best difference of 45 returns the URL; a best difference of 75 returns null.
        return bestDiff < 60f ? bestUrl : null;
    }

    static async Task<string> FetchJsonAsync(string url)
    {
        var tcs = new TaskCompletionSource<string>();
        CoroutineRunner.Run(FetchJsonCoroutine(url, tcs));
        return await tcs.Task;
    }

    static IEnumerator FetchJsonCoroutine(string url, TaskCompletionSource<string> tcs)
    {
        using var req = UnityWebRequest.Get(url);
        req.SetRequestHeader("User-Agent", "OSMTA-RacingGame/1.0");
        req.timeout = 15;
        yield return req.SendWebRequest();
        // A failed request gives null rather than throwing, and FetchJsonAsync passes that null to
        // its caller.
        tcs.SetResult(req.result == UnityWebRequest.Result.Success ? req.downloadHandler.text : null);
    }

    static IEnumerator DownloadImageCoroutine(string url, string token, TaskCompletionSource<Texture2D> tcs)
    {
        // Adds the token as a query parameter, using "&" when the thumbnail URL already has a
        // query string.
        string fetchUrl = url.Contains('?') ? url + "&access_token=" + token
                                             : url + "?access_token=" + token;
        using var req = UnityWebRequestTexture.GetTexture(fetchUrl);
        req.SetRequestHeader("User-Agent", "OSMTA-RacingGame/1.0");
        req.timeout = 20;
        yield return req.SendWebRequest();

        if (req.result == UnityWebRequest.Result.Success)
        {
            var tex = DownloadHandlerTexture.GetContent(req);
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            tcs.SetResult(tex);
        }
        else
            tcs.SetResult(null);
    }
}

// ─── Fallback: solid colour texture when no network / no API key ─────────────
public class FallbackColorSource : IMapTextureSource
{
    private readonly Color _wallColor;
    private readonly Color _roofColor;

    public FallbackColorSource(Color wallColor, Color roofColor)
    {
        _wallColor = wallColor;
        _roofColor = roofColor;
    }

    public Task<Texture2D> GetFacadeAsync(long osmId, int faceIndex, double faceLat, double faceLon, float faceBearing)
        => Task.FromResult(MakeSolid(_wallColor));

    public Task<Texture2D> GetRoofAsync(long osmId, double s, double w, double n, double e)
        => Task.FromResult(MakeSolid(_roofColor));

    private static Texture2D MakeSolid(Color c)
    {
        // Builds a new 4×4 RGB24 texture with no mipmaps on every call, with all 16 pixels set to
        // the same colour.
        var tex = new Texture2D(4, 4, TextureFormat.RGB24, false);
        var pixels = new Color[16];
        for (int i = 0; i < 16; i++) pixels[i] = c;
        tex.SetPixels(pixels);
        // Apply is needed to push the pixels set in memory to the texture.
        tex.Apply();
        return tex;
    }
}

// ─── Chain: disk → server → Mapillary CDN → colour fallback ──────────────────
/// <summary>
/// Tries sources in priority order, stops at the first non-null result.
/// SetFallbackColors() sets the colours used by the final fallback.
/// </summary>
public class MapTextureChain
{
    private readonly DiskCacheSource     _disk      = new DiskCacheSource();
    private readonly MapServerSource     _server    = new MapServerSource();
    private readonly MapillarySource     _mapillary = new MapillarySource();
    /// <summary>
    /// Null until SetFallbackColors is called; until then a facade with no other result comes back
    /// null.
    /// </summary>
    private          FallbackColorSource _fallback;

    public void SetFallbackColors(UnityEngine.Color wall, UnityEngine.Color roof)
        => _fallback = new FallbackColorSource(wall, roof);

    public async Task<Texture2D> GetFacadeAsync(long osmId, int face, double lat, double lon, float bearing)
    {
        var fallback = _fallback; // the colours set for this job, not the next one's
        var tex = await _disk.GetFacadeAsync(osmId, face, lat, lon, bearing);
        if (tex != null) return tex;

        tex = await _server.GetFacadeAsync(osmId, face, lat, lon, bearing);    // primary: server cache
        // Saving the server result means the next lookup for this face is served from disk.
        if (tex != null) { DiskCacheSource.SaveFacade(osmId, face, tex); return tex; }

        tex = await _mapillary.GetFacadeAsync(osmId, face, lat, lon, bearing); // fallback: Mapillary CDN
        if (tex != null) { DiskCacheSource.SaveFacade(osmId, face, tex); return tex; }

        return fallback != null ? await fallback.GetFacadeAsync(osmId, face, lat, lon, bearing) : null;
    }

    public async Task<Texture2D> GetRoofAsync(long osmId, double s, double w, double n, double e)
    {
        var tex = await _disk.GetRoofAsync(osmId, s, w, n, e);
        if (tex != null) return tex;

        tex = await _server.GetRoofAsync(osmId, s, w, n, e);
        if (tex != null) { DiskCacheSource.SaveRoof(osmId, tex); return tex; }

        return null; // the projector falls back to a satellite crop; the roof keeps its colour if that fails too
    }
}

// ─── CoroutineRunner ─────────────────────────────────────────────────────────
/// <summary>
/// Hidden MonoBehaviour singleton that lets async Task code drive coroutines.
/// </summary>
public class CoroutineRunner : MonoBehaviour
{
    /// <summary>
    /// Created on the first Run call.
    /// </summary>
    private static CoroutineRunner _instance;

    public static void Run(IEnumerator coroutine)
    {
        if (coroutine == null)
        {
            Debug.LogError("[CoroutineRunner] Run() called with null coroutine — skipping.");
            return;
        }
        // Unity's null check is also true for a destroyed object, so the runner is rebuilt if it
        // has been destroyed.
        if (_instance == null)
        {
            var go = new GameObject("CoroutineRunner") { hideFlags = HideFlags.HideInHierarchy };
            // Keeps the runner, and its coroutines, alive across scene loads.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<CoroutineRunner>();
        }
        _instance.StartCoroutine(coroutine);
    }
}
