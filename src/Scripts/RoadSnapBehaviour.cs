using UnityEngine;

//
//  RoadSnapBehaviour
//  -----------------
//  Attached to OSM road or path GameObjects that produce
//  a walkable or drivable surface, marking them as road surfaces
//  the player's feet can snap to.
//
//  This component is inert at runtime — it is just a tag + data bag.
//
public sealed class RoadSnapBehaviour : MonoBehaviour {
    // Classification of the road surface
    public RoadSnapSurfaceKind SurfaceKind;
}
