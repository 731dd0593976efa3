/*
 * Drives the game to real places through the local services from StandIns.Prefs, then checks the
 * built scene: active objects counted by name prefix, ground and road heights found by downward
 * raycasts, mesh bounds, and triangle windings read from vertex and index arrays. The other tests
 * reach private MapRenderer members by reflection (inspector fields, mesh builders, the roof and
 * tree detectors, the road grid) and feed them hand-made footprints, synthetic aerial textures or
 * road segments. Every helper looks up the current MapRenderer on each call, so it follows
 * whichever Game was built last. Each Game resets the engine when it is built and when it is
 * disposed, so a test builds one before touching Renderer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>Issue 4: the rendered map (ground, roads, bridge, tunnel, buildings, areas, props), roof and tree masks, exact buildings.</summary>
public class MapRenderingTests
{
    /// <summary>
    /// Matches by prefix on active objects only, so "Tree_10006" also counts any longer name that
    /// starts with it, and anything deactivated is left out.
    /// </summary>
    static List<Transform> All(string prefix) => Game.Active(prefix);

    static int Count(string prefix) => All(prefix).Count;

    /// <summary>
    /// Single throws unless exactly one MapRenderer exists, inactive ones included, so this only
    /// works after a Game has booted and before it is disposed.
    /// </summary>
    static MapRenderer Renderer =>
        UnityEngine.Object.FindObjectsByType<MapRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();

    /// <summary>Sets one of MapRenderer's inspector fields, as the Unity inspector would.</summary>
    static void Inspector(string field, object value) =>
        typeof(MapRenderer).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Renderer, value);

    /// <summary>The satellite image on a ground object, or null while it shows the plain fallback colour.</summary>
    static Texture2D Satellite(string ground) =>
        All(ground).FirstOrDefault()?.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetTexture("_BaseMap") as Texture2D;

    /// <summary>
    /// Counts the PNG files in the data folder's MapAssets/AutonomousMaskCache/&lt;kind&gt; folder;
    /// Directory.GetFiles throws if that folder was never created, so a passing count also shows
    /// the folder exists.
    /// </summary>
    static int MaskFiles(Game game, string kind) =>
        Directory.GetFiles(Path.Combine(game.DataDir, "MapAssets", "AutonomousMaskCache", kind), "*.png").Length;

    /// <summary>
    /// Reads the mesh's own bounds, in mesh space, so the object's transform scale plays no part in
    /// the height.
    /// </summary>
    static float Height(Transform t) => t.GetComponent<MeshFilter>().sharedMesh.bounds.size.y;

    /// <summary>
    /// World-space bounds of the renderer, used wherever a position has to be compared with other
    /// objects or with ray hits.
    /// </summary>
    static Bounds Box(Transform t) => t.GetComponent<MeshRenderer>().bounds;

    /// <summary>The heights where a ray straight down at p meets colliders named like one of the names.</summary>
    static float[] Hits(Vector3 p, params string[] names) =>
        Physics.RaycastAll(new Vector3(p.x, 1000f, p.z), Vector3.down, 2000f)
            .Where(h => names.Any(h.collider.name.StartsWith)).Select(h => h.point.y).ToArray();

    /// <summary>
    /// One drive to a road covers the seed tile and the tile streamed in after it; a second drive
    /// to a park covers the park, water and tree areas.
    /// </summary>
    [Fact]
    public void SeedAndStreamedTilesShowSatelliteGroundRoadsBridgeTunnelBuildingsAreasAndProps()
    {
        using (var game = new Game(null, StandIns.Prefs).AtMenu())
        {
            // Set before Drive so the map built afterwards sees the changed value.
            Inspector("useAutonomousRoofDetector", false);
            // Drive is true only once the speedometer's "km/h" shows, not when the menu reports
            // that it could not load.
            Assert.True(game.Drive("Wellington Road"));
            Assert.True(Count("Road_") > 3);
            Assert.True(Count("Intersection_") > 0);
            Assert.True(Count("CentreLine") > 0);
            Assert.True(Count("BridgeSupport_2000004") > 0);
            Assert.True(Count("PinBuilding_") > 5);
            Assert.True(Count("Tree_10006") > 0);   // OSM tree nodes
            Assert.True(Count("Lamp_20000") > 0);   // lamps along the roads
            Assert.True(Count("Tree_20000") > 0);   // roadside trees

            // The tunnel is in the tile north of the seed; the seed and that tile then get their hi-res satellite images.
            Assert.True(game.Until(() => Count("TunnelWallL_2000009") > 0, 60));

            // One ground from the seed's centre to each streamed tile's, no hole, no overlap; markings on their road, piers on the ground,
            // tunnel walls beside the tunnel road at its height.
            Vector3 seed = Box(All("GroundTerrain").Single()).center;
            // For each streamed tile, ten points at t = 0.05, 0.15 … 0.95 on the line from the
            // seed's centre to the tile's centre are probed; each downward ray must meet exactly
            // one ground collider, since zero hits means a hole and two means an overlap. The ray
            // starts at y = 1000 and runs 2000 m, so any ground between −1000 and 1000 is found.
            foreach (var tile in All("TileGround"))
                for (float t = 0.05f; t < 1f; t += 0.1f)
                    Assert.Single(Hits(Vector3.Lerp(seed, Box(tile).center, t), "GroundTerrain", "TileGround"));
            foreach (var marking in All("CentreLine").Concat(All("Zebra_")))
            {
                var v = marking.GetComponent<MeshFilter>().sharedMesh.vertices;
                // The first four vertices are averaged to give one quad's centre, then turned into
                // world space so it can be compared with world-space ray hits.
                Vector3 p = marking.TransformPoint((v[0] + v[1] + v[2] + v[3]) * 0.25f);   // the first dash or stripe
                Assert.Contains(Hits(p, "Road_", "Intersection_"), y => Mathf.Abs(y - p.y) < 2f);   // a crossing at a bridge's end reaches the road below
                var tri = marking.GetComponent<MeshFilter>().sharedMesh.triangles;
                // Only the first triangle's winding is checked; its cross product must point up.
                Assert.True(Vector3.Cross(v[tri[1]] - v[tri[0]], v[tri[2]] - v[tri[0]]).y > 0f);   // faces up, seen from above
            }
            // Single throws if the ray under the pier's centre meets no ground or more than one,
            // and the pier's lowest point must lie within 1.5 m of that one hit.
            foreach (var pier in All("BridgeSupport_"))
                Assert.Equal(Hits(Box(pier).center, "GroundTerrain", "TileGround").Single(), Box(pier).min.y, 1.5);   // piers stand at the deck's end points' ground
            var tunnel = Box(All("Road_2000009").Single());
            // Each tunnel wall's vertical range has to overlap the tunnel road's vertical range; a
            // wall entirely above or below it fails.
            Assert.All(All("TunnelWall"), w => Assert.True(Box(w).min.y < tunnel.max.y && Box(w).max.y > tunnel.min.y));
            // While a ground object shows its plain fallback colour, Satellite is null, the lifted
            // comparison null > 1000 is false, and Until keeps stepping frames for up to 120 s.
            Assert.True(game.Until(() => Satellite("GroundTerrain")?.width > 1000 && Satellite("TileGround")?.width > 1000, 120));
        }

        // The first Game was disposed at the end of its using block, so this one boots on a reset
        // engine with a fresh temporary data folder.
        using (var park = new Game(null, StandIns.Prefs).AtMenu())
        {
            Inspector("useAutonomousRoofDetector", false);
            Assert.True(park.Drive("Rust-en-Vrede Park"));
            Assert.True(Count("Area_2000024") > 0);  // park
            Assert.True(Count("Area_2000025") > 0);  // water
            Assert.True(Count("Tree_2000024") > 0);  // park trees
        }
    }

    /// <summary>What the mask log lines matching <paramref name="what"/> say they found, summed.</summary>
    static int Found(List<string> logs, string what) =>
        logs.Where(l => l.Contains(what)).Sum(l => int.Parse(Regex.Match(l, @": (\d+) found").Groups[1].Value));

    /// <summary>
    /// Log lines from two runs on the same data folder are summed: the first run builds the masks
    /// and must match the renderer's totals; the second must report the same counts as cache hits.
    /// </summary>
    [Fact]
    public void RoofAndTreeMasksAreCountedWrittenAndReadBackOnTheNextStart()
    {
        var logs = new List<string>();
        Application.LogCallback keep = (text, trace, type) => logs.Add(text);
        // logMessageReceived is static, so the handler is removed in the finally block; otherwise
        // later tests would keep adding to this list.
        Application.logMessageReceived += keep;
        try
        {
            using var game = new Game(null, StandIns.Prefs).AtMenu();
            Assert.True(game.Drive("Wellington Road"));
            // The seed's ground and the first streamed tile run both detectors on their hi-res satellite images.
            Assert.True(game.Until(() => logs.Any(l => l.Contains("tree mask built for GroundTerrain")) &&
                                         logs.Any(l => l.Contains("tree mask built for TileGround")), 180));
            // The substring match takes every "roof mask built" line, GroundTerrain and TileGround
            // alike, so the sum is compared with the renderer's running total. A matching line
            // without ": N found" gives an empty group and int.Parse throws.
            Assert.Equal(Found(logs, "roof mask built"), Renderer.TotalRoofsDetected);
            Assert.Equal(Found(logs, "tree mask built"), Renderer.TotalTreesDetected);
            int seedRoofs = Found(logs, "roof mask built for GroundTerrain"), seedTrees = Found(logs, "tree mask built for GroundTerrain");
            Assert.True(seedRoofs > 0 && seedTrees > 0);
            Assert.True(MaskFiles(game, "roof") > 0 && MaskFiles(game, "tree") > 0);

            // Cleared first so that the counts below come only from the restarted game.
            logs.Clear();
            // The same data folder as the first run means the mask PNGs written there are
            // available. This Game resets the engine, so Renderer now resolves to the new one.
            using var again = new Game(game.DataDir, StandIns.Prefs).AtMenu();
            Assert.True(again.Drive("Wellington Road"));
            Assert.Equal(seedRoofs, Found(logs, "roof mask cache hit for GroundTerrain"));
            Assert.Equal(seedTrees, Found(logs, "tree mask cache hit for GroundTerrain"));
            // Read straight after Drive returns, with no further frames stepped, so it is compared
            // with the seed's count alone.
            Assert.Equal(seedRoofs, Renderer.TotalRoofsDetected);
        }
        finally
        {
            Application.logMessageReceived -= keep;
        }
    }

    [Fact]
    public void ExactBuildingsStandAtTheirHeightsWithRoofsAndABrandSign()
    {
        using var game = new Game(null, StandIns.Prefs).AtMenu();
        // With the pin prototype turned off, the map must hold exact buildings and, as the next
        // check shows, no pin buildings.
        Inspector("usePinBuildingPrototype", false);
        Assert.True(game.Drive("Durbanville"));
        game.Frames(2);
        Assert.Equal(0, Count("PinBuilding_"));
        var checkers = All("ExactBuilding_2000030").Single();   // height=8
        var townHall = All("ExactBuilding_2000033").Single();   // height=12
        var clicks = All("ExactBuilding_2000031").Single();     // 2 retail levels
        // The int argument is a precision: both values are rounded to one decimal place before
        // they are compared.
        Assert.Equal(8f, Height(checkers), 1);
        Assert.Equal(12f, Height(townHall), 1);
        Assert.Equal(6.8f, Height(clicks), 1);
        var walls = checkers.GetComponent<MeshFilter>().sharedMesh;
        // Each submesh needs its own material slot; with one too few, the last wall or the roof
        // cap would have no material.
        Assert.Equal(walls.subMeshCount, checkers.GetComponent<MeshRenderer>().sharedMaterials.Length);  // each wall + the roof cap
        Assert.True(Count("Parapet_2000030") > 0);
        // Transform.Find looks only at direct children, so the brand sign has to be parented
        // straight to the building.
        var sign = checkers.Find("Sign_Checkers");
        Assert.InRange(sign.position.y, walls.bounds.min.y, walls.bounds.max.y);
        FacesOut(sign, Box(checkers));
        Assert.NotNull(clicks.Find("Sign_Clicks"));
        Assert.Null(townHall.Find("Sign_"));    // no brand, no sign

        // A footprint either way round: walls, collider sides, facade bearings and the sign all face outward.
        var square = new List<Vector3> { new(0, 0, 0), new(10, 0, 0), new(10, 0, 6), new(0, 0, 6) };
        // The box the square would fill at height 6: x 0..10, y 0..6, z 0..6, centre (5, 3, 3).
        var box = new Bounds(new Vector3(5, 3, 3), new Vector3(10, 6, 6));
        MethodInfo Method(string name) => typeof(MapRenderer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
        // The square is tried in both windings. Enumerable.Reverse returns a new sequence, while
        // List.Reverse would turn the list around in place and change the first pass's input.
        foreach (var footprint in new[] { square, Enumerable.Reverse(square).ToList() })
        {
            var collider = (Mesh)Method("BuildExtrudedPolygonMesh").Invoke(Renderer, new object[] { footprint, 6f, 0f });
            // Its last two slots stand for out parameters; Invoke writes the wall mesh into
            // args[3] and the face list into args[4].
            var args = new object[] { footprint, 6f, 0f, null, null };
            Method("BuildPerFaceWallMesh").Invoke(Renderer, args);
            foreach (var mesh in new[] { collider, (Mesh)args[3] })
            {
                var v = mesh.vertices;
                var t = mesh.triangles;
                for (int k = 0; k < t.Length; k += 3)
                {
                    Vector3 n = Vector3.Cross(v[t[k + 1]] - v[t[k]], v[t[k + 2]] - v[t[k]]);
                    // n is not normalised, so a vertical triangle has a y near zero whatever its
                    // size. For those, the direction from the box centre to the triangle's
                    // centroid must agree with n, which means the wall faces outward.
                    if (Mathf.Abs(n.y) < 0.01f)   // a wall
                        Assert.True(Vector3.Dot(n, (v[t[k]] + v[t[k + 1]] + v[t[k + 2]]) / 3f - box.center) > 0f);
                }
            }
            // The face records come back as an untyped list, so their fields are read by name
            // through reflection.
            foreach (var face in (System.Collections.IList)args[4])
            {
                Vector3 centroid = (Vector3)face.GetType().GetField("WorldCentroid").GetValue(face);
                float bearing = (float)face.GetType().GetField("OutwardBearing").GetValue(face);
                Vector3 outward = new Vector3(centroid.x - box.center.x, 0f, centroid.z - box.center.z);
                // Atan2(x, z) gives degrees clockwise from +Z toward +X, and DeltaAngle maps the
                // bearing into −180..180, so 270 compares as −90. Example: the face at x = 10 has
                // centroid (10, 3, 3), outward (5, 0, 0), Atan2(5, 0) = 90°.
                Assert.Equal(Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg, Mathf.DeltaAngle(0f, bearing), 1);
            }
            var shop = new GameObject("SignProbe");
            shop.AddComponent<SignageRenderer>().Initialize("Spar", Color.white, Color.red, footprint, 0f, 6f);
            game.Frames(1);
            FacesOut(shop.transform.Find("Sign_Spar"), box);
            // Destroy takes effect at the end of a frame; the next loop pass creates its own
            // probe.
            UnityEngine.Object.Destroy(shop);
        }
    }

    /// <summary>A sign stands outside its building's box and its drawn face looks away from the building.</summary>
    static void FacesOut(Transform sign, Bounds building)
    {
        var quad = sign.GetComponent<MeshFilter>().sharedMesh;
        var v = quad.vertices;
        var t = quad.triangles;
        // The first triangle's normal is turned by the sign's world rotation, so the test checks
        // the drawn front as it appears in the world.
        Vector3 front = sign.rotation * Vector3.Cross(v[t[1]] - v[t[0]], v[t[2]] - v[t[0]]);
        Vector3 p = sign.position;
        // Only x and z are checked; a sign beside the building at any height passes.
        Assert.True(p.x < building.min.x || p.x > building.max.x || p.z < building.min.z || p.z > building.max.z);
        Assert.True(Vector3.Dot(front, sign.position - building.center) > 0f);
    }

    [Fact]
    public void MaskBuildingsTakeTheirMeshesAlongWhenRemovedOrWhenTheMapIsCleared()
    {
        using var game = new Game();
        // The private map from host transform to mask-building root, filled here by hand so that
        // each removal path has something to remove.
        var roots = (Dictionary<Transform, GameObject>)typeof(MapRenderer)
            .GetField("_maskBuildingRootByHost", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Renderer);
        // Both removal paths run on the same renderer, each with a newly made host, root and mesh.
        foreach (string remove in new[] { "RemoveMaskSourcedBuildingsForHost", "ClearMap" })
        {
            var host = new GameObject("TileGround").transform;
            var root = new GameObject("MaskBuildings");
            var building = new GameObject("MaskBuilding_1");
            building.transform.SetParent(root.transform, false);
            var mesh = new Mesh();
            building.AddComponent<MeshFilter>().sharedMesh = mesh;
            roots[host] = root;
            var method = typeof(MapRenderer).GetMethod(remove, BindingFlags.NonPublic | BindingFlags.Instance);
            // The per-host removal takes the host as its single argument; ClearMap takes none.
            method.Invoke(Renderer, method.GetParameters().Length == 1 ? new object[] { host } : new object[0]);
            game.Frames(1);
            // Destroy is deferred, hence the frame stepped first; Unity's overloaded == then
            // reports both destroyed objects as null, so the root and its mesh must both be gone.
            Assert.True(root == null && mesh == null);
        }
    }

    [Fact]
    public void PinBuildingsAndRoofAddonsKeepTheirRoofShapeWhenTheFootprintTurns()
    {
        using var game = new Game();
        // A gabled house; a flat roof would give the same mean height at any angle and would prove
        // nothing.
        var house = new OSMWay { Id = 7, Building = "house", RoofShape = "gabled" };
        // A 30 x 10 m footprint, along X and turned a quarter and a twelfth round its centre.
        List<Vector3> Footprint(float turn) => new[] { new Vector3(-15, 0, -5), new Vector3(15, 0, -5), new Vector3(15, 0, 5), new Vector3(-15, 0, 5) }
            .Select(p => Quaternion.Euler(0f, turn, 0f) * p + new Vector3(100f, 0f, 50f)).ToList();
        // Rotating about the origin before the offset to (100, 0, 50) turns the footprint about
        // its own centre.
        Mesh Build(string name, List<Vector3> footprint) => (Mesh)typeof(MapRenderer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Renderer, new object[] { house, footprint, 0f, 6f, 2f });
        // With the gable's ridge lying along one axis, a builder that flattened the roof for a
        // turned footprint would lower the mean vertex height.
        float MeanY(Mesh mesh) => mesh.vertices.Average(v => v.y);

        foreach (string builder in new[] { "BuildPinBuildingMesh", "BuildPinRoofMesh" })
        {
            // The 0° result is the reference; 90° and 30° must come within 0.1 m of it for both
            // the building and the roof builder.
            float along = MeanY(Build(builder, Footprint(0f)));
            Assert.Equal(along, MeanY(Build(builder, Footprint(90f))), 0.1f);   // the gable keeps its rise, not flattened at the ends
            Assert.Equal(along, MeanY(Build(builder, Footprint(30f))), 0.1f);
        }
    }

    /// <summary>A 512 px aerial picture at the satellite tiles' scale (~0.25 m a pixel): noisy grass, a road, roofs, tree crowns.</summary>
    static Texture2D Aerial(IEnumerable<(int x, int y, int w, int h, uint rgb)> rects, IEnumerable<(int x, int y)> trees)
    {
        const int size = 512;
        // A fixed seed gives the same noise on every run, so the detector counts cannot change
        // from run to run.
        var rnd = new System.Random(1);
        var px = new Color32[size * size];
        Color32 C(uint c, int noise)
        {
            // One offset, drawn uniformly from −noise..noise, is added to all three channels, each
            // clamped to 0..255: noise 8 moves a channel by up to 8 either way.
            int d = noise > 0 ? rnd.Next(2 * noise + 1) - noise : 0;
            return new Color32((byte)Math.Clamp((int)(c >> 16 & 255) + d, 0, 255), (byte)Math.Clamp((int)(c >> 8 & 255) + d, 0, 255),
                (byte)Math.Clamp((int)(c & 255) + d, 0, 255), 255);
        }
        // Grass fills every pixel first; index y * 512 + x is row-major, with row 0 the bottom row
        // as SetPixels32 lays it out.
        for (int i = 0; i < px.Length; i++) px[i] = C(0x8C9A5E, 8);
        // Rectangles are painted flat, with no noise, over the grass and cover rows y0..y0+h−1 and
        // columns x0..x0+w−1.
        foreach (var (x0, y0, w, h, rgb) in rects)
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++) px[y * size + x] = C(rgb, 0);
        // Crowns are disks of radius 10 (distance squared ≤ 100), drawn last with ±20 noise, so
        // they cover anything painted beneath them.
        foreach (var (cx, cy) in trees)
            for (int y = cy - 10; y <= cy + 10; y++)
                for (int x = cx - 10; x <= cx + 10; x++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= 100) px[y * size + x] = C(0x2A4F20, 20);
        var tex = new Texture2D(size, size);
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Any nonzero alpha counts as marked; the pixel is read with the same row-major indexing the
    /// picture was written with.
    /// </summary>
    static bool Marked(Texture2D mask, int x, int y) => mask.GetPixels32()[y * mask.width + x].a > 0;

    [Fact]
    public void DetectorsMarkDrawnRoofsAndTreeCrownsButNotRoadGrassOrRoofsUnderTheRoadMask()
    {
        using var game = new Game();
        var roofs = new[] { (60, 60, 48, 36, 0xB0573Au), (200, 70, 40, 40, 0x8C8C8Cu), (340, 330, 56, 34, 0xB0573Au), (100, 380, 44, 32, 0x6A6A6Au) };
        var road = (0, 240, 512, 40, 0x5E5E5Eu);
        var trees = new[] { (420, 80), (450, 150), (300, 180) };
        var aerial = Aerial(roofs.Append(road), trees);
        MethodInfo Detector(string name) => typeof(MapRenderer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
        (int count, Texture2D mask) Roofs(Texture2D roadMask)
        {
            // The fourth and fifth slots are out parameters for the mask and the count, read back
            // from the array after Invoke.
            var args = new object[] { aerial, roadMask, 0.0625, null, 0 };
            Detector("TryBuildAutonomousRoofMaskTexture").Invoke(Renderer, args);
            return ((int)args[4], (Texture2D)args[3]);
        }

        var (roofCount, roofMask) = Roofs(null);
        Assert.Equal(4, roofCount);
        // Each roof is tested at its centre: x + w/2, y + h/2.
        Assert.All(roofs, r => Assert.True(Marked(roofMask, r.Item1 + r.Item3 / 2, r.Item2 + r.Item4 / 2)));
        // (250, 260) lies in the road band, which covers rows 240..279 across the whole width.
        Assert.False(Marked(roofMask, 250, 260));   // road
        Assert.False(Marked(roofMask, 10, 10));     // grass
        Assert.False(Marked(roofMask, 420, 80));    // tree crown

        // The road mask baked from the map keeps a roof-like patch on the road out of the roofs.
        var onRoad = new Color32[512 * 512];
        // The white patch covers rows 60..95 and columns 60..107, exactly the first roof (60, 60,
        // 48, 36), so the count must drop from 4 to 3.
        for (int y = 60; y < 96; y++)
            for (int x = 60; x < 108; x++) onRoad[y * 512 + x] = new Color32(255, 255, 255, 255);
        var roadMask = new Texture2D(512, 512);
        roadMask.SetPixels32(onRoad);
        Assert.Equal(3, Roofs(roadMask).count);

        var treeArgs = new object[] { aerial, null, 0 };
        // The tree detector takes no road mask; its out slots for the mask and the count come back
        // in treeArgs[1] and treeArgs[2].
        Detector("TryBuildAutonomousTreeMaskTexture").Invoke(Renderer, treeArgs);
        var treeMask = (Texture2D)treeArgs[1];
        Assert.Equal(3, (int)treeArgs[2]);
        Assert.All(trees, t => Assert.True(Marked(treeMask, t.Item1, t.Item2)));
        // (84, 78) lies inside the first roof, which spans columns 60..107 and rows 60..95.
        Assert.False(Marked(treeMask, 84, 78));     // roof
        Assert.False(Marked(treeMask, 10, 10));     // grass
    }

    [Fact]
    public void ASatelliteCropWhoseSourceTilesFailIsNeitherReturnedNorCached()
    {
        using var game = new Game();   // every tile server is a closed port
        var loader = new GameObject("Sat").AddComponent<SatelliteTileLoader>();
        // A 1 px texture acts as the "not called back yet" value, so Until waits for the callback
        // to supply either null or a real image.
        Texture2D crop = new Texture2D(1, 1);
        loader.StartCoroutine(loader.FetchTerrainTile(-33.8325, 18.6475, 0.001, tex => crop = tex));
        Assert.True(game.Until(() => crop == null || crop.width > 1));
        Assert.Null(crop);
        // Directory.GetFiles throws if SatelliteCache is missing, so this also requires the folder
        // to exist, only without any terr5_ file.
        Assert.Empty(Directory.GetFiles(Path.Combine(game.DataDir, "MapAssets", "SatelliteCache"), "terr5_*"));
    }

    [Fact]
    public void NearestRoadPointAndNameLookPastTheQueryCell()
    {
        using var game = new Game();
        var r = Renderer;
        // A far road in the query's own 40 m cell and a nearer one just over the border in the next cell.
        var lines = new[] { (new Vector3(0f, 0f, 5f), new Vector3(0f, 0f, 35f), "Far Road"), (new Vector3(45f, 0f, 0f), new Vector3(45f, 0f, 40f), "Near Road") };
        foreach (var (a, b, name) in lines)
        {
            // The index passed is the count before the line is added, so the grid entry, the
            // centre line and the road name all share one index.
            typeof(MapRenderer).GetMethod("AddSegmentToGrid", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(r, new object[] { a, b, r.GetRoadCenterLines().Count, 0 });
            r.GetRoadCenterLines().Add(new List<Vector3> { a, b });
            r.GetRoadNames().Add(name);
        }
        // The query sits 25 m from the far road at x = 0 and 20 m from the near road at x = 45.
        // The near road lies in the next 40 m cell, so the lookup has to search past the query's
        // own cell to return 20.
        var query = new Vector3(25f, 0f, 20f);
        Assert.Equal(20f, r.GetNearestRoadPoint(query).dist, 3);
        Assert.Equal("Near Road", r.GetNearestRoadName(query));
    }

    [Fact]
    public void FootprintPixelTestCountsEdgesThatRunDownward()
    {
        var inside = typeof(MapRenderer).GetMethod("PointInPolygonXY", BindingFlags.NonPublic | BindingFlags.Static);
        var triangle = new List<Vector2> { new Vector2(0f, 0f), new Vector2(10f, 0f), new Vector2(5f, 10f) };
        // (5, 5) lies inside the triangle.
        Assert.True((bool)inside.Invoke(null, new object[] { triangle, 5f, 5f }));
        // At y = 5 the right edge from (10, 0) to (5, 10) is at x = 7.5, so x = 9 lies outside.
        Assert.False((bool)inside.Invoke(null, new object[] { triangle, 9f, 5f }));
    }
}
