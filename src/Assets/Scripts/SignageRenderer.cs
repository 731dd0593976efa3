/*
 * Builds one textured sign quad for a building and mounts it on the longest side of the footprint,
 * just off the wall. Initialize only stores the inputs; Start builds the sign afterwards, so
 * Initialize must run before Start for anything to appear. BuildSign places and orients the quad,
 * then BuildSignMaterial asks BuildSignTexture for a freshly painted texture, which
 * DrawBlockLetter letters using the GetCharBitmap font. The mesh, material and texture made for
 * each instance are kept in fields so that OnDestroy can free them.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Dynamically renders a store sign on the longest side of a building footprint.
/// Creates a world-space quad showing the store abbreviation/name with preset colors.
/// </summary>
[DisallowMultipleComponent]
public class SignageRenderer : MonoBehaviour
{
    /// <summary>
    /// World-space sizes in metres: the sign is 0.55 tall, at most 3.2 wide, 2.2 above the
    /// footprint point plus the base height, and pushed 0.08 out from the wall.
    /// </summary>
    private const float SignHeight = 0.55f;
    private const float MaxSignWidth = 3.2f;
    private const float SignElevation = 2.2f;
    private const float SignDepthBias = 0.08f;
    /// <summary>
    /// Texture size in pixels; DrawBlockLetter's scale and centring are worked out from these two
    /// values.
    /// </summary>
    private const int TexWidth = 512;
    private const int TexHeight = 128;
    
    private string _brandName;
    private Color _fgColor;
    private Color _bgColor;
    private List<Vector3> _footprint;
    private float _baseHeight;
    private float _buildingHeight;
    /// <summary>
    /// The mesh, material and texture are created per instance in BuildSign and owned by this
    /// component; OnDestroy releases them.
    /// </summary>
    private Mesh _signMesh;
    private Material _signMaterial;
    private Texture2D _signTexture;
    
    /// <summary>
    /// Only copies the arguments; nothing is built until Start. The footprint list is kept by
    /// reference, not copied.
    /// </summary>
    public void Initialize(
        string brandName,
        Color fgColor,
        Color bgColor,
        List<Vector3> footprint,
        float baseHeight,
        float buildingHeight)
    {
        _brandName = brandName;
        _fgColor = fgColor;
        _bgColor = bgColor;
        _footprint = footprint;
        _baseHeight = baseHeight;
        _buildingHeight = buildingHeight;
    }
    
    private void Start()
    {
        // An empty name or fewer than two footprint points means there is no edge to mount on, so
        // no sign is made.
        if (string.IsNullOrEmpty(_brandName) || _footprint == null || _footprint.Count < 2)
            return;
        
        BuildSign();
    }
    
    private void BuildSign()
    {
        // Find the longest side of the footprint to mount the sign on
        int n = _footprint.Count;
        // A closed ring that repeats its first point at the end (within 0.1) drops that duplicate,
        // so the wrap-around edge is not a zero-length edge.
        if (n > 1 && Vector3.Distance(_footprint[0], _footprint[n - 1]) < 0.1f) n--;
        
        int longestSide = 0;
        float maxDist = 0f;
        // Edge lengths are measured in XZ only, so height differences between vertices don't
        // affect which side wins; on equal lengths the first edge found is kept.
        for (int i = 0; i < n; i++)
        {
            int next = (i + 1) % n;
            float d = Vector3.Distance(
                new Vector3(_footprint[i].x, 0, _footprint[i].z),
                new Vector3(_footprint[next].x, 0, _footprint[next].z));
            if (d > maxDist)
            {
                maxDist = d;
                longestSide = i;
            }
        }
        
        int a = longestSide;
        int b = (longestSide + 1) % n;
        Vector3 pA = _footprint[a];
        Vector3 pB = _footprint[b];
        
        Vector3 mid = (pA + pB) * 0.5f;
        // Height is the midpoint's own Y plus the base height plus SignElevation.
        Vector3 signCenter = new Vector3(mid.x, mid.y + _baseHeight + SignElevation, mid.z);
        
        Vector3 edgeDir = (pB - pA).normalized;
        // Perpendicular normal of the edge in the XZ plane, turned to the outside whichever way the footprint runs
        float area = 0f;
        // The shoelace sum gives twice the signed area, and its sign tells which way the vertices
        // run. Example: the square (0,0),(1,0),(1,1),(0,1) in XZ sums to -2. The first edge then
        // has edgeDir (1,0,0), the rotated vector is (0,0,1), and flipping by -1 gives (0,0,-1),
        // which points away from the square.
        for (int i = 0; i < n; i++)
            area += _footprint[(i + 1) % n].x * _footprint[i].z - _footprint[i].x * _footprint[(i + 1) % n].z;
        Vector3 normal = new Vector3(-edgeDir.z, 0, edgeDir.x) * (area > 0f ? 1f : -1f);
        
        // Final sign width is 72% of the longest side width, capped at MaxSignWidth
        float signWidth = Mathf.Min(maxDist * 0.72f, MaxSignWidth);
        
        // Position slightly off the wall surface to keep it visible (bias)
        Vector3 signPos = signCenter + normal * SignDepthBias;
        // The quad's front face looks along its local -Z, so local +Z points back into the wall
        Quaternion signRot = Quaternion.LookRotation(-normal, Vector3.up);
        
        // Create Quad GameObject
        GameObject quad = new GameObject("Sign_" + _brandName);
        quad.transform.SetParent(transform, false);
        // The parent is set first without keeping world position, so these world-space position
        // and rotation values apply directly. The scale is local, so any scale on the parent
        // multiplies the sign size.
        quad.transform.position = signPos;
        quad.transform.rotation = signRot;
        // The unit quad from BuildQuadMesh is stretched by this scale to the real sign size.
        // Example: a 4 m side gives 4 × 0.72 = 2.88 m; a 10 m side gives 7.2, which is capped to
        // 3.2.
        quad.transform.localScale = new Vector3(signWidth, SignHeight, 1f);
        
        MeshFilter filter = quad.AddComponent<MeshFilter>();
        // The generated mesh is assigned as the shared mesh and kept in a field, so OnDestroy can
        // free it.
        filter.sharedMesh = _signMesh = BuildQuadMesh();
        
        MeshRenderer mr = quad.AddComponent<MeshRenderer>();
        mr.sharedMaterial = _signMaterial = BuildSignMaterial();
        // The sign neither casts nor receives shadows, so it stays evenly lit against the wall.
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }
    
    private void OnDestroy()
    {
        // Destroys the assets created in BuildSign. Without this they would outlive the component,
        // because Unity does not free mesh, material and texture objects made at runtime together
        // with their GameObject.
        if (_signMesh != null) Destroy(_signMesh);
        if (_signMaterial != null) Destroy(_signMaterial);
        if (_signTexture != null) Destroy(_signTexture);
    }
    
    private Material BuildSignMaterial()
    {
        // The texture is also stored in _signTexture, so that OnDestroy can free it apart from the
        // material.
        Texture2D tex = _signTexture = BuildSignTexture();
        
        // Shader.Find returns null for a missing shader, so the ?? chain tries the URP unlit
        // shader first, then the built-in unlit texture shader, then unlit colour.
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? 
                        Shader.Find("Unlit/Texture") ?? 
                        Shader.Find("Unlit/Color");
                        
        Material mat = new Material(shader) { name = "SignMat_" + _brandName };
        
        // The texture is set on whichever main-texture property the chosen shader has. A white
        // base colour leaves the painted texture colours unchanged.
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        
        return mat;
    }
    
    private Texture2D BuildSignTexture()
    {
        Texture2D tex = new Texture2D(TexWidth, TexHeight, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            name = "SignTex_" + _brandName
        };
        
        // Darkened backplate border plus a thin inner frame tinted toward the foreground color
        Color backplateColor = new Color(_bgColor.r * 0.55f, _bgColor.g * 0.55f, _bgColor.b * 0.55f);
        // The frame colour is the background moved 15% toward the foreground colour.
        Color edgeColor = new Color(
            Mathf.Lerp(_bgColor.r, _fgColor.r, 0.15f),
            Mathf.Lerp(_bgColor.g, _fgColor.g, 0.15f),
            Mathf.Lerp(_bgColor.b, _fgColor.b, 0.15f)
        );
        
        // These evaluate to 12 and 7 pixels.
        int borderWidth = Mathf.Max(3, 12);
        int innerFrameWidth = Mathf.Max(2, 7);
        
        Color[] pixels = new Color[TexWidth * TexHeight];
        for (int y = 0; y < TexHeight; y++)
        {
            // Texture rows start at the bottom, so rows 0–11 and 116–127 form the top and bottom
            // border.
            bool inVertBorder = y < borderWidth || y >= TexHeight - borderWidth;
            // Only rows 12–18 get the frame colour: a strip just above the bottom border, not a
            // frame on every side.
            bool inInnerFrame = y >= borderWidth && y < borderWidth + innerFrameWidth;
            
            for (int x = 0; x < TexWidth; x++)
            {
                Color col;
                bool inHorzBorder = x < borderWidth || x >= TexWidth - borderWidth;
                
                if (inHorzBorder || inVertBorder)
                    col = backplateColor;
                else if (inInnerFrame)
                    col = edgeColor;
                else
                    col = _bgColor;
                
                // Row-major layout, matching SetPixels: index = y × 512 + x.
                pixels[y * TexWidth + x] = col;
            }
        }
        
        // The letters are painted over the finished background, so border and frame pixels under a
        // glyph are replaced by the foreground colour.
        DrawBlockLetter(pixels, _brandName, _fgColor, borderWidth);
        
        tex.SetPixels(pixels);
        // Apply uploads the pixels to the GPU; false skips mipmaps, since the texture has none.
        tex.Apply(false);
        return tex;
    }
    
    /// <summary>
    /// Draws a block-letter glyph of text on the sign face.
    /// </summary>
    private void DrawBlockLetter(Color[] pixels, string text, Color color, int margin)
    {
        // At most four characters are drawn, upper-cased. Example for four characters: the safe
        // height is 128 − 24 = 104, so scale = 104 / 12 = 8. Each character takes 6×8 + 8 = 56 px,
        // for a total of 224, so startX = (512 − 224) / 2 = 144. The glyph height is 7 × 8 = 56,
        // so startY = (128 − 56) / 2 = 36.
        if (string.IsNullOrEmpty(text)) return;
        
        // Truncate text if necessary
        string displayStr = text.Length > 4 ? text.Substring(0, 4).ToUpper() : text.ToUpper();
        
        int glyphW = 6; // 5px glyph + 1px spacing
        // glyphH is used only to choose the scale; the bitmaps themselves are 7 rows tall.
        int glyphH = 10;
        
        // Calculate available letterbox safe window for the giant lettering
        int safeH = TexHeight - margin * 2;
        
        // Compute ideal scale factor (must fit in 512x128 space)
        int scale = Mathf.Max(1, safeH / (glyphH + 2)); // leaving giant vertical room for capital letters
        
        // The width counts the gap after the last character too, so the letters sit 16 px left of
        // true centre when scale is 8.
        int totalTextW = displayStr.Length * (glyphW * scale + scale);
        int startX = (TexWidth - totalTextW) / 2;
        int startY = (TexHeight - 7 * scale) / 2; // 7 rows are drawn
        
        for (int charIndex = 0; charIndex < displayStr.Length; charIndex++)
        {
            int[] bitmap = GetCharBitmap(displayStr[charIndex]);
            int charX = startX + charIndex * (glyphW * scale + scale);
            
            for (int row = 0; row < 7; row++)
            {
                // A missing bitmap or a row beyond its length is drawn as empty.
                int rowBits = (bitmap != null && row < bitmap.Length) ? bitmap[row] : 0;
                
                for (int col = 0; col < 5; col++)
                {
                    // Bit 4 is column 0, so the most significant of the five bits is drawn
                    // leftmost.
                    if ((rowBits & (1 << (4 - col))) != 0)
                    {
                        int pixX = charX + col * scale;
                        // Bitmap row 0 is the top, but texture Y grows upward, so row 0 lands at
                        // the highest Y.
                        int pixY = startY + (6 - row) * scale; // flip bitmap (row 0 is top)
                        
                        // Paint square of scale x scale
                        for (int sy = 0; sy < scale; sy++)
                        {
                            for (int sx = 0; sx < scale; sx++)
                            {
                                int idx = (pixY + sy) * TexWidth + (pixX + sx);
                                // Writes outside the pixel array are skipped instead of throwing.
                                if (idx >= 0 && idx < pixels.Length)
                                    pixels[idx] = color;
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Minimal 5x7 block letter bitmap font table (A-Z, 0-9).
    /// Each row is a 5-bit mask; the most significant bit is the leftmost column.
    /// </summary>
    private static int[] GetCharBitmap(char c)
    {
        // A new array is allocated on every call. Any character other than A–Z, 0–9 or space gets
        // the default pattern.
        switch (c)
        {
            case 'A': return new int[] { 0b01110, 0b10001, 0b10001, 0b11111, 0b10001, 0b10001, 0b10001 };
            case 'B': return new int[] { 0b11110, 0b10001, 0b10001, 0b11110, 0b10001, 0b10001, 0b11110 };
            case 'C': return new int[] { 0b01111, 0b10000, 0b10000, 0b10000, 0b10000, 0b10000, 0b01111 };
            case 'D': return new int[] { 0b11110, 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b11110 };
            case 'E': return new int[] { 0b11111, 0b10000, 0b10000, 0b11110, 0b10000, 0b10000, 0b11111 };
            case 'F': return new int[] { 0b11111, 0b10000, 0b10000, 0b11110, 0b10000, 0b10000, 0b10000 };
            case 'G': return new int[] { 0b01111, 0b10000, 0b10000, 0b10111, 0b10001, 0b10001, 0b01111 };
            case 'H': return new int[] { 0b10001, 0b10001, 0b10001, 0b11111, 0b10001, 0b10001, 0b10001 };
            case 'I': return new int[] { 0b11111, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b11111 };
            case 'J': return new int[] { 0b11111, 0b00001, 0b00001, 0b00001, 0b00001, 0b10001, 0b01110 };
            case 'K': return new int[] { 0b10001, 0b10010, 0b10100, 0b11000, 0b10100, 0b10010, 0b10001 };
            case 'L': return new int[] { 0b10000, 0b10000, 0b10000, 0b10000, 0b10000, 0b10000, 0b11111 };
            case 'M': return new int[] { 0b10001, 0b11011, 0b10101, 0b10001, 0b10001, 0b10001, 0b10001 };
            case 'N': return new int[] { 0b10001, 0b11001, 0b10101, 0b10011, 0b10001, 0b10001, 0b10001 };
            case 'O': return new int[] { 0b01110, 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b01110 };
            case 'P': return new int[] { 0b11110, 0b10001, 0b10001, 0b11110, 0b10000, 0b10000, 0b10000 };
            case 'Q': return new int[] { 0b01110, 0b10001, 0b10001, 0b10001, 0b10101, 0b10010, 0b01101 };
            case 'R': return new int[] { 0b11110, 0b10001, 0b10001, 0b11110, 0b10100, 0b10010, 0b10001 };
            case 'S': return new int[] { 0b01111, 0b10000, 0b10000, 0b01110, 0b00001, 0b00001, 0b11110 };
            case 'T': return new int[] { 0b11111, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100 };
            case 'U': return new int[] { 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b01110 };
            case 'V': return new int[] { 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b01010, 0b00100 };
            case 'W': return new int[] { 0b10001, 0b10001, 0b10001, 0b10001, 0b10101, 0b11011, 0b10001 };
            case 'X': return new int[] { 0b10001, 0b01010, 0b00100, 0b00100, 0b00100, 0b01010, 0b10001 };
            case 'Y': return new int[] { 0b10001, 0b01010, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100 };
            case 'Z': return new int[] { 0b11111, 0b00001, 0b00010, 0b00100, 0b01000, 0b10000, 0b11111 };
            case '0': return new int[] { 0b01110, 0b10011, 0b10101, 0b10101, 0b11001, 0b10001, 0b01110 };
            case '1': return new int[] { 0b00100, 0b01100, 0b00100, 0b00100, 0b00100, 0b00100, 0b01110 };
            case '2': return new int[] { 0b01110, 0b10001, 0b00001, 0b00110, 0b01000, 0b10000, 0b11111 };
            case '3': return new int[] { 0b01110, 0b10001, 0b00001, 0b00110, 0b00001, 0b10001, 0b01110 };
            case '4': return new int[] { 0b00010, 0b00110, 0b01010, 0b10010, 0b11111, 0b00010, 0b00010 };
            case '5': return new int[] { 0b11111, 0b10000, 0b11110, 0b00001, 0b00001, 0b10001, 0b01110 };
            case '6': return new int[] { 0b01110, 0b10000, 0b10000, 0b11110, 0b10001, 0b10001, 0b01110 };
            case '7': return new int[] { 0b11111, 0b00001, 0b00010, 0b00100, 0b01000, 0b01000, 0b01000 };
            case '8': return new int[] { 0b01110, 0b10001, 0b10001, 0b01110, 0b10001, 0b10001, 0b01110 };
            case '9': return new int[] { 0b01110, 0b10001, 0b10001, 0b01111, 0b00001, 0b00001, 0b01110 };
            case ' ': return new int[] { 0b00000, 0b00000, 0b00000, 0b00000, 0b00000, 0b00000, 0b00000 };
            default:  return new int[] { 0b11111, 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b11111 };
        }
    }
    
    /// <summary>
    /// The quad is a unit square centred on the origin in the XY plane. Its UV corners match its
    /// vertex corners, so texture (0,0) is at the bottom-left. Its triangles face the front toward
    /// local −Z.
    /// </summary>
    private static Mesh BuildQuadMesh()
    {
        Mesh mesh = new Mesh { name = "SignQuad" };
        mesh.vertices = new Vector3[]
        {
            new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f,  0.5f, 0),
            new Vector3( 0.5f,  0.5f, 0), new Vector3( 0.5f, -0.5f, 0)
        };
        mesh.uv = new Vector2[]
        {
            new Vector2(0, 0), new Vector2(0, 1),
            new Vector2(1, 1), new Vector2(1, 0)
        };
        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        // The normals are recalculated from the triangle winding; the unlit shaders do not use
        // them.
        mesh.RecalculateNormals();
        return mesh;
    }
}
