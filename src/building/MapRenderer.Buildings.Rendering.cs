/*
 * Turns OSM building footprints into scene geometry and adds filler buildings where the map has
 * gaps. For a mapped building, TryPlacePrefabBuilding scores every prefab against the footprint
 * box, kind and height, then rotates and stretches the best one onto the lot.
 * CreateExactFallbackBuilding instead extrudes the footprint into a mesh with one submesh per wall
 * plus a roof cap, and queues the wall and roof data for facade photo and satellite roof
 * projection. RenderProceduralInfill and RenderAreaInfill add buildings along roads and inside
 * landuse zones. They share the buildingCenters list, appending each new center so later
 * candidates keep their distance, and they test clearance against roadCenterLines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MapRenderer : MonoBehaviour
{
    // Prefab placement — scale to OSM footprint, pick by area similarity
    private bool TryPlacePrefabBuilding(OSMWay building, OSMMapData mapData, List<Vector3> footprint, float height, Transform parent)
    {
        // Every false return leaves no new object behind: the returns before Instantiate create
        // nothing, and the one after it destroys the instance first.
        if (buildingPrefabs == null || buildingPrefabs.Length == 0) return false;
        if (!GameSettings.UsePrefabBuildings) return false;

        // Compute footprint bounding dimensions
        float minX = float.MaxValue, maxX = float.MinValue;
        float minZ = float.MaxValue, maxZ = float.MinValue;
        Vector3 center = Vector3.zero;
        foreach (var p in footprint)
        {
            if (p.x < minX) minX = p.x; if (p.x > maxX) maxX = p.x;
            if (p.z < minZ) minZ = p.z; if (p.z > maxZ) maxZ = p.z;
            center += p;
        }
        // The center is the plain vertex average, so a ring that repeats its first point counts
        // that corner twice.
        center /= footprint.Count;

        float fpWidth = maxX - minX;
        float fpDepth = maxZ - minZ;
        float fpArea = fpWidth * fpDepth;
        // This is the area of the world-axis bounding box, not of the polygon: a 20 x 30 box gives
        // 600 and passes, while a 2 x 4 shed gives 8 and is rejected.
        if (fpArea < 10f || fpArea > 12000f) return false;

        // Determine building kind for category matching
        string kind = GetBuildingKind(building);
        // The category is compared by string equality with buildingPrefabTypes below; apartments
        // 15 m tall become "tall", and at 9 m they become "block".
        string preferredType = kind switch
        {
            "house" or "detached" or "semidetached_house" or "garage" or "garages" or "shed" => "small",
            "terrace" => "long",
            "apartments" or "residential" => height > 12f ? "tall" : "block",
            "commercial" or "office" or "retail" or "supermarket" => "commercial",
            "industrial" or "warehouse" => "industrial",
            "school" or "university" or "church" or "library" => "commercial",
            _ => "medium"
        };

        // Find best matching prefab by footprint score
        int bestIdx = -1;
        float bestScore = float.MaxValue;
        for (int i = 0; i < buildingPrefabs.Length; i++)
        {
            if (buildingPrefabs[i] == null) continue;
            var pSize = buildingPrefabSizes[i];
            if (pSize.x < 0.1f || pSize.z < 0.1f) continue;

            // Compare area ratio and aspect ratio, penalize wrong building type
            float fpAspect = fpWidth / fpDepth;
            float prefabAspect = pSize.x / pSize.z;
            // Taking the smaller of the two differences lets a prefab turned by 90° match equally
            // well. For a 20 x 10 footprint (aspect 2) and a 10 x 20 prefab (aspect 0.5), |2-0.5|
            // = 1.5 but |2-2| = 0, so the mismatch is 0.
            float aspectMismatch = Mathf.Min(Mathf.Abs(fpAspect - prefabAspect), Mathf.Abs(fpAspect - 1f / prefabAspect));
            float pArea = pSize.x * pSize.z;
            if (pArea < 0.01f) continue;
            float areaRatio = fpArea / pArea;
            // Prefabs more than 20 times smaller or larger in area than the box are never
            // candidates.
            if (areaRatio < 0.05f || areaRatio > 20f) continue;

            float typePenalty = buildingPrefabTypes[i] == preferredType ? 0f : 2f;
            float hRatio = Mathf.Abs(pSize.y - height) / Mathf.Max(height, 1f);

            // Sum of aspect, area, type and height mismatches
            float score = aspectMismatch * 1.5f + Mathf.Abs(Mathf.Log(areaRatio)) + typePenalty + hRatio;

            // The comparison is strict, so on a tie the earlier prefab index wins.
            if (score < bestScore)
            {
                bestScore = score;
                bestIdx = i;
            }
        }

        if (bestIdx < 0 || bestScore > 10f)
        {
            // This log and the placement log below share _buildingDebugCount. Miss messages stop
            // after five messages of either kind, and placement messages stop after ten.
            if (_buildingDebugCount < 5 && GameSettings.VerboseRuntimeLogs)
            {
                Debug.Log($"[Building] No match for {building.Id}: area={fpArea:F1} w={fpWidth:F1} d={fpDepth:F1} h={height:F1} bestScore={bestScore:F2} bestIdx={bestIdx}");
                _buildingDebugCount++;
            }
            return false;
        }

        var prefab = buildingPrefabs[bestIdx];
        var go = Instantiate(prefab, parent);
        go.name = $"PrefabBuilding_{building.Id}";

        Color bodyTint = GetPrefabBodyTint(building);
        // The component is found by its runtime type name, so this code needs no reference to that
        // type; it is disabled before materials are replaced.
        var beh = go.GetComponentsInChildren<MonoBehaviour>();
        foreach (var b in beh)
        {
            // Disable the color scheme switcher since we override materials
            if (b.GetType().Name == "ColorSchemeSwitcher")
            {
                b.enabled = false;
            }
        }
        ReplacePrefabMaterials(go, bodyTint);

        // Measure actual prefab size
        var renderers = go.GetComponentsInChildren<MeshRenderer>();
        Bounds actualBounds;
        // Bounds are read in world space right after instantiation, before rotation and scale are
        // set. Without renderers, the stored prefab size centered on the object's position is used
        // instead.
        if (renderers.Length > 0)
        {
            actualBounds = renderers[0].bounds;
            foreach (var r in renderers) actualBounds.Encapsulate(r.bounds);
        }
        else
        {
            actualBounds = new Bounds(go.transform.position, buildingPrefabSizes[bestIdx]);
        }
        var actualSize = actualBounds.size;

        if (_buildingDebugCount < 10 && GameSettings.VerboseRuntimeLogs)
        {
            Debug.Log($"[Building] Placed '{prefab.name}' id={building.Id} score={bestScore:F2} footprint={fpWidth:F1}x{fpDepth:F1} actualSize={actualSize}");
            _buildingDebugCount++;
        }

        // Find longest edge direction for facade alignment
        float maxEdge = 0f;
        Vector3 edgeDir = Vector3.forward;
        // Only consecutive pairs are checked, so the last-to-first edge counts only if the ring
        // repeats its first point.
        for (int i = 0; i < footprint.Count - 1; i++)
        {
            Vector3 edge = footprint[i + 1] - footprint[i];
            float el = edge.magnitude;
            if (el > maxEdge) { maxEdge = el; edgeDir = edge.normalized; }
        }

        float minY = float.MaxValue;
        foreach (var p in footprint) minY = Mathf.Min(minY, p.y);

        // Atan2(x, z) is the yaw that turns local forward onto the longest edge; an edge along +X
        // gives atan2(1, 0) = 90°.
        float rotY = Mathf.Atan2(edgeDir.x, edgeDir.z) * Mathf.Rad2Deg;
        go.transform.rotation = Quaternion.Euler(0f, rotY, 0f);
        go.transform.position = new Vector3(center.x, minY, center.z);

        // Scale to footprint — stretched to fit OSM lot boundary, measured across (local X) and along (local Z) the longest edge
        float actualW = Mathf.Max(actualSize.x, 0.5f);
        float actualH = Mathf.Max(actualSize.y, 0.5f);
        float actualD = Mathf.Max(actualSize.z, 0.5f);

        // Projecting each vertex onto the rotated axes gives the lot's extent across and along the
        // longest edge. This oriented size is the one used for scaling, unlike the world-axis box
        // used for matching.
        Vector3 localZ = go.transform.rotation * Vector3.forward, localX = go.transform.rotation * Vector3.right;
        float minA = float.MaxValue, maxA = float.MinValue, minB = float.MaxValue, maxB = float.MinValue;
        foreach (var p in footprint)
        {
            minA = Mathf.Min(minA, Vector3.Dot(p, localX)); maxA = Mathf.Max(maxA, Vector3.Dot(p, localX));
            minB = Mathf.Min(minB, Vector3.Dot(p, localZ)); maxB = Mathf.Max(maxB, Vector3.Dot(p, localZ));
        }
        float lotWidth = maxA - minA;
        float lotDepth = maxB - minB;

        // Example: a lot 24 wide on a prefab measured 12 wide gives scaleX = 2; height 15 on a 5 m
        // prefab gives scaleY = 3.
        float scaleX = lotWidth / actualW;
        float scaleZ = lotDepth / actualD;
        float scaleY = height / actualH;

        // Guardrail: if footprint is far larger than the prefab,
        // skip this prefab so procedural walls take over
        if (scaleX > 10f || scaleZ > 10f)
        {
            Destroy(go);
            return false;
        }

        go.transform.localScale = new Vector3(
            Mathf.Clamp(scaleX, 0.2f, 15f),
            Mathf.Clamp(scaleY, 0.2f, 15f),
            Mathf.Clamp(scaleZ, 0.2f, 15f));

        // Compute roof Y for accent placement
        float roofY = go.transform.position.y + actualSize.y * go.transform.localScale.y * 0.5f;

        // Add custom roof accent for variety
        AddPrefabRoofAccent(building, center, edgeDir, lotWidth, lotDepth, roofY, parent);

        return true;
    }

    // Procedural wall mesh
    private void CreateExactFallbackBuilding(OSMWay building, List<Vector3> footprint,
        float baseHeight, float height, float roofExtraHeight, Transform parent)
    {
        // Resolved tag data supplies colors, signage and facade priority for the rest of this
        // method.
        var resolved = BuildingTagResolver.Resolve(building);
        string kind = GetBuildingKind(building);

        // Wall and roof colors are derived from the building only when there is no signage and no
        // explicit colour tag; otherwise the resolver's colors are used.
        Color baseColor = (!resolved.HasSignage && string.IsNullOrEmpty(building.BuildingColour))
            ? GetBuildingColor(building)
            : resolved.WallColor;
        Color roofColor = (!resolved.HasSignage && string.IsNullOrEmpty(building.RoofColour))
            ? GetRoofColor(building, baseColor)
            : resolved.RoofColor;

        var root = new GameObject($"ExactBuilding_{building.Id}");
        root.transform.SetParent(parent, false);

        // Build the mesh with one submesh per wall face.
        BuildPerFaceWallMesh(footprint, height, baseHeight, out var mesh, out var faceData);
        root.AddComponent<MeshFilter>().sharedMesh = mesh;

        var mr = root.AddComponent<MeshRenderer>();

        // One material per wall submesh + one for the roof/cap submesh.
        int wallCount = faceData.Count;
        // The slot count must equal the submesh count, n walls plus the cap, with the roof last at
        // index wallCount. The same index is passed to EnqueueRoof.
        var mats = new Material[wallCount + 1];
        var wallMat = matBuildingPrefabURP != null
            ? GetCachedMaterial(matBuildingPrefabURP, baseColor)
            : CreateBuildingWallMaterial(kind, baseColor);
        var roofMat = CreateRoofMaterial(kind, roofColor);
        // All wall slots hold the same material reference; only the cap slot differs.
        for (int i = 0; i < wallCount; i++) mats[i] = wallMat;
        mats[wallCount] = roofMat;
        mr.sharedMaterials = mats;

        // The collider uses a separate extruded mesh, not the per-face render mesh.
        var flatBase = BuildExtrudedPolygonMesh(footprint, height, baseHeight);
        root.AddComponent<MeshCollider>().sharedMesh = flatBase;

        if (GameSettings.Quality >= 1)
        {
            float minY = float.MaxValue;
            foreach (var p in footprint) minY = Mathf.Min(minY, p.y);
            // The wall mesh tops out at minY + baseHeight + height, so the parapet is raised a
            // further roofExtraHeight above the walls.
            CreateParapet(building, footprint, minY + baseHeight + height + roofExtraHeight, roofColor, parent);
        }
        CreateBuildingShadow(building, footprint, parent);

        // Queue Mapillary facade photo + rooftop satellite projection.
        if (facadeProjector != null && GameSettings.UseFacadePhotos)
        {
            // Convert world-space face centroids back to geographic coords.
            var facadeData = new System.Collections.Generic.List<MapillaryFacadeProjector.FaceData>(faceData.Count);
            foreach (var wf in faceData)
            {
                // World offsets become degrees at 111320 m per degree, with MapScale converting
                // world units to metres and longitude divided by cos(latitude). With MapScale 1, z
                // = 1113.2 adds 0.01° of latitude; at 60° latitude, x = 556.6 adds 0.01° of
                // longitude.
                double wallLat = centerLat + wf.WorldCentroid.z / (111320.0 * GameSettings.MapScale);
                double wallLon = centerLon + wf.WorldCentroid.x / (111320.0 * Math.Cos(centerLat * Math.PI / 180.0) * GameSettings.MapScale);
                facadeData.Add(new MapillaryFacadeProjector.FaceData
                {
                    Lat = wallLat,
                    Lon = wallLon,
                    Bearing = wf.OutwardBearing
                });
            }
            facadeProjector.EnqueueBuilding(building.Id, mr, facadeData, baseColor, roofColor, resolved.FacadePriority);

            // Rooftop satellite tile
            if (activeSatelliteLoader != null)
            {
                // The box spans wall midpoints, not footprint corners, so it can be smaller than
                // the footprint's own extent.
                double minLat2 = double.MaxValue, maxLat2 = double.MinValue;
                double minLon2 = double.MaxValue, maxLon2 = double.MinValue;
                foreach (var wf in facadeData)
                {
                    if (wf.Lat < minLat2) minLat2 = wf.Lat;
                    if (wf.Lat > maxLat2) maxLat2 = wf.Lat;
                    if (wf.Lon < minLon2) minLon2 = wf.Lon;
                    if (wf.Lon > maxLon2) maxLon2 = wf.Lon;
                }
                facadeProjector.EnqueueRoof(building.Id, mr, wallCount, minLat2, minLon2, maxLat2, maxLon2, activeSatelliteLoader, roofColor);
            }
        }

        // A sign is added only when the resolver found signage and a non-empty brand name and
        // quality is at least 1.
        if (resolved.HasSignage && GameSettings.Quality >= 1 && !string.IsNullOrEmpty(resolved.BrandName))
        {
            var sign = root.AddComponent<SignageRenderer>();
            sign.Initialize(resolved.BrandName, resolved.SignFgColor, resolved.SignBgColor, footprint, baseHeight, height);
        }
    }

    // Build per-face submesh mesh: each wall quad gets its own submesh with
    // UV0 (0,0 | 0,h | w,0 | w,h), and the cap goes on the last submesh.
    private void BuildPerFaceWallMesh(List<Vector3> footprint, float height, float baseHeight,
        out Mesh mesh, out List<WallFaceData> faceDataOut)
    {
        int n = footprint.Count;
        // A closing point within 0.1 of the first is dropped, so no zero-length wall is built. The
        // reduced n is also passed to the cap triangulation.
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f) n--;

        float minY = float.MaxValue;
        for (int i = 0; i < n; i++) minY = Mathf.Min(minY, footprint[i].y);
        // Every wall starts at the lowest vertex plus baseHeight, giving a flat bottom even on
        // uneven ground.
        float wallBaseY = minY + baseHeight;

        faceDataOut = new List<WallFaceData>(n);

        var verts = new List<Vector3>();
        var uvs   = new List<Vector2>();
        var submeshes = new List<List<int>>();

        mesh = new Mesh { name = "BuildingPerFace" };

        // ── Wall faces (one submesh per wall segment), each seen from outside whichever way the footprint runs ──
        float area = 0f;
        // Shoelace sum of twice the signed area, whose sign gives the winding. For
        // (0,0),(1,0),(1,1),(0,1) in x,z the terms are 0, -1, -1 and 0, summing to -2, so each
        // wall runs from w to w+1.
        for (int k = 0; k < n; k++)
            area += footprint[(k + 1) % n].x * footprint[k].z - footprint[k].x * footprint[(k + 1) % n].z;
        for (int w = 0; w < n; w++)
        {
            // Swapping the ends for the other winding keeps i→j running the same way around the
            // footprint. That keeps the triangles facing outward under Unity's clockwise front
            // faces and keeps the normal formula below pointing out.
            int i = area > 0f ? (w + 1) % n : w;
            int j = area > 0f ? w : (w + 1) % n;

            Vector3 bl = new Vector3(footprint[i].x, wallBaseY,          footprint[i].z);
            Vector3 tl = new Vector3(footprint[i].x, wallBaseY + height,  footprint[i].z);
            Vector3 br = new Vector3(footprint[j].x, wallBaseY,           footprint[j].z);
            Vector3 tr = new Vector3(footprint[j].x, wallBaseY + height,  footprint[j].z);

            // Each submesh is a single quad face.
            // u span = horizontal world width, v span = wall height — gives correct aspect.
            float worldWidth = Vector3.Distance(new Vector3(footprint[i].x, 0, footprint[i].z),
                                               new Vector3(footprint[j].x, 0, footprint[j].z));
            // A 10 m wide, 6 m tall wall gets uMax 2.5 and vMax 2. A 2 m wide wall still gets 1,
            // so the tile stretches on narrow walls.
            float uMax = Mathf.Max(1f, worldWidth / 4f);   // one texture tile = 4m wide
            float vMax = Mathf.Max(1f, height    / 3f);   // one texture tile = 3m tall

            int baseVert = verts.Count;
            verts.Add(bl); uvs.Add(new Vector2(0,    0   ));
            verts.Add(tl); uvs.Add(new Vector2(0,    vMax));
            verts.Add(br); uvs.Add(new Vector2(uMax, 0   ));
            verts.Add(tr); uvs.Add(new Vector2(uMax, vMax));

            // Two triangles share the tl–br diagonal to form the quad.
            var submeshTris = new List<int>
            {
                baseVert,     baseVert + 1, baseVert + 2,
                baseVert + 2, baseVert + 1, baseVert + 3,
            };
            submeshes.Add(submeshTris);

            // Compute outward bearing (normal of the wall face)
            Vector3 wallDir = (footprint[j] - footprint[i]).normalized;
            // Rotating the wall direction by -90° about Y gives the outward normal. For the
            // example square, edge (0,0)→(1,0) runs along +X, giving normal -Z and bearing
            // atan2(0, -1) = 180°. Bearings run clockwise from +Z, with +X at 90°.
            Vector3 outwardNormal = new Vector3(wallDir.z, 0f, -wallDir.x);
            float bearing = Mathf.Atan2(outwardNormal.x, outwardNormal.z) * Mathf.Rad2Deg;
            if (bearing < 0f) bearing += 360f;
            // The midpoint of bl and tr is the quad's center at half the wall height.
            Vector3 centroid = (bl + tr) * 0.5f;
            faceDataOut.Add(new WallFaceData { WorldCentroid = centroid, OutwardBearing = bearing });
        }

        // ── Cap / roof face (last submesh) ────────────────────────────────
        int capStartVert = verts.Count;
        // The cap gets its own copies of the top vertices so it can carry planar UVs, one tile per
        // 20 world units, and its own normals from RecalculateNormals.
        for (int i = 0; i < n; i++)
        {
            verts.Add(new Vector3(footprint[i].x, wallBaseY + height, footprint[i].z));
            uvs.Add(new Vector2(footprint[i].x * 0.05f, footprint[i].z * 0.05f));
        }
        // Triangulation indices run from 0 to n-1 and are shifted by capStartVert to address the
        // cap's vertices.
        var capTris = TriangulatePolygonXZ(footprint, n);
        var capSub = new List<int>();
        foreach (int idx in capTris) capSub.Add(capStartVert + idx);
        submeshes.Add(capSub);

        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        // The submesh count must be set before SetTriangles, and submesh order is material slot
        // order.
        mesh.subMeshCount = submeshes.Count;
        for (int s = 0; s < submeshes.Count; s++)
            mesh.SetTriangles(submeshes[s], s);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Counts how many car-road node references each node ID has; a node shared by two such roads
    /// gets 2, and a node listed twice in one way is counted twice.
    /// </summary>
    private Dictionary<long, int> BuildRoadNodeUsage(OSMMapData mapData)
    {
        Dictionary<long, int> usage = new Dictionary<long, int>();
        foreach (OSMWay road in mapData.Roads)
        {
            if (!IsCarRoad(road.Highway))
                continue;

            foreach (long nodeId in road.NodeIds)
            {
                if (!usage.TryAdd(nodeId, 1))
                    usage[nodeId]++;
            }
        }

        return usage;
    }

    /// <summary>
    /// Footprints with fewer than 3 points are skipped. The returned vertex-average centers are the
    /// list that the infill methods later extend.
    /// </summary>
    private List<Vector3> CollectBuildingCenters(OSMMapData mapData)
    {
        List<Vector3> centers = new List<Vector3>();
        foreach (OSMWay way in mapData.Buildings)
        {
            List<Vector3> footprint = GetWorldPoints(way, mapData);
            if (footprint.Count < 3)
                continue;

            Vector3 center = Vector3.zero;
            foreach (Vector3 point in footprint)
                center += point;
            centers.Add(center / footprint.Count);
        }

        return centers;
    }

    private void CreateRoadClosure(Vector3 endPoint, Vector3 adjacentPoint, float width, float elev, Transform parent, string name)
    {
        // If the end point and its neighbour coincide, there is no direction to face, so nothing
        // is built.
        Vector3 outward = endPoint - adjacentPoint;
        if (outward.sqrMagnitude < 0.001f)
            return;
        outward.Normalize();

        GameObject barrier = CreateLightPrimitive(PrimitiveType.Cube, name, parent);
        barrier.name = name;
        // The barrier sits half its depth beyond the road end and is 1.2 wider than the road. The
        // posts stand at ±42% of the width, 0.3 past the end, and the planter sits 1.3 back on the
        // road side.
        barrier.transform.position = endPoint + outward * (roadClosureDepth * 0.5f) + new Vector3(0f, elev + 0.55f, 0f);
        barrier.transform.rotation = Quaternion.LookRotation(outward, Vector3.up);
        barrier.transform.localScale = new Vector3(width + 1.2f, 1.1f, roadClosureDepth);
        barrier.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, new Color(0.76f, 0.64f, 0.36f));

        Vector3 side = Vector3.Cross(Vector3.up, outward);
        CreateClosurePost(endPoint + side * (width * 0.42f) + outward * 0.3f, parent, name + "_PostL", elev);
        CreateClosurePost(endPoint - side * (width * 0.42f) + outward * 0.3f, parent, name + "_PostR", elev);

        GameObject planter = CreateLightPrimitive(PrimitiveType.Cube, name + "_Planter", parent);
        planter.name = name + "_Planter";
        planter.transform.position = endPoint - outward * 1.3f + new Vector3(0f, elev + 0.4f, 0f);
        planter.transform.rotation = Quaternion.LookRotation(outward, Vector3.up);
        planter.transform.localScale = new Vector3(Mathf.Max(2.2f, width * 0.5f), 0.8f, 1.8f);
        planter.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, new Color(0.48f, 0.46f, 0.42f));

        GameObject shrub = CreateLightPrimitive(PrimitiveType.Sphere, name + "_Shrub", parent);
        shrub.name = name + "_Shrub";
        shrub.transform.position = planter.transform.position + new Vector3(0f, 0.75f, 0f);
        shrub.transform.localScale = new Vector3(planter.transform.localScale.x * 0.68f, 0.85f, planter.transform.localScale.z * 0.7f);
        shrub.GetComponent<MeshRenderer>().material = CloneMat(matPark, new Color(0.33f, 0.48f, 0.22f));
    }

    private void RenderProceduralInfill(OSMMapData mapData, List<Vector3> buildingCenters, Transform parent)
    {
        // Road infill is skipped entirely when the map has more than 220 buildings; otherwise
        // maxProceduralInfillBuildings caps the count across all roads.
        if (mapData.Buildings.Count > 220)
            return;

        int created = 0;
        foreach (OSMWay road in mapData.Roads)
        {
            if (created >= maxProceduralInfillBuildings)
                break;
            if (IsFootpath(road.Highway) || IsTunnel(road))
                continue;

            List<Vector3> points = GetWorldPoints(road, mapData);
            if (points.Count < 2)
                continue;

            float width = GetLaneAwareRoadWidth(road);
            float halfWidth = width * 0.5f;

            for (int i = 0; i < points.Count - 1 && created < maxProceduralInfillBuildings; i++)
            {
                Vector3 a = points[i];
                Vector3 b = points[i + 1];
                Vector3 segment = b - a;
                float segmentLength = segment.magnitude;
                // Segments shorter than 18 m get no infill.
                if (segmentLength < 18f)
                    continue;

                Vector3 dir = segment / segmentLength;
                Vector3 perp = Vector3.Cross(Vector3.up, dir);
                // A 50 m segment with 12 m spacing gives 4 steps, placed at t = 0.125, 0.375,
                // 0.625 and 0.875; any segment that reaches this point gets at least one.
                int stepCount = Mathf.Max(1, Mathf.FloorToInt(segmentLength / infillSpacing));

                for (int step = 0; step < stepCount && created < maxProceduralInfillBuildings; step++)
                {
                    float t = (step + 0.5f) / stepCount;
                    Vector3 roadPoint = Vector3.Lerp(a, b, t);

                    for (int side = -1; side <= 1 && created < maxProceduralInfillBuildings; side += 2)
                    {
                        // Seeds mix in the running created count, so results are repeatable for
                        // the same map but shift when an earlier placement changes. Mathf.Lerp
                        // clamps t, which keeps each size inside its stated range.
                        float r0 = Hash((int)road.Id, created + side * 19, 401);
                        float buildingDepth = Mathf.Lerp(10f, 18f, r0);
                        float buildingWidth = Mathf.Lerp(9f, 20f, Hash((int)road.Id, created + side * 31, 409));
                        float height = Mathf.Lerp(5f, 18f, Hash((int)road.Id, created + side * 47, 419));
                        // The near face sits infillSetback from the road edge. For a road 8 wide,
                        // setback 3 and depth 14, the center is 4 + 3 + 7 = 14 from the center
                        // line.
                        Vector3 position = roadPoint + perp * side * (halfWidth + infillSetback + buildingDepth * 0.5f);
                        // For depth 14 the clearance is max(6.5, 5.88 + 2.5) = 8.38.
                        float roadClearance = Mathf.Max(6.5f, buildingDepth * 0.42f + 2.5f);

                        if (!IsValidInfillPosition(position, mapData, buildingCenters, buildingWidth * 0.7f, roadClearance))
                            continue;

                        bool isMajorRoad = IsMajorRoad(road.Highway);
                        CreateProceduralInfillBuilding(position, dir, buildingWidth, buildingDepth, height, parent, created, isMajorRoad);
                        // Recording the new center makes later candidates, on this road or others,
                        // keep their distance from it.
                        buildingCenters.Add(position);
                        created++;
                    }
                }
            }
        }
    }

    private void RenderAreaInfill(OSMMapData mapData, List<Vector3> buildingCenters, Transform parent)
    {
        // Without road center lines no candidate could be anchored, so area infill does nothing.
        if (mapData.OtherWays == null || mapData.OtherWays.Count == 0 || roadCenterLines.Count == 0)
            return;

        int created = 0;
        foreach (OSMWay area in mapData.OtherWays)
        {
            if (created >= maxAreaInfillBuildings)
                break;
            if (!IsAreaBuildingZone(area))
                continue;

            List<Vector3> polygon = GetWorldPoints(area, mapData);
            if (polygon.Count < 3)
                continue;

            Bounds bounds = GetFootprintBounds(polygon);
            float areaSize = bounds.size.x * bounds.size.z;
            if (areaSize < 220f)
                continue;

            // Counts come from the bounding-box area. 4500 m² gives 5 buildings, or 6 for
            // commercial (minimum 3), while industrial uses 4500 / 1400 ≈ 3. Brownfield keeps the
            // residential count but takes industrial sizes below.
            int desired = Mathf.Clamp(Mathf.RoundToInt(areaSize / 900f), 2, 12);
            if (area.Landuse == "commercial")
                desired = Mathf.Clamp(desired + 1, 3, 14);
            else if (area.Landuse == "industrial")
                desired = Mathf.Clamp(Mathf.RoundToInt(areaSize / 1400f), 2, 10);

            for (int k = 0; k < desired && created < maxAreaInfillBuildings; k++)
            {
                Vector3 candidate = new Vector3(
                    Mathf.Lerp(bounds.min.x, bounds.max.x, Hash((int)area.Id, k * 17, 1201)),
                    0f,
                    Mathf.Lerp(bounds.min.z, bounds.max.z, Hash((int)area.Id, k * 19, 1211)));

                if (!PointInsidePolygonXZ(candidate, polygon))
                    continue;
                if (!TryGetNearestRoadAnchor(candidate, out Vector3 roadPoint, out Vector3 roadDir, out float roadDist))
                    continue;
                if (roadDist > 70f)
                    continue;

                bool commercial = area.Landuse == "commercial";
                bool industrial = area.Landuse == "industrial" || area.Landuse == "brownfield";
                float width = industrial
                    ? Mathf.Lerp(14f, 28f, Hash((int)area.Id, k * 23, 1223))
                    : commercial ? Mathf.Lerp(12f, 22f, Hash((int)area.Id, k * 23, 1223))
                                  : Mathf.Lerp(8f, 15f, Hash((int)area.Id, k * 23, 1223));
                float depth = industrial
                    ? Mathf.Lerp(12f, 24f, Hash((int)area.Id, k * 29, 1231))
                    : commercial ? Mathf.Lerp(10f, 18f, Hash((int)area.Id, k * 29, 1231))
                                  : Mathf.Lerp(8f, 14f, Hash((int)area.Id, k * 29, 1231));
                float height = industrial
                    ? Mathf.Lerp(5f, 11f, Hash((int)area.Id, k * 31, 1249))
                    : commercial ? Mathf.Lerp(8f, 20f, Hash((int)area.Id, k * 31, 1249))
                                  : Mathf.Lerp(4f, 9f, Hash((int)area.Id, k * 31, 1249));

                float roadClearance = Mathf.Max(7.5f, depth * 0.5f + 3f);
                Vector3 toCandidate = candidate - roadPoint;
                toCandidate.y = 0f;
                // A candidate lying on the road line has no direction away from it, so the road's
                // perpendicular is used.
                if (toCandidate.sqrMagnitude < 0.001f)
                    toCandidate = Vector3.Cross(Vector3.up, roadDir);
                toCandidate.Normalize();

                // The candidate is moved to exactly roadClearance from its nearest road point; for
                // depth 16 that is max(7.5, 11) = 11 m. It is then tested again, since the move
                // can leave the zone.
                candidate = roadPoint + toCandidate * roadClearance;
                if (!PointInsidePolygonXZ(candidate, polygon))
                    continue;
                if (!IsValidInfillPosition(candidate, mapData, buildingCenters, Mathf.Max(width, depth) * 0.6f, roadClearance))
                    continue;

                // The index passed here is offset by 10000; road infill passes its own count
                // starting from 0.
                CreateProceduralInfillBuilding(candidate, roadDir, width, depth, height, parent, 10000 + created + k, commercial || industrial);
                buildingCenters.Add(candidate);
                created++;
            }
        }
    }

    private bool IsValidInfillPosition(Vector3 position, OSMMapData mapData, List<Vector3> buildingCenters, float minDistance, float minRoadClearance)
    {
        if (IsNearExistingBuilding(position, buildingCenters, minDistance))
            return false;
        if (!IsInBuildingFillZone(position, mapData))
            return false;
        if (!HasRoadClearance(position, minRoadClearance))
            return false;
        return true;
    }

    /// <summary>
    /// Without zone data, any spot is allowed when the map has buildings. If zones exist, the point
    /// must lie inside one. If no way qualifies as a zone, the rule falls back to whether the map
    /// has buildings.
    /// </summary>
    private bool IsInBuildingFillZone(Vector3 position, OSMMapData mapData)
    {
        if (mapData == null || mapData.OtherWays == null)
            return mapData != null && mapData.Buildings != null && mapData.Buildings.Count > 0;

        bool foundAreaZone = false;
        foreach (OSMWay area in mapData.OtherWays)
        {
            if (!IsAreaBuildingZone(area))
                continue;

            List<Vector3> polygon = GetWorldPoints(area, mapData);
            if (polygon.Count < 3)
                continue;

            foundAreaZone = true;
            if (PointInsidePolygonXZ(position, polygon))
                return true;
        }

        if (foundAreaZone)
            return false;

        if (mapData != null && mapData.Buildings != null)
            return mapData.Buildings.Count > 0;

        return false;
    }

    /// <summary>
    /// Brownfield counts as a building zone alongside residential, commercial and industrial.
    /// </summary>
    private bool IsAreaBuildingZone(OSMWay area)
    {
        return area.Landuse == "residential" ||
            area.Landuse == "commercial" ||
            area.Landuse == "industrial" ||
            area.Landuse == "brownfield";
    }

    /// <summary>
    /// Distance is measured in the XZ plane only, against every recorded center in turn.
    /// </summary>
    private bool IsNearExistingBuilding(Vector3 position, List<Vector3> buildingCenters, float minDistance)
    {
        float minDistSqr = minDistance * minDistance;
        foreach (var center in buildingCenters)
        {
            Vector2 a = new Vector2(position.x, position.z);
            Vector2 b = new Vector2(center.x, center.z);
            if ((a - b).sqrMagnitude < minDistSqr)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false, leaving the defaults, when there are no usable segments. Segments shorter
    /// than 0.01 m are skipped, and on equal distances the first segment found wins.
    /// </summary>
    private bool TryGetNearestRoadAnchor(Vector3 worldPos, out Vector3 roadPoint, out Vector3 roadDir, out float distance)
    {
        distance = float.MaxValue;
        roadPoint = worldPos;
        roadDir = Vector3.forward;
        bool found = false;

        foreach (List<Vector3> line in roadCenterLines)
        {
            for (int i = 0; i < line.Count - 1; i++)
            {
                Vector3 a = line[i];
                Vector3 b = line[i + 1];
                Vector3 segment = b - a;
                float lenSqr = segment.sqrMagnitude;
                if (lenSqr < 1e-4f)
                    continue;

                // Example: with a = (0,0,0), b = (10,0,0) and worldPos = (4,0,3), t = 0.4, the
                // projection is (4,0,0) and the distance is 3. Clamping keeps the projection on
                // the segment.
                float t = Mathf.Clamp01(Vector3.Dot(worldPos - a, segment) / lenSqr);
                Vector3 projected = Vector3.Lerp(a, b, t);
                float dist = Vector3.Distance(worldPos, projected);
                if (dist >= distance)
                    continue;

                distance = dist;
                roadPoint = projected;
                roadDir = segment.normalized;
                found = true;
            }
        }

        return found;
    }

    private bool HasRoadClearance(Vector3 position, float minRoadClearance)
    {
        // With no road segments to measure against, clearance counts as satisfied.
        if (!TryGetNearestRoadAnchor(position, out _, out _, out float dist))
            return true;
        return dist >= minRoadClearance;
    }
}
