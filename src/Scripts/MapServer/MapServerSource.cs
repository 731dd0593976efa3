/*
 * Downloads facade and roof PNGs from a server that exposes the /api/facade and /api/roof routes.
 * In multiplayer, BaseUrl prefers the dedicated server's HTTP address when one is set. Otherwise
 * it uses the configured map server URL, or an empty string, in which case both getters return
 * null without sending a request. Each download runs as a coroutine through CoroutineRunner, and a
 * TaskCompletionSource carries the texture back to the awaiting caller.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Downloads map textures from the self-hosted map server.
/// Base URL comes from GameSettings.MapServerUrl.
/// </summary>
public class MapServerSource : IMapTextureSource
{
    private static string BaseUrl
    {
        get
        {
            if (GameSettings.IsMultiplayer)
            {
                string dedicatedMapUrl = GameSettings.DedicatedServerHttpBaseUrl;
                if (!string.IsNullOrWhiteSpace(dedicatedMapUrl))
                    return dedicatedMapUrl.TrimEnd('/');
            }

            string url = GameSettings.MapServerUrl;
            return string.IsNullOrWhiteSpace(url) ? string.Empty : url.TrimEnd('/');
        }
    }

    public async Task<Texture2D> GetFacadeAsync(long osmId, int faceIndex,
                                                double faceLat, double faceLon, float faceBearing)
    {
        // BaseUrl is a property that re-reads settings on every access, so it is evaluated twice
        // here.
        if (string.IsNullOrEmpty(BaseUrl)) return null;
        return await DownloadTextureAsync($"{BaseUrl}/api/facade/{osmId}/{faceIndex}");
    }

    public async Task<Texture2D> GetRoofAsync(long osmId, double s, double w, double n, double e)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return null;
        // The bounds parameters are not sent, so the server looks the roof up by id alone.
        return await DownloadTextureAsync($"{BaseUrl}/api/roof/{osmId}");
    }

    private static async Task<Texture2D> DownloadTextureAsync(string url)
    {
        var tcs = new TaskCompletionSource<Texture2D>();

        CoroutineRunner.Run(DownloadCoroutine(url, tcs));

        // The task completes only when the coroutine sets a result. Failures and timeouts arrive
        // as null rather than as exceptions.
        return await tcs.Task;
    }

    private static System.Collections.IEnumerator DownloadCoroutine(
        string url, TaskCompletionSource<Texture2D> tcs)
    {
        using var req = UnityWebRequestTexture.GetTexture(url);
        DedicatedMapAssetUploader.AttachDedicatedCertificatePinIfNeeded(req, url);
        // The timeout is in seconds. A request that takes longer than 8 s fails and yields null.
        req.timeout = 8;
        yield return req.SendWebRequest();

        if (req.result == UnityWebRequest.Result.Success)
            tcs.SetResult(DownloadHandlerTexture.GetContent(req));
        else
            tcs.SetResult(null);
    }
}
