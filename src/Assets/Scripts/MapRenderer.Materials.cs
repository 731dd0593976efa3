/*
 * Builds procedural textures and materials for roads, lanes, junctions, ground surfaces, facades
 * and roofs, adds a simple roof accent above buildings, picks base shaders through fallback
 * chains, and drives the first stages of map rendering as coroutines. The texture builders shown
 * here fill a TEX_SIZE square pixel buffer row by row, using either a per-pixel generator or
 * inline FractalNoise and Hash terms. They upload the buffer with mipmaps and pass the texture to
 * ApplyTexturedMaterial, which copies a base material and sets the texture, a white tint and a
 * smoothness. RenderMap runs the terrain stage, syncs physics transforms, then runs the roads
 * stage. RenderMapTerrain resets the shared parents and per-map collections before it builds the
 * ground.
 */
using UnityEngine;

/// <summary>
/// Renders OSM data as 3D geometry with textured roads and ground.
/// </summary>
public partial class MapRenderer : MonoBehaviour
{
    /// <summary>
    /// Places a flat cube cap on the building top, aligned with dir, and adds two tilted wing slabs
    /// for house-like kinds. Each side of the cap is 84% of the footprint, with a floor of 2.2. For
    /// example, footprintW 10 gives w 8.4, while footprintW 2 gives 1.68, which is raised to 2.2.
    /// </summary>
    void AddPrefabRoofAccent(
        OSMWay building,
        Vector3 centroid,
        Vector3 dir,
        float footprintW,
        float footprintD,
        float topY,
        Transform parent)
    {
        // The building colour is computed first and passed in as the base from which the roof
        // colour is derived.
        Color roofColor = GetRoofColor(building, GetBuildingColor(building));
        string kind = GetBuildingKind(building);
        float w = Mathf.Max(2.2f, footprintW * 0.84f);
        float d = Mathf.Max(2.2f, footprintD * 0.84f);

        // The cap is 0.16 tall and centred at topY + 0.08, so its underside sits exactly at topY.
        var cap = CreateLightPrimitive(PrimitiveType.Cube, $"PrefabRoof_{building.Id}", parent);
        cap.transform.position = centroid + Vector3.up * (topY + 0.08f);
        cap.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        cap.transform.localScale = new Vector3(w, 0.16f, d);
        cap.GetComponent<MeshRenderer>().material = CreateRoofMaterial(kind, roofColor);

        // Only these four kind strings get wings; every other kind keeps just the flat cap.
        if (kind == "house" || kind == "detached" || kind == "semidetached_house" || kind == "terrace")
        {
            float height = 0.22f;
            // Each wing is 0.52 w wide and its centre is 0.26 w to one side, so the two slabs meet
            // along the centre line before tilting. With w 8.4, offset is 2.184 and each wing is
            // 4.368 wide.
            float offset = w * 0.26f;
            var leftWing = CreateLightPrimitive(PrimitiveType.Cube, $"PrefabRoofL_{building.Id}", parent);
            // Vector3.Cross(Vector3.up, dir) is the horizontal vector to the right of dir, so
            // subtracting it puts this wing on the left.
            leftWing.transform.position = centroid - Vector3.Cross(Vector3.up, dir) * offset + Vector3.up * (topY + 0.24f);
            // The extra roll of 18 degrees turns the slab about its own forward axis (dir); the
            // right wing uses -18 so the two slope in mirrored directions across the width.
            leftWing.transform.rotation = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0f, 0f, 18f);
            leftWing.transform.localScale = new Vector3(w * 0.52f, height, d * 0.96f);
            leftWing.GetComponent<MeshRenderer>().material = CreateRoofMaterial(kind, roofColor);
            var rightWing = CreateLightPrimitive(PrimitiveType.Cube, $"PrefabRoofR_{building.Id}", parent);
            rightWing.transform.position = centroid + Vector3.Cross(Vector3.up, dir) * offset + Vector3.up * (topY + 0.24f);
            rightWing.transform.rotation = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0f, 0f, -18f);
            rightWing.transform.localScale = new Vector3(w * 0.52f, height, d * 0.96f);
            rightWing.GetComponent<MeshRenderer>().material = CreateRoofMaterial(kind, roofColor);
        }
    }

    /// <summary>
    /// Makes a tileable asphalt texture with solid white lines along both long edges; only the
    /// lane1 style also gets a centre dash. If TEX_SIZE were 256, the edge lines would be 5 pixels
    /// wide, and the dash would be 3 pixels wide and span columns 126 to 128.
    /// </summary>
    Material CreateRoadMaterial(Material baseMat, RoadTexStyle style)
    {
        int w = TEX_SIZE, h = TEX_SIZE;
        // Repeat wrapping lets the texture tile along the road length, and the mipmap flag must
        // match the Apply(true) call below.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 4;
        Color[] pixels = new Color[w * h];

        Color asphaltDark = new Color(0.16f, 0.15f, 0.14f);
        Color laneLine = new Color(0.88f, 0.87f, 0.84f);

        // The minimum widths of 3 and 2 pixels keep the markings visible when TEX_SIZE is small.
        int edgeLineW = (int)(w * 0.02f);
        if (edgeLineW < 3) edgeLineW = 3;
        int dashW = (int)(w * 0.014f);
        if (dashW < 2) dashW = 2;

        int dashCenter = (w - dashW) / 2;
        int dashEnd = dashCenter + dashW;

        int dashPhase = (int)(h * 0.55f); // ~55% of 256 for dash
        // Because the period equals the texture height, y % dashPeriod is just y, so the dash
        // covers the first 55% of each repeat and the rest is gap.
        int dashPeriod = h;

        for (int y = 0; y < h; y++)
        {
            // Check if this row is within a dash segment
            bool isDashRow = style == RoadTexStyle.lane1 && (y % dashPeriod) < dashPhase;

            for (int x = 0; x < w; x++)
            {
                float nx = (float)x / w;
                float ny = (float)y / h;

                // The seeds 42, 99, 7 and 33 match CreateLaneMaterial, so plain asphalt looks the
                // same in both textures. Mathf.Lerp clamps its factor, which caps the macro term
                // at 0.08 and the variation term at 0.03; pixels whose Hash exceeds 0.92 get a
                // fixed 0.08 lift.
                float macro = FractalNoise(nx * 32f, ny * 32f, 4, 42);
                float asphaltVar = FractalNoise(nx * 8f, ny * 8f, 2, 99);
                float sandyPatch = Hash(x, y, 7) > 0.92f ? 0.08f : 0f;
                float grain = FractalNoise(nx * 4f, ny * 2f, 2, 33) * 0.04f;
                float noise = Mathf.Lerp(0f, 0.08f, macro) + Mathf.Lerp(0f, 0.03f, asphaltVar) + sandyPatch + grain;

                Color c = new Color(
                    asphaltDark.r + noise,
                    asphaltDark.g + noise,
                    asphaltDark.b + noise
                );

                // Long edge lines (left and right)
                if (x < edgeLineW || x >= w - edgeLineW)
                {
                    // Hash scaled by 0.3 sets how far each line pixel is pulled back toward the
                    // asphalt underneath, giving a worn, speckled paint.
                    float wear = Hash(x, y, 13) * 0.3f;
                    c = Color.Lerp(laneLine, c, wear);
                }
                // Center dash (only for 1-lane, only within dash phase)
                else if (style == RoadTexStyle.lane1 && x >= dashCenter && x < dashEnd && isDashRow)
                {
                    float wear = Hash(x, y, 21) * 0.25f;
                    c = Color.Lerp(laneLine, c, wear);
                }

                // Micro wear gradient across width (horizontal only, slight)
                float edgeDist = Mathf.Min(nx, 1f - nx);
                // Within 6% of either side the colour fades to 70% at the very edge; this runs
                // after the markings, so edge lines darken too. At nx 0.03, wear is 0.5 and the
                // result is 85% of c.
                if (edgeDist < 0.06f)
                {
                    float wear = Mathf.InverseLerp(0f, 0.06f, edgeDist);
                    c = Color.Lerp(c * 0.7f, c, wear);
                }

                pixels[y * w + x] = c;
            }
        }

        tex.SetPixels(pixels);
        // Apply(true) uploads the pixels and rebuilds the mip chain from them.
        tex.Apply(true);

        return ApplyTexturedMaterial(baseMat, tex, 0.12f);
    }

    /// <summary>
    /// Builds one lane's texture, with the flags choosing which markings appear: a left or right
    /// solid line, a yellow dash at the left side, or a white dash at the right side. Unlike
    /// CreateRoadMaterial, dash rows here do not depend on a style. If TEX_SIZE were 256, lineW
    /// would be max(3, 6) = 6.
    /// </summary>
    Material CreateLaneMaterial(Material baseMat, bool leftEdge, bool rightEdge, bool centerDash, bool isAgainst)
    {
        int w = TEX_SIZE, h = TEX_SIZE;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 4;
        Color[] pixels = new Color[w * h];

        Color asphaltDark = new Color(0.16f, 0.15f, 0.14f);
        Color laneLine = new Color(0.88f, 0.87f, 0.84f);
        Color centerYellow = new Color(0.85f, 0.72f, 0.20f);
        int lineW = Mathf.Max(3, (int)(w * 0.025f));

        int dashPhase = (int)(h * 0.55f);
        int dashPeriod = h;

        for (int y = 0; y < h; y++)
        {
            bool isDashRow = (y % dashPeriod) < dashPhase;

            for (int x = 0; x < w; x++)
            {
                float nx = (float)x / w;
                float ny = (float)y / h;

                float macro = FractalNoise(nx * 32f, ny * 32f, 4, 42);
                float asphaltVar = FractalNoise(nx * 8f, ny * 8f, 2, 99);
                float sandyPatch = Hash(x, y, 7) > 0.92f ? 0.08f : 0f;
                float grain = FractalNoise(nx * 4f, ny * 2f, 2, 33) * 0.04f;
                float noise = Mathf.Lerp(0f, 0.08f, macro) + Mathf.Lerp(0f, 0.03f, asphaltVar) + sandyPatch + grain;

                Color c = new Color(
                    asphaltDark.r + noise,
                    asphaltDark.g + noise,
                    asphaltDark.b + noise
                );

                // Edge lines (solid)
                if (leftEdge && x < lineW)
                {
                    // Left and right lines use different Hash seeds (13 and 17), so their wear
                    // patterns differ.
                    float wear = Hash(x, y, 13) * 0.3f;
                    c = Color.Lerp(laneLine, c, wear);
                }
                else if (rightEdge && x >= w - lineW)
                {
                    float wear = Hash(x, y, 17) * 0.3f;
                    c = Color.Lerp(laneLine, c, wear);
                }
                // Center yellow dash
                else if (centerDash && x < lineW + 2 && isDashRow)
                {
                    float wear = Hash(x, y, 21) * 0.25f;
                    c = Color.Lerp(centerYellow, c, wear);
                }
                // Right lane dash
                else if (!rightEdge && !centerDash && x >= w - lineW && isDashRow)
                {
                    float wear = Hash(x, y, 25) * 0.4f;
                    c = Color.Lerp(laneLine * 0.85f, c, wear);
                }

                // Micro wear
                float edgeDist = Mathf.Min(nx, 1f - nx);
                // The darkening band here is 4% wide and reaches 75%, narrower and lighter than on
                // the full-road texture.
                if (edgeDist < 0.04f)
                {
                    float wear = Mathf.InverseLerp(0f, 0.04f, edgeDist);
                    c = Color.Lerp(c * 0.75f, c, wear);
                }

                pixels[y * w + x] = c;
            }
        }

        tex.SetPixels(pixels);
        tex.Apply(true);
        return ApplyTexturedMaterial(baseMat, tex, 0.12f);
    }

    /// <summary>
    /// Junction texture: unmarked, slightly darker asphalt with only the seed-42 macro noise,
    /// clamped to at most 0.06, and a smoothness of 0.1.
    /// </summary>
    Material CreateJunctionMaterial(Material baseMat)
    {
        int w = TEX_SIZE, h = TEX_SIZE;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 4;
        Color[] pixels = new Color[w * h];
        Color dark = new Color(0.14f, 0.13f, 0.12f);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float nx = (float)x / w;
                float ny = (float)y / h;
                float macro = FractalNoise(nx * 32f, ny * 32f, 4, 42);
                float noise = Mathf.Lerp(0f, 0.06f, macro);
                pixels[y * w + x] = new Color(dark.r + noise, dark.g + noise, dark.b + noise);
            }
        }
        tex.SetPixels(pixels);
        tex.Apply(true);
        return ApplyTexturedMaterial(baseMat, tex, 0.1f);
    }

    /// <summary>
    /// Fills the texture through one per-pixel generator chosen by type. An unhandled SurfaceType
    /// yields solid magenta, which makes it easy to spot.
    /// </summary>
    Material CreateSurfaceMaterial(Material baseMat, SurfaceType type)
    {
        int w = TEX_SIZE, h = TEX_SIZE;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 4;
        Color[] pixels = new Color[w * h];

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float nx = (float)x / w;
                float ny = (float)y / h;
                Color c;
                switch (type)
                {
                    case SurfaceType.Grass: c = GenerateGrassPixel(nx, ny, x, y); break;
                    case SurfaceType.Sidewalk: c = GenerateSidewalkPixel(nx, ny, x, y); break;
                    case SurfaceType.Concrete: c = GenerateConcretePixel(nx, ny, x, y); break;
                    case SurfaceType.Brick: c = GenerateBrickPixel(nx, ny, x, y); break;
                    default: c = Color.magenta; break;
                }
                pixels[y * w + x] = c;
            }
        }

        tex.SetPixels(pixels);
        tex.Apply(true);
        // The smoothness follows the same type choice, for example 0.25 for Sidewalk and 0.1 for
        // any unlisted type.
        float smoothness = type == SurfaceType.Grass ? 0.05f :
                          type == SurfaceType.Sidewalk ? 0.25f :
                          type == SurfaceType.Concrete ? 0.15f :
                          type == SurfaceType.Brick ? 0.2f : 0.1f;
        return ApplyTexturedMaterial(baseMat, tex, smoothness);
    }

    /// <summary>
    /// Same fill loop as the surface textures, keyed by FacadeStyle. Commercial gets the highest
    /// smoothness (0.45); Residential and Industrial fall through to 0.12.
    /// </summary>
    Material CreateFacadeMaterial(Material baseMat, FacadeStyle style)
    {
        int w = TEX_SIZE, h = TEX_SIZE;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 4;
        Color[] pixels = new Color[w * h];

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float nx = (float)x / w;
                float ny = (float)y / h;
                Color c = style switch
                {
                    FacadeStyle.Residential => GenerateResidentialFacadePixel(nx, ny, x, y),
                    FacadeStyle.Commercial => GenerateCommercialFacadePixel(nx, ny, x, y),
                    FacadeStyle.Industrial => GenerateIndustrialFacadePixel(nx, ny, x, y),
                    FacadeStyle.RoofFlat => GenerateFlatRoofPixel(nx, ny, x, y),
                    FacadeStyle.RoofTile => GenerateTileRoofPixel(nx, ny, x, y),
                    _ => Color.magenta
                };
                pixels[y * w + x] = c;
            }
        }

        tex.SetPixels(pixels);
        tex.Apply(true);
        float smoothness = style == FacadeStyle.Commercial ? 0.45f :
                           style == FacadeStyle.RoofFlat ? 0.2f :
                           style == FacadeStyle.RoofTile ? 0.15f : 0.12f;
        return ApplyTexturedMaterial(baseMat, tex, smoothness);
    }

    /// <summary>
    /// Floors repeat every 0.33 of the height and window columns every 0.22 of the width. A pixel
    /// is glass when ny % 0.33 lies between 0.08 and 0.24 and nx % 0.22 lies between 0.05 and 0.17.
    /// Since 1 is not a whole multiple of either spacing, the last band and column are partial
    /// where the tile repeats.
    /// </summary>
    Color GenerateResidentialFacadePixel(float nx, float ny, int x, int y)
    {
        Color wall = new Color(0.77f, 0.72f, 0.65f);
        Color window = new Color(0.88f, 0.84f, 0.78f);
        Color muntin = new Color(0.54f, 0.67f, 0.74f);
        float mottle = FractalNoise(nx * 18f, ny * 18f, 3, 1001) * 0.05f;
        Color c = wall + new Color(mottle - 0.02f, mottle - 0.02f, mottle - 0.02f);

        float bandDist = ny % 0.33f;
        float windowDist = nx % 0.22f;
        bool inFloor = bandDist > 0.08f && bandDist < 0.24f;
        bool inWindow = windowDist > 0.05f && windowDist < 0.17f;
        if (inFloor && inWindow)
        {
            // Window pixels more than 0.05 from the column centre (0.11) are the thin rims between
            // 0.05–0.06 and 0.16–0.17; they mix 15% of the window colour into the muntin colour,
            // while inner pixels are pure muntin colour. At windowDist 0.055 the factor is 0.15.
            c = Color.Lerp(muntin, window, Mathf.Abs(windowDist - 0.11f) > 0.05f ? 0.15f : 0f);
        }

        // A dark floor line sits at the bottom of each band. It never overlaps the glass, which
        // starts at 0.08.
        if (bandDist < 0.018f)
            c *= 0.8f;

        return c;
    }

    /// <summary>
    /// Floors every 0.25 and bays every 0.18. Frame lines are tested first, so they override glass
    /// where both apply. Weather noise brightens the glass less in blue (0.8 of the amount) and the
    /// brick by only 0.3 of it.
    /// </summary>
    Color GenerateCommercialFacadePixel(float nx, float ny, int x, int y)
    {
        Color stone = new Color(0.56f, 0.58f, 0.60f);
        Color glass = new Color(0.56f, 0.70f, 0.78f);
        Color brick = new Color(0.66f, 0.67f, 0.69f);

        float floorDist = ny % 0.25f;
        float bayDist = nx % 0.18f;
        bool spandrel = floorDist < 0.018f || bayDist < 0.018f;
        bool glazing = floorDist > 0.05f && floorDist < 0.19f && bayDist > 0.03f && bayDist < 0.15f;

        float weather = FractalNoise(nx * 8f, ny * 10f, 2, 1011) * 0.12f;
        if (spandrel) return stone * 0.82f;
        if (glazing) return glass + new Color(weather, weather, weather * 0.8f);
        return brick + new Color(weather * 0.3f, weather * 0.3f, weather * 0.25f);
    }

    Color GenerateIndustrialFacadePixel(float nx, float ny, int x, int y)
    {
        Color cement = new Color(0.58f, 0.57f, 0.53f);
        Color shadow = new Color(0.42f, 0.42f, 0.40f);
        // Mathf.Sin(nx * PI * 34) completes 17 cycles across the width and returns to 0 at nx 1,
        // so the ribbing tiles seamlessly. Its amplitude is 0.03.
        float corrugation = Mathf.Sin(nx * Mathf.PI * 34f) * 0.03f;
        float dirt = FractalNoise(nx * 10f, ny * 16f, 3, 1021) * 0.08f;
        Color c = cement + new Color(corrugation + dirt - 0.04f, corrugation + dirt - 0.04f, corrugation + dirt - 0.04f);
        // A shadow seam 0.012 tall is blended in at 65% every 0.22 of height.
        if (ny % 0.22f < 0.012f)
            c = Color.Lerp(c, shadow, 0.65f);
        return c;
    }

    /// <summary>
    /// Tar base with fine granules and broad weathering. Seams 1% wide every 0.22 in both
    /// directions are darkened to 82%.
    /// </summary>
    Color GenerateFlatRoofPixel(float nx, float ny, int x, int y)
    {
        Color tar = new Color(0.48f, 0.47f, 0.44f);
        float granules = FractalNoise(nx * 36f, ny * 36f, 4, 1031) * 0.08f;
        float weather = FractalNoise(nx * 6f, ny * 6f, 2, 1037) * 0.06f;
        Color c = tar + new Color(granules + weather - 0.05f, granules + weather - 0.05f, granules + weather - 0.05f);
        if (nx % 0.22f < 0.01f || ny % 0.22f < 0.01f)
            c *= 0.82f;
        return c;
    }

    /// <summary>
    /// Tiles are 0.12 square, and odd rows shift by 0.06, half a tile, to stagger them. Grout is
    /// returned before any noise, so joints stay flat. The colour choice hashes the row and tile
    /// column, so every pixel of one tile gets the same base colour. At ny 0.25, row is 2, which is
    /// even, so there is no shift.
    /// </summary>
    Color GenerateTileRoofPixel(float nx, float ny, int x, int y)
    {
        Color tileA = new Color(0.48f, 0.24f, 0.18f);
        Color tileB = new Color(0.58f, 0.30f, 0.21f);
        Color grout = new Color(0.30f, 0.16f, 0.12f);
        int row = Mathf.FloorToInt(ny / 0.12f);
        float stagger = row % 2 == 0 ? 0f : 0.06f;
        float tileX = (nx + stagger) % 0.12f;
        float tileY = ny % 0.12f;
        if (tileX < 0.01f || tileY < 0.014f)
            return grout;

        float dust = FractalNoise(nx * 24f, ny * 24f, 2, 1049) * 0.06f;
        Color baseTile = Hash(row, Mathf.FloorToInt((nx + stagger) / 0.12f), 1051) > 0.5f ? tileA : tileB;
        return baseTile + new Color(dust - 0.03f, dust - 0.03f, dust - 0.03f);
    }

    /// <summary>
    /// Two greens are blended by the macro noise, and the grain term shifts each channel by a small
    /// signed amount. Where the clay noise exceeds 0.6 the pixel moves toward dirt, for example by
    /// a factor of 0.3 at clayP 0.8.
    /// </summary>
    Color GenerateGrassPixel(float nx, float ny, int x, int y)
    {
        float macroP = FractalNoise(nx * 16f, ny * 16f, 3, 55);
        float grainP = FractalNoise(nx * 40f, ny * 40f, 2, 66);
        float clayP = FractalNoise(nx * 6f, ny * 6f, 2, 77);

        Color g1 = new Color(0.28f, 0.38f, 0.18f);
        Color g2 = new Color(0.40f, 0.52f, 0.25f);
        Color dirt = new Color(0.45f, 0.38f, 0.26f);

        Color c = Color.Lerp(g1, g2, macroP);
        c += new Color(grainP * 0.04f - 0.02f, grainP * 0.06f - 0.03f, grainP * 0.02f - 0.01f);
        if (clayP > 0.6f)
            c = Color.Lerp(c, dirt, (clayP - 0.6f) * 1.5f);

        return c;
    }

    /// <summary>
    /// Slabs of 0.25 give a 4 by 4 grid per tile, and joints 0.008 wide are darkened to 70%.
    /// </summary>
    Color GenerateSidewalkPixel(float nx, float ny, int x, int y)
    {
        Color baseC = new Color(0.58f, 0.56f, 0.52f);
        float variation = FractalNoise(nx * 48f, ny * 48f, 3, 88) * 0.06f;
        Color c = new Color(baseC.r + variation, baseC.g + variation, baseC.b + variation);

        float jointW = 0.008f;
        float tileX = nx % 0.25f;
        float tileY = ny % 0.25f;
        if (tileX < jointW || tileY < jointW)
            c *= 0.7f;

        // Occasional bevel shade on edges
        float edgeN = FractalNoise(nx * 5f, ny * 5f, 2, 101);
        // Broad low-frequency noise above 0.65 darkens whole patches by 8%, on top of any joint
        // darkening.
        if (edgeN > 0.65f)
            c *= 0.92f;

        return c;
    }

    Color GenerateConcretePixel(float nx, float ny, int x, int y)
    {
        Color baseC = new Color(0.48f, 0.46f, 0.42f);
        float aggregate = FractalNoise(nx * 32f, ny * 32f, 4, 111) * 0.08f;
        Color c = new Color(baseC.r + aggregate, baseC.g + aggregate, baseC.b + aggregate);

        // Large horizontal striations
        float striation = FractalNoise(nx * 12f, ny * 12f, 3, 122);
        float streakN = FractalNoise(nx * 60f, ny * 60f, 2, 133);
        // Streaks appear only where the striation noise lies within 0.02 of 0.5, which traces thin
        // contour lines. The high-frequency noise above 0.4 breaks them into dashes, darkened to
        // 60%.
        if (Mathf.Abs(striation - 0.5f) < 0.02f && streakN > 0.4f)
            c *= 0.6f;

        float weathering = FractalNoise(nx * 3f, ny * 3f, 2, 144);
        // At a weathering value of 1, the pixel ends up 4.5% darker (0.3 of the way toward 85%).
        c = Color.Lerp(c, c * 0.85f, weathering * 0.3f);

        return c;
    }

    /// <summary>
    /// Bricks are 0.25 wide and 0.1 tall, giving 4 per row and 10 rows, and odd rows shift by half
    /// a brick. For example, at ny 0.15 and nx 0.9: row is 1, the offset is 0.125, bx is 1.025 %
    /// 0.25 = 0.025, which is past the joint, and brickId is 4.
    /// </summary>
    Color GenerateBrickPixel(float nx, float ny, int x, int y)
    {
        Color brickA = new Color(0.52f, 0.28f, 0.2f);
        Color brickB = new Color(0.58f, 0.32f, 0.22f);
        Color brickC = new Color(0.45f, 0.24f, 0.18f);
        Color mortar = new Color(0.55f, 0.52f, 0.48f);

        float brickW = 0.25f;
        float brickH = 0.1f;
        float joint = 0.008f;

        int row = Mathf.FloorToInt(ny / brickH);
        float rowOffset = row % 2 == 0 ? 0 : brickW * 0.5f;
        float bx = (nx + rowOffset) % brickW;
        float by = ny % brickH;

        if (bx < joint || by < joint)
            return mortar;

        int brickId = Mathf.FloorToInt((nx + rowOffset) / brickW);
        // Hashing the brick and row indices gives each brick one colour from three, split at
        // thirds of the hash value.
        float variant = Hash(brickId, row, 155);
        Color bc = variant < 0.33f ? brickA : variant < 0.66f ? brickB : brickC;
        float noise = FractalNoise(nx * 64f, ny * 64f, 2, 166) * 0.06f;
        return new Color(bc.r + noise, bc.g + noise, bc.b + noise);
    }

    /// <summary>
    /// Copies baseMat so the base is not modified, then sets the texture under both mainTexture and
    /// URP's _BaseMap. It makes every tint property white so the texture shows unchanged.
    /// Smoothness is set only when the shader has _Smoothness.
    /// </summary>
    Material ApplyTexturedMaterial(Material baseMat, Texture2D tex, float smoothness)
    {
        var mat = new Material(baseMat);
        mat.mainTexture = tex;
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
        mat.color = Color.white;
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
        return mat;
    }

    Material CloneMat(Material baseMat, Color c)
    {
        // Delegates to GetCachedMaterial with the same arguments, so callers get whatever that
        // cache returns for this material and colour pair.
        return GetCachedMaterial(baseMat, c);
    }

    Material GetDefaultURPMaterial()
    {
        // Shaders are tried in order and the first one found wins. If none is found, a material is
        // copied from a temporary primitive.
        var shader = Shader.Find("OSMTA/Toon");
        if (shader == null)
            shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
            shader = Shader.Find("Universal Render Pipeline/Simple Lit");
        if (shader == null)
            shader = Shader.Find("Standard");
        if (shader == null)
        {
            var fallback = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var fallbackMat = new Material(fallback.GetComponent<MeshRenderer>().sharedMaterial);
            // The temporary quad exists only to borrow its material and is destroyed at once, so
            // it never stays in the scene.
            Object.DestroyImmediate(fallback);
            Debug.LogWarning("[MapRenderer] Falling back to primitive material shader: " + fallbackMat.shader.name);
            return fallbackMat;
        }

        Material mat = new Material(shader);
        // In URP Lit, _Surface 0 selects opaque and _WorkflowMode 1 selects the metallic workflow.
        // Both are set only on shaders that have these properties.
        if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f);
        if (mat.HasProperty("_WorkflowMode")) mat.SetFloat("_WorkflowMode", 1f);
        Debug.Log("[MapRenderer] Base material shader: " + mat.shader.name);
        return mat;
    }

    Material GetRoadBaseMaterial()
    {
        // If the dedicated road shader is missing, roads fall back to the same chain as every
        // other default material.
        var roadShader = Shader.Find("OSMTA/Road");
        if (roadShader != null)
        {
            Material mat = new Material(roadShader);
            Debug.Log("[MapRenderer] Road base material using OSMTA/Road shader (depth-biased).");
            return mat;
        }
        Debug.LogWarning("[MapRenderer] OSMTA/Road shader not found, roads will use default material (no depth bias).");
        return GetDefaultURPMaterial();
    }

    Material GetTerrainBaseMaterial()
    {
        // Same pattern as the road shader: a dedicated terrain shader if present, otherwise the
        // default chain.
        var terrainShader = Shader.Find("OSMTA/Terrain");
        if (terrainShader != null)
        {
            Material mat = new Material(terrainShader);
            Debug.Log("[MapRenderer] Terrain base material using OSMTA/Terrain shader (vertex drop).");
            return mat;
        }
        Debug.LogWarning("[MapRenderer] OSMTA/Terrain shader not found, terrain will use default material.");
        return GetDefaultURPMaterial();
    }

    public System.Collections.IEnumerator RenderMap(OSMMapData mapData, double lat, double lon, TerrainElevationFetcher.ElevationGrid elevGrid = null, Texture2D satelliteTexture = null)
    {
        // Terrain must finish first. Physics.SyncTransforms then pushes the new objects'
        // transforms to the physics engine, so physics queries made during the roads stage see
        // them.
        yield return StartCoroutine(RenderMapTerrain(mapData, lat, lon, elevGrid, satelliteTexture));
        Physics.SyncTransforms();
        yield return StartCoroutine(RenderMapRoads(mapData, lat, lon, elevGrid));
    }

    public System.Collections.IEnumerator RenderMapTerrain(OSMMapData mapData, double lat, double lon, TerrainElevationFetcher.ElevationGrid elevGrid = null, Texture2D satelliteTexture = null)
    {
        centerLat = lat;
        centerLon = lon;

        _lastMapData = mapData;

        // The style and roadside profiles are loaded only on the first call; later calls reuse
        // them, since the flag is not reset here.
        if (!_mapillaryProfilesCached)
        {
            activeMapillaryStyle = LoadNearestMapillaryStyleProfile(250f);
            activeRoadsideProfile = LoadNearestMapillaryRoadsideProfile(250f);
            _mapillaryProfilesCached = true;
        }

        // The old map is cleared before new parents are made; otherwise the fresh Roads, Buildings
        // and Ground objects would sit beside the old ones.
        ClearMap();

        roadsParent = new GameObject("Roads");
        roadsParent.transform.SetParent(transform);
        buildingsParent = new GameObject("Buildings");
        buildingsParent.transform.SetParent(transform);
        groundParent = new GameObject("Ground");
        groundParent.transform.SetParent(transform);

        // These per-map collections and the road grid are emptied so the roads stage starts from
        // nothing.
        roadCenterLines.Clear();
        roadNames.Clear();
        roadLineSnapKinds.Clear();
        lampPositions.Clear();
        ClearRoadGrid();

        // The world base elevation is taken only once, from the minimum of the first grid used
        // while elevation is enabled; later calls keep that first value.
        if (elevGrid != null && GameSettings.UseTerrainElevation && !_worldBaseElevSet)
        {
            var gMin = elevGrid.MinSampledHeight();
            var gMax = elevGrid.MaxSampledHeight();
            _worldBaseElev = gMin;
            _worldBaseElevSet = true;
            if (GameSettings.VerboseRuntimeLogs)
            {
                Debug.Log($"[MapRenderer] World base elevation {_worldBaseElev:F1}m (min of spawn DEM; range {gMax - gMin:F2} m, max {gMax:F1} m) at {centerLat:F5},{centerLon:F5}, " +
                    "scale 1×, relief 1×");
            }
        }

        // The active grid is null when elevation is off or no grid was given. Each distinct grid
        // is added to _allElevGrids once, and that list is not cleared here.
        _activeElevGrid = elevGrid != null && GameSettings.UseTerrainElevation ? elevGrid : null;
        if (_activeElevGrid != null && !_allElevGrids.Contains(_activeElevGrid))
            _allElevGrids.Add(_activeElevGrid);

        // _currentTerrainOwner is set only for the duration of CreateGroundPlane and reset to null
        // right after.
        _currentTerrainOwner = transform;
        CreateGroundPlane(mapData, elevGrid, satelliteTexture);
        _currentTerrainOwner = null;

        // Yielding once lets the frame finish before the coroutine completes and RenderMap moves
        // on.
        yield return null;
    }
}
