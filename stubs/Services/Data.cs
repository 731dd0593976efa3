// Stand-in for the outside services' data (OpenStreetMap via Overpass, SRTM heights, Nominatim places): loads the made-up town files in data/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace OSMTA.StandIns
{
    /// <summary>JSON options shared by loading and answering (lower-case names, fields, nulls left out).</summary>
    public static class Json
    {
        /// <summary>Web defaults with public fields included and nulls skipped.</summary>
        public static readonly JsonSerializerOptions Opts = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>Reads a JSON file into T.</summary>
        public static T Load<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Opts);
    }

    /// <summary>One OSM element, shaped as Overpass JSON writes it.</summary>
    public sealed class OsmElement
    {
        public string Type;
        public long Id;
        public double? Lat, Lon;
        public long[] Nodes;
        public OsmMember[] Members;
        public Dictionary<string, string> Tags;

        /// <summary>The tag's value, or null.</summary>
        public string Tag(string key) => Tags != null && Tags.TryGetValue(key, out string v) ? v : null;
    }

    /// <summary>A relation member.</summary>
    public sealed class OsmMember
    {
        public string Type;
        public long Ref;
        public string Role;
    }

    /// <summary>The local OSM extract (data/town.osm.json) and the bounding-box query Overpass answers.</summary>
    public sealed class OsmExtract
    {
        public JsonElement Osm3s;
        public OsmElement[] Elements;
        public Dictionary<long, OsmElement> Nodes, Ways;
        public OsmElement[] Relations;

        /// <summary>Loads an Overpass-JSON-shaped file.</summary>
        public static OsmExtract Load(string path)
        {
            var extract = Json.Load<OsmExtract>(path);
            extract.Nodes = extract.Elements.Where(e => e.Type == "node").ToDictionary(e => e.Id);
            extract.Ways = extract.Elements.Where(e => e.Type == "way").ToDictionary(e => e.Id);
            extract.Relations = extract.Elements.Where(e => e.Type == "relation").ToArray();
            return extract;
        }

        /// <summary>Ways with a node in the box, relations using them, all their nodes, tagged nodes in the box; nodes, ways, relations.</summary>
        public List<OsmElement> Query(double s, double w, double n, double e)
        {
            bool In(OsmElement nd) => nd.Lat >= s && nd.Lat <= n && nd.Lon >= w && nd.Lon <= e;
            var ways = Ways.Values.Where(way => way.Nodes.Any(id => In(Nodes[id]))).ToList();
            var wayIds = ways.Select(way => way.Id).ToHashSet();
            var rels = Relations.Where(r => r.Members.Any(m => m.Type == "way" && wayIds.Contains(m.Ref))).ToList();
            foreach (var m in rels.SelectMany(r => r.Members))
            {
                if (m.Type == "way" && wayIds.Add(m.Ref)) ways.Add(Ways[m.Ref]);
            }
            var nodeIds = ways.SelectMany(way => way.Nodes).ToHashSet();
            var nodes = Nodes.Values.Where(nd => nodeIds.Contains(nd.Id) || nd.Tags != null && In(nd));
            // The order here is always nodes by id, ways by id, then relations, whatever the query
            // asks; Overpass orders its output as the query's out statements say.
            return nodes.OrderBy(nd => nd.Id).Concat(ways.OrderBy(way => way.Id)).Concat(rels).ToList();
        }

        static readonly Regex BboxRx = new Regex(
            @"\[bbox:\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*\]|\(\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*\)");

        /// <summary>The first bounding box (south, west, north, east) in Overpass QL: a [bbox:…] setting or a (s,w,n,e) filter.</summary>
        public static double[] ParseBbox(string ql)
        {
            // Only the first bounding box is read and the rest of the query is ignored, so every
            // query gives the same kind of result; Overpass runs the whole query.
            var m = BboxRx.Match(ql ?? "");
            if (!m.Success) return null;
            int g = m.Groups[1].Success ? 1 : 5;
            return Enumerable.Range(g, 4).Select(i => double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }
    }

    /// <summary>A DEM grid (data/dem.json): heights in metres ASL, row-major from the south-west corner.</summary>
    public sealed class Dem
    {
        public double South, West, North, East;
        public int Rows, Cols;
        public float[] Heights;

        /// <summary>Loads the grid file.</summary>
        public static Dem Load(string path) => Json.Load<Dem>(path);

        /// <summary>Bilinear height at a point; clamped to the grid's edge outside it.</summary>
        public double HeightAt(double lat, double lon)
        {
            double fy = Math.Clamp((lat - South) / (North - South), 0, 1) * (Rows - 1);
            double fx = Math.Clamp((lon - West) / (East - West), 0, 1) * (Cols - 1);
            int r = Math.Min((int)fy, Rows - 2), c = Math.Min((int)fx, Cols - 2);
            double ty = fy - r, tx = fx - c;
            double H(int rr, int cc) => Heights[rr * Cols + cc];
            return (H(r, c) * (1 - tx) + H(r, c + 1) * tx) * (1 - ty) + (H(r + 1, c) * (1 - tx) + H(r + 1, c + 1) * tx) * ty;
        }
    }

    /// <summary>A gazetteer entry (data/gazetteer.json), as Nominatim describes a place.</summary>
    public sealed class Place
    {
        public long Place_id, Osm_id;
        public string Osm_type, Class, Type, Addresstype, Name, Display_name;
        public int Place_rank;
        public double Importance, Lat, Lon;
        public double[] Boundingbox;

        /// <summary>True when every query word is a whole word of the display name and one of them of the name (case-insensitive), as Nominatim asks.</summary>
        public bool Matches(string query)
        {
            string[] words = Words(query), name = Words(Name), text = name.Concat(Words(Display_name)).ToArray();
            return words.Length > 0 && words.All(text.Contains) && words.Any(name.Contains);
        }

        static string[] Words(string text) => (text ?? "").ToLowerInvariant().Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
