/*
 * Keeps terrain, road meshes and roof masks in step. It rebuilds roof masks for tiles in view,
 * puts a road-baked satellite texture on the centre ground, swaps road materials, snaps road
 * meshes and centre lines to terrain height, and pairs loose road endpoints into stitches. Terrain
 * height comes from a raycast against the ground layer first, then from the nearest collider on
 * any layer that looks like terrain, then from the elevation grids. RenderRoadToParent appends to
 * roadCenterLines, roadNames and roadLineSnapKinds together, so one index names the same road in
 * all three lists. The snapping pass depends on that shared index. UpgradeCentreGroundSatellite
 * registers the road mask and texture context before it starts roof detection, and it refreshes
 * road materials last.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.Networking;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.UI;

//=================================================================
// MAIN COMPONENT
//=================================================================

public partial class MapRenderer : MonoBehaviour
{
    #region Roof-mask debug + maintenance API

    /// <summary>
    /// Frustum-rebuild entry point. Walks every currently-known terrain
    /// tile, tests its world-space AABB against the supplied frustum
    /// planes, and re-generates roof masks only for tile meshes whose
    /// bounds intersect.
    ///
    /// Also clears the per-profile PNG cache entries for the in-frustum
    /// tiles, so the regeneration does not read stale disk-cached masks.
    /// </summary>
    public void RebuildRoofMasksInFrustum(Plane[] frustumPlanes)
    {
        // A null or empty plane array returns here, before the cached profile hash is cleared, so
        // the cache is left as it was.
        if (frustumPlanes == null || frustumPlanes.Length == 0)
        {
            Debug.LogWarning("[MapRenderer] RebuildRoofMasksInFrustum: no frustum planes supplied.");
            return;
        }

        // Invalidate profile-hash cache so the next call produces a fresh
        // hash that reflects any settings change.
        _autonomousMaskProfileSignatureCached = null;
        _autonomousMaskProfileHashCached = null;
        // This freshly computed hash is reused for every cache key built below, so only the
        // entries for the current settings are evicted.
        string profileHash = GetAutonomousMaskProfileHash();

        // Ensure the terrain-texture context lookup is populated.
        if (_terrainTextureContextByOwner.Count == 0)
        {
            // This fallback scan runs only when the dictionary is empty. It includes inactive
            // objects. If even one context is already registered, tiles that are missing from it
            // are not added here.
            foreach (var tileData in UnityEngine.Object.FindObjectsByType<TileTerrainData>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Tiles without a satellite texture get no context, so they never enter the
                // rebuild set.
                if (tileData == null || tileData.satelliteTexture == null) continue;
                // If no exclusion mask is registered for the tile, roadMask stays null and the
                // context is still created.
                _roadExclusionMaskByOwner.TryGetValue(tileData.transform, out var roadMask);
                _terrainTextureContextByOwner[tileData.transform] = new TerrainTextureContext(
                    tileData.satelliteTexture, roadMask,
                    tileData.southLat, tileData.westLon,
                    tileData.northLat, tileData.eastLon);
            }
        }

        // For each known terrain host, walk its terrain-child meshes and
        // only rebuild those whose world AABB intersects the frustum.
        List<(Transform owner, Transform host, Mesh mesh)> visibleTargets
            = new List<(Transform, Transform, Mesh)>();

        // Every owner in the context dictionary is a candidate host parent. Owners that have been
        // destroyed show up as null keys and are skipped.
        foreach (var kvp in _terrainTextureContextByOwner)
        {
            Transform owner = kvp.Key;
            if (owner == null) continue;

            // Passing true includes inactive renderers, so hidden terrain children are still
            // tested against the frustum.
            foreach (var mr in owner.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null) continue;
                bool isTerrainChild = false;
                // Only an exact name match with an entry of TileMeshNames counts. Roads, buildings
                // and other children of the tile are ignored.
                foreach (var terrainName in TileMeshNames)
                {
                    if (mr.gameObject.name == terrainName) { isTerrainChild = true; break; }
                }
                if (!isTerrainChild) continue;

                Mesh sourceMesh = mr.GetComponent<MeshFilter>()?.sharedMesh;
                if (sourceMesh == null) continue;

                // The mesh bounds are in the mesh's local space, so they are moved into world
                // space before the plane test.
                Bounds worldBounds = TransformBoundsToWorld(sourceMesh.bounds, mr.transform.localToWorldMatrix);
                // TestPlanesAABB accepts boxes that are fully inside the frustum as well as boxes
                // that only partly overlap it.
                if (!GeometryUtility.TestPlanesAABB(frustumPlanes, worldBounds)) continue;

                visibleTargets.Add((owner, mr.transform, sourceMesh));
            }
        }

        // Returning here also skips RecalculateAutonomousRoofTotals, so the totals keep their
        // previous values.
        if (visibleTargets.Count == 0)
        {
            Debug.Log("[MapRenderer] RebuildRoofMasksInFrustum: no tiles in view.");
            return;
        }

        // For each visible target, evict its disk-cache entries so the
        // regeneration does a fresh detection under the current profile
        // settings.
        foreach (var t in visibleTargets)
        {
            // Disk eviction needs a valid context with a texture. The in-memory removal and the
            // regeneration below still run for every visible target.
            if (_terrainTextureContextByOwner.TryGetValue(t.owner, out var ctx)
                && ctx.IsValid && ctx.Texture != null)
            {
                string srcSig = GetAutonomousSourceSignature(ctx.Texture);
                // The key combines the channel name, the tile context, its texture, the profile
                // hash from above and the texture's source signature.
                string cacheKey = BuildAutonomousMaskCacheKey(
                    "roof", ctx, ctx.Texture, profileHash, srcSig);
                // Each delete has its own try block, so a failed PNG delete does not stop the
                // metadata delete. Exceptions are dropped silently.
                try
                {
                    string path = GetAutonomousMaskCachePngPath("roof", cacheKey);
                    if (File.Exists(path)) File.Delete(path);
                }
                catch { }
                try
                {
                    string meta = GetAutonomousMaskCacheMetaPath("roof", cacheKey);
                    if (File.Exists(meta)) File.Delete(meta);
                }
                catch { }
            }

            // Drop in-memory host entries for this specific host so they
            // get rebuilt.
            RemoveAutonomousRoofMaskForHost(t.host);
            // An owner with several terrain children appears once per child. Its files may be
            // evicted again, which the File.Exists checks make harmless.
            TryGenerateAutonomousRoofMasks(t.owner, t.host, t.mesh);
        }

        // Totals are recalculated once, after every host has been regenerated.
        RecalculateAutonomousRoofTotals();
        Debug.Log($"[MapRenderer] Rebuilt {visibleTargets.Count} visible tile(s). " +
                  $"{TotalRoofsDetected} total roofs detected.");
    }

    /// <summary>
    /// Maps each local half-extent axis through the matrix and sums the absolute components per
    /// world axis. The result is the smallest world AABB around the rotated box. For example,
    /// extents (1,0,2) rotated 90° about Y give axisX (0,0,-1) and axisZ (2,0,0), so the world
    /// extents are (2,0,1).
    /// </summary>
    private static Bounds TransformBoundsToWorld(Bounds localBounds, Matrix4x4 m)
    {
        // Transform the local AABB's axis extents by the supplied
        // local-to-world matrix and wrap them back in a world AABB.
        var c = localBounds.center;
        var e = localBounds.extents;
        // Only the centre takes the matrix translation. MultiplyVector ignores translation, which
        // is correct for extents.
        var worldCenter = m.MultiplyPoint3x4(c);
        var axisX = m.MultiplyVector(new Vector3(e.x, 0, 0));
        var axisY = m.MultiplyVector(new Vector3(0, e.y, 0));
        var axisZ = m.MultiplyVector(new Vector3(0, 0, e.z));
        var worldExtents = new Vector3(
            Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x),
            Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y),
            Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z));
        // The Bounds constructor takes the full size, so the summed half-extents are doubled.
        return new Bounds(worldCenter, worldExtents * 2f);
    }

    /// <summary>Number of tiles with a registered roof mask.</summary>
    public int RegisteredRoofTileCount => _roofMaskRegistrations.Count;

    /// <summary>
    /// Returns one <c>(tile, roofMask, treeMask)</c> triple per registered
    /// roof host whose owner has a satellite texture. Either mask can be
    /// null if no detection was produced for that channel.
    /// </summary>
    public List<(Texture2D tile, Texture2D roofMask, Texture2D treeMask)> GetDebugCompositeTiles()
    {
        var result = new List<(Texture2D, Texture2D, Texture2D)>();
        // Each registration is an (owner, host) pair. The owner supplies the satellite texture and
        // the host keys both mask dictionaries.
        foreach (var reg in _roofMaskRegistrations)
        {
            var owner = reg.Item1;
            var host = reg.Item2;
            if (owner == null) continue;

            // Only a TileTerrainData on the owner itself is read, not one on a child.
            var terrainData = owner.GetComponent<TileTerrainData>();
            if (terrainData == null || terrainData.satelliteTexture == null) continue;

            // A host with no entry leaves the mask null in the tuple instead of dropping the
            // entry.
            _autonomousRoofMaskTextureByHost.TryGetValue(host, out var roofMask);
            _autonomousTreeMaskTextureByHost.TryGetValue(host, out var treeMask);
            result.Add((terrainData.satelliteTexture, roofMask, treeMask));
        }
        return result;
    }

    /// <summary>
    /// Signature of the detector's current tuning settings.
    /// </summary>
    public string CurrentProfileSignature => BuildAutonomousMaskProfileSignature();

    #endregion

    /// <summary>
    /// Called by MapStreamer after tiles are stitched. Bakes roads into the
    /// texture and applies it to the centre ground terrain.
    /// </summary>
    public void UpgradeCentreGroundSatellite(Texture2D tex, OSMMapData mapData = null,
        double southLat = double.NaN, double westLon = double.NaN,
        double northLat = double.NaN, double eastLon = double.NaN)
    {
        // Missing input, a missing base material or a missing ground parent returns silently with
        // no change.
        if (tex == null || matTerrainBase == null || groundParent == null) return;
        if (!GameSettings.UseTerrainSatelliteTextures) return; // satellite disabled

        // Bake OSM roads into the centre ground texture.
        if (mapData == null || double.IsNaN(southLat) || double.IsNaN(westLon)
            || double.IsNaN(northLat) || double.IsNaN(eastLon))
            return;

        // Missing map data, a missing bound or a failed bake returns before any material is
        // touched, so the stitched texture is never applied without roads.
        if (!TryBakeRoadContextIntoTerrain(mapData, southLat, westLon, northLat, eastLon,
                tex, out var roadTex, out var roadTint, out var roadMask))
            return;

        // This component's own transform acts as the owner key for the centre ground. The road
        // tint, the exclusion mask, the texture context and the roof masks all use that key.
        _roadTintByOwner[transform] = roadTint;
        SetRoadExclusionMaskForOwner(transform, roadMask);
        PrepareRoadPhaseMaterials(transform);
        // From here on, the road-baked texture replaces the incoming one for every ground child.
        tex = roadTex;

        foreach (Transform child in groundParent.transform)
        {
            // Only children named exactly GroundTerrain are updated. Each one gets its own
            // material instance.
            if (child.name != "GroundTerrain") continue;

            var mr = child.GetComponent<MeshRenderer>();
            if (mr == null) continue;

            var mat = new Material(matTerrainBase);
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", Color.white);
            // The previous material is destroyed only if it is not one of the cached shared
            // materials, so other renderers keep theirs. ContainsValue is a linear scan of the
            // cache.
            if (!materialCache.ContainsValue(mr.sharedMaterial))
                Destroy(mr.sharedMaterial);   // the ground's own material, not a shared cached one
            mr.material = mat;
            CaptureTerrainTextureContext(transform, mr, southLat, westLon, northLat, eastLon);
            Mesh sourceMesh = mr.GetComponent<MeshFilter>()?.sharedMesh;
            // sourceMesh is null when the child has no MeshFilter, and it is passed on as is.
            TryGenerateAutonomousRoofMasks(transform, mr.transform, sourceMesh);
        }

        // After baking road pixels into the centre texture, road mesh materials must refresh.
        RefreshRoadMaterialsUnderTransform(RoadsParentTransform);
    }

    /// <summary>
    /// Replaces terrain UV tile materials under a transform with shared road-phase materials.
    /// </summary>
    private void RefreshRoadMaterialsUnderTransform(Transform root)
    {
        if (root == null) return;

        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr == null) continue;

            string n = mr.gameObject.name;
            // Intersection material falls back in order: the active junction material, then
            // matJunction, then matRoadMajor.
            if (n.StartsWith("Intersection_", StringComparison.Ordinal))
            {
                mr.sharedMaterial = _activeJunctionMat ?? (matJunction != null ? matJunction : matRoadMajor);
                continue;
            }

            if (n.StartsWith("RoadStitch_", StringComparison.Ordinal))
            {
                // When stitching is disabled, existing stitch objects are destroyed here instead
                // of being given a new material.
                if (!enableRoadEndpointStitching)
                {
                    Destroy(mr.gameObject);
                    continue;
                }

                // A stitch counts as major when its world X scale is at least 7. A scale of 8 gets
                // the major material and 6 gets the minor one.
                bool major = mr.transform.lossyScale.x >= 7f;
                mr.sharedMaterial = major
                    ? (_activeRoadMajorMat ?? matRoadMajor)
                    : (_activeRoadMinorMat ?? matRoadMinor);
                continue;
            }

            // Any child without one of the three prefixes keeps its material.
            if (!n.StartsWith("Road_", StringComparison.Ordinal)) continue;

            var snap = mr.GetComponent<RoadSnapBehaviour>();
            // Tunnels are recognised by their RoadSnapBehaviour, not by their material, so this
            // check comes before the material-name tests.
            if (snap != null && snap.SurfaceKind == RoadSnapSurfaceKind.Tunnel)
            {
                mr.sharedMaterial = _activeRoadTunnelMat ?? matRoadTunnel;
                continue;
            }

            // Multi-material lane meshes keep their own materials.
            if (mr.sharedMaterials != null && mr.sharedMaterials.Length > 1)
                continue;

            // A footpath is recognised by reference or by a name containing "Footpath", ignoring
            // case. It is tested before "Major", so a footpath material is never reclassified.
            if (mr.sharedMaterial == matFootpath ||
                (mr.sharedMaterial != null && mr.sharedMaterial.name.IndexOf("Footpath", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                mr.sharedMaterial = _activeRoadFootpathMat ?? matFootpath;
                continue;
            }

            // Every remaining road, including one with a null material, becomes minor unless its
            // material is matRoadMajor or its name contains "Major".
            bool prefersMajor = mr.sharedMaterial == matRoadMajor ||
                (mr.sharedMaterial != null && mr.sharedMaterial.name.IndexOf("Major", StringComparison.OrdinalIgnoreCase) >= 0);
            mr.sharedMaterial = prefersMajor
                ? (_activeRoadMajorMat ?? matRoadMajor)
                : (_activeRoadMinorMat ?? matRoadMinor);
        }
    }

    /// <summary>Aligns adjacent preload tiles and the centre ground to the streamed tile ring.</summary>
    public void StitchPreloadedTerrainEdges(Transform mapStreamerTransform, int centreTileX, int centreTileZ)
    {
        // Does nothing when elevation is disabled. The same grid resolution is passed to both
        // stitch calls.
        if (!GameSettings.UseTerrainElevation || mapStreamerTransform == null) return;
        int gridRes = 31;
        // The streamed ring is stitched first, so the centre ground is then aligned to the
        // already-stitched ring edges.
        TerrainEdgeStitcher.StitchStreamedTileGrid(mapStreamerTransform, gridRes, 3);
        if (groundParent != null)
        {
            TerrainEdgeStitcher.StitchCentreGroundToRing(
                groundParent.transform, mapStreamerTransform, centreTileX, centreTileZ, gridRes);
        }
    }

    /// <summary>
    /// Both properties return null when the parent object is absent. SnapRoadMeshesUnderTransform
    /// and RefreshRoadMaterialsUnderTransform return early on null.
    /// </summary>
    public Transform RoadsParentTransform => roadsParent != null ? roadsParent.transform : null;
    public Transform GroundParentTransform => groundParent != null ? groundParent.transform : null;

    /// <summary>Snaps all road mesh vertices to the terrain collider (elevation). Safe to call repeatedly.</summary>
    public void SnapRoadMeshesToTerrainAfterStitch(Transform mapStreamerTransform)
    {
        if (!GameSettings.UseTerrainElevation) return;
        // Runs in order: roads parent, every streamed tile, then centre lines. The centre-line
        // pass also rebuilds the road grid.
        SnapRoadMeshesUnderTransform(RoadsParentTransform);
        if (mapStreamerTransform != null)
        {
            foreach (Transform t in mapStreamerTransform)
            {
                // Only the "Tile_" prefix is checked here, so every streamed tile is processed,
                // whether or not its coordinates parse.
                if (!t.name.StartsWith("Tile_", StringComparison.Ordinal)) continue;
                SnapRoadMeshesUnderTransform(t);
            }
        }

        SnapRoadCenterLinesToTerrain();
    }

    /// <summary>Finish pass: only edit road meshes + centre lines in the tile ring that can touch streamed terrain.</summary>
    public void SnapRoadMeshesToTerrainNearTile(Transform mapStreamerTransform, int tileX, int tileZ)
    {
        if (!GameSettings.UseTerrainElevation) return;
        // The roads parent is always snapped in full. Only the tile children are limited below.
        SnapRoadMeshesUnderTransform(RoadsParentTransform);
        if (mapStreamerTransform == null) return;

        foreach (Transform t in mapStreamerTransform)
        {
            if (!TryParseTileName(t.name, out int tx, out int tz)) continue;
            // Keeps the 3×3 block around the given tile. For tile (4,7) that is x 3–5 and z 6–8.
            // Names that do not parse are skipped.
            if (Mathf.Abs(tx - tileX) > 1 || Mathf.Abs(tz - tileZ) > 1) continue;
            SnapRoadMeshesUnderTransform(t);
        }

        SnapRoadCenterLinesToTerrain();
    }

    /// <summary>
    /// Parses "Tile_&lt;x&gt;_&lt;z&gt;". For "Tile_-3_12" the second underscore is at index 7,
    /// giving "-3" and "12". A missing second underscore (-1), an empty x part, or an underscore at
    /// the end fails the bounds check.
    /// </summary>
    private static bool TryParseTileName(string name, out int tx, out int tz)
    {
        tx = tz = 0;
        if (string.IsNullOrEmpty(name) || !name.StartsWith("Tile_", StringComparison.Ordinal)) return false;
        int us = name.IndexOf('_', 5);
        if (us <= 5 || us >= name.Length - 1) return false;
        string xs = name.Substring(5, us - 5);
        string zs = name.Substring(us + 1);
        return int.TryParse(xs, out tx) && int.TryParse(zs, out tz);
    }

    private void SnapRoadMeshesUnderTransform(Transform root)
    {
        if (root == null) return;
        // A mask with only the map ground layer is used for the first raycast of every vertex.
        int groundMask = 1 << MapGroundLayerIndex();

        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;
            string meshName = mf.gameObject.name;
            bool isRoad = meshName.StartsWith("Road_", StringComparison.Ordinal);
            bool isStitch = meshName.StartsWith("RoadStitch_", StringComparison.Ordinal);
            bool isIntersection = meshName.StartsWith("Intersection_", StringComparison.Ordinal);
            if ((!isRoad && !isStitch && !isIntersection)) continue;
            // Stitch meshes are left alone while stitching is disabled.
            if (isStitch && !enableRoadEndpointStitching) continue;
            var snap = mf.GetComponent<RoadSnapBehaviour>();
            // Meshes without a RoadSnapBehaviour are snapped. Bridges and tunnels carry a
            // non-Ground kind and keep their authored height.
            if (snap != null && snap.SurfaceKind != RoadSnapSurfaceKind.Ground) continue;

            // Reading MeshFilter.mesh gives this filter its own mesh instance, so editing vertices
            // does not change a shared asset.
            Mesh mesh = mf.mesh;
            if (mesh == null) continue;

            Vector3[] verts = mesh.vertices;
            Transform tr = mf.transform;
            bool changed = false;

            for (int i = 0; i < verts.Length; i++)
            {
                // Each vertex is moved into world space so that its X and Z pick the terrain
                // sample point.
                Vector3 v = tr.TransformPoint(verts[i]);
                float terrainY;

                // Primary: ray against tile terrain colliders.
                bool ok = TrySampleTerrainYAtWorld(v, groundMask, out terrainY);

                if (!ok)
                {
                    // Used when no collider is hit at this X,Z. If both sources fail, the vertex
                    // is left unchanged.
                    ok = TrySampleTerrainYFromElevGrid(v, out terrainY);
                }

                if (!ok)
                    continue;

                // Do not drag the deck up onto terrain that is clearly higher than the vertex.
                if (v.y < terrainY - 1.1f)
                    continue;

                // The upward-drag guard above rejects only moves of more than 1.1 upward. With the
                // vertex at 10, terrain at 12 is skipped and terrain at 11 is accepted. Downward
                // moves are always applied. Meshes sit roadElevation above the terrain.
                float targetY = terrainY + roadElevation;
                // The 0.001 tolerance leaves vertices that are already in place untouched, so a
                // repeated call sets changed to false and skips the mesh rebuild.
                if (Mathf.Abs(v.y - targetY) > 0.001f)
                {
                    v.y = targetY;
                    // The snapped point goes back into the transform's local space, because mesh
                    // vertices are stored locally.
                    verts[i] = tr.InverseTransformPoint(v);
                    changed = true;
                }
            }

            if (changed)
            {
                mesh.vertices = verts;
                mesh.RecalculateBounds();
                mesh.RecalculateNormals();

                var mc = mf.GetComponent<MeshCollider>();
                if (mc != null)
                {
                    // Clearing sharedMesh and then reassigning it makes the collider pick up the
                    // edited vertices. Raycasts then use the snapped shape.
                    mc.sharedMesh = null;
                    mc.sharedMesh = mesh;
                }
            }
        }
    }

    private void SnapRoadCenterLinesToTerrain()
    {
        if (roadCenterLines == null || roadCenterLines.Count == 0) return;

        int groundMask = 1 << MapGroundLayerIndex();

        // A line index past the end of roadLineSnapKinds is treated as Ground and gets snapped.
        for (int li = 0; li < roadCenterLines.Count; li++)
        {
            // Do not drag elevated/tunnel centre vertices onto local ground.
            if (li < roadLineSnapKinds.Count && roadLineSnapKinds[li] != RoadSnapSurfaceKind.Ground)
                continue;
            var line = roadCenterLines[li];
            for (int i = 0; i < line.Count; i++)
            {
                Vector3 world = line[i];
                bool ok = TrySampleTerrainYAtWorld(world, groundMask, out float terrainY);
                if (!ok)
                {
                    ok = TrySampleTerrainYFromElevGrid(world, out terrainY);
                }

                if (!ok) continue;

                // Do not snap the centre-line Y up onto a terrain patch higher than nearby grass at that (X,Z).
                if (world.y < terrainY - 1.1f)
                    continue;

                // Centre lines go exactly onto the terrain, without roadElevation, unlike the mesh
                // vertices.
                float targetY = terrainY;
                if (Mathf.Abs(world.y - targetY) > 0.001f)
                {
                    world.y = targetY;
                    // Vector3 is a struct, so the changed copy has to be written back into the
                    // list.
                    line[i] = world;
                }
            }
        }

        // The spatial grid is cleared and rebuilt for every line, even if no point moved, so
        // lookups match the new heights.
        ClearRoadGrid();
        for (int j = 0; j < roadCenterLines.Count; j++)
            RebuildRoadGridForLine(j);
    }

    private static bool TrySampleTerrainYAtWorld(Vector3 world, int groundMask, out float terrainY)
    {
        terrainY = 0f;
        // The ray starts at Y 50000 and runs 60000 down, so it covers terrain from 50000 down to
        // -10000.
        Vector3 origin = new Vector3(world.x, 50000f, world.z);
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 60000f, groundMask, QueryTriggerInteraction.Ignore))
        {
            terrainY = hit.point.y;
            return true;
        }

        // If the layer mask misses, take the closest terrain hit along the ray on any layer.
        var all = Physics.RaycastAll(origin, Vector3.down, 60000f, ~0, QueryTriggerInteraction.Ignore);
        if (all == null || all.Length == 0) return false;
        // RaycastAll returns hits in no set order, so sorting by distance makes the first accepted
        // hit the highest terrain surface.
        Array.Sort(all, (a, b) => a.distance.CompareTo(b.distance));
        int layerGround = MapGroundLayerIndex();
        foreach (var h in all)
        {
            if (h.collider == null) continue;
            if (!IsTerrainGroundHit(h.collider, layerGround)) continue;
            terrainY = h.point.y;
            return true;
        }
        return false;
    }

    /// <summary>Terrain height from the elevation grids, aligned with <see cref="ElevationWorldAlignment"/>.</summary>
    private bool TrySampleTerrainYFromElevGrid(Vector3 world, out float terrainY)
    {
        terrainY = 0f;
        // Without a base elevation there is no reference for the height difference, so grid
        // sampling is not attempted.
        if (!_worldBaseElevSet) return false;

        (double lat, double lon) = WorldToGeo(world);
        TerrainElevationFetcher.ElevationGrid grid = _activeElevGrid;
        // The active grid is preferred when it covers the point. Otherwise the first grid in list
        // order that covers it is used.
        if (grid == null || !GridContainsLatLon(grid, lat, lon))
        {
            grid = null;
            for (int i = 0; i < _allElevGrids.Count; i++)
            {
                if (GridContainsLatLon(_allElevGrids[i], lat, lon))
                {
                    grid = _allElevGrids[i];
                    break;
                }
            }
        }

        // When no grid covers the point, the active grid, or else the first grid, is still sampled
        // outside its bounds. The method fails only when there are no grids at all.
        if (grid == null)
        {
            if (_activeElevGrid != null)
                grid = _activeElevGrid;
            else if (_allElevGrids.Count > 0)
                grid = _allElevGrids[0];
            else
                return false;
        }

        float groundElev0 = grid.GetElevationAt(lat, lon);
        // The delta is relative to the world base and scaled. An elevation of 120 with base 100
        // and MapScale 0.5 gives a delta of 10, which is then turned into a world Y.
        float elevDelta = (groundElev0 - _worldBaseElev) * GameSettings.MapScale;
        terrainY = ElevationWorldAlignment.ApplyElevationDeltaToY(elevDelta);
        return true;
    }

    private static bool GridContainsLatLon(TerrainElevationFetcher.ElevationGrid g, double lat, double lon)
    {
        // Bounds are inclusive, so a point on an edge shared by two grids matches whichever is
        // checked first.
        return lat >= g.SouthLat && lat <= g.NorthLat && lon >= g.WestLon && lon <= g.EastLon;
    }

    /// <summary>
    /// A collider counts as terrain ground if it is on the map ground layer or carries
    /// one of the terrain tile names.
    /// </summary>
    private static bool IsTerrainGroundHit(Collider c, int mapGroundLayerIndex)
    {
        // A collider on the ground layer is accepted at once. Otherwise only these three exact
        // object names qualify.
        if (c.gameObject.layer == mapGroundLayerIndex)
            return true;

        string n = c.name;
        return n == "TileGround" || n == "TileGroundFlat" || n == "GroundTerrain";
    }

    private RoadSnapSurfaceKind ClassifyRoadSnapSurface(OSMWay road)
    {
        // A way tagged as both tunnel and bridge is classified as a tunnel.
        if (IsTunnel(road)) return RoadSnapSurfaceKind.Tunnel;
        if (IsBridge(road)) return RoadSnapSurfaceKind.Elevated;
        return RoadSnapSurfaceKind.Ground;
    }

    /// <summary>
    /// Renders a single road segment with all child objects (markings, supports, walls)
    /// parented under the given transform.
    /// </summary>
    private void RenderRoadToParent(OSMWay road, OSMMapData mapData, Transform parent,
        Dictionary<long, int> roadNodeUsage, HashSet<string> stitchedEndpointKeys,
        Dictionary<long, IntersectionInfo> intersections = null)
    {
        List<Vector3> points = GetWorldPoints(road, mapData);
        // A road with fewer than two points produces nothing, not even a centre-line entry.
        if (points.Count < 2) return;

        RoadSnapSurfaceKind snapKind = ClassifyRoadSnapSurface(road);
        // Finer stations for ground roads so the centreline follows the terrain.
        if (snapKind == RoadSnapSurfaceKind.Ground)
            points = SubdivideRoadPointsToTerrain(points, 4f);

        // The index is read before the append. The three lists are appended together, so this
        // index stays valid in all of them.
        int lineIndex = roadCenterLines.Count;
        roadCenterLines.Add(new List<Vector3>(points));
        roadNames.Add(road.Name ?? "");
        roadLineSnapKinds.Add(snapKind);
        RebuildRoadGridForLine(lineIndex);

        string highway = road.Highway;
        bool isFootpath = IsFootpath(highway);
        // The lane-aware width is used only when lane materials are available and the road is not
        // a footpath.
        float width = laneMaterialsAvailable && !isFootpath ? GetLaneAwareRoadWidth(road) : GetRoadWidth(highway);
        bool isMajor = IsMajorRoad(highway);
        bool isBridge = IsBridge(road);
        bool isTunnel = IsTunnel(road);

        float totalElevOffset = GetRoadVerticalOffset(road);
        float verticalOffset = roadElevation + totalElevOffset;

        // Road mesh GameObject
        var roadGO = new GameObject($"Road_{road.Id}");
        roadGO.transform.SetParent(parent);
        // The snap component records the surface kind. The terrain-snap and material-refresh
        // passes read it later.
        var snap = roadGO.AddComponent<RoadSnapBehaviour>();
        snap.SurfaceKind = snapKind;

        Material roadMat;
        float roadY = verticalOffset;
        // Material priority is footpath, then tunnel, then major, then minor, each falling back to
        // its serialized material.
        if (isFootpath) { roadMat = _activeRoadFootpathMat ?? matFootpath; }
        else if (isTunnel) { roadMat = _activeRoadTunnelMat ?? matRoadTunnel; }
        else if (isMajor) { roadMat = _activeRoadMajorMat ?? matRoadMajor; }
        else { roadMat = _activeRoadMinorMat ?? matRoadMinor; }

        Mesh roadMesh;
        int laneCount = IsFootpath(highway) ? 0 : GetLaneCount(road);
        // Only non-footpath, non-tunnel roads with two or more lanes get the laned mesh and its
        // material array.
        if (laneMaterialsAvailable && !isFootpath && !isTunnel && laneCount >= 2)
        {
            var laneBuilt = BuildLanedRoadMesh(points, road, roadY);
            roadMesh = laneBuilt.Item1;
            Material[] laneMats = laneBuilt.Item2;
            roadGO.AddComponent<MeshFilter>().mesh = roadMesh;
            roadGO.AddComponent<MeshRenderer>().materials = laneMats;
        }
        else
        {
            // Footpaths pass 0 as the tile length. Other roads use ROAD_TILE_LENGTH.
            roadMesh = isFootpath
                ? BuildRoadMesh(points, width, 0f, roadY)
                : BuildRoadMesh(points, width, ROAD_TILE_LENGTH, roadY);
            roadGO.AddComponent<MeshFilter>().mesh = roadMesh;
            roadGO.AddComponent<MeshRenderer>().material = roadMat;
        }
        if (points.Count >= 2)
            roadGO.AddComponent<MeshCollider>().sharedMesh = roadMesh;

        // Bridge supports and abutments
        if (isBridge || totalElevOffset >= roadLayerStep * 0.5f)
            CreateBridgeSupports(road, points, width, roadY, parent);

        // Supports appear for bridges or offsets of at least half a layer step, and walls for
        // tunnels or offsets of at most minus half a step. With a step of 6, an offset of 3 gets
        // supports and -3 gets walls.
        if (isTunnel || totalElevOffset <= -roadLayerStep * 0.5f)
            CreateTunnelWalls(road, points, width, roadY, parent);

        // Road markings (skip for footpaths)
        if (!isFootpath && !isTunnel && GameSettings.Quality >= 1)
        {
            // Intersection node ids are copied into a set for the marking pass. The set is null
            // when no intersections are given.
            HashSet<long> interIds = intersections != null ? new HashSet<long>(intersections.Keys) : null;
            RoadMarkingRenderer.AddMarkings(parent, road, points, width, roadY, interIds, mapData);
        }
    }

    private HashSet<string> BuildRoadEndpointStitchSet(OSMMapData mapData, Dictionary<long, int> roadNodeUsage, Bounds roadBounds, Transform parent)
    {
        // With stitching disabled, an empty set is returned and no stitch objects are created.
        if (!enableRoadEndpointStitching)
            return new HashSet<string>();

        var stitchedEndpointKeys = new HashSet<string>();
        var candidates = new List<RoadEndpointCandidate>();
        var segCandidates = new List<RoadSegmentCandidate>();

        foreach (var road in mapData.Roads)
        {
            if (!IsEligibleForRoadStitching(road)) continue;
            if (road.NodeIds.Count < 2) continue;

            var points = GetWorldPoints(road, mapData);
            if (points.Count < 2) continue;

            float width = GetRoadWidth(road.Highway);
            float verticalOffset = roadElevation + GetRoadVerticalOffset(road);

            for (int i = 0; i < points.Count - 1; i++)
            {
                Vector3 segStart = points[i];
                Vector3 segEnd = points[i + 1];
                Vector3 segDelta = segEnd - segStart;
                float segmentLength = segDelta.magnitude;
                // Segments shorter than 1 are skipped, so they are never T-junction targets and
                // never cause a division by a tiny length.
                if (segmentLength < 1f) continue;

                segCandidates.Add(new RoadSegmentCandidate
                {
                    Road = road,
                    Start = segStart,
                    End = segEnd,
                    Direction = segDelta / segmentLength,
                    Width = width,
                    Elevation = verticalOffset
                });
            }

            // An endpoint is a candidate only if its node appears in roadNodeUsage with a count of
            // at most 1, meaning no other way uses it.
            if (roadNodeUsage.TryGetValue(road.NodeIds[0], out int startUse) && startUse <= 1)
            {
                candidates.Add(new RoadEndpointCandidate
                {
                    Road = road,
                    Endpoint      = points[0],
                    TowardRoad    = (points[1] - points[0]).normalized,
                    Width         = width,
                    Elevation     = verticalOffset,
                    IsStart       = true,
                    Key           = GetRoadEndpointKey(road.Id, true)
                });
            }

            int lastIndex = road.NodeIds.Count - 1;
            if (roadNodeUsage.TryGetValue(road.NodeIds[lastIndex], out int endUse) && endUse <= 1)
            {
                candidates.Add(new RoadEndpointCandidate
                {
                    Road = road,
                    Endpoint      = points[points.Count - 1],
                    TowardRoad    = (points[points.Count - 2] - points[points.Count - 1]).normalized,
                    Width         = width,
                    Elevation     = verticalOffset,
                    IsStart       = false,
                    Key           = GetRoadEndpointKey(road.Id, false)
                });
            }
        }

        // Candidates are handled greedily in list order. A key, once added, removes that endpoint
        // from every later pairing.
        for (int i = 0; i < candidates.Count; i++)
        {
            if (stitchedEndpointKeys.Contains(candidates[i].Key))
                continue;

            // Endpoints within max(8, 1.2 × width) of roadBounds are marked as handled without a
            // stitch. A width of 10 gives a radius of 12.
            if (IsNearRoadBounds(candidates[i].Endpoint, roadBounds, Mathf.Max(8f, candidates[i].Width * 1.2f)))
            {
                stitchedEndpointKeys.Add(candidates[i].Key);
                continue;
            }

            int bestIndex = -1;
            float bestDistance = float.MaxValue;
            // Only later candidates are searched. Endpoints of the same road are excluded, and the
            // closest valid partner wins.
            for (int j = i + 1; j < candidates.Count; j++)
            {
                if (stitchedEndpointKeys.Contains(candidates[j].Key))
                    continue;

                if (candidates[i].Road.Id == candidates[j].Road.Id)
                    continue;

                if (!CanStitchRoadEndpoints(candidates[i], candidates[j], out float distance))
                    continue;

                if (distance >= bestDistance)
                    continue;

                bestDistance = distance;
                bestIndex = j;
            }

            if (bestIndex >= 0)
            {
                // Both endpoints of the created stitch are consumed, so neither joins a second
                // stitch.
                CreateRoadStitch(candidates[i], candidates[bestIndex], parent);
                stitchedEndpointKeys.Add(candidates[i].Key);
                stitchedEndpointKeys.Add(candidates[bestIndex].Key);
                continue;
            }

            // Pass 2: T-junction — attach endpoint to a nearby road segment.
            if (TryCreateRoadSegmentStitch(candidates[i], segCandidates, parent))
                stitchedEndpointKeys.Add(candidates[i].Key);
        }

        return stitchedEndpointKeys;
    }

    private static void RemoveRoadStitchesUnderTransform(Transform root)
    {
        if (root == null) return;

        // Destroy() is deferred to end-of-frame, so disable each stitch collider
        // first so same-frame raycasts no longer hit it.
        // Done as a two-pass walk to avoid enumerating transforms while mutating.
        var stitches = new List<GameObject>();
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            // Only objects whose names start with "RoadStitch_" are collected, including inactive
            // ones.
            if (t == null || !t.name.StartsWith("RoadStitch_", StringComparison.Ordinal)) continue;
            var col = t.GetComponent<Collider>();
            if (col != null) col.enabled = false;
            stitches.Add(t.gameObject);
        }
        for (int i = 0; i < stitches.Count; i++)
        {
            if (stitches[i] != null) Destroy(stitches[i]);
        }
    }
}
