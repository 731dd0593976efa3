/*
 * Turns per-host roof and tree detection masks into scene overlays on a map host transform.
 * ApplyAutonomousRoofMaskToHost and ApplyAutonomousTreeMaskToHost record each host's mask texture
 * and count in per-host dictionaries, optionally draw a tinted copy of the terrain mesh, and then
 * repaint a raised satellite cap through ApplySatelliteCapToHost. That cap can blend the roof and
 * tree masks over the terrain texture with BuildSatelliteDetectionComposite. The roof path also
 * builds a combined mesh of small boxes by downsampling the roof mask into a grid, keeping dense
 * connected regions and sampling them at a fixed world spacing. Each rebuild first tears down what
 * the previous call attached to the same host.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class MapRenderer : MonoBehaviour
{
    /// <summary>
    /// Counts boundary cells of one component on a width×height grid, where component holds flat
    /// indices y*width+x and memberSet flags membership over the whole grid. Cells with all four
    /// orthogonal neighbours are interior and skipped. A boundary cell counts as straight when it
    /// has exactly one opposite pair of neighbours, and as a convex corner when it has exactly two
    /// adjacent ones. For a 3×3 square, the 8 boundary cells give 0 straight and 4 convex, so the
    /// ratio is 0 and cornerCount is 2. A 5-cell line gives 3 straight of 5, so the ratio is 0.6.
    /// </summary>
    private static void AnalyzeComponentOrthogonalShape(List<int> component, int width, int height, bool[] memberSet, out int cornerCount, out float straightEdgeRatio)
    {
        cornerCount = 0;
        straightEdgeRatio = 0f;
        // Out values are set before this check, so rejected input reports zero corners and a zero
        // ratio.
        if (component == null || component.Count == 0 || width <= 1 || height <= 1)
        {
            return;
        }

        int totalBoundaryCells = 0;
        int straightEdgeCells = 0;
        int convexBoundaryCells = 0;
        for (int i = 0; i < component.Count; i++)
        {
            int idx = component[i];
            int x = idx % width;
            int y = idx / width;

            // Each neighbour test checks the grid edge first, so the index into memberSet stays in
            // range for cells on the border.
            bool up = y < height - 1 && memberSet[idx + width];
            bool down = y > 0 && memberSet[idx - width];
            bool right = x < width - 1 && memberSet[idx + 1];
            bool left = x > 0 && memberSet[idx - 1];
            if (up && down && left && right)
            {
                continue;
            }
            totalBoundaryCells++;

            bool horizontalEdge = (right && left && !up && !down) || (up && down && !right && !left);
            if (horizontalEdge)
            {
                straightEdgeCells++;
            }

            bool convexCorner = (right && up && !left && !down) || (right && down && !left && !up) ||
                                (left && up && !right && !down) || (left && down && !right && !up);
            if (convexCorner)
            {
                convexBoundaryCells++;
            }
        }

        // Only reached when every cell was interior, which a finite component cannot produce. It
        // still protects the division.
        if (totalBoundaryCells <= 0)
        {
            return;
        }

        straightEdgeRatio = straightEdgeCells / Mathf.Max(1f, totalBoundaryCells);
        // Approximate polygon vertices from convex corner cell count.
        cornerCount = Mathf.RoundToInt(convexBoundaryCells * 0.5f);
    }

    /// <summary>
    /// Squared Euclidean distance in RGB space, which avoids a square root when only comparisons
    /// are needed.
    /// </summary>
    private static float ColorDistanceSq(float r1, float g1, float b1, float r2, float g2, float b2)
    {
        float dr = r1 - r2;
        float dg = g1 - g2;
        float db = b1 - b2;
        return dr * dr + dg * dg + db * db;
    }

    /// <summary>
    /// Expand accepted mask cells (w×h grid over entire texture with stride) to a full srcW×srcH mask texture.
    /// Accepted cells are white, all others stay black.
    /// </summary>
    private Texture2D BuildMaskTextureFromAccepted(bool[] accepted, int w, int h, int stride, int srcW, int srcH)
    {
        // The accepted array is read as w×h cells in row-major order, so its length must be at
        // least w*h.
        if (accepted == null || accepted.Length == 0)
        {
            return null;
        }

        // New Color32 entries are all zero, so cells that are not accepted stay black with zero
        // alpha.
        var pixels = new Color32[srcW * srcH];
        for (int cy = 0; cy < h; cy++)
        {
            // Each grid cell covers a stride×stride block of pixels, clipped at the texture edge.
            // With stride 4 and srcW 10, cell cx=2 covers only pixel columns 8 and 9.
            int py0 = cy * stride;
            int py1 = Mathf.Min(srcH, py0 + stride);
            for (int cx = 0; cx < w; cx++)
            {
                if (!accepted[cy * w + cx]) continue;
                int px0 = cx * stride;
                int px1 = Mathf.Min(srcW, px0 + stride);
                for (int py = py0; py < py1; py++)
                {
                    int row = py * srcW;
                    for (int px = px0; px < px1; px++)
                    {
                        // Binary on/off: white = detected area, black = not detected.
                        pixels[row + px] = new Color32(255, 255, 255, 255);
                    }
                }
            }
        }

        var tex = new Texture2D(srcW, srcH, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        // Clamp and point filtering keep the block edges hard instead of blurring white into
        // neighbouring pixels.
        tex.filterMode = FilterMode.Point;
        tex.SetPixels32(pixels);
        tex.Apply(false, false);
        return tex;
    }

    private Texture2D BuildSatelliteDetectionComposite(Texture2D sat, Texture2D roofMask, Texture2D treeMask, float alpha)
    {
        if (sat == null) return null;

        Color32[] satPixels;
        // GetPixels32 throws on a texture that cannot be read from script. That case yields no
        // composite instead of an exception.
        try { satPixels = sat.GetPixels32(); }
        catch { return null; }

        int satW = sat.width;
        int satH = sat.height;
        if (satPixels == null || satPixels.Length < satW * satH) return null;

        Color32[] roofPixels = null;
        // A mask is used only when its size matches the satellite texture exactly, because pixels
        // are paired by index. A mismatched or unreadable mask is treated as absent.
        if (roofMask != null && roofMask.width == satW && roofMask.height == satH)
        {
            try { roofPixels = roofMask.GetPixels32(); } catch { }
        }

        Color32[] treePixels = null;
        if (treeMask != null && treeMask.width == satW && treeMask.height == satH)
        {
            try { treePixels = treeMask.GetPixels32(); } catch { }
        }

        // When neither mask can be used, the caller keeps the plain satellite texture.
        if (roofPixels == null && treePixels == null) return null;

        Color orange = new Color(1f, 0.5f, 0f);
        Color green = new Color(0.12f, 0.78f, 0.12f);
        var result = new Color32[satW * satH];

        for (int i = 0; i < satW * satH; i++)
        {
            Color baseCol = satPixels[i];
            // A mask pixel counts as set when its red channel is above 128. Roof wins over tree
            // where both are set.
            bool isRoof = roofPixels != null && roofPixels[i].r > 128;
            bool isTree = treePixels != null && treePixels[i].r > 128;

            if (isRoof)
            {
                // With alpha 0.5, a roof pixel becomes half satellite colour and half orange. Tree
                // pixels use 0.9 of alpha, so they come out slightly fainter.
                baseCol = Color.Lerp(baseCol, orange, alpha);
            }
            else if (isTree)
            {
                baseCol = Color.Lerp(baseCol, green, alpha * 0.9f);
            }

            // Alpha is forced opaque, so the composite never shows through even if the source
            // texture has transparency.
            baseCol.a = 1f;
            result[i] = baseCol;
        }

        var tex = new Texture2D(satW, satH, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Point;
        tex.SetPixels32(result);
        tex.Apply(false, false);
        return tex;
    }

    /// <summary>
    /// The order matters here. The old overlay is cleared before the early return, so a null
    /// texture or a zero roof count still removes what a previous call attached.
    /// </summary>
    private void ApplyAutonomousRoofMaskToHost(Transform maskHost, Mesh mesh, Texture2D maskTexture, int roofCount, TerrainTextureContext context)
    {
        if (maskHost == null || mesh == null)
        {
            return;
        }

        RemoveAutonomousRoofMaskForHost(maskHost);
        if (maskTexture == null || roofCount <= 0)
        {
            return;
        }

        if (drawRoofMasks)
        {
            GameObject roofMaskObj = new GameObject("AutoRoofMaskOverlay");
            roofMaskObj.transform.SetParent(maskHost, false);
            // The roof overlay is lifted by 0.35 of the outline bias and the tree overlay by 0.45,
            // so the two coplanar copies of the terrain mesh do not z-fight with each other or
            // with the ground.
            roofMaskObj.transform.localPosition = new Vector3(0f, roofOutlineYBias * 0.35f, 0f);
            roofMaskObj.transform.localRotation = Quaternion.identity;
            roofMaskObj.transform.localScale = Vector3.one;
            roofMaskObj.layer = maskHost.gameObject.layer;

            MeshFilter maskFilter = roofMaskObj.AddComponent<MeshFilter>();
            maskFilter.sharedMesh = mesh;
            MeshRenderer maskRenderer = roofMaskObj.AddComponent<MeshRenderer>();
            maskRenderer.sharedMaterial = GetRoofMaskMaterial();
            maskRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            maskRenderer.receiveShadows = false;

            // A property block sets the texture and tint per renderer without changing the shared
            // material. Both the _MainTex and _BaseMap names are set, so either naming convention
            // of the material's shader picks up the mask.
            MaterialPropertyBlock props = new MaterialPropertyBlock();
            if (maskRenderer.sharedMaterial != null && maskRenderer.sharedMaterial.HasProperty("_MainTex"))
            {
                props.SetTexture("_MainTex", maskTexture);
            }
            if (maskRenderer.sharedMaterial != null && maskRenderer.sharedMaterial.HasProperty("_BaseMap"))
            {
                props.SetTexture("_BaseMap", maskTexture);
            }
            Color roofTint = GetRoofMaskTintColor();
            props.SetColor("_Color", roofTint);
            props.SetColor("_BaseColor", roofTint);
            maskRenderer.SetPropertyBlock(props);
        }

        // The texture and count are recorded even when drawRoofMasks is off, so the totals, pins,
        // buildings and cap can still use the mask.
        _autonomousRoofMaskTextureByHost[maskHost] = maskTexture;
        _autonomousRoofCountByHost[maskHost] = roofCount;
        RecalculateAutonomousRoofTotals();
        if (drawAutonomousRoofPins)
        {
            // The pins and mask-sourced buildings are each either rebuilt or removed on every
            // call, so toggling a flag takes effect on the next mask update.
            ApplyAutonomousRoofPinsToHost(maskHost, context, maskTexture);
        }
        else
        {
            RemoveAutonomousRoofPinsForHost(maskHost);
        }
        if (useRoofMaskBuildings && _lastMapData != null)
        {
            ApplyMaskSourcedBuildingsToHost(maskHost, context, maskTexture);
        }
        else
        {
            RemoveMaskSourcedBuildingsForHost(maskHost);
        }
        // Re-paint the satellite cap, including detection overlay.
        _autonomousTreeMaskTextureByHost.TryGetValue(maskHost, out var treeTex);
        ApplySatelliteCapToHost(maskHost, mesh, context, maskTexture, treeTex);
    }

    private void ApplyAutonomousTreeMaskToHost(Transform maskHost, Mesh mesh, Texture2D maskTexture, int treeCount)
    {
        if (maskHost == null || mesh == null)
        {
            return;
        }

        // As on the roof path, removal happens before the guard, so an empty result clears the
        // previous tree overlay.
        RemoveAutonomousTreeMaskForHost(maskHost);
        if (maskTexture == null || treeCount <= 0)
        {
            return;
        }

        _autonomousTreeMaskTextureByHost[maskHost] = maskTexture;
        _autonomousTreeCountByHost[maskHost] = treeCount;
        RecalculateAutonomousTreeTotals();

        // The texture is tracked for the satellite cap composite even when the overlay is not drawn.
        if (drawTreeMasks)
        {
            GameObject treeMaskObj = new GameObject("AutoTreeMaskOverlay");
            treeMaskObj.transform.SetParent(maskHost, false);
            treeMaskObj.transform.localPosition = new Vector3(0f, roofOutlineYBias * 0.45f, 0f);
            treeMaskObj.transform.localRotation = Quaternion.identity;
            treeMaskObj.transform.localScale = Vector3.one;
            treeMaskObj.layer = maskHost.gameObject.layer;

            MeshFilter maskFilter = treeMaskObj.AddComponent<MeshFilter>();
            maskFilter.sharedMesh = mesh;
            MeshRenderer maskRenderer = treeMaskObj.AddComponent<MeshRenderer>();
            maskRenderer.sharedMaterial = GetTreeMaskMaterial();
            maskRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            maskRenderer.receiveShadows = false;

            MaterialPropertyBlock props = new MaterialPropertyBlock();
            if (maskRenderer.sharedMaterial != null && maskRenderer.sharedMaterial.HasProperty("_MainTex"))
            {
                props.SetTexture("_MainTex", maskTexture);
            }
            if (maskRenderer.sharedMaterial != null && maskRenderer.sharedMaterial.HasProperty("_BaseMap"))
            {
                props.SetTexture("_BaseMap", maskTexture);
            }
            Color maskTint = GetTreeMaskTintColor();
            props.SetColor("_Color", maskTint);
            props.SetColor("_BaseColor", maskTint);
            maskRenderer.SetPropertyBlock(props);
        }

        // Tree mask arrived — if showDetectionOnSatelliteCap, repaint the cap immediately.
        if (showDetectionOnSatelliteCap)
        {
            // Repainting needs the mesh and context that were registered for this host's roof
            // mask. Without a roof texture, nothing is repainted here, and the next roof update
            // picks the tree texture up from the dictionary instead. This makes the result
            // independent of which mask arrives first.
            _autonomousRoofMaskTextureByHost.TryGetValue(maskHost, out var roofTex);
            if (roofTex != null)
            {
                Mesh stored = null;
                TerrainTextureContext storedCtx = default;
                // The loop takes the first registration whose host matches. A missing context
                // entry leaves storedCtx at default, and the IsValid check below then skips the
                // repaint.
                foreach (var (owner, host, msh) in _roofMaskRegistrations)
                {
                    if (host == maskHost)
                    {
                        stored = msh;
                        _terrainTextureContextByOwner.TryGetValue(owner, out storedCtx);
                        break;
                    }
                }
                if (stored != null && storedCtx.IsValid)
                    ApplySatelliteCapToHost(maskHost, stored, storedCtx, roofTex, maskTexture);
            }
        }
    }

    /// <summary>
    /// Paints the satellite terrain texture onto a flat cap mesh raised above existing roofs.
    /// Only done when <see cref="showDetectionOnSatelliteCap"/> is true; when <paramref name="roofMaskTex"/>
    /// or <paramref name="treeMaskTex"/> are supplied, the orange/green detection overlay
    /// is composited onto the RGB before it is assigned to the cap material.
    /// </summary>
    private void ApplySatelliteCapToHost(Transform maskHost, Mesh terrainMesh, TerrainTextureContext context,
                                         Texture2D roofMaskTex = null, Texture2D treeMaskTex = null)
    {
        // Tear down any existing cap, its material and composite texture.
        for (int i = maskHost.childCount - 1; i >= 0; i--)
        {
            Transform child = maskHost.GetChild(i);
            if (child.name == SatelliteCapName)
            {
                MeshRenderer oldCapRenderer = child.GetComponent<MeshRenderer>();
                if (oldCapRenderer != null) Destroy(oldCapRenderer.sharedMaterial);
                Destroy(child.gameObject);
            }
        }
        // Only composites made by this method are tracked and destroyed. The context's own texture
        // is never stored here.
        if (_compositeCapTextureByHost.TryGetValue(maskHost, out Texture2D oldComposite))
        {
            if (oldComposite != null) Destroy(oldComposite);
            _compositeCapTextureByHost.Remove(maskHost);
        }

        if (!showDetectionOnSatelliteCap) return;
        if (terrainMesh == null || !context.IsValid || context.Texture == null) return;

        // Cap sits above roofs (+0.6 m) so it is always on top.
        float capHeight = autonomousRoofPinMaxHeight + 0.6f;

        // Build composite texture when detection overlay is enabled.
        Texture2D capTexture = context.Texture;
        Texture2D compositeTex = null;
        // If the composite cannot be built, for example because the masks do not match the
        // satellite size, the cap falls back to the raw satellite texture.
        if (showDetectionOnSatelliteCap && (roofMaskTex != null || treeMaskTex != null))
        {
            Texture2D composite = BuildSatelliteDetectionComposite(
                context.Texture, roofMaskTex, treeMaskTex, detectionOverlayAlpha);
            if (composite != null)
            {
                capTexture = composite;
                compositeTex = composite;
            }
        }

        GameObject capObj = new GameObject(SatelliteCapName);
        capObj.transform.SetParent(maskHost, false);
        capObj.transform.localPosition = new Vector3(0f, capHeight, 0f);
        capObj.transform.localRotation = Quaternion.identity;
        capObj.transform.localScale = Vector3.one;
        capObj.layer = maskHost.gameObject.layer;

        MeshFilter capFilter = capObj.AddComponent<MeshFilter>();
        capFilter.sharedMesh = terrainMesh;
        MeshRenderer capRenderer = capObj.AddComponent<MeshRenderer>();
        capRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        capRenderer.receiveShadows = false;

        // The shader lookups are tried in order, and the first one found is used. Only when none
        // is found does the method fall back to a copy of the terrain material or a lit shader.
        Shader unlitShader = Shader.Find("Universal Render Pipeline/Unlit")
                             ?? Shader.Find("Unlit/Texture")
                             ?? Shader.Find("Sprites/Default");
        Material capMat = unlitShader != null
            ? new Material(unlitShader)
            : (matTerrainBase != null ? new Material(matTerrainBase) : new Material(Shader.Find("Universal Render Pipeline/Lit")));
        if (capMat.HasProperty("_BaseMap"))  capMat.SetTexture("_BaseMap",  capTexture);
        if (capMat.HasProperty("_MainTex"))  capMat.SetTexture("_MainTex",  capTexture);
        // The material colour is set to white so the texture is shown without a tint.
        capMat.color = Color.white;
        capRenderer.sharedMaterial = capMat;

        if (compositeTex != null)
            _compositeCapTextureByHost[maskHost] = compositeTex;
    }

    // ── Autonomous roof pins ─────────────────────────────────────────────

    /// <summary>
    /// Builds small raised blocks over scanned roof-mask areas and attaches them to the mask host.
    /// When OSM building footprints are available, blocks are placed only inside those footprints.
    /// </summary>
    private void ApplyAutonomousRoofPinsToHost(Transform maskHost, TerrainTextureContext context, Texture2D roofMaskTexture)
    {
        // Old pins are always removed first, so a failed rebuild leaves the host with no pins
        // rather than stale ones.
        RemoveAutonomousRoofPinsForHost(maskHost);
        if (!drawAutonomousRoofPins || maskHost == null || roofMaskTexture == null || !context.IsValid)
        {
            return;
        }

        Mesh pinsMesh = BuildAutonomousRoofPinMesh(maskHost, context, roofMaskTexture);
        // A missing mesh or one with fewer than three vertices produces no object, and the mesh is
        // destroyed so it does not leak.
        if (pinsMesh == null || pinsMesh.vertexCount < 3)
        {
            if (pinsMesh != null)
            {
                Destroy(pinsMesh);
            }
            return;
        }

        GameObject pinsObj = new GameObject("AutoRoofPinsOverlay");
        pinsObj.transform.SetParent(maskHost, false);
        pinsObj.transform.localPosition = Vector3.zero;
        pinsObj.transform.localRotation = Quaternion.identity;
        pinsObj.transform.localScale = Vector3.one;
        pinsObj.layer = maskHost.gameObject.layer;

        MeshFilter filter = pinsObj.AddComponent<MeshFilter>();
        filter.sharedMesh = pinsMesh;
        MeshRenderer renderer = pinsObj.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = GetAutonomousRoofPinsMaterial();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    /// <summary>
    /// Builds the pin mesh in stages. It reads the roof mask and the optional road mask, rasterises
    /// building footprints, downsamples the mask to a grid of stride-sized cells and drops sparse
    /// cells. It then labels 4-connected regions and places one box per sampled cell of each large
    /// enough region, combining all boxes into a single mesh in the host's local space.
    /// </summary>
    private Mesh BuildAutonomousRoofPinMesh(Transform maskHost, TerrainTextureContext context, Texture2D roofMaskTexture)
    {
        if (maskHost == null || !context.IsValid || roofMaskTexture == null)
        {
            return null;
        }

        Color32[] maskPixels;
        try { maskPixels = roofMaskTexture.GetPixels32(); }
        catch { return null; }

        int texW = roofMaskTexture.width;
        int texH = roofMaskTexture.height;
        if (texW <= 1 || texH <= 1 || maskPixels == null || maskPixels.Length < texW * texH)
        {
            return null;
        }

        Color32[] roadPixels = null;
        // The road mask is used only at the same size as the roof mask and with enough pixels.
        // Otherwise road exclusion is skipped entirely.
        if (context.RoadExclusionMask != null && context.RoadExclusionMask.width == texW && context.RoadExclusionMask.height == texH)
        {
            try { roadPixels = context.RoadExclusionMask.GetPixels32(); }
            catch { roadPixels = null; }
            if (roadPixels != null && roadPixels.Length < texW * texH)
            {
                roadPixels = null;
            }
        }

        // Build a mask of building footprints (from OSM buildings only) to restrict pins to inside actual buildings.
        bool[] buildingPaintMask = null;
        // The footprint mask exists only when building and node data are loaded. When it is null,
        // later checks let every pixel pass.
        if (_lastMapData != null && _lastMapData.Buildings != null && _lastMapData.Buildings.Count > 0 && _lastMapData.Nodes != null)
        {
            buildingPaintMask = new bool[texW * texH];
            foreach (var b in _lastMapData.Buildings)
            {
                if (TryBuildBuildingPixelFootprint(b, _lastMapData, context, out var points, out int minPx, out int minPy, out int maxPx, out int maxPy))
                {
                    // The polygon is tested against each pixel's centre (px+0.5, py+0.5) within
                    // the footprint's pixel bounding box.
                    for (int py = minPy; py <= maxPy; py++)
                    {
                        for (int px = minPx; px <= maxPx; px++)
                        {
                            if (PointInPolygonXY(points, px + 0.5f, py + 0.5f))
                            {
                                buildingPaintMask[py * texW + px] = true;
                            }
                        }
                    }
                }
            }
        }

        // The stride is limited to 1..12 pixels per cell. The grid size uses ceiling division, so
        // with texW 1001 and stride 4 there are 251 columns, and the last one covers a single
        // pixel.
        int stride = Mathf.Clamp(autonomousRoofPinMaskStride, 1, 12);
        int gridW = Mathf.Max(1, (texW + stride - 1) / stride);
        int gridH = Mathf.Max(1, (texH + stride - 1) / stride);
        bool[] gridMask = new bool[gridW * gridH];
        for (int gy = 0; gy < gridH; gy++)
        {
            int py0 = gy * stride;
            int py1 = Mathf.Min(texH, py0 + stride);
            for (int gx = 0; gx < gridW; gx++)
            {
                int px0 = gx * stride;
                int px1 = Mathf.Min(texW, px0 + stride);
                int bright = 0;
                for (int py = py0; py < py1; py++)
                {
                    int row = py * texW;
                    for (int px = px0; px < px1; px++)
                    {
                        int i = row + px;
                        Color32 c = maskPixels[i];
                        // Any channel above 127, including alpha, counts as mask, so both
                        // white-on-black and alpha-only masks are accepted.
                        bool inMask = c.a > 127 || c.r > 127 || c.g > 127 || c.b > 127;
                        if (!inMask)
                        {
                            continue;
                        }
                        if (roadPixels != null)
                        {
                            Color32 road = roadPixels[i];
                            // A road pixel has alpha or red above 120. Such pixels never count
                            // toward a cell, even when the roof mask is set there.
                            if (road.a > 120 || road.r > 120)
                            {
                                continue;
                            }
                        }
                        bright++;
                    }
                }
                // A cell is on if at least one of its pixels survives the roof and road tests.
                gridMask[gy * gridW + gx] = bright > 0;
            }
        }

        // Keep only cells with at least two occupied neighbours.
        bool[] denseMask = new bool[gridMask.Length];
        for (int gy = 0; gy < gridH; gy++)
        {
            for (int gx = 0; gx < gridW; gx++)
            {
                int i = gy * gridW + gx;
                if (!gridMask[i])
                {
                    continue;
                }
                int neighbors = 0;
                // This counts all eight surrounding cells that are in range. Cells with fewer than
                // two occupied neighbours are dropped, which removes isolated specks and the tips
                // of one-cell spurs.
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = gy + oy;
                    if (ny < 0 || ny >= gridH)
                    {
                        continue;
                    }
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        int nx = gx + ox;
                        if (nx < 0 || nx >= gridW || (ox == 0 && oy == 0))
                        {
                            continue;
                        }
                        if (gridMask[ny * gridW + nx])
                        {
                            neighbors++;
                        }
                    }
                }
                if (neighbors >= 2)
                {
                    denseMask[i] = true;
                }
            }
        }

        // Label states are: -1 unvisited, -3 queued in the current fill, -2 part of a rejected
        // small region, and 0 or more for a kept region's id.
        int[] compIds = new int[denseMask.Length];
        for (int i = 0; i < compIds.Length; i++)
        {
            compIds[i] = -1;
        }

        // Despite its name, this buffer is read from head forward, so the fill is breadth-first.
        // Marking each cell -3 when it is pushed means no cell is pushed twice, so a buffer the
        // size of the grid cannot overflow.
        int[] stack = new int[denseMask.Length];
        List<AutonomousRoofPinComponent> components = new List<AutonomousRoofPinComponent>(256);
        int nextCompId = 0;
        for (int startIdx = 0; startIdx < denseMask.Length; startIdx++)
        {
            if (!denseMask[startIdx] || compIds[startIdx] != -1)
            {
                continue;
            }

            int head = 0;
            int stackTop = 0;
            stack[stackTop++] = startIdx;
            compIds[startIdx] = -3; // queued marker
            int minGx = startIdx % gridW;
            int maxGx = minGx;
            int startGy = startIdx / gridW;
            int minGy = startGy;
            int maxGy = startGy;
            int compCount = 0;

            // Neighbours are only left, right, up and down. Diagonal contact does not join two
            // regions here, although the density filter above did count diagonals.
            while (head < stackTop)
            {
                int idx = stack[head++];
                int gx = idx % gridW;
                int gy = idx / gridW;
                compCount++;

                if (gx < minGx) minGx = gx;
                if (gx > maxGx) maxGx = gx;
                if (gy < minGy) minGy = gy;
                if (gy > maxGy) maxGy = gy;

                if (gx > 0)
                {
                    int n = idx - 1;
                    if (denseMask[n] && compIds[n] == -1) { compIds[n] = -3; stack[stackTop++] = n; }
                }
                if (gx < gridW - 1)
                {
                    int n = idx + 1;
                    if (denseMask[n] && compIds[n] == -1) { compIds[n] = -3; stack[stackTop++] = n; }
                }
                if (gy > 0)
                {
                    int n = idx - gridW;
                    if (denseMask[n] && compIds[n] == -1) { compIds[n] = -3; stack[stackTop++] = n; }
                }
                if (gy < gridH - 1)
                {
                    int n = idx + gridW;
                    if (denseMask[n] && compIds[n] == -1) { compIds[n] = -3; stack[stackTop++] = n; }
                }
            }

            // Regions smaller than the setting, and never smaller than 3 cells, are marked
            // rejected so later starts skip them.
            if (compCount < Mathf.Max(3, autonomousRoofPinMinComponentCells))
            {
                for (int i = 0; i < stackTop; i++)
                {
                    compIds[stack[i]] = -2;
                }
                continue;
            }

            AutonomousRoofPinComponent comp = new AutonomousRoofPinComponent
            {
                Id = nextCompId,
                CellCount = compCount,
                MinX = minGx,
                MinY = minGy,
                MaxX = maxGx,
                MaxY = maxGy
            };
            components.Add(comp);
            // stack[0..stackTop) still holds every cell of this fill, so it is reused to write the
            // final id.
            for (int i = 0; i < stackTop; i++)
            {
                compIds[stack[i]] = nextCompId;
            }
            nextCompId++;
        }

        if (components.Count == 0)
        {
            return null;
        }

        EnsurePrimitiveMeshes();
        if (_cubeMesh == null)
        {
            return null;
        }

        // The global box limit is 30 times the per-region limit, kept between 1800 and 48000. A
        // per-region limit of 40 gives 1200, which is raised to 1800.
        int maxPinInstances = Mathf.Clamp(autonomousRoofPinMaxPerComponent * 30, 1800, 48000);
        int groundMask = 1 << MapGroundLayerIndex();
        List<CombineInstance> combine = new List<CombineInstance>(Mathf.Min(maxPinInstances, components.Count * 72));

        // Estimate world-space spacing per grid cell so the pin grid aligns with the pixel grid.
        float worldPerPixelX = 1f;
        float worldPerPixelY = 1f;
        int midPy = Mathf.Clamp(texH / 2, 0, texH - 1);
        int midPx = Mathf.Clamp(texW / 2, 0, texW - 1);
        // The two samples are one stride apart, so this is the world distance per grid cell rather
        // than per pixel. It is measured at the texture's middle row and column and floored at
        // 0.08.
        if (TryTerrainPixelToWorld(context, 0, midPy, out Vector3 tpA) &&
            TryTerrainPixelToWorld(context, Mathf.Min(texW - 1, stride), midPy, out Vector3 tpB))
        {
            worldPerPixelX = Mathf.Max(0.08f, Vector2.Distance(new Vector2(tpA.x, tpA.z), new Vector2(tpB.x, tpB.z)));
        }
        if (TryTerrainPixelToWorld(context, midPx, 0, out Vector3 tpC) &&
            TryTerrainPixelToWorld(context, midPx, Mathf.Min(texH - 1, stride), out Vector3 tpD))
        {
            worldPerPixelY = Mathf.Max(0.08f, Vector2.Distance(new Vector2(tpC.x, tpC.z), new Vector2(tpD.x, tpD.z)));
        }

        // Grid step in cells.
        int pinStepGridX = Mathf.Clamp(Mathf.RoundToInt(autonomousRoofPinSpacingMeters / Mathf.Max(0.08f, worldPerPixelX)), 1, 12);
        int pinStepGridY = Mathf.Clamp(Mathf.RoundToInt(autonomousRoofPinSpacingMeters / Mathf.Max(0.08f, worldPerPixelY)), 1, 12);
        // The box footprint is the cell size times the fill ratio (limited to 0.3..0.98), then
        // kept between 0.06 and 0.9. A cell of 1.2 with a fill of 0.8 gives 0.96, which is clamped
        // to 0.9.
        float availW = Mathf.Clamp(worldPerPixelX * Mathf.Clamp(autonomousRoofPinFillRatio, 0.3f, 0.98f), 0.06f, 0.9f);
        float availD = Mathf.Clamp(worldPerPixelY * Mathf.Clamp(autonomousRoofPinFillRatio, 0.3f, 0.98f), 0.06f, 0.9f);

        foreach (AutonomousRoofPinComponent comp in components)
        {
            if (combine.Count >= maxPinInstances) break;

            int added = 0;
            // Larger regions get taller base heights. 9 cells gives scale 0, and 144 cells gives
            // (12-3)/30 = 0.3. Only 65% of the min-to-max range is reached through size alone.
            float compScale = Mathf.Clamp01((Mathf.Sqrt(Mathf.Max(1, comp.CellCount)) - 3f) / 30f);
            float baseHeight = Mathf.Lerp(autonomousRoofPinMinHeight, autonomousRoofPinMaxHeight, compScale * 0.65f);

            for (int gy = comp.MinY; gy <= comp.MaxY; gy++)
            {
                if (added >= autonomousRoofPinMaxPerComponent || combine.Count >= maxPinInstances) break;
                for (int gx = comp.MinX; gx <= comp.MaxX; gx++)
                {
                    if (added >= autonomousRoofPinMaxPerComponent || combine.Count >= maxPinInstances) break;
                    int idx = gy * gridW + gx;
                    // The bounding box can include cells of other regions or empty cells, so only
                    // cells carrying this region's id are used.
                    if (idx < 0 || idx >= compIds.Length || compIds[idx] != comp.Id)
                    {
                        continue;
                    }
                    // The id-based offsets shift the sampling lattice for each region, so
                    // neighbouring regions do not line up their boxes. With a step of 2 and id 1,
                    // gx+13 must be even, so odd columns are chosen.
                    if ((gx + comp.Id * 13) % pinStepGridX != 0 || (gy + comp.Id * 7) % pinStepGridY != 0)
                    {
                        continue;
                    }

                    // The cell's centre pixel is rechecked against the roof, road and footprint
                    // masks. A cell that was on because of some other pixel of its block gets no
                    // box if its centre fails.
                    int px = Mathf.Clamp(gx * stride + (stride / 2), 0, texW - 1);
                    int py = Mathf.Clamp(gy * stride + (stride / 2), 0, texH - 1);
                    int pi = py * texW + px;
                    Color32 roofPx = maskPixels[pi];
                    bool inRoofMask = roofPx.a > 127 || roofPx.r > 127 || roofPx.g > 127 || roofPx.b > 127;
                    if (!inRoofMask)
                    {
                        continue;
                    }
                    if (roadPixels != null)
                    {
                        Color32 road = roadPixels[pi];
                        if (road.a > 120 || road.r > 120)
                        {
                            continue;
                        }
                    }
                    // When we have building footprints from OSM, only place pins inside those footprints.
                    if (buildingPaintMask != null && !buildingPaintMask[pi])
                    {
                        continue;
                    }

                    if (!TryTerrainPixelToWorld(context, px, py, out Vector3 worldAnchor))
                    {
                        continue;
                    }

                    // Ground height comes from the elevation grid first, then from a sample
                    // against the ground layer, and finally from the converted point's own y.
                    if (!TrySampleTerrainYFromElevGrid(worldAnchor, out float anchorY) &&
                        !TrySampleTerrainYAtWorld(worldAnchor, groundMask, out anchorY))
                    {
                        anchorY = worldAnchor.y;
                    }

                    // The jitter is Hash minus 0.5, scaled by at most 0.45 or 22% of the base
                    // height, whichever is smaller. The following clamp keeps the result within
                    // the min/max pin heights.
                    float heightJitter = (Hash(gx, gy, comp.Id + 71) - 0.5f) * Mathf.Min(0.45f, baseHeight * 0.22f);
                    float pinHeight = Mathf.Clamp(baseHeight + heightJitter, autonomousRoofPinMinHeight, autonomousRoofPinMaxHeight);
                    Vector3 local = maskHost.InverseTransformPoint(worldAnchor);
                    float localBaseY = maskHost.InverseTransformPoint(new Vector3(worldAnchor.x, anchorY, worldAnchor.z)).y;

                    combine.Add(new CombineInstance
                    {
                        mesh = _cubeMesh,
                        transform = Matrix4x4.TRS(
                            new Vector3(local.x, localBaseY + autonomousRoofPinYBias + (pinHeight * 0.5f), local.z),
                            Quaternion.identity,
                            new Vector3(availW, pinHeight, availD))
                    });
                    added++;
                }
            }
        }

        if (combine.Count == 0)
        {
            return null;
        }

        Mesh mesh = new Mesh();
        mesh.name = "AutoRoofPinsMesh";
        // Above 2500 boxes the combined mesh switches to 32-bit indices, because 16-bit indices
        // cannot address more than 65535 vertices.
        if (combine.Count > 2500)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        // The call merges everything into one submesh, applies each instance's matrix and passes
        // no lightmap data.
        mesh.CombineMeshes(combine.ToArray(), true, true, false);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Converts in two steps, first from pixel to latitude and longitude and then to world space.
    /// On failure it returns false and leaves world at zero.
    /// </summary>
    private bool TryTerrainPixelToWorld(TerrainTextureContext context, int px, int py, out Vector3 world)
    {
        world = Vector3.zero;
        if (!TryTerrainPixelToGeo(context, px, py, out double lat, out double lon))
        {
            return false;
        }
        world = GeoToWorld(lat, lon);
        return true;
    }
}
