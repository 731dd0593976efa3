using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using TMPro;

#if UNITY_WEBP
using WebP;
#endif

public partial class MapRenderer : MonoBehaviour
{
    private static bool TryTerrainPixelToGeo(TerrainTextureContext context, int px, int py, out double lat, out double lon)
    {
        lat = 0d;
        lon = 0d;

        if (!context.IsValid || context.Texture == null)
            return false;

        int width = context.Texture.width;
        int height = context.Texture.height;
        if (width <= 1 || height <= 1)
            return false;

        double westX = LonToTileFrac(context.WestLon, TerrainTileProjectionZoom);
        double eastX = LonToTileFrac(context.EastLon, TerrainTileProjectionZoom);
        double northY = LatToTileFrac(context.NorthLat, TerrainTileProjectionZoom);
        double southY = LatToTileFrac(context.SouthLat, TerrainTileProjectionZoom);

        double u = Mathf.Clamp01(px / (float)(width - 1));
        double v = Mathf.Clamp01(py / (float)(height - 1));
        double xTile = westX + (eastX - westX) * u;
        double yTile = southY + (northY - southY) * v;
        lon = TileFracToLon(xTile, TerrainTileProjectionZoom);
        lat = TileFracToLat(yTile, TerrainTileProjectionZoom);
        return true;
    }

    void RemoveAutonomousRoofMaskForHost(Transform maskHost)
    {
        if (maskHost == null)
            return;

        RemoveAutonomousRoofPinsForHost(maskHost);

        for (int i = maskHost.childCount - 1; i >= 0; i--)
        {
            Transform child = maskHost.GetChild(i);
            if (child != null && child.name == "AutoRoofMaskOverlay")
                Destroy(child.gameObject);
        }

        if (_autonomousRoofMaskTextureByHost.TryGetValue(maskHost, out Texture2D maskTexture))
        {
            if (maskTexture != null)
                Destroy(maskTexture);
            _autonomousRoofMaskTextureByHost.Remove(maskHost);
        }

        if (_autonomousRoofCountByHost.ContainsKey(maskHost))
        {
            _autonomousRoofCountByHost.Remove(maskHost);
            RecalculateAutonomousRoofTotals();
        }

        RemoveMaskSourcedBuildingsForHost(maskHost);
    }

    void RemoveAutonomousRoofPinsForHost(Transform maskHost)
    {
        if (maskHost == null)
            return;

        for (int i = maskHost.childCount - 1; i >= 0; i--)
        {
            Transform child = maskHost.GetChild(i);
            if (child == null) continue;
            if (child.name != "AutoRoofPinsOverlay") continue;

            var mf = child.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
                Destroy(mf.sharedMesh);

            Destroy(child.gameObject);
        }
    }

    private static float EstimateMaskBuildingHeight(float areaM2, int componentId)
    {
        float baseHeight;
        if (areaM2 < 800f)
            baseHeight = 3.5f;
        else if (areaM2 < 2000f)
            baseHeight = 5.0f;
        else
            baseHeight = 6.5f;

        uint h = (uint)componentId * 374761393u + (uint)(componentId * 3) * 1234567u;
        float jitter = ((h & 0xFFFF) / 65535f) * 1.0f - 0.5f;
        return Mathf.Clamp(baseHeight + jitter, 2.5f, 8.5f);
    }

    private static PinRoofKind InferMaskRoofKind(float worldWidth, float worldDepth)
    {
        float aspect = worldWidth > worldDepth
            ? worldWidth / Mathf.Max(1f, worldDepth)
            : worldDepth / Mathf.Max(1f, worldWidth);
        if (aspect > 1.6f)
            return PinRoofKind.Gable;
        return PinRoofKind.Hip;
    }

