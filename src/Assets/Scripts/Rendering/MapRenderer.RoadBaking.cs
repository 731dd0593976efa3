using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

#if UNITY_EDITOR
using UnityEditor;
#endif

public partial class MapRenderer : MonoBehaviour
{
    private Material CreateRoadTintVariant(
        Material source,
        Color roadTint,
        float tintStrength)
    {
        if (source == null)
        {
            return null;
        }

        Material variant = new Material(source);
        Color baseSource = Color.white;
        if (variant.HasProperty("_BaseColor"))
        {
            baseSource = variant.GetColor("_BaseColor");
        }
        else if (variant.HasProperty("_Color"))
        {
            baseSource = variant.color;
        }

        Color tinted = Color.Lerp(baseSource, roadTint, tintStrength);
        if (variant.HasProperty("_BaseColor"))
        {
            variant.SetColor("_BaseColor", tinted);
        }
        if (variant.HasProperty("_Color"))
        {
            variant.SetColor("_Color", tinted);
        }
        variant.color = tinted;

        return variant;
    }

    private bool TryBakeRoadContextIntoTerrain(
        OSMMapData mapData,
        double southLat,
        double westLon,
        double northLat,
        double eastLon,
        Texture2D source,
        out Texture2D processed,
        out Color roadTint,
        out Texture2D roadExclusionMask)
    {
        processed = null;
        roadExclusionMask = null;
        roadTint = new Color(0.21f, 0.19f, 0.18f, 1f);

        if (mapData == null || source == null || mapData.Roads == null || mapData.Roads.Count == 0)
        {
            return false;
        }

        int width = source.width;
        int height = source.height;
        Color32[] sourcePixels = source.GetPixels32();
        if (sourcePixels == null || sourcePixels.Length == 0)
        {
            return false;
        }

        Color32[] resultPixels = new Color32[sourcePixels.Length];
        Array.Copy(sourcePixels, resultPixels, sourcePixels.Length);
        byte[] roadMask = new byte[sourcePixels.Length];

        double metersPerDegreeLatLocal = 111320.0;
        double centerLat = (southLat + northLat) * 0.5;
        double centerLon = (westLon + eastLon) * 0.5;
        double metersPerDegreeLonLocal = 111320.0 * Math.Cos(centerLat * Math.PI / 180.0);
        double tileFracX0 = LonToTileFrac(westLon, TerrainTileProjectionZoom);
        double tileFracX1 = LonToTileFrac(eastLon, TerrainTileProjectionZoom);
        double tileFracY0 = LatToTileFrac(northLat, TerrainTileProjectionZoom);
        double tileFracY1 = LatToTileFrac(southLat, TerrainTileProjectionZoom);

        double lonDeltaPerMeterLocal = 1.0 / Math.Max(0.000000001, metersPerDegreeLonLocal);
        double latDeltaPerMeterLocal = 1.0 / metersPerDegreeLatLocal;

        Vector2 center = GeoToTerrainPixel(
            centerLat,
            centerLon,
            tileFracX0,
            tileFracX1,
            tileFracY0,
            tileFracY1,
            width,
            height);
        Vector2 eastStep = GeoToTerrainPixel(
            centerLat,
            centerLon + lonDeltaPerMeterLocal,
            tileFracX0,
            tileFracX1,
            tileFracY0,
            tileFracY1,
            width,
            height);
        Vector2 northStep = GeoToTerrainPixel(
            centerLat + latDeltaPerMeterLocal,
            centerLon,
            tileFracX0,
            tileFracX1,
            tileFracY0,
            tileFracY1,
            width,
            height);

        float pixelScale = Mathf.Max(0.02f, ((eastStep - center).magnitude + (northStep - center).magnitude) * 0.5f);
        Vector3 accumColor = Vector3.zero;
        int sampleCount = 0;

        var roadWidthByNode = new Dictionary<long, float>();
        foreach (var road in mapData.Roads)
        {
            if (road == null || string.IsNullOrEmpty(road.Highway) || road.NodeIds.Count < 2)
            {
                continue;
            }

            float baseHalfWidthPx = Mathf.Clamp(GetLaneAwareRoadWidth(road) * 0.5f * pixelScale * 0.95f, 1.25f, 24f);
            float wideHalfWidthPx = Mathf.Clamp(GetLaneAwareRoadWidth(road) * 0.5f * pixelScale * 1.7f, 2.5f, 40f);
            foreach (long nodeId in road.NodeIds)
            {
                if (roadWidthByNode.TryGetValue(nodeId, out float existing))
                {
                    if (wideHalfWidthPx > existing)
                    {
                        roadWidthByNode[nodeId] = wideHalfWidthPx;
                    }
                }
                else
                {
                    roadWidthByNode[nodeId] = wideHalfWidthPx;
                }
            }

            for (int i = 0; i < road.NodeIds.Count - 1; i++)
            {
                OSMNode a;
                OSMNode b;
                if (!mapData.Nodes.TryGetValue(road.NodeIds[i], out a) ||
                    !mapData.Nodes.TryGetValue(road.NodeIds[i + 1], out b))
                {
                    continue;
                }

                Vector2 pa = GeoToTerrainPixel(
                    a.Latitude,
                    a.Longitude,
                    tileFracX0,
                    tileFracX1,
                    tileFracY0,
                    tileFracY1,
                    width,
                    height);
                Vector2 pb = GeoToTerrainPixel(
                    b.Latitude,
                    b.Longitude,
                    tileFracX0,
                    tileFracX1,
                    tileFracY0,
                    tileFracY1,
                    width,
                    height);
                SampleRoadFootprint(sourcePixels, width, height, pa, pb, baseHalfWidthPx, ref accumColor, ref sampleCount);
                SampleRoadCap(sourcePixels, width, height, pa, baseHalfWidthPx * 1.1f, ref accumColor, ref sampleCount);
                SampleRoadCap(sourcePixels, width, height, pb, baseHalfWidthPx * 1.1f, ref accumColor, ref sampleCount);
            }
        }

        if (sampleCount == 0)
        {
            return false;
        }

        roadTint = new Color(
            accumColor.x / sampleCount,
            accumColor.y / sampleCount,
            accumColor.z / sampleCount,
            1f);
        Color.RGBToHSV(roadTint, out float roadHue, out float roadSat, out float roadVal);
        roadTint = Color.HSVToRGB(roadHue, Mathf.Clamp01(roadSat * 0.55f), Mathf.Clamp(roadVal * 0.55f, 0.16f, 0.34f));

        foreach (var road in mapData.Roads)
        {
            if (road == null || string.IsNullOrEmpty(road.Highway) || road.NodeIds.Count < 2)
            {
                continue;
            }

            float wideHalfWidthPx = Mathf.Clamp(GetLaneAwareRoadWidth(road) * 0.5f * pixelScale * 1.7f, 2.5f, 40f);
            float maskHalfWidthPx = wideHalfWidthPx * 0.95f;

            for (int i = 0; i < road.NodeIds.Count - 1; i++)
            {
                OSMNode a;
                OSMNode b;
                if (!mapData.Nodes.TryGetValue(road.NodeIds[i], out a) ||
                    !mapData.Nodes.TryGetValue(road.NodeIds[i + 1], out b))
                {
                    continue;
                }

                Vector2 pa = GeoToTerrainPixel(
                    a.Latitude,
                    a.Longitude,
                    tileFracX0,
                    tileFracX1,
                    tileFracY0,
                    tileFracY1,
                    width,
                    height);
                Vector2 pb = GeoToTerrainPixel(
                    b.Latitude,
                    b.Longitude,
                    tileFracX0,
                    tileFracX1,
                    tileFracY0,
                    tileFracY1,
                    width,
                    height);
                CleanRoadFootprint(resultPixels, width, height, pa, pb, wideHalfWidthPx, roadTint);
                CleanRoadCap(resultPixels, width, height, pa, wideHalfWidthPx * 1.15f, roadTint);
                CleanRoadCap(resultPixels, width, height, pb, wideHalfWidthPx * 1.15f, roadTint);
                MarkRoadFootprintMask(roadMask, width, height, pa, pb, maskHalfWidthPx);
                MarkRoadCapMask(roadMask, width, height, pa, maskHalfWidthPx * 1.05f);
                MarkRoadCapMask(roadMask, width, height, pb, maskHalfWidthPx * 1.05f);
            }
        }

        foreach (var usage in BuildRoadNodeUsage(mapData))
        {
            if (usage.Value < 2)
            {
                continue;
            }

            OSMNode node;
            float wideHalfWidthPx;
            if (!mapData.Nodes.TryGetValue(usage.Key, out node) ||
                !roadWidthByNode.TryGetValue(usage.Key, out wideHalfWidthPx))
            {
                continue;
            }

            Vector2 pos = GeoToTerrainPixel(
                node.Latitude,
                node.Longitude,
                tileFracX0,
                tileFracX1,
                tileFracY0,
                tileFracY1,
                width,
                height);
            CleanRoadCap(resultPixels, width, height, pos, wideHalfWidthPx * 1.45f, roadTint);
            MarkRoadCapMask(roadMask, width, height, pos, wideHalfWidthPx * 1.35f);
        }

        processed = new Texture2D(width, height, TextureFormat.RGBA32, false);
        processed.wrapMode = source.wrapMode;
        processed.filterMode = source.filterMode;
        processed.anisoLevel = source.anisoLevel;
        processed.SetPixels32(resultPixels);
        processed.Apply(false, false);
        roadExclusionMask = BuildBinaryRoadMaskTexture(roadMask, width, height, source);
        return true;
    }

