/// <summary>
/// Renders OSM map data (roads, buildings) into Unity geometry.
/// </summary>
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MapRenderer : MonoBehaviour
{
    /// <summary>
    /// Joins nearby road ends with thin cube bridges, picks how each building footprint is
    /// rendered, and judges from aerial terrain pixels whether a footprint shows a roof. Road
    /// stitching either scores an endpoint pair with CanStitchRoadEndpoints or scans segments in
    /// TryCreateRoadSegmentStitch. Both paths end in the general CreateRoadStitch overload, which
    /// sizes, orients and colours the cube and decides whether it stays driveable.
    /// RenderBuildingToParent drops footprints too close to roads, then picks roof-outline mode, a
    /// pin prototype, a prefab or an exact fallback mesh. In roof-outline mode,
    /// TryDetectRoofFromPixelMap turns pixel statistics into a 0..1 confidence that tints the mask
    /// fill and outline it creates. RemoveRoofOutlinesUnderTransform later deletes those objects by
    /// their "RoofOutline_" and "RoofMask_" name prefixes.
    /// </summary>
    private static void RemoveRoofOutlinesUnderTransform(Transform root)
    {
        // A null root makes the method do nothing.
        if (root == null) return;
        // Matches are collected first and destroyed in a second loop, so the hierarchy is not
        // changed while the child array is being walked.
        var toDelete = new List<GameObject>();
        // Passing true includes inactive children, so hidden outlines and masks are removed as
        // well; the array also contains root itself.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t == null) continue;
            // Ordinal prefix matching mirrors the exact names that CreateRoofOutline and
            // CreateRoofMaskFill give their objects.
            if (t.name.StartsWith("RoofOutline_", StringComparison.Ordinal) ||
                t.name.StartsWith("RoofMask_", StringComparison.Ordinal))
            {
                toDelete.Add(t.gameObject);
            }
        }
        for (int i = 0; i < toDelete.Count; i++)
        {
            // Skips entries that Unity already reports as destroyed.
            if (toDelete[i] == null) continue;
            Destroy(toDelete[i]);
        }
    }

    /// <summary>
    /// Compute a bounding box enclosing the world points of every road in one chunk.
    /// </summary>
    private Bounds BuildRoadBounds(OSMMapData mapData)
    {
        // The first point seeds the box. Starting from the zero box and encapsulating would always
        // stretch the bounds to include the world origin.
        bool hasPoint = false;
        Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);

        foreach (var road in mapData.Roads)
        {
            List<Vector3> worldPoints = GetWorldPoints(road, mapData);
            foreach (Vector3 point in worldPoints)
            {
                if (!hasPoint)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    hasPoint = true;
                }
                else
                {
                    bounds.Encapsulate(point);
                }
            }
        }

        // When there are no roads, or no road yields a point, this is the zero-size box at the
        // origin, which IsNearRoadBounds treats as "not near".
        return bounds;
    }

    /// <summary>
    /// Null or untagged ways, footpaths and tunnels never stitch. Otherwise a road qualifies when
    /// it is major or tagged "residential" or "unclassified".
    /// </summary>
    private bool IsEligibleForRoadStitching(OSMWay road)
    {
        if (road == null || string.IsNullOrEmpty(road.Highway)) return false;
        if (IsFootpath(road.Highway) || IsTunnel(road)) return false;
        return IsMajorRoad(road.Highway) ||
               road.Highway == "residential" ||
               road.Highway == "unclassified";
    }

    /// <summary>
    /// Lower scores are better. On rejection the method returns false and leaves score at
    /// float.MaxValue.
    /// </summary>
    private bool CanStitchRoadEndpoints(RoadEndpointCandidate a, RoadEndpointCandidate b, out float score)
    {
        score = float.MaxValue;
        float gap = Vector3.Distance(a.Endpoint, b.Endpoint);
        // Gaps under 2 count as already joined, and gaps beyond roadStitchMaxGap count as
        // unrelated roads.
        if (gap < 2f || gap > roadStitchMaxGap) return false;
        // Ends more than 0.35 apart in elevation or more than 3.2 apart in width are never
        // bridged.
        if (Mathf.Abs(a.Elevation - b.Elevation) > 0.35f) return false;
        if (Mathf.Abs(a.Width - b.Width) > 3.2f) return false;

        // TowardRoad points from an endpoint back into its own road, so its negation is the road's
        // outward direction. Each alignment is the cosine between that direction and the bridge
        // toward the other end, and 0.45 requires both ends to face each other within about 63
        // degrees.
        Vector3 bridge = (b.Endpoint - a.Endpoint).normalized;
        float aAlignment = Vector3.Dot(-a.TowardRoad, bridge);
        float bAlignment = Vector3.Dot(-b.TowardRoad, -bridge);
        if (aAlignment < 0.45f || bAlignment < 0.45f) return false;

        // Different highway tags only stitch when both widths are at least 7.
        if (a.Road.Highway != b.Road.Highway)
        {
            // Do not smooth over deliberate hierarchy changes, but allow stitching
            // when both sides are already major roads.
            if (!(GetRoadWidth(a.Road.Highway) >= 7f && GetRoadWidth(b.Road.Highway) >= 7f))
                return false;
        }

        // Misalignment is weighted heavily against distance. For example, gap 6, alignments 0.9
        // and 0.8, and widths 7 and 6 give 6 + 0.3*14 + 1*3 = 13.2.
        score = gap + (2f - aAlignment - bAlignment) * 14f + Mathf.Abs(a.Width - b.Width) * 3f;
        return true;
    }

    /// <summary>
    /// Looks for a T-junction: an interior point on another road's segment that a loose endpoint
    /// points at. It builds a stitch to the lowest-scoring such point and returns false when no
    /// segment passes every filter.
    /// </summary>
    private bool TryCreateRoadSegmentStitch(
        RoadEndpointCandidate endpoint,
        List<RoadSegmentCandidate> segments,
        Transform parent)
    {
        int bestSegment = -1;
        Vector3 bestPoint = Vector3.zero;
        float bestScore = float.MaxValue;

        for (int i = 0; i < segments.Count; i++)
        {
            RoadSegmentCandidate segment = segments[i];
            // A road never snaps onto its own segments.
            if (segment.Road.Id == endpoint.Road.Id) continue;
            if (Mathf.Abs(segment.Elevation - endpoint.Elevation) > 0.35f) continue;
            if (Mathf.Abs(segment.Width - endpoint.Width) > 3.2f) continue;

            float t;
            // t is the projection parameter along the segment, 0 at Start and 1 at End. Only hits
            // between 0.1 and 0.9 are kept below, so a segment's end regions never receive snaps.
            Vector3 closest = ClosestPointOnSegment(endpoint.Endpoint, segment.Start, segment.End, out t);
            // Keep this deliberately conservative. T junctions are useful, just
            // trying to stitch to the middle of every nearby segment creates
            // blocky X/+ artifacts. The ordinary endpoint path already covers
            // X and L junctions better.
            if (t < 0.1f || t > 0.9f) continue;

            // Segment snaps accept only 55% of the endpoint gap limit; with roadStitchMaxGap 20
            // the limit is 11.
            float gap = Vector3.Distance(endpoint.Endpoint, closest);
            if (gap < 2f || gap > roadStitchMaxGap * 0.55f) continue;

            // alignment needs the endpoint to face the hit within about 60 degrees.
            // directionPenalty is the absolute cosine between the segment and the bridge, so
            // bridges within about 35 degrees of running along the segment (above 0.82) are
            // rejected.
            Vector3 bridge = (closest - endpoint.Endpoint).normalized;
            float alignment = Vector3.Dot(-endpoint.TowardRoad, bridge);
            float directionPenalty = Mathf.Abs(Vector3.Dot(segment.Direction, bridge));
            if (alignment < 0.5f || directionPenalty > 0.82f) continue;

            // For example, gap 5, alignment 0.9 and penalty 0.2 score 5 + 1.6 + 2.4 = 9.0. Because
            // of the >= test, ties keep the earlier segment.
            float score = gap + (1f - alignment) * 16f + directionPenalty * 12f;
            if (score >= bestScore) continue;

            bestScore = score;
            bestSegment = i;
            bestPoint = closest;
        }

        if (bestSegment < 0) return false;
        // Only a snap between two ground-level roads may become driveable. The segment supplies
        // the far side's width and elevation, and the "_seg" name suffix tells these stitches
        // apart from endpoint pairs.
        bool driveableSegmentSnap =
            ClassifyRoadSnapSurface(endpoint.Road) == RoadSnapSurfaceKind.Ground &&
            ClassifyRoadSnapSurface(segments[bestSegment].Road) == RoadSnapSurfaceKind.Ground;
        CreateRoadStitch(
            endpoint,
            bestPoint,
            segments[bestSegment].Width,
            segments[bestSegment].Elevation,
            IsMajorRoad(endpoint.Road.Highway) || IsMajorRoad(segments[bestSegment].Road.Highway),
            driveableSegmentSnap,
            parent,
            string.Format("RoadStitch_{0}_{1}_seg", endpoint.Road.Id, segments[bestSegment].Road.Id));
        return true;
    }

    private void CreateRoadStitch(RoadEndpointCandidate a, RoadEndpointCandidate b, Transform parent)
    {
        // The endpoint-pair form also treats the stitch as major when the averaged width reaches
        // 7, on top of either road being major.
        bool driveableStitch =
            ClassifyRoadSnapSurface(a.Road) == RoadSnapSurfaceKind.Ground &&
            ClassifyRoadSnapSurface(b.Road) == RoadSnapSurfaceKind.Ground;
        CreateRoadStitch(
            a,
            b.Endpoint,
            b.Width,
            b.Elevation,
            IsMajorRoad(a.Road.Highway) || IsMajorRoad(b.Road.Highway) || Mathf.Lerp(a.Width, b.Width, 0.5f) >= 7f,
            driveableStitch,
            parent,
            string.Format("RoadStitch_{0}_{1}", a.Road.Id, b.Road.Id));
    }

    private void CreateRoadStitch(
        RoadEndpointCandidate a,
        Vector3 targetPoint,
        float targetWidth,
        float targetElevation,
        bool major,
        bool driveable,
        Transform parent,
        string name)
    {
        // Does nothing when endpoint stitching is disabled, or when the two points are under 0.1
        // apart.
        if (!enableRoadEndpointStitching) return;

        Vector3 delta = targetPoint - a.Endpoint;
        float length = delta.magnitude;
        if (length < 0.1f) return;

        Vector3 dir = delta / length;
        Vector3 center = (a.Endpoint + targetPoint) * 0.5f;
        // Width and elevation are the midpoints of the two sides. Widths 6 and 8 give a 7-wide
        // cube, which then counts as major.
        float width = Mathf.Lerp(a.Width, targetWidth, 0.5f);
        float elevation = Mathf.Lerp(a.Elevation, targetElevation, 0.5f);
        major = major || width >= 7f;

        GameObject stitch = GameObject.CreatePrimitive(PrimitiveType.Cube);
        stitch.name = name;
        stitch.transform.SetParent(parent, false);
        // The road elevation is applied as a Y offset on the midpoint between the two ends.
        stitch.transform.position = center + new Vector3(0f, elevation, 0f);
        // LookRotation points the cube's local Z along the bridge, so the Z scale is the bridge
        // length. The extra 0.15 overlaps both road ends slightly, and 0.04 keeps the slab thin.
        stitch.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        stitch.transform.localScale = new Vector3(width, 0.04f, length + 0.15f);

        MeshRenderer renderer = stitch.GetComponent<MeshRenderer>();
        // The active road material is used when set; otherwise the default material is used.
        renderer.material = major ? (_activeRoadMajorMat ?? matRoadMajor) : (_activeRoadMinorMat ?? matRoadMinor);

        BoxCollider col = stitch.GetComponent<BoxCollider>();
        // Only short, driveable stitches keep the primitive's BoxCollider and get a
        // RoadSnapBehaviour marked Ground. The cap is the smaller of 45% of roadStitchMaxGap and
        // 18, e.g. a max gap of 30 allows 13.5.
        bool welded = driveable && length <= Mathf.Min(roadStitchMaxGap * 0.45f, 18f);
        if (welded)
        {
            RoadSnapBehaviour snap = stitch.AddComponent<RoadSnapBehaviour>();
            snap.SurfaceKind = RoadSnapSurfaceKind.Ground;
            return;
        }

        // Every other stitch loses its collider and stays visual only.
        if (col != null)
        {
            Destroy(col);
        }
    }

    private string GetRoadEndpointKey(long roadId, bool isStart)
    {
        // Produces keys such as "123:s" and "123:e", so the two ends of one road never collide.
        return string.Format("{0}:{1}", roadId, isStart ? "s" : "e");
    }

    private bool IsNearRoadBounds(Vector3 point, Bounds bounds, float margin)
    {
        // Any zero-size box, such as BuildRoadBounds' empty result, is never near.
        if (bounds.size == Vector3.zero) return false;
        // True when the point lies within margin of any X or Z edge. Points outside the box also
        // pass, and Y is ignored.
        return point.x <= bounds.min.x + margin ||
               point.x >= bounds.max.x - margin ||
               point.z <= bounds.min.z + margin ||
               point.z >= bounds.max.z - margin;
    }

    /// <summary>
    /// Returns the closest point on a line segment to a given point.
    /// </summary>
    private Vector3 ClosestPointOnSegment(Vector3 point, Vector3 start, Vector3 end, out float t)
    {
        // Projects the point onto start→end and clamps t so the result stays on the segment. For
        // example, start (0,0,0), end (10,0,0) and point (3,0,4) give t 0.3 and (3,0,0).
        Vector3 segment = end - start;
        float sqrLength = segment.sqrMagnitude;
        // A segment with squared length under 0.0001 collapses to its start, with t 0.
        if (sqrLength < 0.0001f)
        {
            t = 0f;
            return start;
        }

        t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / sqrLength);
        return Vector3.Lerp(start, end, t);
    }

    private void RenderBuildingToParent(OSMWay building, OSMMapData mapData, Transform parent)
    {
        List<Vector3> footprint = GetWorldPoints(building, mapData);
        // Fewer than three points cannot form a footprint, so nothing is rendered.
        if (footprint.Count < 3) return;

        // Buildings crossing roads create black triangles at the intersection.
        // Skip buildings whose centroid sits too close to a road.
        if (roadCenterLines.Count > 0)
        {
            // The centroid is the plain average of the footprint points, not an area-weighted
            // centre.
            Vector3 centroid = Vector3.zero;
            foreach (Vector3 p in footprint) centroid += p;
            centroid /= footprint.Count;
            // Item2 of the nearest-road result is compared as a distance against
            // MIN_BUILDING_ROAD_CLEARANCE, and a building below it is skipped entirely.
            var roadClearance = GetNearestRoadPoint(centroid, false, float.PositiveInfinity);
            if (roadClearance.Item2 < MIN_BUILDING_ROAD_CLEARANCE)
            {
                return;
            }
        }

        // These estimates are taken before any branch. The height estimator below may replace
        // height, but only on the non-outline paths.
        float baseHeight = EstimateBuildingBaseHeight(building);
        float height = EstimateBuildingHeight(building);
        float roofExtraHeight = EstimateRoofExtraHeight(building);

        // Roofs from aerial imagery are unreliable in this scene scale. Keep this
        // prototype branch separate so reverting to solid buildings is one flag.
        if (roofOutlineOnlyMode)
        {
            // With useAutonomousRoofDetector set, outline mode draws nothing here for this
            // building.
            if (!useAutonomousRoofDetector)
            {
                TryRenderRoofOutline(building, mapData, footprint, parent, height);
            }
            return;
        }

        // If the building has no height data from OSM, check the Mapillary SfM cache.
        if (heightEstimator != null && string.IsNullOrEmpty(building.Height) &&
            string.IsNullOrEmpty(building.BuildingLevels))
        {
            // This path runs only when both the height and levels tags are empty. A cached
            // positive height is used at once; otherwise a fetch starts and this render continues
            // with the estimated height.
            float heurH = heightEstimator.GetCachedHeight(building.Id);
            if (heurH > 0f)
            {
                height = heurH;
            }
            else
            {
                // Converts the footprint centroid from local units back to latitude and longitude,
                // using 111320 per degree scaled by MapScale and shrinking longitude by
                // cos(centerLat). At latitude 60 with MapScale 1, an x of 1113.2 is 1113.2/55660 =
                // 0.02 degrees.
                double lat = centerLat, lon = centerLon;
                if (footprint.Count > 0)
                {
                    var c = Vector3.zero;
                    foreach (var p in footprint) c += p;
                    c /= footprint.Count;
                    double mPerDeg = 111320.0 * GameSettings.MapScale;
                    double mPerDegLon = mPerDeg * System.Math.Cos(centerLat * System.Math.PI / 180.0);
                    lat = centerLat + c.z / mPerDeg;
                    lon = centerLon + c.x / mPerDegLon;
                }
                heightEstimator.FetchHeightAsync(building.Id, lat, lon);
            }
        }

        // Simplified or pin buildings take priority over prefabs. Each branch returns, so the
        // order of these checks sets the priority.
        if (GameSettings.SimplifiedBuildings || usePinBuildingPrototype)
        {
            CreatePinBuildingPrototype(building, footprint, baseHeight, height, roofExtraHeight, parent);
            return;
        }

        // Try to place a Blender prefab at the building's footprint
        if (TryPlacePrefabBuilding(building, mapData, footprint, height, parent))
        {
            return;
        }

        CreateExactFallbackBuilding(building, footprint, baseHeight, height, roofExtraHeight, parent);
    }

    private void TryRenderRoofOutline(
        OSMWay building,
        OSMMapData mapData,
        List<Vector3> footprint,
        Transform parent,
        float height)
    {
        // Aerial-pixel roof detection from the OSM footprint.
        bool detected = true;
        // Without pixel mapping or a resolvable terrain texture, the building counts as detected
        // with a default confidence of 0.75.
        float roofConfidence = 0.75f;

        TerrainTextureContext terrainContext;
        if (usePixelRoofMapping && TryResolveTerrainTextureContext(parent, out terrainContext))
        {
            detected = TryDetectRoofFromPixelMap(building, mapData, terrainContext, out roofConfidence);
        }

        // A rejected building is neither registered nor drawn.
        if (!detected) return;

        RegisterDetectedRoof(building.Id);
        bool renderedAnything = false;

        if (drawRoofMasks)
        {
            CreateRoofMaskFill(building, footprint, parent, height, roofConfidence);
            renderedAnything = true;
        }

        if (drawRoofOutlines)
        {
            CreateRoofOutline(building, footprint, parent, height, roofConfidence);
            renderedAnything = true;
        }

        // The counters only increase when a mask or an outline was actually created.
        if (renderedAnything)
        {
            RoofsOutlinedThisFrame++;
            _roofOutlinesInCurrentPass++;
        }
    }

    private bool TryDetectRoofFromPixelMap(
        OSMWay building,
        OSMMapData mapData,
        TerrainTextureContext context,
        out float confidence)
    {
        confidence = 0f;
        // An invalid texture context accepts the building with a flat 0.65 confidence instead of
        // rejecting it.
        if (!context.IsValid)
        {
            confidence = 0.65f;
            return true;
        }

        List<Vector2> polygonPx;
        int minX, minY, maxX, maxY;
        if (!TryBuildBuildingPixelFootprint(building, mapData, context, out polygonPx, out minX, out minY, out maxX, out maxY))
        {
            return false;
        }

        Color32[] pixels;
        try
        {
            // GetPixels32 can throw, for example on a texture not marked readable. That case also
            // accepts the building at 0.65.
            pixels = context.Texture.GetPixels32();
        }
        catch
        {
            confidence = 0.65f;
            return true;
        }
        int texWidth = context.Texture.width;
        int texHeight = context.Texture.height;
        // A pixel array smaller than width*height rejects the building.
        if (pixels == null || pixels.Length < texWidth * texHeight)
        {
            return false;
        }

        // Samples every stride-th pixel inside the bounding box and keeps only those whose pixel
        // centre lies inside the polygon.
        int stride = Mathf.Max(1, roofPixelSampleStride);
        int sampleCount = 0;
        float sumLuma = 0f;
        float sumLumaSq = 0f;
        float sumSaturation = 0f;
        float sumGreenness = 0f;
        float sumGradient = 0f;

        for (int y = minY; y <= maxY; y += stride)
        {
            for (int x = minX; x <= maxX; x += stride)
            {
                if (!PointInPolygonXY(polygonPx, x + 0.5f, y + 0.5f)) continue;

                Color32 c = pixels[y * texWidth + x];
                float luma = ComputeLuma(c);
                float sat = ComputeSaturation(c);
                float greenness = ComputeGreenness(c);

                sampleCount++;
                sumLuma += luma;
                // Keeping the sum and the sum of squares lets the variance be computed in one pass
                // as E[x²] − E[x]².
                sumLumaSq += luma * luma;
                sumSaturation += sat;
                sumGreenness += greenness;

                // Gradient is the mean absolute luma difference to the pixel one stride right and
                // one stride below. At the last column or row the neighbour clamps to the pixel
                // itself and adds 0.
                int xn = Mathf.Min(texWidth - 1, x + stride);
                int yn = Mathf.Min(texHeight - 1, y + stride);
                float gradX = Mathf.Abs(luma - ComputeLuma(pixels[y * texWidth + xn]));
                float gradY = Mathf.Abs(luma - ComputeLuma(pixels[yn * texWidth + x]));
                sumGradient += (gradX + gradY) * 0.5f;
            }
        }

        // Fewer than 10 samples, from tiny footprints or a large stride, rejects the building.
        if (sampleCount < 10) return false;

        // Ground context ring around the footprint.
        int ring = Mathf.Max(3, stride * 3);
        // The ring is at least 3 pixels and three strides wide. The band around the bounding box,
        // clamped to the texture, gives the ground greenness baseline.
        int gx0 = Mathf.Max(0, minX - ring);
        int gy0 = Mathf.Max(0, minY - ring);
        int gx1 = Mathf.Min(texWidth - 1, maxX + ring);
        int gy1 = Mathf.Min(texHeight - 1, maxY + ring);
        int groundSamples = 0;
        float groundGreenness = 0f;

        for (int y = gy0; y <= gy1; y += stride)
        {
            for (int x = gx0; x <= gx1; x += stride)
            {
                // Pixels inside the footprint's bounding box are not ground samples.
                if (x >= minX && x <= maxX && y >= minY && y <= maxY) continue;
                if (PointInPolygonXY(polygonPx, x + 0.5f, y + 0.5f)) continue;

                float dx = x < minX ? (minX - x) : (x > maxX ? x - maxX : 0f);
                float dy = y < minY ? (minY - y) : (y > maxY ? y - maxY : 0f);
                if (dx > ring || dy > ring) continue;

                Color32 c = pixels[y * texWidth + x];
                groundGreenness += ComputeGreenness(c);
                groundSamples++;
            }
        }

        float meanLuma = sumLuma / sampleCount;
        // Clamped at zero because float rounding can push E[x²] − E[x]² slightly negative.
        float variance = Mathf.Max(0f, sumLumaSq / sampleCount - meanLuma * meanLuma);
        float meanSaturation = sumSaturation / sampleCount;
        float meanGreenness = sumGreenness / sampleCount;
        // Without ground samples, the building's own greenness is used, so the field term below
        // adds 0.
        float avgGroundGreenness = groundSamples > 0 ? groundGreenness / groundSamples : meanGreenness;
        float avgGradient = sumGradient / sampleCount;

        // Each cue maps linearly to 0..1 from a threshold over a span, then is weighted; the
        // weights sum to 1.1 before clamping. For example, variance 0.0108 adds 0.5*0.33 = 0.165,
        // and gradient 0.073 adds 0.5*0.34 = 0.17.
        float confidenceScore = 0f;

        // Aerial roof tones are consistently more textured than vegetation patches.
        confidenceScore += Mathf.Clamp01((variance - 0.0018f) / 0.018f) * 0.33f;

        // Roofs and vegetation generally have stronger local texture than smooth
        // sports fields / lawns, especially in dense residential imagery.
        confidenceScore += Mathf.Clamp01((avgGradient - 0.018f) / 0.11f) * 0.34f;

        // Penalize fields: compare building greenness to the surrounding ground context.
        confidenceScore += Mathf.Clamp01((avgGroundGreenness - meanGreenness) / 0.24f) * 0.2f;

        // Aerial roofs are often a bit more saturated than cracked asphalt/dirt.
        confidenceScore += Mathf.Clamp01((meanSaturation - 0.1f) / 0.4f) * 0.08f;

        // Roof metadata in OSM typically indicates an actual building footprint.
        if (!string.IsNullOrEmpty(building.RoofShape) ||
            !string.IsNullOrEmpty(building.RoofMaterial) ||
            !string.IsNullOrEmpty(building.RoofColour) ||
            !string.IsNullOrEmpty(building.RoofHeight) ||
            !string.IsNullOrEmpty(building.RoofLevels))
        {
            // Any one roof tag is enough for the 0.1 bonus.
            confidenceScore += 0.1f;
        }

        // Larger footprints tend to have more roof context, while tiny polygons are noisy.
        int areaPx = (maxX - minX + 1) * (maxY - minY + 1);
        // Uses the bounding-box area, not the polygon area; 400 pixels is, for example, a 20×20
        // box.
        if (areaPx > 400f) confidenceScore += 0.05f;

        confidence = Mathf.Clamp01(confidenceScore);
        // The building is accepted when the clamped confidence reaches
        // roofPixelConfidenceThreshold.
        return confidence >= roofPixelConfidenceThreshold;
    }

    private bool TryBuildBuildingPixelFootprint(
        OSMWay building,
        OSMMapData mapData,
        TerrainTextureContext context,
        out List<Vector2> polygonPx,
        out int minX,
        out int minY,
        out int maxX,
        out int maxY)
    {
        // The count only sizes the list; 8 is used when there are no node ids.
        int rawCount = building != null && building.NodeIds != null ? building.NodeIds.Count : 8;
        polygonPx = new List<Vector2>(rawCount);
        // Every out value is assigned before the early returns, and the sentinels keep the min/max
        // updates below simple.
        minX = minY = int.MaxValue;
        maxX = maxY = int.MinValue;

        if (building?.NodeIds == null || building.NodeIds.Count < 3 || mapData?.Nodes == null)
        {
            return false;
        }

        int count = building.NodeIds.Count;
        // Drops the repeated closing node of a closed way, so the polygon has no duplicate vertex.
        if (count > 1 && building.NodeIds[0] == building.NodeIds[count - 1])
        {
            count--;
        }

        // The texture's edges are converted to fractional tile coordinates at
        // TerrainTileProjectionZoom. GeoToTerrainPixel then maps each node between them.
        double west = LonToTileFrac(context.WestLon, TerrainTileProjectionZoom);
        double east = LonToTileFrac(context.EastLon, TerrainTileProjectionZoom);
        double north = LatToTileFrac(context.NorthLat, TerrainTileProjectionZoom);
        double south = LatToTileFrac(context.SouthLat, TerrainTileProjectionZoom);
        int width = context.Texture.width;
        int height = context.Texture.height;

        for (int i = 0; i < count; i++)
        {
            // Nodes missing from mapData are skipped without failing.
            if (!mapData.Nodes.TryGetValue(building.NodeIds[i], out OSMNode node))
            {
                continue;
            }

            Vector2 px = GeoToTerrainPixel(node.Latitude, node.Longitude, west, east, north, south, width, height);
            polygonPx.Add(px);

            // The polygon keeps unclamped pixel coordinates, while the bounding box is rounded and
            // clamped so the sampling loops stay inside the texture.
            int x = Mathf.Clamp(Mathf.RoundToInt(px.x), 0, width - 1);
            int y = Mathf.Clamp(Mathf.RoundToInt(px.y), 0, height - 1);
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }

        // Fails with fewer than three resolved vertices or a box of zero width or height, for
        // example a footprint lying entirely past one texture edge.
        if (polygonPx.Count < 3 || minX >= maxX || minY >= maxY)
        {
            return false;
        }

        return true;
    }

    private void CreateRoofMaskFill(
        OSMWay building,
        List<Vector3> footprint,
        Transform parent,
        float height,
        float confidence)
    {
        int count = footprint.Count;
        // A closing point within 0.1 of the first is dropped before triangulating.
        if (count > 1 && Vector3.Distance(footprint[0], footprint[count - 1]) < 0.1f)
        {
            count--;
        }
        if (count < 3) return;

        // Passing count makes triangulation ignore the dropped closing point.
        List<int> tris = TriangulatePolygonXZ(footprint, count);
        if (tris == null || tris.Count < 3) return;

        // With roofOutlineYBias 0.04 and height 20, lift is 0.03 + 0.06 = 0.09. The outline uses
        // 0.04 + 0.08 = 0.12, so the fill sits below the outline at equal heights.
        float lift = roofOutlineYBias * 0.75f + Mathf.Clamp(height * 0.003f, 0f, 0.09f);
        var verts = new Vector3[count];
        var uvs = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            Vector3 v = footprint[i];
            v.y += lift;
            verts[i] = v;
            // UVs are planar world XZ scaled by 0.05, one repeat per 20 units.
            uvs[i] = new Vector2(v.x * 0.05f, v.z * 0.05f);
        }

        Mesh mesh = new Mesh
        {
            name = string.Format("RoofMaskMesh_{0}", building.Id)
        };
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        GameObject maskObj = new GameObject(string.Format("RoofMask_{0}", building.Id));
        maskObj.transform.SetParent(parent, false);
        MeshFilter mf = maskObj.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;

        MeshRenderer mr = maskObj.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetRoofMaskMaterial();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;

        // Confidence 0 gives red and 1 gives yellow; 0.5 gives (0.95, 0.61, 0.31). Alpha is always
        // roofMaskAlpha.
        Color maskColor = Color.Lerp(
            new Color(0.94f, 0.3f, 0.24f, roofMaskAlpha),
            new Color(0.96f, 0.92f, 0.38f, roofMaskAlpha),
            Mathf.Clamp01(confidence));
        maskColor.a = roofMaskAlpha;
        ApplyRoofMaskColor(mr, maskColor);
    }

    private void CreateRoofOutline(
        OSMWay building,
        List<Vector3> footprint,
        Transform parent,
        float height,
        float confidence)
    {
        int count = footprint.Count;
        if (count > 1 && Vector3.Distance(footprint[0], footprint[count - 1]) < 0.1f)
        {
            count--;
        }
        if (count < 3) return;

        // The "RoofOutline_" prefix is what RemoveRoofOutlinesUnderTransform looks for.
        GameObject outlineObj = new GameObject(string.Format("RoofOutline_{0}", building.Id));
        outlineObj.transform.SetParent(parent, false);
        LineRenderer lr = outlineObj.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        // World-space positions with loop set draw a closed ring through the footprint points,
        // with no closing duplicate needed.
        lr.loop = true;
        lr.positionCount = count;
        lr.widthMultiplier = roofOutlineWidth;
        lr.numCornerVertices = 2;
        lr.numCapVertices = 2;
        lr.material = GetRoofOutlineMaterial();
        lr.textureMode = LineTextureMode.Stretch;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;

        // Confidence 0 gives red and 1 gives pale yellow, matching the mask fill's scheme.
        Color c = Color.Lerp(new Color(0.92f, 0.35f, 0.3f), new Color(0.95f, 0.96f, 0.64f), Mathf.Clamp01(confidence));
        lr.startColor = c;
        lr.endColor = c;

        for (int i = 0; i < count; i++)
        {
            Vector3 p = footprint[i];
            // The height-based lift is capped at 0.12, reached at height 30.
            p.y += roofOutlineYBias + Mathf.Clamp(height * 0.004f, 0f, 0.12f);
            lr.SetPosition(i, p);
        }
    }

    private static float ComputeLuma(Color32 c)
    {
        // Weighted sum with Rec. 709 luma coefficients, divided by 255 to give a value in 0..1.
        return (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
    }

    private static float ComputeSaturation(Color32 c)
    {
        // HSV saturation (max − min)/max, with black returning 0 to avoid dividing by zero.
        float r = c.r / 255f;
        float g = c.g / 255f;
        float b = c.b / 255f;
        float max = Mathf.Max(r, Mathf.Max(g, b));
        float min = Mathf.Min(r, Mathf.Min(g, b));
        if (max <= 0.0001f) return 0f;
        return (max - min) / max;
    }

    private static float ComputeGreenness(Color32 c)
    {
        float r = c.r / 255f;
        float g = c.g / 255f;
        float b = c.b / 255f;
        // Measures how far green exceeds the larger of red and blue. (100, 180, 90) gives (180 −
        // 100)/255 ≈ 0.31; non-green pixels give 0.
        return Mathf.Max(0f, g - Mathf.Max(r, b));
    }

    private static bool PointInPolygonXY(List<Vector2> polygon, float x, float y)
    {
        // Even-odd ray casting: each edge crossed by a rightward horizontal ray flips inside. j
        // trails i, so the last edge closes the polygon.
        bool inside = false;
        int count = polygon.Count;
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            Vector2 pi = polygon[i];
            Vector2 pj = polygon[j];

            // The first test guarantees pi.y and pj.y differ, so the denominator is nonzero.
            bool intersects = ((pi.y > y) != (pj.y > y)) &&
                              (x < (pj.x - pi.x) * (y - pi.y) / (pj.y - pi.y) + pi.x);
            if (intersects) inside = !inside;
        }

        return inside;
    }

    private void CreateLowPolyBuilding(
        OSMWay building,
        List<Vector3> footprint,
        float baseHeight,
        float height,
        float roofExtraHeight,
        Transform parent)
    {
        // Material tint varies by building type + per-building variation
        string kind = GetBuildingKind(building);
        // Small per-building offset so two houses on the same street don't look identical
        float variation = Mathf.Lerp(-0.08f, 0.08f, BuildingVariant(building, 23));

        Color buildingColor;
        // Kind selects a base tint, and variation shifts all three channels equally, changing
        // brightness rather than hue.
        switch (kind)
        {
            case "apartments":
            case "residential":
                buildingColor = new Color(0.82f + variation, 0.72f + variation, 0.58f + variation); break;
            case "commercial":
            case "office":
                buildingColor = new Color(0.58f + variation, 0.62f + variation, 0.72f + variation); break;
            case "industrial":
            case "warehouse":
                buildingColor = new Color(0.52f + variation, 0.50f + variation, 0.48f + variation); break;
            case "retail":
            case "supermarket":
                buildingColor = new Color(0.80f + variation, 0.75f + variation, 0.60f + variation); break;
            case "church":
            case "cathedral":
                buildingColor = new Color(0.88f + variation, 0.85f + variation, 0.78f + variation); break;
            case "school":
            case "university":
                buildingColor = new Color(0.72f + variation, 0.56f + variation, 0.42f + variation); break;
            case "garage":
            case "garages":
            case "shed":
                buildingColor = new Color(0.48f + variation, 0.46f + variation, 0.44f + variation); break;
            case "house":
            case "detached":
            case "semidetached_house":
                buildingColor = new Color(0.85f + variation, 0.78f + variation, 0.65f + variation); break;
            case "terrace":
                buildingColor = new Color(0.70f + variation, 0.55f + variation, 0.45f + variation); break;
            default:
                buildingColor = new Color(0.62f + variation, 0.58f + variation, 0.52f + variation); break;
        }

        // Roof color: a darker tint of the building color
        Color roofColor = new Color(
            UnityEngine.Mathf.Clamp01(buildingColor.r - 0.12f),
            UnityEngine.Mathf.Clamp01(buildingColor.g - 0.08f),
            UnityEngine.Mathf.Clamp01(buildingColor.b - 0.02f)
        );

        // Per-building material overrides if OSM tags are specific enough
        if (!string.IsNullOrEmpty(building.BuildingColour) &&
            ColorUtility.TryParseHtmlString(building.BuildingColour, out Color explicitColor))
            buildingColor = explicitColor;

        // roofColor was derived from the kind tint before the building:colour override, so an
        // explicit wall colour leaves the roof unchanged unless roof:colour is also set.
        // Residential with zero variation gives walls (0.82, 0.72, 0.58) and roof (0.70, 0.64,
        // 0.56).
        if (!string.IsNullOrEmpty(building.RoofColour) &&
            ColorUtility.TryParseHtmlString(building.RoofColour, out Color explicitRoofColor))
            roofColor = explicitRoofColor;

        Mesh mesh = BuildPinMassMesh(building, footprint, baseHeight, height, roofExtraHeight);

        GameObject buildingObj = new GameObject(string.Format("LowPolyBuilding_{0}", building.Id));
        buildingObj.transform.SetParent(parent, false);

        MeshFilter filter = buildingObj.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;

        MeshRenderer renderer = buildingObj.AddComponent<MeshRenderer>();

        // Both materials are cloned per building. mRoof is only used by the optional roof
        // prototype.
        var mWalls = CloneMat(matBuilding, buildingColor);
        var mRoof  = CloneMat(matBuilding, roofColor);

        if (mWalls.HasProperty("_Smoothness")) mWalls.SetFloat("_Smoothness", 0f);
        if (mRoof.HasProperty("_Smoothness"))  mRoof.SetFloat("_Smoothness", 0f);
        // Keep buildings fully opaque; translucent roof flattening was visually brittle.
        renderer.sharedMaterial = mWalls;

        // Optional roof cap primitive - intentionally secondary to the mass mesh now.
        if (usePinRoofPrototype)
        {
            CreatePinRoofPrototype(building, footprint, baseHeight, height, roofExtraHeight, mRoof, buildingObj.transform);
        }

        // Add mesh collider using the OSM footprint polygon directly, extruded up
        // from the base height to the building height.
        Mesh colliderMesh = BuildExtrudedPolygonMesh(footprint, height, baseHeight);
        // The collider comes from the extruded footprint between baseHeight and height, not from
        // the render mesh, so roofExtraHeight does not affect collisions.
        MeshCollider collider = buildingObj.AddComponent<MeshCollider>();
        collider.sharedMesh = colliderMesh;
    }
}
