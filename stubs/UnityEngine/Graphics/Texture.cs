// Stand-in for the Unity engine (not Unity's code): Texture, Texture2D with real pixels (PNG/JPEG decoded through StbImageSharp, PNG written with the framework's zlib), RenderTexture and Sprite holders.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>Pixel storage formats.</summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    /// <summary>Texture sampling filter.</summary>
    public enum FilterMode { Point = 0, Bilinear = 1 }
    /// <summary>Texture addressing outside [0,1].</summary>
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    /// <summary>Render texture colour formats.</summary>
    public enum RenderTextureFormat { ARGB32 = 0 }
    /// <summary>Colour space conversion of a render texture.</summary>
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }

    /// <summary>Base of all textures: size and sampling settings.</summary>
    public class Texture : Object
    {
        protected Texture() { }

        /// <summary>Width in pixels.</summary>
        public virtual int width { get; protected set; }
        /// <summary>Height in pixels.</summary>
        public virtual int height { get; protected set; }
        /// <summary>Sampling filter.</summary>
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        /// <summary>Addressing mode.</summary>
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        /// <summary>Anisotropic filtering level.</summary>
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A 2D texture with readable pixels; row 0 is the bottom row, as in Unity.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        /// <summary>An RGBA32 texture with mipmaps.</summary>
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>A texture of the given size and format.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            // mipChain is ignored and only the base level is stored, while Unity builds a mip
            // chain when it is true.
            _pixels = new Color32[width * height];
            name = "";
        }

        private TextureFormat format;

        private Color32 Store(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }

        /// <summary>All pixels, bottom row first.</summary>
        public Color[] GetPixels()
        {
            var r = new Color[_pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = _pixels[i];
            return r;
        }

        /// <summary>A block of pixels, bottom row first.</summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = _pixels[(y + j) * width + x + i];
            return r;
        }

        /// <summary>All pixels as bytes, bottom row first.</summary>
        public Color32[] GetPixels32() { return (Color32[])_pixels.Clone(); }

        /// <summary>Replaces all pixels.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture");
            for (int i = 0; i < colors.Length; i++) _pixels[i] = Store(colors[i]);
        }

        /// <summary>Replaces all pixels.</summary>
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32: array size does not match the texture");
            for (int i = 0; i < colors.Length; i++) _pixels[i] = Store(colors[i]);
        }

        /// <summary>Sets one pixel (ignored outside the texture).</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = Store(color);
        }

        /// <summary>Uploads to the GPU in Unity; nothing to do here.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Decodes PNG or JPEG bytes into this texture, replacing its size and pixels.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Data == null) return false;
            width = img.Width;
            height = img.Height;
            bool png = data.Length > 4 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            format = png ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            _pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int src = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++, src += 4)
                    _pixels[y * width + x] = Store(new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]));
            }
            return true;
        }

        /// <summary>Encodes the pixels as PNG (RGB for RGB24, else RGBA): unfiltered rows deflated by the framework's zlib at its fastest level.</summary>
        public byte[] EncodeToPNG()
        {
            bool rgb = format == TextureFormat.RGB24;
            int comps = rgb ? 3 : 4;
            var data = new byte[height * (1 + width * comps)];
            int k = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                data[k++] = 0;   // row filter: none
                for (int x = 0; x < width; x++)
                {
                    Color32 c = _pixels[y * width + x];
                    data[k++] = c.r; data[k++] = c.g; data[k++] = c.b;
                    if (!rgb) data[k++] = c.a;
                }
            }
            using var idat = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionLevel.Fastest, true))
                z.Write(data, 0, data.Length);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8;                      // bits per channel
            header[9] = (byte)(rgb ? 2 : 6);    // colour type: RGB or RGBA
            using var ms = new MemoryStream();
            ms.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            WriteChunk(ms, "IHDR", header);
            WriteChunk(ms, "IDAT", idat.ToArray());
            WriteChunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        private static uint[] _crcTable;

        /// <summary>One PNG chunk: length, type, data and the CRC-32 of type and data.</summary>
        private static void WriteChunk(Stream s, string type, byte[] body)
        {
            if (_crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int b = 0; b < 8; b++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                _crcTable = table;
            }
            var head = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(head, body.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = _crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in body) crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(tail, crc ^ 0xFFFFFFFFu);
            s.Write(head);
            s.Write(body);
            s.Write(tail);
        }
    }

    /// <summary>A render target; holds its settings only (nothing renders into it).</summary>
    public class RenderTexture : Texture
    {
        private bool _created;

        /// <summary>Creates a render texture description.</summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        /// <summary>Creates a render texture description with a colour space.</summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // depth, format and readWrite are dropped here, while Unity's render texture keeps
            // them and reports them back.
            this.width = width;
            this.height = height;
            name = "";
        }

        /// <summary>MSAA sample count.</summary>
        public int antiAliasing { get; set; } = 1;

        /// <summary>Marks the texture created.</summary>
        public bool Create() { _created = true; return true; }
        /// <summary>True after Create until Release.</summary>
        public bool IsCreated() { return _created; }
        /// <summary>Marks the texture released.</summary>
        public void Release() { _created = false; }
    }

    /// <summary>A rectangle of a texture used by UI images.</summary>
    public sealed class Sprite : Object
    {
        private Sprite() { }

        /// <summary>The texture the sprite was made from.</summary>
        public Texture2D texture { get; private set; }

        /// <summary>Creates a sprite over part of a texture (a holder: only its texture is read back).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            // rect, pivot and pixelsPerUnit are ignored here, while Unity's sprite keeps them and
            // reports them back.
            return new Sprite { name = texture != null ? texture.name : "", texture = texture };
        }
    }
}
