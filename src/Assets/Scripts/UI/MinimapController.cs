/*
 * Renders a top-down orthographic view of one layer around a followed car into a render texture
 * shown by a UI RawImage. It also turns a heading arrow to match the car's yaw and places an
 * orange blip for a second car. Initialize must run with the car before anything draws: it builds
 * the rig, camera and texture once, binds the texture to the image and records the blip radius.
 * LateUpdate then moves the rig above the car each frame and maps the other car's XZ offset into
 * UI units. OnEnable, OnDisable and Shutdown switch the camera on and off, and OnDestroy frees the
 * generated texture, rig and blip sprite.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;

/// <summary>Top-down orthographic minimap with north-up map and rotating heading arrow.
/// If <see cref="mapImage"/> / <see cref="playerArrow"/> are unset, finds first RawImage in children and child RectTransform named MinimapArrow.</summary>
[RequireComponent(typeof(RectTransform))]
public class MinimapController : MonoBehaviour
{
    [SerializeField] private RawImage mapImage;
    [SerializeField] private RectTransform playerArrow;

    /// <summary>
    /// Half the visible height in world meters, copied to the camera when it is created. LateUpdate
    /// also divides blip offsets by it, so it sets both map zoom and blip scale.
    /// </summary>
    [SerializeField] private float orthographicSizeMeters = 52f;
    [SerializeField] private float cameraHeightMeters = 160f;
    [SerializeField] private int renderTextureSize = 256;

    private Camera _minimapCam;
    private RenderTexture _rt;
    private Transform _target;
    private Transform _cameraRig;
    private Transform _remoteCar;
    private RectTransform _remoteBlip;
    /// <summary>
    /// Half the map image width in UI units. It is set by Initialize and stays 0 until then.
    /// </summary>
    private float _minimapRadius;

    private void Awake()
    {
        if (mapImage == null)
            mapImage = GetComponentInChildren<RawImage>(true);
        if (playerArrow == null)
        {
            var arrowTr = transform.Find("MinimapArrow");
            if (arrowTr != null)
                playerArrow = arrowTr as RectTransform;
        }
    }

    /// <summary>Circular mask for the minimap disk (RGBA: white inside, clear outside).</summary>
    public static Sprite CreateCircleMaskSprite(int size = 256)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        // The disk is inset 2 pixels from the border. For example, size 256 gives a radius of 126
        // around (128,128).
        float r = size * 0.5f - 2f;
        Vector2 c = new Vector2(size * 0.5f, size * 0.5f);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), c);
                tex.SetPixel(x, y, d <= r ? Color.white : Color.clear);
            }
        }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>Small forward-pointing triangle.</summary>
    public static Sprite CreateHeadingTriangleSprite(int w = 48, int h = 40, Color? fill = null)
    {
        var col = fill ?? new Color(0.2f, 1f, 0.95f, 1f);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        // For the defaults w=48 and h=40: cx=23.5, and the bottom row has a half width of 21, so
        // it covers pixels 3 to 44. The half width shrinks to 0 at y=39. Mathf.Max keeps h=1 from
        // dividing by zero.
        float cx = (w - 1) * 0.5f;
        float invH = Mathf.Max(1f, h - 1);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Wide at the bottom edge, tapering to a point at the top.
                float t = y / invH;
                float maxHalf = (1f - t) * (w * 0.5f - 3f);
                float dx = Mathf.Abs(x - cx);
                tex.SetPixel(x, y, dx <= maxHalf ? col : Color.clear);
            }
        }
        tex.Apply();
        // The pivot is 30% up from the base, so rotation turns about a point near the wide end
        // rather than the tip.
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.3f), 100f);
    }

    /// <summary>
    /// Repeats the lookups from Awake, because Unity skips Awake until the object is active and
    /// this may be called first.
    /// </summary>
    public void Initialize(Transform car, Transform cameraParent)
    {
        _target = car;
        if (mapImage == null)
            mapImage = GetComponentInChildren<RawImage>(true);
        if (playerArrow == null)
        {
            var arrowTr = transform.Find("MinimapArrow");
            if (arrowTr != null)
                playerArrow = arrowTr as RectTransform;
        }
        if (mapImage == null)
        {
            Debug.LogWarning("[Minimap] RawImage not assigned.");
            return;
        }

        // Camera resources are built only on the first successful call. Later calls just rebind
        // the texture and target.
        if (_minimapCam == null)
            CreateCameraResources(cameraParent);

        mapImage.texture = _rt;
        // Matches the camera to this component's enabled state, the same rule OnEnable and
        // OnDisable follow.
        if (_minimapCam != null)
            _minimapCam.enabled = isActiveAndEnabled;

        if (_remoteBlip == null)
            _remoteBlip = BuildRemoteBlip();
        // For example, a 200-unit-wide image gives a radius of 100.
        var rt = mapImage != null ? mapImage.GetComponent<RectTransform>() : null;
        if (rt != null)
            _minimapRadius = rt.rect.width * 0.5f;
        else
            _minimapRadius = renderTextureSize * 0.5f;
        // The blip shows here only if SetRemoteCar already supplied a car.
        _remoteBlip.gameObject.SetActive(_remoteCar != null);
    }

    /// <summary>Orange dot icon for the remote car in minimap coords.</summary>
    private RectTransform BuildRemoteBlip()
    {
        var go = new GameObject("RemoteBlip");
        go.transform.SetParent(transform, false);
        var rectTr = go.AddComponent<RectTransform>();
        rectTr.sizeDelta = new Vector2(12, 12);
        rectTr.anchorMin = rectTr.anchorMax = new Vector2(0.5f, 0.5f);
        rectTr.pivot = new Vector2(0.5f, 0.5f);
        rectTr.anchoredPosition = Vector2.zero;
        var img = go.AddComponent<Image>();
        img.sprite = CreateCircleMaskSprite(32);
        img.color = new Color(1f, 0.55f, 0.1f, 0.95f);
        go.SetActive(false);
        return rectTr;
    }

    /// <summary>Sets the car shown by the remote blip; null hides it.</summary>
    public void SetRemoteCar(Transform remoteCar)
    {
        _remoteCar = remoteCar;
        if (_remoteBlip != null)
            _remoteBlip.gameObject.SetActive(remoteCar != null);
    }

    /// <summary>Clears tracked cars and stops the minimap camera.</summary>
    public void Shutdown()
    {
        _target = null;
        _remoteCar = null;
        if (_minimapCam != null)
            _minimapCam.enabled = false;
    }

    private void OnEnable()
    {
        // Requiring a target keeps the camera off when the component is enabled before Initialize
        // or after Shutdown.
        if (_minimapCam != null && _target != null)
            _minimapCam.enabled = true;
    }

    private void OnDisable()
    {
        if (_minimapCam != null)
            _minimapCam.enabled = false;
    }

    /// <summary>Prefer asset tag layer <c>MinimapRoad</c>; if it is missing, use a builtin empty layer so culling still works.</summary>
    private const int FallbackMinimapRoadLayer = 8;
    private static bool _loggedMinimapLayerFallback;

    private static int ResolveMinimapRoadLayerIndex()
    {
        // NameToLayer returns -1 when no layer has this name. The static flag limits the warning
        // to once across all instances.
        int li = LayerMask.NameToLayer("MinimapRoad");
        if (li >= 0)
            return li;
        if (!_loggedMinimapLayerFallback)
        {
            _loggedMinimapLayerFallback = true;
            Debug.LogWarning($"[Minimap] LayerMask.NameToLayer(\"MinimapRoad\") failed; using fallback layer {FallbackMinimapRoadLayer}. Save/reimport ProjectSettings/TagManager.asset or add the layer under Edit > Project Settings > Tags and Layers.");
        }
        return FallbackMinimapRoadLayer;
    }

    private void CreateCameraResources(Transform cameraParent)
    {
        if (cameraParent == null)
            cameraParent = transform.root;

        var rigGo = new GameObject("MinimapCameraRig");
        _cameraRig = rigGo.transform;
        _cameraRig.SetParent(cameraParent, false);
        // This is only a starting value; LateUpdate sets the rig's position and rotation every
        // frame.
        _cameraRig.position = Vector3.zero;

        var camGo = new GameObject("MinimapCamera");
        camGo.transform.SetParent(_cameraRig, false);
        _minimapCam = camGo.AddComponent<Camera>();
        _minimapCam.orthographic = true;
        _minimapCam.orthographicSize = orthographicSizeMeters;
        // Solid clear each frame.
        _minimapCam.clearFlags = CameraClearFlags.SolidColor;
        _minimapCam.backgroundColor = new Color(0.02f, 0.03f, 0.05f, 1f);
        int roadMinimapLayer = ResolveMinimapRoadLayerIndex();
        // Single-layer bitmask, so layer 8 gives 256 and only objects on that layer appear.
        _minimapCam.cullingMask = 1 << roadMinimapLayer;
        _minimapCam.nearClipPlane = 0.5f;
        _minimapCam.farClipPlane = 600f;
        // Among Unity cameras, a lower depth renders earlier.
        _minimapCam.depth = -10f;
        _minimapCam.allowMSAA = false;
        _minimapCam.allowHDR = false;

        // Square texture with a 16-bit depth buffer, so the camera aspect is 1 and its view is as
        // wide as it is tall.
        _rt = new RenderTexture(renderTextureSize, renderTextureSize, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            name = "MinimapRT",
            filterMode = FilterMode.Bilinear,
            antiAliasing = 1
        };
        _rt.Create();
        _minimapCam.targetTexture = _rt;

        // Configures URP as a standalone Base camera without post-processing, shadows, or
        // depth/color copies.
        var uacd = camGo.GetComponent<UniversalAdditionalCameraData>();
        if (uacd == null)
            uacd = camGo.AddComponent<UniversalAdditionalCameraData>();
        uacd.renderType = CameraRenderType.Base;
        uacd.renderPostProcessing = false;
        uacd.renderShadows = false;
        uacd.requiresDepthTexture = false;
        uacd.requiresColorTexture = false;
    }

    private void LateUpdate()
    {
        if (_minimapCam == null || _target == null) return;

        var wp = _target.position;
        // Top-down above car — camera Y + height; pitch 90° faces world -Y (looking down at +X/+Z).
        _cameraRig.position = new Vector3(wp.x, wp.y + cameraHeightMeters, wp.z);
        // The rotation never changes. Pitching 90° about X makes the camera look along -Y with +Z
        // as up, so world north stays at the top of the map.
        _cameraRig.rotation = Quaternion.Euler(90f, 0f, 0f);

        if (playerArrow != null)
        {
            // UI Z rotation is counterclockwise while world yaw turns clockwise seen from above,
            // hence the negation. For example, yaw 90 (facing +X) gives -90 and points the arrow
            // right.
            float yaw = _target.eulerAngles.y;
            playerArrow.localRotation = Quaternion.Euler(0f, 0f, -yaw);
        }

        // Remote car overlay; distances beyond minimap radius clamp to edge ring.
        if (_remoteBlip != null)
        {
            if (_remoteCar != null && _target != null)
            {
                Vector3 d = _remoteCar.position - _target.position;
                // For example, size 52 gives a 104 m span. With a radius of 100 (200 UI units
                // across), a car 26 m east maps to px=50.
                float worldSpan = (orthographicSizeMeters * 2f);
                float px = (d.x / worldSpan) * (_minimapRadius * 2f);
                float pz = (d.z / worldSpan) * (_minimapRadius * 2f);
                float len = Mathf.Sqrt(px * px + pz * pz);
                // Keeps the 12-unit blip's centre 6 units inside the rim. For example, with radius
                // 100 a length of 150 scales to 94 along the same direction. The len>0 test guards
                // the division.
                float maxR = (_minimapRadius - 6f);
                if (len > maxR && len > 0f)
                {
                    px = px / len * maxR;
                    pz = pz / len * maxR;
                }

                _remoteBlip.anchoredPosition = new Vector2(px, pz);
                _remoteBlip.gameObject.SetActive(true);
            }
            else
            {
                _remoteBlip.gameObject.SetActive(false);
            }
        }
    }

    private void OnDestroy()
    {
        if (_rt != null)
        {
            // Releases the GPU memory before destroying the asset. Destroying the rig also removes
            // its child camera.
            _rt.Release();
            Object.Destroy(_rt);
        }
        if (_cameraRig != null)
            Object.Destroy(_cameraRig.gameObject);
        if (_remoteBlip != null)
        {
            // The blip's generated sprite and texture are this controller's own.
            Sprite blip = _remoteBlip.GetComponent<Image>().sprite;
            // The sprite was built from its own texture by CreateCircleMaskSprite, so both objects
            // are destroyed here.
            Object.Destroy(blip.texture);
            Object.Destroy(blip);
        }
    }
}