    private static Vector2 GeoToTerrainPixel(
        double lat,
        double lon,
        double westFrac,
        double eastFrac,
        double northFrac,
        double southFrac,
        int width,
        int height)
    {
        double tileXFrac = LonToTileFrac(lon, TerrainTileProjectionZoom);
        double tileYFrac = LatToTileFrac(lat, TerrainTileProjectionZoom);
        float u = (float)((tileXFrac - westFrac) / Math.Max(0.000000001, eastFrac - westFrac));
        float v = (float)((southFrac - tileYFrac) / Math.Max(0.000000001, southFrac - northFrac));
        return new Vector2(
            Mathf.Clamp(u * (width - 1), 0f, width - 1),
            Mathf.Clamp(v * (height - 1), 0f, height - 1));
    }

    private static double LonToTileFrac(double lon, int zoom)
    {
        return ((lon + 180.0) / 360.0) * (1 << zoom);
    }

    private static double LatToTileFrac(double lat, int zoom)
    {
        double latRad = lat * Math.PI / 180.0;
        double n = Math.Pow(2.0, zoom);
        return (1.0 - (Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI)) * 0.5 * n;
    }

    private static double TileFracToLon(double tileFrac, int zoom)
    {
        double n = Math.Pow(2.0, zoom);
        return tileFrac / n * 360.0 - 180.0;
    }

