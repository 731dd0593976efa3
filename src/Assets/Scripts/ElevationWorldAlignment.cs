using UnityEngine;

/// <summary>
/// Keeps Terrain (WorldBuilder copy) and point-cloud geo entities on the same Y grid.
/// Tune only these constants between releases (point cloud + optional terrain relief).
/// </summary>
public static class ElevationWorldAlignment
{
    /// <summary>
    /// Vertical world scale: terrain Y = (SRTM metres − min elev) × this.
    /// </summary>
    public const float ELEV_VISUAL_SCALE = 1f;

    /// <summary>
    /// Optional extra on the vertical delta after scaling (mountain exaggeration), still aligned on both clients.
    /// </summary>
    public const float ELEV_LOCAL_RELIEF_EXAGGERATION = 1f;

    /// <summary>
    /// Bound on absolute Y; both factors apply before the clamp, so exaggeration can saturate it.
    /// </summary>
    public const float ELEV_Y_CLAMP = 1200f;

    public static float ApplyElevationDeltaToY(float rawDeltaMetersScaled)
    {
        // Example: a 1500 m delta at scale 1 returns 1200; -1500 returns -1200.
        return Mathf.Clamp(rawDeltaMetersScaled * ELEV_VISUAL_SCALE * ELEV_LOCAL_RELIEF_EXAGGERATION, -ELEV_Y_CLAMP, ELEV_Y_CLAMP);
    }
}
