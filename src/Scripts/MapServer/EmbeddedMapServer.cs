/*
 * Serves cached facade and roof PNGs to other machines over HTTP from inside the game process.
 * Start runs only when settings enable the server. It reads the port and both cache folders on the
 * main thread, starts an HttpListener, and launches a background thread that accepts connections
 * and passes each one to the thread pool. HandleRequest matches path segments to a status reply, a
 * facade file or a roof file. It builds file paths with DiskCacheSource's helpers so they match
 * the names the cache writes. OnDestroy clears the running flag and stops the listener, which
 * unblocks the accept loop.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// Runs a small HTTP server inside the game process so other players can
/// download facade and roof textures directly from your machine.
/// The server shares the same disk cache that the game writes to,
/// so every texture you render automatically becomes available to peers.
/// </summary>
public class EmbeddedMapServer : MonoBehaviour
{
    private HttpListener _listener;
    private Thread       _listenerThread;
    private bool         _running;
    // Read on the main thread in Start: the engine's data path and settings are not readable from the request threads.
    private int          _port;
    private string       _facadeDir;
    private string       _roofDir;

    void Start()
    {
        // With the server disabled, no listener or thread is created, and OnDestroy's
        // null-conditional calls then do nothing.
        if (!GameSettings.MapServerEnabled) return;

        int port = GameSettings.MapServerPort;
        _port      = port;
        _facadeDir = DiskCacheSource.FacadeCacheDir;
        _roofDir   = DiskCacheSource.RoofCacheDir;
        _listener = new HttpListener();
        // The "*" host makes the listener accept requests addressed to any host name. On some
        // platforms this needs elevated rights, which the failure warning below mentions.
        _listener.Prefixes.Add($"http://*:{port}/");

        try
        {
            _listener.Start();
            // The flag is set before the thread starts so that ListenLoop's while check does not
            // exit at once.
            _running = true;
            _listenerThread = new Thread(ListenLoop)
            {
                IsBackground = true,
                Name         = "MapServerThread"
            };
            _listenerThread.Start();
            Debug.Log($"[EmbeddedMapServer] Started on port {port}. " +
                      $"Other players can connect at http://YOUR_IP:{port}");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[EmbeddedMapServer] Failed to start on port {port}: {e.Message}. " +
                             "Try running as admin or choosing a different port in settings.");
        }
    }

    void OnDestroy()
    {
        _running = false;
        try { _listener?.Stop(); } catch {}
        // Waits at most 500 ms so destruction cannot hang. The thread is a background thread, so
        // it cannot keep the process alive either way.
        _listenerThread?.Join(500);
    }

    private void ListenLoop()
    {
        while (_running)
        {
            HttpListenerContext ctx = null;
            try
            {
                // GetContext blocks until a request arrives. When OnDestroy calls Stop, it throws,
                // and the catch ends the loop.
                ctx = _listener.GetContext();
            }
            catch { break; }

            // Handing each request to the pool keeps slow file reads from stalling accepts.
            // Because ctx is declared inside the loop, each lambda captures its own context.
            ThreadPool.QueueUserWorkItem(_ => HandleRequest(ctx));
        }
    }

    private void HandleRequest(HttpListenerContext ctx)
    {
        try
        {
            // For example, "/api/facade/123/2/" becomes ["api", "facade", "123", "2"] after the
            // trailing slash is trimmed and empty entries are dropped.
            var segments = ctx.Request.Url.AbsolutePath
                .TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

            // GET /api/status
            if (segments.Length == 2 && segments[1] == "status")
            {
                // Only the second segment is tested, so any two-segment path ending in "status"
                // matches. The counts include only *.png files.
                SendJson(ctx,
                    $"{{\"status\":\"ok\",\"port\":{_port}," +
                    $"\"facadeCount\":{CountFiles(_facadeDir)}," +
                    $"\"roofCount\":{CountFiles(_roofDir)}}}");
                return;
            }

            // GET /api/facade/{osmId}/{face}
            if (segments.Length == 4 && segments[0] == "api" && segments[1] == "facade" &&
                long.TryParse(segments[2], out long fOsmId) &&
                int.TryParse(segments[3], out int fFace))
            {
                // The captured folder is passed in so the path helper does not read the engine's
                // data path from a pool thread.
                ServeFile(ctx, DiskCacheSource.FacadePath(fOsmId, fFace, _facadeDir));
                return;
            }

            // GET /api/roof/{osmId}?s=..&w=..&n=..&e=..
            if (segments.Length >= 3 && segments[0] == "api" && segments[1] == "roof" &&
                long.TryParse(segments[2], out long rOsmId))
            {
                // AbsolutePath excludes the query string, so the bounds are never read. Any
                // segments after the id are ignored.
                ServeFile(ctx, DiskCacheSource.RoofPath(rOsmId, _roofDir));
                return;
            }

            // Unknown routes and non-numeric ids both end up here.
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[EmbeddedMapServer] Request error: {e.Message}");
            // This has its own try because the response may already be closed or the client may
            // have disconnected.
            try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch {}
        }
    }

    private static void ServeFile(HttpListenerContext ctx, string filePath)
    {
        if (!System.IO.File.Exists(filePath))
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }

        // The whole file is read into memory so that ContentLength64 can be set before the body is
        // written.
        byte[] bytes = System.IO.File.ReadAllBytes(filePath);
        ctx.Response.StatusCode      = 200;
        ctx.Response.ContentType     = "image/png";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.AddHeader("Cache-Control", "public, max-age=86400");
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    private static void SendJson(HttpListenerContext ctx, string json)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode      = 200;
        ctx.Response.ContentType     = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    private static int CountFiles(string dir)
    {
        // A missing folder or any I/O error reports 0 rather than failing the status request.
        try { return System.IO.Directory.Exists(dir)
                    ? System.IO.Directory.GetFiles(dir, "*.png").Length : 0; }
        catch { return 0; }
    }
}
