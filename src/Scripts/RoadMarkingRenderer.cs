using System.Collections.Generic;
using UnityEngine;

//  RoadMarkingRenderer
//  -------------------
//  Procedurally builds flat 3D marking meshes and attaches them as child objects
//  of road GameObjects.
//
//  Features
//  ────────
//  • Centre line on major roads with lanes ≥ 2:
//    dashed yellow on two-way roads, solid white on one-way roads (oneway = yes)
//  • Zebra crossings at intersection nodes on all non-footpath roads
//
//  All marking geometry is pure white (or yellow) so the shader can use a
//  simple _BaseColor write. The markings are lifted 0.018 units
//  above the road surface to prevent Z-fighting.
//
//  Coordinate convention: X/Z are planar, Y is altitude.
//
public static class RoadMarkingRenderer {

    // ── Constants ──────────────────────────────────────────────────────────────

    // Amount to lift markings above the road surface (in world units = metres)
    private const float MarkingLift = 0.018f;

    // Dash phase lengths (metres along road centreline)
    private const float DashLength  = 3.0f;
    private const float DashGap     = 3.0f;

    // Centre-line stroke width (metres)
    private const float CentreLineWidth = 0.14f;

    // Zebra crossing stripe dimensions
    private const float ZebraStripeWidth = 0.44f;   // cross-road width of each stripe
    private const float ZebraGap         = 0.30f;   // gap between stripes along travel
    private const int   ZebraStripeCount = 6;

    // Stop-line width
    private const float StopLineWidth = 0.22f;

    // Shared materials — created once and reused.
    private static Material _matWhite;
    private static Material _matYellow;

    // ── Public entry point ─────────────────────────────────────────────────────

    //
    //  Adds centre-line and zebra-crossing markings to a road that is already
    //  loaded in the scene.
    //
    //  Parameters
    //  ----------
    //  parent          Road GameObject transform (markings become child objects).
    //  road            OSM way record (provides lanes, oneway, highway type).
    //  centerline      World-space centre-line points (their Y is the ground height under the road).
    //  roadWidth       Calculated surface width in metres.
    //  surfaceY        Height of the road surface above the centre-line points.
    //  intersectionNodeIds  Set of OSM node IDs that are road intersections.
    //  mapData         Loaded map data — queried for node lookups.
    //
    public static void AddMarkings(Transform parent,
                                   OSMWay road,
                                   List<Vector3> centerline,
                                   float roadWidth,
                                   float surfaceY,
                                   HashSet<long> intersectionNodeIds,
                                   OSMMapData mapData) {
        // A single point gives no segment to draw along, so nothing is built.
        if (centerline == null || centerline.Count < 2)
            return;

        // Must run before any mesh is spawned, since both helpers read the shared material fields.
        EnsureMaterials();

        // Added to every point's Y, so markings sit surfaceY + 0.018 above the ground under the
        // road.
        float lift = surfaceY + MarkingLift;
        // Missing or non-numeric lane values become 1, which rules out a centre line.
        int lanes = ParseLaneCount(road.Lanes);
        bool isMajorRoad = IsMajorRoad(road.Highway);
        bool isFootpath  = IsFootpath(road.Highway);

        // A null or unlisted highway value is not a footpath, so such ways still get zebra
        // crossings.
        if (isFootpath)
            return; // Footpaths have no road markings.

        // ── Centre line ──
        if (lanes >= 2 && isMajorRoad) {
            // Any other oneway value, such as "-1", is treated as two-way and gets dashes.
            AddCentreLine(parent, centerline, lift, road.Oneway == "yes");
        }

        // ── Zebra crossings at intersection nodes ──
        AddZebraCrossings(parent, road, centerline, roadWidth, lift, intersectionNodeIds, mapData);
    }

    // ── Centre line ───────────────────────────────────────────────────────────

