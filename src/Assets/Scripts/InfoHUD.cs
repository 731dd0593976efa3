using UnityEngine;

/// <summary>
/// Debug counters of runtime resources.
/// </summary>
public static class InfoHUD
{
    /// <summary>Number of satellite textures produced this session.</summary>
    public static int SatelliteTextureCount { get; private set; }

    /// <summary>Counts a satellite texture produced by SatelliteTileLoader.</summary>
    public static void TrackSatelliteTexture(Texture2D texture)
    {
        if (texture != null)
            SatelliteTextureCount++;
    }
}
