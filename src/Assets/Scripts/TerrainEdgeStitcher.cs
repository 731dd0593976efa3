/*
 * Removes height steps at the seams between square grid ground meshes of neighbouring terrain
 * tiles. Tiles are found by child name under a streamer transform ("Tile_{tx}_{tz}"), and each
 * tile's ground mesh is found by name. Three entry points cover the whole loaded grid in repeated
 * passes, one central ground mesh against its four neighbours, and one newly loaded tile against
 * its neighbours. All three hand each west/east pair to StitchHorizontalEdges and each south/north
 * pair to StitchVerticalEdges. Those two match edge vertices by world position, give each matched
 * pair their average height, write the vertices back, and refresh bounds, normals and any
 * MeshCollider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Seam closer for streamed and on-demand overhang terrain tiles that share square <c>subdiv</c>×<c>subdiv</c>
/// grids but are built as separate MeshFilters (no shared vertex buffer).
///
/// Heights are averaged along edges where neighboring tiles share world XZ support. Outer map bounds
/// keep their terraced shape; this pass only blends interior seams between neighbor cells.
/// </summary>
public static class TerrainEdgeStitcher
{
    /// <summary>
    /// Paired edge vertices more than 30 m apart in XZ are treated as not sharing a seam and are
    /// left alone.
    /// </summary>
    private const float MaxSeamPairDistanceM = 30f;
    /// <summary>
    /// Stitch seams across the full streamed ring.
    ///
    /// A single pass only averages *adjacent* edges at each tile boundary in sequence,
    /// which leaves a compounded small step at the far corners. Several passes let the
    /// heights converge to a shared boundary.
    /// </summary>
    public static int StitchStreamedTileGrid(Transform mapStreamer, int subdiv, int passes = 3)
    {
        if (mapStreamer == null || subdiv < 1) return 0;

        // The pass count is forced into 1–8.
        passes = Mathf.Clamp(passes, 1, 8);

        // Capture tile roots by grid key once, then relax repeatedly in a deterministic order.
        var roots = new Dictionary<(int tx, int tz), GameObject>(256);
        // Only direct children whose names parse as tile keys are used; if two children parse to
        // the same key, the later one wins.
        foreach (Transform t in mapStreamer)
        {
            if (TryParseTileKey(t.name, out int tx, out int tz))
                roots[(tx, tz)] = t.gameObject;
        }

        int applications = 0;
        // Keys are sorted by tx, then tz, so the order of the in-place averaging, and therefore
        // the result, does not depend on dictionary order.
        var keys = new List<(int tx, int tz)>(roots.Keys);
        keys.Sort((a, b) =>
        {
            int c = a.tx.CompareTo(b.tx);
            return c != 0 ? c : a.tz.CompareTo(b.tz);
        });

        for (int pass = 0; pass < passes; pass++)
        {
            foreach (var key in keys)
            {
                var (tx, tz) = key;
                if (!roots.TryGetValue(key, out GameObject root)) continue;

                // Each tile stitches only its east (+x) and north (+z) neighbour, so every shared
                // edge is handled once per pass. The count grows for each successful edge in each
                // pass: a 2×2 grid has 4 shared edges, so 3 passes give up to 12.
                if (roots.TryGetValue((tx + 1, tz), out GameObject east) &&
                    TryGetTileGround(root, out MeshFilter mfA) &&
                    TryGetTileGround(east, out MeshFilter mfB) &&
                    StitchHorizontalEdges(mfA, mfB, subdiv))
                {
                    applications++;
                }

                if (roots.TryGetValue((tx, tz + 1), out GameObject north) &&
                    TryGetTileGround(root, out MeshFilter mfA2) &&
                    TryGetTileGround(north, out MeshFilter mfB2) &&
                    StitchVerticalEdges(mfA2, mfB2, subdiv))
                {
                    applications++;
                }
            }
        }

        if (applications > 0)
        {
            Debug.Log($"[TerrainEdgeStitcher] Knit streamed tile seam pass(es) ×{passes} → {applications} edge application(s) (subdiv={subdiv}).");
        }

        return applications;
    }

    /// <summary>
    /// Average the single overhang ground mesh against up to four surrounding streamed tiles.
    /// Call once after the ring tenants finish loading. One O(ring) dictionary build.
    /// </summary>
    public static int StitchCentreGroundToRing(Transform groundParent, Transform mapStreamer,
        int centreTx, int centreTz, int subdiv)
    {
        if (groundParent == null || mapStreamer == null || subdiv < 1) return 0;

        // The central mesh is the MeshFilter on the "GroundTerrain" child; without it nothing is
        // stitched.
        MeshFilter groundMf = GetGroundTerrainMeshFilter(groundParent);
        if (groundMf == null) return 0;

        var roots = new Dictionary<(int tx, int tz), GameObject>(256);
        foreach (Transform t in mapStreamer)
        {
            if (TryParseTileKey(t.name, out int tx, out int tz))
                roots[(tx, tz)] = t.gameObject;
        }

        int n = 0;
        // The argument order always puts the west or south mesh first, as the stitch methods
        // expect; each side that succeeds adds 1, for at most 4.
        if (roots.TryGetValue((centreTx + 1, centreTz), out GameObject east) &&
            TryGetTileGround(east, out MeshFilter mfEast))
            n += StitchHorizontalEdges(groundMf, mfEast, subdiv) ? 1 : 0;

        if (roots.TryGetValue((centreTx - 1, centreTz), out GameObject west) &&
            TryGetTileGround(west, out MeshFilter mfWest))
            n += StitchHorizontalEdges(mfWest, groundMf, subdiv) ? 1 : 0;

        if (roots.TryGetValue((centreTx, centreTz + 1), out GameObject north) &&
            TryGetTileGround(north, out MeshFilter mfNorth))
            n += StitchVerticalEdges(groundMf, mfNorth, subdiv) ? 1 : 0;

        if (roots.TryGetValue((centreTx, centreTz - 1), out GameObject south) &&
            TryGetTileGround(south, out MeshFilter mfSouth))
            n += StitchVerticalEdges(mfSouth, groundMf, subdiv) ? 1 : 0;

        if (n > 0)
            Debug.Log($"[TerrainEdgeStitcher] Knit centre ring: {n} edge(s) to surrounding tiles.");

        return n;
    }

    private static MeshFilter GetGroundTerrainMeshFilter(Transform groundParent)
    {
        Transform gt = groundParent.Find("GroundTerrain");
        return gt != null ? gt.GetComponent<MeshFilter>() : null;
    }

    public static void StitchLoadedTileWithNeighbors(Transform mapStreamer, int tx, int tz, int subdiv)
    {
        if (mapStreamer == null || subdiv < 1) return;

        // Nothing happens unless the tile itself and its ground mesh exist. Neighbours are looked
        // up by name with Find on every pass, and the results of the stitches are ignored.
        if (!TryFindTileRoot(mapStreamer, tx, tz, out GameObject self) ||
            !TryGetTileGround(self, out MeshFilter mfSelf))
            return;

        // Repeat a few times so the averaged edges converge.
        for (int pass = 0; pass < 3; pass++)
        {
            if (TryFindTileRoot(mapStreamer, tx + 1, tz, out GameObject east) &&
                TryGetTileGround(east, out MeshFilter mfEast))
                StitchHorizontalEdges(mfSelf, mfEast, subdiv);

            if (TryFindTileRoot(mapStreamer, tx - 1, tz, out GameObject west) &&
                TryGetTileGround(west, out MeshFilter mfWest))
                StitchHorizontalEdges(mfWest, mfSelf, subdiv);

            if (TryFindTileRoot(mapStreamer, tx, tz + 1, out GameObject north) &&
                TryGetTileGround(north, out MeshFilter mfNorth))
                StitchVerticalEdges(mfSelf, mfNorth, subdiv);

            if (TryFindTileRoot(mapStreamer, tx, tz - 1, out GameObject south) &&
                TryGetTileGround(south, out MeshFilter mfSouth))
                StitchVerticalEdges(mfSouth, mfSelf, subdiv);
        }
    }

    private static bool TryFindTileRoot(Transform mapStreamer, int tx, int tz, out GameObject go)
    {
        go = null;
        // Transform.Find with a plain name searches only direct children, so tiles must sit right
        // under the streamer.
        Transform t = mapStreamer.Find($"Tile_{tx}_{tz}");
        if (t == null) return false;
        go = t.gameObject;
        return true;
    }

    private static bool TryGetTileGround(GameObject tileRoot, out MeshFilter mf)
    {
        mf = null;
        // A "TileGround" child with a mesh is preferred. Otherwise a MeshFilter on
        // "TileGroundFlat" is used, then the first one below it, inactive children included.
        Transform gt = tileRoot.transform.Find("TileGround");
        if (gt != null)
        {
            mf = gt.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
                return true;
        }

        // Fall back to the flattened ground mesh named "TileGroundFlat" (or a mesh beneath it).
        gt = tileRoot.transform.Find("TileGroundFlat");
        if (gt == null) return false;

        mf = gt.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return true;

        mf = gt.GetComponentInChildren<MeshFilter>(true);
        return mf != null && mf.sharedMesh != null;
    }

    /// <summary>
    /// Example: "Tile_3_-2" gives rest "3_-2", sep 1, tx 3, tz -2. "Tile_3_4_x" fails, because
    /// "4_x" is not an integer.
    /// </summary>
    private static bool TryParseTileKey(string name, out int tx, out int tz)
    {
        tx = tz = 0;
        if (string.IsNullOrEmpty(name) || !name.StartsWith("Tile_", StringComparison.Ordinal))
            return false;

        string rest = name.Substring(5);
        int sep = rest.IndexOf('_');
        if (sep < 0) return false;

        return int.TryParse(rest.Substring(0, sep), out tx) &&
               int.TryParse(rest.Substring(sep + 1), out tz);
    }

    private static bool StitchHorizontalEdges(MeshFilter westMF, MeshFilter eastMF, int subdiv)
    {
        // Vertices are taken to be row-major: index = j × gridSide + i, with (subdiv+1)² vertices.
        // Meshes of any other size are rejected below.
        int gridSide = subdiv + 1;
        // Reading .mesh gives each filter its own mesh instance, so edits here do not change a
        // mesh shared with other tiles.
        Mesh westMesh = westMF.mesh;
        Mesh eastMesh = eastMF.mesh;
        if (westMesh == null || eastMesh == null)
            return false;

        Vector3[] westVerts = westMesh.vertices;
        Vector3[] eastVerts = eastMesh.vertices;
        if (westVerts.Length != eastVerts.Length || westVerts.Length != gridSide * gridSide)
            return false;

        Transform wT = westMF.transform;
        Transform eT = eastMF.transform;

        // Pair east column i=0 with west column i=subdiv by world Z (tile origins are axis-aligned on the grid).
        var westColumn = new List<(int idx, Vector3 world)>(subdiv + 1);
        var eastColumn = new List<(int idx, Vector3 world)>(subdiv + 1);
        for (int j = 0; j <= subdiv; j++)
        {
            // The west tile's last column is paired with the east tile's first column. For subdiv
            // 4, gridSide is 5, so west indices are 4, 9, 14, 19, 24 and east indices are 0, 5,
            // 10, 15, 20.
            int wi = j * gridSide + subdiv;
            int ei = j * gridSide;
            westColumn.Add((wi, wT.TransformPoint(westVerts[wi])));
            eastColumn.Add((ei, eT.TransformPoint(eastVerts[ei])));
        }

        // Sorting both columns by world Z pairs vertices by position instead of by index, so a
        // tile whose rows run the other way still matches up.
        westColumn.Sort((a, b) => a.world.z.CompareTo(b.world.z));
        eastColumn.Sort((a, b) => a.world.z.CompareTo(b.world.z));
        if (westColumn.Count != eastColumn.Count) return false;

        int touched = 0;
        for (int k = 0; k < westColumn.Count; k++)
        {
            var a = westColumn[k].world;
            var b = eastColumn[k].world;

            // Different neighbor cells have different world extents. Only
            // rim seams that still overlap in XZ.
            float dxz = new Vector2(a.x - b.x, a.z - b.z).magnitude;
            if (dxz > MaxSeamPairDistanceM)
                continue;

            // Example: heights 10 and 12 both become 11. Only the world Y changes; converting back
            // through each tile's own transform keeps the result right when the tiles have
            // different positions or scales.
            float avg = (a.y + b.y) * 0.5f;
            a.y = avg;
            b.y = avg;
            westVerts[westColumn[k].idx] = wT.InverseTransformPoint(a);
            eastVerts[eastColumn[k].idx] = eT.InverseTransformPoint(b);
            touched++;
        }

        // When no pair is close enough, neither mesh is written and the caller sees false.
        if (touched == 0)
            return false;

        // .vertices returns a copy, so the edited arrays must be assigned back before bounds and
        // normals are recalculated.
        westMesh.vertices = westVerts;
        eastMesh.vertices = eastVerts;
        westMesh.RecalculateBounds();
        eastMesh.RecalculateBounds();
        westMesh.RecalculateNormals();
        eastMesh.RecalculateNormals();
        RefreshCollider(westMF);
        RefreshCollider(eastMF);
        return true;
    }

    private static bool StitchVerticalEdges(MeshFilter southMF, MeshFilter northMF, int subdiv)
    {
        int gridSide = subdiv + 1;
        Mesh southMesh = southMF.mesh;
        Mesh northMesh = northMF.mesh;
        if (southMesh == null || northMesh == null)
            return false;

        Vector3[] southVerts = southMesh.vertices;
        Vector3[] northVerts = northMesh.vertices;
        if (southVerts.Length != northVerts.Length || southVerts.Length != gridSide * gridSide)
            return false;

        Transform sT = southMF.transform;
        Transform nT = northMF.transform;

        // Pair north row i=0 with south row i=subdiv by world X.
        var southRow = new List<(int idx, Vector3 world)>(subdiv + 1);
        var northRow = new List<(int idx, Vector3 world)>(subdiv + 1);
        for (int j = 0; j <= subdiv; j++)
        {
            // The south tile's top row (j = subdiv) is paired with the north tile's bottom row;
            // for subdiv 4 that is south 20–24 against north 0–4, matched after sorting both by
            // world X.
            int si = subdiv * gridSide + j;
            int ni = j;
            southRow.Add((si, sT.TransformPoint(southVerts[si])));
            northRow.Add((ni, nT.TransformPoint(northVerts[ni])));
        }

        southRow.Sort((a, b) => a.world.x.CompareTo(b.world.x));
        northRow.Sort((a, b) => a.world.x.CompareTo(b.world.x));
        if (southRow.Count != northRow.Count) return false;

        int touched = 0;
        for (int k = 0; k < southRow.Count; k++)
        {
            var a = southRow[k].world;
            var b = northRow[k].world;

            // Different neighbor cells have different world extents. Only
            // rim seams that still overlap in XZ.
            float dxz = new Vector2(a.x - b.x, a.z - b.z).magnitude;
            if (dxz > MaxSeamPairDistanceM)
                continue;

            // Same averaging as the east–west case, here along the row both tiles share.
            float avg = (a.y + b.y) * 0.5f;
            a.y = avg;
            b.y = avg;
            southVerts[southRow[k].idx] = sT.InverseTransformPoint(a);
            northVerts[northRow[k].idx] = nT.InverseTransformPoint(b);
            touched++;
        }

        if (touched == 0)
            return false;

        // The arrays are written back and bounds and normals refreshed, as in
        // StitchHorizontalEdges.
        southMesh.vertices = southVerts;
        northMesh.vertices = northVerts;
        southMesh.RecalculateBounds();
        northMesh.RecalculateBounds();
        southMesh.RecalculateNormals();
        northMesh.RecalculateNormals();
        RefreshCollider(southMF);
        RefreshCollider(northMF);
        return true;
    }

    private static void RefreshCollider(MeshFilter mf)
    {
        var col = mf.GetComponent<MeshCollider>();
        if (col == null) return;
        // Clearing sharedMesh before setting it again makes the MeshCollider rebuild from the
        // edited vertices; reassigning the same mesh alone would not update it.
        col.sharedMesh = null;
        col.sharedMesh = mf.mesh;
    }
}
