/*
 * Sets up a URP map renderer and provides its shared helpers. Awake builds every material first:
 * road, surface, facade, land-use tint and lane variants. It then loads building prefabs with
 * index-aligned type and size tables, loads tree and lamp props, and picks up an optional height
 * estimator. Layer helpers move ground renderers onto a ground layer and road renderers onto a
 * minimap layer, and switch off shadows and probes on them. Road segments are bucketed into a
 * square XZ grid for spatial lookup. Primitive meshes and colour-tinted material copies are cached
 * so repeated props reuse them, and hash-based value noise is available for procedural detail.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Renders OSM map data using URP materials.
/// </summary>
public partial class MapRenderer : MonoBehaviour
{
    [SerializeField] private bool enableRoadEndpointStitching = true;

    [Header("Roof Mapping")]
    [SerializeField] private bool useRoofMaskBuildings = false;
    [SerializeField] private bool roofOutlineOnlyMode = false;
    [SerializeField] private bool useAutonomousTreeDetector = true;
    [SerializeField] private bool drawAutonomousRoofPins = false;

    [SerializeField] private bool usePixelRoofMapping = true;
    [SerializeField] private bool drawRoofMasks = false;
    [SerializeField] private bool drawTreeMasks = false;
    [Tooltip("Bake the detection results (orange=roof, green=tree) directly into the satellite cap texture.\n" +
             "ON  → composite overlay visible from top-down (roads hidden under cap).\n" +
             "OFF → clean full-colour satellite + roads view (no cap, no overlay).")]
    [SerializeField] private bool showDetectionOnSatelliteCap = false;

    private double centerLat, centerLon;
    private GameObject roadsParent, buildingsParent, groundParent;

    // MinimapRoad: same geometry as MapRoad; only shown by OrthographicMinimap (RoadCam culling mask).
    private const string MinimapRoadLayerName = "MinimapRoad";
    private const string MapGroundLayerName = "MapGround";
    private const int TerrainTileProjectionZoom = 19;
    /// <summary>
    /// Fallback indices are used only when LayerMask.NameToLayer returns -1 because the named layer
    /// is not defined in the project.
    /// </summary>
    private const int FallbackMinimapRoadLayer = 8;
    private const int FallbackMapGroundLayer = 9;

    /// <summary>
    /// Side length of the square road-grid cells on the XZ plane. Floor division gives x = 85 →
    /// cell 2 and x = -1 → cell -1, so negative coordinates get their own cells rather than sharing
    /// cell 0.
    /// </summary>
    private const float CELL_SIZE = 40f;

    // Materials (URP)
    private Material matRoadMajor, matRoadMinor, matRoadTunnel, matBuilding, matGround, matFootpath, matSidewalk, matBrick;
    private Material matFacadeResidential, matFacadeCommercial, matFacadeIndustrial, matRoofFlat, matRoofTile, matPark, matWater, matLot, matGlass, matForest, matScrub, matBeach, matHeath, matFarmland, matMeadow;
    private Material matTerrainBase;
    private TerrainElevationFetcher activeElevationFetcher;
    private SatelliteTileLoader activeSatelliteLoader;
    private float _worldBaseElev = 0f;   // min elevation across full world bounds
    private bool  _worldBaseElevSet = false;
    private TerrainElevationFetcher.ElevationGrid _activeElevGrid = null;
    private int _flatTerrainReliefWarns = 0;
    private const float MIN_BUILDING_ROAD_CLEARANCE = 5.5f;
    // ── Mapillary facade projection ───────────────────────────────────────────
    private MapillaryFacadeProjector facadeProjector = null;

    // ── Mapillary-accurate building heights ───────────────────────────────────
    // Shared across all tiles.  Null until MapBootstrap attaches one.
    private MapillaryBuildingHeightEstimator heightEstimator = null;

    // ── Procedural lane materials ─────────────────────────────────────────────
    private Material matLaneWithLaneWith;      // L with  L with
    private Material matLaneWithLaneAgainst;   // L with  L against
    private Material matLaneWithRoadEdge;      // L with  Edge
    private Material matLaneAgainstLaneWith;   // L against  L with
    private Material matLaneAgainstRoadEdge;   // L against  Edge
    private Material matRoadEdgeLaneWith;      // Edge  L with
    private Material matRoadEdgeLaneAgainst;   // Edge  L against
    private Material matRoadEdgeRoadEdge;      // Edge  Edge
    private Material matJunction;              // Junction pavement (concrete)
    /// <summary>
    /// Set to true in Awake right after the eight lane materials and the junction material are
    /// created.
    /// </summary>
    private bool laneMaterialsAvailable = false;
    private Transform _currentTerrainOwner;
    private Material _activeRoadMajorMat, _activeRoadMinorMat, _activeRoadTunnelMat, _activeRoadFootpathMat;
    private Material _activeJunctionMat;
    private Material _activeLaneWithLaneWithMat, _activeLaneWithLaneAgainstMat, _activeLaneWithRoadEdgeMat;
    private Material _activeLaneAgainstLaneWithMat, _activeLaneAgainstRoadEdgeMat;
    private Material _activeRoadEdgeLaneWithMat, _activeRoadEdgeLaneAgainstMat, _activeRoadEdgeRoadEdgeMat;

    // 3D Building prefab system
    private GameObject[] buildingPrefabs = null;
    /// <summary>
    /// Index-aligned with buildingPrefabs: entry i of the sizes and types arrays describes prefab
    /// i.
    /// </summary>
    private Vector3[] buildingPrefabSizes = null;
    private string[] buildingPrefabTypes = null;
    private Material matBuildingPrefabURP = null;

    // 3D environmental props
    private GameObject[] treePrefabs;
    private GameObject[] lampPrefabs;

    private OSMMapData _lastMapData;

    // Cached solid-color overlay materials for masks
    private Material _roofOutlineMaterial;   // Renders 2D quads over satellite (No Z-write)
    private Material _roofMaskMaterial;      // Renders actual 3D geometry
    private Material _treeMaskMaterial;
    private Material _autonomousRoofPinsMaterial;
    private int _roofOutlinesInCurrentPass;
    private string _autonomousMaskProfileSignatureCached;
    private string _autonomousMaskProfileHashCached;
    private MapillaryStyleProfile activeMapillaryStyle = MapillaryStyles.ClassicNeighborhood;
    private MapillaryRoadsideProfile activeRoadsideProfile = MapillaryRoadsideStyles.Residential;
    private bool _mapillaryProfilesCached;
    private const int AutonomousMaskCacheSchemaVersion = 1;
    private const long AutonomousMaskGeoQuantization = 1_000_000L;

    public int TotalRoofsDetected { get; private set; }
    public int RoofsOutlinedThisFrame { get; private set; }
    public int RoofsOutlinedLastBuildPass { get; private set; }
    public int TotalTreesDetected { get; private set; }
    const float ROAD_TILE_LENGTH = 12f;
    const int TEX_SIZE = 256;

    // Cached primitive meshes to avoid create/destroy per prop
    private static Mesh _cubeMesh, _sphereMesh, _cylinderMesh;
    private const string SatelliteCapName = "SatelliteCap";

    // ── Debug: track which building each material belongs to ──────────────────
    private static int _buildingDebugCount = 0;

    /// <summary>
    /// Returns the MinimapRoad layer index, or 8 when that layer name is not defined.
    /// </summary>
    static int MinimapRoadLayerIndex()
    {
        int i = LayerMask.NameToLayer(MinimapRoadLayerName);
        return i >= 0 ? i : FallbackMinimapRoadLayer;
    }

    static int MapGroundLayerIndex()
    {
        int i = LayerMask.NameToLayer(MapGroundLayerName);
        return i >= 0 ? i : FallbackMapGroundLayer;
    }

    /// <summary>
    /// Prefers a MapStreamer on this GameObject and otherwise searches the scene on every call. If
    /// neither exists it returns 0.005 degrees.
    /// </summary>
    double GetRuntimeTileSizeDegrees()
    {
        MapStreamer streamer =
            GetComponent<MapStreamer>()
            ?? FindAnyObjectByType<MapStreamer>();

        return streamer != null ? streamer.TileSize : 0.005;
    }

    /// <summary>
    /// Visits the root and every descendant, including inactive ones, and moves each GameObject to
    /// the ground layer. Any MeshRenderer found along the way also gets the performance settings.
    /// </summary>
    static void SetMapGroundLayerRecursive(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        int groundLayer = MapGroundLayerIndex();
        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform t = transforms[i];
            t.gameObject.layer = groundLayer;
            MeshRenderer renderer = t.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                ConfigureSurfaceRendererForPerformance(renderer);
            }
        }
    }

    /// <summary>
    /// Turns off shadow casting, shadow receiving, light probes and reflection probes for flat map
    /// surfaces.
    /// </summary>
    static void ConfigureSurfaceRendererForPerformance(MeshRenderer renderer)
    {
        if (renderer == null)
        {
            return;
        }

        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }

    /// <summary>
    /// Unlike the tile variant below, this moves every MeshRenderer under root to the minimap road
    /// layer with no name or ancestry test. Only GameObjects that carry a renderer change layer;
    /// their parents keep their own layer.
    /// </summary>
    static void ApplyMinimapRoadLayerToSubtree(Transform root)
    {
        int ml = MinimapRoadLayerIndex();
        MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            MeshRenderer mr = renderers[i];
            mr.gameObject.layer = ml;
            ConfigureSurfaceRendererForPerformance(mr);
        }
    }

    /// <summary>
    /// Recursively assigns MinimapRoad layer ONLY to renderers that belong to the road system.
    /// Preserves MapGround layer for ground tiles/terrain.
    /// </summary>
    static void ApplyMinimapRoadLayerToTile(Transform tileParent)
    {
        // Layer changes apply only to renderer GameObjects. Parents are left as they are, so the
        // ground-layer check on ancestors stays valid while this loop runs.
        int ml = MinimapRoadLayerIndex();
        MeshRenderer[] renderers = tileParent.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            MeshRenderer mr = renderers[i];
            // The ground check runs first, so a road-named renderer that sits under a ground tile
            // keeps its ground layer.
            if (!IsUnderGroundTileForMinimap(mr.transform) && IsRoadRendererForMinimap(mr.transform))
            {
                mr.gameObject.layer = ml;
                ConfigureSurfaceRendererForPerformance(mr);
            }
        }
    }

    /// <summary>
    /// Matches the Road_, RoadStitch_ and Intersection_ name prefixes case-sensitively. Failing
    /// that, it walks from t up to the scene root and returns true if t or any ancestor has a
    /// RoadSnapBehaviour.
    /// </summary>
    static bool IsRoadRendererForMinimap(Transform t)
    {
        if (t == null) return false;
        string n = t.name;
        if (n.StartsWith("Road_", System.StringComparison.Ordinal) ||
            n.StartsWith("RoadStitch_", System.StringComparison.Ordinal) ||
            n.StartsWith("Intersection_", System.StringComparison.Ordinal)) return true;

        Transform cur = t;
        while (cur != null)
        {
            if (cur.GetComponent<RoadSnapBehaviour>() != null) return true;
            cur = cur.parent;
        }
        return false;
    }

    /// <summary>
    /// Walks from t itself up to the root. It returns true as soon as a transform is already on the
    /// ground layer or is named TileGround, TileGroundFlat or GroundTerrain.
    /// </summary>
    static bool IsUnderGroundTileForMinimap(Transform t)
    {
        int groundLayer = MapGroundLayerIndex();
        Transform cur = t;
        while (cur != null)
        {
            if (cur.gameObject.layer == groundLayer) return true;
            string n = cur.name;
            if (n == "TileGround" || n == "TileGroundFlat" || n == "GroundTerrain") return true;
            cur = cur.parent;
        }
        return false;
    }

    // =========================================================================
    // Geometry spatial grid
    // =========================================================================

    private (int, int) GridCell(Vector3 p)
        => (Mathf.FloorToInt(p.x / CELL_SIZE), Mathf.FloorToInt(p.z / CELL_SIZE));

    /// <summary>
    /// Inserts the segment into every cell covered by its XZ bounding box and ignores Y. For a =
    /// (10, 0, 5) and b = (90, 0, 45), x spans cells 0 to 2 and z spans cells 0 to 1, so the
    /// segment lands in six cells. Some of those cells can lie off the segment's actual path, so
    /// lookups receive candidates that may not touch the cell.
    /// </summary>
    private void AddSegmentToGrid(Vector3 a, Vector3 b, int lineIdx, int segIdx)
    {
        int x0 = Mathf.FloorToInt(Mathf.Min(a.x, b.x) / CELL_SIZE);
        int x1 = Mathf.FloorToInt(Mathf.Max(a.x, b.x) / CELL_SIZE);
        int z0 = Mathf.FloorToInt(Mathf.Min(a.z, b.z) / CELL_SIZE);
        int z1 = Mathf.FloorToInt(Mathf.Max(a.z, b.z) / CELL_SIZE);
        for (int x = x0; x <= x1; x++)
        for (int z = z0; z <= z1; z++)
        {
            var key = (x, z);
            if (!_roadGrid.TryGetValue(key, out var list))
                _roadGrid[key] = list = new List<(Vector3, Vector3, int, int)>();
            list.Add((a, b, lineIdx, segIdx));
        }
    }

    /// <summary>Re-insert all segments of one road line into the grid (after commit).</summary>
    private void RebuildRoadGridForLine(int lineIdx)
    {
        // Segment i runs from pts[i] to pts[i + 1] and is stored with segIdx i. A line with fewer
        // than two points adds nothing. Entries are only added, so any entries already stored for
        // this line remain in their cells.
        var pts = roadCenterLines[lineIdx];
        for (int i = 0; i < pts.Count - 1; i++)
            AddSegmentToGrid(pts[i], pts[i + 1], lineIdx, i);
    }

    private void ClearRoadGrid()
    {
        _roadGrid.Clear();
    }

    /// <summary>
    /// Builds an object from the cached shared mesh without the collider that
    /// GameObject.CreatePrimitive would add. No material is assigned here. With worldPositionStays
    /// false, the new object sits at the parent's origin. Primitive types other than Sphere and
    /// Cylinder get the cube mesh.
    /// </summary>
    static GameObject CreateLightPrimitive(PrimitiveType type, string name, Transform parent)
    {
        EnsurePrimitiveMeshes();

        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);

        Mesh m;
        switch (type)
        {
            case PrimitiveType.Cube:     m = _cubeMesh;     break;
            case PrimitiveType.Sphere:   m = _sphereMesh;   break;
            case PrimitiveType.Cylinder: m = _cylinderMesh; break;
            default:                     m = _cubeMesh;     break;
        }

        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = m;
        go.AddComponent<MeshRenderer>();
        return go;
    }

    /// <summary>
    /// Creates each built-in primitive once, only to borrow its shared mesh. Destroying the
    /// temporary GameObject leaves the mesh asset referenced by the static field. A null check
    /// guards each mesh, so later calls cost nothing.
    /// </summary>
    static void EnsurePrimitiveMeshes()
    {
        if (_cubeMesh == null)
        {
            GameObject tmp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cubeMesh = tmp.GetComponent<MeshFilter>().sharedMesh;
            Destroy(tmp);
        }
        if (_sphereMesh == null)
        {
            GameObject tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphereMesh = tmp.GetComponent<MeshFilter>().sharedMesh;
            Destroy(tmp);
        }
        if (_cylinderMesh == null)
        {
            GameObject tmp = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _cylinderMesh = tmp.GetComponent<MeshFilter>().sharedMesh;
            Destroy(tmp);
        }
    }

    // ── Material factory ──

    Material GetCachedMaterial(Material source, Color c)
    {
        // Composite key: material identity + colour → unique material per combination
        int key = source.GetHashCode() * 397 ^ c.GetHashCode();
        // The key combines the source material's hash and the colour's hash (multiplication binds
        // tighter than XOR). A cache hit returns the same shared instance to every caller, so
        // changing the returned material changes it everywhere it is used.
        if (materialCache.TryGetValue(key, out Material mat))
            return mat;

        Material newMat = new Material(source);
        newMat.color = c;
        // The tint is written to _BaseColor for URP shaders and to _Color for legacy shaders, but
        // only when the shader has that property.
        if (newMat.HasProperty("_BaseColor")) newMat.SetColor("_BaseColor", c);
        if (newMat.HasProperty("_Color"))     newMat.SetColor("_Color", c);
        newMat.enableInstancing = true;

        materialCache[key] = newMat;
        return newMat;
    }

    /// <summary>
    /// Builds every material, prefab table and prop list before any rendering method runs. The two
    /// base prototypes are created first because all road, surface and tint materials below derive
    /// from them.
    /// </summary>
    void Awake()
    {
        // Base materials: URP default first, then the road base
        Material defaultMat = GetDefaultURPMaterial();
        Material roadBase  = GetRoadBaseMaterial();

        // Roads
        matRoadMajor  = CreateRoadMaterial(roadBase, RoadTexStyle.Major);
        matRoadMinor  = CreateRoadMaterial(roadBase, RoadTexStyle.Minor);
        // Tunnels reuse the minor road material with a cooler grey tint.
        matRoadTunnel = CloneMat(matRoadMinor, new Color(0.72f, 0.72f, 0.76f));

        // Surfaces and facades
        matGround   = CreateSurfaceMaterial(defaultMat, SurfaceType.Grass);
        matSidewalk = CreateSurfaceMaterial(defaultMat, SurfaceType.Sidewalk);
        // Footpaths derive from the road base rather than the default URP material, unlike the
        // other surfaces.
        matFootpath = CreateSurfaceMaterial(roadBase,   SurfaceType.Concrete);
        matBrick    = CreateSurfaceMaterial(defaultMat, SurfaceType.Brick);
        matFacadeResidential = CreateFacadeMaterial(defaultMat, FacadeStyle.Residential);
        matFacadeCommercial = CreateFacadeMaterial(defaultMat, FacadeStyle.Commercial);
        matFacadeIndustrial = CreateFacadeMaterial(defaultMat, FacadeStyle.Industrial);
        matRoofFlat = CreateFacadeMaterial(defaultMat, FacadeStyle.RoofFlat);
        matRoofTile = CreateFacadeMaterial(defaultMat, FacadeStyle.RoofTile);

        matBuilding                 = CloneMat(defaultMat, new Color(0.55f, 0.45f, 0.40f));
        matPark                     = CloneMat(matGround,  new Color(0.36f, 0.50f, 0.22f));
        matWater                    = CloneMat(defaultMat, new Color(0.28f, 0.46f, 0.60f));
        // Smoothness is set only when the shader exposes it, which leaves other shaders untouched.
        if (matWater.HasProperty("_Smoothness")) matWater.SetFloat("_Smoothness", 0.72f);
        matLot                      = CloneMat(matGround,  new Color(0.44f, 0.42f, 0.31f));
        matGlass                    = CloneMat(defaultMat, new Color(0.60f, 0.70f, 0.78f));
        if (matGlass.HasProperty("_Smoothness")) matGlass.SetFloat("_Smoothness", 0.82f);

        matForest  = CloneMat(matGround,  new Color(0.18f, 0.38f, 0.14f));
        matScrub   = CloneMat(matGround,  new Color(0.38f, 0.46f, 0.26f));
        matBeach   = CloneMat(matGround,  new Color(0.72f, 0.70f, 0.64f));
        matHeath   = CloneMat(matGround,  new Color(0.52f, 0.38f, 0.44f));
        matFarmland = CloneMat(matGround, new Color(0.50f, 0.58f, 0.32f));
        matMeadow  = CloneMat(matGround,  new Color(0.52f, 0.62f, 0.28f));
        Material terrainBasePrototype = GetTerrainBaseMaterial();
        matTerrainBase = CloneMat(terrainBasePrototype, new Color(0.34f, 0.46f, 0.24f));
        // The prototype materials are not kept in any field and are destroyed once every derived
        // material above has been made from them.
        Destroy(terrainBasePrototype);
        Destroy(defaultMat);
        Destroy(roadBase);

        // GPU instancing: roads and terrain draw many chunks with shared materials — reduces draw calls
        Material[] instancedPool = {
            matRoadMajor, matRoadMinor, matRoadTunnel,
            matGround, matSidewalk, matFootpath, matBrick, matFacadeResidential, matFacadeCommercial, matFacadeIndustrial, matRoofFlat, matRoofTile,
            matBuilding, matPark, matWater, matLot, matGlass,
            matForest, matScrub, matBeach, matHeath, matFarmland, matMeadow, matTerrainBase
        };
        // Null entries are skipped, so a failed material creation does not stop the others from
        // being configured.
        foreach (Material m in instancedPool)
        {
            if (m != null)
                m.enableInstancing = true;
        }

        // Keep flat overlays visually above georeferenced road quads (same baked heights, shared depth)
        Material[] overlayRenderQueuePool = { matRoadMajor, matRoadMinor, matRoadTunnel, matFootpath };
        // Queue 1998 sits just ahead of the default opaque Geometry queue (2000), so road and
        // footpath surfaces draw before regular opaque objects.
        foreach (Material m in overlayRenderQueuePool)
        {
            if (m != null)
                m.renderQueue = 1998;
        }

        // Disable rim light on shaded surfaces where the shader exposes _RimColor.
        Material[] surfacePool = {
            matGround, matSidewalk, matFootpath, matBrick,
            matPark, matWater, matLot, matForest, matScrub, matBeach, matHeath, matFarmland, matMeadow, matTerrainBase,
            matRoadMajor, matRoadMinor, matRoadTunnel
        };
        foreach (Material m in surfacePool)
        {
            if (m != null && m.HasProperty("_RimColor"))
                m.SetColor("_RimColor", Color.clear);
        }

        // ── Lane markings: procedural lane materials ─────────────────────────
        Material laneBase = GetRoadBaseMaterial();
        // Across the eight calls, the first flag is set exactly for names starting with RoadEdge
        // and the second for names ending in RoadEdge. The third flag is set for names ending in
        // LaneAgainst and the fourth for names starting with LaneAgainst.
        matLaneWithLaneWith      = CreateLaneMaterial(laneBase, false, false, false, false);
        matLaneWithLaneAgainst   = CreateLaneMaterial(laneBase, false, false, true,  false);
        matLaneWithRoadEdge      = CreateLaneMaterial(laneBase, false, true,  false, false);
        matLaneAgainstLaneWith   = CreateLaneMaterial(laneBase, false, false, false, true );
        matLaneAgainstRoadEdge   = CreateLaneMaterial(laneBase, false, true,  false, true );
        matRoadEdgeLaneWith      = CreateLaneMaterial(laneBase, true,  false, false, false);
        matRoadEdgeLaneAgainst   = CreateLaneMaterial(laneBase, true,  false, true,  false);
        matRoadEdgeRoadEdge      = CreateLaneMaterial(laneBase, true,  true,  false, false);
        matJunction              = CreateJunctionMaterial(laneBase);
        Destroy(laneBase);

        // Set without checking the created materials for null.
        laneMaterialsAvailable = true;
        Debug.Log("[MapRenderer] Procedural lane materials created.");

        Material[] laneOverlayClearRim = {
            matLaneWithLaneWith, matLaneWithLaneAgainst, matLaneWithRoadEdge,
            matLaneAgainstLaneWith, matLaneAgainstRoadEdge, matRoadEdgeLaneWith,
            matRoadEdgeLaneAgainst, matRoadEdgeRoadEdge, matJunction
        };
        foreach (Material m in laneOverlayClearRim)
        {
            if (m != null && m.HasProperty("_RimColor"))
                m.SetColor("_RimColor", Color.clear);
            // Decals share the road overlay render queue.
            if (m != null) m.renderQueue = 1998;
        }

        // ── 3D Building Prefabs ──
        buildingPrefabs = new GameObject[]
        {
            Resources.Load<GameObject>("Buildings/Building1_a_MainHall_LP_0"),   // commercial, wide hall
            Resources.Load<GameObject>("Buildings/Building2_a_Long1_LP_0"),      // long, low house
            Resources.Load<GameObject>("Buildings/Building3_a_Tall1_LP_0"),      // tall apartment
            Resources.Load<GameObject>("Buildings/Building4_a_Medium_LP_0"),     // medium building
            Resources.Load<GameObject>("Buildings/Building5_a_Long2_LP_0"),      // long, low house
            Resources.Load<GameObject>("Buildings/Building6_a_Cube_LP_0"),       // medium building
            Resources.Load<GameObject>("Buildings/Building7_a_Tall2_LP_0"),      // tall apartment
            Resources.Load<GameObject>("Buildings/Building8_a_Long2_LP_0"),      // long, low house
            Resources.Load<GameObject>("Buildings/Building9_a_Block_LP_0"),      // large block
            Resources.Load<GameObject>("Buildings/Building10_a_Small_LP_0"),     // small house
            Resources.Load<GameObject>("Buildings/Building11_a_Hangar_LP_0"),    // wide industrial
            Resources.Load<GameObject>("Buildings/Building12_a_MediumBlock_LP_0"), // medium block
            Resources.Load<GameObject>("Buildings/Building13_a_Workshop_LP_0"), // industrial
            Resources.Load<GameObject>("Buildings/Building14_a_Library_LP_0"),   // commercial
        };

        // One tag per prefab slot, in the same order as the paths above. The table has fourteen
        // entries, matching the fourteen paths.
        buildingPrefabTypes = new string[]
        {
            "commercial", "long", "tall", "medium", "long", "medium", "tall", "long",
            "block", "small", "industrial", "block", "industrial", "commercial"
        };

        // Per-prefab dimensions in the same slot order. The two tall apartment entries have the
        // largest Y value.
        buildingPrefabSizes = new Vector3[]
        {
            new Vector3(20f, 10f, 12f),     // B1: wide hall
            new Vector3(18f, 8f, 7f),       // B2: long house
            new Vector3(8f, 18f, 8f),       // B3: tall apartment
            new Vector3(10f, 8f, 10f),      // B4: medium
            new Vector3(20f, 8f, 7f),       // B5: long house
            new Vector3(8f, 8f, 8f),        // B6: medium
            new Vector3(8f, 20f, 8f),       // B7: tall apartment
            new Vector3(18f, 8f, 8f),       // B8: long house
            new Vector3(14f, 12f, 14f),     // B9: large block
            new Vector3(6f, 5f, 6f),        // B10: small house
            new Vector3(22f, 8f, 14f),      // B11: wide industrial
            new Vector3(12f, 10f, 12f),     // B12: medium block
            new Vector3(14f, 6f, 10f),      // B13: industrial
            new Vector3(16f, 10f, 12f),     // B14: commercial
        };

        // Prefabs that fail to load stay in the array as null rather than being removed, which
        // keeps the index alignment with the type and size tables.
        int loaded = 0;
        for (int i = 0; i < buildingPrefabs.Length; i++)
        {
            if (buildingPrefabs[i] != null)
                loaded++;
            else
                Debug.LogWarning($"[MapRenderer] Building prefab [{i}] failed to load!");
        }
        Debug.Log($"[MapRenderer] Loaded {loaded}/{buildingPrefabs.Length} building prefabs.");

        matBuildingPrefabURP = CreateBuildingPrefabURPMaterial();

        // ── 3D Environmental Props ──
        treePrefabs = Resources.LoadAll<GameObject>("Props/Trees");
        lampPrefabs = Resources.LoadAll<GameObject>("Props/Lamps");
        Debug.Log($"[MapRenderer] Loaded {(treePrefabs?.Length ?? 0)} tree prefabs, {(lampPrefabs?.Length ?? 0)} lamp prefabs.");

        Debug.Log("[MapRenderer] Materials created. Road shader: " + matRoadMajor.shader.name);

        // Resolve the height estimator (should already be attached by MapBootstrap).
        heightEstimator = GetComponent<MapillaryBuildingHeightEstimator>();
        if (heightEstimator != null)
            Debug.Log("[MapRenderer] MapillaryBuildingHeightEstimator found — real heights will be used when cached.");
    }

    // ── Noise helpers ──
    static float Hash(int x, int y, int seed = 0)
    {
        // Integer hash of a lattice point plus seed. Overflow wraps in C#'s default unchecked
        // context, and >> is an arithmetic shift on int.
        int h = x * 374761393 + y * 668265263 + seed * 1274126177;
        h = (h ^ (h >> 13)) * 1274126177;
        // Clearing the sign bit leaves 0 to 2147483647, and dividing by that same maximum maps the
        // hash into [0, 1] inclusive.
        return ((h ^ (h >> 16)) & 0x7fffffff) / (float)0x7fffffff;
    }

    /// <summary>
    /// Bilinear blend of the four hashed corner values around (px, py), weighted by smoothstep. At
    /// integer coordinates it returns the corner hash exactly, and the result always stays inside
    /// [0, 1].
    /// </summary>
    static float ValueNoise(float px, float py, int seed = 0)
    {
        int ix = Mathf.FloorToInt(px), iy = Mathf.FloorToInt(py);
        float tx = px - ix, ty = py - iy;
        // Smoothstep
        tx = tx * tx * (3 - 2 * tx);
        // Smoothstep flattens the weight near cell edges so slopes meet smoothly. For example, t =
        // 0.25 becomes 0.25² × (3 − 0.5) = 0.15625, and t = 0.5 stays 0.5.
        ty = ty * ty * (3 - 2 * ty);
        float v00 = Hash(ix, iy, seed), v10 = Hash(ix + 1, iy, seed);
        float v01 = Hash(ix, iy + 1, seed), v11 = Hash(ix + 1, iy + 1, seed);
        return Mathf.Lerp(Mathf.Lerp(v00, v10, tx), Mathf.Lerp(v01, v11, tx), ty);
    }

    /// <summary>
    /// Sums octaves of value noise, halving amplitude and doubling frequency each step. Each octave
    /// gets seed + i × 17 so the layers do not repeat. Dividing by the summed amplitudes keeps the
    /// result in [0, 1]: with three octaves the divisor is 1 + 0.5 + 0.25 = 1.75. With octaves ≤ 0
    /// both sums stay 0 and the float division yields NaN.
    /// </summary>
    static float FractalNoise(float px, float py, int octaves, int seed = 0)
    {
        float v = 0, amp = 1, freq = 1, total = 0;
        for (int i = 0; i < octaves; i++)
        {
            v += ValueNoise(px * freq, py * freq, seed + i * 17) * amp;
            total += amp;
            amp *= 0.5f;
            freq *= 2f;
        }
        return v / total;
    }

    /// <summary>
    /// Builds the single URP Lit material that ReplacePrefabMaterials tints per building. When the
    /// colour map loads, the base colour is white so the texture shows unaltered. Otherwise a flat
    /// beige is used and a warning is logged.
    /// </summary>
    Material CreateBuildingPrefabURPMaterial()
    {
        Material mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        mat.name = "BuildingPrefabURP";

        // Apply the color map if available
        Texture2D colorMap = Resources.Load<Texture2D>("Textures/c_ColorMap");
        Texture2D metallic = Resources.Load<Texture2D>("Textures/c_Metallic");

        if (colorMap != null)
        {
            mat.SetTexture("_BaseMap", colorMap);
            mat.SetColor("_BaseColor", Color.white);
        }
        else
        {
            mat.SetColor("_BaseColor", new Color(0.75f, 0.72f, 0.68f));
            Debug.LogWarning("[MapRenderer] c_ColorMap texture not found for building prefabs.");
        }

        // When the metallic map loads it is applied with metallic 0 and smoothness 0.5. When it is
        // missing, the shader defaults stay in place.
        if (metallic != null)
        {
            mat.SetTexture("_MetallicGlossMap", metallic);
            mat.SetFloat("_Metallic", 0.0f);
            mat.SetFloat("_Smoothness", 0.5f);
        }

        mat.enableInstancing = true;
        return mat;
    }

    /// <summary>
    /// Replaces every material slot on the instance's active renderers with one cached copy of the
    /// prefab material tinted c. Inactive children are skipped. Instances with the same tint share
    /// one material. A null tint means white, which leaves the colour map untouched. If the prefab
    /// material was never created, the prefab keeps its own materials.
    /// </summary>
    void ReplacePrefabMaterials(GameObject instance, Color? tintOverride = null)
    {
        if (matBuildingPrefabURP == null) return;

        Color c = tintOverride ?? Color.white;
        Material instMat = GetCachedMaterial(matBuildingPrefabURP, c);

        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>();
        foreach (Renderer r in renderers)
        {
            Material[] mats = r.sharedMaterials;
            for (int m = 0; m < mats.Length; m++)
                mats[m] = instMat;
            r.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Blends a neutral colour chosen by building kind toward the building's own colour. The blend
    /// weight is 0.72 when an OSM colour or material tag is set, and 0.38 otherwise. Example: an
    /// untagged house whose colour is (0.5, 0.5, 0.5) gives Lerp((1, 0.96, 0.9), grey, 0.38) =
    /// (0.81, 0.7852, 0.748).
    /// </summary>
    Color GetPrefabBodyTint(OSMWay building)
    {
        Color materialColor = GetBuildingColor(building);
        string kind = GetBuildingKind(building);

        float tintStrength = (!string.IsNullOrEmpty(building.BuildingColour) || !string.IsNullOrEmpty(building.BuildingMaterial))
            ? 0.72f
            : 0.38f;

        Color kindNeutral;
        switch (kind)
        {
            case "commercial":
            case "office":
            case "retail":
            case "supermarket":
                kindNeutral = new Color(0.92f, 0.94f, 0.98f);
                break;
            case "industrial":
            case "warehouse":
                kindNeutral = new Color(0.82f, 0.84f, 0.86f);
                break;
            case "house":
            case "detached":
            case "semidetached_house":
            case "terrace":
                kindNeutral = new Color(1.0f, 0.96f, 0.90f);
                break;
            // Kinds not listed above blend from pure white.
            default:
                kindNeutral = Color.white;
                break;
        }

        return Color.Lerp(kindNeutral, materialColor, tintStrength);
    }
}
