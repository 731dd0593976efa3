/*
 * Loads per-location visual style and roadside hints from probe JSON files in an In/Mapillary
 * folder under the project's data path. Both public loaders first pick the probe file whose
 * recorded latitude and longitude lie nearest the query point, within 500 m by default. They then
 * pull individual fields out with regular expressions rather than a JSON parser. A missing file, a
 * missing required field or a read error yields a default struct whose IsValid is false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public static class MapillaryStyleLoader
{
    public struct LocationStyleProfile
    {
        /// <summary>
        /// This is false in a default struct, which is what every failure path returns, so callers
        /// should check it before using the other fields.
        /// </summary>
        public bool IsValid;
        public Color BuildingColor;
        public Color RoofColor;
        public Color VegetationColor;
        public float Greenspace;
        public float Warmth;
        public float Brightness;
        public float FeatureDensity;
        public float CoverageBalance;
    }

    public struct RoadsideProfile
    {
        public bool IsValid;
        public float TreeBias;
        public float LampBias;
        public float VergeBias;
        public float FenceBias;
        public float RoadDarkness;
        public float Confidence;
        public string Archetype;
    }

    private static string ProbeDir => Path.Combine(Application.dataPath, "In", "Mapillary");

    public static LocationStyleProfile LoadStyleProfile(double lat, double lon, float maxDistanceMeters = 500f)
    {
        string path = FindBestProbeFile(lat, lon, maxDistanceMeters, out double _);
        if (path == null) return default;

        try
        {
            string text = File.ReadAllText(path);
            if (!TryExtractColorArray(text, "building_rgb", out var building)) return default;
            if (!TryExtractColorArray(text, "roof_rgb", out var roof)) return default;
            // Vegetation is optional. A parsed color always has alpha 1, so it equals default (all
            // zero, alpha 0) only when the field was absent, and in that case a fixed green is
            // substituted.
            TryExtractColorArray(text, "vegetation_rgb", out var vegetation);

            return new LocationStyleProfile
            {
                IsValid = true,
                BuildingColor = building,
                RoofColor = roof,
                VegetationColor = vegetation == default ? new Color(0.34f, 0.54f, 0.29f) : vegetation,
                Greenspace = ExtractFloat(text, "greenspace", 0.5f),
                Warmth = ExtractFloat(text, "warmth", 0.5f),
                Brightness = ExtractFloat(text, "brightness", 0.5f),
                FeatureDensity = ExtractFloat(text, "feature_density", 0.25f),
                CoverageBalance = ExtractFloat(text, "coverage_balance", 0.25f)
            };
        }
        catch { return default; }
    }

    public static RoadsideProfile LoadRoadsideProfile(double lat, double lon, float maxDistanceMeters = 500f)
    {
        string path = FindBestProbeFile(lat, lon, maxDistanceMeters, out double _);
        if (path == null) return default;

        try
        {
            string text = File.ReadAllText(path);
            // Only the presence of a roadside_profile object is checked. Each bias field below is
            // taken from its first match anywhere in the file.
            if (!Regex.IsMatch(text, @"""roadside_profile""\s*:\s*\{", RegexOptions.IgnoreCase))
                return default;

            return new RoadsideProfile
            {
                IsValid = true,
                TreeBias     = ExtractFloat(text, "tree_bias", 0f),
                LampBias     = ExtractFloat(text, "lamp_bias", 0f),
                VergeBias    = ExtractFloat(text, "verge_bias", 0f),
                FenceBias    = ExtractFloat(text, "fence_bias", 0f),
                RoadDarkness = ExtractFloat(text, "road_darkness", 0f),
                Confidence   = ExtractFloat(text, "confidence", 0f),
                Archetype    = ExtractString(text, "archetype", "mixed roadside")
            };
        }
        catch { return default; }
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static string FindBestProbeFile(double lat, double lon, float maxDist, out double bestDist)
    {
        bestDist = double.MaxValue;
        string best = null;
        if (!Directory.Exists(ProbeDir)) return null;

        // Every matching file is read and parsed on each call, and both loaders repeat this scan.
        // Unreadable files and files without coordinates are skipped, and on a tie the first file
        // found is kept.
        foreach (string f in Directory.GetFiles(ProbeDir, "mapillary_probe_*.json"))
        {
            string txt;
            try { txt = File.ReadAllText(f); } catch { continue; }
            if (!TryExtractProbeLatLon(txt, out double pLat, out double pLon)) continue;
            double d = GeoDistanceMeters(lat, lon, pLat, pLon);
            if (d < bestDist) { bestDist = d; best = f; }
        }
        // The nearest file is still rejected when it lies beyond maxDist.
        return best != null && bestDist <= maxDist ? best : null;
    }

    private static bool TryExtractProbeLatLon(string text, out double lat, out double lon)
    {
        lat = lon = 0;
        // The pattern accepts only plain decimals with no exponent, and takes the first latitude
        // and longitude keys in the file.
        var latM = Regex.Match(text, @"""latitude""\s*:\s*(-?[0-9]+(?:\.[0-9]+)?)");
        var lonM = Regex.Match(text, @"""longitude""\s*:\s*(-?[0-9]+(?:\.[0-9]+)?)");
        if (!latM.Success || !lonM.Success) return false;
        return double.TryParse(latM.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
            && double.TryParse(lonM.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out lon);
    }

    private static bool TryExtractColorArray(string text, string field, out Color color)
    {
        color = default;
        // Matches a three-number array such as [0.8, 0.7, 0.6]. The pattern allows no minus sign,
        // and the numbers go straight into a Color with alpha 1.
        var m = Regex.Match(text, @"""" + field + @"""\s*:\s*\[\s*([0-9.]+)\s*,\s*([0-9.]+)\s*,\s*([0-9.]+)\s*\]");
        if (!m.Success) return false;
        float r = 0, g = 0, b = 0;
        bool ok = float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out r)
               && float.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out g)
               && float.TryParse(m.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out b);
        if (ok) color = new Color(r, g, b);
        return ok;
    }

    private static float ExtractFloat(string text, string field, float fallback)
    {
        // Returns the fallback when the key is missing or its value is not a plain decimal.
        var m = Regex.Match(text, @"""" + field + @"""\s*:\s*(-?[0-9]+(?:\.[0-9]+)?)");
        return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out float v) ? v : fallback;
    }

    private static string ExtractString(string text, string field, string fallback)
    {
        var m = Regex.Match(text, @"""" + field + @"""\s*:\s*""([^""]+)""");
        return m.Success ? m.Groups[1].Value : fallback;
    }

    private static double GeoDistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        // Uses a flat-earth approximation at 111,320 m per degree, with longitude scaled by the
        // cosine of the first latitude; a latitude difference of 0.001° comes to about 111 m.
        double dLat = (lat2 - lat1) * 111_320.0;
        double dLon = (lon2 - lon1) * 111_320.0 * Math.Cos(lat1 * Math.PI / 180.0);
        return Math.Sqrt(dLat * dLat + dLon * dLon);
    }
}
