/*
 * Follows a target transform in one of several CameraMode views. The top-down views are
 * orthographic, with a size that grows with speed and can be nudged by mouse wheel or gamepad;
 * there is also a perspective chase view behind the car and a perspective hood view. SetTarget and
 * SetCameraMode reconfigure the Camera through ApplyMode and then snap to the target, after which
 * LateUpdate moves it smoothly each frame. Speed comes from the target's CarController, and the
 * chase direction blends the car's facing with its Rigidbody velocity. Without those components
 * the speed is treated as 0 and the facing alone is used. Per-layer cull distances tie two map
 * layers to each mode's far clip.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class TopDownCamera : MonoBehaviour
{
    [Header("Top-Down Settings")]
    [SerializeField] private float height = 80f;
    [SerializeField] private float smoothSpeed = 5f;
    [SerializeField] private float minZoom = 40f;
    [SerializeField] private float maxZoom = 200f;
    [SerializeField] private float zoomSpeed = 5f;

    [Header("Speed Zoom (Top-Down)")]
    [SerializeField] private float baseZoom = 25f;
    [SerializeField] private float speedZoomMax = 80f;
    [SerializeField] private float speedForMaxZoom = 180f;
    [SerializeField] private float zoomOutSpeed = 2f;
    [SerializeField] private float zoomInSpeed = 3.5f;
    [SerializeField] private float lookAheadDist = 8f;

    [Header("Chase Camera (NFS Style)")]
    [SerializeField] private float chaseDistance = 10f;
    [SerializeField] private float chaseHeight = 3.5f;
    [SerializeField] private float chaseLookHeight = 0.8f;
    [SerializeField] private float chaseSmoothSpeed = 6f;
    [SerializeField] private float chaseRotSmooth = 4f;
    [SerializeField] private float chaseLookAhead = 3.5f;
    [SerializeField] private float chaseVelocityBlend = 0.65f;
    [SerializeField] private float chaseFOV = 65f;
    [SerializeField] private float chaseSpeedFOVMax = 85f;
    [SerializeField] private float chaseSpeedDistMax = 14f;
    [SerializeField] private float chaseSpeedHeightMax = 4.5f;

    [Header("Hood Camera")]
    [SerializeField] private float hoodHeight = 0.72f;
    [SerializeField] private float hoodForward = 1.6f;
    [SerializeField] private float hoodFOV = 75f;
    [SerializeField] private float hoodSpeedFOVMax = 95f;
    [SerializeField] private float hoodSmooth = 10f;

    [SerializeField] private Transform target;
    private Camera cam;
    private float currentZoom;
    /// <summary>
    /// Player zoom offset added on top of the speed-driven size in top-down modes; reset to 0
    /// whenever the mode changes.
    /// </summary>
    private float manualZoomOffset;
    private CameraMode currentMode = CameraMode.TopNormal;
    private CarController carController;
    private float currentFOV;

    private Vector3 chaseVelocity;
    private Rigidbody targetRb;
    /// <summary>
    /// Heading used by the chase camera, eased across frames so sudden changes in the car's facing
    /// or velocity direction don't jerk the view.
    /// </summary>
    private Vector3 smoothedForward = Vector3.forward;

    /// <summary>
    /// Layer indices used when no layer named MinimapRoad or MapGround is defined.
    /// </summary>
    private const int FallbackMinimapRoadLayer = 8;
    private const int FallbackMapGroundLayer = 9;
    /// <summary>
    /// One entry per Unity layer; entries left at 0 fall back to the camera's far clip plane.
    /// </summary>
    private readonly float[] layerCullDistances = new float[32];

    private void Start()
    {
        cam = GetComponent<Camera>();
        currentZoom = baseZoom;
        currentFOV = chaseFOV;
        ApplyMode();
    }

    public void SetTarget(Transform t)
    {
        target = t;
        if (target != null)
        {
            carController = target.GetComponent<CarController>();
            targetRb = target.GetComponent<Rigidbody>();
            // A near-zero forward vector falls back to world forward, so later Slerp and normalize
            // calls start from a valid direction.
            smoothedForward = target.forward.sqrMagnitude > 0.001f ? target.forward : Vector3.forward;
        }
        // Camera and zoom are set up here as well as in Start, so a target set before Start still
        // gets a configured camera.
        cam = GetComponent<Camera>();
        currentZoom = baseZoom;
        currentFOV = chaseFOV;
        ApplyMode();
        SnapToTargetImmediate();
    }

    public void SetBaseZoom(float zoom)
    {
        baseZoom = zoom;
        // The speed zoom ceiling follows the base at a fixed ratio, e.g. 25 gives 80.
        speedZoomMax = zoom * 3.2f;
    }

    public void SetCameraMode(CameraMode mode)
    {
        currentMode = mode;
        manualZoomOffset = 0f;
        ApplyMode();
        SnapToTargetImmediate();
    }

    public CameraMode GetCameraMode() => currentMode;

    public void SnapToTargetImmediate()
    {
        if (target == null) return;

        // Places the camera on its mode's pose without smoothing, so switching target or mode
        // doesn't sweep in from the old position.
        if (currentMode == CameraMode.Chase)
        {
            Vector3 fwd = GetCameraForward();
            // Uses the standstill distance and height, not the speed-scaled ones that UpdateChase
            // eases toward.
            Vector3 pos = target.position - fwd * chaseDistance + Vector3.up * chaseHeight;
            transform.position = pos;
            transform.LookAt(target.position + Vector3.up * chaseLookHeight);
        }
        else if (currentMode == CameraMode.Hood)
        {
            Vector3 pos = target.position + Vector3.up * hoodHeight + target.forward * hoodForward;
            transform.position = pos;
            transform.rotation = target.rotation;
        }
        else
        {
            transform.position = new Vector3(target.position.x, target.position.y + height, target.position.z);
            transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        }
    }

    private void ApplyMode()
    {
        if (cam == null) cam = GetComponent<Camera>();

        switch (currentMode)
        {
            // The three top-down modes are set up identically here; the size comes from
            // currentZoom.
            case CameraMode.TopClose:
            case CameraMode.TopNormal:
            case CameraMode.TopFar:
                cam.orthographic = true;
                cam.orthographicSize = currentZoom;
                cam.nearClipPlane = 0.3f;
                cam.farClipPlane = GameSettings.TopDownFarClip;
                transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                break;

            case CameraMode.Chase:
                cam.orthographic = false;
                cam.fieldOfView = chaseFOV;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = GameSettings.PerspectiveFarClipChase;
                currentFOV = chaseFOV;
                break;

            case CameraMode.Hood:
                cam.orthographic = false;
                cam.fieldOfView = hoodFOV;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = GameSettings.PerspectiveFarClipHood;
                currentFOV = hoodFOV;
                break;

            // Any other mode value only gets the top-down far clip; projection and rotation are
            // left as they were.
            default:
                cam.farClipPlane = GameSettings.TopDownFarClip;
                break;
        }

        // The same far clip as set in the switch, recomputed so the cull distances below match it.
        float farClip = currentMode switch
        {
            CameraMode.Chase => GameSettings.PerspectiveFarClipChase,
            CameraMode.Hood => GameSettings.PerspectiveFarClipHood,
            _ => GameSettings.TopDownFarClip
        };
        ApplyLayerCullDistances(farClip);
    }

    private void ApplyLayerCullDistances(float farClip)
    {
        for (int i = 0; i < layerCullDistances.Length; i++)
            layerCullDistances[i] = 0f;

        int minimapLayer = LayerMask.NameToLayer("MinimapRoad");
        if (minimapLayer < 0) minimapLayer = FallbackMinimapRoadLayer;
        int mapLayer = LayerMask.NameToLayer("MapGround");
        if (mapLayer < 0) mapLayer = FallbackMapGroundLayer;

        // Only these two layers get explicit distances; MapGround's is 5% beyond the far clip,
        // e.g. 1050 for a far clip of 1000.
        layerCullDistances[minimapLayer] = farClip;
        layerCullDistances[mapLayer] = farClip * 1.05f;
        cam.layerCullDistances = layerCullDistances;
    }

    private void LateUpdate()
    {
        if (target == null) return;

        switch (currentMode)
        {
            case CameraMode.TopClose:
            case CameraMode.TopNormal:
            case CameraMode.TopFar:
                UpdateTopDown();
                break;
            case CameraMode.Chase:
                UpdateChase();
                break;
            case CameraMode.Hood:
                UpdateHood();
                break;
        }
    }

    private void UpdateTopDown()
    {
        float speed = 0f;
        if (carController != null) speed = carController.GetSpeedKmh();
        // Fraction of the way to speedForMaxZoom: 90 km/h with the default 180 gives 0.5.
        float rawT = Mathf.Clamp01(speed / speedForMaxZoom);
        // Ease-out curve so zoom rises quickly at low speed: rawT 0.5 gives t 0.75, and with
        // defaults a size of 25 + 55 × 0.75 = 66.25 before the manual offset and clamp.
        float t = 1f - (1f - rawT) * (1f - rawT);
        float speedZoom = Mathf.Lerp(baseZoom, speedZoomMax, t);
        float desiredZoom = speedZoom + manualZoomOffset;
        desiredZoom = Mathf.Clamp(desiredZoom, minZoom, maxZoom);
        // Zooming out uses the slower rate (default 2) and zooming back in the faster one (3.5).
        float zoomSpd = desiredZoom > currentZoom ? zoomOutSpeed : zoomInSpeed;
        currentZoom = Mathf.Lerp(currentZoom, desiredZoom, zoomSpd * Time.deltaTime);
        cam.orthographicSize = currentZoom;

        // Look-ahead grows linearly with speed up to lookAheadDist along the car's facing; only
        // its X and Z shift the camera.
        float lookDist = Mathf.Lerp(0f, lookAheadDist, rawT);
        Vector3 lookOffset = target.forward * lookDist;

        Vector3 desiredPos = new Vector3(target.position.x + lookOffset.x, target.position.y + height, target.position.z + lookOffset.z);
        transform.position = Vector3.Lerp(transform.position, desiredPos, smoothSpeed * Time.deltaTime);
        // Rotation is forced every frame so the view keeps looking straight down with world +Z as
        // screen up.
        transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        HandleManualZoom();
    }

    private void UpdateChase()
    {
        // Chase camera: behind the car, FOV widens at speed
        float speed = 0f;
        if (carController != null) speed = carController.GetSpeedKmh();
        // Same speed fraction as the top-down zoom; with defaults, full speed moves the camera
        // from 10 back and 3.5 up to 14 back and 4.5 up, and eases FOV from 65 toward 85.
        float t = Mathf.Clamp01(speed / speedForMaxZoom);

        float dist = Mathf.Lerp(chaseDistance, chaseSpeedDistMax, t);
        float h    = Mathf.Lerp(chaseHeight, chaseSpeedHeightMax, t);

        // FOV increase at speed
        float targetFov = Mathf.Lerp(chaseFOV, chaseSpeedFOVMax, t);
        currentFOV = Mathf.Lerp(currentFOV, targetFov, 3f * Time.deltaTime);
        cam.fieldOfView = currentFOV;

        Vector3 fwd = GetCameraForward();

        Vector3 lookAhead = fwd * Mathf.Lerp(0f, chaseLookAhead, t);

        Vector3 desiredPos = target.position + lookAhead - fwd * dist + Vector3.up * h;
        // Smooth time is 1 / chaseSmoothSpeed, about 0.17 s with the default 6, and the 0.01 floor
        // avoids dividing by zero; chaseVelocity carries the damping state between frames.
        transform.position = Vector3.SmoothDamp(
            transform.position,
            desiredPos,
            ref chaseVelocity,
            1f / Mathf.Max(0.01f, chaseSmoothSpeed),
            Mathf.Infinity,
            Time.deltaTime);

        // Look at a point slightly ahead of car so camera pans with curves
        Vector3 lookTarget = target.position + lookAhead + Vector3.up * chaseLookHeight;
        Vector3 dir = lookTarget - transform.position;
        Quaternion desiredRot = Quaternion.LookRotation(dir);
        // Rotation eases toward the look target at a frame-rate-scaled rate, so the view lags
        // slightly behind turns.
        transform.rotation = Quaternion.Slerp(transform.rotation, desiredRot, chaseRotSmooth * Time.deltaTime);
    }

    private void UpdateHood()
    {
        float speed = 0f;
        if (carController != null) speed = carController.GetSpeedKmh();
        float t = Mathf.Clamp01(speed / speedForMaxZoom);

        float targetFov = Mathf.Lerp(hoodFOV, hoodSpeedFOVMax, t);
        currentFOV = Mathf.Lerp(currentFOV, targetFov, 3f * Time.deltaTime);
        cam.fieldOfView = currentFOV;

        Vector3 desiredPos = target.position + Vector3.up * hoodHeight + target.forward * hoodForward;
        // Position and rotation ease at the same rate, so the hood view trails the car slightly
        // rather than being rigidly attached.
        transform.position = Vector3.Lerp(transform.position, desiredPos, hoodSmooth * Time.deltaTime);
        transform.rotation = Quaternion.Slerp(transform.rotation, target.rotation, hoodSmooth * Time.deltaTime);
    }

    private void HandleManualZoom()
    {
        float input = 0f;

        Mouse mouse = Mouse.current;
        if (mouse != null)
        {
            // Mouse scroll is scaled by frame time while gamepad values are not, so the two give
            // different step sizes per frame.
            float scrollY = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scrollY) > 0.01f)
                input = scrollY * Time.deltaTime;
        }

        Gamepad pad = Gamepad.current;
        if (pad != null)
        {
            float padInput = pad.rightStick.ReadValue().y;
            if (Mathf.Abs(padInput) > 0.15f)
                input = padInput * 2f;
            // Later checks overwrite earlier ones: a stick past its deadzone replaces the mouse, a
            // held shoulder replaces the stick, and the left shoulder wins when both shoulders are
            // pressed.
            if (pad.rightShoulder.isPressed) input = 2f;
            if (pad.leftShoulder.isPressed)  input = -2f;
        }

        if (Mathf.Abs(input) > 0.01f)
        {
            // Positive input (scroll up, stick up, right shoulder) lowers the offset and shrinks
            // the orthographic size, zooming in.
            manualZoomOffset -= input * zoomSpeed;
            // With defaults the offset is held between 15 (−25 + 40) and 120 (200 − 80), so at
            // full speed speedZoom plus offset never exceeds maxZoom.
            manualZoomOffset = Mathf.Clamp(manualZoomOffset, -baseZoom + minZoom, maxZoom - speedZoomMax);
        }
    }

    private Vector3 GetCameraForward()
    {
        Vector3 velocityForward = Vector3.zero;
        if (targetRb != null)
        {
            Vector3 velocity = targetRb.linearVelocity;
            velocity.y = 0f;
            // Velocity counts only above 0.5 m/s (0.25 squared), so a stationary or creeping car
            // uses its facing instead.
            if (velocity.sqrMagnitude > 0.25f)
                velocityForward = velocity.normalized;
        }

        Vector3 sourceForward = velocityForward == Vector3.zero
            ? target.forward
            : Vector3.Slerp(target.forward, velocityForward, chaseVelocityBlend).normalized;

        if (sourceForward.sqrMagnitude < 0.001f)
            sourceForward = target.forward.sqrMagnitude > 0.001f ? target.forward : Vector3.forward;

        // Eases toward the source direction at 8 × deltaTime per frame; a near-zero result is
        // replaced by world forward.
        smoothedForward = Vector3.Slerp(smoothedForward, sourceForward, 8f * Time.deltaTime).normalized;
        if (smoothedForward.sqrMagnitude < 0.001f)
            smoothedForward = Vector3.forward;

        return smoothedForward;
    }
}