    List<MaskRoofComponent> ExtractMaskRoofComponents(Texture2D roofMaskTexture, TerrainTextureContext context, int stride, double m2PerStridedPixel, out bool[] filteredGrid, out int outGridW, out int outGridH)
    {
        filteredGrid = null;
        outGridW = 0;
        outGridH = 0;

        var result = new List<MaskRoofComponent>(64);
        if (roofMaskTexture == null || !context.IsValid)
            return result;

        Color32[] pixels;
        try { pixels = roofMaskTexture.GetPixels32(); }
        catch { return result; }

        int width = roofMaskTexture.width;
        int height = roofMaskTexture.height;
        if (width <= 1 || height <= 1 || pixels == null || pixels.Length < width * height)
            return result;

        Color32[] roadPixels = null;
        if (context.RoadExclusionMask != null)
        {
            int roadMaskWidth = context.RoadExclusionMask.width;
            int roadMaskHeight = context.RoadExclusionMask.height;
            if (roadMaskWidth == width && roadMaskHeight == height)
            {
                try { roadPixels = context.RoadExclusionMask.GetPixels32(); }
                catch { roadPixels = null; }

                if (roadPixels != null && roadPixels.Length < width * height)
                    roadPixels = null;
            }
        }

        int gridW = Mathf.Max(1, (width + stride - 1) / stride);
        int gridH = Mathf.Max(1, (height + stride - 1) / stride);
        var grid = new bool[gridW * gridH];
        for (int gy = 0; gy < gridH; gy++)
        {
            int py0 = gy * stride;
            int py1 = Mathf.Min(height, py0 + stride);
            for (int gx = 0; gx < gridW; gx++)
            {
                int px0 = gx * stride;
                int px1 = Mathf.Min(width, px0 + stride);
                int hits = 0;
                for (int py = py0; py < py1; py++)
                {
                    int rowIndex = py * width;
                    for (int px = px0; px < px1; px++)
                    {
                        int pixelIndex = rowIndex + px;
                        if (roadPixels != null)
                        {
                            Color32 roadPixel = roadPixels[pixelIndex];
                            if (roadPixel.a > 120 || roadPixel.r > 120)
                                continue;
                        }
                        Color32 c = pixels[pixelIndex];
                        if (c.a > 0x7F || c.r > 0x7F || c.g > 0x7F || c.b > 0x7F)
                            hits++;
                    }
                }

                grid[gy * gridW + gx] = hits > 0;
            }
        }

        var filtered = new bool[grid.Length];
        for (int gy = 0; gy < gridH; gy++)
        for (int gx = 0; gx < gridW; gx++)
        {
            int idx = gy * gridW + gx;
            if (!grid[idx]) continue;

            int neighbors = 0;
            for (int dy = -1; dy <= 1; dy++)
            {
                int ny = gy + dy;
                if (ny < 0 || ny >= gridH) continue;
                for (int dx = -1; dx <= 1; dx++)
                {
                    int nx = gx + dx;
                    if (nx < 0 || nx >= gridW) continue;
                    if (dx == 0 && dy == 0) continue;
                    if (grid[ny * gridW + nx]) neighbors++;
                }
            }

            if (neighbors >= 2)
                filtered[idx] = true;
        }

        var visited = new int[filtered.Length];
        for (int i = 0; i < visited.Length; i++) visited[i] = -1;
        var queue = new int[filtered.Length];

        int nextId = 0;
        for (int start = 0; start < filtered.Length; start++)
        {
            if (!filtered[start] || visited[start] != -1) continue;

            int head = 0, tail = 0;
            queue[tail++] = start;
            visited[start] = -3;

            long sumGx = 0, sumGy = 0;
            int count = 0;
            int minGx = start % gridW, maxGx = minGx;
            int minGy = start / gridW, maxGy = minGy;

            while (head < tail)
            {
                int cur = queue[head++];
                int gx = cur % gridW;
                int gy = cur / gridW;
                count++;
                sumGx += gx;
                sumGy += gy;
                if (gx < minGx) minGx = gx;
                if (gx > maxGx) maxGx = gx;
                if (gy < minGy) minGy = gy;
                if (gy > maxGy) maxGy = gy;

                if (gx > 0)
                {
                    int ni = cur - 1;
                    if (filtered[ni] && visited[ni] == -1) { visited[ni] = -3; queue[tail++] = ni; }
                }
                if (gx < gridW - 1)
                {
                    int ni = cur + 1;
                    if (filtered[ni] && visited[ni] == -1) { visited[ni] = -3; queue[tail++] = ni; }
                }
                if (gy > 0)
                {
                    int ni = cur - gridW;
                    if (filtered[ni] && visited[ni] == -1) { visited[ni] = -3; queue[tail++] = ni; }
                }
                if (gy < gridH - 1)
                {
                    int ni = cur + gridW;
                    if (filtered[ni] && visited[ni] == -1) { visited[ni] = -3; queue[tail++] = ni; }
                }
            }

            int minCells = Mathf.Max(3, autonomousRoofPinMinComponentCells);
            if (count < minCells)
            {
                for (int t = 0; t < tail; t++) visited[queue[t]] = -2;
                continue;
            }

            for (int t = 0; t < tail; t++)
                visited[queue[t]] = nextId;

            int sampleMinPx = Mathf.Clamp(minGx * stride, 0, width - 1);
            int sampleMinPy = Mathf.Clamp(minGy * stride, 0, height - 1);
            int sampleMaxPx = Mathf.Clamp(maxGx * stride + stride - 1, 0, width - 1);
            int sampleMaxPy = Mathf.Clamp(maxGy * stride + stride - 1, 0, height - 1);
            int centroidPx = Mathf.Clamp((int)(sumGx / count) * stride + stride / 2, 0, width - 1);
            int centroidPy = Mathf.Clamp((int)(sumGy / count) * stride + stride / 2, 0, height - 1);

            TryTerrainPixelToWorld(context, sampleMinPx, sampleMinPy, out Vector3 wmin);
            TryTerrainPixelToWorld(context, sampleMaxPx, sampleMaxPy, out Vector3 wmax);
            TryTerrainPixelToWorld(context, centroidPx, centroidPy, out Vector3 wcentroid);

            result.Add(new MaskRoofComponent
            {
                Id = nextId,
                CellCount = count,
                MinGx = minGx, MinGy = minGy, MaxGx = maxGx, MaxGy = maxGy,
                CentroidGx = (int)(sumGx / count),
                CentroidGy = (int)(sumGy / count),
                AreaM2 = (float)(count * m2PerStridedPixel),
                WorldMin = wmin,
                WorldMax = wmax,
                WorldCentroid = wcentroid,
                HasOsmOverlap = false
            });

            nextId++;
        }

        filteredGrid = filtered;
        outGridW = gridW;
        outGridH = gridH;
        return result;
    }

