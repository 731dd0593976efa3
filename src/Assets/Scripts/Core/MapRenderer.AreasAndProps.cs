/*
 * Builds ground-cover polygons, scattered and roadside trees, infill building masses and street
 * lamps, and reads nearby Mapillary probe JSON files to tint and place them. RenderAreaFeatures
 * turns non-road ways into flat tinted polygons, scatters trees in parks and forests, then spawns
 * mapped tree nodes. PlaceRoadProps spaces lamps along wide roads by distance travelled and then
 * calls PlaceRoadsideTrees. PlaceMapillaryRoadProps adds probe lamps but skips any within 8 m of a
 * position already in lampPositions, so it only avoids lamps spawned before it runs. Tints and
 * spacings come from activeMapillaryStyle and activeRoadsideProfile, which are ignored unless
 * Valid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public partial class MapRenderer : MonoBehaviour
{
    // === Helper methods ===

    private void CreateProceduralInfillBuilding(Vector3 position, Vector3 roadDir,
        float width, float depth, float height, Transform parent, int seed, bool majorRoad)
    {
        // Buildings on major roads are always commercial; others are commercial only when the
        // seed-derived hash exceeds 0.62.
        bool commercial = majorRoad || Hash(seed, 9, 487) > 0.62f;
        // tone picks a point between two palette endpoints: grey stone to blue-grey for
        // commercial, warm sand to brown otherwise.
        float tone = Hash(seed, 17, 503);
        Color baseColor = commercial
            ? Color.Lerp(new Color(0.68f, 0.67f, 0.63f), new Color(0.55f, 0.6f, 0.66f), tone)
            : Color.Lerp(new Color(0.82f, 0.75f, 0.66f), new Color(0.7f, 0.58f, 0.5f), tone);

        // The mesh is built in local space with its base at y = 0, centred on the footprint, so
        // the transform below places and orients it.
        Mesh combinedMesh = BuildPinRectMassMesh(width, depth, height, seed, commercial);

        GameObject infillGo = new GameObject($"Infill_{seed}");
        infillGo.transform.SetParent(parent, false);
        infillGo.transform.position = position;
        // LookRotation points local +Z along roadDir, so the depth axis of the mass runs along
        // that direction and the width axis across it.
        infillGo.transform.rotation = Quaternion.LookRotation(roadDir, Vector3.up);

        MeshFilter mf = infillGo.AddComponent<MeshFilter>();
        mf.sharedMesh = combinedMesh;

        MeshRenderer mr = infillGo.AddComponent<MeshRenderer>();
        mr.sharedMaterial = CloneMat(matBuilding, baseColor);

        BoxCollider col = infillGo.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, height * 0.5f, 0f);
        // The collider covers 88% of each footprint axis and never goes below 1 x 1.25 x 1, e.g.
        // width 10 gives an X size of 8.8.
        col.size = new Vector3(Mathf.Max(1f, width * 0.88f), Mathf.Max(1.25f, height), Mathf.Max(1f, depth * 0.88f));

        if (commercial && height > 7.5f)
        {
            // Crown height is 18% of the building, clamped: height 10 gives 1.8 and height 30
            // gives 3.5.
            float crownHeight = Mathf.Clamp(height * 0.18f, 1f, 3.5f);
            float crownWidth = width * 0.68f;
            float crownDepth = depth * 0.68f;
            GameObject crownGo = new GameObject($"InfillCrown_{seed}");
            crownGo.transform.SetParent(infillGo.transform, false);
            // The crown starts 0.55 of its height below the roof line, so it overlaps the main
            // mass instead of floating above it.
            crownGo.transform.localPosition = new Vector3(0f, height - crownHeight * 0.55f, 0f);
            crownGo.transform.localRotation = Quaternion.identity;

            MeshFilter cmf = crownGo.AddComponent<MeshFilter>();
            // seed + 91 gives the crown different per-column noise from the body, and it is always
            // built as commercial.
            cmf.sharedMesh = BuildPinRectMassMesh(crownWidth, crownDepth, crownHeight, seed + 91, true);

            MeshRenderer cmr = crownGo.AddComponent<MeshRenderer>();
            cmr.sharedMaterial = CloneMat(matBuilding, Color.Lerp(baseColor, Color.white, 0.18f));
        }
    }

    /// <summary>
    /// Approximates a building as a grid of thin box columns whose heights follow a roof profile,
    /// merged into one mesh.
    /// </summary>
    private Mesh BuildPinRectMassMesh(float width, float depth, float height, int seed, bool commercial)
    {
        // _cubeMesh is used for every column, so it has to exist before the combine list is built.
        EnsurePrimitiveMeshes();

        // footHeight is the body height before the roof rise, never below 0.8.
        float footHeight = Mathf.Max(0.8f, height - 0.12f);
        // About one column per 2.4 m, clamped to 4..10, e.g. width 12 gives 5 columns and width 30
        // gives 10.
        int columns = Mathf.Clamp(Mathf.RoundToInt(width / 2.4f), 4, 10);
        int rows = Mathf.Clamp(Mathf.RoundToInt(depth / 2.4f), 4, 10);
        // Elongated footprints get two extra cells along the long axis, capped at 12: a 20 x 10
        // footprint gives 8 + 2 = 10 columns and 4 rows.
        if (width > depth * 1.35f)
        {
            columns = Mathf.Min(12, columns + 2);
        }
        if (depth > width * 1.35f)
        {
            rows = Mathf.Min(12, rows + 2);
        }

        // Each cell is 70% of width divided by the count, at least 0.45, so neighbouring columns
        // leave gaps: width 12 with 5 columns gives 1.68 m cells on 3 m centres.
        float cellWidth = Mathf.Max(0.45f, width / Mathf.Max(1, columns) * 0.7f);
        float cellDepth = Mathf.Max(0.45f, depth / Mathf.Max(1, rows) * 0.7f);
        PinRoofKind roofKind = InferRectPinRoofKind(width, depth, commercial);
        // crownLift is the extra height the roof profile can add, 16% of height clamped to
        // 0.22..2.4.
        float crownLift = Mathf.Clamp(height * 0.16f, 0.22f, 2.4f);
        float baseVariation = Mathf.Max(0.04f, height * 0.03f);
        List<CombineInstance> combines = new List<CombineInstance>(columns * rows);

        for (int row = 0; row < rows; row++)
        {
            // v runs from 0 to 1 across rows, so the outer rows are centred on the footprint edges
            // and overhang by half a cell.
            float v = rows <= 1 ? 0.5f : (float)row / (rows - 1);
            float z = Mathf.Lerp(-depth * 0.5f, depth * 0.5f, v);

            for (int col = 0; col < columns; col++)
            {
                float u = columns <= 1 ? 0.5f : (float)col / (columns - 1);
                float x = Mathf.Lerp(-width * 0.5f, width * 0.5f, u);
                // crown is the roof profile value at this cell's normalized position and drives
                // both the base scale and the roof rise.
                float crown = EvaluatePinRoofProfile(roofKind, u, v);
                float noise = (Hash(col, row, seed) - 0.5f) * baseVariation;
                // Flat roofs use 93% of footHeight everywhere; other roofs shrink cells to 76%
                // where the profile is low and 97% where it is high.
                float footScale = roofKind == PinRoofKind.Flat ? 0.93f : Mathf.Lerp(0.76f, 0.97f, crown);
                // Example: height 10 gives footHeight 9.88 and crownLift 1.6, so a cell at crown 1
                // reaches 9.88 x 0.97 + 1.6 x 0.44, about 10.29, plus noise within ±0.15, clamped
                // to 0.55..11.48.
                float columnHeight = Mathf.Clamp(footHeight * footScale + crownLift * Mathf.Lerp(0.06f, 0.44f, crown) + noise,
                    0.55f, footHeight + crownLift);

                // Each cube is centred at half its height and scaled to the cell, so for a unit
                // cube centred on its origin the column stands on y = 0.
                CombineInstance combine = new CombineInstance
                {
                    mesh = _cubeMesh,
                    transform = Matrix4x4.TRS(
                        new Vector3(x, columnHeight * 0.5f, z),
                        Quaternion.identity,
                        new Vector3(cellWidth, columnHeight, cellDepth))
                };
                combines.Add(combine);
            }
        }

        // Guards CombineMeshes against an empty list with one block 40% of the footprint, at least
        // 1 m per side.
        if (combines.Count == 0)
        {
            combines.Add(new CombineInstance
            {
                mesh = _cubeMesh,
                transform = Matrix4x4.TRS(Vector3.up * (footHeight * 0.5f), Quaternion.identity, new Vector3(Mathf.Max(1f, width * 0.4f), footHeight, Mathf.Max(1f, depth * 0.4f)))
            });
        }

        Mesh combined = new Mesh();
        // Large combine counts switch to 32-bit indices, because 16-bit indices limit a mesh to
        // 65535 vertices.
        if (combines.Count > 1200)
        {
            combined.indexFormat = IndexFormat.UInt32;
        }
        // mergeSubMeshes collapses everything into one submesh, so a single material covers the
        // whole mass.
        combined.CombineMeshes(combines.ToArray(), mergeSubMeshes: true, useMatrices: true, hasLightmapData: false);
        combined.RecalculateBounds();
        return combined;
    }

    /// <summary>
    /// Walks the non-road ways, skips any that lack a polygon or a material, builds a flat mesh for
    /// each of the rest, then adds vegetation decor.
    /// </summary>
    private void RenderAreaFeatures(OSMMapData mapData, Transform parent)
    {
        foreach (var area in mapData.OtherWays)
        {
            List<Vector3> footprint = GetWorldPoints(area, mapData);
            // At least three points are needed to form a polygon.
            if (footprint.Count < 3) continue;

            Material mat = GetAreaMaterial(area);
            // A null material means the tags are not a supported surface; such ways get neither a
            // mesh nor decor.
            if (mat == null) continue;

            GameObject go = new GameObject($"Area_{area.Id}");
            go.transform.SetParent(parent, false);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.mesh = BuildFlatPolygonMesh(footprint, GetAreaElevation(area));

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.material = mat;

            // Park is tested first, so a park that is also tagged wood gets the sparser park
            // scatter.
            if (area.Leisure == "park")
            {
                CreateParkDecor(area, footprint, parent);
            }
            else if (area.Natural == "wood" || area.Natural == "tree_row" || area.Landuse == "forest")
            {
                CreateForestDecor(area, footprint, parent);
            }
        }

        // Spawn map-authored trees after the area surfaces have been built.
        if (GameSettings.TreesEnabled && mapData.TreeNodes != null)
        {
            // treeIndex increases for every node so consecutive mapped trees vary their prefab
            // choice and scale.
            int treeIndex = 0;
            foreach (var n in mapData.TreeNodes)
            {
                Vector3 p = GeoToWorld(n.Latitude, n.Longitude);
                // The node Id takes the place of the area Id, so each tree's variation comes from
                // its own node.
                CreateTree(p, parent, (long)n.Id, treeIndex++);
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order: natural tags first, then leisure=park, then landuse, so the
    /// first matching tag decides the material.
    /// </summary>
    private Material GetAreaMaterial(OSMWay area)
    {
        if (area.Natural == "water")
        {
            // Water and beach keep their base materials and are never tinted by the style profile.
            return matWater;
        }

        if (area.Natural == "wood" || area.Natural == "tree_row")
        {
            return GetStyledAreaMaterial(matForest, activeMapillaryStyle.VegetationColor, 0.45f);
        }

        if (area.Natural == "scrub")
        {
            return GetStyledAreaMaterial(matScrub, activeMapillaryStyle.VegetationColor, 0.3f);
        }

        if (area.Natural == "beach")
        {
            return matBeach;
        }

        if (area.Natural == "heath")
        {
            return GetStyledAreaMaterial(matHeath, activeMapillaryStyle.VegetationColor, 0.15f);
        }

        if (area.Natural == "grassland")
        {
            return GetStyledAreaMaterial(matMeadow, activeMapillaryStyle.VegetationColor, 0.4f);
        }

        if (area.Leisure == "park")
        {
            return GetStyledAreaMaterial(matPark, activeMapillaryStyle.VegetationColor, 0.4f);
        }

        switch (area.Landuse)
        {
            case "forest":
                return GetStyledAreaMaterial(matForest, activeMapillaryStyle.VegetationColor, 0.45f);
            case "farmland":
            case "orchard":
            case "vineyard":
                return GetStyledAreaMaterial(matFarmland, activeMapillaryStyle.VegetationColor, 0.2f);
            case "grass":
            case "recreation_ground":
                return GetStyledAreaMaterial(matPark, activeMapillaryStyle.VegetationColor, 0.35f);
            case "meadow":
            case "village_green":
                return GetStyledAreaMaterial(matMeadow, activeMapillaryStyle.VegetationColor, 0.4f);
            case "residential":
            case "commercial":
            case "industrial":
            case "brownfield":
            case "construction":
                // Built-up landuse gets only a 12% vegetation tint, so lots stay close to their
                // base colour.
                return GetStyledAreaMaterial(matLot, activeMapillaryStyle.VegetationColor, 0.12f);
            default:
                return null;
        }
    }

    /// <summary>
    /// Tints a base material toward the style colour, for example 40% of the way at tintStrength
    /// 0.4, and fetches the result through GetCachedMaterial.
    /// </summary>
    private Material GetStyledAreaMaterial(Material baseMaterial, Color tintTarget, float tintStrength)
    {
        // Without a valid style profile, or without a base material, the base material is returned
        // unchanged.
        if (!activeMapillaryStyle.Valid || baseMaterial == null)
        {
            return baseMaterial;
        }

        // Reads the URP _BaseColor when present, falls back to the legacy _Color, and otherwise
        // uses white.
        Color baseColor = baseMaterial.HasProperty("_BaseColor")
            ? baseMaterial.GetColor("_BaseColor")
            : (baseMaterial.HasProperty("_Color") ? baseMaterial.color : Color.white);
        Color tinted = Color.Lerp(baseColor, tintTarget, tintStrength);
        return GetCachedMaterial(baseMaterial, tinted);
    }

    /// <summary>
    /// Small negative offsets set the stacking of overlapping areas: water lowest at -0.03, then
    /// park, then the default -0.015, with beach highest at -0.01.
    /// </summary>
    private float GetAreaElevation(OSMWay area)
    {
        if (area.Natural == "water")
        {
            return -0.03f;
        }

        if (area.Natural == "beach")
        {
            return -0.01f;
        }

        if (area.Leisure == "park")
        {
            return -0.02f;
        }

        return -0.015f;
    }

    private void CreateParkDecor(OSMWay area, List<Vector3> footprint, Transform parent)
    {
        // Parks get one tree per 450 m² and at most 16, sparser than the forest defaults of 200 m²
        // and 64.
        CreateForestDecor(area, footprint, parent, 450f, 16);
    }

    private void CreateForestDecor(OSMWay area, List<Vector3> footprint, Transform parent,
        float densityM2 = 200f, int maxTrees = 64)
    {
        if (!GameSettings.TreesEnabled)
        {
            return;
        }

        Bounds bounds = GetFootprintBounds(footprint);
        // Density uses the bounding-box area, not the polygon area: a 60 x 40 box gives 2400 m²,
        // so 12 forest trees or 5 park trees are attempted.
        float area_m2 = bounds.size.x * bounds.size.z;
        // Footprints under 40 m² of bounding box get no trees.
        if (area_m2 < 40f)
        {
            return;
        }

        // One tree per `densityM2` square meters of XZ footprint, clamped to
        // a sane min/max so very small or very large polygons degrade
        // gracefully.
        int treeCount = Mathf.Clamp(Mathf.RoundToInt(area_m2 / densityM2), 1, maxTrees);

        // Scatter trees deterministically using Hash based on area ID and index.
        for (int i = 0; i < treeCount; i++)
        {
            // Different multipliers and salts for x and z keep the two coordinates from moving
            // together; the Id is truncated to int for hashing.
            float x = Mathf.Lerp(bounds.min.x, bounds.max.x, Hash((int)area.Id, i * 17, 701));
            float z = Mathf.Lerp(bounds.min.z, bounds.max.z, Hash((int)area.Id, i * 19, 709));
            Vector3 treeWorldPos = new Vector3(x, 0f, z);

            // Candidates outside the polygon are dropped rather than retried, so concave shapes
            // end up with fewer trees than treeCount.
            if (PointInsidePolygonXZ(treeWorldPos, footprint))
            {
                CreateTree(treeWorldPos, parent, area.Id, i);
            }
        }
    }

    /// <summary>
    /// Places a prefab tree when treePrefabs has entries, otherwise builds a primitive trunk and
    /// canopy; areaId and index drive every variation.
    /// </summary>
    private void CreateTree(Vector3 position, Transform parent, long areaId, int index)
    {
        if (treePrefabs != null && treePrefabs.Length > 0)
        {
            // Pick among the preloaded FAB_foliage prefabs so the same
            // park varies its silhouette between trees.
            int idx = Mathf.Abs((int)(areaId * 7 + index * 13)) % treePrefabs.Length;
            GameObject tree = GameObject.Instantiate(treePrefabs[idx], parent);

            // FAB_foliage ships a ColorSchemeSwitcher MonoBehaviour that swaps
            // the renderers' materials. Disable it so the prefab's own
            // materials are what survive.
            foreach (var mb in tree.GetComponentsInChildren<MonoBehaviour>())
            {
                // The component is matched by type name, so no compile-time reference to that type
                // is needed.
                if (mb.GetType().Name == "ColorSchemeSwitcher")
                {
                    mb.enabled = false;
                }
            }

            ReplacePrefabMaterials(tree, null);

            // Position is set after Instantiate with a parent, so it is a world position.
            tree.transform.position = position;

            // Slight random scale so the repeated prefab does not stamp out a
            // perfect grid of identical trees.
            float scale = Mathf.Lerp(0.8f, 1.3f, Hash((int)areaId, index, 733));
            tree.transform.localScale = Vector3.one * scale;
            tree.name = $"Tree_{areaId}_{index}";
            return;
        }

        // Fallback (no prefabs in Resources): the old cube-and-sphere tree
        // so headless tests and unconfigured runtimes still get something
        // visible instead of an empty park.
        float trunkHeight = Mathf.Lerp(1.8f, 3.2f, Hash((int)areaId, index, 733));
        float trunkWidth  = Mathf.Lerp(0.18f, 0.28f, Hash((int)areaId, index, 739));

        GameObject trunk = CreateLightPrimitive(PrimitiveType.Cylinder, $"TreeTrunk_{areaId}_{index}", parent);
        trunk.name = $"TreeTrunk_{areaId}_{index}";
        trunk.transform.position = position + new Vector3(0f, trunkHeight * 0.5f, 0f);
        // Unity's cylinder primitive is two units tall, so a Y scale of half trunkHeight gives the
        // full trunk height, and centring at half height puts the base on the ground point.
        trunk.transform.localScale = new Vector3(trunkWidth, trunkHeight * 0.5f, trunkWidth);
        trunk.GetComponent<MeshRenderer>().material =
            CloneMat(matBuilding, new Color(0.42f, 0.30f, 0.18f));

        GameObject canopy = CreateLightPrimitive(PrimitiveType.Sphere, $"TreeCanopy_{areaId}_{index}", parent);
        canopy.name = $"TreeCanopy_{areaId}_{index}";
        // With the default 1-unit sphere, vertical scale 2 gives a radius of about 1, so at factor
        // 1 the canopy bottom sits about 0.1 above the trunk top.
        canopy.transform.position = position + new Vector3(0f, trunkHeight + 1.1f, 0f);
        canopy.transform.localScale =
            new Vector3(2.2f, 2f, 2.2f) *
            Mathf.Lerp(0.9f, 1.3f, Hash((int)areaId, index, 743));

        // A valid style pulls the fixed leaf green 45% toward the probe's vegetation colour.
        Color foliage = activeMapillaryStyle.Valid
            ? Color.Lerp(new Color(0.30f, 0.48f, 0.22f), activeMapillaryStyle.VegetationColor, 0.45f)
            : new Color(0.30f, 0.48f, 0.22f);
        canopy.GetComponent<MeshRenderer>().material = CloneMat(matPark, foliage);
    }

    /// <summary>
    /// Lamps need both RoadProps and lamp prefabs; the early return also skips PlaceRoadsideTrees,
    /// which is called only at the end.
    /// </summary>
    private void PlaceRoadProps(OSMMapData mapData, Transform parent)
    {
        if (!GameSettings.RoadProps || lampPrefabs == null || lampPrefabs.Length == 0) return;

        // Street lamps need a minimum road width (5m) so they don't appear
        // in the middle of narrow back-alleys.
        int lampIndex = 0;
        foreach (var road in mapData.Roads)
        {
            if (IsFootpath(road.Highway)) continue;

            float width = GetRoadWidth(road.Highway);
            // Roads narrower than 5 m, by GetRoadWidth for their highway type, get no lamps.
            if (width < 5f) continue;

            List<Vector3> points = GetWorldPoints(road, mapData);
            if (points.Count < 2) continue;

            // Lamp bias is damped by confidence: confidence 0 keeps 60% of it. Bias 0.5 at
            // confidence 1 gives spacing 37 m on major roads.
            float roadsideLampBias = activeRoadsideProfile.Valid
                ? Mathf.Clamp01(activeRoadsideProfile.LampBias * Mathf.Lerp(0.6f, 1f, activeRoadsideProfile.Confidence))
                : 0f;
            float lampSpacing = IsMajorRoad(road.Highway)
                ? Mathf.Lerp(50f, 24f, roadsideLampBias)
                : Mathf.Lerp(65f, 30f, roadsideLampBias);
            float traveled = 0f;
            // The first lamp comes half a spacing in, so lamps are not placed on the road's first
            // point.
            float nextAt = lampSpacing * 0.5f;

            for (int i = 1; i < points.Count; i++)
            {
                float segment = Vector3.Distance(points[i - 1], points[i]);
                // traveled is the distance from the start of the road to points[i], the end of
                // this segment.
                traveled += segment;

                Vector3 dir = (points[i] - points[i - 1]).normalized;
                // Horizontal perpendicular of dir; for dir = +Z it is -X. Lamps are offset 1.5 m
                // beyond half the road width along it.
                Vector3 right = new Vector3(-dir.z, 0f, dir.x);
                // A long segment can hold several lamps; each is placed by stepping back from
                // points[i] by traveled - nextAt.
                while (traveled >= nextAt)
                {
                    // Each lamp stands where the spacing falls along this segment.
                    Vector3 lampPos = points[i] - dir * (traveled - nextAt) + right * (width * 0.5f + 1.5f);
                    SpawnLampPrefab(lampPos, Quaternion.LookRotation(dir, Vector3.up), parent, $"Lamp_{road.Id}_{lampIndex}", lampIndex);
                    lampIndex++;

                    nextAt += lampSpacing;
                }
            }
        }

        PlaceRoadsideTrees(mapData, parent);
    }

    /// <summary>
    /// Places trees on one or both verges of wide non-footpath roads, spaced by distance like the
    /// lamps.
    /// </summary>
    private void PlaceRoadsideTrees(OSMMapData mapData, Transform parent)
    {
        if (!GameSettings.TreesEnabled) return;

        float treeBias;
        float vergeBias;
        float confidence;
        bool doubleSideAllowed;

        // The roadside profile is used only when its tree bias is at least 0.28; otherwise fixed
        // defaults apply and double-sided planting is never allowed.
        if (activeRoadsideProfile.Valid && activeRoadsideProfile.TreeBias >= 0.28f)
        {
            confidence = Mathf.Clamp01(activeRoadsideProfile.Confidence);
            treeBias = Mathf.Clamp01(activeRoadsideProfile.TreeBias);
            vergeBias = activeRoadsideProfile.VergeBias;
            doubleSideAllowed = treeBias > 0.52f && vergeBias > 0.30f;
        }
        else
        {
            treeBias = 0.32f;
            vergeBias = 0.30f;
            confidence = 0.6f;
            doubleSideAllowed = false;
        }

        // Spacing falls from 52 m to 24 m as tree bias rises; the default 0.32 gives about 43 m.
        float treeSpacing = Mathf.Lerp(52f, 24f, treeBias);
        int treeIndex = 0;
        foreach (var road in mapData.Roads)
        {
            if (IsFootpath(road.Highway)) continue;

            float width = GetRoadWidth(road.Highway);
            if (width < 5f) continue;

            List<Vector3> points = GetWorldPoints(road, mapData);
            if (points.Count < 2) continue;

            float traveled = 0f;
            float nextAt = treeSpacing * 0.5f;
            // Trees on both sides of every spacing step require doubleSideAllowed and a major road
            // or width of at least 7 m.
            bool majorRoad = doubleSideAllowed && (IsMajorRoad(road.Highway) || width >= 7f);

            for (int i = 1; i < points.Count; i++)
            {
                float segment = Vector3.Distance(points[i - 1], points[i]);
                traveled += segment;

                Vector3 dir = (points[i] - points[i - 1]).normalized;
                Vector3 right = new Vector3(-dir.z, 0f, dir.x);
                // Trees stand 2.8 to 6.5 m beyond the road edge; the defaults give 0.3 x 0.6 =
                // 0.18 and about 3.47 m.
                float side = width * 0.5f + Mathf.Lerp(2.8f, 6.5f, vergeBias * confidence);
                while (traveled >= nextAt)
                {
                    // Each tree pair stands where the spacing falls along this segment.
                    Vector3 center = points[i] - dir * (traveled - nextAt);

                    // The tree on this side is always planted; the opposite one depends on the
                    // check below.
                    Vector3 leftPos = center - right * side;
                    CreateTree(leftPos, parent, road.Id, treeIndex++);

                    // The hash inputs are road id and segment index, the same for every pair in
                    // one segment; with bias 0.32 the threshold is 0.176.
                    if (majorRoad || Hash((int)road.Id, i, 911) < treeBias * 0.55f)
                    {
                        Vector3 rightPos = center + right * side;
                        CreateTree(rightPos, parent, road.Id, treeIndex++);
                    }

                    nextAt += treeSpacing;
                }
            }
        }
    }

    /// <summary>
    /// Adds lamps at street-light points from the nearest probe within 250 m of the map centre.
    /// </summary>
    private void PlaceMapillaryRoadProps(Transform parent)
    {
        if (!GameSettings.RoadProps || lampPrefabs == null || lampPrefabs.Length == 0) return;

        List<Vector2> mapillaryLights = LoadNearestMapillaryStreetLights(250f);
        if (mapillaryLights.Count == 0) return;

        int placed = 0;
        foreach (Vector2 light in mapillaryLights)
        {
            // Mapillary object features arrive as lon/lat points.
            Vector3 pos = GeoToWorld(light.y, light.x);

            // Skip lights that land practically on top of an already spawned lamp.
            if (!lampPositions.Exists(existing => Vector3.Distance(existing, pos) < 8f))
            {
                // Probe lamps have no road direction and keep identity rotation.
                SpawnLampPrefab(pos, Quaternion.identity, parent, $"MapillaryLamp_{placed}", placed);
                placed++;
            }
        }

        if (placed > 0)
        {
            Debug.Log($"[MapRenderer] Added {placed} Mapillary street lights from saved probe.");
        }
    }

    private void SpawnLampPrefab(Vector3 position, Quaternion rotation, Transform parent, string name, int index)
    {
        // The variant cycles through lampPrefabs by index; Abs keeps the modulo from going
        // negative.
        int variant = Mathf.Abs(index) % lampPrefabs.Length;
        GameObject lamp = GameObject.Instantiate(lampPrefabs[variant], parent);

        foreach (var mb in lamp.GetComponentsInChildren<MonoBehaviour>())
        {
            if (mb.GetType().Name == "ColorSchemeSwitcher")
            {
                mb.enabled = false;
            }
        }

        ReplacePrefabMaterials(lamp, null);
        lamp.transform.position = position;
        lamp.transform.rotation = rotation;
        lamp.name = name;
        // Recording the position lets PlaceMapillaryRoadProps skip lamps that fall near it.
        lampPositions.Add(position);
    }

    /// <summary>
    /// Reads every probe file to find the one nearest the map centre, then reads that file again to
    /// pull street-light coordinates.
    /// </summary>
    private List<Vector2> LoadNearestMapillaryStreetLights(float maxDistanceMeters)
    {
        var lights = new List<Vector2>();
        string folder = Path.Combine(Application.dataPath, "In", "Mapillary");
        if (!Directory.Exists(folder)) return lights;

        string[] files = Directory.GetFiles(folder, "mapillary_probe_*.json");
        if (files.Length == 0) return lights;

        string bestFile = null;
        double bestDistance = double.MaxValue;
        foreach (string file in files)
        {
            string text;
            // Unreadable files, and files with no probe coordinates, are skipped instead of
            // stopping the scan.
            try { text = File.ReadAllText(file); }
            catch { continue; }

            if (!TryExtractProbeLatLon(text, out double probeLat, out double probeLon))
            {
                continue;
            }

            double d = GeoDistanceMeters(centerLat, centerLon, probeLat, probeLon);
            if (d < bestDistance)
            {
                bestDistance = d;
                bestFile = file;
            }
        }

        // A mismatched Mapillary probe would put lamps into the wrong place.
        // Use the nearest local probe only, and stay silent if none is close.
        if (bestFile == null || bestDistance > maxDistanceMeters)
        {
            return lights;
        }

        try
        {
            string text = File.ReadAllText(bestFile);
            // For each street-light object_value, the lazy match with Singleline takes the next
            // coordinates pair, longitude first.
            MatchCollection matches = Regex.Matches(
                text,
                "\"object_value\"\\s*:\\s*\"object--street-light\".*?\"coordinates\"\\s*:\\s*\\[\\s*([-0-9.]+)\\s*,\\s*([-0-9.]+)\\s*\\]",
                RegexOptions.Singleline);

            foreach (Match match in matches)
            {
                // Invariant culture keeps the decimal point parsing the same under any system
                // locale.
                if (double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon) &&
                    double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat))
                {
                    lights.Add(new Vector2((float)lon, (float)lat));
                }
            }

            if (lights.Count > 0)
            {
                Debug.Log($"[MapRenderer] Using Mapillary probe '{Path.GetFileName(bestFile)}' ({bestDistance:F0}m away).");
            }
        }
        catch (Exception ex)
        {
            // Parse errors are logged, and any lights collected before the exception are still
            // returned.
            Debug.LogWarning($"[MapRenderer] Failed to parse Mapillary probe '{bestFile}': {ex.Message}");
        }

        return lights;
    }

    /// <summary>
    /// Building and roof colours are required; without either, or without a probe within range, the
    /// default profile is returned.
    /// </summary>
    private MapillaryStyleProfile LoadNearestMapillaryStyleProfile(float maxDistanceMeters)
    {
        string folder = Path.Combine(Application.dataPath, "In", "Mapillary");
        if (!Directory.Exists(folder)) return default;

        string[] files = Directory.GetFiles(folder, "mapillary_probe_*.json");
        if (files.Length == 0) return default;

        string bestFile = null;
        double bestDistance = double.MaxValue;
        foreach (string file in files)
        {
            string text;
            try { text = File.ReadAllText(file); }
            catch { continue; }

            if (!TryExtractProbeLatLon(text, out double probeLat, out double probeLon))
            {
                continue;
            }

            double d = GeoDistanceMeters(centerLat, centerLon, probeLat, probeLon);
            if (d < bestDistance)
            {
                bestDistance = d;
                bestFile = file;
            }
        }

        if (bestFile == null || bestDistance > maxDistanceMeters)
        {
            return default;
        }

        try
        {
            string text = File.ReadAllText(bestFile);
            if (!TryExtractColorArray(text, "building_rgb", out Color building)) return default;
            if (!TryExtractColorArray(text, "roof_rgb", out Color roof)) return default;
            if (!TryExtractColorArray(text, "vegetation_rgb", out Color vegetation))
            {
                // A missing vegetation colour falls back to a mid green rather than invalidating
                // the profile.
                vegetation = new Color(0.34f, 0.54f, 0.29f);
            }

            var profile = new MapillaryStyleProfile
            {
                Valid = true,
                BuildingColor = building,
                RoofColor = roof,
                VegetationColor = vegetation,
                Greenspace = ExtractProfileFloat(text, "greenspace", 0.5f),
                Warmth = ExtractProfileFloat(text, "warmth", 0.5f),
                Brightness = ExtractProfileFloat(text, "brightness", 0.5f),
                FeatureDensity = ExtractProfileFloat(text, "feature_density", 0.25f),
                CoverageBalance = ExtractProfileFloat(text, "coverage_balance", 0.25f),
            };

            Debug.Log($"[MapRenderer] Using Mapillary style from '{Path.GetFileName(bestFile)}' ({bestDistance:F0}m away) " +
                      $"building={profile.BuildingColor} roof={profile.RoofColor} coverage={profile.CoverageBalance:F2}");
            return profile;
        }
        catch
        {
            return default;
        }
    }

    private MapillaryRoadsideProfile LoadNearestMapillaryRoadsideProfile(float maxDistanceMeters)
    {
        string folder = Path.Combine(Application.dataPath, "In", "Mapillary");
        if (!Directory.Exists(folder)) return default;

        string[] files = Directory.GetFiles(folder, "mapillary_probe_*.json");
        if (files.Length == 0) return default;

        string bestFile = null;
        double bestDistance = double.MaxValue;
        foreach (string file in files)
        {
            string text;
            try { text = File.ReadAllText(file); }
            catch { continue; }

            // Only probes that contain a roadside_profile object are candidates, so this can
            // choose a different file than the style lookup.
            if (!TryExtractProbeLatLon(text, out double probeLat, out double probeLon) ||
                !Regex.IsMatch(text, "\"roadside_profile\"\\s*:\\s*\\{", RegexOptions.Singleline))
            {
                continue;
            }

            double d = GeoDistanceMeters(centerLat, centerLon, probeLat, probeLon);
            if (d < bestDistance)
            {
                bestDistance = d;
                bestFile = file;
            }
        }

        if (bestFile == null || bestDistance > maxDistanceMeters)
        {
            return default;
        }

        try
        {
            string text = File.ReadAllText(bestFile);
            // Each value is the first match of its key anywhere in the file; missing numbers
            // default to 0 and archetype to "mixed roadside".
            var profile = new MapillaryRoadsideProfile
            {
                Valid = true,
                TreeBias = ExtractProfileFloat(text, "tree_bias", 0f),
                LampBias = ExtractProfileFloat(text, "lamp_bias", 0f),
                VergeBias = ExtractProfileFloat(text, "verge_bias", 0f),
                FenceBias = ExtractProfileFloat(text, "fence_bias", 0f),
                RoadDarkness = ExtractProfileFloat(text, "road_darkness", 0f),
                Confidence = ExtractProfileFloat(text, "confidence", 0f),
                Archetype = ExtractProfileString(text, "archetype", "mixed roadside"),
            };

            Debug.Log($"[MapRenderer] Using roadside profile from '{Path.GetFileName(bestFile)}' ({bestDistance:F0}m away) " +
                      $"tree={profile.TreeBias:F2} lamp={profile.LampBias:F2} verge={profile.VergeBias:F2} confidence={profile.Confidence:F2}");
            return profile;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Parses a three-number array under key into an opaque colour, leaving white and returning
    /// false on any failure; values are used as given, e.g. [0.5, 0.4, 0.3].
    /// </summary>
    private static bool TryExtractColorArray(string text, string key, out Color color)
    {
        color = Color.white;
        Match match = Regex.Match(text,
            "\"" + key + "\"\\s*:\\s*\\[\\s*([-0-9.]+)\\s*,\\s*([-0-9.]+)\\s*,\\s*([-0-9.]+)\\s*\\]");
        if (!match.Success) return false;

        if (!float.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) return false;
        if (!float.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float g)) return false;
        if (!float.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float b)) return false;

        color = new Color(r, g, b, 1f);
        return true;
    }

    /// <summary>
    /// Returns the first number after key, or fallback when the key is absent or the captured text
    /// is not a valid float.
    /// </summary>
    private static float ExtractProfileFloat(string text, string key, float fallback)
    {
        Match match = Regex.Match(text, "\"" + key + "\"\\s*:\\s*([-0-9.]+)");
        if (!match.Success) return fallback;
        if (!float.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return fallback;
        return value;
    }

    /// <summary>
    /// Takes the text up to the next quote after key and turns backslash escapes into their
    /// characters with Regex.Unescape.
    /// </summary>
    private static string ExtractProfileString(string text, string key, string fallback)
    {
        Match match = Regex.Match(text, "\"" + key + "\"\\s*:\\s*\"(.*?)\"", RegexOptions.Singleline);
        if (!match.Success) return fallback;
        return Regex.Unescape(match.Groups[1].Value);
    }
}
