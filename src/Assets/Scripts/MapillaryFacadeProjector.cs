using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Projects Mapillary street-level photos onto building facades and rooves
/// as textures.
///
/// Facade projection: each facade face is queued with its position and
/// outward bearing; the texture chain supplies a matching photo.
///
/// Roof projection: the texture chain is asked for a roof texture first.
/// If none is available, a satellite crop of the footprint is fetched,
/// saved to the disk cache and applied.
/// </summary>
public class MapillaryFacadeProjector : MonoBehaviour
{
    const int MaxConcurrentFetches = 3;
    /// <summary>
    /// Every job waits this long before its fetch, so each drainer makes at most about 8 requests
    /// per second.
    /// </summary>
    const float SecondsBetweenFetches = 0.12f; // keep below Mapillary rate limits

    // ── Internal state ────────────────────────────────────────────────────────

    class FacadeJob
    {
        public long      OsmId;
        public int       FaceIndex;
        public FaceData  FaceData;
        public MeshRenderer Renderer;
        public Color     WallColor;
    }

    public struct FaceData
    {
        public double Lat;
        public double Lon;
        public float  Bearing;
    }

    int _activeFetches;
    MapTextureChain _chain;

    void Awake()
    {
        _chain = new MapTextureChain();
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Enqueues facade texture jobs for all visible faces of a building.
    /// Call at create-time (non-blocking — the coroutine runs in background).
    /// </summary>
    public void EnqueueBuilding(long osmId,
        MeshRenderer renderer,
        List<FaceData> faceData,
        Color wallColor, Color roofColor,
        int priority = 0)
    {
        if (!GameSettings.UseFacadePhotos) return;
        if (renderer == null || faceData == null || faceData.Count == 0) return;

        // Any positive priority uses the priority queue, which drainers empty before the normal
        // queue.
        var queue = priority > 0 ? _priorityQueue : _queue;
        for (int i = 0; i < faceData.Count; i++)
        {
            queue.Enqueue(new FacadeJob
            {
                OsmId     = osmId,
                FaceIndex = i,
                FaceData  = faceData[i],
                Renderer  = renderer,
                WallColor = wallColor
            });
        }

        // Up to MaxConcurrentFetches drainers share the same queues. Beyond that, new jobs wait
        // for a running drainer.
        if (_activeFetches < MaxConcurrentFetches)
            StartCoroutine(DrainQueue());
    }

    /// <summary>
    /// Enqueues a roof texture job.
    /// Asks the texture chain first, then falls back to a satellite crop.
    /// </summary>
    public void EnqueueRoof(long osmId,
        MeshRenderer renderer,
        int roofSubmeshIndex,
        double southLat, double westLon,
        double northLat, double eastLon,
        SatelliteTileLoader satLoader,
        Color fallbackRoofColor)
    {
        if (renderer == null) return;
        StartCoroutine(UpgradeRoof(osmId, renderer, roofSubmeshIndex,
            southLat, westLon, northLat, eastLon, satLoader, fallbackRoofColor));
    }

    // ── Queue drain ───────────────────────────────────────────────────────────

    readonly Queue<FacadeJob> _priorityQueue = new();
    readonly Queue<FacadeJob> _queue         = new();

    IEnumerator DrainQueue()
    {
        // Counted at start so EnqueueBuilding sees this drainer before its first yield returns.
        _activeFetches++;

        while (_priorityQueue.Count > 0 || _queue.Count > 0)
        {
            var job = _priorityQueue.Count > 0
                ? _priorityQueue.Dequeue()
                : _queue.Dequeue();

            // Jobs for destroyed renderers are dropped without spending the inter-fetch delay.
            if (job.Renderer == null) continue; // destroyed while queued

            yield return new WaitForSeconds(SecondsBetweenFetches);
            yield return StartCoroutine(ProcessJob(job));
        }

        _activeFetches--;
    }

    IEnumerator ProcessJob(FacadeJob job)
    {
        // The chain state is shared, so the colours are set per job just before its fetch.
        _chain.SetFallbackColors(job.WallColor, job.WallColor); // roofs do not use the chain's fallback
        Task<Texture2D> task = _chain.GetFacadeAsync(
            job.OsmId, job.FaceIndex,
            job.FaceData.Lat, job.FaceData.Lon,
            job.FaceData.Bearing);

        // Poll until done
        yield return new WaitUntil(() => task.IsCompleted);

        // Result is read only when the task did not fault; faults and null results leave the face
        // unchanged.
        if (task.IsFaulted || task.Result == null) yield break;
        if (job.Renderer == null) yield break; // building destroyed

        ApplyToSubmesh(job.Renderer, job.FaceIndex, task.Result);
    }

    IEnumerator UpgradeRoof(long osmId, MeshRenderer renderer,
        int roofIdx, double s, double w, double n, double e,
        SatelliteTileLoader satLoader, Color fallbackColor)
    {
        // 1. Ask the texture chain for a roof texture
        Task<Texture2D> roofTask = _chain.GetRoofAsync(osmId, s, w, n, e);
        yield return new WaitUntil(() => roofTask.IsCompleted);

        if (!roofTask.IsFaulted && roofTask.Result != null && renderer != null)
        {
            ApplyToSubmesh(renderer, roofIdx, roofTask.Result);
            yield break;
        }

        // 2. Fall back to a satellite crop of the footprint's bounding box.
        if (satLoader == null) yield break;

        // Centre and size are in degrees, taken from the footprint's bounding box.
        double lat = (s + n) * 0.5, lon = (w + e) * 0.5;
        double bboxW = e - w, bboxH = n - s;

        Texture2D roofTex = null;
        yield return satLoader.StartCoroutine(
            satLoader.FetchCroppedTile(lat, lon, bboxW, bboxH, tex => roofTex = tex));

        if (roofTex == null || renderer == null) yield break;

        // Saved before applying, so the crop is cached even if applying is skipped.
        DiskCacheSource.SaveRoof(osmId, roofTex);
        ApplyToSubmesh(renderer, roofIdx, roofTex);
    }

    static void ApplyToSubmesh(MeshRenderer renderer, int submeshIndex, Texture2D tex)
    {
        if (renderer == null || tex == null) return;
        // A face or roof index with no matching material is ignored.
        if (submeshIndex >= renderer.sharedMaterials.Length) return;

        Material[] mats = renderer.sharedMaterials;
        // A copy keeps other renderers that share the original material unchanged.
        Material newMat  = new Material(mats[submeshIndex]);
        newMat.SetTexture("_BaseMap", tex);
        // White stops the previous base colour from tinting the photo, since the base colour
        // multiplies the base map.
        newMat.SetColor("_BaseColor", Color.white);
        mats[submeshIndex] = newMat;
        // sharedMaterials returns a copy of the array, so the edited array must be assigned back.
        renderer.sharedMaterials = mats;
    }
}
