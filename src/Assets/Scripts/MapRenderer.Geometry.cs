/*
 * Turns map ways, footprints and elevation samples into Unity geometry: roof props, ground
 * shadows, chimneys, roof meshes, a terrain grid, and road measurements used by the rest of the
 * renderer. GeoToWorld projects latitude and longitude to local meters around centerLat/centerLon.
 * It adds height only when an active elevation grid exists and a base elevation has been set
 * through SetWorldBaseElevationFromDem. Road points are densified and snapped to the ground
 * collider by SubdivideRoadPointsToTerrain, which falls back to the grid. Shared state is
 * _worldBaseElev, _worldBaseElevSet, _activeElevGrid and _flatTerrainReliefWarns, and
 * ResetWorldBase clears all four.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using TMPro;
using System.Collections.Generic;
using System.Globalization;

public partial class MapRenderer : MonoBehaviour
{
    /// <summary>
    /// Places rooftop units (a box plus a thinner cap), an optional solar panel on homes and
    /// skylights on commercial buildings. Each spot is picked as a fraction of the footprint's
    /// bounding box, then tested against the real polygon. Units that land outside fall back to a
    /// row through the box center, while panels and skylights are simply skipped.
    /// </summary>
    private void CreateRooftopDetails(OSMWay building, List<Vector3> footprint, float height, Color roofColor, Transform parent)
    {
        Bounds bounds = GetFootprintBounds(footprint);
        float width = bounds.size.x;
        float depth = bounds.size.z;
        float area = width * depth;
        // Area is the bounding-box area, not the polygon area. For example, a 4 by 5 box gives 20,
        // so the building gets no details at all.
        if (area < 24f)
        {
            return;
        }

        string kind = GetBuildingKind(building);
        int details;
        switch (kind)
        {
            case "industrial":
            case "warehouse":
                // Worked example: an industrial box of 30 by 20 gives 600 / 130 ≈ 4.6, which
                // rounds to 5 and clamps to 4 units.
                details = Mathf.Clamp(Mathf.RoundToInt(area / 130f), 1, 4);
                break;
            case "commercial":
            case "office":
                details = Mathf.Clamp(Mathf.RoundToInt(area / 160f), 1, 3);
                break;
            case "apartments":
            case "residential":
                details = Mathf.Clamp(Mathf.RoundToInt(area / 220f), 1, 2);
                break;
            default:
                // Only this branch can yield 0: any kind not listed gets no units when area / 260
                // rounds to 0, which happens below about 130, and it then returns early.
                details = Mathf.Clamp(Mathf.RoundToInt(area / 260f), 0, 2);
                break;
        }
        if (details <= 0)
        {
            return;
        }

        // Height is used directly as the world y of the roof, so units sit 0.18 above it no matter
        // what y the footprint points carry.
        float rooftopMountY = height + 0.18f;
        Color mountBase = Color.Lerp(roofColor, new Color(0.55f, 0.55f, 0.56f), 0.4f);
        Color mountCap = Color.Lerp(mountBase, Color.black, 0.15f);

        for (int i = 0; i < details; i++)
        {
            // Mathf.Lerp clamps its t, so the spot stays within 18–82% of the box on each axis
            // whatever BuildingVariant returns, keeping units off the box edges.
            float px = Mathf.Lerp(0.18f, 0.82f, BuildingVariant(building, 71 + i * 3));
            float pz = Mathf.Lerp(0.18f, 0.82f, BuildingVariant(building, 72 + i * 3));
            Vector3 rooftopPos = new Vector3(
                Mathf.Lerp(bounds.min.x, bounds.max.x, px), rooftopMountY,
                Mathf.Lerp(bounds.min.z, bounds.max.z, pz));

            // On L-shaped or concave footprints the box point can fall outside the polygon. The
            // fallback lays units along x through the box center, 1.4 apart: with details = 3, the
            // offsets are -2.1, -0.7 and 0.7. The fallback spot is not tested again.
            if (!PointInsidePolygonXZ(rooftopPos, footprint))
            {
                rooftopPos = new Vector3(bounds.center.x + (i - details * 0.5f) * 1.4f, rooftopMountY, bounds.center.z);
            }

            string buildingType = GetBuildingKind(building);
            // Industrial and warehouse buildings get units about twice the size of the others on
            // each axis.
            Vector3 unitScale = (buildingType == "industrial" || buildingType == "warehouse") ?
                new Vector3(
                    Mathf.Lerp(1.6f, 3.8f, BuildingVariant(building, 91 + i)),
                    Mathf.Lerp(0.8f, 1.6f, BuildingVariant(building, 101 + i)),
                    Mathf.Lerp(1.6f, 3.4f, BuildingVariant(building, 111 + i))) :
                new Vector3(
                    Mathf.Lerp(0.9f, 2.0f, BuildingVariant(building, 91 + i)),
                    Mathf.Lerp(0.45f, 1.0f, BuildingVariant(building, 101 + i)),
                    Mathf.Lerp(0.9f, 1.8f, BuildingVariant(building, 111 + i)));

            GameObject unit = CreateLightPrimitive(PrimitiveType.Cube, $"RoofUnit_{building.Id}_{i}", parent);
            unit.name = $"RoofUnit_{building.Id}_{i}";
            // A cube's position is its center, so lifting by half its height rests the bottom face
            // on the mount height.
            unit.transform.position = rooftopPos + Vector3.up * (unitScale.y * 0.5f);
            unit.transform.localScale = unitScale;
            unit.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, mountBase);

            GameObject unitCap = CreateLightPrimitive(PrimitiveType.Cube,
                $"RoofUnitCap_{building.Id}_{i}", parent);
            unitCap.name = $"RoofUnitCap_{building.Id}_{i}";
            // The cap is a slab 0.08 thick, inset to 92% of the unit's footprint and centered just
            // below the unit's top face.
            unitCap.transform.position = unit.transform.position + Vector3.up * (unitScale.y * 0.42f);
            unitCap.transform.localScale = new Vector3(unitScale.x * 0.92f, 0.08f, unitScale.z * 0.92f);
            unitCap.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, mountCap);
        }

        // The solar panel is limited to these four kinds, and only appears when the variant with
        // seed 131 exceeds 0.6.
        if (kind == "house" || kind == "detached" || kind == "semidetached_house" || kind == "apartments")
        {
            if (BuildingVariant(building, 131) > 0.6f)
            {
                float px = Mathf.Lerp(0.25f, 0.75f, BuildingVariant(building, 133));
                float pz = Mathf.Lerp(0.25f, 0.75f, BuildingVariant(building, 135));
                Vector3 solarPos = new Vector3(Mathf.Lerp(bounds.min.x, bounds.max.x, px),
                    height + 0.08f, Mathf.Lerp(bounds.min.z, bounds.max.z, pz));
                if (PointInsidePolygonXZ(solarPos, footprint))
                {
                    // Panel size follows the box but is capped: a 10-wide roof gives 4, clamped to
                    // 3.5.
                    float w = Mathf.Min(width * 0.4f, 3.5f);
                    float d = Mathf.Min(depth * 0.35f, 2.8f);
                    GameObject solar = CreateLightPrimitive(PrimitiveType.Cube,
                        $"Solar_{building.Id}", parent);
                    solar.name = $"Solar_{building.Id}";
                    solar.transform.position = solarPos;
                    solar.transform.localScale = new Vector3(w, 0.06f, d);
                    solar.GetComponent<MeshRenderer>().material = CloneMat(matBuilding,
                        new Color(0.12f, 0.15f, 0.28f));
                }
            }
        }

        if (kind == "commercial" || kind == "office")
        {
            if (BuildingVariant(building, 141) > 0.45f)
            {
                // One skylight per roughly 200 units of box area, between 1 and 3. Each one is
                // dropped on its own if its spot falls outside the footprint.
                int skylights = Mathf.Clamp(Mathf.RoundToInt(area / 200f), 1, 3);
                for (int s = 0; s < skylights; s++)
                {
                    float px = Mathf.Lerp(0.2f, 0.8f, BuildingVariant(building, 143 + s * 2));
                    float pz = Mathf.Lerp(0.2f, 0.8f, BuildingVariant(building, 145 + s * 2));
                    Vector3 skyPos = new Vector3(Mathf.Lerp(bounds.min.x, bounds.max.x, px),
                        height + 0.1f, Mathf.Lerp(bounds.min.z, bounds.max.z, pz));
                    if (PointInsidePolygonXZ(skyPos, footprint))
                    {
                        GameObject skylight = CreateLightPrimitive(PrimitiveType.Cube,
                            $"Skylight_{building.Id}_{s}", parent);
                        skylight.name = $"Skylight_{building.Id}_{s}";
                        skylight.transform.position = skyPos;
                        skylight.transform.localScale = new Vector3(
                            Mathf.Lerp(1.5f, 2.5f, BuildingVariant(building, 147 + s)),
                            0.08f,
                            Mathf.Lerp(1.5f, 2.5f, BuildingVariant(building, 149 + s)));
                        // Skylights share matGlass directly, while every other prop here gets its
                        // own tinted clone.
                        skylight.GetComponent<MeshRenderer>().material = matGlass;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds a flat, dark, slightly larger copy of the footprint just above its points. Each
    /// vertex is pushed 0.4 outward along its direction from the vertex centroid, so the result is
    /// a radial push rather than a true polygon offset.
    /// </summary>
    private void CreateBuildingShadow(OSMWay building, List<Vector3> footprint, Transform parent)
    {
        if (footprint.Count < 3) return;

        List<Vector3> shadowPoly = new List<Vector3>();
        Vector3 center = Vector3.zero;
        int n = footprint.Count;
        // A closing point within 0.1 of the first is dropped, so the first corner is not counted
        // twice in the centroid and the shadow ring stays open.
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n-1]) < 0.1f) n--;
        for (int i = 0; i < n; i++) center += footprint[i];
        center /= n;

        for (int i = 0; i < n; i++)
        {
            Vector3 dir = (footprint[i] - center).normalized;
            shadowPoly.Add(footprint[i] + dir * 0.4f);
        }

        GameObject shadow = new GameObject($"Shadow_{building.Id}");
        shadow.transform.SetParent(parent, false);
        shadow.AddComponent<MeshFilter>().mesh = BuildFlatPolygonMesh(shadowPoly, 0.005f);
        Material shadowMat = CloneMat(matBuilding, new Color(0.18f, 0.2f, 0.15f, 1f));
        // Double-sided so the face renders whichever side faces the camera.
        SetDoubleSided(shadowMat);
        shadow.AddComponent<MeshRenderer>().material = shadowMat;
    }

    /// <summary>
    /// Adds a brick chimney and a grey cap on about the top of the roof. It does nothing when the
    /// variant with seed 61 is below 0.35. Along x the chimney sits 20–80% across the box, and
    /// along z it sits near one edge, at 15% or 85%.
    /// </summary>
    private void CreateChimney(OSMWay building, List<Vector3> footprint, float roofTopHeight, Transform parent)
    {
        if (footprint.Count < 3) return;
        
        float roll = BuildingVariant(building, 61);
        if (roll < 0.35f) return;

        Bounds bounds = GetFootprintBounds(footprint);
        float pX = Mathf.Lerp(0.2f, 0.8f, BuildingVariant(building, 63));
        float pZ = BuildingVariant(building, 65) > 0.5f ? 0.15f : 0.85f;
        Vector3 chimneyXZ = new Vector3(Mathf.Lerp(bounds.min.x, bounds.max.x, pX), roofTopHeight, Mathf.Lerp(bounds.min.z, bounds.max.z, pZ));
        
        // If the chosen spot is outside the polygon, the chimney moves to the box center, and that
        // point is not tested again.
        if (!PointInsidePolygonXZ(chimneyXZ, footprint))
        {
            chimneyXZ = new Vector3(bounds.center.x, roofTopHeight, bounds.center.z);
        }

        float chimneyHeight = Mathf.Lerp(1.2f, 2.0f, BuildingVariant(building, 67));
        // For variants in 0..1, red ranges from 0.55 to 0.70, green from 0.32 to 0.40 and blue
        // from 0.25 to 0.31, giving brick tones.
        Color chimneyColor = new Color(0.55f + BuildingVariant(building, 69) * 0.15f, 0.32f + BuildingVariant(building, 71) * 0.08f, 0.25f + BuildingVariant(building, 73) * 0.06f);

        GameObject chimney = CreateLightPrimitive(PrimitiveType.Cube, $"Chimney_{building.Id}", parent);
        chimney.name = $"Chimney_{building.Id}";
        // Centering the body at half its height puts its base at roofTopHeight. The cap, centered
        // 0.06 above the top and 0.12 thick, then spans exactly from the body's top upward.
        chimney.transform.position = chimneyXZ + Vector3.up * (chimneyHeight * 0.5f);
        chimney.transform.localScale = new Vector3(0.7f, chimneyHeight, 0.7f);
        chimney.GetComponent<MeshRenderer>().material = CloneMat(matBrick, chimneyColor);

        GameObject chimneyCap = CreateLightPrimitive(PrimitiveType.Cube, $"ChimneyCap_{building.Id}", parent);
        chimneyCap.name = $"ChimneyCap_{building.Id}";
        chimneyCap.transform.position = chimneyXZ + Vector3.up * (chimneyHeight + 0.06f);
        chimneyCap.transform.localScale = new Vector3(0.85f, 0.12f, 0.85f);
        chimneyCap.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, new Color(0.35f, 0.35f, 0.35f));
    }

    /// <summary>
    /// Needs at least one point, because indexing footprint[0] on an empty list throws. Starting
    /// from a zero-size box at the first point avoids mixing in the origin.
    /// </summary>
    private Bounds GetFootprintBounds(List<Vector3> footprint)
    {
        Bounds bounds = new Bounds(footprint[0], Vector3.zero);
        for (int i = 1; i < footprint.Count; i++)
        {
            bounds.Encapsulate(footprint[i]);
        }
        return bounds;
    }

    /// <summary>
    /// Even–odd ray test in the XZ plane that ignores y. Every edge crossing the line z = point.z
    /// to the right of the point flips the result, so an odd number of crossings means inside.
    /// Points lying exactly on an edge may go either way.
    /// </summary>
    private bool PointInsidePolygonXZ(Vector3 point, List<Vector3> polygon)
    {
        bool inside = false;
        int count = polygon.Count;
        // A duplicated closing point is dropped so the wrap edge (count-1, 0) joins the last
        // distinct corner to the first.
        if (count > 1 && Vector3.Distance(polygon[0], polygon[count - 1]) < 0.1f)
        {
            count--;
        }

        // j trails i and starts at the last vertex, so the edges visited are (last,0), (0,1),
        // (1,2) and so on.
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            Vector3 pi = polygon[i];
            Vector3 pj = polygon[j];
            if ((pi.z > point.z) != (pj.z > point.z) &&
                point.x < (pj.x - pi.x) * (point.z - pi.z) / (pj.z - pi.z + 0.0001f) + pi.x)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Builds a roof mesh at baseHeight + height + 0.05 above each footprint point's own y. Flat
    /// roofs are triangulated from the footprint. A skillion tilts along x. Pyramidal, pyramid,
    /// dome, gabled and hipped are all built the same way, as a fan of triangles to one apex over
    /// the vertex centroid.
    /// </summary>
    private Mesh BuildRoofMesh(List<Vector3> footprint, float height, float baseHeight = 0f, float roofHeight = 0f, string roofShape = null)
    {
        Mesh mesh = new Mesh();
        int count = footprint.Count;
        if (count > 1 && Vector3.Distance(footprint[0], footprint[count - 1]) < 0.1f)
        {
            count--;
        }

        Vector3[] vertices = new Vector3[count];
        List<int> triangles = new List<int>();
        
        float roofY = baseHeight + height + 0.05f;

        // Any other shape name, or a roofHeight of 0.05 or less, falls back to a flat roof.
        bool hasAdvancedRoof = roofHeight > 0.05f && (roofShape == "pyramidal" || roofShape == "pyramid" || roofShape == "dome" || roofShape == "gabled" || roofShape == "hipped" || roofShape == "skillion");

        for (int i = 0; i < count; i++)
        {
            vertices[i] = footprint[i] + Vector3.up * roofY;
        }

        if (!hasAdvancedRoof)
        {
            triangles.AddRange(TriangulatePolygonXZ(footprint, count));
        }
        else
        {
            Vector3 center = Vector3.zero;
            for (int i = 0; i < count; i++) center += footprint[i];
            center /= count;

            if (roofShape == "skillion")
            {
                Bounds bounds = GetFootprintBounds(footprint);
                for (int i = 0; i < count; i++)
                {
                    // Corners at the box's minimum x stay put, and corners at its maximum x rise
                    // by the full roofHeight. For example, with x spanning 0–10 and a roofHeight
                    // of 3, a corner at x = 4 gets t = 0.4 and rises 1.2.
                    float t = Mathf.InverseLerp(bounds.min.x, bounds.max.x, footprint[i].x);
                    vertices[i] += Vector3.up * (roofHeight * t);
                }
                triangles.AddRange(TriangulatePolygonXZ(footprint, count));
            }
            else
            {
                // The apex is appended after the count ring vertices, so its index equals count.
                int apexIndex = vertices.Length;
                // A dome's apex rises only 70% of roofHeight. It stays a single point, not a
                // rounded surface.
                float finalPeakHeight = roofShape == "dome" ? roofHeight * 0.7f : roofHeight;
                
                List<Vector3> roofVertices = new List<Vector3>(vertices);
                roofVertices.Add(center + Vector3.up * (roofY + finalPeakHeight));
                vertices = roofVertices.ToArray();

                // One triangle per edge, (i, next, apex), with no underside. Which way the faces
                // point depends on the winding of the footprint. Because the ring vertices are
                // shared, RecalculateNormals averages them across adjacent faces.
                for (int i = 0; i < count; i++)
                {
                    int next = (i + 1) % count;
                    triangles.Add(i);
                    triangles.Add(next);
                    triangles.Add(apexIndex);
                }
            }
        }

        mesh.vertices = vertices;
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Node IDs not found in mapData.Nodes are skipped without notice. The result can then be
    /// shorter than NodeIds, and the points on either side of a gap are joined directly.
    /// </summary>
    private List<Vector3> GetWorldPoints(OSMWay way, OSMMapData mapData)
    {
        List<Vector3> points = new List<Vector3>();
        foreach (long id in way.NodeIds)
        {
            OSMNode node;
            if (mapData.Nodes.TryGetValue(id, out node))
            {
                points.Add(GeoToWorld(node.Latitude, node.Longitude));
            }
        }
        return points;
    }

    /// <summary>
    /// Equirectangular projection around centerLat/centerLon. Longitude meters shrink with the
    /// cosine of the center latitude: at 60° a degree of longitude is about 55,660 m. That same
    /// factor is used for every point, and both axes are then multiplied by MapScale.
    /// </summary>
    private Vector3 GeoToWorld(double lat, double lon)
    {
        // Convert OSM geographic coordinates to local game units (meters).
        const double meterPerLat = 111320.0;
        double meterPerLon = 111320.0 * System.Math.Cos(centerLat * System.Math.PI / 180.0);
        
        float x = (float)((lon - centerLon) * meterPerLon) * GameSettings.MapScale;
        float z = (float)((lat - centerLat) * meterPerLat) * GameSettings.MapScale;

        float y = 0f;
        // Height is added only when a grid is active and a base elevation is set; otherwise every
        // point sits at y = 0. The height is the sample minus the base, scaled by MapScale.
        if (_activeElevGrid != null && _worldBaseElevSet)
        {
            float elevation = _activeElevGrid.GetElevationAt(lat, lon);
            y = ElevationWorldAlignment.ApplyElevationDeltaToY((elevation - _worldBaseElev) * GameSettings.MapScale);
        }

        return new Vector3(x, y, z);
    }

    /// <summary>Subdivides line points so road mesh follows DEM (collider raycast per vertex).</summary>
    private List<Vector3> SubdivideRoadPointsToTerrain(List<Vector3> points, float maxSegmentLength = 4f)
    {
        // With no elevation, or fewer than two points, the same list instance is returned
        // untouched.
        if (_activeElevGrid == null || !_worldBaseElevSet || points.Count < 2)
        {
            return points;
        }

        int ground = 1 << MapGroundLayerIndex();
        // result and onTerrain run in parallel: onTerrain[i] records whether result[i] got its
        // height from a collider hit.
        var result = new List<Vector3>(points.Count * 4);
        var onTerrain = new List<bool>(points.Count * 4);

        bool hitStart;
        Vector3 startY = SampleTerrainSurfaceY(points[0], ground, out hitStart);
        result.Add(startY);
        onTerrain.Add(hitStart);
        
        for (int i = 0; i < points.Count - 1; i++)
        {
            var p0 = points[i];
            var p1 = points[i + 1];
            float segLen = Vector3.Distance(p0, p1);
            // Segments no longer than the limit add only their end point. Longer ones are cut into
            // ceil(length / limit) equal pieces. For example, a 10 m segment with a limit of 4
            // gives 3 steps, at t = 1/3, 2/3 and 1. The length is measured in 3D, so it includes
            // any y difference.
            if (segLen <= maxSegmentLength)
            {
                bool h;
                result.Add(SampleTerrainSurfaceY(p1, ground, out h));
                onTerrain.Add(h);
            }
            else
            {
                int steps = Mathf.CeilToInt(segLen / maxSegmentLength);
                for (int s = 1; s <= steps; s++)
                {
                    float t = (float)s / steps;
                    float x = Mathf.Lerp(p0.x, p1.x, t);
                    float z = Mathf.Lerp(p0.z, p1.z, t);
                    // Inserted points are rebuilt with y = 0, so their height comes only from
                    // sampling.
                    var wp = new Vector3(x, 0f, z);
                    bool h;
                    result.Add(SampleTerrainSurfaceY(wp, ground, out h));
                    onTerrain.Add(h);
                }
            }
        }

        // Points that missed the collider get a height interpolated by index between the nearest
        // hits before and after them, or copied from the only side that has a hit. If nothing hit,
        // the fallback height is kept. Hits are never rewritten, so filling in order is
        // consistent. For example, a miss at index 3 between a hit at 2 (y = 5) and a hit at 6 (y
        // = 9) gets frac 1/4 and y = 6.
        for (int i = 0; i < result.Count; i++)
        {
            if (!onTerrain[i])
            {
                int before = -1, after = -1;
                for (int b = i - 1; b >= 0; b--)
                {
                    if (onTerrain[b]) { before = b; break; }
                }
                for (int a = i + 1; a < result.Count; a++)
                {
                    if (onTerrain[a]) { after = a; break; }
                }

                if (before >= 0 && after >= 0)
                {
                    float frac = (float)(i - before) / (after - before);
                    float newY = Mathf.Lerp(result[before].y, result[after].y, frac);
                    result[i] = new Vector3(result[i].x, newY, result[i].z);
                }
                else if (before >= 0)
                {
                    result[i] = new Vector3(result[i].x, result[before].y, result[i].z);
                }
                else if (after >= 0)
                {
                    result[i] = new Vector3(result[i].x, result[after].y, result[i].z);
                }
            }
        }
        return result;
    }

    private Vector3 SampleTerrainSurfaceY(Vector3 point, int groundMask)
    {
        return SampleTerrainSurfaceY(point, groundMask, out _);
    }

    /// <summary>
    /// Tries the collider raycast first. If that fails, it samples the elevation grid at the point
    /// converted back to latitude and longitude. Without a grid, it returns the point unchanged.
    /// Only a collider hit counts as hitTerrain, so grid-based heights are later replaced by
    /// interpolation in SubdivideRoadPointsToTerrain whenever a neighboring point has a hit.
    /// </summary>
    private Vector3 SampleTerrainSurfaceY(Vector3 point, int groundMask, out bool hitTerrain)
    {
        float rayY;
        if (TrySampleTerrainYAtWorld(point, groundMask, out rayY))
        {
            hitTerrain = true;
            return new Vector3(point.x, rayY, point.z);
        }

        hitTerrain = false;
        if (_activeElevGrid != null && _worldBaseElevSet)
        {
            var (sLat, sLon) = WorldToGeo(point);
            float elevation = _activeElevGrid.GetElevationAt(sLat, sLon);
            float yFallback = ElevationWorldAlignment.ApplyElevationDeltaToY((elevation - _worldBaseElev) * GameSettings.MapScale);
            return new Vector3(point.x, yFallback, point.z);
        }
        return point;
    }

    public bool TryGetWorldBaseElevation(out float baseMetersASL)
    {
        // The out value is filled even when no base is set, so callers must check the return
        // value.
        baseMetersASL = _worldBaseElev;
        return _worldBaseElevSet;
    }

    /// <summary>Clears the DEM base elevation and the active elevation grid.</summary>
    public void ResetWorldBase()
    {
        // Resetting the warning counter lets the flat-relief log appear again, up to three times,
        // for the next area.
        _worldBaseElevSet = false;
        _worldBaseElev = 0f;
        _activeElevGrid = null;
        _flatTerrainReliefWarns = 0;
    }

    /// <summary>Sets the tile anchor elevation (m ASL) when terrain elevation is enabled.</summary>
    public void SetWorldBaseElevationFromDem(float metersASL)
    {
        // While elevation is disabled the base stays unset, so GeoToWorld keeps y = 0 and road
        // subdivision is skipped.
        if (!GameSettings.UseTerrainElevation)
        {
            return;
        }

        _worldBaseElev = metersASL;
        _worldBaseElevSet = true;
    }

    public void SetElevationFetcher(TerrainElevationFetcher fetcher)
    {
        activeElevationFetcher = fetcher;
    }

    public void SetSatelliteLoader(SatelliteTileLoader loader)
    {
        activeSatelliteLoader = loader;
    }

    public void SetFacadeProjector(MapillaryFacadeProjector projector)
    {
        facadeProjector = projector;
    }

    /// <summary>
    /// Creates a DEM-aware terrain grid mesh centered on the map origin in world XZ coordinates.
    /// </summary>
    private Mesh BuildTerrainMesh(TerrainElevationFetcher.ElevationGrid elevGrid, Vector3 centerWorld, float widthM, float depthM)
    {
        // 31 cells per side gives 32 × 32 = 1024 vertices and 31 × 31 × 2 = 1922 triangles.
        int gridRes = 31;
        int allocVerts = (gridRes + 1) * (gridRes + 1);

        Vector3[] verts = new Vector3[allocVerts];
        Vector2[] uvs = new Vector2[allocVerts];
        // Without a base elevation the heights are measured from 0 m, that is, absolute elevations
        // times MapScale.
        float baselineElevation = _worldBaseElevSet ? _worldBaseElev : 0f;
        float minSampledElev = float.MaxValue;
        float maxSampledElev = float.MinValue;

        for (int row = 0; row <= gridRes; row++)
        {
            for (int col = 0; col <= gridRes; col++)
            {
                float u = col / (float)gridRes;
                float v = row / (float)gridRes;
                
                // The grid spans widthM by depthM around the XZ origin. Each vertex samples the
                // elevation grid at the same fractions u and v of its south–north and west–east
                // extent.
                float worldX = (u - 0.5f) * widthM;
                float worldZ = (v - 0.5f) * depthM;
                float yPos = 0f;

                if (elevGrid != null && GameSettings.UseTerrainElevation)
                {
                    double sampleLat = elevGrid.SouthLat + (elevGrid.NorthLat - elevGrid.SouthLat) * v;
                    double sampleLon = elevGrid.WestLon + (elevGrid.EastLon - elevGrid.WestLon) * u;
                    
                    float rawElev = elevGrid.GetElevationAt(sampleLat, sampleLon);
                    if (rawElev < minSampledElev)
                    {
                        minSampledElev = rawElev;
                    }

                    if (rawElev > maxSampledElev)
                    {
                        maxSampledElev = rawElev;
                    }
                    
                    yPos = ElevationWorldAlignment.ApplyElevationDeltaToY(
                        (rawElev - baselineElevation) * GameSettings.MapScale);
                }

                verts[row * (gridRes + 1) + col] = new Vector3(worldX, yPos, worldZ);
                uvs[row * (gridRes + 1) + col] = new Vector2(u, v);
            }
        }

        // The check max >= min is true only if at least one sample was taken. The counter rises
        // even when verbose logging is off, so at most three flat tiles are considered before a
        // reset.
        if (elevGrid != null && GameSettings.UseTerrainElevation && maxSampledElev >= minSampledElev)
        {
            float reliefMeters = maxSampledElev - minSampledElev;
            if (reliefMeters < 0.05f && _flatTerrainReliefWarns < 3)
            {
                _flatTerrainReliefWarns++;
                if (GameSettings.VerboseRuntimeLogs)
                {
                    Debug.Log($"[MapRenderer] Tile mesh relief {reliefMeters:F2} m (very flat sample span — expected on dead-flat tiles).");
                }
            }
        }

        int[] tris = new int[gridRes * gridRes * 6];
        int triIdx = 0;
        for (int row = 0; row < gridRes; row++)
        {
            for (int col = 0; col < gridRes; col++)
            {
                // Vertices are stored row by row with a stride of gridRes + 1. For example, at row
                // 0 and col 0 the corners are bl 0, br 1, tl 32 and tr 33.
                int bl = row * (gridRes + 1) + col;
                int br = bl + 1;
                int tl = bl + (gridRes + 1);
                int tr = tl + 1;

                // Both triangles run clockwise when seen from above, which Unity treats as the
                // front face, so the surface faces up.
                tris[triIdx++] = bl;
                tris[triIdx++] = tl;
                tris[triIdx++] = tr;

                tris[triIdx++] = bl;
                tris[triIdx++] = tr;
                tris[triIdx++] = br;
            }
        }

        Mesh mesh = new Mesh
        {
            vertices = verts,
            uv = uvs,
            triangles = tris
        };
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Unlike GeoToWorld, this takes an explicit baseline and returns the scaled difference
    /// directly. It returns 0 when there is no grid or elevation is disabled.
    /// </summary>
    private float GetElevationY(
        TerrainElevationFetcher.ElevationGrid elevGrid,
        double lat,
        double lon,
        float baseline)
    {
        if (elevGrid == null || !GameSettings.UseTerrainElevation)
        {
            return 0f;
        }

        return (elevGrid.GetElevationAt(lat, lon) - baseline) * GameSettings.MapScale;
    }

    /// <summary>
    /// Fixed widths per road class. Classes not listed, including bridleway and corridor, use the
    /// roadWidth field.
    /// </summary>
    private float GetRoadWidth(string highway)
    {
        switch (highway)
        {
            case "motorway":
            case "trunk":
                return 14f;
            case "motorway_link":
            case "trunk_link":
                return 8f;
            case "primary":
                return 10f;
            case "primary_link":
                return 7f;
            case "secondary":
                return 8f;
            case "secondary_link":
                return 6f;
            case "tertiary":
                return 7f;
            case "tertiary_link":
                return 5.5f;
            case "residential":
            case "living_street":
                return 6f;
            case "unclassified":
                return 5.5f;
            case "service":
                return 4f;
            case "track":
                return 3f;
            case "footway":
            case "path":
            case "cycleway":
            case "pedestrian":
            case "steps":
                return 2f;
            default:
                return roadWidth;
        }
    }

    private bool IsMajorRoad(string highway)
    {
        return highway == "motorway" || highway == "trunk" || highway == "primary" ||
               highway == "secondary" || highway == "tertiary" ||
               highway == "motorway_link" || highway == "trunk_link" ||
               highway == "primary_link" || highway == "secondary_link" || highway == "tertiary_link";
    }

    /// <summary>
    /// track counts as a footpath here, even though GetLaneCount would give it one lane.
    /// </summary>
    private bool IsFootpath(string highway)
    {
        return highway == "footway" || highway == "path" || highway == "cycleway" ||
               highway == "pedestrian" || highway == "steps" || highway == "track" ||
               highway == "bridleway" || highway == "corridor";
    }

    /// <summary>Treat residential and other open-highway class as driveable for the in-game car.</summary>
    private static bool IsCarRoad(string highway)
    {
        // Unlike IsMajorRoad, this also accepts minor and untyped classes such as service and
        // road, but rejects track and all path types.
        switch (highway)
        {
            case "motorway":
            case "motorway_link":
            case "trunk":
            case "trunk_link":
            case "primary":
            case "primary_link":
            case "secondary":
            case "secondary_link":
            case "tertiary":
            case "tertiary_link":
            case "unclassified":
            case "residential":
            case "living_street":
            case "service":
            case "road":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A Lanes tag that parses as an integer wins and is clamped to 1–8: "0" becomes 1 and "12"
    /// becomes 8. Anything that doesn't parse, such as "2;3", falls through to the class defaults.
    /// Every path returns at least 1.
    /// </summary>
    private int GetLaneCount(OSMWay road)
    {
        if (!string.IsNullOrEmpty(road.Lanes))
        {
            int lanes;
            if (int.TryParse(road.Lanes, NumberStyles.Integer, CultureInfo.InvariantCulture, out lanes))
            {
                return Mathf.Clamp(lanes, 1, 8);
            }
        }

        bool oneway = IsOneway(road);
        switch (road.Highway)
        {
            case "motorway":
            case "trunk":
                // Untagged motorways and trunks count the lanes of both directions when two-way,
                // and one direction when oneway.
                return oneway ? 2 : 4;
            case "motorway_link":
            case "trunk_link":
                return oneway ? 1 : 2;
            case "primary":
                return oneway ? 2 : 2;
            case "primary_link":
                return oneway ? 1 : 2;
            case "secondary":
            case "tertiary":
                return 2;
            case "secondary_link":
            case "tertiary_link":
                return oneway ? 1 : 2;
            case "residential":
            case "living_street":
            case "unclassified":
                return 2;
            case "service":
                return 1;
            case "track":
                return 1;
            default:
                return 1;
        }
    }

    private bool IsOneway(OSMWay road)
    {
        // An explicit tag always wins, so "no" or "-1" makes even a motorway two-way. Without a
        // tag, only motorway and motorway_link count as oneway.
        if (!string.IsNullOrEmpty(road.Oneway))
        {
            return road.Oneway == "yes" || road.Oneway == "1" || road.Oneway == "true";
        }

        return road.Highway == "motorway" || road.Highway == "motorway_link";
    }

    /// <summary>
    /// GetLaneCount never returns less than 1, so every road that isn't a footpath is lanes × 3.5
    /// wide. For example, an untagged two-way motorway is 4 × 3.5 = 14 and a service road is 3.5.
    /// Only footpath classes reach GetRoadWidth.
    /// </summary>
    private float GetLaneAwareRoadWidth(OSMWay road)
    {
        int lanes = GetLaneCount(road);
        if (lanes > 0 && !IsFootpath(road.Highway))
        {
            return lanes * 3.5f;
        }

        return GetRoadWidth(road.Highway);
    }

    private bool IsBridge(OSMWay road)
    {
        // Any non-empty value other than "no" or "false" counts, for example "yes" or "viaduct".
        return !string.IsNullOrEmpty(road.Bridge) && road.Bridge != "no" && road.Bridge != "false";
    }

    private bool IsTunnel(OSMWay road)
    {
        return !string.IsNullOrEmpty(road.Tunnel) && road.Tunnel != "no" && road.Tunnel != "false";
    }

    /// <summary>
    /// A missing or non-integer layer counts as 0. Others are clamped to -5..5.
    /// </summary>
    private int GetLayerValue(OSMWay road)
    {
        if (string.IsNullOrEmpty(road.Layer))
        {
            return 0;
        }

        int layer;
        if (!int.TryParse(road.Layer, NumberStyles.Integer, CultureInfo.InvariantCulture, out layer))
        {
            return 0;
        }

        return Mathf.Clamp(layer, -5, 5);
    }

    /// <summary>
    /// Only bridges and tunnels use their layer, so other roads get 0 whatever their layer tag
    /// says.
    /// </summary>
    private float GetRoadVerticalOffset(OSMWay road)
    {
        float offset = 0f;
        if (IsBridge(road) || IsTunnel(road))
        {
            offset = GetLayerValue(road) * roadLayerStep;
        }

        // A bridge whose layer offset is below bridgeLift gets the lift added on top, so even a
        // layer-0 bridge rises by bridgeLift. For example, with a step of 5 and a lift of 3, layer
        // 1 stays at 5. A way tagged as both bridge and tunnel gets both adjustments.
        if (IsBridge(road) && offset < bridgeLift)
        {
            offset += bridgeLift;
        }

        if (IsTunnel(road) && offset > -tunnelDrop)
        {
            offset -= tunnelDrop;
        }

        return offset;
    }
}
