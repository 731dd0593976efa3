/*
 * Derives a building's look from its OSM-style tags. A brand, or the name for shops and the listed
 * amenities, becomes sign text; its colours come from a brand preset, else a category colour, else
 * a hue hashed from the brand. Wall and roof colours come from explicit colour tags when they
 * parse; otherwise they are derived from the sign colour or the default wall. All of it is
 * computed by the static Resolve from fixed lookup tables, with no state kept between calls.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns a building's brand/shop/amenity/colour tags into facade colours and an optional store sign.
/// </summary>
public static class BuildingTagResolver
{
    /// <summary>Colours and sign resolved for one building.</summary>
    public struct Result
    {
        public bool HasSignage;
        public Color WallColor;
        public Color RoofColor;
        /// <summary>
        /// 1 when the building has a brand or counts as commercial, else 0.
        /// </summary>
        public int FacadePriority;
        public string BrandName;
        public Color SignFgColor;
        public Color SignBgColor;
    }

    private static readonly Color DefaultWall = new Color(0.80f, 0.78f, 0.74f);
    private static readonly Color StorefrontRoof = new Color(0.42f, 0.42f, 0.44f);

    // Preset sign colours (background, foreground) for a few common brands.
    private static readonly Dictionary<string, (Color bg, Color fg)> BrandColors = new Dictionary<string, (Color, Color)>
    {
        { "mcdonald's", (new Color(0.86f, 0.10f, 0.10f), new Color(1f, 0.78f, 0.05f)) },
        { "burger king", (new Color(0.95f, 0.55f, 0.10f), new Color(0.55f, 0.15f, 0.10f)) },
        { "kfc", (new Color(0.75f, 0.05f, 0.15f), Color.white) },
        { "subway", (new Color(0.00f, 0.50f, 0.25f), new Color(1f, 0.80f, 0.05f)) },
        { "starbucks", (new Color(0.00f, 0.38f, 0.24f), Color.white) },
        { "shell", (new Color(1f, 0.82f, 0.00f), new Color(0.86f, 0.10f, 0.10f)) },
        { "7-eleven", (Color.white, new Color(0.00f, 0.50f, 0.30f)) },
        { "tesco", (Color.white, new Color(0.00f, 0.33f, 0.62f)) },
        { "lidl", (new Color(0.00f, 0.30f, 0.60f), new Color(1f, 0.85f, 0.00f)) },
        { "aldi", (new Color(0.00f, 0.20f, 0.50f), Color.white) },
        { "walmart", (new Color(0.00f, 0.44f, 0.80f), new Color(1f, 0.76f, 0.13f)) }
    };

    // Sign background by shop/amenity category when the brand has no preset.
    private static readonly Dictionary<string, Color> CategoryColors = new Dictionary<string, Color>
    {
        { "restaurant", new Color(0.62f, 0.12f, 0.10f) },
        { "fast_food", new Color(0.85f, 0.20f, 0.10f) },
        { "cafe", new Color(0.36f, 0.22f, 0.14f) },
        { "bar", new Color(0.20f, 0.12f, 0.30f) },
        { "pub", new Color(0.16f, 0.28f, 0.16f) },
        { "bank", new Color(0.08f, 0.20f, 0.45f) },
        { "pharmacy", new Color(0.10f, 0.55f, 0.25f) },
        { "fuel", new Color(0.95f, 0.75f, 0.05f) },
        { "supermarket", new Color(0.10f, 0.40f, 0.70f) },
        { "convenience", new Color(0.90f, 0.45f, 0.10f) },
        { "bakery", new Color(0.75f, 0.55f, 0.30f) },
        { "clothes", new Color(0.12f, 0.12f, 0.12f) }
    };

    // Common OSM colour words beyond what ColorUtility knows.
    private static readonly Dictionary<string, Color> NamedColors = new Dictionary<string, Color>
    {
        { "white", new Color(0.95f, 0.95f, 0.93f) },
        { "black", new Color(0.12f, 0.12f, 0.12f) },
        { "grey", new Color(0.55f, 0.55f, 0.55f) },
        { "gray", new Color(0.55f, 0.55f, 0.55f) },
        { "lightgrey", new Color(0.75f, 0.75f, 0.75f) },
        { "lightgray", new Color(0.75f, 0.75f, 0.75f) },
        { "darkgrey", new Color(0.33f, 0.33f, 0.33f) },
        { "darkgray", new Color(0.33f, 0.33f, 0.33f) },
        { "silver", new Color(0.75f, 0.75f, 0.78f) },
        { "red", new Color(0.70f, 0.22f, 0.18f) },
        { "brown", new Color(0.45f, 0.30f, 0.20f) },
        { "beige", new Color(0.87f, 0.81f, 0.68f) },
        { "cream", new Color(0.96f, 0.92f, 0.80f) },
        { "tan", new Color(0.82f, 0.71f, 0.55f) },
        { "yellow", new Color(0.92f, 0.82f, 0.40f) },
        { "orange", new Color(0.90f, 0.55f, 0.25f) },
        { "pink", new Color(0.92f, 0.70f, 0.72f) },
        { "green", new Color(0.35f, 0.55f, 0.35f) },
        { "blue", new Color(0.30f, 0.45f, 0.70f) }
    };

    /// <summary>
    /// Amenities that count as commercial. Any non-empty shop tag counts by itself, but an amenity
    /// outside this set, such as school, does not.
    /// </summary>
    private static readonly HashSet<string> SignedAmenities = new HashSet<string>
    {
        "restaurant", "fast_food", "cafe", "bar", "pub", "bank", "pharmacy", "fuel",
        "cinema", "theatre", "post_office", "ice_cream", "car_rental", "bureau_de_change"
    };

    /// <summary>Resolves wall/roof colours, sign and facade priority from the building's tags.</summary>
    public static Result Resolve(OSMWay building)
    {
        string brand = building.Brand;
        bool commercial = !string.IsNullOrEmpty(building.Shop) ||
                          (!string.IsNullOrEmpty(building.Amenity) && SignedAmenities.Contains(building.Amenity));
        // The name stands in as the brand only for commercial buildings, so a named shop gets a
        // sign and a named house does not. Example: shop=bakery with name 'Corner Bread' gives
        // HasSignage true and BrandName 'Corner Bread'.
        if (string.IsNullOrEmpty(brand) && commercial)
            brand = building.Name;

        var result = new Result
        {
            HasSignage = !string.IsNullOrEmpty(brand),
            BrandName = string.IsNullOrEmpty(brand) ? null : brand.Trim(),
            FacadePriority = (!string.IsNullOrEmpty(brand) || commercial) ? 1 : 0
        };

        if (result.HasSignage)
        {
            // The shop value is the category when it is not null, otherwise the amenity; a brand
            // found in BrandColors ignores the category.
            ResolveSignColors(result.BrandName, building.Shop ?? building.Amenity, out result.SignBgColor, out result.SignFgColor);
        }

        // The default wall of a signed building is tinted 15% toward the sign background; without
        // a sign the default wall is used as is.
        Color storefront = result.HasSignage ? Color.Lerp(DefaultWall, result.SignBgColor, 0.15f) : DefaultWall;
        result.WallColor = TryParseColour(building.BuildingColour, out Color wall) ? wall : storefront;
        // Signed buildings fall back to a fixed grey roof. Others get the wall colour, parsed or
        // default, darkened to 60%: DefaultWall gives (0.48, 0.468, 0.444).
        Color roofFallback = result.HasSignage
            ? StorefrontRoof
            : new Color(result.WallColor.r * 0.6f, result.WallColor.g * 0.6f, result.WallColor.b * 0.6f);
        result.RoofColor = TryParseColour(building.RoofColour, out Color roof) ? roof : roofFallback;
        return result;
    }

    private static void ResolveSignColors(string brand, string category, out Color bg, out Color fg)
    {
        // Brands are looked up in lowercase, so 'KFC' and 'kfc' both match; BrandName is already
        // trimmed.
        if (BrandColors.TryGetValue(brand.ToLowerInvariant(), out var preset))
        {
            bg = preset.bg;
            fg = preset.fg;
            return;
        }

        // The category lookup is exact and case-sensitive; an unknown or null category falls
        // through to the hashed hue.
        if (category == null || !CategoryColors.TryGetValue(category, out bg))
        {
            // Stable per-brand hue so the same chain looks the same everywhere.
            float hue = (FNV1a.ComputeStringHash(brand.ToLowerInvariant()) % 360u) / 360f;
            bg = Color.HSVToRGB(hue, 0.65f, 0.7f);
        }
        // Perceived brightness with Rec. 601 weights chooses the text contrast. Fuel (0.95, 0.75,
        // 0.05) gives 0.73, so the text is dark; bank (0.08, 0.20, 0.45) gives 0.19, so the text
        // is white.
        float luma = 0.299f * bg.r + 0.587f * bg.g + 0.114f * bg.b;
        fg = luma > 0.6f ? new Color(0.08f, 0.08f, 0.08f) : Color.white;
    }

    /// <summary>Parses an OSM colour value: #hex or a colour name.</summary>
    private static bool TryParseColour(string value, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        // Case, spaces and underscores are dropped, so 'Light Grey' and 'light_grey' both become
        // 'lightgrey'.
        string v = value.Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "");
        // The local table is checked first, so its muted tones win over ColorUtility's pure ones
        // for the same word.
        if (NamedColors.TryGetValue(v, out color))
            return true;
        // Accepts hex with a leading '#' and the colour names Unity knows.
        if (ColorUtility.TryParseHtmlString(v, out color))
            return true;
        // A bare six-digit value such as 'ff8800' is retried with '#'; bare values of other
        // lengths are not.
        return v.Length == 6 && ColorUtility.TryParseHtmlString("#" + v, out color);
    }
}