    private static void AddCentreLine(Transform parent,
                                      List<Vector3> centerline,
                                      float lift,
                                      bool oneway) {
        bool twoWay  = !oneway;
        Material mat = twoWay ? _matYellow : _matWhite;
        float halfW  = CentreLineWidth * 0.5f;

        // Build as a list of dash rectangles along the centreline.
        // The dash phase carries over from one segment to the next.
        List<Vector3>  verts = new List<Vector3>();
        List<Vector2>  uvs   = new List<Vector2>();
        List<int>      tris  = new List<int>();

        // This is the distance along the whole polyline, so the dash pattern runs on across
        // vertices. A 4 m segment ends 1 m into a gap, so the next segment opens with the
        // remaining 2 m of gap.
        float accumulated = 0f;

        for (int i = 0; i < centerline.Count - 1; i++) {
            Vector3 a = new Vector3(centerline[i].x,     centerline[i].y + lift, centerline[i].z);
            Vector3 b = new Vector3(centerline[i+1].x,   centerline[i+1].y + lift, centerline[i+1].z);

            // A repeated point gives a zero direction and zero length, so the dashed loop adds
            // nothing for it.
            Vector3 dir = (b - a).normalized;
            // Perpendicular to the travel direction, in XZ plane
            Vector3 perp = new Vector3(-dir.z, 0f, dir.x) * halfW;

            float segLen = Vector3.Distance(a, b);

            if (!twoWay) {
                // Solid line — no dashing
                AppendQuad(verts, uvs, tris,
                           a + perp, a - perp,
                           b + perp, b - perp);
                accumulated += segLen;
                continue;
            }

            // Dashed line (yellow, two-way road)
            float t = 0f;
            while (t < segLen) {
                // Phase lies in [0, 6): values below 3 are dash, the rest is gap. At 7.5 m along,
                // phase is 1.5, so 1.5 m of dash remain.
                float phase = accumulated % (DashLength + DashGap);
                float remaining;
                Vector3 start, end;

                if (phase < DashLength) {
                    // The dash is clipped at the segment end, and the rest continues on the next
                    // segment through accumulated.
                    remaining = Mathf.Min(DashLength - phase, segLen - t);
                    start = a + dir * t;
                    end   = a + dir * (t + remaining);
                    AppendQuad(verts, uvs, tris,
                               start + perp, start - perp,
                               end   + perp, end   - perp);
                    t += remaining;
                    accumulated += remaining;
                } else {
                    remaining = Mathf.Min((DashLength + DashGap) - phase, segLen - t);
                    t += remaining;
                    accumulated += remaining;
                }
            }
        }

        if (verts.Count == 0) return;

        SpawnMarkingMesh("CentreLine", parent, verts, uvs, tris, mat);
    }

    // ── Zebra crossings ───────────────────────────────────────────────────────

    private static void AddZebraCrossings(Transform parent,
                                          OSMWay road,
                                          List<Vector3> centerline,
                                          float roadWidth,
                                          float lift,
                                          HashSet<long> intersectionNodeIds,
                                          OSMMapData mapData) {
        if (intersectionNodeIds == null || intersectionNodeIds.Count == 0)
            return;

        // Walk the way's node list; each node that is an intersection gets a crossing.
        // The centerline index is taken to match the node index.
        for (int i = 0; i < road.NodeIds.Count; i++) {
            long nodeId = road.NodeIds[i];
            if (!intersectionNodeIds.Contains(nodeId)) continue;
            // Only presence in Nodes is checked. The crossing is placed at centreline[i], not at
            // the node's coordinates.
            if (!mapData.Nodes.TryGetValue(nodeId, out _)) continue;
            if (i >= centerline.Count) continue;

            Vector3 crossingCentre = new Vector3(centerline[i].x, centerline[i].y + lift, centerline[i].z);

            // Determine travel direction at this node
            Vector3 travelDir;
            // Uses the incoming segment, or the outgoing one for the first node.
            if (i > 0 && i < centerline.Count)
                travelDir = (centerline[i] - centerline[i - 1]).normalized;
            else if (i + 1 < centerline.Count)
                travelDir = (centerline[i + 1] - centerline[i]).normalized;
            else
                continue;

            AddZebraAt(parent, crossingCentre, travelDir, roadWidth, i, road.Id);
        }
    }

    private static void AddZebraAt(Transform parent,
                                   Vector3 centre,
                                   Vector3 roadHeading,
                                   float roadWidth,
                                   int nodeIndex,
                                   long roadId) {
        // Cross-road / lateral direction
        Vector3 lateral = new Vector3(-roadHeading.z, 0f, roadHeading.x);
        Vector3 travel  = roadHeading;
        // A 0.1 m overhang on each side makes the stripes reach just past the road edge.
        float halfRoad  = roadWidth * 0.5f + 0.1f;

        float stripePitch = ZebraStripeWidth + ZebraGap;
        // 6 × 0.44 + 5 × 0.30 = 4.14 m along travel. The start offset of −2.07 centres the block
        // on the node.
        float totalLength = ZebraStripeCount * ZebraStripeWidth + (ZebraStripeCount - 1) * ZebraGap;

        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uvs   = new List<Vector2>();
        List<int>     tris  = new List<int>();

        float startOffset = -totalLength * 0.5f;

        for (int s = 0; s < ZebraStripeCount; s++) {
            // Stripes step 0.74 m. The last one spans 1.63 to 2.07, the block's far edge.
            float stripeStart = startOffset + s * stripePitch;
            float stripeEnd   = stripeStart + ZebraStripeWidth;

            Vector3 xStart = centre + lateral * (-halfRoad) + travel * stripeStart;
            Vector3 xEnd   = centre + lateral * ( halfRoad) + travel * stripeStart;
            Vector3 yStart = centre + lateral * (-halfRoad) + travel * stripeEnd;
            Vector3 yEnd   = centre + lateral * ( halfRoad) + travel * stripeEnd;

            // Uses the same corner order as the centre line (+lateral first), so triangles wind
            // clockwise seen from above and face up in Unity.
            AppendQuad(verts, uvs, tris, xEnd, xStart, yEnd, yStart);
        }

        if (verts.Count > 0)
            SpawnMarkingMesh($"Zebra_{roadId}_{nodeIndex}", parent, verts, uvs, tris, _matWhite);
    }