    void ClassifyComponentsAgainstOsm(List<MaskRoofComponent> components, OSMMapData mapData, TerrainTextureContext context)
    {
        if (components == null || components.Count == 0) return;
        if (mapData?.Buildings == null || mapData.Buildings.Count == 0 || mapData.Nodes == null) return;

        var footprints = new List<(List<Vector2> pts, int minPx, int minPy, int maxPx, int maxPy)>(mapData.Buildings.Count);
        foreach (var b in mapData.Buildings)
        {
            if (TryBuildBuildingPixelFootprint(b, mapData, context, out var pts, out var minPx, out var minPy, out var maxPx, out var maxPy))
                footprints.Add((pts, minPx, minPy, maxPx, maxPy));
        }

        if (footprints.Count == 0) return;

        int roofW = context.Texture.width;
        int roofH = context.Texture.height;
        int stride = Mathf.Clamp(autonomousRoofPinMaskStride, 1, 12);

        for (int i = 0; i < components.Count; i++)
        {
            MaskRoofComponent comp = components[i];
            int centroidPx = Mathf.Clamp(comp.CentroidGx * stride + stride / 2, 0, roofW - 1);
            int centroidPy = Mathf.Clamp(comp.CentroidGy * stride + stride / 2, 0, roofH - 1);
            foreach (var (pts, minPx, minPy, maxPx, maxPy) in footprints)
            {
                if (centroidPx < minPx || centroidPx > maxPx) continue;
                if (centroidPy < minPy || centroidPy > maxPy) continue;
                if (!PointInPolygonXY(pts, centroidPx + 0.5f, centroidPy + 0.5f)) continue;
                comp.HasOsmOverlap = true;
                break;
            }
            components[i] = comp;
        }
    }

