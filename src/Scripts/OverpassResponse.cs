/*
 * Serializable shapes that mirror a JSON response listing map elements: nodes carry lat and lon,
 * ways list node ids in nodes, and relations list members by type, role and ref. One element class
 * covers every kind, so fields that don't apply to an element keep their defaults. Tag fields use
 * underscores where the source keys use colons.
 */
using System;

[Serializable]
public class OverpassResponse {
    public OverpassElement[] elements;
}

[Serializable]
public class OverpassElement {
    public string type;
    public long id;
    public double lat;
    public double lon;
    public long[] nodes;
    public OverpassTags tags;
    public OverpassMember[] members;
}

[Serializable]
public class OverpassMember {
    public string type;
    public string role;
    /// <summary>
    /// The @ prefix lets the C# keyword ref serve as the field name, so it matches the JSON key.
    /// </summary>
    public long @ref;
}

[Serializable]
public class OverpassTags {
    public string highway;
    public string building;
    public string building_part;
    public string landuse;
    public string natural_tag;
    public string leisure;
    public string name;
    public string bridge;
    public string tunnel;
    public string layer_tag;

    // Building-specific tags
    public string building_levels;
    public string building_material;
    public string building_colour;
    public string height;
    public string min_height;

    // Roof tags (OSM roof 3D extension)
    public string roof_height;
    public string roof_levels;
    public string roof_material;
    public string roof_colour;
    public string roof_shape;
    public string roof_orientation;
    public string roof_direction;

    public string amenity;
    public string shop;
    public string brand;
    public string lanes;
    public string oneway;
    public string maxspeed;
}
