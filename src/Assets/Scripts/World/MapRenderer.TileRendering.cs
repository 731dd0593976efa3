/*
 * Builds the map's 3D scene from OSM data in coroutines that yield between batches. The whole-map
 * path fills the roads, buildings and ground parents. The per-tile path is split into a terrain
 * pass (RenderTileTerrain) and a later road-and-building pass (RenderTileRoads). The terrain pass
 * creates an elevation mesh or a scaled flat plane and gives it a ground material that may bake
 * road context into a satellite texture. It records that texture, the tile's bounds and its road
 * mask per owning transform, in shared dictionaries and a TileTerrainData component.
 * UpgradeTileSatelliteTexture later swaps in a road-baked ground material for a tile, and ClearMap
 * destroys the generated textures and resets every per-owner cache and roof/tree counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Renders OSM map data (roads and buildings) as colored 3D meshes
/// using URP shaders.
/// </summary>
public partial class MapRenderer : MonoBehaviour
{
        /// <summary>
        /// Whole-map coroutine that renders roads, intersections, area features, props and
        /// buildings under roadsParent, groundParent and buildingsParent. The caller must drive it
        /// with StartCoroutine or enumerate it, because rendering only advances between yields.
        /// </summary>
        public System.Collections.IEnumerator RenderMapRoads(OSMMapData mapData, double lat, double lon, TerrainElevationFetcher.ElevationGrid elevGrid = null)
        {
                // The grid replaces _activeElevGrid only when it is non-null and the elevation
                // setting is on. Otherwise the previous value is kept, unlike the tile passes,
                // which reset it to null.
                if (elevGrid != null && GameSettings.UseTerrainElevation)
                        _activeElevGrid = elevGrid;
                PrepareRoadPhaseMaterials(transform);
                // With endpoint stitching disabled, stitch objects left from an earlier render are
                // removed first. A missing roadsParent is passed on as null instead of being
                // dereferenced here.
                if (!enableRoadEndpointStitching)
                {
                        RemoveRoadStitchesUnderTransform(roadsParent != null ? roadsParent.transform : null);
                }

                // The node-usage map is built once and handed to the stitch set, intersection
                // detection and every road render, so they all work from the same counts.
                Dictionary<long, int> roadNodeUsage = BuildRoadNodeUsage(mapData);
                Bounds roadBounds = BuildRoadBounds(mapData);
                // roadsParent.transform is dereferenced here and in the loops below, so
                // roadsParent must exist before this coroutine runs.
                HashSet<string> stitchedEndpointKeys = BuildRoadEndpointStitchSet(mapData, roadNodeUsage, roadBounds, roadsParent.transform);

                // ── Detect intersections ──
                Dictionary<long, IntersectionInfo> intersections = DetectIntersections(mapData, roadNodeUsage);

                // Yields one frame after the preparatory analysis and before any road mesh is
                // created.
                yield return null;
                int count = 0;
                // Render each road way
                foreach (var way in mapData.Roads)
                {
                        RenderRoadToParent(way, mapData, roadsParent.transform, roadNodeUsage, stitchedEndpointKeys, intersections);
                        // Spreads road creation over frames. With 45 roads, the coroutine yields
                        // after the 20th and the 40th, and the last 5 finish in the following
                        // frame.
                        if (++count % 20 == 0) yield return null;
                }

                // ── Render intersection meshes ──
                RenderIntersections(intersections, mapData, roadsParent.transform);

                // ── Area features (parks, water, forest, tree nodes) and road props ──
                RenderAreaFeatures(mapData, groundParent.transform);
                // Props go under groundParent here, while the tile path places them directly under
                // the tile parent.
                PlaceRoadProps(mapData, groundParent.transform);
                PlaceMapillaryRoadProps(groundParent.transform);

                // In roof-outline-only mode, outlines already under buildingsParent are removed
                // before the building loop runs.
                if (roofOutlineOnlyMode)
                {
                        RemoveRoofOutlinesUnderTransform(buildingsParent != null ? buildingsParent.transform : null);
                }

                // Brackets the building and infill rendering. EndRoofBuildPass below copies the
                // pass counter into RoofsOutlinedLastBuildPass, so both calls must stay around the
                // same work.
                BeginRoofBuildPass();

                int buildingCount = 0;
                foreach (var way in mapData.Buildings)
                {
                        RenderBuildingToParent(way, mapData, buildingsParent.transform);
                        // Buildings yield every 10 records instead of every 20, so each frame does
                        // less building work than road work.
                        if (++buildingCount % 10 == 0) yield return null;
                }

                // Infill runs only for sparse data. With 3 buildings and an
                // infillTriggerBuildingCount of 5 it runs; with 6 buildings it is skipped. It is
                // also skipped in outline-only mode.
                if (!roofOutlineOnlyMode && enableMissingBuildingInfill && mapData.Buildings.Count <= infillTriggerBuildingCount)
                {
                        // Building centers are collected once and shared by both infill kinds.
                        List<Vector3> buildingCenters = CollectBuildingCenters(mapData);
                        RenderProceduralInfill(mapData, buildingCenters, buildingsParent.transform);
                        RenderAreaInfill(mapData, buildingCenters, buildingsParent.transform);
                }

                EndRoofBuildPass();

                // The minimap road layer is applied only after all road objects under roadsParent
                // exist.
                ApplyMinimapRoadLayerToSubtree(roadsParent.transform);

                yield return null;

                // ── Log world bounds ──
                var meshRenderers = GetComponentsInChildren<MeshRenderer>();
                // The first renderer's bounds seed the union, so a map with no renderers skips the
                // log entirely.
                if (meshRenderers.Length > 0)
                {
                        Bounds b = meshRenderers[0].bounds;
                        foreach (var r in meshRenderers) b.Encapsulate(r.bounds);
                        // Camera.main may be null. The null-conditional accesses then turn into
                        // empty text in the interpolated log string rather than throwing.
                        var cam = UnityEngine.Camera.main;
                        if (GameSettings.VerboseRuntimeLogs)
                        {
                                Debug.Log($"[MapRenderer] Rendered {mapData.Roads.Count} roads and {mapData.Buildings.Count} building records. " +
                                          $"Bounds: center={b.center}, size={b.size}. " +
                                          $"Camera: pos={cam?.transform.position}, orthoSize={cam?.orthographicSize}, " +
                                          $"near={cam?.nearClipPlane}, far={cam?.farClipPlane}");
                        }
                }
        }
        
        /// <summary>
        /// Renders a tile from separate terrain + road passes.
        /// This allows runtime tiles to render terrain first and fetch road data later.
        /// </summary>
        public IEnumerator RenderTile(OSMMapData mapData, GameObject tileParent,
                                      TerrainElevationFetcher.ElevationGrid elevGrid = null,
                                      UnityEngine.Texture2D satelliteTexture = null,
                                      bool skeletonMode = false,
                                      double tileHintLat = double.NaN,
                                      double tileHintLon = double.NaN)
        {
                // Backward-compatible convenience pass.
                yield return StartCoroutine(RenderTileTerrain(mapData, tileParent, elevGrid, satelliteTexture, skeletonMode, tileHintLat, tileHintLon));
                // Pushes the transforms of the freshly created ground and its collider into the
                // physics scene before the road pass starts in the same frame sequence.
                Physics.SyncTransforms();
                // The road pass gets the same skeletonMode and elevGrid, so both passes apply the
                // same elevation rule.
                yield return StartCoroutine(RenderTileRoads(mapData, tileParent, skeletonMode, elevGrid));
        }

        /// <summary>
        /// First half of tile rendering. It creates the tile's ground object (an elevation mesh or
        /// a flat plane) under tileParent, gives it a ground material and records the tile's
        /// texture context. RenderTileRoads can run later against the same tileParent.
        /// </summary>
        public IEnumerator RenderTileTerrain(OSMMapData mapData, GameObject tileParent,
                                             TerrainElevationFetcher.ElevationGrid elevGrid = null,
                                             UnityEngine.Texture2D satelliteTexture = null,
                                             bool skeletonMode = false,
                                             double tileHintLat = double.NaN,
                                             double tileHintLon = double.NaN)
        {
                // Keeps the most recent tile data on the renderer.
                _lastMapData = mapData;
                // The style and roadside profiles are loaded only on the first tile. The flag
                // stops later tiles from reloading them.
                if (!_mapillaryProfilesCached)
                {
                        activeMapillaryStyle = LoadNearestMapillaryStyleProfile(250f);
                        activeRoadsideProfile = LoadNearestMapillaryRoadsideProfile(250f);
                        _mapillaryProfilesCached = true;
                }
                // The grid is active only with the elevation setting on and outside skeleton mode.
                // Otherwise it is set to null, replacing any grid left from a previous tile.
                _activeElevGrid = (elevGrid != null && GameSettings.UseTerrainElevation && !skeletonMode) ? elevGrid : null;
                // _allElevGrids gathers each distinct grid once, however many times the same grid
                // is passed in.
                if (_activeElevGrid != null && !_allElevGrids.Contains(_activeElevGrid))
                        _allElevGrids.Add(_activeElevGrid);

                // Set for the duration of this pass so that CreateTerrainGroundMaterial files the
                // baked road tint and road mask under this tile. It is reset to null at the end of
                // the pass.
                _currentTerrainOwner = tileParent.transform;

                if (elevGrid != null && !skeletonMode)
                {
                        double metersPerDegLat = 111320.0;
                        // Longitude degrees shrink with the cosine of centerLat. At 60° latitude,
                        // cos is 0.5, giving 55660 m per degree against 111320 m per degree of
                        // latitude.
                        double metersPerDegLon = 111320.0 * Math.Cos(centerLat * Math.PI / 180.0);
                        // Worked example: a grid 0.01° wide at 60° latitude is 556.6 m across,
                        // multiplied by GameSettings.MapScale to give world units.
                        float tileWidth  = (float)((elevGrid.EastLon - elevGrid.WestLon) * metersPerDegLon) * GameSettings.MapScale;
                        float tileLength = (float)((elevGrid.NorthLat - elevGrid.SouthLat) * metersPerDegLat) * GameSettings.MapScale;

                        // Center tile on its grid midpoint directly.
                        double gridCenterLat = (elevGrid.SouthLat + elevGrid.NorthLat) * 0.5;
                        double gridCenterLon = (elevGrid.WestLon + elevGrid.EastLon) * 0.5;
                        // The tile is anchored at the geographic midpoint of the grid's bounds,
                        // not at the map center.
                        Vector3 worldCenter = GeoToWorld(gridCenterLat, gridCenterLon);

                        // === GROUND/TERRAIN ===
                        GameObject tileGround = new GameObject("TileGround");
                        tileGround.transform.SetParent(tileParent.transform, false);
                        // Only x and z come from the converted center. The ground object sits at
                        // height 0, and any relief comes from the mesh itself.
                        tileGround.transform.position = new Vector3(worldCenter.x, 0f, worldCenter.z);

                        // The mesh builder receives the world center and the tile's world width
                        // and length computed above.
                        Mesh terrainMesh = BuildTerrainMesh(elevGrid, worldCenter, tileWidth, tileLength);

                        MeshFilter tileMf = tileGround.AddComponent<MeshFilter>();
                        tileMf.mesh = terrainMesh;
                        // The same mesh instance also serves as the collider. Because the ground
                        // carries a MeshCollider, CombineTileMeshes never merges it into a
                        // combined mesh.
                        tileGround.AddComponent<MeshCollider>().sharedMesh = terrainMesh;

                        MeshRenderer tileMr = tileGround.AddComponent<MeshRenderer>();
                        // With a valid style profile, the fallback is blended 55% of the way from
                        // the base green toward the profile's vegetation colour. Otherwise a fixed
                        // green is used.
                        Color terrainFallback = activeMapillaryStyle.Valid
                                ? Color.Lerp(new Color(0.36f, 0.48f, 0.24f), activeMapillaryStyle.VegetationColor, 0.55f)
                                : new Color(0.34f, 0.46f, 0.24f);
                        // Called while _currentTerrainOwner is set, so a successful road bake
                        // stores the tint and mask for this tile before the context is captured
                        // below.
                        tileMr.material = CreateTerrainGroundMaterial(
                                mapData,
                                elevGrid.SouthLat,
                                elevGrid.WestLon,
                                elevGrid.NorthLat,
                                elevGrid.EastLon,
                                satelliteTexture,
                                terrainFallback);
                        // Must come after the material is assigned. The context reads the texture
                        // from the renderer's shared material and the road mask registered by the
                        // call above.
                        CaptureTerrainTextureContext(
                                tileParent.transform,
                                tileMr,
                                elevGrid.SouthLat,
                                elevGrid.WestLon,
                                elevGrid.NorthLat,
                                elevGrid.EastLon);
                        // Roof masks are derived from the ground that was just textured, using its
                        // mesh.
                        TryGenerateAutonomousRoofMasks(tileParent.transform, tileGround.transform, terrainMesh);
                        SetMapGroundLayerRecursive(tileGround);
                }
                else
                {
                        // Flat tile: no elevation grid OR skeleton mode.
                        // Derive tile center from road nodes (bounding-box center).
                        double tileMidLat, tileMidLon;
                        // Skeleton mode with a grid still takes the tile center from the grid's
                        // bounds, without building any terrain mesh.
                        if (elevGrid != null)
                        {
                                tileMidLat = (elevGrid.SouthLat + elevGrid.NorthLat) * 0.5;
                                tileMidLon = (elevGrid.WestLon  + elevGrid.EastLon)  * 0.5;
                        }
                        else
                        {
                                // Without a grid, the center is the midpoint of the bounding box
                                // of every road node found in mapData.Nodes. Node ids with no
                                // entry are skipped.
                                double minLat = double.MaxValue, maxLat = double.MinValue;
                                double minLon = double.MaxValue, maxLon = double.MinValue;
                                foreach (var way in mapData.Roads)
                                    foreach (long nodeId in way.NodeIds)
                                        if (mapData.Nodes.TryGetValue(nodeId, out var nd)) {
                                            if (nd.Latitude  < minLat) minLat = nd.Latitude;
                                            if (nd.Latitude  > maxLat) maxLat = nd.Latitude;
                                            if (nd.Longitude < minLon) minLon = nd.Longitude;
                                            if (nd.Longitude > maxLon) maxLon = nd.Longitude;
                                        }
                                // If no road node resolved, the minimum stays at MaxValue. The
                                // center then falls back to the hint, or to centerLat when the
                                // hint is NaN. The longitude below follows the same chain.
                                tileMidLat = minLat < double.MaxValue ? (minLat + maxLat) * 0.5 :
                                             !double.IsNaN(tileHintLat) ? tileHintLat : centerLat;
                                tileMidLon = minLon < double.MaxValue ? (minLon + maxLon) * 0.5 :
                                             !double.IsNaN(tileHintLon) ? tileHintLon : centerLon;
                        }
                        Vector3 worldCenter = GeoToWorld(tileMidLat, tileMidLon);
                        double runtimeTileSizeDeg = GetRuntimeTileSizeDegrees();
                        // The flat tile is square and uses the per-latitude-degree constant for
                        // both axes. A 0.01° tile gives 1113.2 m, times MapScale.
                        float groundSize = (float)(runtimeTileSizeDeg * 111320.0 * GameSettings.MapScale);

                        GameObject tileFlat = new GameObject("TileGroundFlat");
                        tileFlat.transform.SetParent(tileParent.transform, false);
                        tileFlat.transform.position = new Vector3(worldCenter.x, 0f, worldCenter.z);

                        // A Unity plane primitive is 10×10 units and comes with a MeshRenderer, a
                        // MeshFilter and a MeshCollider, so it is also excluded from combining.
                        GameObject flatGround = GameObject.CreatePrimitive(PrimitiveType.Plane);
                        flatGround.transform.SetParent(tileFlat.transform, false);
                        // Scale the 10×10 Unity plane to groundSize × groundSize.
                        flatGround.transform.localScale = new Vector3(groundSize * 0.1f, 1f, groundSize * 0.1f);

                        Color fallbackColor = activeMapillaryStyle.Valid
                                ? Color.Lerp(new Color(0.36f, 0.48f, 0.24f), activeMapillaryStyle.VegetationColor, 0.55f)
                                : new Color(0.34f, 0.46f, 0.24f);
                        // The texture bounds use the same half-span in degrees on both axes. A
                        // 0.01° tile centered at (48.0, 11.0) covers 47.995–48.005 and
                        // 10.995–11.005.
                        double halfSpan = runtimeTileSizeDeg * 0.5;
                        flatGround.GetComponent<MeshRenderer>().material = CreateTerrainGroundMaterial(
                                mapData,
                                tileMidLat - halfSpan,
                                tileMidLon - halfSpan,
                                tileMidLat + halfSpan,
                                tileMidLon + halfSpan,
                                satelliteTexture,
                                fallbackColor);
                        CaptureTerrainTextureContext(
                                tileParent.transform,
                                flatGround.GetComponent<MeshRenderer>(),
                                tileMidLat - halfSpan,
                                tileMidLon - halfSpan,
                                tileMidLat + halfSpan,
                                tileMidLon + halfSpan);
                        // The plane's shared mesh is used for roof-mask generation. The
                        // null-conditional guards a missing MeshFilter.
                        TryGenerateAutonomousRoofMasks(
                                tileParent.transform,
                                flatGround.transform,
                                flatGround.GetComponent<MeshFilter>()?.sharedMesh);

                        SetMapGroundLayerRecursive(tileFlat);
                }

                // Cleared so that ground materials created outside a tile pass do not record tint
                // or mask against this tile.
                _currentTerrainOwner = null;
                yield return null;
        }
        
        /// <summary>
        /// Fill in roads and buildings under an existing tile terrain parent.
        /// </summary>
        public IEnumerator RenderTileRoads(OSMMapData mapData, GameObject tileParent, bool skeletonMode = false,
                                           TerrainElevationFetcher.ElevationGrid elevGrid = null)
        {
                // Recomputed with the same rule as the terrain pass, so the road pass can run
                // later with its own grid argument.
                _activeElevGrid = (elevGrid != null && GameSettings.UseTerrainElevation && !skeletonMode) ? elevGrid : null;
                // tileParent.transform is dereferenced here and throughout, so tileParent must be
                // non-null.
                PrepareRoadPhaseMaterials(tileParent.transform);
                if (!enableRoadEndpointStitching)
                {
                        RemoveRoadStitchesUnderTransform(tileParent != null ? tileParent.transform : null);
                }

                Dictionary<long, int> roadNodeUsage = BuildRoadNodeUsage(mapData);
                Bounds roadBounds = BuildRoadBounds(mapData);
                // Stitch decisions for this tile are made against the tile parent, using the node
                // usage and road bounds computed just above.
                HashSet<string> stitchedEndpointKeys = BuildRoadEndpointStitchSet(mapData, roadNodeUsage, roadBounds, tileParent.transform);

                // ── Detect intersections ──
                Dictionary<long, IntersectionInfo> intersections = DetectIntersections(mapData, roadNodeUsage);

                // ── Reset per-tile lamp position cache ──
                lampPositions.Clear();

                // Render each road into the tile
                int count = 0;
                foreach (var way in mapData.Roads)
                {
                        RenderRoadToParent(way, mapData, tileParent.transform, roadNodeUsage, stitchedEndpointKeys, intersections);
                        // Same frame slicing as the whole-map path: the coroutine yields once per
                        // 20 roads.
                        if (++count % 20 == 0) yield return null;
                }

                // ── Render intersection meshes ──
                RenderIntersections(intersections, mapData, tileParent.transform);

                // ── Area features (parks, water, forest, tree nodes) and road props ──
                RenderAreaFeatures(mapData, tileParent.transform);
                // Props are parented directly under the tile so that they are removed together
                // with it.
                PlaceRoadProps(mapData, tileParent.transform);
                PlaceMapillaryRoadProps(tileParent.transform);

                // Skip building render only in explicit skeleton mode.
                if (!skeletonMode)
                {
                        // Outline-only mode removes existing roof outlines under the tile before
                        // its buildings are rendered again.
                        if (roofOutlineOnlyMode)
                        {
                                RemoveRoofOutlinesUnderTransform(tileParent != null ? tileParent.transform : null);
                        }

                        // Only the non-skeleton path opens and closes a roof pass, so skeleton
                        // tiles leave the roof outline counters untouched.
                        BeginRoofBuildPass();
                        // Render each building into the tile
                        int buildingCount = 0;
                        foreach (var way in mapData.Buildings)
                        {
                                RenderBuildingToParent(way, mapData, tileParent.transform);
                                if (++buildingCount % 10 == 0) yield return null;
                        }

                        // Uses the same sparse-data infill rule as the whole-map path, applied to
                        // this tile's building count only.
                        if (!roofOutlineOnlyMode && enableMissingBuildingInfill && mapData.Buildings.Count <= infillTriggerBuildingCount)
                        {
                                List<Vector3> buildingCenters = CollectBuildingCenters(mapData);
                                RenderProceduralInfill(mapData, buildingCenters, tileParent.transform);
                                RenderAreaInfill(mapData, buildingCenters, tileParent.transform);
                        }
                        EndRoofBuildPass();
                }

                // Waits two frames before merging meshes.
                yield return null;
                yield return null;

                // Combine small meshes per tile to cut mesh/draw-call counts for faster tile transitions.
                CombineTileMeshes(tileParent);

                ApplyMinimapRoadLayerToTile(tileParent.transform);


                // Skeleton and full tiles log different messages, and only when verbose runtime
                // logging is on.
                if (skeletonMode)
                {
                        if (GameSettings.VerboseRuntimeLogs)
                                Debug.Log($"[MapRenderer] Skeleton tile: {mapData.Roads.Count} roads (buildings deferred)");
                }
                else if (GameSettings.VerboseRuntimeLogs)
                {
                        Debug.Log($"[MapRenderer] Full tile: {mapData.Roads.Count} roads (building data={mapData.Buildings.Count})");
                }
        }

        /// <summary>
        /// Groups meshes by material and combines them to reduce draw calls.
        /// </summary>
        private void CombineTileMeshes(GameObject tileParent)
        {
                // Skip chunked top-level tile parents.
                if (tileParent != null && tileParent.name.StartsWith("Tile_", StringComparison.Ordinal)) return;

                // Groups candidate meshes by shared material reference. Materials that look
                // identical but are separate instances end up in separate groups, such as each
                // tile's own ground material created with new Material.
                Dictionary<Material, List<MeshFilter>> matMap = new Dictionary<Material, List<MeshFilter>>();

                // Map all child meshes by their material
                var filters = tileParent.GetComponentsInChildren<MeshFilter>();
                foreach (var mf in filters)
                {
                        // Filters without a mesh, without a renderer, with a collider or without a
                        // material are left as they are.
                        if (mf.sharedMesh == null) continue;
                    
                        var mr = mf.GetComponent<MeshRenderer>();
                        if (mr == null) continue;
                    
                        // Don't combine meshes that carry colliders
                        if (mf.GetComponent<MeshCollider>() != null) continue;

                        // Only the renderer's first shared material is used for grouping.
                        var mat = mr.sharedMaterial;
                        if (mat == null) continue;

                        if (!matMap.ContainsKey(mat)) matMap[mat] = new List<MeshFilter>();
                        matMap[mat].Add(mf);
                }

                // Combine meshes per material
                foreach (var kvp in matMap)
                {
                List<MeshFilter> toCombine = kvp.Value;
                if (toCombine.Count < 2) continue; // Not worth combining
                
                int totalVerts = 0;
                foreach (var mf in toCombine) totalVerts += mf.sharedMesh.vertexCount;
                // The default 16-bit index format cannot address more than 65535 vertices. Two
                // 35000-vertex meshes (70000 in total) therefore stay separate.
                if (totalVerts > 60000) continue; // Exceeds 16-bit index limit

                CombineInstance[] combine = new CombineInstance[toCombine.Count];
                for (int i = 0; i < toCombine.Count; i++)
                {
                        combine[i].mesh = toCombine[i].sharedMesh;
                        // Each source's local-to-world matrix is baked into the combined vertices.
                        combine[i].transform = toCombine[i].transform.localToWorldMatrix;
                }

                Mesh combinedMesh = new Mesh();
                // Merging sub-meshes with matrices applied yields one sub-mesh, which matches the
                // single material assigned below.
                combinedMesh.CombineMeshes(combine, true, true);

                // Create one parent for all combined meshes of this material
                GameObject combinedObj = new GameObject("Combined");
                // Parented without keeping world position, so the object takes the tile parent's
                // transform as its frame.
                combinedObj.transform.SetParent(tileParent.transform, false);
                combinedObj.AddComponent<MeshFilter>().sharedMesh = combinedMesh;
                combinedObj.AddComponent<MeshRenderer>().sharedMaterial = kvp.Key;
	
                // Destroy original source objects
                foreach (var mf in toCombine)
                {
                        if (mf != null && mf.gameObject != null) 
                        {
                                // Destroy is deferred to the end of the frame, so the remaining
                                // filters in the list stay usable while this loop runs.
                                Destroy(mf.gameObject);
                        }
                }
                }
        }

        /// <summary>
        /// Destroys the three scene parents and every generated mask and cap texture, then empties
        /// all per-owner and per-host state and zeroes the roof and tree counters.
        /// </summary>
        private void ClearMap()
        {
                if (roadsParent != null) Destroy(roadsParent);
                if (buildingsParent != null) Destroy(buildingsParent);
                if (groundParent != null) Destroy(groundParent);

                // The textures are owned by these dictionaries and are destroyed before the
                // dictionaries are cleared, so none are left unreferenced.
                foreach (Texture2D tex in _autonomousRoofMaskTextureByHost.Values)
                {
                        if (tex != null) Destroy(tex);
                }
                foreach (Texture2D tex in _autonomousTreeMaskTextureByHost.Values)
                {
                        if (tex != null) Destroy(tex);
                }
                foreach (Texture2D tex in _compositeCapTextureByHost.Values)
                {
                        if (tex != null) Destroy(tex);
                }
                _compositeCapTextureByHost.Clear();
                foreach (Texture2D tex in _roadExclusionMaskByOwner.Values)
                {
                        if (tex != null) Destroy(tex);
                }


                // Context entries refer to owners whose objects were destroyed above, so they are
                // dropped.
                _terrainTextureContextByOwner.Clear();
                _roadExclusionMaskByOwner.Clear();
                _roofDetectedIds.Clear();
                _autonomousRoofCountByHost.Clear();
                _autonomousRoofMaskTextureByHost.Clear();
                _autonomousTreeCountByHost.Clear();
                _autonomousTreeMaskTextureByHost.Clear();
                _autonomousSourceSignatureByTexture.Clear();
                // Iterates over a copy of the keys, so the removal call can change the dictionary
                // without breaking the enumeration.
                foreach (Transform host in new List<Transform>(_maskBuildingRootByHost.Keys)) RemoveMaskSourcedBuildingsForHost(host);
                _maskBuildingRootByHost.Clear();
                // The cached profile signature and hash are set to null along with the texture
                // data they described.
                _autonomousMaskProfileSignatureCached = null;
                _autonomousMaskProfileHashCached = null;
                _roofMaskRegistrations.Clear();
                // All roof and tree counters return to zero, matching the emptied detection sets.
                TotalRoofsDetected = 0;
                TotalTreesDetected = 0;
                RoofsOutlinedThisFrame = 0;
                RoofsOutlinedLastBuildPass = 0;
                _roofOutlinesInCurrentPass = 0;
        }

        /// <summary>
        /// Starts a new roof-processing pass. Resets per-pass outline accounting
        /// unless autonomous outline-only mode is active.
        /// </summary>
        private void BeginRoofBuildPass()
        {
                // When outline-only mode and the autonomous detector are both on, the counters are
                // owned by RecalculateAutonomousRoofTotals, so the pass does not reset them.
                if (roofOutlineOnlyMode && useAutonomousRoofDetector)
                {
                    return;
                }

                // Outline counts restart for the new pass. Outlines rendered during the pass add
                // to _roofOutlinesInCurrentPass.
                RoofsOutlinedThisFrame = 0;
                _roofOutlinesInCurrentPass = 0;
        }

        /// <summary>
        /// Finalizes per-pass roof outline totals.
        /// </summary>
        private void EndRoofBuildPass()
        {
                // Same exemption as BeginRoofBuildPass, so an autonomous total is not overwritten
                // by a pass count.
                if (roofOutlineOnlyMode && useAutonomousRoofDetector)
                {
                    return;
                }

                // Publishes the finished pass's count. It stays there until the next
                // EndRoofBuildPass.
                RoofsOutlinedLastBuildPass = _roofOutlinesInCurrentPass;
        }

        /// <summary>
        /// Registers a building as roof-detected for global roof totals.
        /// </summary>
        private void RegisterDetectedRoof(long roofId)
        {
                // HashSet.Add returns false for an id already seen, so registering the same roof
                // twice leaves the total unchanged.
                if (_roofDetectedIds.Add(roofId))
                {
                        TotalRoofsDetected = _roofDetectedIds.Count;
                }
        }

        /// <summary>
        /// Sums per-host autonomous roof detections into global counters.
        /// </summary>
        private void RecalculateAutonomousRoofTotals()
        {
                // Hosts whose objects were destroyed are gathered first and removed after the
                // loop, because a dictionary cannot be modified while it is being enumerated.
                List<Transform> staleHosts = new List<Transform>();
                int total = 0;
                foreach (var kvp in _autonomousRoofCountByHost)
                {
                        // Unity's overloaded equality makes a destroyed Transform compare equal to
                        // null, so keys of destroyed hosts are caught here.
                        if (kvp.Key == null)
                        {
                                staleHosts.Add(kvp.Key);
                                continue;
                        }
                        // Negative per-host counts are clamped to zero. Counts of 3, -1 and 4 sum
                        // to 7.
                        total += Mathf.Max(0, kvp.Value);
                }

                for (int i = 0; i < staleHosts.Count; i++)
                {
                        Transform host = staleHosts[i];
                        _autonomousRoofCountByHost.Remove(host);
                        if (_autonomousRoofMaskTextureByHost.TryGetValue(host, out Texture2D oldTex))
                        {
                                if (oldTex != null)
                                        Destroy(oldTex);
                                _autonomousRoofMaskTextureByHost.Remove(host);
                        }
                        // Besides dropping the count and mask texture, stale roof hosts also lose
                        // their mask-sourced buildings.
                        RemoveMaskSourcedBuildingsForHost(host);
                }

                // In autonomous mode all three counters report the same summed total.
                TotalRoofsDetected = total;
                RoofsOutlinedThisFrame = total;
                RoofsOutlinedLastBuildPass = total;
        }

        /// <summary>
        /// Sums per-host autonomous tree detections into a global counter.
        /// </summary>
        private void RecalculateAutonomousTreeTotals()
        {
                List<Transform> staleHosts = new List<Transform>();
                int total = 0;
                // Same stale-host sweep as for roofs, but only the count and the tree mask texture
                // are removed.
                foreach (var kvp in _autonomousTreeCountByHost)
                {
                        if (kvp.Key == null)
                        {
                                staleHosts.Add(kvp.Key);
                                continue;
                        }
                        total += Mathf.Max(0, kvp.Value);
                }

                for (int i = 0; i < staleHosts.Count; i++)
                {
                        Transform host = staleHosts[i];
                        _autonomousTreeCountByHost.Remove(host);
                        if (_autonomousTreeMaskTextureByHost.TryGetValue(host, out Texture2D oldTex))
                        {
                                if (oldTex != null)
                                        Destroy(oldTex);
                                _autonomousTreeMaskTextureByHost.Remove(host);
                        }
                }

                TotalTreesDetected = total;
        }

        /// <summary>
        /// Whole-map ground builder under groundParent, centered at the world origin. Unlike the
        /// tile pass, it does not set _currentTerrainOwner, so the material call records no road
        /// tint or mask.
        /// </summary>
        private void CreateGroundPlane(OSMMapData mapData, TerrainElevationFetcher.ElevationGrid elevGrid = null,
                                       UnityEngine.Texture2D satelliteTexture = null)
        {
                // Uses the same 55% blend toward the profile's vegetation colour as the tile
                // passes.
                Color fallbackColor = activeMapillaryStyle.Valid
                        ? Color.Lerp(new Color(0.36f, 0.48f, 0.24f), activeMapillaryStyle.VegetationColor, 0.55f)
                        : new Color(0.34f, 0.46f, 0.24f);

                // Use terrain mesh if elevation data is available
                if (elevGrid != null && GameSettings.UseTerrainElevation)
                {
                        // The width uses the same cosine scaling of centerLat as the tile pass. At
                        // 60° latitude a longitude degree is 55660 m.
                        double metersPerDegLat = 111320.0;
                        double metersPerDegLon = 111320.0 * Math.Cos(centerLat * Math.PI / 180.0);
                        float tileWidth = (float)((elevGrid.EastLon - elevGrid.WestLon) * metersPerDegLon) * GameSettings.MapScale;
                        float tileLength = (float)((elevGrid.NorthLat - elevGrid.SouthLat) * metersPerDegLat) * GameSettings.MapScale;

                        GameObject ground = new GameObject("GroundTerrain");
                        ground.transform.SetParent(groundParent.transform, false);
                        // The terrain is centered on the origin, and Vector3.zero is also passed
                        // as the mesh center.
                        ground.transform.position = Vector3.zero;

                        Mesh terrainMesh = BuildTerrainMesh(elevGrid, Vector3.zero, tileWidth, tileLength);

                        MeshFilter mf = ground.AddComponent<MeshFilter>();
                        mf.mesh = terrainMesh;
                        ground.AddComponent<MeshCollider>().sharedMesh = terrainMesh;

                        MeshRenderer mr = ground.AddComponent<MeshRenderer>();
                        mr.material = CreateTerrainGroundMaterial(
                                mapData,
                                elevGrid.SouthLat,
                                elevGrid.WestLon,
                                elevGrid.NorthLat,
                                elevGrid.EastLon,
                                satelliteTexture,
                                fallbackColor);
                        // The context is stored under this renderer's own transform rather than
                        // under a tile parent.
                        CaptureTerrainTextureContext(
                                transform,
                                mr,
                                elevGrid.SouthLat,
                                elevGrid.WestLon,
                                elevGrid.NorthLat,
                                elevGrid.EastLon);
                        TryGenerateAutonomousRoofMasks(transform, ground.transform, terrainMesh);
                        SetMapGroundLayerRecursive(ground);
                        return;
                }

                // Fallback: flat ground plane
                {
                        // Used when there is no grid or the elevation setting is off.
                        double runtimeTileSizeDeg = GetRuntimeTileSizeDegrees();
                        float tileSize = (float)(runtimeTileSizeDeg * 111320.0 * GameSettings.MapScale);

                        GameObject ground = new GameObject("GroundTerrain");
                        ground.transform.SetParent(groundParent.transform, false);
                        ground.transform.position = Vector3.zero;

                        Mesh mesh = new Mesh();
                        // A 0.01° tile at MapScale 1 gives 1113.2 units, so the corners sit at
                        // ±556.6 on x and z.
                        float halfSize = tileSize * 0.5f;
                        mesh.vertices = new Vector3[]
                        {
                                new Vector3(-halfSize, 0, -halfSize),
                                new Vector3(-halfSize, 0,  halfSize),
                                new Vector3( halfSize, 0,  halfSize),
                                new Vector3( halfSize, 0, -halfSize)
                        };
                        // Seen from above, both triangles wind clockwise, which Unity treats as
                        // front-facing, so the quad faces up.
                        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
                        // Each corner gets a UV from 0 to 1, so the ground texture is stretched
                        // once across the whole quad.
                        mesh.uv = new Vector2[]
                        {
                                new Vector2(0, 0), new Vector2(0, 1),
                                new Vector2(1, 1), new Vector2(1, 0)
                        };
                        mesh.RecalculateNormals();

                        MeshFilter mf = ground.AddComponent<MeshFilter>();
                        mf.mesh = mesh;
                        ground.AddComponent<MeshCollider>().sharedMesh = mesh;

                        MeshRenderer mr = ground.AddComponent<MeshRenderer>();
                        // The texture bounds are centerLat/centerLon ± half the runtime tile size
                        // in degrees.
                        double halfSpan = runtimeTileSizeDeg * 0.5;
                        mr.material = CreateTerrainGroundMaterial(
                                mapData,
                                centerLat - halfSpan,
                                centerLon - halfSpan,
                                centerLat + halfSpan,
                                centerLon + halfSpan,
                                satelliteTexture,
                                fallbackColor);
                        CaptureTerrainTextureContext(
                                transform,
                                mr,
                                centerLat - halfSpan,
                                centerLon - halfSpan,
                                centerLat + halfSpan,
                                centerLon + halfSpan);
                        TryGenerateAutonomousRoofMasks(transform, ground.transform, mesh);
                        SetMapGroundLayerRecursive(ground);
                }
        }
	
        /// <summary>Replaces the tile ground material with a road-baked satellite texture once it has been streamed.</summary>
public void UpgradeTileSatelliteTexture(GameObject tileObj, Texture2D tex,
        OSMMapData mapData = null, double southLat = double.NaN, double westLon = double.NaN,
        double northLat = double.NaN, double eastLon = double.NaN)
{
                // Silently does nothing if the tile, the texture or the base material is missing,
                // or if satellite texturing is off.
                if ((tileObj == null) || (tex == null) || (matTerrainBase == null) || !GameSettings.UseTerrainSatelliteTextures) return;
                // Without map data and all four bounds, no road context can be baked, so the
                // existing ground material is kept.
                if (mapData == null || double.IsNaN(southLat) || double.IsNaN(westLon) || double.IsNaN(northLat) || double.IsNaN(eastLon))
                        return;
                // If the bake fails, the method returns before touching the tint, the mask or any
                // material.
                if (!TryBakeRoadContextIntoTerrain(mapData, southLat, westLon, northLat, eastLon, tex,
                        out Texture2D bakedTex, out Color roadTint, out Texture2D roadMask))
                        return;

                // The road tint and mask are stored before materials are prepared and refreshed,
                // so those calls see the new values.
                _roadTintByOwner[tileObj.transform] = roadTint;
                SetRoadExclusionMaskForOwner(tileObj.transform, roadMask);
                PrepareRoadPhaseMaterials(tileObj.transform);

                // Only direct children of the tile are examined, matching the ground object names
                // created by RenderTileTerrain.
                foreach (Transform child in tileObj.transform)
                {
                        MeshRenderer bakeRenderer = null;
                        // A mesh ground carries its renderer itself. A flat ground carries it on
                        // the plane child, hence the search into children.
                        if (child.name == "TileGround")
                                bakeRenderer = child.GetComponent<MeshRenderer>();
                        else if (child.name == "TileGroundFlat")
                                bakeRenderer = child.GetComponentInChildren<MeshRenderer>();

                        if (bakeRenderer == null)
                                continue;

                        // Each ground renderer gets its own material instance with the baked
                        // texture and a white tint, so the texture shows unmodified.
                        var bakedMat = new Material(matTerrainBase);
                        bakedMat.SetTexture("_BaseMap", bakedTex);
                        bakedMat.SetColor("_BaseColor", Color.white);
                        if (!materialCache.ContainsValue(bakeRenderer.sharedMaterial))
                                Destroy(bakeRenderer.sharedMaterial);   // the tile's own ground material, not a shared cached one
                        // Assigned after the old material is destroyed. The context capture below
                        // then reads the baked texture from this new material.
                        bakeRenderer.material = bakedMat;
                        CaptureTerrainTextureContext(
                                tileObj.transform,
                                bakeRenderer,
                                southLat,
                                westLon,
                                northLat,
                                eastLon);

                        Mesh bakedMesh = bakeRenderer.GetComponent<MeshFilter>()?.sharedMesh;
                        // Roof masks are regenerated against the new baked texture.
                        TryGenerateAutonomousRoofMasks(tileObj.transform, bakeRenderer.transform, bakedMesh);
                }

                // Existing road materials under the tile are refreshed to pick up the new tint and
                // mask.
                RefreshRoadMaterialsUnderTransform(tileObj.transform);
        }

        /// <summary>
        /// Returns a new per-call material with the satellite texture (road-baked when possible)
        /// when satellite texturing is on. Otherwise it returns a shared cached material tinted
        /// with the fallback colour.
        /// </summary>
        private Material CreateTerrainGroundMaterial(
                OSMMapData mapData,
                double southLat,
                double westLon,
                double northLat,
                double eastLon,
                Texture2D satelliteTexture,
                Color fallbackGround)
        {
                if (satelliteTexture != null && GameSettings.UseTerrainSatelliteTextures)
                {
                        Texture2D terrainTexture = satelliteTexture;
                        if (TryBakeRoadContextIntoTerrain(mapData, southLat, westLon, northLat, eastLon,
                                satelliteTexture, out Texture2D bakedTex, out Color bakedRoadTint,
                                out Texture2D bakedRoadMask))
                        {
                                terrainTexture = bakedTex;
                                // Tint and mask are recorded only while a tile terrain pass has
                                // set _currentTerrainOwner.
                                if (_currentTerrainOwner != null)
                                {
                                        _roadTintByOwner[_currentTerrainOwner] = bakedRoadTint;
                                        SetRoadExclusionMaskForOwner(_currentTerrainOwner, bakedRoadMask);
                                }
                        }
                        else if (_currentTerrainOwner != null)
                        {
                                // When baking fails, the owner gets a fixed dark road tint and its
                                // road mask is cleared, which also destroys any earlier mask.
                                _roadTintByOwner[_currentTerrainOwner] = new Color(0.20f, 0.18f, 0.17f);
                                SetRoadExclusionMaskForOwner(_currentTerrainOwner, null);
                        }

                        // A fresh material per call means the ground owns it.
                        // UpgradeTileSatelliteTexture relies on this when it destroys the old
                        // ground material.
                        var groundMat = new Material(matTerrainBase);
                        groundMat.SetTexture("_BaseMap", terrainTexture);
                        groundMat.SetColor("_BaseColor", Color.white);
                        return groundMat;
                }

                return GetCachedMaterial(matTerrainBase, fallbackGround);
        }

        /// <summary>
        /// Records the texture, road mask and geographic bounds of an owner's ground, both in the
        /// context dictionary and on a TileTerrainData component of the owner.
        /// </summary>
        private void CaptureTerrainTextureContext(
                Transform owner,
                Renderer renderer,
                double southLat,
                double westLon,
                double northLat,
                double eastLon)
        {
                if (owner == null || renderer == null)
                        return;

                // Nothing is recorded when the material has no texture, for example the cached
                // fallback-colour material.
                if (!TryGetMaterialTexture(renderer.sharedMaterial, out Texture2D texture))
                        return;

                // The mask must already be registered by SetRoadExclusionMaskForOwner. Otherwise
                // the context stores a null mask.
                _roadExclusionMaskByOwner.TryGetValue(owner, out Texture2D roadMask);
                // A later capture for the same owner replaces the earlier context.
                _terrainTextureContextByOwner[owner] = new TerrainTextureContext(
                        texture,
                        roadMask,
                        southLat,
                        westLon,
                        northLat,
                        eastLon);

                // Also attach context to the GameObject so it can be looked up from the scene.
                var tileData = owner.GetComponent<TileTerrainData>() ?? owner.gameObject.AddComponent<TileTerrainData>();
                tileData.satelliteTexture = texture;
                tileData.southLat = southLat;
                tileData.westLon  = westLon;
                tileData.northLat = northLat;
                tileData.eastLon  = eastLon;
        }

        /// <summary>
        /// The dictionary owns the mask textures. A replaced mask is destroyed, and passing null
        /// removes the entry after destroying the old mask.
        /// </summary>
        private void SetRoadExclusionMaskForOwner(Transform owner, Texture2D maskTexture)
        {
                if (owner == null)
                        return;

                // Re-registering the same texture is not destroyed, so it stays valid.
                if (_roadExclusionMaskByOwner.TryGetValue(owner, out Texture2D old) &&
                    old != null &&
                    old != maskTexture)
                {
                        Destroy(old);
                }

                if (maskTexture == null)
                {
                        _roadExclusionMaskByOwner.Remove(owner);
                        return;
                }

                // Stores the new mask. ClearMap destroys it later.
                _roadExclusionMaskByOwner[owner] = maskTexture;
        }
}
