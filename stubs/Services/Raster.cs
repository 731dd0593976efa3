// Stand-in for the outside imagery services (satellite tile server, Mapillary thumbnails): draws tiles from the OSM extract and facade pictures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StbImageWriteSharp;

namespace OSMTA.StandIns
{
    /// <summary>A tiny RGBA software rasteriser: scanline polygons, thick lines, discs.</summary>
    public sealed class Canvas
    {
        public readonly int W, H;
        public readonly byte[] Px;

        public Canvas(int w, int h)
        {
            W = w;
            H = h;
            Px = new byte[w * h * 4];
        }

        /// <summary>Sets one pixel to 0xRRGGBB, opaque.</summary>
        public void Set(int x, int y, uint c)
        {
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            int i = (y * W + x) * 4;
            Px[i] = (byte)(c >> 16);
            Px[i + 1] = (byte)(c >> 8);
            Px[i + 2] = (byte)c;
            Px[i + 3] = 255;
        }

        /// <summary>Fills a rectangle [x0,x1) × [y0,y1).</summary>
        public void Rect(int x0, int y0, int x1, int y1, uint c)
        {
            for (int y = Math.Max(0, y0); y < Math.Min(H, y1); y++)
            {
                for (int x = Math.Max(0, x0); x < Math.Min(W, x1); x++) Set(x, y, c);
            }
        }

