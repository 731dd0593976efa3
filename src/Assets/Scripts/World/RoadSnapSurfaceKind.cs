/*
 * Tags a road snap surface as ground, elevated or tunnel.
 */
using UnityEngine;

public enum RoadSnapSurfaceKind { Ground, Elevated, Tunnel }
