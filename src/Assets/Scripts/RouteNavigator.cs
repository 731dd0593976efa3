/*
 * Keeps an ordered list of world-space waypoints with an index to the next one. The index advances
 * when the car comes within arrivalRadius on the ground plane. The remaining route is shown as
 * sphere markers plus a line from the car through each remaining point. When AutopilotEnabled is
 * set, each frame turns the next waypoint into throttle, brake and steering values for
 * CarController. Finishing the route turns autopilot off, and both finishing and clearing reset
 * those inputs. Every route change rebuilds all markers, while the line is refreshed every frame
 * so its first point follows the car.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Attach to the player car (after CarController).
/// Call SetRoute() with GPS waypoints to draw a GPS line on the map and
/// optionally drive the car toward the next waypoint automatically.
/// </summary>
[RequireComponent(typeof(CarController))]
public class RouteNavigator : MonoBehaviour
{
    [Header("Route")]
    [Tooltip("How close to a waypoint to count it as reached (metres).")]
    public float arrivalRadius = 5f;
    [Tooltip("Target speed when following a route (km/h).")]
    public float targetSpeedKmh = 40f;
    [Tooltip("Steering proportional gain.")]
    public float steerGain = 1.5f;

    [Header("Visuals")]
    public Color routeColor = new Color(0.1f, 0.8f, 1f, 0.9f);
    public Color waypointColor = new Color(1f, 0.6f, 0f, 0.9f);
    public float lineWidth = 0.35f;

    [Header("Autopilot")]
    [Tooltip("If true the car is driven automatically toward the next waypoint.")]
    public bool AutopilotEnabled = false;

    // ── runtime state ──────────────────────────────────────────────────────
    private readonly List<Vector3>    _waypoints  = new List<Vector3>();
    private readonly List<GameObject> _markers    = new List<GameObject>();
    private int             _nextIdx;
    private CarController   _car;
    private LineRenderer    _line;
    /// <summary>
    /// Reused position array for the LineRenderer, sized for 511 waypoints plus the car;
    /// UpdateLineRenderer swaps in a larger one when a longer route needs it.
    /// </summary>
    private Vector3[]       _linePosBuffer = new Vector3[512];

    // ── public API ─────────────────────────────────────────────────────────

    /// <summary>Replace the current route with a new list of world-space positions.</summary>
    public void SetRoute(List<Vector3> waypoints)
    {
        _waypoints.Clear();
        // The points are copied, so later changes to the caller's list don't affect the route.
        // Awake must already have run, since RebuildVisuals uses the line renderer it creates.
        _waypoints.AddRange(waypoints);
        _nextIdx = 0;
        RebuildVisuals();
        Debug.Log($"[RouteNavigator] Route set: {waypoints.Count} waypoints");
    }

    /// <summary>Append more waypoints onto the existing route.</summary>
    public void AppendWaypoints(List<Vector3> extra)
    {
        // The next-waypoint index is kept, so progress along the existing route is not lost.
        _waypoints.AddRange(extra);
        RebuildVisuals();
    }

    /// <summary>Clear the route and remove all markers.</summary>
    public void ClearRoute()
    {
        _waypoints.Clear();
        _nextIdx = 0;
        RebuildVisuals();
        if (_car != null) _car.ClearAutopilotInputs();
        Debug.Log("[RouteNavigator] Route cleared");
    }

    /// <summary>
    /// False both for an empty route and once every waypoint has been reached.
    /// </summary>
    public bool IsActive       => _waypoints.Count > 0 && _nextIdx < _waypoints.Count;
    public int  RemainingCount => Mathf.Max(0, _waypoints.Count - _nextIdx);

    // ── Unity lifecycle ────────────────────────────────────────────────────

    void Awake()
    {
        _car = GetComponent<CarController>();
        BuildLineRenderer();
    }

    void Update()
    {
        if (!IsActive) return;

        // Check waypoint arrival (XZ plane only — ignore Y)
        Vector3 pos = transform.position;
        Vector3 wp  = _waypoints[_nextIdx];
        // At most one waypoint is passed per frame; if the car is also inside the following one,
        // it is taken on the next frame.
        if (Vector3.Distance(new Vector3(pos.x, 0, pos.z), new Vector3(wp.x, 0, wp.z)) < arrivalRadius)
        {
            _nextIdx++;
            RebuildVisuals();

            if (!IsActive)
            {
                Debug.Log("[RouteNavigator] Route complete!");
                AutopilotEnabled = false;
                if (_car != null) _car.ClearAutopilotInputs();
                return;
            }
            // Re-read so steering this frame aims at the new target instead of the one just
            // reached.
            wp = _waypoints[_nextIdx];
        }

        if (AutopilotEnabled)
            DriveToward(wp);

        // Runs every frame, not only on route changes, because the line's first point is the car's
        // current position.
        UpdateLineRenderer();
    }

    // ── autopilot ──────────────────────────────────────────────────────────

    private void DriveToward(Vector3 target)
    {
        // Steering: project target direction into car's local space
        Vector3 diff    = target - transform.position;
        Vector3 flatDiff = new Vector3(diff.x, 0f, diff.z);
        // Within 0.1 m horizontally no new inputs are sent, so the previously set ones stay in
        // effect.
        if (flatDiff.magnitude < 0.1f) return;

        Vector3 localDir = transform.InverseTransformDirection(flatDiff.normalized);
        // localDir.x is the sideways part of the unit direction: a target 30° to the right gives
        // 0.5, times the default gain 1.5 is 0.75 steer, and anything past about 42° saturates at
        // 1.
        float steer = Mathf.Clamp(localDir.x * steerGain, -1f, 1f);

        // Limit speed for sharp turns: slow down if angle to next waypoint is large
        float angleScale = 1f;
        if (_nextIdx + 1 < _waypoints.Count)
        {
            Vector3 toNext  = (target - transform.position).normalized;
            Vector3 afterNext = (_waypoints[_nextIdx + 1] - target).normalized;
            // Maps the turn at the next waypoint to 0..1: straight on (dot 1) keeps full speed, a
            // right angle (dot 0) halves it, and a reversal (dot −1) gives 0.
            angleScale = Mathf.Clamp01((Vector3.Dot(toNext, afterNext) + 1f) / 2f);
        }

        float speed   = _car.GetSpeedKmh();
        float desiredSpeed = targetSpeedKmh * angleScale;

        // With the default 40 km/h and a right-angle turn the target is 20. At 10 km/h accel is
        // 10/15 ≈ 0.67, at 30 km/h brake is 10/20 = 0.5, and between 20 and 25 km/h neither is
        // applied.
        float accel = speed < desiredSpeed ? Mathf.Clamp01((desiredSpeed - speed) / 15f) : 0f;
        float brake = speed > desiredSpeed + 5f ? Mathf.Clamp01((speed - desiredSpeed) / 20f) : 0f;

        _car.SetAutopilotInputs(accel, brake, steer);
    }

    // ── visuals ────────────────────────────────────────────────────────────

    private void BuildLineRenderer()
    {
        GameObject lineObj = new GameObject("RouteLineRenderer");
        // The line lives on a separate object under the car's parent, or under the car when it has
        // none; its points are in world space either way.
        lineObj.transform.SetParent(transform.parent ?? transform);

        _line = lineObj.AddComponent<LineRenderer>();
        _line.useWorldSpace    = true;
        _line.widthMultiplier  = lineWidth;
        _line.positionCount    = 0;
        _line.loop             = false;
        _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _line.receiveShadows   = false;

        // Each line and marker gets its own material instance, which ClearVisuals and OnDestroy
        // destroy along with the objects.
        Material mat = new Material(Shader.Find("Sprites/Default"));
        mat.color    = routeColor;
        _line.material = mat;
    }

    private void RebuildVisuals()
    {
        ClearVisuals();
        if (!IsActive) { _line.positionCount = 0; return; }

        // Markers are made only for waypoints still ahead; the next one is coloured waypointColor
        // and the rest routeColor.
        for (int i = _nextIdx; i < _waypoints.Count; i++)
        {
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            marker.name       = $"WP_{i}";
            marker.transform.position = _waypoints[i] + Vector3.up * 0.5f;
            marker.transform.localScale = Vector3.one * 1.2f;

            MeshRenderer mr   = marker.GetComponent<MeshRenderer>();
            mr.material       = new Material(Shader.Find("Sprites/Default"));
            mr.material.color = i == _nextIdx ? waypointColor : routeColor;

            // The sphere's collider is removed so markers don't physically block the car.
            Object.Destroy(marker.GetComponent<SphereCollider>());
            _markers.Add(marker);
        }

        UpdateLineRenderer();
    }

    private void UpdateLineRenderer()
    {
        if (!IsActive) { _line.positionCount = 0; return; }

        int count = _waypoints.Count - _nextIdx;
        int total = count + 1; // +1 for car position
        if (total > _linePosBuffer.Length)
            _linePosBuffer = new Vector3[total * 2];

        _linePosBuffer[0] = transform.position + new Vector3(0, 0.3f, 0);
        for (int j = 0; j < count; j++)
            _linePosBuffer[j + 1] = _waypoints[_nextIdx + j] + new Vector3(0, 0.3f, 0);

        _line.positionCount = total;
        _line.SetPositions(_linePosBuffer);
    }

    private void ClearVisuals()
    {
        foreach (GameObject m in _markers)
            if (m) { Destroy(m.GetComponent<MeshRenderer>().sharedMaterial); Destroy(m); }
        _markers.Clear();
    }

    void OnDestroy()
    {
        ClearVisuals();
        if (_line) { Destroy(_line.sharedMaterial); Destroy(_line.gameObject); }
    }
}