    // ── Mesh helpers ──────────────────────────────────────────────────────────

    // Appends a flat quad (two triangles) using four world-space corners.
    private static void AppendQuad(List<Vector3> verts,
                                   List<Vector2> uvs,
                                   List<int>     tris,
                                   Vector3 bl, Vector3 br,
                                   Vector3 tl, Vector3 tr) {
        int baseIdx = verts.Count;
        verts.Add(bl); uvs.Add(new Vector2(0f, 0f));
        verts.Add(br); uvs.Add(new Vector2(1f, 0f));
        verts.Add(tl); uvs.Add(new Vector2(0f, 1f));
        verts.Add(tr); uvs.Add(new Vector2(1f, 1f));
        tris.Add(baseIdx);     tris.Add(baseIdx + 2); tris.Add(baseIdx + 1);
        tris.Add(baseIdx + 1); tris.Add(baseIdx + 2); tris.Add(baseIdx + 3);
    }

    private static void SpawnMarkingMesh(string name,
                                         Transform parent,
                                         List<Vector3> verts,
                                         List<Vector2> uvs,
                                         List<int>     tris,
                                         Material      mat) {
        Mesh mesh = new Mesh {
            name = name
        };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        GameObject go = new GameObject(name);
        // With worldPositionStays false the child has an identity local transform, so vertex
        // coordinates are read in the parent's space.
        go.transform.SetParent(parent, false);

        MeshFilter   mf = go.AddComponent<MeshFilter>();
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mf.sharedMesh          = mesh;
        mr.sharedMaterial      = mat;
        mr.shadowCastingMode   = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows      = false;
    }

    // ── Material management ───────────────────────────────────────────────────

    private static void EnsureMaterials() {
        if (_matWhite != null) return;

        Shader shader = Shader.Find("OSMTA/RoadMarking")
                     ?? Shader.Find("Universal Render Pipeline/Unlit")
                     ?? Shader.Find("Unlit/Color");

        _matWhite = new Material(shader) { name = "RoadMarkingWhite" };
        _matYellow = new Material(shader) { name = "RoadMarkingYellow" };

        Color white  = new Color(0.96f, 0.96f, 0.94f);
        Color yellow = new Color(0.98f, 0.88f, 0.18f);

        // Either or both properties may exist: _BaseColor for URP shaders, _Color for the built-in
        // unlit one.
        if (_matWhite.HasProperty("_BaseColor")) {
            _matWhite.SetColor("_BaseColor",  white);
            _matYellow.SetColor("_BaseColor", yellow);
        }
        if (_matWhite.HasProperty("_Color")) {
            _matWhite.SetColor("_Color",  white);
            _matYellow.SetColor("_Color", yellow);
        }

        _matWhite.enableInstancing  = true;
        _matYellow.enableInstancing = true;

        // Set render queue just before regular geometry (= 2000)
        _matWhite.renderQueue  = (int)UnityEngine.Rendering.RenderQueue.Geometry - 1;
        _matYellow.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry - 1;
    }

    // ── Utilities ─────────────────────────────────────────────────────────────

    private static bool IsMajorRoad(string hw) =>
        hw == "motorway" || hw == "trunk"    || hw == "primary" ||
        hw == "secondary" || hw == "tertiary" || hw == "unclassified" ||
        hw == "residential";

    private static bool IsFootpath(string hw) =>
        hw == "footway"  || hw == "path"    || hw == "pedestrian" ||
        hw == "steps"    || hw == "cycleway" || hw == "bridleway"  ||
        hw == "track";

    /// <summary>
    /// Values like "2;3" fail to parse and give 1. Zero and negatives pass through, which only
    /// matters as "not ≥ 2".
    /// </summary>
    private static int ParseLaneCount(string lanes) {
        if (!string.IsNullOrEmpty(lanes) && int.TryParse(lanes, out int n))
            return n;
        return 1; // default: single carriageway (no centre line)
    }
}
