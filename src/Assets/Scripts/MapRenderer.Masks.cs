/*
 * Builds or reloads per-tile roof and tree masks from satellite imagery and supplies the shared
 * materials and default style profiles used to show them. TryGenerateAutonomousRoofMasks takes a
 * tile whose satellite context is already in _terrainTextureContextByOwner and registers its mask
 * host. It hashes the detector settings and the texture content into a cache key, then lets
 * LoadOrBuildAutonomousMask either read a matching PNG and JSON pair from disk or run the detector
 * and write that pair. The result is applied to the host, and the texture is destroyed unless the
 * host's dictionary now holds it. Hashes, signatures and materials are computed once per instance
 * and reused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Autonomous roof/tree mask job: tile registration, disk cache, shared mask materials and style presets.
/// </summary>
public partial class MapRenderer : MonoBehaviour
{
    /// <summary>
    /// Each read of the property returns a new profile object, so a caller can change its copy
    /// without affecting later reads.
    /// </summary>
    private static class MapillaryStyles
    {
        /// <summary>Generic suburban look used until a Mapillary probe is loaded.</summary>
        public static MapillaryStyleProfile ClassicNeighborhood => new MapillaryStyleProfile
        {
            Valid = true,
            BuildingColor = new Color(0.78f, 0.74f, 0.67f),
            RoofColor = new Color(0.45f, 0.30f, 0.25f),
            VegetationColor = new Color(0.34f, 0.54f, 0.29f),
            Greenspace = 0.5f,
            Warmth = 0.55f,
            Brightness = 0.5f,
            FeatureDensity = 0.25f,
            CoverageBalance = 0.25f
        };
    }

    /// <summary>
    /// As with the style profile above, each access builds a fresh instance.
    /// </summary>
    private static class MapillaryRoadsideStyles
    {
        /// <summary>Tree-lined residential street used until a Mapillary probe is loaded.</summary>
        public static MapillaryRoadsideProfile Residential => new MapillaryRoadsideProfile
        {
            Valid = true,
            TreeBias = 0.35f,
            LampBias = 0.2f,
            VergeBias = 0.3f,
            FenceBias = 0.15f,
            RoadDarkness = 0.1f,
            Confidence = 0.5f,
            Archetype = "residential"
        };
    }

    /// <summary>
    /// Registers the tile host and runs (or loads from the disk cache) the roof and tree mask detectors for it.
    /// </summary>
    private void TryGenerateAutonomousRoofMasks(Transform owner, Transform maskHost, Mesh mesh)
    {
        if (!useAutonomousRoofDetector || owner == null || maskHost == null)
            return;
        // The owner's context must be registered and valid first; otherwise the tile gets no masks
        // and no registration.
        if (!_terrainTextureContextByOwner.TryGetValue(owner, out TerrainTextureContext ctx) || !ctx.IsValid)
            return;

        // Entries whose host was destroyed compare equal to null in Unity and are pruned first, so
        // they neither match below nor count toward the tile limit.
        _roofMaskRegistrations.RemoveAll(r => r.roofMaskHost == null);
        int existing = _roofMaskRegistrations.FindIndex(r => r.roofMaskHost == maskHost);
        if (existing >= 0)
        {
            // Re-registering an existing host replaces its entry in place and is never refused by
            // the limit.
            _roofMaskRegistrations[existing] = (owner, maskHost, mesh);
        }
        else
        {
            // A limit of zero or less means unlimited. With a limit of 4 and 4 live entries, a
            // fifth new host returns here without any mask being built.
            if (autonomousRoofTileLimit > 0 && _roofMaskRegistrations.Count >= autonomousRoofTileLimit)
                return;
            _roofMaskRegistrations.Add((owner, maskHost, mesh));
        }

        // Both hashes are computed once and shared by the roof and tree passes, so the two cache
        // keys describe the same settings and source.
        string profileHash = GetAutonomousMaskProfileHash();
        string srcSig = GetAutonomousSourceSignature(ctx.Texture);
        double m2PerStridedPixel = ComputeM2PerStridedPixel(ctx, Mathf.Max(1, roofPixelSampleStride));

        // The build delegate runs only on a cache miss, so the costly detector is skipped whenever
        // the disk cache matches.
        LoadOrBuildAutonomousMask("roof", maskHost, ctx, profileHash, srcSig, () =>
        {
            TryBuildAutonomousRoofMaskTexture(ctx.Texture, ctx.RoadExclusionMask, m2PerStridedPixel, out Texture2D t, out int n);
            return (t, n);
        }, out Texture2D roofTex, out int roofCount);
        ApplyAutonomousRoofMaskToHost(maskHost, mesh, roofTex, roofCount, ctx);
        // The apply step may keep the texture in the per-host dictionary; only a texture it did
        // not keep is destroyed here.
        DestroyMaskUnlessKept(roofTex, _autonomousRoofMaskTextureByHost, maskHost);

        // The tree pass is optional and reuses the same context and hashes as the roof pass.
        if (!useAutonomousTreeDetector)
            return;

        LoadOrBuildAutonomousMask("tree", maskHost, ctx, profileHash, srcSig, () =>
        {
            TryBuildAutonomousTreeMaskTexture(ctx.Texture, out Texture2D t, out int n);
            return (t, n);
        }, out Texture2D treeTex, out int treeCount);
        ApplyAutonomousTreeMaskToHost(maskHost, mesh, treeTex, treeCount);
        DestroyMaskUnlessKept(treeTex, _autonomousTreeMaskTextureByHost, maskHost);
    }

    private void LoadOrBuildAutonomousMask(string kind, Transform maskHost, TerrainTextureContext ctx,
        string profileHash, string srcSig, Func<(Texture2D tex, int count)> build, out Texture2D tex, out int count)
    {
        string key = BuildAutonomousMaskCacheKey(kind, ctx, ctx.Texture, profileHash, srcSig);
        string pngPath = GetAutonomousMaskCachePngPath(kind, key);
        string metaPath = GetAutonomousMaskCacheMetaPath(kind, key);
        // With the disk cache off, every call rebuilds and nothing is read or written.
        if (useAutonomousMaskDiskCache &&
            TryLoadAutonomousMaskFromDisk(kind, key, pngPath, metaPath, ctx.Texture, profileHash, srcSig, out tex, out count))
        {
            Debug.Log($"[MapRenderer] {kind} mask cache hit for {maskHost.name}: {count} found ({key}).");
            return;
        }

        // The measured build time is both logged and stored in the cache meta.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        (tex, count) = build();
        float buildMs = (float)watch.Elapsed.TotalMilliseconds;
        Debug.Log($"[MapRenderer] {kind} mask built for {maskHost.name}: {count} found in {buildMs:F0} ms.");
        if (!useAutonomousMaskDiskCache)
            return;

        try
        {
            // A null result writes no PNG, but the meta is still written with a count of 0. A
            // later load treats that as a valid empty mask, so an empty outcome is cached too.
            if (tex != null)
                File.WriteAllBytes(pngPath, tex.EncodeToPNG());
            var meta = new AutonomousMaskCacheMeta
            {
                kind = kind,
                cacheKey = key,
                detectedCount = tex != null ? count : 0,
                textureWidth = ctx.Texture.width,
                textureHeight = ctx.Texture.height,
                profileHash = profileHash,
                sourceSignature = srcSig,
                generatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                buildTimeMs = buildMs,
                schemaVersion = AutonomousMaskCacheSchemaVersion,
                southLat = ctx.SouthLat,
                westLon = ctx.WestLon,
                northLat = ctx.NorthLat,
                eastLon = ctx.EastLon
            };
            // Write failures are only logged; the freshly built mask is still returned to the
            // caller.
            File.WriteAllText(metaPath, JsonUtility.ToJson(meta));
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[MapRenderer] Could not write {kind} mask cache: {e.Message}");
        }
    }

    /// <summary>
    /// Reads a cached mask whose meta matches; a meta with no detections stands for an empty mask.
    /// </summary>
    private bool TryLoadAutonomousMaskFromDisk(string kind, string key, string pngPath, string metaPath,
        Texture2D source, string profileHash, string srcSig, out Texture2D tex, out int count)
    {
        // Outputs start as null and 0, so the empty-mask success path returns no texture.
        tex = null;
        count = 0;
        try
        {
            if (!File.Exists(metaPath))
                return false;
            var meta = JsonUtility.FromJson<AutonomousMaskCacheMeta>(File.ReadAllText(metaPath));
            // Every recorded field must match the current request and source size; any difference
            // marks the entry stale and forces a rebuild.
            if (meta == null || meta.schemaVersion != AutonomousMaskCacheSchemaVersion || meta.kind != kind ||
                meta.cacheKey != key || meta.profileHash != profileHash || meta.sourceSignature != srcSig ||
                meta.textureWidth != source.width || meta.textureHeight != source.height)
                return false;
            // A count of zero or less is a cache hit with no texture, and the PNG is not needed.
            if (meta.detectedCount <= 0)
                return true;
            if (!File.Exists(pngPath))
                return false;

            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // PNG's dimensions.
            var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!loaded.LoadImage(File.ReadAllBytes(pngPath)) || loaded.width != source.width || loaded.height != source.height)
            {
                // The temporary texture is destroyed on a failed decode or a size mismatch, so a
                // rejected entry leaves nothing allocated.
                Destroy(loaded);
                return false;
            }
            // Clamp wrapping and point filtering keep mask texels from blending with their
            // neighbours or with the opposite edge.
            loaded.wrapMode = TextureWrapMode.Clamp;
            loaded.filterMode = FilterMode.Point;
            tex = loaded;
            count = meta.detectedCount;
            return true;
        }
        catch (Exception e)
        {
            // Any IO or JSON error counts as a cache miss, so the caller rebuilds.
            Debug.LogWarning($"[MapRenderer] Ignoring unreadable {kind} mask cache entry {key}: {e.Message}");
            return false;
        }
    }

    private void DestroyMaskUnlessKept(Texture2D tex, Dictionary<Transform, Texture2D> keptByHost, Transform maskHost)
    {
        // The texture is destroyed when the host has nothing kept or keeps a different texture.
        if (tex != null && (!keptByHost.TryGetValue(maskHost, out Texture2D kept) || kept != tex))
            Destroy(tex);
    }

    private string GetAutonomousMaskProfileHash()
    {
        // The hash is computed on first use and reused for the life of this component.
        return _autonomousMaskProfileHashCached ??=
            FNV1a.ComputeStringHash(BuildAutonomousMaskProfileSignature()).ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Invariant dump of every setting that changes the detected masks.
    /// </summary>
    private string BuildAutonomousMaskProfileSignature()
    {
        if (_autonomousMaskProfileSignatureCached != null)
            return _autonomousMaskProfileSignatureCached;

        // Group labels separate the field runs. Changing the order or the set of entries changes
        // the hash and invalidates every existing cache entry.
        object[] parts =
        {
            "schema", AutonomousMaskCacheSchemaVersion, useAutonomousRoofDetector, useAutonomousTreeDetector, roofPixelSampleStride,
            "roof", autonomousRoofMinComponentPixels, autonomousRoofMaxComponentPixels, autonomousRoofMaxPhysicalAreaM2,
            autonomousRoofGreenReject, autonomousRoofMinFill, autonomousRoofMaxAspect, autonomousRoofMaxSpanFraction,
            autonomousRoofNeighborColorTolerance, autonomousRoofMaxColorStdDev, autonomousRoofMinColorStdDev,
            autonomousRoofMinCornerCount, autonomousRoofMinStraightEdgeRatio, useRoofColorPaletteModel, roofPaletteMinScore,
            roofRoadLikeRejectRatio, autonomousRoofEdgeSeedThreshold, autonomousRoofBoundaryEdgeThreshold,
            autonomousRoofMinBoundaryEdgeRatio, autonomousRoofMinMeanGradient, useLayeredRoadVegetationRoofClassifier,
            useSectorGridRoofRecovery, roofSectorCellSize, roofSectorMinComponentCells, roofSectorMinRectFill,
            roofSectorMaxAspect, roofSectorRoadPressureHigh, roofSectorNearRoadPenalty, roofSectorRecallBoostMax,
            roofNearRoadWeakEdgeFactor, useTopHatRoofGating, topHatSeRadius, autonomousRoofTopHatMinStrength,
            "veg", autonomousVegetationMinComponentPixels, autonomousVegetationMinSaturation, autonomousVegetationMinExcessGreen,
            "tree", autonomousTreeMinComponentPixels, autonomousTreeMinExcessGreen, autonomousTreeNeighborColorTolerance,
            autonomousTreeMinFill, autonomousTreeMaxAspect, autonomousTreeMaxMeanValue, autonomousTreeMinColorStdDev
        };
        // Invariant formatting keeps the string the same in every locale, for example 0.5 becomes
        // "0.5" and never "0,5".
        _autonomousMaskProfileSignatureCached =
            string.Join("|", Array.ConvertAll(parts, p => Convert.ToString(p, CultureInfo.InvariantCulture)));
        return _autonomousMaskProfileSignatureCached;
    }

    /// <summary>
    /// Content signature of a satellite texture (size plus a hash of sampled pixels), stable across sessions.
    /// </summary>
    private string GetAutonomousSourceSignature(Texture2D texture)
    {
        if (texture == null)
            return "none";
        // Signatures are memoised per texture object, so the pixel read below happens once per
        // texture.
        if (_autonomousSourceSignatureByTexture.TryGetValue(texture, out string signature))
            return signature;

        Color32[] pixels = texture.GetPixels32();
        // The step keeps the sample count near 16384. A 512x512 texture has 262144 pixels, giving
        // a step of 16 and 16384 samples. Textures under 16384 pixels use a step of 1, so every
        // pixel is sampled.
        int step = Mathf.Max(1, pixels.Length / 16384);
        // This is 32-bit FNV-1a: the standard offset basis and prime, with XOR applied before each
        // multiply. Only red, green and blue are hashed; alpha is ignored.
        uint hash = 0x811c9dc5;
        for (int i = 0; i < pixels.Length; i += step)
        {
            Color32 c = pixels[i];
            hash = (hash ^ c.r) * 0x1000193;
            hash = (hash ^ c.g) * 0x1000193;
            hash = (hash ^ c.b) * 0x1000193;
        }
        // The result looks like "512x512-" followed by eight hex digits.
        signature = string.Format(CultureInfo.InvariantCulture, "{0}x{1}-{2:x8}", texture.width, texture.height, hash);
        _autonomousSourceSignatureByTexture[texture] = signature;
        return signature;
    }

    private string BuildAutonomousMaskCacheKey(string kind, TerrainTextureContext ctx, Texture2D tex, string profileHash, string srcSig)
    {
        // Rounding the bounds times the quantization factor to integers lets bounds that differ
        // only by tiny floating-point drift produce the same key.
        static long Q(double deg) => (long)Math.Round(deg * AutonomousMaskGeoQuantization);
        return string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}_{4}_{5}x{6}_{7}_{8}",
            kind, Q(ctx.SouthLat), Q(ctx.WestLon), Q(ctx.NorthLat), Q(ctx.EastLon),
            tex.width, tex.height, profileHash, srcSig);
    }

    /// <summary>
    /// The PNG and its JSON meta share the key as the file name and differ only in extension.
    /// </summary>
    private string GetAutonomousMaskCachePngPath(string kind, string key)
    {
        return Path.Combine(GetAutonomousMaskCacheDirectory(kind), key + ".png");
    }

    private string GetAutonomousMaskCacheMetaPath(string kind, string key)
    {
        return Path.Combine(GetAutonomousMaskCacheDirectory(kind), key + ".json");
    }

    private static string GetAutonomousMaskCacheDirectory(string kind)
    {
        string dir = Path.Combine(GameSettings.CacheMapAssetsRoot, "AutonomousMaskCache", kind);
        // Creating the directory on every path lookup means cache writes never fail because the
        // folder is missing; the call does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Finds the satellite context of the tile that holds <paramref name="parent"/>.
    /// </summary>
    private bool TryResolveTerrainTextureContext(Transform parent, out TerrainTextureContext context)
    {
        // The search walks from parent up through its ancestors, so any object inside a registered
        // tile resolves to that tile's context.
        for (Transform t = parent; t != null; t = t.parent)
        {
            if (_terrainTextureContextByOwner.TryGetValue(t, out context) && context.IsValid)
                return true;
        }

        context = default;
        // As a fallback, a context is built from the nearest TileTerrainData. That context is
        // returned but not stored in the owner dictionary.
        TileTerrainData tile = parent != null ? parent.GetComponentInParent<TileTerrainData>() : null;
        if (tile == null || tile.satelliteTexture == null)
            return false;
        // The road mask stays null when none is registered for the tile.
        _roadExclusionMaskByOwner.TryGetValue(tile.transform, out Texture2D roadMask);
        context = new TerrainTextureContext(tile.satelliteTexture, roadMask, tile.southLat, tile.westLon, tile.northLat, tile.eastLon);
        return context.IsValid;
    }

    private static bool TryGetMaterialTexture(Material material, out Texture2D texture)
    {
        texture = null;
        if (material == null)
            return false;
        // The URP _BaseMap is tried first, then the built-in _MainTex, then Unity's mainTexture.
        if (material.HasProperty("_BaseMap"))
            texture = material.GetTexture("_BaseMap") as Texture2D;
        if (texture == null && material.HasProperty("_MainTex"))
            texture = material.GetTexture("_MainTex") as Texture2D;
        if (texture == null)
            texture = material.mainTexture as Texture2D;
        return texture != null;
    }

    private Material GetRoofMaskMaterial()
    {
        // The material is created once, so its tint alpha is the value of roofMaskAlpha at first
        // use.
        if (_roofMaskMaterial == null)
            _roofMaskMaterial = CreateMaskOverlayMaterial("AutonomousRoofMask", GetRoofMaskTintColor());
        return _roofMaskMaterial;
    }

    private Material GetTreeMaskMaterial()
    {
        if (_treeMaskMaterial == null)
            _treeMaskMaterial = CreateMaskOverlayMaterial("AutonomousTreeMask", GetTreeMaskTintColor());
        return _treeMaskMaterial;
    }

    private Material GetRoofOutlineMaterial()
    {
        if (_roofOutlineMaterial == null)
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            _roofOutlineMaterial = new Material(shader) { name = "RoofOutline" };
            if (_roofOutlineMaterial.HasProperty("_ZWrite")) _roofOutlineMaterial.SetFloat("_ZWrite", 0f);
            // Queue 3100 draws after the mask overlays at 3000, so outlines appear on top.
            _roofOutlineMaterial.renderQueue = 3100;
        }
        return _roofOutlineMaterial;
    }

    private Material GetAutonomousRoofPinsMaterial()
    {
        if (_autonomousRoofPinsMaterial == null)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            _autonomousRoofPinsMaterial = new Material(shader) { name = "AutonomousRoofPins" };
            // The pin colour matches the roof mask tint without its alpha.
            Color pinColor = new Color(1f, 0.5f, 0f, 1f);
            if (_autonomousRoofPinsMaterial.HasProperty("_BaseColor")) _autonomousRoofPinsMaterial.SetColor("_BaseColor", pinColor);
            if (_autonomousRoofPinsMaterial.HasProperty("_Color")) _autonomousRoofPinsMaterial.SetColor("_Color", pinColor);
        }
        return _autonomousRoofPinsMaterial;
    }

    /// <summary>
    /// Transparent unlit material for white/clear mask textures; the tint comes from a property block.
    /// </summary>
    private static Material CreateMaskOverlayMaterial(string name, Color tint)
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default");
        var mat = new Material(shader) { name = name };
        if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);       // transparent
        if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 5f);     // SrcAlpha
        if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 10f);    // OneMinusSrcAlpha
        if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Queue 3000 is the transparent queue, so masks draw after opaque terrain.
        mat.renderQueue = 3000;
        // Both colour names are set because which one exists depends on the shader that was found.
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
        return mat;
    }

    private Color GetRoofMaskTintColor()
    {
        return new Color(1f, 0.5f, 0f, roofMaskAlpha);
    }

    private Color GetTreeMaskTintColor()
    {
        return new Color(0.12f, 0.78f, 0.12f, treeMaskAlpha);
    }

    private static void ApplyRoofMaskColor(MeshRenderer renderer, Color color)
    {
        if (renderer == null)
            return;
        // A property block lets each renderer carry its own tint while sharing one material
        // instance.
        var props = new MaterialPropertyBlock();
        props.SetColor("_BaseColor", color);
        props.SetColor("_Color", color);
        renderer.SetPropertyBlock(props);
    }
}
