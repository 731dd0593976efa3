/*
 * Holds the renderer's tuning values for roads, infill buildings and the aerial-image roof and
 * tree detectors, plus state that other parts of the class share. That state includes road
 * polylines, their names and snap kinds, a spatial grid of road segments, and per-owner textures,
 * counts and caches. roadCenterLines, roadNames and roadLineSnapKinds are parallel lists indexed
 * by line index, and each _roadGrid entry carries that index back into them. GetNearestRoadPoint
 * and GetNearestRoadName search the grid in square rings around the query cell, and
 * GetNearestRoadPoint falls back to a linear scan when the grid is empty. WorldToGeo turns world
 * positions back into latitude and longitude around centerLat and centerLon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
public partial class MapRenderer : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private float roadWidth = 6f;
    [SerializeField] private float buildingHeight = 5f;
    [SerializeField] private float roadElevation = 0.12f;
    [SerializeField] private float roadLayerStep = 1.6f;
    [SerializeField] private float bridgeLift = 0.8f;
    [SerializeField] private float tunnelDrop = 0.7f;
    [SerializeField] private float infillSpacing = 32f;
    [SerializeField] private float infillSetback = 7f;
    [SerializeField] private float roadClosureDepth = 1.1f;
    [SerializeField] private float roadStitchMaxGap = 42f;
    [SerializeField] private int maxProceduralInfillBuildings = 20;
    [SerializeField] private int maxAreaInfillBuildings = 24;
    /// <summary>
    /// Each inner list is one road polyline in world space, and consecutive points form its
    /// segments. Its position in this list is the line index shared with roadNames,
    /// roadLineSnapKinds and the lineIdx stored in _roadGrid.
    /// </summary>
    private List<List<Vector3>> roadCenterLines = new List<List<Vector3>>();
    private List<string> roadNames = new List<string>();
    /// <summary>
    /// Lookups check lineIdx &lt; Count before reading, so a line with no entry here is not skipped
    /// by groundOnly queries and behaves like a ground road.
    /// </summary>
    private List<RoadSnapSurfaceKind> roadLineSnapKinds = new List<RoadSnapSurfaceKind>();
    /// <summary>
    /// Maps a grid cell from GridCell to the road segments registered in it, with each segment's
    /// endpoints, line index and segment index. When it has no cells at all, GetNearestRoadPoint
    /// uses the linear scan instead, while GetNearestRoadName finds nothing.
    /// </summary>
    private readonly Dictionary<(int, int), List<(Vector3 a, Vector3 b, int lineIdx, int segIdx)>> _roadGrid = new Dictionary<(int, int), List<(Vector3, Vector3, int, int)>>();
    private readonly List<TerrainElevationFetcher.ElevationGrid> _allElevGrids = new List<TerrainElevationFetcher.ElevationGrid>();
    private readonly Dictionary<Transform, Color> _roadTintByOwner = new Dictionary<Transform, Color>();
    private readonly List<Vector3> lampPositions = new List<Vector3>();
    private readonly Dictionary<Transform, TerrainTextureContext> _terrainTextureContextByOwner = new Dictionary<Transform, TerrainTextureContext>();
    private readonly Dictionary<Transform, Texture2D> _roadExclusionMaskByOwner = new Dictionary<Transform, Texture2D>();
    private static readonly string[] TileMeshNames = { "TileGround", "TileGroundFlat", "GroundTerrain" };
    /// <summary>
    /// Pairs a texture and its road exclusion mask with the geographic box they cover, so a
    /// position can be related to pixels through the four bounds.
    /// </summary>
    private readonly struct TerrainTextureContext
    {
        public readonly Texture2D Texture;
        public readonly Texture2D RoadExclusionMask;
        public readonly double SouthLat;
        public readonly double WestLon;
        public readonly double NorthLat;
        public readonly double EastLon;
        public TerrainTextureContext(Texture2D texture, Texture2D roadExclusionMask, double southLat, double westLon, double northLat, double eastLon)
        {
            Texture = texture;
            RoadExclusionMask = roadExclusionMask;
            SouthLat = southLat;
            WestLon = westLon;
            NorthLat = northLat;
            EastLon = eastLon;
        }
        /// <summary>
        /// Fails for a missing texture, a texture only one pixel wide or high, and an empty or
        /// inverted box. East must exceed west and north must exceed south, so a box whose east
        /// bound is numerically below its west bound is also rejected.
        /// </summary>
        public bool IsValid => Texture != null && Texture.width > 1 && Texture.height > 1 && EastLon > WestLon && NorthLat > SouthLat;
    }
    [SerializeField] private bool usePinRoofPrototype = true;
    [SerializeField] private bool usePinBuildingPrototype = true;
    [Header("Pin Building Prototype")]
    [SerializeField, Range(0.45f, 2.5f)] private float pinTargetSpacingMeters = 1.1f;
    [SerializeField, Range(0.50f, 0.98f)] private float pinFillRatio = 0.84f;
    [SerializeField, Range(80, 640)] private int pinMaxCountPerBuilding = 280;
    [SerializeField, Range(0.4f, 2.0f)] private float roofPinTargetSpacingMeters = 0.90f;
    [SerializeField, Range(120, 1200)] private int roofPinMaxCountPerBuilding = 480;
    [SerializeField] private bool useAutonomousRoofDetector = true;
    [SerializeField] private bool useAutonomousMaskDiskCache = true;
    [SerializeField] private bool suppressTreeMaskOverlayWhileRoofTuning = true;
    [SerializeField, Range(0.25f, 0.85f)] private float detectionOverlayAlpha = 0.55f;
    [SerializeField] private bool drawRoofOutlines = true;
    [SerializeField, Range(0.2f, 0.95f)] private float roofPixelConfidenceThreshold = 0.44f;
    [SerializeField, Range(1, 6)] private int roofPixelSampleStride = 1;
    [SerializeField, Range(0.03f, 0.65f)] private float roofOutlineWidth = 0.16f;
    [SerializeField, Range(0.02f, 1.0f)] private float roofOutlineYBias = 0.18f;
    [SerializeField, Range(0.05f, 0.85f)] private float roofMaskAlpha = 0.30f;
    [SerializeField, Range(8, 800)] private int autonomousRoofMinComponentPixels = 350;
    [SerializeField, Range(32, 24000)] private int autonomousRoofMaxComponentPixels = 5000;
    [Tooltip("Maximum real-world area of a detected roof component in square metres. 0 = disabled. Typical house roof: 80-400 m². Large commercial: 500-2000 m². Open fields: >5000 m².")]
    [SerializeField, Range(0f, 20000f)] private float autonomousRoofMaxPhysicalAreaM2 = 450f;
    [SerializeField, Range(0.03f, 0.4f)] private float autonomousRoofGreenReject = 0.16f;
    [SerializeField, Range(0.08f, 0.9f)] private float autonomousRoofMinFill = 0.26f;
    [SerializeField, Range(1.2f, 12f)] private float autonomousRoofMaxAspect = 4.0f;
    [SerializeField, Range(0.05f, 0.95f)] private float autonomousRoofMaxSpanFraction = 0.16f;
    [SerializeField, Range(0.06f, 0.55f)] private float autonomousRoofNeighborColorTolerance = 0.10f;
    [SerializeField, Range(0.03f, 0.45f)] private float autonomousRoofMaxColorStdDev = 0.22f;
    [Tooltip("Reject components whose colour std-dev is below this — filters out large uniform terrain/ground blobs that lack the tile/edge variation real rooftops show.")]
    [SerializeField, Range(0f, 0.12f)] private float autonomousRoofMinColorStdDev = 0.048f;
    [SerializeField, Range(0f, 12f)] private int autonomousRoofMinCornerCount = 2;
    [SerializeField, Range(0f, 1f)] private float autonomousRoofMinStraightEdgeRatio = 0.18f;
    [SerializeField] private bool useRoofColorPaletteModel = true;
    [SerializeField, Range(0.05f, 0.95f)] private float roofPaletteMinScore = 0.42f;
    [SerializeField, Range(0f, 0.6f)] private float roofRoadLikeRejectRatio = 0.04f;
    [SerializeField, Range(0.01f, 0.45f)] private float autonomousRoofEdgeSeedThreshold = 0.12f;
    [SerializeField, Range(0.01f, 0.55f)] private float autonomousRoofBoundaryEdgeThreshold = 0.09f;
    [SerializeField, Range(0f, 1f)] private float autonomousRoofMinBoundaryEdgeRatio = 0.30f;
    [SerializeField, Range(0f, 0.45f)] private float autonomousRoofMinMeanGradient = 0.16f;
    [SerializeField] private bool useLayeredRoadVegetationRoofClassifier = true;
    [SerializeField] private bool useSectorGridRoofRecovery = true;
    [SerializeField, Range(3, 16)] private int roofSectorCellSize = 8;
    [SerializeField, Range(1, 20)] private int roofSectorMinComponentCells = 4;
    [SerializeField, Range(0.05f, 0.95f)] private float roofSectorMinRectFill = 0.28f;
    [SerializeField, Range(1.2f, 20f)] private float roofSectorMaxAspect = 7f;
    [SerializeField, Range(0.02f, 0.6f)] private float roofSectorRoadPressureHigh = 0.18f;
    [SerializeField, Range(0.01f, 0.3f)] private float roofSectorNearRoadPenalty = 0.06f;
    [SerializeField, Range(0f, 0.2f)] private float roofSectorRecallBoostMax = 0.08f;
    [SerializeField, Range(0.01f, 4f)] private float roofNearRoadWeakEdgeFactor = 1.75f;
    [SerializeField, Range(16, 2400)] private int autonomousVegetationMinComponentPixels = 110;
    [SerializeField, Range(0.04f, 0.9f)] private float autonomousVegetationMinSaturation = 0.14f;
    [SerializeField, Range(0.01f, 0.6f)] private float autonomousVegetationMinExcessGreen = 0.08f;
    [SerializeField, Range(0.03f, 0.85f)] private float treeMaskAlpha = 0.24f;
    [SerializeField, Range(0.15f, 3.2f)] private float autonomousRoofPinSpacingMeters = 0.35f;
    [SerializeField, Range(0.35f, 0.98f)] private float autonomousRoofPinFillRatio = 0.88f;
    [SerializeField, Range(60, 4800)] private int autonomousRoofPinMaxPerComponent = 1400;
    [SerializeField, Range(1, 12)] private int autonomousRoofPinMaskStride = 1;
    [SerializeField, Range(3, 320)] private int autonomousRoofPinMinComponentCells = 80;
    [SerializeField, Range(0.2f, 20f)] private float autonomousRoofPinMinHeight = 0.9f;
    [SerializeField, Range(0.4f, 40f)] private float autonomousRoofPinMaxHeight = 3.2f;
    [SerializeField, Range(0f, 2f)] private float autonomousRoofPinYBias = 0.01f;
    [SerializeField, Range(8, 1600)] private int autonomousTreeMinComponentPixels = 90;
    [SerializeField, Range(0.01f, 0.45f)] private float autonomousTreeMinExcessGreen = 0.08f;
    [SerializeField, Range(0.03f, 0.6f)] private float autonomousTreeNeighborColorTolerance = 0.27f;
    [SerializeField, Range(0.02f, 0.6f)] private float autonomousTreeMinFill = 0.05f;
    [SerializeField, Range(1.2f, 20f)] private float autonomousTreeMaxAspect = 8.5f;
    [SerializeField, Range(0.1f, 0.95f)] private float autonomousTreeMaxMeanValue = 0.72f;
    [SerializeField, Range(0f, 0.4f)] private float autonomousTreeMinColorStdDev = 0.06f;
    [SerializeField] private bool useTopHatRoofGating = true;
    [SerializeField, Range(2, 40)] private int topHatSeRadius = 14;
    [SerializeField, Range(0.01f, 0.35f)] private float autonomousRoofTopHatMinStrength = 0.28f;
    [Tooltip("Max number of tiles to run roof detection on. 0 = unlimited (process all tiles).")]
    [SerializeField] private int autonomousRoofTileLimit = 4;
    [SerializeField] private bool enableMissingBuildingInfill = true;
    [SerializeField] private int infillTriggerBuildingCount = 20;
    private readonly HashSet<long> _roofDetectedIds = new HashSet<long>();
    /// <summary>
    /// Each entry keeps the aerial-mask host, the roof-mask host and the mesh registered together,
    /// so the three stay associated in one tuple.
    /// </summary>
    private readonly List<(Transform aerialMaskHost, Transform roofMaskHost, Mesh mesh)> _roofMaskRegistrations = new List<(Transform, Transform, Mesh)>();
    private readonly Dictionary<Transform, int> _autonomousRoofCountByHost = new Dictionary<Transform, int>();
    private readonly Dictionary<Transform, Texture2D> _autonomousRoofMaskTextureByHost = new Dictionary<Transform, Texture2D>();
    private readonly Dictionary<Transform, GameObject> _maskBuildingRootByHost = new Dictionary<Transform, GameObject>();
    private readonly Dictionary<Transform, int> _autonomousTreeCountByHost = new Dictionary<Transform, int>();
    private readonly Dictionary<Transform, Texture2D> _autonomousTreeMaskTextureByHost = new Dictionary<Transform, Texture2D>();
    // Optional cap-atlas texture per building host.
    private readonly Dictionary<Transform, Texture2D> _compositeCapTextureByHost = new Dictionary<Transform, Texture2D>();
    private readonly Dictionary<Texture2D, string> _autonomousSourceSignatureByTexture = new Dictionary<Texture2D, string>();
    /// <summary>
    /// Public fields on a serializable class let Unity's serializer write and read this record. A
    /// newly constructed instance starts with schemaVersion set to the current
    /// AutonomousMaskCacheSchemaVersion constant.
    /// </summary>
    [System.Serializable]
    private sealed class AutonomousMaskCacheMeta
    {
        public string kind;
        public string cacheKey;
        public int detectedCount;
        public int textureWidth;
        public int textureHeight;
        public string profileHash;
        public string sourceSignature;
        public string generatedUtc;
        public float buildTimeMs;
        public int schemaVersion = AutonomousMaskCacheSchemaVersion;
        public double southLat;
        public double westLon;
        public double northLat;
        public double eastLon;
    }
    /// <summary>
    /// Keyed by an int so that material instances can be reused per key instead of being created
    /// again.
    /// </summary>
    private Dictionary<int, Material> materialCache = new Dictionary<int, Material>();
    private struct AutonomousRoofPinComponent
    {
        public int Id;
        public int CellCount;
        public int MinX;
        public int MinY;
        public int MaxX;
        public int MaxY;
    }
    /// <summary>
    /// Explicit values keep each style's integer stable if members are reordered.
    /// </summary>
    private enum FacadeStyle
    {
        Residential = 0,
        Commercial = 1,
        Industrial = 2,
        RoofFlat = 3,
        RoofTile = 4
    }
    /// <summary>
    /// IsStart records whether the arm leaves the intersection from the road's first endpoint
    /// rather than its last.
    /// </summary>
    private struct IntersectionArm
    {
        public OSMWay Road;
        public Vector3 Direction;
        public float Width;
        public bool IsStart;
    }
    private struct IntersectionInfo
    {
        public long NodeId;
        public Vector3 Position;
        public List<IntersectionArm> Arms;
        public float MaxWidth;
    }
    /// <summary>
    /// A default-constructed profile has Valid false, and the other fields carry meaning only when
    /// Valid is set.
    /// </summary>
    private struct MapillaryRoadsideProfile
    {
        public bool Valid;
        public float TreeBias;
        public float LampBias;
        public float VergeBias;
        public float FenceBias;
        public float RoadDarkness;
        public float Confidence;
        public string Archetype;
    }
    /// <summary>
    /// Valid works the same way here: a default instance reads as not populated.
    /// </summary>
    private struct MapillaryStyleProfile
    {
        public bool Valid;
        public Color BuildingColor;
        public Color RoofColor;
        public Color VegetationColor;
        public float Greenspace;
        public float Warmth;
        public float Brightness;
        public float FeatureDensity;
        public float CoverageBalance;
    }
    /// <summary>
    /// Holds a detected roof region twice over: in grid terms (cell count, bounding cells, centroid
    /// cell) and in world terms (area, bounds, centroid). HasOsmOverlap flags whether it coincides
    /// with mapped data.
    /// </summary>
    private struct MaskRoofComponent
    {
        public int Id;
        public int CellCount;
        public int MinGx;
        public int MinGy;
        public int MaxGx;
        public int MaxGy;
        public int CentroidGx;
        public int CentroidGy;
        public float AreaM2;
        public Vector3 WorldMin;
        public Vector3 WorldMax;
        public Vector3 WorldCentroid;
        public bool HasOsmOverlap;
    }
    private enum PinRoofKind
    {
        Flat = 0,
        Gable = 1,
        Hip = 2,
        Skillion = 3,
        Dome = 4
    }
    /// <summary>
    /// Key is a string identity for the endpoint candidate, so candidates can be matched or
    /// de-duplicated by value.
    /// </summary>
    private struct RoadEndpointCandidate
    {
        public OSMWay Road;
        public Vector3 Endpoint;
        public Vector3 TowardRoad;
        public float Width;
        public float Elevation;
        public bool IsStart;
        public string Key;
    }
    private struct RoadSegmentCandidate
    {
        public OSMWay Road;
        public Vector3 Start;
        public Vector3 End;
        public Vector3 Direction;
        public float Width;
        public float Elevation;
    }
    private enum RoadTexStyle { Major, Minor, lane1 }
    private enum SurfaceType { Grass, Sidewalk, Concrete, Brick }
    private struct WallFaceData
    {
        public Vector3 WorldCentroid;
        public float OutwardBearing;
    }
    /// <summary>
    /// Returns the nearest road centerline point and the 2D distance (XZ only).
    /// Pass groundOnly=true to skip roads whose snap surface is not ground level.
    /// Pass maxVerticalDelta to reject candidates whose centerline is more than that many
    /// metres above/below worldPos.Y.
    /// </summary>
    public (Vector3 nearest, float dist) GetNearestRoadPoint(
        Vector3 worldPos,
        bool groundOnly = false,
        float maxVerticalDelta = float.PositiveInfinity)
    {
        // The fallback applies only when no cell exists at all. A built grid with no segment
        // inside the nine-by-nine block around the query returns worldPos with float.MaxValue.
        if (_roadGrid.Count == 0) return GetNearestRoadPointFull(worldPos, groundOnly, maxVerticalDelta);
        // If nothing qualifies, the caller gets its own position back with a distance of
        // float.MaxValue, so check the distance before using the point.
        float best = float.MaxValue;
        Vector3 bestPt = worldPos;
        // 2D point on the horizontal plane.
        Vector2 A = new Vector2(worldPos.x, worldPos.z);
        var (gx, gz) = GridCell(worldPos);
        // Ring 0 is the query's own cell, and ring r covers the square of cells up to r steps away
        // in x and z. Rings 0 to 4 span a 9x9 block, and roads outside it are never found by this
        // path.
        for (int ring = 0; ring <= 4; ring++)
        {
            for (int dx = -ring; dx <= ring; dx++)
            for (int dz = -ring; dz <= ring; dz++)
            {
                // Keeps only the border of each ring's square, because the inner cells were
                // already visited by smaller rings. For example, at ring 2 the offset (1,-1) is
                // skipped since ring 1 handled it, while (2,0) and (-2,2) are checked.
                if (ring > 0 && Mathf.Abs(dx) < ring && Mathf.Abs(dz) < ring) continue;
                var key = (gx + dx, gz + dz);
                if (!_roadGrid.TryGetValue(key, out var segments)) continue;
                // The segment index is not needed here, so it is discarded.
                foreach (var (Va3, Vb3, lineIdx, _) in segments)
                {
                    // Guard 1: skip elevated segments (bridges/overpasses) for ground queries.
                    if (groundOnly &&
                        lineIdx < roadLineSnapKinds.Count &&
                        roadLineSnapKinds[lineIdx] != RoadSnapSurfaceKind.Ground)
                        continue;
                    // Drop height to 2D horizontal plane.
                    Vector2 va = new Vector2(Va3.x, Va3.z);
                    Vector2 vb = new Vector2(Vb3.x, Vb3.z);
                    Vector2 ab = vb - va;
                    float abLenSq = ab.sqrMagnitude;
                    // Skips segments shorter than 0.1 units horizontally (squared length below
                    // 0.01). This covers purely vertical segments and avoids dividing by a
                    // near-zero length in the projection.
                    if (abLenSq < 0.01f) continue;
                    // Projects the query onto the segment's line and clamps it to the segment.
                    // With va=(0,0), vb=(10,0) and A=(4,3), t=0.4, the candidate lies at x=4 and
                    // d=3. With A=(-5,2), t clamps to 0 and the start point is used.
                    float t = Mathf.Clamp01(Vector2.Dot(A - va, ab) / abLenSq);
                    // The interpolation runs on the 3D endpoints, so the candidate keeps the
                    // road's height at that spot even though t came from the flat projection.
                    Vector3 candidate = Vector3.Lerp(Va3, Vb3, t);
                    // Guard 2: reject candidates whose 3D height is outside the caller's
                    // vertical tolerance.
                    if (!float.IsPositiveInfinity(maxVerticalDelta))
                    {
                        float vertDelta = Mathf.Abs(candidate.y - worldPos.y);
                        if (vertDelta > maxVerticalDelta) continue;
                    }
                    // Ranking uses horizontal distance only. Because the comparison is strict, the
                    // first candidate found at an equal distance is kept.
                    float d = Vector2.Distance(A, new Vector2(candidate.x, candidate.z));
                    if (d < best)
                    {
                        best = d;
                        bestPt = candidate;
                    }
                }
            }
            // After ring 0 this exits only when best is 0, meaning the query lies on a road. After
            // ring 2 it exits once best is at most two cell widths. Past ring 4 the loop ends
            // regardless.
            if (best <= ring * CELL_SIZE) break;   // nothing outside the searched rings lies closer
        }
        return (bestPt, best);
    }
    /// <summary>
    /// Fallback linear scan for GetNearestRoadPoint when the road grid has not been built.
    /// </summary>
    private (Vector3 nearest, float dist) GetNearestRoadPointFull(
        Vector3 worldPos,
        bool groundOnly = false,
        float maxVerticalDelta = float.PositiveInfinity)
    {
        // Same projection and guards as the grid search, with no ring limit and no early exit.
        // Every segment of every line is tested, so the cost grows with the total number of
        // segments.
        float best = float.MaxValue;
        Vector3 bestPt = worldPos;
        Vector2 A = new Vector2(worldPos.x, worldPos.z);
        for (int li = 0; li < roadCenterLines.Count; li++)
        {
            // Guard 1: skip elevated segments (bridges/overpasses) for ground-only queries.
            if (groundOnly &&
                li < roadLineSnapKinds.Count &&
                roadLineSnapKinds[li] != RoadSnapSurfaceKind.Ground)
                continue;
            var pts = roadCenterLines[li];
            // A polyline with fewer than two points yields no segments and contributes nothing.
            for (int i = 0; i < pts.Count - 1; i++)
            {
                Vector3 a3 = pts[i];
                Vector3 b3 = pts[i + 1];
                // Drop height to 2D horizontal plane.
                Vector2 a = new Vector2(a3.x, a3.z);
                Vector2 b = new Vector2(b3.x, b3.z);
                Vector2 ab = b - a;
                float abLenSq = ab.sqrMagnitude;
                if (abLenSq < 0.01f) continue;
                float t = Mathf.Clamp01(Vector2.Dot(A - a, ab) / abLenSq);
                Vector3 candidate = Vector3.Lerp(a3, b3, t);
                // Guard 2: reject candidates whose 3D height is outside the caller's
                // vertical tolerance.
                if (!float.IsPositiveInfinity(maxVerticalDelta))
                {
                    float vertDelta = Mathf.Abs(candidate.y - worldPos.y);
                    if (vertDelta > maxVerticalDelta) continue;
                }
                float d = Vector2.Distance(A, new Vector2(candidate.x, candidate.z));
                if (d < best)
                {
                    best = d;
                    bestPt = candidate;  // candidate.y = road surface height at that point
                }
            }
        }
        return (bestPt, best);
    }
    /// <summary>
    /// Returns the road display name for the nearest road to worldPos, or empty string if none.
    /// </summary>
    public string GetNearestRoadName(Vector3 worldPos)
    {
        // There is no linear fallback here, so with an empty grid best stays float.MaxValue and
        // the method returns an empty string.
        float best = float.MaxValue;
        string bestName = "";
        Vector2 A = new Vector2(worldPos.x, worldPos.z);
        var (gx, gz) = GridCell(worldPos);
        for (int ring = 0; ring <= 4; ring++)
        {
            for (int dx = -ring; dx <= ring; dx++)
            for (int dz = -ring; dz <= ring; dz++)
            {
                if (ring > 0 && Mathf.Abs(dx) < ring && Mathf.Abs(dz) < ring) continue;
                var key = (gx + dx, gz + dz);
                if (!_roadGrid.TryGetValue(key, out var segments)) continue;
                foreach (var (Va3, Vb3, lineIdx, _) in segments)
                {
                    // Road name matching compares horizontal distance only.
                    Vector2 va = new Vector2(Va3.x, Va3.z);
                    Vector2 vb = new Vector2(Vb3.x, Vb3.z);
                    Vector2 ab = vb - va;
                    float abLenSq = ab.sqrMagnitude;
                    if (abLenSq < 0.01f) continue;
                    float t = Mathf.Clamp01(Vector2.Dot(A - va, ab) / abLenSq);
                    Vector3 candidate = Vector3.Lerp(Va3, Vb3, t);
                    float d = Vector2.Distance(A, new Vector2(candidate.x, candidate.z));
                    // Lines with no name entry or an empty name are ignored. The nearest named
                    // road therefore wins even when an unnamed road lies closer.
                    string rn = lineIdx < roadNames.Count ? roadNames[lineIdx] : "";
                    if (!string.IsNullOrEmpty(rn) && d < best)
                    {
                        best = d;
                        bestName = rn;
                    }
                }
            }
            // The same ring cutoff as GetNearestRoadPoint applies, except that best tracks only
            // named roads.
            if (best <= ring * CELL_SIZE) break;   // nothing outside the searched rings lies closer
        }
        // Only a named road within 30 horizontal world units counts: a best distance of 29.9
        // returns the name, while exactly 30 or no match returns an empty string.
        return best < 30f ? bestName : "";
    }
    /// <summary>
    /// Returns all road center-lines.
    /// </summary>
    public List<List<Vector3>> GetRoadCenterLines() { return roadCenterLines; }
    /// <summary>
    /// Returns road names parallel to GetRoadCenterLines().
    /// </summary>
    public List<string> GetRoadNames() { return roadNames; }
    /// <summary>
    /// Converts a world-space position back to geographic coordinates (lat, lon).
    /// </summary>
    public (double lat, double lon) WorldToGeo(Vector3 worldPos)
    {
        // Uses a flat approximation in which one degree of latitude is 111320 metres. A degree of
        // longitude shrinks by the cosine of the center latitude, which is computed once and
        // applied to every point.
        double metersPerDegreeLat = 111320;
        double metersPerDegreeLon = 111320 * Math.Cos(centerLat * Math.PI / 180.0);
        // World units are divided by GameSettings.MapScale to get metres, with z mapped to north
        // and x to east. For example, at MapScale 1 and centerLat 60, cos is 0.5 and a degree of
        // longitude is 55660 m. So x=55660 adds one degree to the longitude and z=111320 adds one
        // degree to the latitude.
        double lat = centerLat + (worldPos.z / GameSettings.MapScale / metersPerDegreeLat);
        double lon = centerLon + (worldPos.x / GameSettings.MapScale / metersPerDegreeLon);
        return (lat, lon);
    }
}
