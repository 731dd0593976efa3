using UnityEngine;

/// <summary>
/// Satellite texture and geographic bounds of one terrain tile, kept on the tile object.
/// </summary>
public class TileTerrainData : MonoBehaviour
{
    /// <summary>Satellite image draped on the tile.</summary>
    public Texture2D satelliteTexture;
    /// <summary>Tile bounds in degrees.</summary>
    public double southLat, westLon, northLat, eastLon;
}
