/*
 * Sends PNG facade and roof textures to a dedicated server's HTTP cache, but only in multiplayer
 * with a server base URL set. Each queue method builds a key for the asset and adds it to a shared
 * set under a lock, so an asset is sent at most once per session while its upload is pending or
 * has succeeded. It then starts a coroutine that PUTs the bytes up to three times with growing
 * pauses. If every attempt fails, the key is removed so a later queue call can try again. The same
 * base URL decides which requests get the certificate pin.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Uploads map-generated assets to the dedicated server cache.
/// </summary>
public static class DedicatedMapAssetUploader
{
    /// <summary>
    /// Per-attempt request timeout, in seconds.
    /// </summary>
    private const int SERVER_CACHE_TIMEOUT_SECONDS = 8;
    /// <summary>
    /// Every add to and remove from UploadedThisSession goes through this lock.
    /// </summary>
    private static readonly object UploadLock = new object();
    /// <summary>
    /// Ordinal comparison, so keys must match exactly.
    /// </summary>
    private static readonly HashSet<string> UploadedThisSession = new HashSet<string>(System.StringComparer.Ordinal);

    public static void QueueFacadeUpload(long osmId, int faceIndex, byte[] pngBytes)
    {
        string baseUrl = GetDedicatedBaseUrl();
        // Returns silently when not in multiplayer (base URL null) or when there are no bytes to
        // send.
        if (string.IsNullOrEmpty(baseUrl) || pngBytes == null || pngBytes.Length == 0) return;
        if (osmId <= 0 || faceIndex < 0) return;

        string key = $"facade:{osmId}:{faceIndex}";
        // A false result means the key is already in the set, so the call does nothing.
        if (!RememberKey(key)) return;

        string url = $"{baseUrl}/api/facade/{osmId}/{faceIndex}";
        CoroutineRunner.Run(UploadWithRetry(key, url, pngBytes));
    }

    public static void QueueRoofUpload(long osmId, byte[] pngBytes)
    {
        string baseUrl = GetDedicatedBaseUrl();
        if (string.IsNullOrEmpty(baseUrl) || pngBytes == null || pngBytes.Length == 0) return;
        if (osmId <= 0) return;

        string key = $"roof:{osmId}";
        if (!RememberKey(key)) return;

        string url = $"{baseUrl}/api/roof/{osmId}";
        CoroutineRunner.Run(UploadWithRetry(key, url, pngBytes));
    }

    public static void AttachDedicatedCertificatePinIfNeeded(UnityWebRequest req, string url)
    {
        if (req == null || string.IsNullOrWhiteSpace(url)) return;
        string baseUrl = GetDedicatedBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl)) return;
        // Only URLs that begin with the dedicated base get the pin; other requests are left
        // unchanged.
        if (url.StartsWith(baseUrl, System.StringComparison.OrdinalIgnoreCase))
            DedicatedServerTls.AttachCertificatePin(req);
    }

    private static string GetDedicatedBaseUrl()
    {
        if (!GameSettings.IsMultiplayer) return null;
        string baseUrl = GameSettings.DedicatedServerHttpBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;
        return baseUrl.TrimEnd('/');
    }

    private static bool RememberKey(string key)
    {
        lock (UploadLock)
        {
            return UploadedThisSession.Add(key);
        }
    }

    private static void ForgetKey(string key)
    {
        lock (UploadLock)
        {
            UploadedThisSession.Remove(key);
        }
    }

    private static IEnumerator UploadWithRetry(string key, string url, byte[] payload)
    {
        const int maxAttempts = 3;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            bool ok = false;
            // Running the nested coroutine waits for the request to finish; the result comes back
            // through the callback because coroutines cannot return values.
            yield return UploadOnce(url, payload, result => ok = result);
            if (ok)
                yield break;

            if (attempt < maxAttempts)
                yield return new WaitForSeconds(0.3f * attempt);
        }

        // Reached only after all three attempts fail, since success leaves through yield break and
        // keeps the key.
        ForgetKey(key);
    }

    private static IEnumerator UploadOnce(string url, byte[] payload, System.Action<bool> done)
    {
        using var req = UnityWebRequest.Put(url, payload);
        req.SetRequestHeader("Content-Type", "image/png");
        req.SetRequestHeader("User-Agent", "OSMTA-RacingGame/1.0");
        req.timeout = SERVER_CACHE_TIMEOUT_SECONDS;
        AttachDedicatedCertificatePinIfNeeded(req, url);
        yield return req.SendWebRequest();
        // Any non-success result, including a timeout, reports false.
        done?.Invoke(req.result == UnityWebRequest.Result.Success);
    }
}