    private static double TileFracToLat(double tileFrac, int zoom)
    {
        double n = Math.Pow(2.0, zoom);
        double transformed = 1.0 - (2.0 * tileFrac / n);
        return Math.Atan(Math.Sinh(Math.PI * transformed)) * 180.0 / Math.PI;
    }

    private static void SampleRoadFootprint(
        Color32[] pixels,
        int width,
        int height,
        Vector2 a,
        Vector2 b,
        float halfWidthPx,
        ref Vector3 accum,
        ref int samples)
    {
        int pad = Mathf.Max(1, Mathf.CeilToInt(halfWidthPx));
        int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, b.x)) - pad, 0, width - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, b.x)) + pad, 0, width - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, b.y)) - pad, 0, height - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, b.y)) + pad, 0, height - 1);
        float halfWidthSqr = halfWidthPx * halfWidthPx;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float distanceSqr = DistanceToSegmentSqr(new Vector2(x + 0.5f, y + 0.5f), a, b);
                if (distanceSqr > halfWidthSqr)
                {
                    continue;
                }

                Color sample = pixels[y * width + x];
                accum += new Vector3(sample.r, sample.g, sample.b);
                samples++;
            }
        }
    }

    private static void CleanRoadFootprint(
        Color32[] pixels,
        int width,
        int height,
        Vector2 a,
        Vector2 b,
        float halfWidthPx,
        Color roadTint)
    {
        int pad = Mathf.Max(1, Mathf.CeilToInt(halfWidthPx));
        int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, b.x)) - pad, 0, width - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, b.x)) + pad, 0, width - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, b.y)) - pad, 0, height - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, b.y)) + pad, 0, height - 1);
        float halfWidthSqr = halfWidthPx * halfWidthPx;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float distanceSqr = DistanceToSegmentSqr(new Vector2(x + 0.5f, y + 0.5f), a, b);
                if (distanceSqr > halfWidthSqr)
                {
                    continue;
                }

                int index = y * width + x;
                float distance = Mathf.Sqrt(distanceSqr);
                float blend = Mathf.Clamp01(1f - distance / Mathf.Max(0.5f, halfWidthPx));
                Color replacement = Color.Lerp(pixels[index], roadTint, 0.45f + blend * 0.35f);
                pixels[index] = replacement;
            }
        }
    }

    private static void SampleRoadCap(
        Color32[] pixels,
        int width,
        int height,
        Vector2 center,
        float radiusPx,
        ref Vector3 accum,
        ref int samples)
    {
        int pad = Mathf.Max(1, Mathf.CeilToInt(radiusPx));
        int minX = Mathf.Clamp(Mathf.FloorToInt(center.x) - pad, 0, width - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(center.x) + pad, 0, width - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(center.y) - pad, 0, height - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(center.y) + pad, 0, height - 1);
        float radiusSqr = radiusPx * radiusPx;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float dx = (x + 0.5f) - center.x;
                float dy = (y + 0.5f) - center.y;
                if ((dx * dx + dy * dy) > radiusSqr)
                {
                    continue;
                }

                Color sample = pixels[y * width + x];
                accum += new Vector3(sample.r, sample.g, sample.b);
                samples++;
            }
        }
    }

    private static void CleanRoadCap(
        Color32[] pixels,
        int width,
        int height,
        Vector2 center,
        float radiusPx,
        Color roadTint)
    {
        int pad = Mathf.Max(1, Mathf.CeilToInt(radiusPx));
        int minX = Mathf.Clamp(Mathf.FloorToInt(center.x) - pad, 0, width - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(center.x) + pad, 0, width - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(center.y) - pad, 0, height - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(center.y) + pad, 0, height - 1);
        float radiusSqr = radiusPx * radiusPx;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float dx = (x + 0.5f) - center.x;
                float dy = (y + 0.5f) - center.y;
                float distanceSqr = dx * dx + dy * dy;
                if (distanceSqr > radiusSqr)
                {
                    continue;
                }

                int index = y * width + x;
                float distance = Mathf.Sqrt(distanceSqr);
                float blend = Mathf.Clamp01(1f - distance / Mathf.Max(0.5f, radiusPx));
                Color replacement = Color.Lerp(pixels[index], roadTint, 0.5f + blend * 0.35f);
                pixels[index] = replacement;
            }
        }
    }

    private static void MarkRoadFootprintMask(
        byte[] mask,
        int width,
        int height,
        Vector2 a,
        Vector2 b,
        float halfWidthPx)
    {
        if (mask == null || mask.Length < width * height)
        {
            return;
        }

        int pad = Mathf.Max(1, Mathf.CeilToInt(halfWidthPx));
        int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, b.x)) - pad, 0, width - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, b.x)) + pad, 0, width - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, b.y)) - pad, 0, height - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, b.y)) + pad, 0, height - 1);
        float halfWidthSqr = halfWidthPx * halfWidthPx;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float distanceSqr = DistanceToSegmentSqr(new Vector2(x + 0.5f, y + 0.5f), a, b);
                if (distanceSqr > halfWidthSqr)
                {
                    continue;
                }

                mask[y * width + x] = 255;
            }
        }
    }

    private static void MarkRoadCapMask(
        byte[] mask,
        int width,
        int height,
        Vector2 center,
        float radiusPx)
    {
        if (mask == null || mask.Length < width * height)
        {
            return;
        }

        int pad = Mathf.Max(1, Mathf.CeilToInt(radiusPx));
        int minX = Mathf.Clamp(Mathf.FloorToInt(center.x) - pad, 0, width - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(center.x) + pad, 0, width - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(center.y) - pad, 0, height - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(center.y) + pad, 0, height - 1);
        float radiusSqr = radiusPx * radiusPx;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float dx = (x + 0.5f) - center.x;
                float dy = (y + 0.5f) - center.y;
                if ((dx * dx + dy * dy) > radiusSqr)
                {
                    continue;
                }

                mask[y * width + x] = 255;
            }
        }
    }

    private static Texture2D BuildBinaryRoadMaskTexture(byte[] mask, int width, int height, Texture2D sourceTexture)
    {
        if (mask == null || mask.Length < width * height || width <= 1 || height <= 1)
        {
            return null;
        }

        Color32[] pixels = new Color32[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            byte value = mask[i];
            pixels[i] = new Color32(value, value, value, value);
        }

        Texture2D binaryMask = new Texture2D(width, height, TextureFormat.RGBA32, false);
        binaryMask.wrapMode = sourceTexture != null ? sourceTexture.wrapMode : TextureWrapMode.Clamp;
        binaryMask.filterMode = FilterMode.Point;
        binaryMask.SetPixels32(pixels);
        binaryMask.Apply(false, false);
        return binaryMask;
    }

    private static float DistanceToSegmentSqr(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float lengthSqr = ab.sqrMagnitude;
        if (lengthSqr <= 0.0001f)
        {
            return (p - a).sqrMagnitude;
        }

        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / lengthSqr);
        Vector2 closest = a + ab * t;
        return (p - closest).sqrMagnitude;
    }

    public void ClearRoofDiskCache()
    {
        try
        {
            string diskDir = System.IO.Path.Combine(GameSettings.CacheMapAssetsRoot, "AutonomousMaskCache", "roof");
            if (System.IO.Directory.Exists(diskDir))
            {
                foreach (string f in System.IO.Directory.GetFiles(diskDir))
                    System.IO.File.Delete(f);
            }
            Debug.Log("[MapRenderer] Roof disk cache cleared.");
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[MapRenderer] ClearRoofDiskCache failed: " + e.Message);
        }
    }

    [ContextMenu("Rebuild Roof Masks (Clear Cache)")]
    public void RemoveAllDetectionOverlays()
    {
        var overlayNames = new HashSet<string>
        {
            "AutoRoofMaskOverlay", "AutoTreeMaskOverlay", "AutoRoofPinsOverlay",
            "MaskBuildings", SatelliteCapName
        };
        var overlayHosts = new HashSet<Transform>(_autonomousRoofMaskTextureByHost.Keys);
        foreach (var key in _autonomousTreeMaskTextureByHost.Keys) overlayHosts.Add(key);
        foreach (var key in _compositeCapTextureByHost.Keys) overlayHosts.Add(key);

        foreach (Transform host in overlayHosts)
        {
            if (host == null) continue;
            for (int i = host.childCount - 1; i >= 0; i--)
            {
                Transform child = host.GetChild(i);
                if (child != null && overlayNames.Contains(child.name))
                    Destroy(child.gameObject);
            }
        }

        foreach (var tex in _autonomousRoofMaskTextureByHost.Values) { if (tex != null) Destroy(tex); }
        foreach (var tex in _autonomousTreeMaskTextureByHost.Values) { if (tex != null) Destroy(tex); }
        foreach (var tex in _compositeCapTextureByHost.Values) { if (tex != null) Destroy(tex); }

        _autonomousRoofMaskTextureByHost.Clear();
        _autonomousRoofCountByHost.Clear();
        _autonomousTreeMaskTextureByHost.Clear();
        _autonomousTreeCountByHost.Clear();
        _compositeCapTextureByHost.Clear();
        foreach (Transform host in new List<Transform>(_maskBuildingRootByHost.Keys)) RemoveMaskSourcedBuildingsForHost(host);
        _maskBuildingRootByHost.Clear();
        TotalRoofsDetected = 0;

        Debug.Log("[MapRenderer] All detection overlays removed. Satellite + roads showing.");
    }

    public void RebuildRoofMasksNow()
    {
        ClearRoofDiskCache();
        _autonomousMaskProfileSignatureCached = null;
        _autonomousMaskProfileHashCached = null;

        foreach (var kvp in _autonomousRoofMaskTextureByHost)
        {
            if (kvp.Value != null) Destroy(kvp.Value);
            if (kvp.Key != null)
            {
                foreach (Transform child in kvp.Key)
                {
                    if (child != null && child.name == "AutoRoofMaskOverlay")
                        Destroy(child.gameObject);
                }
            }
        }
        _autonomousRoofMaskTextureByHost.Clear();
        _autonomousRoofCountByHost.Clear();
        _roofDetectedIds.Clear();
        TotalRoofsDetected = 0;

        int rebuilt = FindAndRebuildAllTiles();
        Debug.Log("[MapRenderer] Roof masks rebuilt for " + rebuilt + " tile(s). " + TotalRoofsDetected + " roofs detected.");
    }

    /// <summary>
    /// Scans all tile terrain contexts and their child objects,
    /// regenerating roof masks for each.
    /// If frustumPlanes is provided, only rebuilds tiles visible within the camera frustum.
    /// Returns the number of tiles processed.
    /// </summary>
    private int FindAndRebuildAllTiles(Plane[] frustumPlanes = null)
    {
        HashSet<Transform> processedHosts = new HashSet<Transform>();

        foreach (var kvp in _terrainTextureContextByOwner)
        {
            if (kvp.Key != null)
            {
                processedHosts.Add(kvp.Key);
            }
        }

        if (processedHosts.Count == 0)
        {
            TileTerrainData[] tiles = FindObjectsByType<TileTerrainData>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var tile in tiles)
            {
                if (tile == null || tile.satelliteTexture == null) continue;
                Texture2D mask = _roadExclusionMaskByOwner.TryGetValue(tile.transform, out Texture2D m) ? m : null;
                _terrainTextureContextByOwner[tile.transform] = new TerrainTextureContext(
                    tile.satelliteTexture, mask, tile.southLat, tile.westLon, tile.northLat, tile.eastLon);
                processedHosts.Add(tile.transform);
            }
        }

        int rebuilt = 0;
        foreach (Transform host in processedHosts)
        {
            if (host == null) continue;
            MeshRenderer[] renderers = host.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer == null) continue;
                bool isValidMesh = false;
                for (int i = 0; i < TileMeshNames.Length; i++)
                {
                    if (renderer.gameObject.name == TileMeshNames[i])
                    {
                        isValidMesh = true;
                        break;
                    }
                }

                if (!isValidMesh) continue;

                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = filter?.sharedMesh;
                if (mesh == null) continue;

                if (frustumPlanes != null)
                {
                    Bounds worldBounds = TransformBoundsToWorld(mesh.bounds, renderer.transform.localToWorldMatrix);
                    if (!GeometryUtility.TestPlanesAABB(frustumPlanes, worldBounds))
                    {
                        continue;
                    }
                }

                TryGenerateAutonomousRoofMasks(host, renderer.transform, mesh);
                rebuilt++;
            }
        }
        return rebuilt;
    }
}
