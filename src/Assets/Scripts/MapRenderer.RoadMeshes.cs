// ============================================================
// OSM Map Renderer — Full Infrastructure Generator
// Transforms OpenStreetMap data into a walkable/drivable 3D world
// ============================================================
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public partial class MapRenderer : MonoBehaviour
{
    // ── Intersection Analysis ────────────────────────────

    private Dictionary<long, IntersectionInfo> DetectIntersections(OSMMapData mapData, Dictionary<long, int> roadNodeUsage)
    {
        // Collects every occurrence of a node on a car road when roadNodeUsage counts that node at
        // least twice, keyed by node id and stored as the road plus its index in NodeIds. The
        // second pass keeps only nodes reached by two or more distinct roads. For each of those it
        // builds arms: one per road that ends there, two per road that passes through.
        var intersections = new Dictionary<long, IntersectionInfo>();
        // Track all road segments ending/connecting at each node
        var nodeConnections = new Dictionary<long, List<(OSMWay road, int nodeIdx)>>();

        foreach (var road in mapData.Roads)
        {
            // Only ways accepted by IsCarRoad add occurrences here; the usage counts themselves
            // come from roadNodeUsage as supplied.
            if (!IsCarRoad(road.Highway)) continue;
            for (int i = 0; i < road.NodeIds.Count; i++)
            {
                long nodeId = road.NodeIds[i];
                // A node that is missing from roadNodeUsage, or has a usage of 0 or 1, is ignored.
                // A node listed twice in one way, such as the shared start and end of a closed
                // loop, records two occurrences for the same road.
                if (roadNodeUsage.TryGetValue(nodeId, out int usage) && usage >= 2)
                {
                    if (!nodeConnections.ContainsKey(nodeId))
                        nodeConnections[nodeId] = new List<(OSMWay, int)>();
                    nodeConnections[nodeId].Add((road, i));
                }
            }
        }

        // Analyze each connection node as an intersection
        foreach (var kvp in nodeConnections)
        {
            long nodeId = kvp.Key;
            var connections = kvp.Value;
            var uniqueRoads = new HashSet<long>();
            // Roads are counted by Id, so repeated occurrences of a single way collapse to one
            // entry.
            foreach (var conn in connections) uniqueRoads.Add(conn.road.Id);

            // A node touched by only one way, even several times, is not treated as a junction.
            if (uniqueRoads.Count < 2) continue;
            // Without coordinates in mapData.Nodes the junction cannot be placed, so it is
            // dropped.
            if (!mapData.Nodes.TryGetValue(nodeId, out var node)) continue;

            var center = GeoToWorld(node.Latitude, node.Longitude);
            var arms = new List<IntersectionArm>();
            float maxWidth = 0f;

            // For each connecting road, compute direction pointing away from intersection
            foreach (var (road, idx) in connections)
            {
                // World points are rebuilt for each connection, and idx (an index into
                // road.NodeIds) is used directly as an index into worldPts below.
                var worldPts = GetWorldPoints(road, mapData);
                if (worldPts.Count < 2) continue;

                bool isStart = (idx == 0);
                bool isEnd = (idx == road.NodeIds.Count - 1);
                // Width uses the same laneMaterialsAvailable switch as elsewhere: lane-aware
                // width, or width by highway class.
                float w = laneMaterialsAvailable ? GetLaneAwareRoadWidth(road) : GetRoadWidth(road.Highway);

                if (isStart)
                {
                    // Direction points away from intersection (along the road)
                    Vector3 dir = worldPts[1] - worldPts[0];
                    dir.y = 0;
                    if (dir.sqrMagnitude < 0.001f) continue;
                    maxWidth = Mathf.Max(maxWidth, w);
                    arms.Add(new IntersectionArm
                    {
                        Road = road,
                        Direction = dir.normalized,
                        Width = w,
                        IsStart = true
                    });
                }
                else if (isEnd)
                {
                    // At the last node the arm points from the final point back toward the one
                    // before it, which is also away from the junction.
                    Vector3 dir = worldPts[^2] - worldPts[^1];
                    dir.y = 0;
                    if (dir.sqrMagnitude < 0.001f) continue;
                    maxWidth = Mathf.Max(maxWidth, w);
                    arms.Add(new IntersectionArm
                    {
                        Road = road,
                        Direction = dir.normalized,
                        Width = w,
                        IsStart = false
                    });
                }
                else
                {
                    // Mid-road connection (T-junction stub)
                    if (idx > 0)
                    {
                        // The road passes through the node, so it can add two arms, one toward
                        // each neighbour. A straight road crossing another yields two opposite
                        // arms. IsStart is false for the arm that runs against the way's node
                        // order.
                        Vector3 dir = worldPts[idx - 1] - worldPts[idx];
                        dir.y = 0;
                        if (dir.sqrMagnitude > 0.001f)
                        {
                            maxWidth = Mathf.Max(maxWidth, w);
                            arms.Add(new IntersectionArm
                            {
                                Road = road,
                                Direction = dir.normalized,
                                Width = w,
                                IsStart = false
                            });
                        }
                    }
                    if (idx < worldPts.Count - 1)
                    {
                        // This is the forward arm along the way's own order. If either
                        // neighbouring segment is degenerate, only the other arm is added.
                        Vector3 dir = worldPts[idx + 1] - worldPts[idx];
                        dir.y = 0;
                        if (dir.sqrMagnitude > 0.001f)
                        {
                            maxWidth = Mathf.Max(maxWidth, w);
                            arms.Add(new IntersectionArm
                            {
                                Road = road,
                                Direction = dir.normalized,
                                Width = w,
                                IsStart = true
                            });
                        }
                    }
                }
            }

            // At least two usable arms are needed. MaxWidth is the widest arm width and later sets
            // how far the patch reaches out.
            if (arms.Count >= 2)
            {
                intersections[nodeId] = new IntersectionInfo
                {
                    NodeId = nodeId,
                    Position = center,
                    Arms = arms,
                    MaxWidth = maxWidth
                };
            }
        }

        return intersections;
    }

    // ── Intersection Rendering ───────────────────────────

    private void RenderIntersections(Dictionary<long, IntersectionInfo> intersections, 
                                      OSMMapData mapData, Transform parent)
    {
        // Material choice falls back in order: active junction material, then matJunction, then
        // matRoadMajor. The ?? operator tests the C# reference only, while the != check on
        // matJunction uses Unity's overloaded null comparison.
        Material junctionMat = _activeJunctionMat ?? (matJunction != null ? matJunction : matRoadMajor);
        foreach (var kvp in intersections)
        {
            var info = kvp.Value;
            if (info.Arms.Count < 2) continue;

            // Build a simple intersection polygon by connecting arm endpoints
            // Each arm contributes two points offset sideways by half its width
            var perimeterPoints = new List<Vector3>();
            // Each arm is pushed out by 60% of the widest road. With MaxWidth 10 every arm reaches
            // 6 m from the centre, so narrow side streets still reach past the wide road's edge.
            float extension = info.MaxWidth * 0.6f;

            // Sort arms by angle for proper polygon winding
            var sortedArms = new List<IntersectionArm>(info.Arms);
            // Atan2(x, z) is the heading from +Z toward +X, in radians from -π to π. The ring
            // order that is actually used comes from the point sort below.
            sortedArms.Sort((a, b) =>
            {
                float angleA = Mathf.Atan2(a.Direction.x, a.Direction.z);
                float angleB = Mathf.Atan2(b.Direction.x, b.Direction.z);
                return angleA.CompareTo(angleB);
            });

            foreach (var arm in sortedArms)
            {
                // perpendicular to arm direction
                Vector3 perp = new Vector3(-arm.Direction.z, 0, arm.Direction.x);
                float halfW = arm.Width * 0.5f;

                // Example: centre at the origin, arm along +Z, extension 6, width 8. The two
                // points are (-4,0,6) and (4,0,6).
                Vector3 left = info.Position + arm.Direction * extension + perp * halfW;
                Vector3 right = info.Position + arm.Direction * extension - perp * halfW;

                perimeterPoints.Add(left);
                perimeterPoints.Add(right);
            }

            if (perimeterPoints.Count < 3) continue;

            // Sort perimeter points by angle from center for convex hull-like shape
            perimeterPoints.Sort((a, b) =>
            {
                // Sorting by heading around the centre gives a star-shaped ring that the triangle
                // fan can use. For the example above the headings are about -33.7° and +33.7°.
                // Points of different arms interleave by angle only, so a concave outline is
                // turned into this angular order.
                Vector3 da = a - info.Position;
                Vector3 db = b - info.Position;
                float angleA = Mathf.Atan2(da.x, da.z);
                float angleB = Mathf.Atan2(db.x, db.z);
                return angleA.CompareTo(angleB);
            });

            // Build intersection mesh: triangle fan from center to perimeter
            float elevation = roadElevation + 0.005f;
            var mesh = BuildIntersectionMesh(info.Position, perimeterPoints, elevation);

            // BuildIntersectionMesh returns an empty mesh for fewer than three points. No
            // GameObject is created in that case.
            if (mesh.vertexCount >= 3)
            {
                var intersectionObj = new GameObject($"Intersection_{info.NodeId}");
                intersectionObj.transform.SetParent(parent);

                var mf = intersectionObj.AddComponent<MeshFilter>();
                mf.mesh = mesh;

                var mr = intersectionObj.AddComponent<MeshRenderer>();
                mr.material = junctionMat;

                // The collider shares the render mesh, and RoadSnapBehaviour marks the patch as
                // Ground.
                var mc = intersectionObj.AddComponent<MeshCollider>();
                mc.sharedMesh = mesh;

                var snap = intersectionObj.AddComponent<RoadSnapBehaviour>();
                snap.SurfaceKind = RoadSnapSurfaceKind.Ground;
            }
        }
    }

    /// <summary>
    /// Vertex 0 is the centre and vertices 1..n are the perimeter in the given order. Each vertex
    /// is lifted to the sampled terrain height plus elevation, and the UVs map the patch into a
    /// circle around (0.5, 0.5).
    /// </summary>
    private Mesh BuildIntersectionMesh(Vector3 center, List<Vector3> perimeterPoints, float elevation)
    {
        var mesh = new Mesh();
        int perimCount = perimeterPoints.Count;
        if (perimCount < 3) return mesh;

        // Sample terrain elevation for center and each perimeter point
        int sampleMask = 1 << MapGroundLayerIndex();
        var vertices = new Vector3[perimCount + 1];
        var uvs = new Vector2[perimCount + 1];

        // Center vertex
        float centerY = center.y;
        // Physics sampling is tried first, then the elevation grid. If both report failure, the
        // point's own Y is kept.
        if (!TrySampleTerrainYAtWorld(center, sampleMask, out centerY) && !TrySampleTerrainYFromElevGrid(center, out centerY))
            centerY = center.y;
        vertices[0] = new Vector3(center.x, centerY + elevation, center.z);
        uvs[0] = new Vector2(0.5f, 0.5f);

        // Perimeter vertices
        float maxRadius = 0f;
        // maxRadius is the distance to the farthest perimeter point, so every UV lands within
        // 0..1. A point offset (6,0,4) with maxRadius 7.2 gets u = 0.5 + 6/14.4 ≈ 0.917.
        foreach (var p in perimeterPoints)
            maxRadius = Mathf.Max(maxRadius, Vector3.Distance(center, p));
        // This avoids dividing by a near-zero radius when all points sit on the centre.
        if (maxRadius < 0.01f) maxRadius = 1f;

        for (int i = 0; i < perimCount; i++)
        {
            Vector3 p = perimeterPoints[i];
            float py = p.y;
            if (!TrySampleTerrainYAtWorld(p, sampleMask, out py) && !TrySampleTerrainYFromElevGrid(p, out py))
                py = p.y;
            vertices[i + 1] = new Vector3(p.x, py + elevation, p.z);

            // UV based on normalized distance from center
            Vector3 off = p - center;
            uvs[i + 1] = new Vector2(
                0.5f + off.x / (maxRadius * 2f),
                0.5f + off.z / (maxRadius * 2f));
        }

        // Triangle fan: center -> perimeter
        int[] triangles = new int[perimCount * 3];
        // Triangle i is (0, i+1, next). The modulo wraps the last triangle back to vertex 1, so
        // with 4 points the last one is (0,4,1). Points sorted by rising heading run clockwise
        // seen from above, which in Unity makes the fan face up.
        for (int i = 0; i < perimCount; i++)
        {
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = i + 1;
            triangles[i * 3 + 2] = (i + 1) % perimCount + 1;
        }

        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds a flat ribbon with two vertices per centreline point, offset sideways by half the
    /// width, and two triangles per segment. The sideways vector at each point comes from the
    /// adjacent segment directions.
    /// </summary>
    private Mesh BuildRoadMesh(List<Vector3> points, float width, float tileLength = 0f, float elevation = 0.02f)
    {
        var mesh = new Mesh();
        int pointCount = points.Count;
        if (pointCount < 2) return mesh;

        float halfWidth = width * 0.5f;
        Vector3[] vertices = new Vector3[pointCount * 2];
        Vector2[] uvs = new Vector2[pointCount * 2];

        float accumulatedDist = 0f;

        for (int i = 0; i < pointCount; i++)
        {
            Vector3 dir = Vector3.zero;
            Vector3 prevDir = Vector3.zero;

            if (i > 0)
            {
                prevDir = points[i] - points[i - 1];
                prevDir.y = 0;
                if (prevDir.sqrMagnitude > 0.001f) prevDir.Normalize();
            }
            if (i < pointCount - 1)
            {
                dir = points[i + 1] - points[i];
                dir.y = 0;
                if (dir.sqrMagnitude > 0.001f) dir.Normalize();
            }

            // End points use their single segment. Interior points average the incoming and
            // outgoing unit directions. A full reversal cancels to zero, and any zero result falls
            // back to forward.
            Vector3 averageDir;
            if (i == 0) averageDir = dir;
            else if (i == pointCount - 1) averageDir = prevDir;
            else averageDir = (prevDir + dir).normalized;

            if (averageDir.sqrMagnitude < 0.001f)
                averageDir = Vector3.forward;

            Vector3 perp = new Vector3(-averageDir.z, 0, averageDir.x);

            // dot is the cosine of the turn angle. Below 0.1 (a turn of more than about 84°) the
            // offset is stretched by 1/cos(half the turn) so the corner keeps the road's width. At
            // 90°: cos 45° ≈ 0.707, so the scale is ≈1.414. The cosine floor of 0.5 and the cap of
            // 2 limit very sharp turns.
            if (i > 0 && i < pointCount - 1)
            {
                float dot = Vector3.Dot(prevDir, dir);
                if (dot < 0.1f)
                {
                    float scale = 1f / Mathf.Max(0.5f, Mathf.Cos(Mathf.Acos(Mathf.Clamp(dot, -1f, 1f)) * 0.5f));
                    scale = Mathf.Min(scale, 2f);
                    perp *= scale;
                }
            }

            int v = i * 2;
            // Vertex v is on the -perp side and v+1 on the +perp side. For travel along +Z, perp
            // is -X.
            vertices[v] = points[i] - (perp * halfWidth) + Vector3.up * elevation;
            vertices[v + 1] = points[i] + (perp * halfWidth) + Vector3.up * elevation;

            // UVs tile along the road length
            if (i > 0)
                accumulatedDist += Vector3.Distance(points[i - 1], points[i]);

            // With a tile length, V repeats every tileLength metres: 25 m along a 10 m tile gives
            // v = 2.5. Without one, V goes from 0 to 1 by point index, not by distance.
            if (tileLength > 0f)
            {
                float tileV = accumulatedDist / tileLength;
                uvs[v] = new Vector2(0f, tileV);
                uvs[v + 1] = new Vector2(1f, tileV);
            }
            else
            {
                float normalised = pointCount > 1 ? (float)i / (pointCount - 1) : 0f;
                uvs[v] = new Vector2(0f, normalised);
                uvs[v + 1] = new Vector2(1f, normalised);
            }
        }

        // Each segment forms the quad (v, v+1, v+2) and (v+2, v+1, v+3). These run clockwise seen
        // from above, so the surface faces up.
        int[] triangles = new int[(pointCount - 1) * 6];
        for (int i = 0; i < pointCount - 1; i++)
        {
            int v = i * 2;
            int t = i * 6;
            triangles[t] = v;
            triangles[t + 1] = v + 1;
            triangles[t + 2] = v + 2;

            triangles[t + 3] = v + 2;
            triangles[t + 4] = v + 1;
            triangles[t + 5] = v + 3;
        }

        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.uv = uvs;

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        return mesh;
    }

    /// <summary>
    /// Builds a multi-submesh road mesh with per-lane materials.
    /// Each lane gets its own submesh so the correct painted-look material is applied.
    /// Returns the mesh and the ordered material array (one per submesh).
    /// </summary>
    private (Mesh mesh, Material[] materials) BuildLanedRoadMesh(
        List<Vector3> points, OSMWay road, float elevation = 0.02f)
    {
        // Lane width is fixed at 3.5 m, so 4 lanes give 14 m with edges at ±7 m. Each lane is its
        // own strip with its own vertices, stored in the submesh with the same index as its entry
        // in the returned materials array.
        int totalLanes = GetLaneCount(road);
        bool oneway = IsOneway(road);
        float laneWidth = 3.5f;
        float totalWidth = totalLanes * laneWidth;
        float halfTotal = totalWidth * 0.5f;

        int pointCount = points.Count;
        var mesh = new Mesh();

        // The fallback still returns a matching pair: an empty mesh with one submesh and one
        // material.
        if (pointCount < 2 || totalLanes < 1)
        {
            // Fallback: single-material road
            mesh.subMeshCount = 1;
            return (mesh, new[] { _activeRoadMajorMat ?? matRoadMajor });
        }

        // Compute per-point perpendicular directions (shared across all lanes)
        var perps = new Vector3[pointCount];
        var accumDist = new float[pointCount];

        // The same perpendicular and corner-stretch logic as BuildRoadMesh runs once here and is
        // shared by every lane. accumDist[0] stays 0 from array initialisation, and each later
        // entry adds the 3D segment length.
        for (int i = 0; i < pointCount; i++)
        {
            Vector3 prevDir = Vector3.zero, dir = Vector3.zero;
            if (i > 0) { prevDir = points[i] - points[i - 1]; prevDir.y = 0; if (prevDir.sqrMagnitude > 0.001f) prevDir.Normalize(); }
            if (i < pointCount - 1) { dir = points[i + 1] - points[i]; dir.y = 0; if (dir.sqrMagnitude > 0.001f) dir.Normalize(); }

            Vector3 avg;
            if (i == 0) avg = dir;
            else if (i == pointCount - 1) avg = prevDir;
            else avg = (prevDir + dir).normalized;
            if (avg.sqrMagnitude < 0.001f) avg = Vector3.forward;

            perps[i] = new Vector3(-avg.z, 0, avg.x);

            if (i > 0 && i < pointCount - 1)
            {
                float dot = Vector3.Dot(prevDir, dir);
                if (dot < 0.1f)
                {
                    float scale = 1f / Mathf.Max(0.5f, Mathf.Cos(Mathf.Acos(Mathf.Clamp(dot, -1f, 1f)) * 0.5f));
                    scale = Mathf.Min(scale, 2f);
                    perps[i] *= scale;
                }
            }

            if (i > 0) accumDist[i] = accumDist[i - 1] + Vector3.Distance(points[i - 1], points[i]);
        }

        // Build all vertices and triangles: each lane = 2 verts per point
        int vertsPerPoint = totalLanes * 2;
        int totalVerts = pointCount * vertsPerPoint;
        var vertices = new Vector3[totalVerts];
        var uvs = new Vector2[totalVerts];
        var allSubTris = new List<int[]>();

        for (int lane = 0; lane < totalLanes; lane++)
        {
            // Lane offsets run from -halfTotal along perp. With two lanes, lane 0 spans -3.5..0
            // and lane 1 spans 0..3.5.
            float laneStart = -halfTotal + lane * laneWidth;
            float laneEnd = laneStart + laneWidth;
            // Each lane owns a block of pointCount*2 vertices. baseV shifts both vertex and
            // triangle indices into that block.
            int baseV = lane * (pointCount * 2);

            for (int i = 0; i < pointCount; i++)
            {
                int v = baseV + i * 2;
                vertices[v] = points[i] + perps[i] * laneStart + Vector3.up * elevation;
                vertices[v + 1] = points[i] + perps[i] * laneEnd + Vector3.up * elevation;

                // V tiles every ROAD_TILE_LENGTH metres. U spans 0..1 across a single lane, so
                // each lane texture is mapped to its own lane width.
                float tileV = accumDist[i] / ROAD_TILE_LENGTH;
                uvs[v] = new Vector2(0f, tileV);
                uvs[v + 1] = new Vector2(1f, tileV);
            }

            var tris = new int[(pointCount - 1) * 6];
            for (int i = 0; i < pointCount - 1; i++)
            {
                int v = baseV + i * 2;
                int t = i * 6;
                tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                tris[t + 3] = v + 2; tris[t + 4] = v + 1; tris[t + 5] = v + 3;
            }
            allSubTris.Add(tris);
        }

        mesh.vertices = vertices;
        mesh.uv = uvs;
        // Vertices are assigned before triangles so the indices are valid. subMeshCount must be
        // set before SetTriangles can address each lane's index.
        mesh.subMeshCount = totalLanes;
        for (int lane = 0; lane < totalLanes; lane++)
            mesh.SetTriangles(allSubTris[lane], lane);

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        // Pick material for each lane submesh
        var materials = new Material[totalLanes];
        // materials[lane] pairs with submesh lane.
        for (int lane = 0; lane < totalLanes; lane++)
            materials[lane] = GetLaneMaterial(lane, totalLanes, oneway);

        return (mesh, materials);
    }

    /// <summary>
    /// Returns the correct painted-style material for a given lane index.
    /// For a 2-lane two-way road: lane 0 (left) = laneAgainst, lane 1 (right) = laneWith.
    /// For a 4-lane two-way road: lanes 0,1 = laneAgainst (with roadEdge on ends), lanes 2,3 = laneWith.
    /// For oneway roads: outermost lanes are roadEdge, all inner lanes are lane.
    /// </summary>
    private Material GetLaneMaterial(int laneIndex, int totalLanes, bool oneway)
    {
        // A single-lane road is both the left and the right edge. Each branch prefers the active
        // override material when it is non-null, otherwise the serialized one.
        bool isLeftEdge = (laneIndex == 0);
        bool isRightEdge = (laneIndex == totalLanes - 1);

        // One lane gives RoadEdgeRoadEdge. A three-lane oneway gives lane 0 RoadEdgeLaneWith, lane
        // 1 LaneWithLaneWith and lane 2 LaneWithRoadEdge.
        if (oneway || totalLanes == 1)
        {
            // All lanes same direction — outermost get road-edge paint
            if (isLeftEdge && isRightEdge) return _activeRoadEdgeRoadEdgeMat ?? matRoadEdgeRoadEdge;
            if (isLeftEdge) return _activeRoadEdgeLaneWithMat ?? matRoadEdgeLaneWith;
            if (isRightEdge) return _activeLaneWithRoadEdgeMat ?? matLaneWithRoadEdge;
            return _activeLaneWithLaneWithMat ?? matLaneWithLaneWith;
        }

        // Two-way road: first half = oncoming (against), second half = same direction (with)
        int halfPoint = totalLanes / 2;
        bool isAgainstHalf = laneIndex < halfPoint;

        if (isAgainstHalf)
        {
            if (isLeftEdge) return _activeRoadEdgeLaneAgainstMat ?? matRoadEdgeLaneAgainst;
            if (laneIndex == halfPoint - 1) return _activeLaneAgainstLaneWithMat ?? matLaneAgainstLaneWith;
            return _activeLaneAgainstLaneWithMat ?? matLaneAgainstLaneWith;
        }
        else
        {
            if (isRightEdge) return _activeLaneWithRoadEdgeMat ?? matLaneWithRoadEdge;
            if (laneIndex == halfPoint) return _activeLaneWithLaneAgainstMat ?? matLaneWithLaneAgainst;
            return _activeLaneWithLaneWithMat ?? matLaneWithLaneWith;
        }
    }
    /// <summary>
    /// Supports are only built when the deck is more than 0.2 above roadElevation. Only segments of
    /// 6 m or more get piers, about one per 18 m and at least one. A 40 m segment gets round(2.22)
    /// = 2 piers, at t = 0.25 and 0.75.
    /// </summary>
    private void CreateBridgeSupports(OSMWay road, List<Vector3> points, float width, float deckElevation, Transform parent)
    {
        if (deckElevation <= roadElevation + 0.2f)
            return;

        // Pier width is 16% of road width clamped to 0.5–1.6 m. A 12 m road gives 1.92, which is
        // clamped to 1.6.
        float supportWidth = Mathf.Clamp(width * 0.16f, 0.5f, 1.6f);
        float supportTop = deckElevation + 0.08f;

        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 start = points[i];
            Vector3 end = points[i + 1];
            float segmentLength = Vector3.Distance(start, end);
            if (segmentLength < 6f)
                continue;

            Vector3 dir = (end - start).normalized;
            if (dir == Vector3.zero)
                continue;

            int pierCount = Mathf.Max(1, Mathf.RoundToInt(segmentLength / 18f));
            for (int p = 0; p < pierCount; p++)
            {
                float t = (p + 0.5f) / pierCount;
                Vector3 position = Vector3.Lerp(start, end, t);
                // A primitive cube is centred on its position. Placing it half of supportTop above
                // the interpolated point, with height supportTop, makes it run from that point's Y
                // up by supportTop.
                position.y += supportTop * 0.5f;

                var support = CreateLightPrimitive(PrimitiveType.Cube, $"BridgeSupport_{road.Id}_{i}_{p}", parent);
                support.name = $"BridgeSupport_{road.Id}_{i}_{p}";
                support.transform.position = position;
                support.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                support.transform.localScale = new Vector3(supportWidth, supportTop, supportWidth);
                // Each pier's material is the result of CloneMat on matBuilding with a fixed grey.
                support.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, new Color(0.46f, 0.47f, 0.49f));
            }
        }
    }

    private void CreateTunnelWalls(OSMWay road, List<Vector3> points, float width, float roadSurfaceElevation, Transform parent)
    {
        // Wall height is at least 0.45. Otherwise it is the depth below zero plus 0.35, so a
        // surface at -2 gives 2.35. Thickness is 8% of width clamped to 0.25–0.6 m.
        float wallHeight = Mathf.Max(0.45f, (-roadSurfaceElevation) + 0.35f);
        float wallThickness = Mathf.Clamp(width * 0.08f, 0.25f, 0.6f);
        // The offset puts each wall's inner face on the road edge. Width 10 gives thickness 0.6
        // and offset 5.3, so the inner face sits at 5.0.
        float wallOffset = width * 0.5f + wallThickness * 0.5f;

        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 start = points[i];
            Vector3 end = points[i + 1];
            Vector3 along = end - start;
            float segmentLength = along.magnitude;
            // Segments under 1 m are skipped. The others get pieces 0.2 m longer than the segment
            // so neighbouring pieces overlap at joints.
            if (segmentLength < 1f)
                continue;

            Vector3 dir = along / segmentLength;
            Vector3 perp = new Vector3(-dir.z, 0, dir.x);
            Vector3 mid = (start + end) * 0.5f;
            // wallY is the wall's centre height above the segment midpoint, so the wall spans from
            // roadSurfaceElevation up by wallHeight.
            float wallY = roadSurfaceElevation + wallHeight * 0.5f;
            Vector3 scale = new Vector3(wallThickness, wallHeight, segmentLength + 0.2f);

            CreateTunnelWallPiece(parent, $"TunnelWallL_{road.Id}_{i}", mid - perp * wallOffset, dir, scale, wallY);
            CreateTunnelWallPiece(parent, $"TunnelWallR_{road.Id}_{i}", mid + perp * wallOffset, dir, scale, wallY);
        }
    }

    private void CreateTunnelWallPiece(Transform parent, string name, Vector3 position, Vector3 dir, Vector3 scale, float y)
    {
        var wall = CreateLightPrimitive(PrimitiveType.Cube, name, parent);
        wall.name = name;
        position.y += y;
        wall.transform.position = position;
        // LookRotation aligns the cube's local Z with the segment, so scale.z is the length along
        // the road and scale.x the thickness.
        wall.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        wall.transform.localScale = scale;
        wall.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, new Color(0.24f, 0.24f, 0.26f));
    }

    // ── Mesh Generators ──────────────────────────────────

    Mesh BuildFlatPolygonMesh(List<Vector3> footprint, float elevation)
    {
        // Makes a flat cap from the footprint, keeping each point's own Y plus elevation. It is
        // triangulated by ear clipping over the first n points.
        var mesh = new Mesh();
        int n = footprint.Count;

        // Remove duplicate closing point if polygon is closed
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f)
            n--;

        var verts = new Vector3[n];
        var uvs = new Vector2[n];

        // Compute bounding box for UV mapping
        Bounds bb = GetFootprintBounds(footprint);
        // UVs are normalised to the bounds and then multiplied by size × 0.08, so textures repeat
        // every 12.5 m. A 50 m wide footprint gets u from 0 to 4. Sizes below 1 m count as 1.
        float scaleX = Mathf.Max(bb.size.x, 1f);
        float scaleZ = Mathf.Max(bb.size.z, 1f);

        for (int i = 0; i < n; i++)
        {
            verts[i] = footprint[i] + Vector3.up * elevation;
            // UV from XZ position (creates consistent texture mapping)
            uvs[i] = new Vector2(
                Mathf.InverseLerp(bb.min.x, bb.max.x, footprint[i].x) * scaleX * 0.08f,
                Mathf.InverseLerp(bb.min.z, bb.max.z, footprint[i].z) * scaleZ * 0.08f
            );
        }

        // Ear-clipping triangulation (handles concave polygons)
        List<int> tris = TriangulatePolygonXZ(footprint, n);

        mesh.vertices = verts;
        mesh.triangles = tris.ToArray();
        mesh.uv = uvs;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The base is flat at the lowest footprint Y plus baseHeight. Walls use vertex 2i at the
    /// bottom and 2i+1 at the top for point i. The roof uses separate vertex copies from
    /// roofOffset, so RecalculateNormals does not blend roof and wall normals.
    /// </summary>
    Mesh BuildExtrudedPolygonMesh(List<Vector3> footprint, float height, float baseHeight = 0f)
    {
        var mesh = new Mesh();
        int n = footprint.Count;

        // Remove duplicate closing point if polygon is closed
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f)
            n--;

        // Get base elevation from footprint (use minimum of all Y vals as terrain height)
        float baseY = float.MaxValue;
        for (int i = 0; i < n; i++)
            baseY = Mathf.Min(baseY, footprint[i].y);
        baseY += baseHeight;

        var verts = new List<Vector3>();
        var tris = new List<int>();

        // Ground ring + roof ring
        for (int i = 0; i < n; i++)
        {
            verts.Add(new Vector3(footprint[i].x, baseY, footprint[i].z));
            verts.Add(new Vector3(footprint[i].x, baseY + height, footprint[i].z));
        }

        // Side faces, wound to face outward whichever way the footprint runs
        float area = 0f;
        // This sum is only used for its sign. For the XZ square (0,0),(1,0),(1,1),(0,1) it is -2,
        // so cur = i and next = i+1. A positive sum swaps them, which reverses each wall quad.
        for (int i = 0; i < n; i++)
            area += footprint[(i + 1) % n].x * footprint[i].z - footprint[i].x * footprint[(i + 1) % n].z;
        for (int i = 0; i < n; i++)
        {
            int next = area > 0f ? i : (i + 1) % n;
            int cur = area > 0f ? (i + 1) % n : i;
            int gBot = cur * 2, gTop = cur * 2 + 1;
            int nBot = next * 2, nTop = next * 2 + 1;
            // Quad: bot→top→nextBot→nextTop
            tris.Add(gBot); tris.Add(gTop); tris.Add(nBot);
            tris.Add(nBot); tris.Add(gTop); tris.Add(nTop);
        }

        // Roof cap
        int roofOffset = verts.Count;
        for (int i = 0; i < n; i++)
            verts.Add(new Vector3(footprint[i].x, baseY + height, footprint[i].z));
        // Roof indices refer to footprint positions 0..n-1 and are shifted by roofOffset onto the
        // roof copies.
        List<int> roofTris = TriangulatePolygonXZ(footprint, n);
        foreach (int t in roofTris)
            tris.Add(roofOffset + t);

        mesh.vertices = verts.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Ear-clipping triangulation for simple polygons in XZ plane.</summary>
    List<int> TriangulatePolygonXZ(List<Vector3> polygon, int count)
    {
        var tris = new List<int>();
        if (count < 3) return tris;

        // Ear clipping for simple polygons (handles concave shapes)
        var indices = new List<int>(count);

        // Compute signed area to determine winding
        float area = 0;
        for (int i = 0; i < count; i++)
        {
            int j = (i + 1) % count;
            area += polygon[j].x * polygon[i].z - polygon[i].x * polygon[j].z;
        }
        // The same signed sum as in the extrusion: the square example gives -2 and keeps the
        // natural order, otherwise indices are reversed. Either way the index list runs in the
        // direction the convexity test below expects.
        bool clockwise = area <= 0;

        // Build index list
        if (!clockwise)
            for (int i = count - 1; i >= 0; i--) indices.Add(i);
        else
            for (int i = 0; i < count; i++) indices.Add(i);

        int remainingCount = indices.Count;
        // This caps the outer loop at three times the vertex count. Each successful pass removes
        // one vertex, so simple polygons finish well within the cap.
        int maxIterations = remainingCount * 3;

        while (remainingCount > 2 && maxIterations-- > 0)
        {
            bool earFound = false;
            for (int i = 0; i < remainingCount; i++)
            {
                int prevIdx = (i - 1 + remainingCount) % remainingCount;
                int nextIdx = (i + 1) % remainingCount;

                int vi = indices[prevIdx], vj = indices[i], vk = indices[nextIdx];

                Vector3 p = polygon[vi], q = polygon[vj], r = polygon[vk];

                // Check if this is an ear (convex vertex)
                float cross = (q.x - p.x) * (r.z - p.z) - (q.z - p.z) * (r.x - p.x);
                if (cross < 0) continue; // Reflex vertex

                // Check that no other vertex is inside this triangle
                bool isEar = true;
                // Only the three corner positions are excluded. Another vertex lying on the
                // triangle's edge counts as inside and blocks the ear.
                for (int j = 0; j < remainingCount; j++)
                {
                    if (j == prevIdx || j == i || j == nextIdx) continue;
                    int vt = indices[j];
                    if (PointInTriangleXZ(polygon[vt], p, q, r))
                    {
                        isEar = false;
                        break;
                    }
                }

                if (isEar)
                {
                    tris.Add(vi); tris.Add(vj); tris.Add(vk);
                    // Removing the middle vertex leaves its neighbours adjacent. The break
                    // restarts the scan from index 0.
                    indices.RemoveAt(i);
                    remainingCount--;
                    earFound = true;
                    break;
                }
            }

            // When no ear is found in a full pass, the rest of the vertices are fanned from the
            // first remaining index, and triangulation stops.
            if (!earFound)
            {
                // Fallback: simple fan for remaining vertices
                for (int i = 1; i < remainingCount - 1; i++)
                {
                    tris.Add(indices[0]);
                    tris.Add(indices[i]);
                    tris.Add(indices[i + 1]);
                }
                break;
            }
        }

        return tris;
    }

    static bool PointInTriangleXZ(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        // These are three edge-side tests. The point is inside or on the boundary unless the signs
        // disagree, and zeros count as neither sign, so this works for either winding.
        float d1 = (p.x - b.x) * (a.z - b.z) - (a.x - b.x) * (p.z - b.z);
        float d2 = (p.x - c.x) * (b.z - c.z) - (b.x - c.x) * (p.z - c.z);
        float d3 = (p.x - a.x) * (c.z - a.z) - (c.x - a.x) * (p.z - a.z);
        bool hasNeg = (d1 < 0) || (d2 < 0) || (d3 < 0);
        bool hasPos = (d1 > 0) || (d2 > 0) || (d3 > 0);
        return !(hasNeg && hasPos);
    }

    // ============================================================
    // PLAYER SPAWN POINT
    // ============================================================
    /// <summary>
    /// Finds the point on the road network closest to the OSM download origin (the world center).
    /// Returns a spawn position on that road and the road's facing forward direction.
    /// </summary>
    public (Vector3 position, Quaternion rotation) GetSpawnPoint()
    {
        // Projects the world origin onto every centreline segment in XZ using t = dot(-p0,
        // seg)/|seg|², clamped to 0..1. Example: p0 (-10,_,5) and p1 (10,_,5) give t = 200/400 =
        // 0.5, closest (0,_,5), distance 5. With no centrelines the result is (0, 0.25, 0) facing
        // +Z.
        float bestDist = float.MaxValue;
        Vector3 bestPos = Vector3.zero;
        Vector3 bestFwd = Vector3.forward;

        foreach (var lineSegment in roadCenterLines)
        {
            for (int i = 0; i < lineSegment.Count - 1; i++)
            {
                Vector3 p0 = lineSegment[i];
                Vector3 p1 = lineSegment[i + 1];

                // Closest point on this segment to the world origin (0,0), horizontally
                Vector2 start2D = new Vector2(p0.x, p0.z);
                Vector2 seg2D = new Vector2(p1.x, p1.z) - start2D;
                float segLenSq = seg2D.sqrMagnitude;
                // Segments shorter than 0.1 m horizontally are skipped, which keeps the division
                // and the normalised forward well defined.
                if (segLenSq < 0.01f) continue;

                float t = Mathf.Clamp01(Vector2.Dot(-start2D, seg2D) / segLenSq);
                Vector3 closest = Vector3.Lerp(p0, p1, t);
                // Distance is horizontal only, while the Y comes from interpolating the two end
                // points.
                float dist = new Vector2(closest.x, closest.z).magnitude;

                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestPos = closest;
                    // Facing follows the segment's point order, flattened.
                    bestFwd = new Vector3(seg2D.x, 0f, seg2D.y).normalized;
                }
            }
        }

        // Raise spawn point slightly so the vehicle drops onto the road surface naturally
        bestPos.y += 0.25f;
        Quaternion rot = bestFwd != Vector3.zero ? Quaternion.LookRotation(bestFwd, Vector3.up) : Quaternion.identity;
        // The log is written only when verbose runtime logging is on.
        if (GameSettings.VerboseRuntimeLogs)
            Debug.Log($"[MapRenderer] Spawn point: pos={bestPos}, dist from origin={bestDist:F1}m");
        return (bestPos, rot);
    }
}