        /// <summary>Fills rings with the even-odd rule (so inner rings are holes).</summary>
        public void Fill(IList<(double X, double Y)[]> rings, uint c)
        {
            double minY = rings.Min(r => r.Min(p => p.Y)), maxY = rings.Max(r => r.Max(p => p.Y));
            var xs = new List<double>();
            for (int y = Math.Max(0, (int)minY); y <= Math.Min(H - 1, (int)maxY); y++)
            {
                double sy = y + 0.5;
                xs.Clear();
                foreach (var ring in rings)
                {
                    for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                    {
                        var a = ring[i];
                        var b = ring[j];
                        if ((a.Y > sy) != (b.Y > sy)) xs.Add(a.X + (sy - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                    }
                }
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                {
                    for (int x = Math.Max(0, (int)Math.Ceiling(xs[k] - 0.5)); x <= Math.Min(W - 1, Math.Floor(xs[k + 1] - 0.5)); x++) Set(x, y, c);
                }
            }
        }

        /// <summary>A filled disc.</summary>
        public void Disc(double cx, double cy, double r, uint c)
        {
            for (int y = (int)Math.Floor(cy - r); y <= cy + r; y++)
            {
                for (int x = (int)Math.Floor(cx - r); x <= cx + r; x++)
                {
                    if ((x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy) <= r * r) Set(x, y, c);
                }
            }
        }

        /// <summary>A thick polyline: one quad per segment, round joins.</summary>
        public void Line((double X, double Y)[] pts, double width, uint c)
        {
            double halfWidth = Math.Max(0.5, width / 2);
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (len > 0)
                {
                    double nx = -(b.Y - a.Y) / len * halfWidth, ny = (b.X - a.X) / len * halfWidth;
                    Fill(new[] { new[] { (a.X + nx, a.Y + ny), (b.X + nx, b.Y + ny), (b.X - nx, b.Y - ny), (a.X - nx, a.Y - ny) } }, c);
                }
            }
            foreach (var p in pts) Disc(p.X, p.Y, halfWidth, c);
        }

        /// <summary>Encodes as PNG.</summary>
        public byte[] Png()
        {
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(Px, W, H, ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        /// <summary>Encodes as JPEG.</summary>
        public byte[] Jpg()
        {
            using var ms = new MemoryStream();
            new ImageWriter().WriteJpg(Px, W, H, ColorComponents.RedGreenBlueAlpha, ms, 90);
            return ms.ToArray();
        }
    }

    /// <summary>Draws the pictures the imagery services would serve.</summary>
    public static class Raster
    {
        static readonly Dictionary<string, uint> Named = new Dictionary<string, uint>
        {
            ["red"] = 0xA8382C, ["grey"] = 0x8C8C8C, ["gray"] = 0x8C8C8C, ["brown"] = 0x7A4A2A, ["white"] = 0xE6E6E6,
            ["black"] = 0x333333, ["green"] = 0x4E7A4E, ["blue"] = 0x4A6A9A, ["terracotta"] = 0xB0573A, ["silver"] = 0xBDBDBD,
        };

        static uint Hash(long a, long b)
        {
            ulong h = (ulong)(a * 73856093L ^ b * 19349663L);
            h ^= h >> 13;
            h *= 0x5bd1e995;
            return (uint)(h ^ h >> 15);
        }

        static uint Colour(string tag, uint fallback)
        {
            if (tag == null) return fallback;
            if (tag.StartsWith('#') && tag.Length == 7) return uint.Parse(tag[1..], NumberStyles.HexNumber);
            if (tag.StartsWith('#') && tag.Length == 4) return uint.Parse(string.Concat(tag[1..].Select(ch => $"{ch}{ch}")), NumberStyles.HexNumber);
            return Named.TryGetValue(tag.ToLowerInvariant(), out uint c) ? c : fallback;
        }

        static uint Shade(uint c, int d) =>
            (uint)(Math.Clamp((int)(c >> 16 & 255) + d, 0, 255) << 16 | Math.Clamp((int)(c >> 8 & 255) + d, 0, 255) << 8 | Math.Clamp((int)(c & 255) + d, 0, 255));

        /// <summary>A 256×256 Web Mercator tile z/x/y drawn from the extract: ground, areas, water, roads, roofs, trees.</summary>
        public static byte[] Tile(OsmExtract osm, int z, int tx, int ty)
        {
            double scale = Math.Pow(2, z) * 256;
            (double X, double Y) P(long id)
            {
                var nd = osm.Nodes[id];
                double lat = nd.Lat.Value * Math.PI / 180;
                return ((nd.Lon.Value + 180) / 360 * scale - tx * 256, (1 - Math.Log(Math.Tan(lat) + 1 / Math.Cos(lat)) / Math.PI) / 2 * scale - ty * 256);
            }
            double latC = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * (ty + 0.5) / Math.Pow(2, z))));
            double pxPerM = scale / (2 * Math.PI * 6378137 * Math.Cos(latC));
            var cv = new Canvas(256, 256);
            // Tiles come from the extract alone, so the ground is seeded noise, not photographs as
            // a satellite tile server would give.
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++) cv.Set(x, y, Shade(0x8C9A5E, (int)(Hash(tx * 256L + x, ty * 256L + y) % 17) - 8));
            }
            var ways = osm.Ways.Values.Select(w => (W: w, Pts: w.Nodes.Select(P).ToArray()))
                .Where(w => w.Pts.Min(p => p.X) < 300 && w.Pts.Max(p => p.X) > -44 && w.Pts.Min(p => p.Y) < 300 && w.Pts.Max(p => p.Y) > -44)
                .ToDictionary(w => w.W.Id, w => w.Pts);
            IEnumerable<(OsmElement W, (double X, double Y)[] Pts)> With(Func<OsmElement, bool> f) =>
                osm.Ways.Values.Where(w => ways.ContainsKey(w.Id) && f(w)).Select(w => (w, ways[w.Id]));
            uint AreaColour(OsmElement e) => (e.Tag("landuse") ?? e.Tag("leisure") ?? e.Tag("natural")) switch
            {
                "forest" or "wood" => 0x2F5A2A,
                "park" or "grass" or "meadow" or "pitch" or "recreation_ground" => 0x6FA050,
                "water" => 0x3A6EA5,
                _ => 0,
            };
            bool Closed(OsmElement w) => w.Nodes.Length > 3 && w.Nodes[0] == w.Nodes[^1];
            foreach (bool water in new[] { false, true })
            {
                foreach (var (w, pts) in With(w => Closed(w) && w.Tag("building") == null && AreaColour(w) != 0 && (AreaColour(w) == 0x3A6EA5) == water))
                {
                    cv.Fill(new[] { pts }, AreaColour(w));
                }
                foreach (var r in osm.Relations.Where(r => r.Tag("type") == "multipolygon" && (AreaColour(r) == 0x3A6EA5) == water && AreaColour(r) != 0))
                {
                    var rings = r.Members.Where(m => ways.ContainsKey(m.Ref)).Select(m => ways[m.Ref]).ToList();
                    if (rings.Count > 0) cv.Fill(rings, AreaColour(r));
                }
            }
            foreach (var (w, pts) in With(w => w.Tag("waterway") != null)) cv.Line(pts, (w.Tag("waterway") == "river" ? 10 : 4) * pxPerM, 0x3A6EA5);
            var roads = With(w => w.Tag("highway") != null && w.Tag("tunnel") == null).OrderBy(w => int.TryParse(w.W.Tag("layer"), out int l) ? l : 0);
            foreach (var (w, pts) in roads)
            {
                string hw = w.Tag("highway");
                double width = hw switch
                {
                    "motorway" or "trunk" or "primary" => 12, "secondary" => 10, "tertiary" => 8, "residential" or "unclassified" => 7, "service" => 4.5, _ => 2,
                };
                bool path = width == 2;
                if (w.Tag("bridge") != null) cv.Line(pts, (width + 3) * pxPerM, 0xB0B0A8);
                cv.Line(pts, width * pxPerM, path ? 0xC8B48Cu : hw == "primary" ? 0x5E5E5Eu : 0x6E6E6Eu);
            }
            foreach (string key in new[] { "building", "building:part" })
            {
                foreach (var (w, pts) in With(w => w.Tag(key) != null && Closed(w)))
                {
                    uint fallback = (Hash(w.Id, 7) % 3) switch { 0 => 0x8C8C8C, 1 => 0xB0573A, _ => 0x6A6A6A };
                    cv.Fill(new[] { pts }, Colour(w.Tag("roof:colour"), fallback));
                }
            }
            double treeR = Math.Max(1, 3.5 * pxPerM);
            foreach (var (w, pts) in With(w => w.Tag("natural") == "tree_row"))
            {
                for (int i = 0; i + 1 < pts.Length; i++)
                {
                    double len = Math.Sqrt(Math.Pow(pts[i + 1].X - pts[i].X, 2) + Math.Pow(pts[i + 1].Y - pts[i].Y, 2)), step = 8 * pxPerM;
                    for (double t = 0; t < len; t += step)
                    {
                        cv.Disc(pts[i].X + (pts[i + 1].X - pts[i].X) * t / len, pts[i].Y + (pts[i + 1].Y - pts[i].Y) * t / len, treeR * 0.85, 0x2E5423);
                    }
                }
            }
            foreach (var nd in osm.Nodes.Values.Where(n => n.Tag("natural") == "tree"))
            {
                var p = P(nd.Id);
                cv.Disc(p.X, p.Y, treeR, 0x2A4F20);
                cv.Disc(p.X - treeR * 0.25, p.Y - treeR * 0.25, treeR * 0.45, 0x3C6A2C);
            }
            return cv.Png();
        }

        /// <summary>A street-level facade picture (sky, two house fronts with windows, pavement) varied by the image id and heading.</summary>
        public static byte[] Facade(string id, double heading, int w, int h)
        {
            uint seed = id.Aggregate(2166136261u, (a, ch) => (a ^ ch) * 16777619u) ^ (uint)(heading * 10);
            var rnd = new Random((int)seed);
            uint[] walls = { 0xE8E0D0, 0xD9C7A7, 0xF2EFE6, 0xC9B8A0, 0xB7C4C8, 0xE3D3B5 };
            var cv = new Canvas(w, h);
            int ground = h * 82 / 100;
            for (int y = 0; y < ground; y++) cv.Rect(0, y, w, y + 1, Shade(0x6FA3D8, y * 50 / h));
            cv.Rect(0, ground, w, h, 0x8E8E8E);
            cv.Rect(0, h * 93 / 100, w, h, 0x505050);
            int split = w * rnd.Next(45, 75) / 100;
            foreach (var (x0, x1) in new[] { (0, split), (split + w / 40, w) })
            {
                int top = h * rnd.Next(15, 40) / 100;
                uint wall = walls[rnd.Next(walls.Length)];
                cv.Rect(x0, top - h / 30, x1, top, 0x5A4A40);
                cv.Rect(x0, top, x1, ground, wall);
                int floors = Math.Max(1, (ground - top) / (h / 6)), cols = Math.Max(1, (x1 - x0) / (w / 8));
                for (int f = 0; f < floors; f++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        int wx = x0 + (x1 - x0) * c / cols + (x1 - x0) / cols / 4, wy = top + (ground - top) * f / floors + (ground - top) / floors / 4;
                        bool door = f == floors - 1 && c == cols / 2;
                        cv.Rect(wx, wy, wx + (x1 - x0) / cols / 2, door ? ground : wy + (ground - top) / floors / 2, door ? 0x5A3A22u : 0x34465Au);
                    }
                }
            }
            return cv.Jpg();
        }
    }
}
