/*
 * Holds parsed map data in memory: nodes keyed by id for lookup, ways sorted into road, building
 * and other lists, and standalone tree points. Ways refer to nodes only by id, so building a way's
 * geometry means looking each id up in Nodes, and an id missing from the dictionary has no
 * coordinates. Tag values stay raw strings, and callers parse them themselves, as
 * RoadMarkingRenderer does for Lanes.
 */
using System.Collections.Generic;

public class OSMMapData {
    public Dictionary<long, OSMNode> Nodes = new Dictionary<long, OSMNode>();
    public List<OSMWay> Roads = new List<OSMWay>();
    public List<OSMWay> Buildings = new List<OSMWay>();
    public List<OSMWay> OtherWays = new List<OSMWay>();

    // Standalone nodes (e.g. individual trees) not attached to any way.
    public List<TreeNodeData> TreeNodes = new List<TreeNodeData>();
}

public class TreeNodeData {
    public long Id;
    public double Latitude;
    public double Longitude;
}

public class OSMNode {
    public long Id;
    public double Latitude;
    public double Longitude;
}

public class OSMWay {
    public long Id;
    /// <summary>
    /// Kept in way order, because RoadMarkingRenderer matches each index here with the same index
    /// in its centreline list.
    /// </summary>
    public List<long> NodeIds = new List<long>();

    public string Highway;
    public string Building;
    public string BuildingPart;
    public string Landuse;
    public string Natural;
    public string Leisure;
    public string Name;

    // Extended building tags
    public string Amenity;
    public string Shop;
    public string Height;
    public string MinHeight;
    public string BuildingLevels;
    public string BuildingMaterial;
    public string BuildingColour;

    // Roof tags
    public string RoofHeight;
    public string RoofLevels;
    public string RoofMaterial;
    public string RoofShape;
    public string RoofColour;
    public string RoofOrientation;
    public string RoofDirection;

    public string Bridge;
    public string Tunnel;
    public string Layer;
    public bool IsRelation;

    // Road line tags
    public string Brand;
    public string Lanes;
    /// <summary>
    /// The renderer treats only the exact string "yes" as one-way, which gives a solid white centre
    /// line.
    /// </summary>
    public string Oneway;
    public string Maxspeed;
}
