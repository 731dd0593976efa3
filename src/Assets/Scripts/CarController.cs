using System;
using UnityEngine;

/// <summary>
/// Arcade-style car controller. Uses forces on a Rigidbody for
/// physically roughened movement but kept simple for gameplay feel.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class CarController : MonoBehaviour
{
    [Header("Car Stats")]
    [SerializeField] private float maxSpeed     = 60f;   // m/s
    [SerializeField] private float acceleration  = 25f;
    [SerializeField] private float brakeForce    = 35f;
    [SerializeField] private float turnSpeed     = 150f;
    [SerializeField] private float driftFactor   = 0.95f;
    [SerializeField] private float friction      = 2f;

    [Header("Road Assist")]
    [SerializeField] private float roadPullStrength  = 3.0f;
    [SerializeField] private float offRoadDrag       = 5.0f;
    [SerializeField] private float offRoadThreshold  = 12f;
    [SerializeField] private float roadPullMinSpeed  = 4f;

    [Header("Ground Following")]
    [SerializeField] private float carGroundHeight = 0.25f;
    [SerializeField] private float groundSpring = 18f;
    [SerializeField] private float groundDamp = 0.65f;
    [SerializeField] private float maxGroundSnapUp = 0.35f;
    [SerializeField] private float maxDriveableSlope = 0.6f;
    [SerializeField] private float elevatedSurfaceSnapTolerance = 1.5f;
    [SerializeField] private float groundMissGraceSeconds = 0.2f;
    [SerializeField] private float maxNearestRoadHeightDelta = 6f;
    [SerializeField] private float groundProbeForward = 1.4f;
    [SerializeField] private float groundProbeSide    = 0.85f;
    [SerializeField] private float groundProbeMaxStepUp = 1.25f;
    [SerializeField] private float maxGroundRoadHoverAboveTerrain = 0.65f;

    /// <summary>Call after teleporting (missions, respawn) so ray probes see correct geometry.</summary>
    public void SnapToGroundImmediate()
    {
        // Fetched here in case this runs before Awake has cached it.
        if (rb == null)
            rb = GetComponent<Rigidbody>();
        // On a miss, position and spring state are left untouched.
        if (!TrySampleGroundY(out float chassisY, rb.position))
        {
            Debug.LogWarning("[CarController] SnapToGroundImmediate: no mesh hit below car — check terrain colliders / layer.");
            return;
        }
        Vector3 p = rb.position;
        p.y = chassisY;
        rb.position = p;
        // Only vertical velocity is cleared; horizontal motion survives the snap.
        rb.linearVelocity = new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z);
        // Resetting the spring state stops the smoothed target from easing in from the
        // pre-teleport height.
        _groundTargetY = chassisY;
        _smoothedHeightTarget = chassisY;
        _verticalVel = 0f;
        _lastStableGroundY = chassisY;
        _lastGroundHitTime = Time.time;
    }

    // Colliders not in this layer mask are invisible to ground raycasts.
    private int _driveableRayMask = ~0;

    // ── State ──
    private Rigidbody rb;
    private float throttleInput;
    private float steerInput;
    private float currentSpeed;
    private MapRenderer mapRenderer;
    private bool isOffRoad;
    private readonly RaycastHit[] _groundRayHits = new RaycastHit[48];
    private float _verticalVel;
    private float _groundTargetY;
    private bool _groundTargetSet;
    private float _lastGroundHitTime;
    private float _lastStableGroundY;
    private int _mapGroundRayMask;
    private float _smoothedHeightTarget;

    private enum DrivingSurfaceKind
    {
        None,
        Terrain,
        GroundRoad,
        ElevatedRoad,
    }

    private DrivingSurfaceKind _lastSurfaceKind;

    /// <summary>When scoring among valid hits (do not pick mesh inside tube / underside far above),
    /// prefer a road surface if it is within this far of the best valid hit by vertical distance.
    /// Keeps hills working while avoiding terrain that dips through a segment volume.</summary>
    private const float RoadSurfacePreferTolerance = 0.2f;

    // Cached wheel transforms.
    private Transform wheelFL, wheelFR, wheelRL, wheelRR;
    /// <summary>
    /// Captured once so animation is composed onto the modelled orientation instead of
    /// accumulating.
    /// </summary>
    private Quaternion baseRotFL, baseRotFR, baseRotRL, baseRotRR;
    private float wheelSpinAngle;      // accumulated roll angle from speed
    private float visualSteerAngle;    // smoothed steer angle

    private const float WHEEL_RADIUS = 0.28f;
    private const float MAX_VISUAL_STEER = 30f;   // max wheel steer degrees
    private const float STEER_ANIM_SPEED = 8f;     // how fast wheels turn toward input
    private bool isPrefabVehicle;

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        // Vertical motion comes only from UpdateGroundFollowing's spring, so gravity is off. X/Z
        // rotation is frozen to keep the car upright.
        rb.useGravity = false;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        rb.linearDamping = 1f;
        rb.angularDamping = 5f;
        rb.mass = 1000f;
    }

    void Start()
    {
        mapRenderer = FindAnyObjectByType<MapRenderer>();
        FindWheelTransforms();
        // Seeds targets with the spawn height so the first physics step doesn't pull toward zero.
        _groundTargetY = transform.position.y;
        _smoothedHeightTarget = _groundTargetY;
        _lastStableGroundY = _groundTargetY;
        _lastGroundHitTime = Time.time;

        _driveableRayMask = BuildDriveableRayMask();
        // Terrain-only mask, used to limit how far a ground road may hover above terrain.
        int groundLayer = LayerMask.NameToLayer("MapGround");
        // Falls back to layer 9, the same as BuildDriveableRayMask.
        _mapGroundRayMask = 1 << (groundLayer >= 0 ? groundLayer : 9);
    }

    // ── Ground follow ──
    // Five downward probes (centre, front, back, left, right) look for the
    // driveable surface closest to the car's current height; the chassis
    // targets `carGroundHeight` above it. A damped spring chases that target
    // so the chassis rides on top of the mesh.
    private bool TrySampleGroundY(out float chassisY, Vector3 xzPosition)
    {
        chassisY = xzPosition.y + carGroundHeight;
        float bestVerticalDelta = float.MaxValue;
        float bestGroundY = float.NaN;
        DrivingSurfaceKind bestKind = DrivingSurfaceKind.None;
        bool found = false;

        Vector3 fwd = transform.forward * groundProbeForward;
        Vector3 side = transform.right * groundProbeSide;

        // Every probe compares against the car's own height, not the height at the probe. Probe
        // offsets follow the current transform orientation.
        ProbeGroundAt(xzPosition, xzPosition.y, ref found, ref bestVerticalDelta, ref bestGroundY, ref bestKind);
        ProbeGroundAt(xzPosition + fwd, xzPosition.y, ref found, ref bestVerticalDelta, ref bestGroundY, ref bestKind);
        ProbeGroundAt(xzPosition - fwd, xzPosition.y, ref found, ref bestVerticalDelta, ref bestGroundY, ref bestKind);
        ProbeGroundAt(xzPosition + side, xzPosition.y, ref found, ref bestVerticalDelta, ref bestGroundY, ref bestKind);
        ProbeGroundAt(xzPosition - side, xzPosition.y, ref found, ref bestVerticalDelta, ref bestGroundY, ref bestKind);

        if (!found || float.IsNaN(bestGroundY))
            return false;

        // _lastSurfaceKind only changes on success; after a miss it keeps the previous surface.
        chassisY = bestGroundY + carGroundHeight;
        _lastSurfaceKind = bestKind;
        return true;
    }

    private void ProbeGroundAt(
        Vector3 samplePos,
        float currentY,
        ref bool found,
        ref float bestVerticalDelta,
        ref float bestGroundY,
        ref DrivingSurfaceKind bestKind)
    {
        // The ray always starts at least 120 m up, or 8 m above the sample, and runs scanTop +
        // 200. So it always ends at y = −200. Example: sample y 5 gives top 120 and length 320;
        // sample y 150 gives top 158 and length 358.
        float scanTop = Mathf.Max(samplePos.y + 8f, 120f);
        Vector3 origin = new Vector3(samplePos.x, scanTop, samplePos.z);
        float maxDist = scanTop + 200f;
        // At most 48 hits are kept and their order is not sorted, so the loop scores every hit
        // rather than taking the first.
        int count = Physics.RaycastNonAlloc(origin, Vector3.down, _groundRayHits, maxDist,
            _driveableRayMask, QueryTriggerInteraction.Ignore);
        if (count == 0)
            return;

        for (int i = 0; i < count; i++)
        {
            Collider col = _groundRayHits[i].collider;
            if (col != null && IsColliderOnThisVehicle(col))
                continue;

            // normal.y is the cosine of the slope angle; 0.6 rejects surfaces steeper than about
            // 53°.
            if (_groundRayHits[i].normal.y < maxDriveableSlope)
                continue;

            DrivingSurfaceKind kind = GetDrivingSurfaceKind(col, _groundRayHits[i].point.y, currentY);
            if (kind == DrivingSurfaceKind.None)
                continue;

            float hitY = _groundRayHits[i].point.y;
            // Hits more than groundProbeMaxStepUp above the car are ignored, so overhead geometry
            // is never chosen.
            if (hitY > currentY + groundProbeMaxStepUp)
                continue;

            // A ground road is rejected if it sits more than maxGroundRoadHoverAboveTerrain over
            // the terrain at that probe. Example: terrain at 10 and road hit at 10.7 > 10.65, so
            // it is skipped.
            if (kind == DrivingSurfaceKind.GroundRoad
                && TrySampleTerrainOnlyY(samplePos, out float probeTerrainY)
                && hitY > probeTerrainY + maxGroundRoadHoverAboveTerrain)
                continue;

            float verticalDelta = Mathf.Abs(hitY - currentY);
            // A road hit within 0.2 m of the current best non-road hit replaces it even when it is
            // slightly farther from the car's height.
            bool roadTieBreak = found && IsRoadSurface(kind) && !IsRoadSurface(bestKind)
                && Mathf.Abs(hitY - bestGroundY) <= RoadSurfacePreferTolerance;
            // A hit more than 1 cm vertically closer to the car wins. Within 1 cm, the higher hit
            // wins, which prefers a deck's top face over its underside.
            if (!found || roadTieBreak
                || verticalDelta < bestVerticalDelta - 0.01f
                || (Mathf.Abs(verticalDelta - bestVerticalDelta) <= 0.01f && hitY > bestGroundY))
            {
                found = true;
                bestVerticalDelta = verticalDelta;
                bestGroundY = hitY;
                bestKind = kind;
            }
        }
    }

    private bool IsColliderOnThisVehicle(Collider c)
    {
        Transform t = c.transform;
        return t == transform || t.IsChildOf(transform);
    }

    private static int BuildDriveableRayMask()
    {
        int mask = 0;
        int layer = LayerMask.NameToLayer("MapGround");
        int minimapRoad = LayerMask.NameToLayer("MinimapRoad");
        // Terrain on "MapGround" (fallback layer 9) plus road surfaces on "MinimapRoad" (fallback layer 8).
        mask |= (1 << (layer >= 0 ? layer : 9));
        mask |= (1 << (minimapRoad >= 0 ? minimapRoad : 8));
        if (mask == 0)
            return ~0;
        return mask;
    }

    /// <summary>Classifies a hit: terrain on the MapGround layer, or a road via a RoadSnapBehaviour in its hierarchy. Road stitches are ignored.</summary>
    private DrivingSurfaceKind GetDrivingSurfaceKind(Collider c, float hitY, float currentY)
    {
        if (c == null)
            return DrivingSurfaceKind.None;

        // Checked before the layer test, so a stitch object on MapGround is still ignored.
        if (IsRoadStitchHierarchy(c.transform))
            return DrivingSurfaceKind.None;

        int layerId = LayerMask.NameToLayer("MapGround");
        if (layerId >= 0 && c.gameObject.layer == layerId)
            return DrivingSurfaceKind.Terrain;

        // The nearest RoadSnapBehaviour up the parent chain decides the result. A kind other than
        // Ground or Elevated returns None without looking further up.
        for (Transform t = c.transform; t != null; t = t.parent)
        {
            RoadSnapBehaviour snap = t.GetComponent<RoadSnapBehaviour>();
            if (snap != null)
            {
                if (snap.SurfaceKind == RoadSnapSurfaceKind.Ground)
                    return DrivingSurfaceKind.GroundRoad;

                if (snap.SurfaceKind == RoadSnapSurfaceKind.Elevated)
                {
                    // Elevated decks only count within 1.5 m of the car's height, so a car driving
                    // under a flyover never picks the deck above it.
                    if (Mathf.Abs(hitY - currentY) > elevatedSurfaceSnapTolerance)
                        return DrivingSurfaceKind.None;

                    return DrivingSurfaceKind.ElevatedRoad;
                }

                return DrivingSurfaceKind.None;
            }
        }
        return DrivingSurfaceKind.None;
    }

    private static bool IsRoadStitchHierarchy(Transform t)
    {
        for (Transform p = t; p != null; p = p.parent)
        {
            if (p.name.StartsWith("RoadStitch_", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static bool IsRoadSurface(DrivingSurfaceKind kind) =>
        kind == DrivingSurfaceKind.GroundRoad || kind == DrivingSurfaceKind.ElevatedRoad;

    /// <summary>Ignores road meshes — used to cap how far a ground road may sit above terrain.</summary>
    private bool TrySampleTerrainOnlyY(Vector3 samplePos, out float terrainY)
    {
        terrainY = samplePos.y;
        if (_mapGroundRayMask == 0)
            return false;

        float scanTop = Mathf.Max(samplePos.y + 8f, 120f);
        Vector3 origin = new Vector3(samplePos.x, scanTop, samplePos.z);
        float maxDist = scanTop + 200f;
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit h, maxDist, _mapGroundRayMask, QueryTriggerInteraction.Ignore))
        {
            terrainY = h.point.y;
            return true;
        }
        return false;
    }

    private void FindWheelTransforms()
    {
        // Explicit name lookup first (real prefab uses WFL/WFR/WRL/WRR).
        foreach (Transform t in GetComponentsInChildren<Transform>())
        {
            string n = t.name;
            if (n == "WFL") wheelFL = t;
            else if (n == "WFR") wheelFR = t;
            else if (n == "WRL") wheelRL = t;
            else if (n == "WRR") wheelRR = t;
        }

        // All four named wheels are required. Otherwise partial name matches are discarded and the
        // position heuristic runs.
        if (wheelFL != null && wheelFR != null && wheelRL != null && wheelRR != null)
        {
            // Real prefab path.
            isPrefabVehicle = false;
            baseRotFL = wheelFL.localRotation;
            baseRotFR = wheelFR.localRotation;
            baseRotRL = wheelRL.localRotation;
            baseRotRR = wheelRR.localRotation;
            return;
        }

        // Fallback: any mesh child whose centre is off the chassis axis is a
        // candidate wheel. Per corner (front-left, front-right, rear-left,
        // rear-right) the one furthest forward / back is taken.
        wheelFR = null;
        wheelRL = null;
        wheelRR = null;
        wheelFL = null;
        Transform frontLeft = null, frontRight = null, rearLeft = null, rearRight = null;

        foreach (Transform t in GetComponentsInChildren<Transform>())
        {
            if (t == transform) continue;
            if (t.GetComponent<MeshRenderer>() == null) continue;
            Vector3 loc = t.localPosition;
            if (Mathf.Abs(loc.x) < 0.05f && Mathf.Abs(loc.z) < 0.05f) continue;
            // Children within 0.1 m of the centreline are never wheels. z == 0 counts as rear.
            if (Mathf.Abs(loc.x) < 0.1f) continue;

            bool isLeft = loc.x < 0f;
            bool isFront = loc.z > 0f;

            if (isLeft && isFront)
            {
                // Front corners keep the most forward child; rear corners keep the most rearward.
                if (frontLeft == null || loc.z > frontLeft.localPosition.z) frontLeft = t;
            }
            else if (!isLeft && isFront)
            {
                if (frontRight == null || loc.z > frontRight.localPosition.z) frontRight = t;
            }
            else if (isLeft && !isFront)
            {
                if (rearLeft == null || loc.z < rearLeft.localPosition.z) rearLeft = t;
            }
            else
            {
                if (rearRight == null || loc.z < rearRight.localPosition.z) rearRight = t;
            }
        }

        wheelFL = frontLeft;
        wheelFR = frontRight;
        wheelRL = rearLeft;
        wheelRR = rearRight;

        isPrefabVehicle = wheelFL != null && wheelFL.name != "WFL";

        if (wheelFL != null) baseRotFL = wheelFL.localRotation;
        if (wheelFR != null) baseRotFR = wheelFR.localRotation;
        if (wheelRL != null) baseRotRL = wheelRL.localRotation;
        if (wheelRR != null) baseRotRR = wheelRR.localRotation;
    }

    void Update()
    {
        // Freeze all vehicle input while the dev console is open.
        if (DevConsole.Instance != null && DevConsole.Instance.IsOpen)
        {
            // Returning here also skips AnimateWheels, so wheel visuals freeze while the console
            // is open. FixedUpdate still applies coasting friction.
            throttleInput = 0f;
            steerInput = 0f;
            _autopilotActive = false;
            return;
        }

        // Autopilot override: when enabled, the RouteNavigator sets throttle
        // and steer via SetAutopilotInputs. The player gets back control the
        // instant they press a WASD key, so the autopilot is a "drive for me"
        // assist rather than a lock.
        if (_autopilotActive)
        {
            throttleInput = _autopilotThrottle - _autopilotBrake;
            steerInput = _autopilotSteer;

            var (manThrottle, manSteer) = GameplayInput.ReadDriveInput();
            // The 0.2 dead zone stops small stick noise from cancelling the autopilot.
            if (Mathf.Abs(manThrottle) > 0.2f || Mathf.Abs(manSteer) > 0.2f)
            {
                ClearAutopilotInputs();
                throttleInput = manThrottle;
                steerInput = manSteer;

                // ClearAutopilotInputs alone is not enough, because any later SetAutopilotInputs
                // call turns the override back on. The navigator's flag is switched off too.
                var nav = GetComponent<RouteNavigator>();
                if (nav != null) nav.AutopilotEnabled = false;
            }
        }
        else
        {
            (throttleInput, steerInput) = GameplayInput.ReadDriveInput();
        }

        AnimateWheels();
    }

    void FixedUpdate()
    {
        currentSpeed = Vector3.Dot(rb.linearVelocity, transform.forward);

        // ── Road detection ──
        float roadDist = 999f;
        Vector3 nearestRoad = transform.position;
        if (mapRenderer != null)
        {
            (nearestRoad, roadDist) = mapRenderer.GetNearestRoadPoint(
                transform.position, true, maxNearestRoadHeightDelta);
        }

        // ── Ground snap: keeps the chassis glued to whatever surface is below ──
        UpdateGroundFollowing();

        // Off-road only when no road mesh is under the car this frame and the
        // nearest road is beyond the threshold.
        bool meshRoadUnderCar =
            _lastSurfaceKind == DrivingSurfaceKind.GroundRoad
            || _lastSurfaceKind == DrivingSurfaceKind.ElevatedRoad;
        isOffRoad = !meshRoadUnderCar && roadDist > offRoadThreshold;

        // ── Forward / backward ──
        float engineScale = isOffRoad ? 0.4f : 1f;

        if (throttleInput > 0f)
        {
            if (currentSpeed < maxSpeed)
                rb.AddForce(transform.forward * throttleInput * acceleration * engineScale * rb.mass);
        }
        else if (throttleInput < 0f)
        {
            // Negative throttle both brakes and reverses. Reverse is capped at half of maxSpeed,
            // 30 m/s by default.
            if (currentSpeed > -maxSpeed * 0.5f)
                rb.AddForce(transform.forward * throttleInput * brakeForce * rb.mass);
        }

        // ── Steering ──
        if (Mathf.Abs(currentSpeed) > 0.5f)
        {
            float steerAmount = steerInput * turnSpeed * Time.fixedDeltaTime;
            // Turn rate falls with speed, down to 70% at maxSpeed. At 30 m/s the factor is 0.85.
            steerAmount *= Mathf.Clamp01(1f - Mathf.Abs(currentSpeed) / maxSpeed * 0.3f);
            // Multiplying by the sign of speed makes reversing steer like a real car.
            Quaternion deltaRot = Quaternion.Euler(0f, steerAmount * Mathf.Sign(currentSpeed), 0f);
            rb.MoveRotation(rb.rotation * deltaRot);
        }

        // ── Lateral drift / grip ──
        Vector3 lateralVel = Vector3.Dot(rb.linearVelocity, transform.right) * transform.right;
        // Removes 95% of sideways speed per second as deceleration; lower driftFactor lets the car
        // slide more.
        rb.AddForce(-lateralVel * driftFactor * rb.mass, ForceMode.Force);

        // ── Road pull (very mild) ──
        // Only on true terrain. Do not pull on GroundRoad / ElevatedRoad.
        if (Mathf.Abs(throttleInput) > 0.1f && Mathf.Abs(currentSpeed) > roadPullMinSpeed
            && _lastSurfaceKind == DrivingSurfaceKind.Terrain
            && roadDist > offRoadThreshold && roadDist < offRoadThreshold * 2f)
        {
            Vector3 toRoad = new Vector3(nearestRoad.x - transform.position.x, 0f,
                                          nearestRoad.z - transform.position.z);
            // Pull grows with how far past the off-road threshold the car is.
            float constraint = Mathf.Clamp01((roadDist - offRoadThreshold) / Mathf.Max(1f, offRoadThreshold));
            float pullForce = roadPullStrength * 0.2f * constraint;
            rb.AddForce(toRoad.normalized * pullForce * rb.mass, ForceMode.Force);
        }

        // ── Off-road drag ──
        if (isOffRoad)
        {
            rb.AddForce(-rb.linearVelocity * offRoadDrag * rb.mass, ForceMode.Force);
        }

        // ── Friction when coasting ──
        if (Mathf.Approximately(throttleInput, 0f))
        {
            rb.AddForce(-rb.linearVelocity * friction * rb.mass, ForceMode.Force);
        }
    }

    // ── Layer-aware ground snap ──
    private void UpdateGroundFollowing()
    {
        float targetY = rb.position.y;
        bool hasGround = TrySampleGroundY(out float hitY, rb.position);
        if (hasGround)
        {
            targetY = hitY;
            if (_lastSurfaceKind == DrivingSurfaceKind.GroundRoad
                && TrySampleTerrainOnlyY(rb.position, out float terrainY))
            {
                float terrainChassisY = terrainY + carGroundHeight;
                targetY = Mathf.Min(targetY, terrainChassisY + maxGroundRoadHoverAboveTerrain);
            }
            _lastStableGroundY = targetY;
            _lastGroundHitTime = Time.time;
        }
        else
        {
            bool recovered = false;
            if (mapRenderer != null)
            {
                (Vector3 nearestPoint, float dist) =
                    mapRenderer.GetNearestRoadPoint(rb.position, true,
                        maxNearestRoadHeightDelta);
                // On a ray miss, the nearest road is adopted as ground only if it is within
                // offRoadThreshold horizontally and maxNearestRoadHeightDelta vertically. This
                // also refreshes the grace timer.
                if (!float.IsInfinity(dist) && dist <= offRoadThreshold
                    && Mathf.Abs(nearestPoint.y - rb.position.y) <= maxNearestRoadHeightDelta)
                {
                    targetY = nearestPoint.y + carGroundHeight;
                    if (TrySampleTerrainOnlyY(rb.position, out float terrainY))
                    {
                        float terrainChassisY = terrainY + carGroundHeight;
                        targetY = Mathf.Min(targetY, terrainChassisY + maxGroundRoadHoverAboveTerrain);
                    }
                    _lastSurfaceKind = DrivingSurfaceKind.GroundRoad;
                    _lastStableGroundY = targetY;
                    _lastGroundHitTime = Time.time;
                    recovered = true;
                }
            }

            if (!recovered)
            {
                // The grace window and the fallback both hold the target at or below the current
                // height, so a miss never lifts the car.
                if (Time.time - _lastGroundHitTime <= groundMissGraceSeconds && _lastStableGroundY > -5000f)
                    targetY = Mathf.Min(_lastStableGroundY, rb.position.y);
                else if (_lastStableGroundY > -5000f)
                    targetY = Mathf.Min(_lastStableGroundY, rb.position.y);
                else
                    targetY = rb.position.y;

                _verticalVel = Mathf.Min(_verticalVel, 0f);
                // With no ground and no road recovery, the target sits at least 3 cm below the car
                // and vertical velocity cannot be upward, so the car keeps sinking.
                targetY = Mathf.Min(targetY, rb.position.y - 0.03f);
            }
        }

        // Never snap upward by more than maxGroundSnapUp in one frame — flyover
        // deck rays used to grab the bridge span on the way down into a cutting,
        // so players stayed on the overpass. Gravity downward is unaffected.
        if (hasGround)
        {
            float maxTargetFromCurrent = rb.position.y + maxGroundSnapUp;
            if (targetY > maxTargetFromCurrent)
                targetY = maxTargetFromCurrent;
        }

        _groundTargetY = targetY;
        // Moves 12 × dt of the remaining gap per step; at 50 Hz that is 24%.
        _smoothedHeightTarget = Mathf.Lerp(
            _smoothedHeightTarget, targetY, 12f * Time.fixedDeltaTime);

        float currentY = rb.position.y;
        float error = _smoothedHeightTarget - currentY;

        float damping = Mathf.Clamp01(groundDamp);
        _verticalVel += error * groundSpring * Time.fixedDeltaTime;
        // The decay is raised to the power dt × 60, so damping behaves the same at any physics
        // rate. At 50 Hz with groundDamp 0.65: 0.35^1.2 ≈ 0.28 of the velocity survives each step.
        _verticalVel *= Mathf.Pow(1f - damping, Time.fixedDeltaTime * 60f);

        Vector3 newPos = rb.position;
        // The 0.02 m minimum step lets the chassis reach the target even when the spring velocity
        // is near zero. At 50 Hz that is at least 1 m/s of vertical travel.
        newPos.y = Mathf.MoveTowards(newPos.y, _smoothedHeightTarget,
            Mathf.Max(Mathf.Abs(_verticalVel) * Time.fixedDeltaTime, 0.02f));

        // Moves under 0.5 mm are skipped rather than issuing a MovePosition.
        if (Mathf.Abs(newPos.y - rb.position.y) > 0.0005f)
            rb.MovePosition(newPos);

        Vector3 vel = rb.linearVelocity;
        // Upward velocity is cleared when nothing was hit, so physics cannot lift the car off into
        // the air.
        if (!hasGround && vel.y > 0f)
            vel.y = 0f;
        rb.linearVelocity = vel;
    }

    // ── Wheel visual animation ──
    private void AnimateWheels()
    {
        if (wheelFL == null && wheelFR == null && wheelRL == null && wheelRR == null)
            return;

        float dt = Time.deltaTime;

        // Spin rate is tied to linear speed: omega = v / r (rad/s), converted to deg/s.
        // No cap.
        float omegaRadPerSec = currentSpeed / WHEEL_RADIUS;
        float omegaDegPerSec = omegaRadPerSec * Mathf.Rad2Deg;

        wheelSpinAngle += omegaDegPerSec * dt;
        // 3600 is a multiple of 360, so wrapping is visually seamless and keeps the angle small
        // for float precision.
        if (wheelSpinAngle > 3600f) wheelSpinAngle -= 3600f;
        if (wheelSpinAngle < -3600f) wheelSpinAngle += 3600f;

        // Steer angle smoothed toward input-derived target.
        float targetSteer = steerInput * MAX_VISUAL_STEER;
        visualSteerAngle = Mathf.Lerp(visualSteerAngle, targetSteer, STEER_ANIM_SPEED * dt);

        Quaternion rollRot = Quaternion.Euler(wheelSpinAngle, 0f, 0f);
        Quaternion steerRot = Quaternion.Euler(0f, visualSteerAngle, 0f);

        // Steer is applied in parent space, and roll about the wheel's own axis after its base
        // rotation. Rear wheels only roll.
        if (wheelFL != null)
            wheelFL.localRotation = steerRot * baseRotFL * rollRot;
        if (wheelFR != null)
            wheelFR.localRotation = steerRot * baseRotFR * rollRot;
        if (wheelRL != null)
            wheelRL.localRotation = baseRotRL * rollRot;
        if (wheelRR != null)
            wheelRR.localRotation = baseRotRR * rollRot;
    }

    // ── Public API ──
    public float GetSpeedKmh() => Mathf.Abs(currentSpeed) * 3.6f;
    public float GetSteerInput() => steerInput;
    public bool IsOffRoad => isOffRoad;

    // ──────── Autopilot input ────────

    /// <summary>
    /// Overrides manual input. Called by RouteNavigator's autopilot. The next
    /// Update reads these values directly (and still cancels the autopilot if
    /// the player touches WASD). Call ClearAutopilotInputs to hand control back.
    /// </summary>
    public void SetAutopilotInputs(float throttle, float brake, float steer)
    {
        _autopilotThrottle = throttle;
        _autopilotBrake = brake;
        _autopilotSteer = steer;
        _autopilotActive = true;
    }

    public void ClearAutopilotInputs()
    {
        _autopilotActive = false;
        _autopilotThrottle = 0f;
        _autopilotBrake = 0f;
        _autopilotSteer = 0f;
    }

    private float _autopilotThrottle;
    private float _autopilotBrake;
    private float _autopilotSteer;
    private bool _autopilotActive;
}
