/*
 * Turns building footprints into "pin heatmap" geometry: grids of scaled cube columns clipped to
 * the footprint, with heights that trace a roof profile, plus an optional roof surface sampled on
 * a finer grid. CreatePinBuildingPrototype picks a colour, builds the column body with
 * BuildPinBuildingMesh, adds a roof child from BuildPinRoofMesh when usePinRoofPrototype is set,
 * and attaches an extruded collider. The pin builders share one sequence: drop a repeated closing
 * vertex, measure bounds, size the grid with ComputePinGrid, orient the profile with
 * ResolveRoofAxis and FootprintHalfExtents, choose a roof kind with InferPinRoofKind, then sample
 * EvaluatePinRoofProfile at every grid point that passes a point-in-polygon test. BuildPinMassMesh
 * is a second column builder that returns a mesh even when no grid point lands inside.
 * BuildLowPolyBuildingMesh builds a plain prism with separate wall and roof submeshes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Renders map using meshes.
/// </summary>
public partial class MapRenderer : MonoBehaviour
{
    /// <summary>
    /// Renders one footprint as a pin heatmap (optionally with a pin-addon roof).
    /// Skips the footprint when the geometry is unsuitable; the solid extruded mesh is used as collider.
    /// </summary>
    void CreatePinBuildingPrototype(OSMWay building, List<Vector3> footprint, float baseHeight, float height, float roofExtraHeight, Transform parent)
    {
        string kind = GetBuildingKind(building);
        // Mathf.Lerp clamps its t to 0..1, so the shift stays within ±0.08 for any variant value,
        // and the same shift is added to every RGB channel.
        float colorNoise = Mathf.Lerp(-0.08f, 0.08f, BuildingVariant(building, 23));

        Color baseColor;
        switch (kind)
        {
            case "apartments":
            case "residential":
                baseColor = new Color(0.84f + colorNoise, 0.76f + colorNoise, 0.62f + colorNoise);
                break;
            case "commercial":
            case "office":
                baseColor = new Color(0.60f + colorNoise, 0.66f + colorNoise, 0.74f + colorNoise);
                break;
            case "industrial":
            case "warehouse":
                baseColor = new Color(0.55f + colorNoise, 0.52f + colorNoise, 0.5f + colorNoise);
                break;
            case "retail":
            case "supermarket":
                baseColor = new Color(0.82f + colorNoise, 0.77f + colorNoise, 0.62f + colorNoise);
                break;
            case "church":
            case "cathedral":
                baseColor = new Color(0.9f + colorNoise, 0.87f + colorNoise, 0.8f + colorNoise);
                break;
            case "school":
            case "university":
                baseColor = new Color(0.74f + colorNoise, 0.6f + colorNoise, 0.46f + colorNoise);
                break;
            case "garage":
            case "garages":
            case "shed":
                baseColor = new Color(0.5f + colorNoise, 0.48f + colorNoise, 0.46f + colorNoise);
                break;
            case "house":
            case "detached":
            case "semidetached_house":
                baseColor = new Color(0.86f + colorNoise, 0.79f + colorNoise, 0.68f + colorNoise);
                break;
            case "terrace":
                baseColor = new Color(0.74f + colorNoise, 0.58f + colorNoise, 0.48f + colorNoise);
                break;
            default:
                baseColor = new Color(0.66f + colorNoise, 0.62f + colorNoise, 0.56f + colorNoise);
                break;
        }

        Color col = baseColor;
        // A parsable colour tag on the building replaces the palette colour entirely, including
        // the noise shift; an unparsable tag leaves the palette colour in place.
        if (!string.IsNullOrEmpty(building.BuildingColour) && ColorUtility.TryParseHtmlString(building.BuildingColour, out Color tc))
            col = tc;

        // The roof colour is derived after the tag override, so it takes the final body colour as
        // its input.
        Color roofColor = GetRoofColor(building, col);

        Mesh pinMesh = BuildPinBuildingMesh(building, footprint, baseHeight, height, roofExtraHeight);
        // When the clipped grid produces nothing, no GameObject is created, so a skipped building
        // leaves nothing in the scene and has no collider either.
        if (pinMesh == null || pinMesh.vertexCount < 3)
            return;

        GameObject go = new GameObject($"PinBuilding_{building.Id}");
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = pinMesh;
        var mr = go.AddComponent<MeshRenderer>();
        var bMat = CloneMat(matBuilding, col);
        // The guard avoids setting a float the cloned material's shader does not declare.
        if (bMat.HasProperty("_Smoothness"))
            bMat.SetFloat("_Smoothness", 0f);
        mr.sharedMaterial = bMat;

        if (usePinRoofPrototype)
        {
            // The roof gets its own material clone in the roof colour, and it is parented to the
            // body object, so it moves and is destroyed together with the body.
            CreatePinRoofPrototype(building, footprint, baseHeight, height, roofExtraHeight, CloneMat(matBuilding, roofColor), go.transform);
        }

        // The collider is built from the raw footprint and does not depend on the pin grid, so
        // columns that are skipped or jittered do not change what physics hits.
        Mesh collisionMesh = BuildExtrudedPolygonMesh(footprint, height, baseHeight);
        go.AddComponent<MeshCollider>().sharedMesh = collisionMesh;
    }

    /// <summary>
    /// Builds the pin-heatmap body mesh: a grid of cube columns clipped to the footprint.
    /// The inferred roof shape shapes the column height profile (pin prototype roof).
    /// </summary>
    Mesh BuildPinBuildingMesh(OSMWay building, List<Vector3> footprint, float baseHeight, float height, float roofExtraHeight)
    {
        int n = footprint.Count;
        // A closing vertex that repeats the first one within 10 cm is excluded by shrinking n;
        // every later loop and the polygon test use n, not footprint.Count.
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f)
            n--;
        if (n < 3)
            return null;

        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minZ = float.MaxValue;
        float maxZ = float.MinValue;
        float minY = float.MaxValue;
        Vector3 centroid = Vector3.zero;
        for (int j = 0; j < n; j++)
        {
            Vector3 p = footprint[j];
            centroid += p;
            if (p.x < minX) minX = p.x;
            if (p.x > maxX) maxX = p.x;
            if (p.z < minZ) minZ = p.z;
            if (p.z > maxZ) maxZ = p.z;
            if (p.y < minY) minY = p.y;
        }

        centroid /= n;

        // Bounds narrower than 1 m are widened to 1 m, so a sliver footprint still yields a usable
        // step and pin count.
        float width = Mathf.Max(1f, maxX - minX);
        float depth = Mathf.Max(1f, maxZ - minZ);
        float baseY = minY + baseHeight;

        // Each side gets between 6 and 34 pins, and the total is then reduced toward
        // pinMaxCountPerBuilding.
        ComputePinGrid(width, depth, pinTargetSpacingMeters, 6, 6, 34, 34, pinMaxCountPerBuilding, out int pinsX, out int pinsZ);

        float stepX = width / Mathf.Max(1, pinsX);
        float stepZ = depth / Mathf.Max(1, pinsZ);
        // The fill ratio is clamped to 0.5–0.98 of the step, leaving gaps between columns. For
        // example, width 20 with pinsX 20 gives step 1, and a fill of 0.8 gives cells 0.8 wide;
        // cells never shrink below 0.14.
        float cellWidth = Mathf.Max(0.14f, stepX * Mathf.Clamp(pinFillRatio, 0.5f, 0.98f));
        float cellDepth = Mathf.Max(0.14f, stepZ * Mathf.Clamp(pinFillRatio, 0.5f, 0.98f));
        // Column centres are inset by half a cell so each column's outer face stays inside the
        // bounding box.
        float startX = minX + cellWidth * 0.5f;
        float endX = maxX - cellWidth * 0.5f;
        float startZ = minZ + cellDepth * 0.5f;
        float endZ = maxZ - cellDepth * 0.5f;
        // If a cell is wider than the box, the start/end range collapses onto the box's midline,
        // so every column in that direction shares one centre.
        if (endX < startX) { startX = endX = (minX + maxX) * 0.5f; }
        if (endZ < startZ) { startZ = endZ = (minZ + maxZ) * 0.5f; }

        PinRoofKind kind = InferPinRoofKind(building, width, depth, height, roofExtraHeight);
        // A 20 m building gives an apex rise of 1.2; the rise is clamped to 0.35–2.2.
        float apexRise = Mathf.Clamp(height * 0.06f, 0.35f, 2.2f);
        // Flat roofs use only the tagged extra height, while sloped kinds get at least the apex
        // rise so the profile stays visible.
        float amplitude = kind == PinRoofKind.Flat
            ? Mathf.Max(0f, roofExtraHeight)
            : Mathf.Max(roofExtraHeight, apexRise);
        // Part of the roof extra height is taken off the walls. For height 10 and roofExtra 1,
        // max(0.12, 0.42) = 0.42, so the walls are 9.58; they never drop below 0.55.
        float wallHeight = Mathf.Max(0.55f, height - Mathf.Max(0.12f, roofExtraHeight * 0.42f));

        Vector3 axisU = ResolveRoofAxis(building, footprint, n);
        // axisV is axisU rotated 90° in the XZ plane, so the two axes form an orthonormal frame
        // for the profile.
        Vector3 axisV = new Vector3(-axisU.z, 0f, axisU.x);
        FootprintHalfExtents(footprint, n, centroid, axisU, axisV, out float halfU, out float halfV);

        List<CombineInstance> combine = new List<CombineInstance>(pinsX * pinsZ);
        int seed = (int)(building.Id % int.MaxValue);

        EnsurePrimitiveMeshes();
        Mesh prototypeMesh = _cubeMesh;

        for (int z = 0; z < pinsZ; z++)
        {
            // A single row sits at t = 0.5, the middle of the inset range; otherwise rows are
            // spread evenly from start to end.
            float tz = pinsZ <= 1 ? 0.5f : (z / Mathf.Max(1f, pinsZ - 1f));
            float cz = Mathf.Lerp(startZ, endZ, tz);

            for (int x = 0; x < pinsX; x++)
            {
                float tx = pinsX <= 1 ? 0.5f : (x / Mathf.Max(1f, pinsX - 1f));
                float cx = Mathf.Lerp(startX, endX, tx);

                // Only the column centre is tested, so a column near a concave edge can overhang
                // the footprint by up to half a cell.
                if (!PointInPolygonXZ(footprint, n, cx, cz))
                    continue;

                Vector3 local = new Vector3(cx, 0f, cz) - new Vector3(centroid.x, 0f, centroid.z);
                // Projecting onto the roof axis and dividing by the half extent maps the footprint
                // onto 0..1, with the centroid at 0.5; the clamp absorbs points that project past
                // the extreme vertices.
                float u = Mathf.Clamp01((Vector3.Dot(local, axisU) / halfU + 1f) * 0.5f);
                float v = Mathf.Clamp01((Vector3.Dot(local, axisV) / halfV + 1f) * 0.5f);

                float profile = EvaluatePinRoofProfile(kind, u, v);
                // The hash value is centred by subtracting 0.5 and scaled by 0.12 to give a small
                // per-column height jitter.
                float noise = (Hash(x, z, seed) - 0.5f) * 0.12f;
                // The wall part scales from 72% at the eave to 98% at the peak, and the roof
                // amplitude is added on top. With wallHeight 9.58 and amplitude 1.2 this is about
                // 6.90 at the eave and 9.39 + 1.2 = 10.59 at the peak, before noise.
                float columnTopY = baseY + Mathf.Max(0.55f, wallHeight * Mathf.Lerp(0.72f, 0.98f, profile)) + amplitude * profile + noise;
                // The top is floored 5 cm above the base so the Y scale of the cube stays positive
                // even with negative noise.
                if (columnTopY <= baseY + 0.05f)
                    columnTopY = baseY + 0.05f;

                // The column is centred halfway between baseY and its top and scaled to cell
                // width, column height and cell depth.
                Vector3 center = new Vector3(cx, (baseY + columnTopY) * 0.5f, cz);
                Matrix4x4 transform = Matrix4x4.TRS(
                    center,
                    Quaternion.identity,
                    new Vector3(cellWidth, columnTopY - baseY, cellDepth));

                combine.Add(new CombineInstance
                {
                    mesh = prototypeMesh,
                    transform = transform
                });
            }
        }

        // A null result tells CreatePinBuildingPrototype to skip the building.
        if (combine.Count == 0 || prototypeMesh == null)
            return null;

        Mesh mesh = new Mesh
        {
            name = $"PinBuildingMesh_{building.Id}",
            indexFormat = IndexFormat.UInt32
        };
        // mergeSubMeshes collapses all cubes into one submesh for the single material, and
        // useMatrices bakes each column's transform into its vertices.
        mesh.CombineMeshes(combine.ToArray(), mergeSubMeshes: true, useMatrices: true);
        mesh.RecalculateBounds();
        return mesh;
    }

    Mesh BuildLowPolyBuildingMesh(List<Vector3> footprint, float height, float baseHeight, bool includeRoof = true)
    {
        Mesh mesh = new Mesh();

        // Remove duplicate closing vertex if present.
        int n = footprint.Count;
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f)
            n--;

        // The prism base is the lowest footprint vertex plus baseHeight, so sloped terrain under
        // the footprint does not tilt the building.
        float baseY = float.MaxValue;
        for (int i = 0; i < n; i++)
            baseY = Mathf.Min(baseY, footprint[i].y);

        baseY += baseHeight;
        float topY = baseY + height;

        List<Vector3> verts = new List<Vector3>();
        List<int> wallTris = new List<int>();
        List<int> roofTris = new List<int>();

        // Wall vertices: bottom and top ring.
        for (int i = 0; i < n; i++)
        {
            // Vertices are interleaved: index 2i is the bottom of corner i and 2i+1 is its top,
            // which the quad indices below rely on.
            verts.Add(new Vector3(footprint[i].x, baseY, footprint[i].z));
            verts.Add(new Vector3(footprint[i].x, topY, footprint[i].z));
        }

        // Wall quads, wound to face outward whichever way the footprint runs.
        float area = 0f;
        for (int i = 0; i < n; i++)
            area += footprint[(i + 1) % n].x * footprint[i].z - footprint[i].x * footprint[(i + 1) % n].z;
        for (int i = 0; i < n; i++)
        {
            // When the sum is positive, cur and next are swapped so each quad is walked in
            // reverse, giving the same outward winding for either input order.
            int next = area > 0f ? i : (i + 1) % n;
            int cur = area > 0f ? (i + 1) % n : i;

            int bi = cur * 2;
            int ti = cur * 2 + 1;
            int bn = next * 2;
            int tn = next * 2 + 1;

            // Outward-facing triangles
            wallTris.Add(bi);
            wallTris.Add(ti);
            wallTris.Add(bn);

            wallTris.Add(bn);
            wallTris.Add(ti);
            wallTris.Add(tn);
        }

        if (includeRoof)
        {
            // The roof gets its own ring of top vertices instead of reusing the wall tops, so
            // RecalculateNormals does not average roof and wall normals and the eave edge stays
            // sharp.
            int roofStart = verts.Count;
            for (int i = 0; i < n; i++)
                verts.Add(new Vector3(footprint[i].x, topY, footprint[i].z));

            // The triangulation indices refer to footprint positions 0..n-1 and are shifted by
            // roofStart to point into the roof ring.
            var triIndices = TriangulatePolygonXZ(footprint, n);
            foreach (int idx in triIndices)
            {
                roofTris.Add(roofStart + idx);
            }
        }

        // Walls go in submesh 0 and the roof in submesh 1, so the renderer can give each its own
        // material slot.
        mesh.subMeshCount = includeRoof ? 2 : 1;
        mesh.vertices = verts.ToArray();
        mesh.SetTriangles(wallTris, 0);
        if (includeRoof)
            mesh.SetTriangles(roofTris, 1);

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds the pin-heatmap mass: a grid of cube columns clipped to the footprint.
    /// A count cap keeps the mesh small.
    /// </summary>
    Mesh BuildPinMassMesh(OSMWay building, List<Vector3> footprint, float baseHeight, float height, float roofExtraHeight)
    {
        EnsurePrimitiveMeshes();

        int n = footprint.Count;
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f)
            n--;
        // Unlike the other pin builders, fewer than three distinct points fall back to a plain
        // extrusion instead of returning null.
        if (n < 3)
            return BuildExtrudedPolygonMesh(footprint, height, baseHeight);

        Bounds bounds = GetFootprintBounds(footprint);

        float minY = float.MaxValue;
        Vector3 center = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            minY = Mathf.Min(minY, footprint[i].y);
            center += footprint[i];
        }
        center /= n;

        float baseY = minY + baseHeight;
        // The column height is at least 0.85, and 14 cm less than the requested height otherwise;
        // for height 10 that is 9.86.
        float topY = baseY + Mathf.Max(0.85f, height - 0.14f);
        float pinHeight = Mathf.Max(0.5f, topY - baseY);

        // This builder uses a coarser grid of 5–24 pins per side and a cap of at least 120.
        ComputePinGrid(
            Mathf.Max(1f, bounds.size.x),
            Mathf.Max(1f, bounds.size.z),
            pinTargetSpacingMeters,
            5, 5, 24, 24,
            Mathf.Max(120, pinMaxCountPerBuilding),
            out int pinsX,
            out int pinsZ);

        // The step never drops below 0.45 m, even on tiny footprints.
        float stepX = Mathf.Max(0.45f, bounds.size.x / Mathf.Max(1, pinsX));
        float stepZ = Mathf.Max(0.45f, bounds.size.z / Mathf.Max(1, pinsZ));
        float fill = Mathf.Clamp(pinFillRatio, 0.5f, 0.98f);
        float pinWidth = stepX * fill;
        float pinDepth = stepZ * fill;

        Vector3 axisU = ResolveRoofAxis(building, footprint, n);
        Vector3 axisV = new Vector3(-axisU.z, 0f, axisU.x);
        FootprintHalfExtents(footprint, n, center, axisU, axisV, out float halfU, out float halfV);

        PinRoofKind kind = InferPinRoofKind(building, bounds.size.x, bounds.size.z, height, roofExtraHeight);
        // Sloped roofs add at least 7% of the height, clamped to 0.25–3.4. For height 10 and
        // roofExtra 0.5, max(0.5, 0.7) gives 0.7.
        float addThickness = kind == PinRoofKind.Flat
            ? Mathf.Max(0f, roofExtraHeight)
            : Mathf.Clamp(Mathf.Max(roofExtraHeight, height * 0.07f), 0.25f, 3.4f);
        // The jitter amplitude scales with building height (3%), with a 5 cm minimum.
        float noiseY = Mathf.Max(0.05f, height * 0.03f);

        // Masking with 0x7fffffff clears the sign bit, so the seed is never negative.
        int seed = (int)(building.Id & 0x7fffffff);
        List<CombineInstance> combines = new List<CombineInstance>(pinsX * pinsZ);

        for (int z = 0; z < pinsZ; z++)
        {
            float tz = pinsZ > 1 ? (float)z / (pinsZ - 1) : 0.5f;
            float cz = Mathf.Lerp(bounds.min.z + pinDepth * 0.5f, bounds.max.z - pinDepth * 0.5f, tz);

            for (int x = 0; x < pinsX; x++)
            {
                float tx = pinsX > 1 ? (float)x / (pinsX - 1) : 0.5f;
                float cx = Mathf.Lerp(bounds.min.x + pinWidth * 0.5f, bounds.max.x - pinWidth * 0.5f, tx);

                // Unlike the other builders, this test goes through PointInsidePolygonXZ with the
                // full footprint list rather than the trimmed count.
                if (!PointInsidePolygonXZ(new Vector3(cx, baseY, cz), footprint))
                    continue;

                Vector3 local = new Vector3(cx - center.x, 0f, cz - center.z);
                float u = Mathf.Clamp01((Vector3.Dot(local, axisU) / halfU + 1f) * 0.5f);
                float v = Mathf.Clamp01((Vector3.Dot(local, axisV) / halfV + 1f) * 0.5f);

                float profile = EvaluatePinRoofProfile(kind, u, v);
                float noise = (Hash(x, z, seed) - 0.5f) * noiseY;
                // Flat roofs use a uniform 94% height; other kinds scale from 78% at the eave to
                // 98% at the peak.
                float tipScale = kind == PinRoofKind.Flat ? 0.94f : Mathf.Lerp(0.78f, 0.98f, profile);
                // With pinHeight 9.86, profile 1 and addThickness 0.7: 9.86 × 0.98 + 0.7 × 0.52 ≈
                // 10.03 before noise; the clamp then keeps the result between 0.55 and pinHeight +
                // addThickness.
                float thisHeight = pinHeight * tipScale + addThickness * Mathf.Lerp(0.08f, 0.52f, profile) + noise;
                thisHeight = Mathf.Clamp(thisHeight, 0.55f, pinHeight + addThickness);

                Vector3 pos = new Vector3(cx, baseY + thisHeight * 0.5f, cz);
                Vector3 scale = new Vector3(pinWidth, thisHeight, pinDepth);

                combines.Add(new CombineInstance
                {
                    mesh = _cubeMesh,
                    transform = Matrix4x4.TRS(pos, Quaternion.identity, scale)
                });
            }
        }

        // If no grid point fell inside, for example on a thin diagonal footprint, one central
        // block a third of the bounds wide (at least 0.9) is added, so the returned mesh is never
        // empty.
        if (combines.Count == 0)
        {
            float fallbackWidth = Mathf.Max(0.9f, bounds.size.x * 0.34f);
            float fallbackDepth = Mathf.Max(0.9f, bounds.size.z * 0.34f);
            combines.Add(new CombineInstance
            {
                mesh = _cubeMesh,
                transform = Matrix4x4.TRS(
                    new Vector3(center.x, baseY + pinHeight * 0.5f, center.z),
                    Quaternion.identity,
                    new Vector3(fallbackWidth, pinHeight, fallbackDepth))
            });
        }

        Mesh mesh = new Mesh();
        if (combines.Count > 1200)
            mesh.indexFormat = IndexFormat.UInt32;
        mesh.CombineMeshes(combines.ToArray(), mergeSubMeshes: true, useMatrices: true);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds the roof-addon pin mesh: a grid of small roof slabs clipped to the
    /// footprint, shaped by the inferred roof kind (gabled/hipped/skillion/dome).
    /// </summary>
    void CreatePinRoofPrototype(OSMWay building, List<Vector3> footprint, float baseHeight, float height, float roofExtraHeight, Material roofMat, Transform parent)
    {
        // A null or near-empty roof mesh means no roof object is created, and the body keeps its
        // flat column tops.
        Mesh roofMesh = BuildPinRoofMesh(building, footprint, baseHeight, height, roofExtraHeight);
        if (roofMesh == null || roofMesh.vertexCount < 3)
            return;

        GameObject roof = new GameObject($"PinRoof_{building.Id}");
        // worldPositionStays false keeps the roof's local transform at identity, so its vertices,
        // built in the same footprint space as the body, line up with the body.
        roof.transform.SetParent(parent, false);
        roof.AddComponent<MeshFilter>().sharedMesh = roofMesh;
        roof.AddComponent<MeshRenderer>().sharedMaterial = roofMat;
    }

    /// <summary>
    /// Grid-sampled roof addon surface: heights follow the inferred roof kind,
    /// neighbouring pins differ by a small random offset, and each height
    /// is snapped to a fixed step (sharp/stepped seams).
    /// </summary>
    Mesh BuildPinRoofMesh(OSMWay building, List<Vector3> footprint, float baseHeight, float height, float roofExtraHeight)
    {
        int n = footprint.Count;
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f)
            n--;
        if (n < 3)
            return null;

        float minX = float.MaxValue;
        float minZ = float.MaxValue;
        float maxX = float.MinValue;
        float maxZ = float.MinValue;
        float minY = float.MaxValue;
        Vector3 centroid = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            Vector3 p = footprint[i];
            centroid += p;
            if (p.y < minY) minY = p.y;
            if (p.x < minX) minX = p.x;
            if (p.x > maxX) maxX = p.x;
            if (p.z < minZ) minZ = p.z;
            if (p.z > maxZ) maxZ = p.z;
        }

        centroid /= n;

        float width = Mathf.Max(1f, maxX - minX);
        float depth = Mathf.Max(1f, maxZ - minZ);
        // The roof surface starts 2 cm above the nominal building top (base + height), not at the
        // jittered column tops.
        float baseY = minY + baseHeight + height + 0.02f;

        // The roof uses its own, finer grid: 10–44 cells per side, capped by
        // roofPinMaxCountPerBuilding.
        ComputePinGrid(width, depth, roofPinTargetSpacingMeters, 10, 10, 44, 44, roofPinMaxCountPerBuilding, out int pinsX, out int pinsZ);

        Vector3 axisU = ResolveRoofAxis(building, footprint, n);
        Vector3 axisV = new Vector3(-axisU.z, 0f, axisU.x);
        FootprintHalfExtents(footprint, n, centroid, axisU, axisV, out float halfU, out float halfV);

        PinRoofKind kind = InferPinRoofKind(building, width, depth, height, roofExtraHeight);
        float apexRise = Mathf.Clamp(height * 0.055f, 0.3f, 2.1f);
        // Flat roofs get zero amplitude, so their surface is a level sheet apart from noise;
        // sloped kinds rise 0.25–4.4.
        float amplitude = kind == PinRoofKind.Flat ? 0f : Mathf.Clamp(Mathf.Max(roofExtraHeight, apexRise), 0.25f, 4.4f);
        // Heights are snapped to multiples of 7 cm: 10.23 / 0.07 ≈ 146.1 rounds to 146, giving
        // 10.22, which turns smooth slopes into visible terraces.
        float step = 0.07f;

        // The roof samples the (pinsX+1)×(pinsZ+1) cell corners across the full bounding box, with
        // no half-cell inset, unlike the column builders.
        int gridWidth = pinsX + 1;
        int gridDepth = pinsZ + 1;
        List<Vector3> vertices = new List<Vector3>(gridWidth * gridDepth);
        List<Vector2> uvs = new List<Vector2>(gridWidth * gridDepth);
        List<int> indices = new List<int>(pinsX * pinsZ * 6);
        // -1 marks a corner that fell outside the footprint and has no vertex; the quad pass below
        // checks for it.
        int[] indexGrid = new int[gridWidth * gridDepth];
        for (int k = 0; k < indexGrid.Length; k++)
            indexGrid[k] = -1;

        for (int gy = 0; gy <= pinsZ; gy++)
        {
            float v = pinsZ <= 0 ? 0f : (float)gy / pinsZ;
            float cz = Mathf.Lerp(minZ, maxZ, v);

            for (int gx = 0; gx <= pinsX; gx++)
            {
                float u = pinsX <= 0 ? 0f : (float)gx / pinsX;
                float cx = Mathf.Lerp(minX, maxX, u);

                if (!PointInPolygonXZ(footprint, n, cx, cz))
                    continue;

                // local carries a vertical offset, but axisU and axisV have zero y, so the dot
                // products measure horizontal position only.
                Vector3 local = new Vector3(cx, baseY, cz) - centroid;
                float localU = Mathf.Clamp01((Vector3.Dot(local, axisU) / halfU + 1f) * 0.5f);
                float localV = Mathf.Clamp01((Vector3.Dot(local, axisV) / halfV + 1f) * 0.5f);

                float profile = kind == PinRoofKind.Flat ? 0f : EvaluatePinRoofProfile(kind, localU, localV);
                // The jitter of at most ±0.04 is applied before snapping, so it moves a point to
                // the next 7 cm level only when the point lies near a step boundary.
                float noise = (Hash(gx, gy, (int)(building.Id % int.MaxValue)) - 0.5f) * 0.08f;
                float height2 = baseY + profile * amplitude + noise;
                height2 = Mathf.Round(height2 / step) * step;

                indexGrid[gy * gridWidth + gx] = vertices.Count;
                vertices.Add(new Vector3(cx, height2, cz));
                // UVs are fractions of the axis-aligned bounding box, not of the roof axes.
                uvs.Add(new Vector2(u, v));
            }
        }

        for (int gzIndex = 0; gzIndex < pinsZ; gzIndex++)
        {
            for (int gxIndex = 0; gxIndex < pinsX; gxIndex++)
            {
                int a = indexGrid[gzIndex * gridWidth + gxIndex];
                int b = indexGrid[gzIndex * gridWidth + gxIndex + 1];
                int c = indexGrid[(gzIndex + 1) * gridWidth + gxIndex];
                int d = indexGrid[(gzIndex + 1) * gridWidth + gxIndex + 1];

                // A cell is emitted only when all four corners are inside, so cells that straddle
                // the outline are dropped and the roof edge is stepped and slightly inset.
                if (a < 0 || b < 0 || c < 0 || d < 0)
                    continue;

                // Each cell becomes two triangles (a, c, b) and (b, c, d), which wind clockwise
                // when seen from above, so under Unity's front-face rule they face upward.
                indices.Add(a);
                indices.Add(c);
                indices.Add(b);

                indices.Add(b);
                indices.Add(c);
                indices.Add(d);
            }
        }

        // With no complete cell there is nothing to draw, and null tells CreatePinRoofPrototype to
        // skip the roof.
        if (indices.Count < 3)
            return null;

        var mesh = new Mesh
        {
            vertices = vertices.ToArray(),
            uv = uvs.ToArray(),
            triangles = indices.ToArray()
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Footprint dominant edge direction on the XZ plane (projection axis for roof profiles).
    /// </summary>
    static Vector3 EstimateFootprintAxis(List<Vector3> footprint, int n)
    {
        // The longest horizontal edge wins, and ties keep the earlier edge; if every edge has zero
        // length, forward is returned.
        float bestLen = 0f;
        Vector3 best = Vector3.forward;
        for (int i = 0; i < n; i++)
        {
            int next = (i + 1) % n;
            Vector3 delta = footprint[next] - footprint[i];
            // Flattening y keeps sloped terrain from shortening edges or tilting the axis.
            delta.y = 0f;
            float L = delta.magnitude;
            if (L > bestLen)
            {
                bestLen = L;
                // The direction is normalised here so callers get a unit XZ vector.
                best = L > 0.001f ? delta / L : Vector3.forward;
            }
        }

        return best;
    }

    /// <summary>
    /// Half extents of the footprint along the roof axes from its centre (at least half a metre),
    /// the spans that roof profile coordinates are normalized by.
    /// </summary>
    static void FootprintHalfExtents(List<Vector3> footprint, int n, Vector3 center, Vector3 axisU, Vector3 axisV, out float halfU, out float halfV)
    {
        // Starting both extents at 0.5 also keeps the later divisions by halfU and halfV away from
        // zero.
        halfU = 0.5f;
        halfV = 0.5f;
        for (int i = 0; i < n; i++)
        {
            // Each vertex is measured from the centre along both axes, and the largest absolute
            // projection on each axis is kept.
            Vector3 d = footprint[i] - center;
            halfU = Mathf.Max(halfU, Mathf.Abs(Vector3.Dot(d, axisU)));
            halfV = Mathf.Max(halfV, Mathf.Abs(Vector3.Dot(d, axisV)));
        }
    }

    /// <summary>
    /// Picks a pins-per-side count that stays close to a target world spacing but
    /// respects per-building caps so very large footprints do not explode the mesh.
    /// </summary>
    static void ComputePinGrid(
        float width,
        float depth,
        float targetSpacing,
        int minPinsX,
        int minPinsZ,
        int maxPinsX,
        int maxPinsZ,
        int maxPinCount,
        out int pinsX,
        out int pinsZ)
    {
        // Spacing is floored at 0.35 m so a tiny or zero target cannot produce huge counts before
        // clamping.
        float spacing = Mathf.Max(0.35f, targetSpacing);
        pinsX = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(1f, width) / spacing), minPinsX, maxPinsX);
        pinsZ = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(1f, depth) / spacing), minPinsZ, maxPinsZ);

        pinsX = Mathf.Max(1, pinsX);
        pinsZ = Mathf.Max(1, pinsZ);

        int cap = Mathf.Max(16, maxPinCount);
        int total = pinsX * pinsZ;
        if (total <= cap)
            return;

        // Both sides shrink by the same factor. For 20×10 pins with a cap of 120: scale =
        // √(120/200) ≈ 0.775, giving floor(15.5) = 15 and floor(7.75) = 7, so 105 pins.
        float scale = Mathf.Sqrt(cap / (float)total);
        // The per-side minimums win over the cap, so a small cap can still leave more pins than it
        // allows.
        pinsX = Mathf.Max(minPinsX, Mathf.FloorToInt(pinsX * scale));
        pinsZ = Mathf.Max(minPinsZ, Mathf.FloorToInt(pinsZ * scale));
        pinsX = Mathf.Clamp(pinsX, 1, maxPinsX);
        pinsZ = Mathf.Clamp(pinsZ, 1, maxPinsZ);
    }

    /// <summary>
    /// Resolves the pin row/column projection axis. OSM roof:direction wins when usable
    /// (roof:orientation = across flips the horizontal axis), otherwise the footprint's
    /// dominant edge direction is used.
    /// </summary>
    Vector3 ResolveRoofAxis(OSMWay building, List<Vector3> footprint, int n)
    {
        // The edge-derived axis is only the default; a parsable roof:direction tag replaces it.
        Vector3 axis = EstimateFootprintAxis(footprint, n);

        if (TryParseRoofDirectionAxis(building != null ? building.RoofDirection : null, out Vector3 osmAxis))
            axis = osmAxis;

        string orientation = NormalizeTagToken(building != null ? building.RoofOrientation : null);
        // The quarter-turn for "across" is applied after the direction override, so it rotates
        // whichever axis was chosen.
        if (orientation.Contains("across") || orientation.Contains("cross"))
            axis = new Vector3(-axis.z, 0f, axis.x);

        // A near-zero axis falls back to forward, which avoids normalising a zero vector.
        if (axis.sqrMagnitude < 0.0001f)
            return Vector3.forward;

        axis.y = 0f;
        return axis.normalized;
    }

    /// <summary>
    /// Converts an OSM roof:shape / building roof:shape value into the renderer's roof kind.
    /// Returns false when the tag is absent or unrecognized so callers can fall back to inference.
    /// </summary>
    bool TryMapRoofShape(string rawRoofShape, out PinRoofKind kind)
    {
        string shape = NormalizeTagToken(rawRoofShape);
        // An empty token reports Flat but returns false, so callers fall through to their own
        // inference.
        if (shape.Length == 0)
        {
            kind = PinRoofKind.Flat;
            return false;
        }

        // Matching uses substrings in a fixed order: flat, then gable-like, hip, skillion-like,
        // then dome-like. For example, "half-hipped" maps to Hip, and "pyramidal" and "round" map
        // to Dome.
        if (shape.Contains("flat"))
            kind = PinRoofKind.Flat;
        else if (shape.Contains("gabled") || shape.Contains("gable") || shape.Contains("gambrel") || shape.Contains("saltbox"))
            kind = PinRoofKind.Gable;
        else if (shape.Contains("hip"))
            kind = PinRoofKind.Hip;
        else if (shape.Contains("skillion") || shape.Contains("shed") || shape.Contains("lean") ||
                 shape.Contains("mono") || shape.Contains("sawtooth"))
            kind = PinRoofKind.Skillion;
        else if (shape.Contains("dome") || shape.Contains("pyram") || shape.Contains("cone") ||
                 shape.Contains("onion") || shape.Contains("round"))
            kind = PinRoofKind.Dome;
        else
        {
            // Unknown shapes also report Flat with false, the same as a missing tag.
            kind = PinRoofKind.Flat;
            return false;
        }

        return true;
    }

    /// <summary>
    /// One place that decides the pin roof profile from OSM tags (roof:shape first,
    /// then building type plus footprint aspect/height fallbacks): flat, gabled, hipped,
    /// skillion or dome.
    /// </summary>
    PinRoofKind InferPinRoofKind(OSMWay building, float width, float depth, float height, float roofExtraHeight)
    {
        // An explicit, recognised roof:shape tag overrides every heuristic below.
        if (TryMapRoofShape(building != null ? building.RoofShape : null, out PinRoofKind mapped))
            return mapped;

        bool hasHeightTag = TryParseOsmLengthMeters(building != null ? building.RoofHeight : null, out float roofTagHeight);
        bool hasLevelTag = TryParseOsmLevelCount(building != null ? building.RoofLevels : null, out float roofTagLevels);
        bool hasBuildingLevels = TryParseOsmLevelCount(building != null ? building.BuildingLevels : null, out float buildingTagLevels);

        string kind = GetBuildingKind(building);
        bool residential = kind == "house" || kind == "detached" || kind == "semidetached_house" ||
                           kind == "terrace" || kind == "residential" || kind == "apartments";
        // "roof" and "carport" count as commercial here, so they take the commercial flat-roof
        // rules.
        bool commercial = kind == "commercial" || kind == "office" || kind == "industrial" ||
                          kind == "warehouse" || kind == "retail" || kind == "supermarket" ||
                          kind == "roof" || kind == "carport";

        // The flat checks run before the church and residential rules, so a church tagged with a
        // roof height of 0.35 or less still gets a flat roof.
        if (hasHeightTag && roofTagHeight <= 0.35f)
            return PinRoofKind.Flat;
        if (hasLevelTag && roofTagLevels < 0.5f)
            return PinRoofKind.Flat;
        if (commercial && roofExtraHeight <= 0.55f)
            return PinRoofKind.Flat;
        if (hasBuildingLevels && buildingTagLevels >= 9f && roofExtraHeight <= 1.2f)
            return PinRoofKind.Flat;

        // The shorter side is floored at 1 m, so a 0.5 × 6 sliver gives an aspect of 6, not 12.
        float aspect = Mathf.Max(width, depth) / Mathf.Max(1f, Mathf.Min(width, depth));
        // A tagged roof height takes priority over the passed roofExtraHeight as the slope cue.
        float roofCue = hasHeightTag ? roofTagHeight : roofExtraHeight;

        if (kind == "church" || kind == "cathedral")
            return PinRoofKind.Dome;

        if (residential)
        {
            // Elongated homes get gables: an 8 × 14 house has an aspect of 1.75. Near-square homes
            // with a tall roof cue (a 10 × 10 house with a cue of 2) get a dome; the rest get
            // hips.
            if (aspect > 1.55f)
                return PinRoofKind.Gable;
            if (roofCue > 1.6f && aspect < 1.2f)
                return PinRoofKind.Dome;
            return PinRoofKind.Hip;
        }

        if (kind == "garage" || kind == "garages" || kind == "shed")
            return aspect > 1.35f ? PinRoofKind.Skillion : PinRoofKind.Hip;

        // A roof cue taller than 1.5 m, or 11% of the building height if that is larger, means a
        // sloped roof, gabled when long and hipped otherwise.
        if (roofCue > Mathf.Max(1.5f, height * 0.11f))
            return aspect > 1.45f ? PinRoofKind.Gable : PinRoofKind.Hip;

        if (aspect > 1.65f)
            return PinRoofKind.Gable;
        if (aspect > 1.3f)
            return PinRoofKind.Hip;

        // Only commercial footprints fall through to flat; every other kind defaults to a hip.
        return commercial ? PinRoofKind.Flat : PinRoofKind.Hip;
    }

    /// <summary>
    /// Rectangle fallback: picks a roof kind from the footprint aspect and a commercial flag.
    /// </summary>
    static PinRoofKind InferRectPinRoofKind(float width, float depth, bool commercial)
    {
        if (commercial)
            return width > depth * 1.2f ? PinRoofKind.Skillion : PinRoofKind.Flat;

        // Non-commercial shapes go gable, hip, then dome as the footprint gets more square.
        float aspect = Mathf.Max(width, depth) / Mathf.Max(1f, Mathf.Min(width, depth));
        if (aspect > 1.6f)
            return PinRoofKind.Gable;
        if (aspect > 1.25f)
            return PinRoofKind.Hip;
        return PinRoofKind.Dome;
    }

    /// <summary>
    /// Normalized roof profile value (0 = rim/eave, 1 = full height) at the given
    /// footprint-space coordinates for each supported roof kind.
    /// </summary>
    static float EvaluatePinRoofProfile(PinRoofKind kind, float u, float v)
    {
        // du and dv are the distances from the centre lines: 0 on the centre line and 1 at the
        // footprint extremes.
        float du = Mathf.Abs(u - 0.5f) * 2f;
        float dv = Mathf.Abs(v - 0.5f) * 2f;

        switch (kind)
        {
            case PinRoofKind.Flat:
                return 0f;

            case PinRoofKind.Gable:
                // The gable ridge runs along the line u = 0.5, and the roof falls linearly to 0 at
                // both u ends.
                return Mathf.Clamp01(1f - du);

            case PinRoofKind.Hip:
                // Using the larger of du and dv gives a four-sided pyramid that peaks at the
                // centre.
                return Mathf.Clamp01(1f - Mathf.Max(du, dv));

            case PinRoofKind.Skillion:
                // The skillion is a single slope, low at u = 0 and highest at u = 1.
                return Mathf.Clamp01(u);

            case PinRoofKind.Dome:
                // The 0.75 factor keeps edge midpoints above zero: at du = 1, dv = 0 the value is
                // 0.25, while at a corner 1 − 1.41 × 0.75 is negative and clamps to 0.
                return Mathf.Clamp01(1f - Mathf.Sqrt(du * du + dv * dv) * 0.75f);

            default:
                return 0f;
        }
    }

    /// <summary>
    /// Standard even-odd point-in-polygon test on the XZ plane; a point on an edge (within a millimetre) counts as inside.
    /// </summary>
    static bool PointInPolygonXZ(List<Vector3> polygon, int count, float x, float z)
    {
        bool inside = false;
        // j starts at the last vertex, so the closing edge from count − 1 back to 0 is included.
        int j = count - 1;
        for (int i = 0; i < count; i++)
        {
            float xi = polygon[i].x;
            float zi = polygon[i].z;
            float xj = polygon[j].x;
            float zj = polygon[j].z;
            // t is the projection of the point onto edge j→i, clamped to the segment; the 1e-8
            // floor avoids dividing by zero when an edge has length zero.
            float t = Mathf.Clamp01(((x - xi) * (xj - xi) + (z - zi) * (zj - zi)) / Mathf.Max(1e-8f, (xj - xi) * (xj - xi) + (zj - zi) * (zj - zi)));
            float dx = xi + (xj - xi) * t - x, dz = zi + (zj - zi) * t - z;
            // A squared distance below 1e-6 (1 mm) returns true at once, before the crossing
            // parity is used.
            if (dx * dx + dz * dz < 1e-6f)
                return true;
            // The division by (zj − zi) is evaluated only when the edge straddles z, so zj never
            // equals zi there; each edge crossed to the right of x toggles the parity.
            if (((zi > z) != (zj > z)) && (x < (xj - xi) * (z - zi) / (zj - zi) + xi))
                inside = !inside;
            j = i;
        }

        return inside;
    }
}
