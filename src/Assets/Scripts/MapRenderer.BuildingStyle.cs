/*
 * Works out how buildings from OSM-style tag strings are sized, coloured and trimmed when the map
 * is rendered. Numeric tags such as heights, levels and roof direction are parsed first; when they
 * are missing, per-kind defaults are varied by a hash of the way's Id, so a given building gets
 * the same look on every build. Wall and roof colours pass through the Mapillary style blend,
 * which changes them only while activeMapillaryStyle is Valid. The geometry helpers all treat a
 * footprint whose last point lies within 0.1 of its first as a closed ring and ignore that
 * repeated point. Pilasters and parapets are cube primitives created under the given parent, each
 * with its own tinted clone of matBuilding.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class MapRenderer : MonoBehaviour
{
    /// <summary>
    /// Places one thin upright box on each footprint corner whose two adjacent edges are both at
    /// least 1.8 long. Each box is pushed 0.10 outward from the corner, centred halfway up the
    /// wall, and made 92% as tall as the wall, so it stops short of the top and bottom.
    /// </summary>
    private void CreateVerticalCornerPilasters(OSMWay building, List<Vector3> footprint, float baseHeight, float height, Color trimColor, Transform parent)
    {
        int n = footprint.Count;
        // Drops a repeated closing point so the modulo wrap below visits only distinct corners,
        // e.g. a 5-point closed rectangle ring gives n = 4.
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f) n--;

        for (int i = 0; i < n; i++)
        {
            Vector3 v = footprint[i];
            Vector3 prev = footprint[(i - 1 + n) % n];
            Vector3 next = footprint[(i + 1) % n];

            Vector3 dirIn = (v - prev).normalized;
            Vector3 dirOut = (next - v).normalized;
            // Skips corners next to short edges, which also keeps zero-length edges from producing
            // zero direction vectors.
            if ((v - prev).magnitude < 1.8f || (next - v).magnitude < 1.8f) continue;

            // For a convex corner, the difference of the incoming and outgoing directions points
            // away from the interior whatever the winding: prev (0,0,0), v (4,0,0), next (4,0,4)
            // gives dirIn (1,0,0), dirOut (0,0,1) and normal (0.707,0,-0.707).
            Vector3 normal = (dirIn - dirOut).normalized;
            // The difference is zero only when the corner is a straight pass-through (dirIn equals
            // dirOut), so the normal of the outgoing edge is used instead.
            if (normal == Vector3.zero) normal = GetOutwardNormalForEdge(footprint, i);

            GameObject pilaster = CreateLightPrimitive(PrimitiveType.Cube, $"Pilaster_{building.Id}_{i}", parent);
            pilaster.name = $"Pilaster_{building.Id}_{i}";
            pilaster.transform.position = v + normal * 0.10f + Vector3.up * (baseHeight + height * 0.5f);
            // Aligns local z with the outgoing edge, so the 0.18 depth in the scale runs along
            // that wall and the 0.14 width runs across it.
            pilaster.transform.rotation = Quaternion.LookRotation(dirOut, Vector3.up);
            pilaster.transform.localScale = new Vector3(0.14f, height * 0.92f, 0.18f);
            // Each pilaster gets its own cloned material tinted with trimColor rather than sharing
            // one.
            pilaster.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, trimColor);
        }
    }

    /// <summary>
    /// Returns the horizontal unit perpendicular of the edge from edgeIndex to the next point that
    /// points away from the footprint. It steps one unit each way from the edge midpoint and keeps
    /// whichever side lands farther from the average of the vertices, so it does not depend on
    /// winding order. Example: square (0,0,0),(4,0,0),(4,0,4),(0,0,4), edge 0 has mid (2,0,0) and
    /// candA (0,0,-1); distance 3 beats 1 from centroid (2,0,2), so (0,0,-1) is returned.
    /// </summary>
    private Vector3 GetOutwardNormalForEdge(List<Vector3> footprint, int edgeIndex)
    {
        int n = footprint.Count;
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f) n--;

        Vector3 p0 = footprint[edgeIndex];
        // edgeIndex must lie in [0, n); the modulo wraps the last edge back to the first point.
        Vector3 p1 = footprint[(edgeIndex + 1) % n];
        Vector3 centroid = Vector3.zero;
        // Plain vertex average rather than an area centroid; with the closing point removed it is
        // not counted twice.
        for (int i = 0; i < n; i++) centroid += footprint[i];
        centroid /= Mathf.Max(1, n);

        Vector3 mid = (p0 + p1) * 0.5f;
        Vector3 dir = (p1 - p0).normalized;
        Vector3 candA = Vector3.Cross(Vector3.up, dir);
        Vector3 candB = -candA;

        float aScore = Vector3.Distance(mid + candA, centroid);
        float bScore = Vector3.Distance(mid + candB, centroid);
        return aScore > bScore ? candA : candB;
    }

    /// <summary>
    /// Finds the longest edge of the ring and reports its start point, unit direction and outward
    /// normal through the out parameters. Only a strictly longer edge replaces the current best, so
    /// the first of several equal edges wins. An empty or single-point footprint, or one whose
    /// edges all have zero length, returns -1 with length 0, start at zero, dir forward and outward
    /// right.
    /// </summary>
    private int GetLongestEdgeIndex(List<Vector3> footprint, out float longestLength, out Vector3 start, out Vector3 dir, out Vector3 outward)
    {
        int n = footprint.Count;
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f) n--;

        int bestIndex = -1;
        longestLength = 0f;
        start = Vector3.zero;
        dir = Vector3.forward;
        outward = Vector3.right;

        for (int i = 0; i < n; i++)
        {
            Vector3 p0 = footprint[i];
            Vector3 p1 = footprint[(i + 1) % n];
            float len = Vector3.Distance(p0, p1);
            if (len <= longestLength) continue;
            longestLength = len;
            bestIndex = i;
            start = p0;
            dir = (p1 - p0).normalized;
            outward = GetOutwardNormalForEdge(footprint, i);
        }

        return bestIndex;
    }

    /// <summary>
    /// Lowercases and trims a tag and keeps only its first semicolon-separated value, e.g. "
    /// North;East " becomes "north". Null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeTagToken(string rawTag)
    {
        if (string.IsNullOrWhiteSpace(rawTag)) return string.Empty;
        string token = rawTag.Trim().ToLowerInvariant();
        int semi = token.IndexOf(';');
        if (semi >= 0) token = token.Substring(0, semi).Trim();
        return token;
    }

    /// <summary>
    /// Pulls every signed decimal number out of free text, accepting a comma or a dot as the
    /// decimal mark, and returns the first one, or the largest when preferMax is set. Examples:
    /// "1,5 m" gives 1.5; "3;5" gives 3, or 5 with preferMax; "10-12" matches 10 and -12, so even
    /// with preferMax the result is 10. The result is false when no number is found.
    /// </summary>
    private static bool TryParseOsmNumericToken(string raw, out float value, bool preferMax = false)
    {
        value = 0f;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        MatchCollection matches = Regex.Matches(raw, @"[-+]?\d+(?:[.,]\d+)?");
        if (matches.Count == 0) return false;

        bool found = false;
        float current = 0f;
        for (int i = 0; i < matches.Count; i++)
        {
            string token = matches[i].Value.Replace(',', '.');
            // Tokens that float.TryParse rejects are skipped, so later numbers can still be found.
            if (!float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)) continue;
            if (!found)
            {
                current = parsed;
                found = true;
            }
            else if (preferMax && parsed > current)
            {
                current = parsed;
            }
        }

        if (!found) return false;
        value = current;
        return true;
    }

    /// <summary>
    /// Converts a length tag to metres: it takes the largest number, then scales it by the first
    /// unit found, in this fixed order: km, cm, mm, feet or ', inches or ", then storeys or levels
    /// at 3 m each. Text with no recognised unit is read as metres. Examples: "12 ft" gives 3.6576;
    /// "4 storeys" gives 12; "5'6\"" takes 6 and matches the feet mark first, giving 1.8288.
    /// </summary>
    private static bool TryParseOsmLengthMeters(string raw, out float meters)
    {
        meters = 0f;
        if (!TryParseOsmNumericToken(raw, out float value, preferMax: true)) return false;

        // raw cannot be null here, because the numeric parse above has already rejected null or
        // blank text.
        string lower = raw.Trim().ToLowerInvariant();
        if (Regex.IsMatch(lower, @"\b(km|kilometer|kilometre|kilometers|kilometres)\b"))
            value *= 1000f;
        else if (Regex.IsMatch(lower, @"\b(cm|centimeter|centimetre|centimeters|centimetres)\b"))
            value *= 0.01f;
        else if (Regex.IsMatch(lower, @"\b(mm|millimeter|millimetre|millimeters|millimetres)\b"))
            value *= 0.001f;
        else if (Regex.IsMatch(lower, @"\b(ft|feet|foot)\b|\'"))
            value *= 0.3048f;
        else if (Regex.IsMatch(lower, @"\b(in|inch|inches)\b|"""))
            value *= 0.0254f;
        else if (Regex.IsMatch(lower, @"\b(storey|storeys|story|stories|level|levels)\b"))
            value *= 3.0f;

        // Zero, negative and non-finite results count as a failed parse, so callers fall back to
        // their defaults, e.g. "0" or "-3 m" gives false.
        if (!float.IsFinite(value) || value <= 0f) return false;
        meters = value;
        return true;
    }

    /// <summary>
    /// Reads a level count as the largest positive number in the tag, capped at 250, e.g. "3;4"
    /// gives 4. Fractions such as 2.5 are kept as they are.
    /// </summary>
    private static bool TryParseOsmLevelCount(string raw, out float levels)
    {
        levels = 0f;
        if (!TryParseOsmNumericToken(raw, out float value, preferMax: true)) return false;
        if (!float.IsFinite(value) || value <= 0f) return false;
        levels = Mathf.Clamp(value, 0f, 250f);
        return true;
    }

    /// <summary>
    /// Turns a direction tag into a horizontal unit axis. A number is read as a compass bearing
    /// with 0 along +Z and 90 along +X (90 gives (1,0,0)). Failing that, one of eight compass names
    /// or letters is used. Blank input returns false with axis left at forward, but an unrecognised
    /// name such as "nne" returns false with axis set to zero.
    /// </summary>
    private static bool TryParseRoofDirectionAxis(string rawDirection, out Vector3 axis)
    {
        axis = Vector3.forward;
        string token = NormalizeTagToken(rawDirection);
        if (token.Length == 0) return false;

        // The degree sign is removed before the numeric attempt, so "45°" reads as 45.
        token = token.Replace("°", string.Empty).Trim();
        if (TryParseOsmNumericToken(token, out float degrees, preferMax: false))
        {
            float rad = degrees * Mathf.Deg2Rad;
            Vector3 numeric = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
            if (numeric.sqrMagnitude > 0.0001f)
            {
                axis = numeric.normalized;
                return true;
            }
        }

        // Diagonals are normalized so every result has unit length, the same as the bearing path
        // above.
        Vector3 cardinal;
        switch (token)
        {
            case "n":
            case "north":
                cardinal = Vector3.forward;
                break;
            case "s":
            case "south":
                cardinal = Vector3.back;
                break;
            case "e":
            case "east":
                cardinal = Vector3.right;
                break;
            case "w":
            case "west":
                cardinal = Vector3.left;
                break;
            case "ne":
            case "northeast":
                cardinal = new Vector3(1f, 0f, 1f).normalized;
                break;
            case "nw":
            case "northwest":
                cardinal = new Vector3(-1f, 0f, 1f).normalized;
                break;
            case "se":
            case "southeast":
                cardinal = new Vector3(1f, 0f, -1f).normalized;
                break;
            case "sw":
            case "southwest":
                cardinal = new Vector3(-1f, 0f, -1f).normalized;
                break;
            default:
                cardinal = Vector3.zero;
                break;
        }

        axis = cardinal;
        return axis != Vector3.zero;
    }

    /// <summary>
    /// Gives the wall height in a fixed order of preference. An explicit height minus min_height is
    /// clamped to [2.2, 120]. Otherwise the level count times a per-kind storey height is clamped
    /// to [2.5, 120]. Otherwise a per-kind range is picked by the hash. Examples: height "20" with
    /// min_height "5" gives 15; five levels on an office give 17.5.
    /// </summary>
    private float EstimateBuildingHeight(OSMWay building)
    {
        string kind = GetBuildingKind(building);

        if (TryParseOsmLengthMeters(building.Height, out float explicitHeight))
        {
            float minH = 0f;
            // min_height is held at least 0.1 below the total height, e.g. height 10 with
            // min_height 12 gives 0.1, which the clamp below raises to 2.2.
            if (TryParseOsmLengthMeters(building.MinHeight, out float mh)) minH = Mathf.Clamp(mh, 0f, explicitHeight - 0.1f);
            return Mathf.Clamp(explicitHeight - minH, 2.2f, 120f);
        }

        if (TryParseOsmLevelCount(building.BuildingLevels, out float levels))
        {
            float storeyHeight;
            switch (kind)
            {
                case "commercial":
                case "office":
                    storeyHeight = 3.5f;
                    break;
                case "industrial":
                case "warehouse":
                    storeyHeight = 4.0f;
                    break;
                case "church":
                case "cathedral":
                    storeyHeight = 4.8f;
                    break;
                case "retail":
                case "supermarket":
                    storeyHeight = 3.4f;
                    break;
                default:
                    storeyHeight = 3.0f;
                    break;
            }

            return Mathf.Clamp(levels * storeyHeight, 2.5f, 120f);
        }

        // Seed 11 keeps this hash independent of the colour seeds, so a building's height and its
        // hue vary separately. For example, a house with a variant of 0.5 gets 6.
        float variant = BuildingVariant(building, 11);
        switch (kind)
        {
            case "apartments":
            case "residential":
                return Mathf.Lerp(8f, 18f, variant);
            case "commercial":
            case "office":
                return Mathf.Lerp(10f, 25f, variant);
            case "industrial":
            case "warehouse":
                return Mathf.Lerp(6f, 10f, variant);
            case "retail":
            case "supermarket":
                return Mathf.Lerp(4f, 7f, variant);
            case "church":
            case "cathedral":
                return Mathf.Lerp(12f, 20f, variant);
            case "school":
            case "university":
                return Mathf.Lerp(6f, 12f, variant);
            case "garage":
            case "garages":
            case "shed":
                return Mathf.Lerp(2.5f, 4f, variant);
            case "house":
            case "detached":
            case "semidetached_house":
                return Mathf.Lerp(4f, 8f, variant);
            case "terrace":
                return Mathf.Lerp(5f, 9f, variant);
            case "roof":
            case "carport":
                return Mathf.Lerp(3f, 4f, variant);
            default:
                // Unknown kinds fall back to the buildingHeight field, shifted by -1 to +3.
                return buildingHeight + Mathf.Lerp(-1f, 3f, variant);
        }
    }

    /// <summary>
    /// Returns the height at which the walls start: min_height clamped to [0, 120], or ground level
    /// when the tag is missing or cannot be parsed.
    /// </summary>
    private float EstimateBuildingBaseHeight(OSMWay building)
    {
        if (TryParseOsmLengthMeters(building.MinHeight, out float minHeight))
        {
            return Mathf.Clamp(minHeight, 0f, 120f);
        }
        return 0f;
    }

    /// <summary>
    /// Gives the extra height added for the roof. An explicit roof height is used first; otherwise
    /// roof levels count 2.5 each (2 levels give 5); otherwise a fixed value per mapped roof shape;
    /// otherwise a value by building kind. Every tagged value is capped at 24.
    /// </summary>
    private float EstimateRoofExtraHeight(OSMWay building)
    {
        if (TryParseOsmLengthMeters(building.RoofHeight, out float roofHeight))
        {
            return Mathf.Clamp(roofHeight, 0f, 24f);
        }

        if (TryParseOsmLevelCount(building.RoofLevels, out float roofLevels))
        {
            return Mathf.Clamp(roofLevels * 2.5f, 0f, 24f);
        }

        if (TryMapRoofShape(building.RoofShape, out PinRoofKind roofKind))
        {
            switch (roofKind)
            {
                case PinRoofKind.Flat:
                    return 0f;
                case PinRoofKind.Dome:
                    return 2.2f;
                case PinRoofKind.Gable:
                    return 1.3f;
                case PinRoofKind.Hip:
                    return 1.1f;
                case PinRoofKind.Skillion:
                    return 0.9f;
                default:
                    return 0f;
            }
        }

        // Reached only when the roof shape tag does not map to a roof kind; commercial and
        // industrial kinds are assumed to have flat roofs.
        string kind = GetBuildingKind(building);
        switch (kind)
        {
            case "house":
            case "detached":
            case "semidetached_house":
            case "terrace":
                return 1.0f;
            case "residential":
            case "apartments":
                return 0.9f;
            case "commercial":
            case "office":
            case "industrial":
            case "warehouse":
            case "retail":
            case "supermarket":
                return 0f;
            default:
                return 0.6f;
        }
    }

    /// <summary>
    /// An explicit colour takes priority when ColorUtility can parse it, and it then gets a weaker
    /// style blend. A colour it cannot parse falls through to the material and then the kind. The
    /// jitter is added equally to all three channels, so it shifts brightness by up to ±0.07
    /// without changing the hue.
    /// </summary>
    private Color GetBuildingColor(OSMWay building)
    {
        string kind = GetBuildingKind(building);
        bool hasExplicitColor = false;

        if (!string.IsNullOrEmpty(building.BuildingColour))
        {
            if (ColorUtility.TryParseHtmlString(building.BuildingColour, out Color parsedColor))
            {
                hasExplicitColor = true;
                return ApplyMapillaryBuildingStyle(parsedColor, kind, hasExplicitColor);
            }
        }

        float jitter = Mathf.Lerp(-0.07f, 0.07f, BuildingVariant(building, 23));

        if (!string.IsNullOrEmpty(building.BuildingMaterial))
        {
            // Material names are matched exactly and case-sensitively without NormalizeTagToken,
            // so "Brick" lands in the default case.
            switch (building.BuildingMaterial)
            {
                case "glass":
                    return ApplyMapillaryBuildingStyle(new Color(0.56f + jitter, 0.64f + jitter, 0.7f + jitter), kind, false);
                case "steel":
                case "metal":
                    return ApplyMapillaryBuildingStyle(new Color(0.52f + jitter, 0.55f + jitter, 0.58f + jitter), kind, false);
                case "brick":
                    return ApplyMapillaryBuildingStyle(new Color(0.63f + jitter, 0.39f + jitter, 0.31f + jitter), kind, false);
                case "concrete":
                    return ApplyMapillaryBuildingStyle(new Color(0.62f + jitter, 0.6f + jitter, 0.58f + jitter), kind, false);
                case "plaster":
                    return ApplyMapillaryBuildingStyle(new Color(0.77f + jitter, 0.75f + jitter, 0.69f + jitter), kind, false);
                case "stone":
                    return ApplyMapillaryBuildingStyle(new Color(0.67f + jitter, 0.64f + jitter, 0.58f + jitter), kind, false);
                case "wood":
                    return ApplyMapillaryBuildingStyle(new Color(0.58f + jitter, 0.46f + jitter, 0.34f + jitter), kind, false);
                default:
                    return ApplyMapillaryBuildingStyle(new Color(0.55f + jitter, 0.5f + jitter, 0.45f + jitter), kind, false);
            }
        }

        switch (kind)
        {
            case "apartments":
            case "residential":
                return ApplyMapillaryBuildingStyle(new Color(0.72f + jitter, 0.65f + jitter, 0.58f + jitter), kind, hasExplicitColor);
            case "commercial":
            case "office":
                return ApplyMapillaryBuildingStyle(new Color(0.6f + jitter, 0.62f + jitter, 0.65f + jitter), kind, hasExplicitColor);
            case "industrial":
            case "warehouse":
                return ApplyMapillaryBuildingStyle(new Color(0.5f + jitter, 0.48f + jitter, 0.45f + jitter), kind, hasExplicitColor);
            case "retail":
            case "supermarket":
                return ApplyMapillaryBuildingStyle(new Color(0.75f + jitter, 0.72f + jitter, 0.65f + jitter), kind, hasExplicitColor);
            case "church":
            case "cathedral":
                return ApplyMapillaryBuildingStyle(new Color(0.8f + jitter, 0.78f + jitter, 0.72f + jitter), kind, hasExplicitColor);
            case "school":
            case "university":
                return ApplyMapillaryBuildingStyle(new Color(0.68f + jitter, 0.55f + jitter, 0.45f + jitter), kind, hasExplicitColor);
            case "garage":
            case "garages":
            case "shed":
                return ApplyMapillaryBuildingStyle(new Color(0.45f + jitter, 0.44f + jitter, 0.42f + jitter), kind, hasExplicitColor);
            case "house":
            case "detached":
            case "semidetached_house":
                return ApplyMapillaryBuildingStyle(new Color(0.78f + jitter, 0.72f + jitter, 0.62f + jitter), kind, hasExplicitColor);
            case "terrace":
                return ApplyMapillaryBuildingStyle(new Color(0.65f + jitter, 0.55f + jitter, 0.48f + jitter), kind, hasExplicitColor);
            default:
                return ApplyMapillaryBuildingStyle(new Color(0.55f + jitter, 0.5f + jitter, 0.45f + jitter), kind, hasExplicitColor);
        }
    }

    /// <summary>
    /// Uses the same precedence as the wall colour: a parsed roof colour, then the roof material,
    /// then a palette picked by kind. A second hash seed (43) chooses the palette entry
    /// independently of the ±0.06 jitter (seed 37).
    /// </summary>
    private Color GetRoofColor(OSMWay building, Color wallColor)
    {
        string kind = GetBuildingKind(building);
        bool hasExplicitColor = false;

        if (!string.IsNullOrEmpty(building.RoofColour))
        {
            if (ColorUtility.TryParseHtmlString(building.RoofColour, out Color parsedRoofColor))
            {
                hasExplicitColor = true;
                return ApplyMapillaryRoofStyle(parsedRoofColor, kind, hasExplicitColor);
            }
        }

        float jitter = Mathf.Lerp(-0.06f, 0.06f, BuildingVariant(building, 37));
        float roofSeed = BuildingVariant(building, 43);

        if (!string.IsNullOrEmpty(building.RoofMaterial))
        {
            switch (building.RoofMaterial)
            {
                case "tile":
                    return ApplyMapillaryRoofStyle(new Color(0.5f + jitter, 0.28f + jitter, 0.22f + jitter), kind, false);
                case "metal":
                case "steel":
                    return ApplyMapillaryRoofStyle(new Color(0.45f + jitter, 0.47f + jitter, 0.5f + jitter), kind, false);
                case "concrete":
                    return ApplyMapillaryRoofStyle(new Color(0.5f + jitter, 0.49f + jitter, 0.47f + jitter), kind, false);
                case "glass":
                    return ApplyMapillaryRoofStyle(new Color(0.58f + jitter, 0.66f + jitter, 0.72f + jitter), kind, false);
                case "slate":
                    return ApplyMapillaryRoofStyle(new Color(0.32f + jitter, 0.34f + jitter, 0.38f + jitter), kind, false);
                case "thatch":
                    return ApplyMapillaryRoofStyle(new Color(0.58f + jitter, 0.48f + jitter, 0.32f + jitter), kind, false);
                default:
                    // Any roof material not listed here gets a slightly darker, cooler version of
                    // the wall colour.
                    return ApplyMapillaryRoofStyle(new Color(wallColor.r - 0.08f, wallColor.g - 0.06f, wallColor.b - 0.04f), kind, false);
            }
        }

        if (kind == "house" || kind == "detached" || kind == "semidetached_house" || kind == "terrace")
        {
            // FloorToInt(roofSeed * 6) chooses one of six entries; if roofSeed ever reached 1 the
            // index would equal 6 and land in the default case. The same holds for the 4- and
            // 3-entry palettes below.
            int variant = Mathf.FloorToInt(roofSeed * 6f);
            switch (variant)
            {
                case 0: return ApplyMapillaryRoofStyle(new Color(0.65f + jitter, 0.42f + jitter, 0.35f + jitter), kind, hasExplicitColor);
                case 1: return ApplyMapillaryRoofStyle(new Color(0.58f + jitter, 0.56f + jitter, 0.54f + jitter), kind, hasExplicitColor);
                case 2: return ApplyMapillaryRoofStyle(new Color(0.7f + jitter, 0.62f + jitter, 0.5f + jitter), kind, hasExplicitColor);
                case 3: return ApplyMapillaryRoofStyle(new Color(0.72f + jitter, 0.5f + jitter, 0.38f + jitter), kind, hasExplicitColor);
                case 4: return ApplyMapillaryRoofStyle(new Color(0.55f + jitter, 0.58f + jitter, 0.52f + jitter), kind, hasExplicitColor);
                default: return ApplyMapillaryRoofStyle(new Color(0.62f + jitter, 0.6f + jitter, 0.56f + jitter), kind, hasExplicitColor);
            }
        }

        if (kind == "apartments" || kind == "residential")
        {
            int variant = Mathf.FloorToInt(roofSeed * 4f);
            switch (variant)
            {
                case 0: return ApplyMapillaryRoofStyle(new Color(0.62f + jitter, 0.6f + jitter, 0.58f + jitter), kind, hasExplicitColor);
                case 1: return ApplyMapillaryRoofStyle(new Color(0.52f + jitter, 0.5f + jitter, 0.48f + jitter), kind, hasExplicitColor);
                case 2: return ApplyMapillaryRoofStyle(new Color(0.68f + jitter, 0.65f + jitter, 0.6f + jitter), kind, hasExplicitColor);
                default: return ApplyMapillaryRoofStyle(new Color(0.56f + jitter, 0.55f + jitter, 0.52f + jitter), kind, hasExplicitColor);
            }
        }

        if (kind == "commercial" || kind == "office" || kind == "retail" || kind == "supermarket")
        {
            int variant = Mathf.FloorToInt(roofSeed * 4f);
            switch (variant)
            {
                case 0: return ApplyMapillaryRoofStyle(new Color(0.65f + jitter, 0.63f + jitter, 0.6f + jitter), kind, hasExplicitColor);
                case 1: return ApplyMapillaryRoofStyle(new Color(0.55f + jitter, 0.56f + jitter, 0.58f + jitter), kind, hasExplicitColor);
                case 2: return ApplyMapillaryRoofStyle(new Color(0.72f + jitter, 0.7f + jitter, 0.66f + jitter), kind, hasExplicitColor);
                default: return ApplyMapillaryRoofStyle(new Color(0.48f + jitter, 0.47f + jitter, 0.46f + jitter), kind, hasExplicitColor);
            }
        }

        if (kind == "industrial" || kind == "warehouse")
        {
            int variant = Mathf.FloorToInt(roofSeed * 3f);
            switch (variant)
            {
                case 0: return ApplyMapillaryRoofStyle(new Color(0.55f + jitter, 0.57f + jitter, 0.6f + jitter), kind, hasExplicitColor);
                case 1: return ApplyMapillaryRoofStyle(new Color(0.62f + jitter, 0.6f + jitter, 0.58f + jitter), kind, hasExplicitColor);
                default: return ApplyMapillaryRoofStyle(new Color(0.5f + jitter, 0.45f + jitter, 0.4f + jitter), kind, hasExplicitColor);
            }
        }

        // Kinds without a palette reuse the wall colour, shifted 0.02 warmer in red and 0.02 lower
        // in blue, plus jitter.
        return ApplyMapillaryRoofStyle(new Color(wallColor.r + 0.02f + jitter, wallColor.g + jitter, wallColor.b - 0.02f + jitter), kind, hasExplicitColor);
    }

    /// <summary>
    /// Mixes a base wall colour toward the active style's building colour. The weight starts at 0.2
    /// for explicit colours or 0.52 otherwise, is scaled by 0.78 for commercial-type kinds or 1.1
    /// for house-type kinds, then by 0.55 to 1 depending on CoverageBalance. Example: an untagged
    /// house with CoverageBalance 1 moves 0.572 of the way, and with CoverageBalance 0 it moves
    /// 0.3146.
    /// </summary>
    private Color ApplyMapillaryBuildingStyle(Color baseColor, string buildingKind, bool hasExplicitColor)
    {
        if (!activeMapillaryStyle.Valid) return baseColor;

        float blend = hasExplicitColor ? 0.2f : 0.52f;
        if (buildingKind == "commercial" || buildingKind == "office" || buildingKind == "industrial" || buildingKind == "warehouse")
            blend *= 0.78f;
        else if (buildingKind == "house" || buildingKind == "detached" || buildingKind == "semidetached_house" || buildingKind == "terrace")
            blend *= 1.1f;

        float blendWeight = Mathf.Clamp01(blend * Mathf.Lerp(0.55f, 1f, activeMapillaryStyle.CoverageBalance));
        // The target sits 45% of the way toward a copy of the style colour shifted by Warmth (red
        // up to ±0.05, blue the opposite way up to ±0.03) and by Brightness (green up to ±0.04);
        // with Warmth 1 the target ends up 0.0225 redder.
        Color styleTarget = Color.Lerp(activeMapillaryStyle.BuildingColor,
            new Color(
                Mathf.Clamp01(activeMapillaryStyle.BuildingColor.r + (activeMapillaryStyle.Warmth - 0.5f) * 0.1f),
                Mathf.Clamp01(activeMapillaryStyle.BuildingColor.g + (activeMapillaryStyle.Brightness - 0.5f) * 0.08f),
                Mathf.Clamp01(activeMapillaryStyle.BuildingColor.b - (activeMapillaryStyle.Warmth - 0.5f) * 0.06f),
                1f),
            0.45f);

        return Color.Lerp(baseColor, styleTarget, blendWeight);
    }

    /// <summary>
    /// Works like the wall version but with base weights of 0.18 or 0.48, boosted ×1.15 only for
    /// house-type kinds and scaled by 0.6 to 1 from CoverageBalance. Example: an untagged house
    /// with full coverage moves 0.552 of the way.
    /// </summary>
    private Color ApplyMapillaryRoofStyle(Color baseColor, string buildingKind, bool hasExplicitColor)
    {
        if (!activeMapillaryStyle.Valid) return baseColor;

        float blend = hasExplicitColor ? 0.18f : 0.48f;
        if (buildingKind == "house" || buildingKind == "detached" || buildingKind == "semidetached_house" || buildingKind == "terrace")
            blend *= 1.15f;

        float blendWeight = Mathf.Clamp01(blend * Mathf.Lerp(0.6f, 1f, activeMapillaryStyle.CoverageBalance));
        // The roof target sits 55% toward a copy with a stronger warmth shift (red up to ±0.09,
        // blue up to ±0.07), while higher Brightness lowers green instead of raising it.
        Color styleTarget = Color.Lerp(activeMapillaryStyle.RoofColor,
            new Color(
                Mathf.Clamp01(activeMapillaryStyle.RoofColor.r + (activeMapillaryStyle.Warmth - 0.5f) * 0.18f),
                Mathf.Clamp01(activeMapillaryStyle.RoofColor.g - (activeMapillaryStyle.Brightness - 0.5f) * 0.06f),
                Mathf.Clamp01(activeMapillaryStyle.RoofColor.b - (activeMapillaryStyle.Warmth - 0.5f) * 0.14f),
                1f),
            0.55f);

        return Color.Lerp(baseColor, styleTarget, blendWeight);
    }

    /// <summary>
    /// Derives a repeatable pseudo-random value for a building from its Id. The low 31 bits and
    /// bits 32 to 62 are passed to Hash together with the seed, so different seeds give independent
    /// values for the same building.
    /// </summary>
    private float BuildingVariant(OSMWay building, int seed)
    {
        int low = (int)(building.Id & 0x7fffffff);
        int high = (int)((building.Id >> 32) & 0x7fffffff);
        return Hash(low, high, seed);
    }

    /// <summary>
    /// Returns the building tag unless it is empty or exactly "yes", then the building:part tag
    /// under the same rule. Otherwise it returns "house" when there is no part tag and "commercial"
    /// when the part tag is "yes". The comparison is case-sensitive, so "Yes" is returned as it
    /// stands.
    /// </summary>
    private string GetBuildingKind(OSMWay building)
    {
        if (!string.IsNullOrEmpty(building.Building) && building.Building != "yes") return building.Building;
        if (!string.IsNullOrEmpty(building.BuildingPart) && building.BuildingPart != "yes") return building.BuildingPart;
        return string.IsNullOrEmpty(building.BuildingPart) ? "house" : "commercial";
    }

    /// <summary>
    /// Runs a low wall along each footprint edge at least 1.5 long, with its bottom at the given
    /// height and its centre on the edge line. Footprints with fewer than three distinct points get
    /// nothing. The parapet height depends on the kind, and its colour is the roof colour moved 30%
    /// toward dark grey.
    /// </summary>
    private void CreateParapet(OSMWay building, List<Vector3> footprint, float height, Color roofColor, Transform parent)
    {
        int n = footprint.Count;
        if (n > 1 && Vector3.Distance(footprint[0], footprint[n - 1]) < 0.1f) n--;
        if (n < 3) return;

        string kind = GetBuildingKind(building);
        float parapetHeight;
        switch (kind)
        {
            case "industrial":
            case "warehouse":
                parapetHeight = 0.3f;
                break;
            case "commercial":
            case "office":
            case "apartments":
                parapetHeight = 0.4f;
                break;
            default:
                parapetHeight = 0.25f;
                break;
        }

        float parapetThickness = 0.18f;
        Color parapetColor = Color.Lerp(roofColor, new Color(0.35f, 0.33f, 0.3f), 0.3f);

        for (int i = 0; i < n; i++)
        {
            Vector3 p0 = footprint[i];
            Vector3 p1 = footprint[(i + 1) % n];
            Vector3 edgeDir = p1 - p0;
            float edgeLen = edgeDir.magnitude;
            if (edgeLen < 1.5f) continue;

            GameObject parapet = CreateLightPrimitive(PrimitiveType.Cube, $"Parapet_{building.Id}_{i}", parent);
            parapet.name = $"Parapet_{building.Id}_{i}";
            parapet.transform.position = (p0 + p1) * 0.5f + Vector3.up * (height + parapetHeight * 0.5f);
            parapet.transform.rotation = Quaternion.LookRotation(edgeDir.normalized, Vector3.up);
            // The length is extended by one thickness so segments overlap at the corners. Example:
            // a 10 m office edge gives a 0.18 × 0.4 × 10.18 box centred at height + 0.2.
            parapet.transform.localScale = new Vector3(parapetThickness, parapetHeight, edgeLen + parapetThickness);
            parapet.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, parapetColor);
        }
    }
}