    Mesh BuildMaskSourcedBuildingMesh(MaskRoofComponent comp, bool[] filteredGrid, int gridW, int gridH, TerrainTextureContext context, int stride, float cellWorldW, float cellWorldD, float terrainY, float height, PinRoofKind roofKind)
    {
        float wallTopY = terrainY + height;
        int srcW = context.Texture != null ? context.Texture.width : 1;
        int srcH = context.Texture != null ? context.Texture.height : 1;

        var cornerCache = new Dictionary<int, Vector3>(comp.CellCount * 2);
        Vector3 cornerWorld(int cgx, int cgy)
        {
            int key = cgy * (gridW + 1) + cgx;
            if (cornerCache.TryGetValue(key, out var cached)) return cached;
            int srcPx = Mathf.Clamp(cgx * stride, 0, srcW - 1);
            int srcPy = Mathf.Clamp(cgy * stride, 0, srcH - 1);
            TryTerrainPixelToWorld(context, srcPx, srcPy, out Vector3 w);
            cornerCache[key] = w;
            return w;
        }

        var verts = new List<Vector3>(comp.CellCount * 4);
        var tris = new List<int>(comp.CellCount * 12);

        int[] ndx = { -1, +1, 0, 0 };
        int[] ndy = { 0, 0, -1, +1 };
        int[,] edgeCornerDx = { { 0, 0 }, { 1, 1 }, { 0, 1 }, { 0, 1 } };
        int[,] edgeCornerDy = { { 0, 1 }, { 0, 1 }, { 0, 0 }, { 1, 1 } };

        for (int gy = comp.MinGy; gy <= comp.MaxGy; gy++)
        {
            if (gy < 0 || gy >= gridH) continue;
            for (int gx = comp.MinGx; gx <= comp.MaxGx; gx++)
            {
                if (gx < 0 || gx >= gridW) continue;
                if (!filteredGrid[gy * gridW + gx]) continue;

                for (int k = 0; k < 4; k++)
                {
                    int nx = gx + ndx[k];
                    int ny = gy + ndy[k];
                    bool isInside = nx >= 0 && nx < gridW && ny >= 0 && ny < gridH
                                    && filteredGrid[ny * gridW + nx];
                    if (isInside) continue;

                    Vector3 cA = cornerWorld(gx + edgeCornerDx[k, 0], gy + edgeCornerDy[k, 0]);
                    Vector3 cB = cornerWorld(gx + edgeCornerDx[k, 1], gy + edgeCornerDy[k, 1]);

                    float botA = cA.y - 0.35f;
                    float botB = cB.y - 0.35f;
                    int baseIdx = verts.Count;

                    verts.Add(new Vector3(cA.x, botA, cA.z));
                    verts.Add(new Vector3(cB.x, botB, cB.z));
                    verts.Add(new Vector3(cA.x, wallTopY, cA.z));
                    verts.Add(new Vector3(cB.x, wallTopY, cB.z));

                    tris.Add(baseIdx + 0); tris.Add(baseIdx + 2); tris.Add(baseIdx + 1);
                    tris.Add(baseIdx + 1); tris.Add(baseIdx + 2); tris.Add(baseIdx + 3);
                    tris.Add(baseIdx + 0); tris.Add(baseIdx + 1); tris.Add(baseIdx + 2);
                    tris.Add(baseIdx + 1); tris.Add(baseIdx + 3); tris.Add(baseIdx + 2);
                }
            }
        }

        if (verts.Count < 3)
            return null;

        var mesh = new Mesh
        {
            name = $"MaskBuildingMesh_{comp.Id}",
            indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
        };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    Mesh BuildMaskSourcedRoofMesh(MaskRoofComponent comp, bool[] filteredGrid, int gridW, int gridH, TerrainTextureContext context, int stride, float terrainY, float height, PinRoofKind roofKind)
    {
        float eaveY = terrainY + height + 0.02f;
        float ridgeRise = Mathf.Clamp(height * 0.055f, 0.3f, 2.1f);
        float ridgeY = roofKind == PinRoofKind.Flat ? 0f : Mathf.Clamp(ridgeRise, 0.25f, 4.4f);

        float minX = Mathf.Min(comp.WorldMin.x, comp.WorldMax.x);
        float maxX = Mathf.Max(comp.WorldMin.x, comp.WorldMax.x);
        float minZ = Mathf.Min(comp.WorldMin.z, comp.WorldMax.z);
        float maxZ = Mathf.Max(comp.WorldMin.z, comp.WorldMax.z);
        float worldWidth = Mathf.Max(1f, maxX - minX);
        float worldDepth = Mathf.Max(1f, maxZ - minZ);

        int srcW = context.Texture != null ? context.Texture.width : 1;
        int srcH = context.Texture != null ? context.Texture.height : 1;

        var cornerVertex = new Dictionary<int, int>(comp.CellCount * 2);
        var verts = new List<Vector3>(comp.CellCount * 4);
        var uvs = new List<Vector2>(comp.CellCount * 4);
        var tris = new List<int>(comp.CellCount * 6);

        int ensureCornerVertex(int cgx, int cgy)
        {
            int key = cgy * (gridW + 1) + cgx;
            if (cornerVertex.TryGetValue(key, out int existing))
                return existing;

            int srcPx = Mathf.Clamp(cgx * stride, 0, srcW - 1);
            int srcPy = Mathf.Clamp(cgy * stride, 0, srcH - 1);
            TryTerrainPixelToWorld(context, srcPx, srcPy, out Vector3 worldPos);

            float u = Mathf.Clamp01((worldPos.x - minX) / worldWidth);
            float v = Mathf.Clamp01((worldPos.z - minZ) / worldDepth);
            float ridgeOffset = roofKind == PinRoofKind.Flat ? 0f : EvaluatePinRoofProfile(roofKind, u, v);
            float y = eaveY + ridgeOffset * ridgeY;

            int vi = verts.Count;
            verts.Add(new Vector3(worldPos.x, y, worldPos.z));
            uvs.Add(new Vector2(u, v));
            cornerVertex[key] = vi;

            return vi;
        }

        for (int gy = comp.MinGy; gy <= comp.MaxGy; gy++)
        {
            if (gy < 0 || gy >= gridH) continue;
            for (int gx = comp.MinGx; gx <= comp.MaxGx; gx++)
            {
                if (gx < 0 || gx >= gridW) continue;
                if (!filteredGrid[gy * gridW + gx]) continue;

                int[] cx = { gx, gx + 1, gx,     gx + 1 };
                int[] cy = { gy, gy,     gy + 1, gy + 1 };
                int[] idx = new int[4];
                for (int k = 0; k < 4; k++)
                    idx[k] = ensureCornerVertex(cx[k], cy[k]);

                tris.Add(idx[0]); tris.Add(idx[2]); tris.Add(idx[1]);
                tris.Add(idx[1]); tris.Add(idx[2]); tris.Add(idx[3]);
            }
        }

        if (tris.Count < 3)
            return null;

        var mesh = new Mesh { name = $"MaskRoofMesh_{comp.Id}", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(verts);
        mesh.uv = uvs.ToArray();
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    void RemoveMaskSourcedBuildingsForHost(Transform maskHost)
    {
        if (_maskBuildingRootByHost.TryGetValue(maskHost, out GameObject existing))
        {
            if (existing != null)
            {
                foreach (MeshFilter mf in existing.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null) Destroy(mf.sharedMesh);
                Destroy(existing);
            }
            _maskBuildingRootByHost.Remove(maskHost);
        }
    }

    void ApplyMaskSourcedBuildingsToHost(Transform maskHost, TerrainTextureContext context, Texture2D roofMaskTexture)
    {
        RemoveMaskSourcedBuildingsForHost(maskHost);
        if (!useRoofMaskBuildings) return;
        if (maskHost == null || roofMaskTexture == null || !context.IsValid) return;
        if (_lastMapData == null) return;

        int stride = Mathf.Clamp(autonomousRoofPinMaskStride, 1, 12);
        double m2PerStridedPixel = 1d;
        float worldCellW = 0.5f;
        float worldCellD = 0.5f;
        int maskWidth = roofMaskTexture.width;
        int maskHeight = roofMaskTexture.height;
        int midRow = Mathf.Clamp(maskHeight / 2, 0, maskHeight - 1);
        int midCol = Mathf.Clamp(maskWidth / 2, 0, maskWidth - 1);

        if (TryTerrainPixelToWorld(context, 0, midRow, out Vector3 wa)
            && TryTerrainPixelToWorld(context, Mathf.Min(maskWidth - 1, stride), midRow, out Vector3 wb)
            && TryTerrainPixelToWorld(context, midCol, 0, out Vector3 wc)
            && TryTerrainPixelToWorld(context, midCol, Mathf.Min(maskHeight - 1, stride), out Vector3 wd))
        {
            worldCellW = Mathf.Max(0.08f, Vector2.Distance(new Vector2(wa.x, wa.z), new Vector2(wb.x, wb.z)));
            worldCellD = Mathf.Max(0.08f, Vector2.Distance(new Vector2(wc.x, wc.z), new Vector2(wd.x, wd.z)));
            m2PerStridedPixel = worldCellW * worldCellD;
        }

        var components = ExtractMaskRoofComponents(roofMaskTexture, context, stride, m2PerStridedPixel,
            out bool[] filteredGrid, out int gridW, out int gridH);
        if (components.Count == 0) return;
        if (filteredGrid == null) return;

        ClassifyComponentsAgainstOsm(components, _lastMapData, context);

        var root = new GameObject("MaskBuildings");
        root.transform.position = Vector3.zero;
        root.transform.rotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;
        root.isStatic = false;

        int groundMask = 1 << MapGroundLayerIndex();

        foreach (var comp in components)
        {
            if (comp.HasOsmOverlap || comp.AreaM2 < 40f) continue;

            float terrainY = comp.WorldCentroid.y;
            bool hasCentroidGroundY = TrySampleTerrainYFromElevGrid(comp.WorldCentroid, out float terrCentroid)
                                      || TrySampleTerrainYAtWorld(comp.WorldCentroid, groundMask, out terrCentroid);
            if (hasCentroidGroundY)
                terrainY = terrCentroid;

            float height = EstimateMaskBuildingHeight(comp.AreaM2, comp.Id);

            float worldWidth = Mathf.Abs(comp.WorldMax.x - comp.WorldMin.x);
            float worldDepth = Mathf.Abs(comp.WorldMax.z - comp.WorldMin.z);
            PinRoofKind roofKind = InferMaskRoofKind(worldWidth, worldDepth);

            Mesh buildingMesh = BuildMaskSourcedBuildingMesh(comp, filteredGrid, gridW, gridH, context, stride, worldCellW, worldCellD, terrainY, height, roofKind);
            if (buildingMesh != null && buildingMesh.vertexCount >= 3)
            {
                float wallJitter = Mathf.Lerp(-0.08f, 0.08f, (comp.Id & 0xFF) / 255f);
                Color wallCol = new Color(0.66f + wallJitter, 0.62f + wallJitter, 0.56f + wallJitter);

                var go = new GameObject($"MaskBuilding_{comp.Id}");
                go.transform.SetParent(root.transform, false);
                go.isStatic = false;
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = buildingMesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = CloneMat(matBuilding, wallCol);
                if (mr.sharedMaterial != null && mr.sharedMaterial.HasProperty("_Smoothness"))
                    mr.sharedMaterial.SetFloat("_Smoothness", 0f);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
                var mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = buildingMesh;
                mc.convex = false;
            }

            if (usePinRoofPrototype)
            {
                Mesh roofMesh = BuildMaskSourcedRoofMesh(comp, filteredGrid, gridW, gridH, context, stride, terrainY, height, roofKind);
                if (roofMesh != null && roofMesh.vertexCount >= 3)
                {
                    float roofJitter = Mathf.Lerp(-0.05f, 0.05f, (comp.Id * 7 & 0xFF) / 255f);
                    Color roofCol = new Color(0.72f + roofJitter, 0.55f + roofJitter, 0.42f + roofJitter);

                    var go = new GameObject($"MaskRoof_{comp.Id}");
                    go.transform.SetParent(root.transform, false);
                    go.isStatic = false;
                    var mf = go.AddComponent<MeshFilter>();
                    mf.sharedMesh = roofMesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = CloneMat(matBuilding, roofCol);
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    mr.receiveShadows = true;
                }
            }
        }

        _maskBuildingRootByHost[maskHost] = root;
    }

    void RemoveAutonomousTreeMaskForHost(Transform maskHost)
    {
        if (maskHost == null)
            return;

        for (int i = maskHost.childCount - 1; i >= 0; i--)
        {
            Transform child = maskHost.GetChild(i);
            if (child != null && child.name == "AutoTreeMaskOverlay")
                Destroy(child.gameObject);
        }

        if (_autonomousTreeMaskTextureByHost.TryGetValue(maskHost, out Texture2D maskTexture))
        {
            if (maskTexture != null)
                Destroy(maskTexture);
            _autonomousTreeMaskTextureByHost.Remove(maskHost);
        }

        if (_autonomousTreeCountByHost.ContainsKey(maskHost))
        {
            _autonomousTreeCountByHost.Remove(maskHost);
            RecalculateAutonomousTreeTotals();
        }
    }

    void PrepareRoadPhaseMaterials(Transform owner)
    {
        Color roadTint = _roadTintByOwner.TryGetValue(owner, out Color tint)
            ? tint
            : new Color(0.21f, 0.19f, 0.18f);

        _activeRoadMajorMat = CreateRoadTintVariant(matRoadMajor, roadTint, 0.28f);
        _activeRoadMinorMat = CreateRoadTintVariant(matRoadMinor, roadTint, 0.32f);
        _activeRoadTunnelMat = CreateRoadTintVariant(matRoadTunnel, Color.Lerp(roadTint, Color.black, 0.25f), 0.36f);
        _activeRoadFootpathMat = CreateRoadTintVariant(matFootpath,
            Color.Lerp(roadTint, new Color(0.6f, 0.58f, 0.52f), 0.6f), 0.18f);
        _activeJunctionMat = CreateRoadTintVariant(matJunction != null ? matJunction : matRoadMajor, roadTint, 0.3f);
        _activeLaneWithLaneWithMat = CreateRoadTintVariant(matLaneWithLaneWith, roadTint, 0.20f);
        _activeLaneWithLaneAgainstMat = CreateRoadTintVariant(matLaneWithLaneAgainst, roadTint, 0.20f);
        _activeLaneWithRoadEdgeMat = CreateRoadTintVariant(matLaneWithRoadEdge, roadTint, 0.20f);
        _activeLaneAgainstLaneWithMat = CreateRoadTintVariant(matLaneAgainstLaneWith, roadTint, 0.20f);
        _activeLaneAgainstRoadEdgeMat = CreateRoadTintVariant(matLaneAgainstRoadEdge, roadTint, 0.20f);
        _activeRoadEdgeLaneWithMat = CreateRoadTintVariant(matRoadEdgeLaneWith, roadTint, 0.20f);
        _activeRoadEdgeLaneAgainstMat = CreateRoadTintVariant(matRoadEdgeLaneAgainst, roadTint, 0.20f);
        _activeRoadEdgeRoadEdgeMat = CreateRoadTintVariant(matRoadEdgeRoadEdge, roadTint, 0.20f);
    }
}
