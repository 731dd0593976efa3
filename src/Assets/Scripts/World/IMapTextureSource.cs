/*
 * Async texture lookup keyed by osmId: a facade per face index, with that face's latitude,
 * longitude and bearing, and a roof per south-west to north-east lat/lon box.
 */
using System.Threading.Tasks;
using UnityEngine;

public interface IMapTextureSource
{
    Task<Texture2D> GetFacadeAsync(long osmId, int faceIndex,
                                    double faceLat, double faceLon, float faceBearing);
    Task<Texture2D> GetRoofAsync(long osmId,
                                  double southLat, double westLon,
                                  double northLat, double eastLon);
}
