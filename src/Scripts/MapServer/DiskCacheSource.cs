using System.Threading.Tasks;
using UnityEngine;
using System.IO;

/// <summary>
/// Serves facade and roof textures directly from disk cache — no HTTP, no map server.
/// Textures are pre-rendered to PNG files after the first generation pass.
/// Every subsequent app launch reads from disk instead of capturing live.
///
/// Cache location: Application.persistentDataPath/FacadeCache/{osmId}_{faceIndex}.png
///                 Application.persistentDataPath/RoofCache/{osmId}.png
/// </summary>
public class DiskCacheSource : IMapTextureSource
{
    /// <summary>
    /// The getter creates the folder on every read, so callers can write to the returned path
    /// without checking that it exists.
    /// </summary>
    public static string FacadeCacheDir
    {
        get
        {
            string dir = Path.Combine(Application.persistentDataPath, "FacadeCache");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }
    }
    public static string RoofCacheDir
    {
        get
        {
            string dir = Path.Combine(Application.persistentDataPath, "RoofCache");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>The facade's PNG in dir, by default FacadeCacheDir.</summary>
    public static string FacadePath(long osmId, int face, string dir = null) =>
        Path.Combine(dir ?? FacadeCacheDir, $"{osmId}_{face}.png");
    /// <summary>The roof's PNG in dir, by default RoofCacheDir.</summary>
    public static string RoofPath(long osmId, string dir = null) =>
        Path.Combine(dir ?? RoofCacheDir, $"{osmId}.png");

    // ── Save (called after each live capture) ─────────────────────────────────

    public static void SaveFacade(long osmId, int face, Texture2D tex)
    {
        // The uploader gets the same encoded bytes that went to disk, and only after the write
        // succeeded. A failed encode or write queues nothing.
        SavePng(FacadePath(osmId, face), tex, bytes =>
            DedicatedMapAssetUploader.QueueFacadeUpload(osmId, face, bytes));
    }

    public static void SaveRoof(long osmId, Texture2D tex)
    {
        SavePng(RoofPath(osmId), tex, bytes =>
            DedicatedMapAssetUploader.QueueRoofUpload(osmId, bytes));
    }

    private static void SavePng(string path, Texture2D tex, System.Action<byte[]> onSaved = null)
    {
        try
        {
            byte[] bytes = tex.EncodeToPNG();
            File.WriteAllBytes(path, bytes);
            onSaved?.Invoke(bytes);
        }
        catch (System.Exception e)
        {
            // Failures are only logged, so the caller goes on as if saved. LoadPng later returns
            // null for this id.
            Debug.LogWarning($"[DiskCache] Write failed {path}: {e.Message}");
        }
    }

    // ── IMapTextureSource (read path) ─────────────────────────────────────────

    public Task<Texture2D> GetFacadeAsync(long osmId, int faceIndex,
                                            double faceLat, double faceLon, float faceBearing)
        => LoadPng(FacadePath(osmId, faceIndex));

    public Task<Texture2D> GetRoofAsync(long osmId, double s, double w, double n, double e)
        => LoadPng(RoofPath(osmId));

    /// <summary>
    /// Runs synchronously, so the returned Task is already complete. Every failure gives a null
    /// result rather than an exception.
    /// </summary>
    private static Task<Texture2D> LoadPng(string path)
    {
        if (!File.Exists(path)) return Task.FromResult<Texture2D>(null);
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Files under 100 bytes count as a miss and are not decoded.
            if (bytes.Length < 100) return Task.FromResult<Texture2D>(null);
            // The 2x2 size is only a placeholder. LoadImage resizes the texture to the PNG's own
            // dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            if (tex.LoadImage(bytes)) return Task.FromResult(tex);
            // Destroys the texture LoadImage rejected so the engine object does not leak.
            UnityEngine.Object.Destroy(tex);
            return Task.FromResult<Texture2D>(null);
        }
        catch { return Task.FromResult<Texture2D>(null); }
    }
}
