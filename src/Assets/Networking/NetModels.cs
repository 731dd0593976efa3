/*
 * Serializable data structs for network messages: a position with Y rotation, speed and steer; a
 * lobby code; a named location whose coordinates are flagged by HasCoordinates; and tile requests
 * and JSON tile replies that both carry a CacheKey.
 */
using System;

[Serializable]
public struct NetPositionData
{
    public float x;
    public float y;
    public float z;
    public float rotY;
    public float speed;
    public float steer;
}

[Serializable]
public struct NetLobbyStateData
{
    public string LobbyCode;
}

[Serializable]
public struct NetLocationData
{
    public string Location;
    public double Latitude;
    public double Longitude;
    public bool HasCoordinates;
}

[Serializable]
public struct NetTileRequestData
{
    public string CacheKey;
    public double Latitude;
    public double Longitude;
    public double Radius;
}

[Serializable]
public struct NetTileData
{
    public string CacheKey;
    public string Json;
}
