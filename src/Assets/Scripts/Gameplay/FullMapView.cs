/*
 * Builds a full-screen map overlay on its own sorted Canvas in Awake. Once Initialize supplies the
 * player, the remote transform and a parent, it creates an orthographic top-down camera that
 * renders into a square RenderTexture shown by the panel's RawImage. Pressing M calls Toggle,
 * which flips one open flag that drives the panel, the camera's enabled state and
 * GameplayInput.TextInputActive together. While the map is open, LateUpdate keeps the rig above
 * the player, so the player's dot stays at the panel center and the remote dot is placed by its
 * world offset. Whichever of BuildUI or CreateCamera runs second links the texture to the
 * RawImage, so either call order works.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using TMPro;
using UnityEngine.InputSystem;

/// <summary>
/// Full screen map overlay. Renders a top-down camera into a RenderTexture
/// and shows it on a panel above the game HUD.
/// </summary>
public class FullMapView : MonoBehaviour
{
    /// <summary>
    /// The same value converts world offsets to pixels in LateUpdate. Because the render texture is
    /// square, the view spans 1000 m on both axes.
    /// </summary>
    private const float ORTHO_SIZE_METERS = 500f;   // visible half-height in world meters
    /// <summary>
    /// With the far clip plane of 1200 m set in CreateCamera, the view reaches down to 400 m below
    /// the player's height.
    /// </summary>
    private const float CAM_HEIGHT_METERS = 800f;   // how high above the player
    /// <summary>
    /// A square texture makes the orthographic view cover the same world span horizontally as
    /// vertically.
    /// </summary>
    private const int   RT_SIZE           = 1024;   // RenderTexture resolution

    /// <summary>
    /// Dot diameter, also used as the margin that keeps the remote dot inside the map edge.
    /// </summary>
    private const float DOT_SIZE_PX = 14f;

    // ── External refs ─────────────────────────────────────────────────────
    private Transform _player;
    /// <summary>
    /// May be null, in which case LateUpdate hides the remote dot; SetRemote can replace it at any
    /// time.
    /// </summary>
    private Transform _remote;
    // ── UI ────────────────────────────────────────────────────────────────
    private GameObject   _panel;
    private RawImage     _mapImage;        // receives the RenderTexture
    /// <summary>
    /// Never moved after BuildDot. It stays at the panel center, which is where the player is
    /// because the camera rig follows the player.
    /// </summary>
    private RectTransform _playerDot;
    private RectTransform _remoteDot;
    private TextMeshProUGUI _hintLabel;

    // ── Camera stuff ──────────────────────────────────────────────────────
    private Camera        _mapCam;
    private RenderTexture _rt;
    private Transform     _camRig;

    /// <summary>
    /// Toggle flips this flag and sets the panel, the camera and the input flag from it; LateUpdate
    /// does nothing while it is false.
    /// </summary>
    private bool _open = false;

    /// <summary>
    /// The camera is created only on the first call, so later calls just swap the tracked
    /// references. A null cameraParent falls back to this object's root in CreateCamera.
    /// </summary>
    public void Initialize(Transform player, Transform remote, Transform cameraParent)
    {
        _player = player;
        _remote = remote;
        if (_mapCam == null) CreateCamera(cameraParent);
    }

    public void SetRemote(Transform remote)
    {
        _remote = remote;
    }

    public void Toggle()
    {
        _open = !_open;
        if (_panel != null) _panel.SetActive(_open);
        if (_mapCam != null) _mapCam.enabled = _open;
        // Sets the shared input flag to match the map state: true while the map is shown, false
        // after it closes.
        GameplayInput.TextInputActive = _open;
    }
    public bool IsOpen => _open;
    private void Awake() { BuildUI(); }

    private void OnDestroy()
    {
        // The texture and rig are created in code and the rig is parented elsewhere, so both are
        // released here explicitly.
        if (_rt != null) { _rt.Release(); Destroy(_rt); }
        if (_camRig != null) Destroy(_camRig.gameObject);
        // Resets the input flag if the map was open when destroyed, since only Toggle clears it
        // otherwise.
        if (_open) GameplayInput.TextInputActive = false;
    }

    private void Update()
    {
        var kb = Keyboard.current;
        // With no keyboard device the map cannot be toggled this frame.
        if (kb == null) return;
        if (kb.mKey.wasPressedThisFrame) Toggle();
    }

    // Each frame position the camera rig directly above the player so it
    // always shows the area around the player.
    private void LateUpdate()
    {
        // Skipped while closed, so the rig stays wherever it was last placed.
        if (!_open || _mapCam == null || _player == null) return;

        Vector3 pp = _player.position;
        _camRig.position = new Vector3(pp.x, pp.y + CAM_HEIGHT_METERS, pp.z);
        // Camera looks straight down (top-down map)
        _camRig.rotation = Quaternion.Euler(90f, 0f, 0f);

        // Position remote dot
        if (_remoteDot != null)
        {
            if (_remote != null)
            {
                // Only x and z are used: with the camera pitched 90° about x, world +x is map
                // right and world +z is map up.
                Vector3 diff = _remote.position - _player.position;
                // Fraction of the 1000 m view per world meter.
                float invSpan = 1f / (ORTHO_SIZE_METERS * 2f);
                // Convert world offset into panel-pixel offset
                float panelW = _mapImage != null
                    ? _mapImage.rectTransform.rect.width
                    : Screen.width;
                float panelH = _mapImage != null
                    ? _mapImage.rectTransform.rect.height
                    : Screen.height;
                // Example: a remote 250 m east on an 800 px wide image gives 250 × 0.001 × 800 =
                // 200 px right of center.
                float px = diff.x * invSpan * panelW;
                float py = diff.z * invSpan * panelH;
                // Clamping to half the size minus one dot pins an out-of-range remote to the edge
                // in its direction; for an 800 px width the limit is ±386 px.
                float hw = panelW * 0.5f - DOT_SIZE_PX;
                float hh = panelH * 0.5f - DOT_SIZE_PX;
                px = Mathf.Clamp(px,  -hw, hw);
                py = Mathf.Clamp(py,  -hh, hh);
                _remoteDot.anchoredPosition = new Vector2(px, py);
                _remoteDot.gameObject.SetActive(true);
            }
            else
            {
                _remoteDot.gameObject.SetActive(false);
            }
        }
    }

    // ── Camera ────────────────────────────────────────────────────────────
    private void CreateCamera(Transform parent)
    {
        // Keeps the rig parented even when Initialize receives null.
        if (parent == null) parent = transform.root;

        // Rig
        _camRig = new GameObject("FullMapCameraRig").transform;
        _camRig.SetParent(parent, false);

        var camGo = new GameObject("FullMapCamera");
        camGo.transform.SetParent(_camRig, false);

        _mapCam = camGo.AddComponent<Camera>();
        _mapCam.orthographic            = true;
        _mapCam.orthographicSize        = ORTHO_SIZE_METERS;
        _mapCam.clearFlags              = CameraClearFlags.SolidColor;
        _mapCam.backgroundColor         = new Color(0.04f, 0.06f, 0.10f, 1f);
        // Render only the minimap road layer (layer 8 if it is not defined)
        int minimapRoad = LayerMask.NameToLayer("MinimapRoad");
        // NameToLayer returns -1 for an undefined name, so the mask then falls back to layer 8
        // alone.
        _mapCam.cullingMask = (minimapRoad >= 0 ? (1 << minimapRoad) : (1 << 8));
        _mapCam.nearClipPlane           = 0.5f;
        _mapCam.farClipPlane            = 1200f;
        _mapCam.depth                   = -9;   // render before HUD cameras
        _mapCam.allowMSAA               = false;
        _mapCam.allowHDR                = false;

        // Output texture
        _rt = new RenderTexture(RT_SIZE, RT_SIZE, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            name        = "FullMapRT",
            filterMode  = FilterMode.Bilinear,
            antiAliasing = 1,
        };
        // Allocated up front so the camera and the RawImage share a texture that is ready to use.
        _rt.Create();
        _mapCam.targetTexture = _rt;

        // URP needs an AdditionalCameraData
        var urpData = camGo.GetComponent<UniversalAdditionalCameraData>();
        // Reuses an existing component if there is one, then turns off post-processing, shadows
        // and the extra depth and color textures for this camera.
        if (urpData == null) urpData = camGo.AddComponent<UniversalAdditionalCameraData>();
        urpData.renderType            = CameraRenderType.Base;
        urpData.renderPostProcessing  = false;
        urpData.renderShadows         = false;
        urpData.requiresDepthTexture  = false;
        urpData.requiresColorTexture  = false;

        // Hook texture into the panel
        if (_mapImage != null) _mapImage.texture = _rt;

        _mapCam.enabled = false;   // off until Toggle
    }

    /// <summary>
    /// Creates the whole overlay hierarchy in code under this object. If no parent Canvas or
    /// UICanvas object is found, it returns early and leaves _panel and the dots null, which Toggle
    /// and LateUpdate check for.
    /// </summary>
    private void BuildUI()
    {
        var canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            var cgo = GameObject.Find("UICanvas");
            if (cgo != null) canvas = cgo.GetComponent<Canvas>();
        }
        if (canvas == null) return;

        // Ensure the FullMapView GameObject has a RectTransform that fills the screen
        // so child RectTransform anchors relative to the Canvas correctly.
        var viewRT = gameObject.AddComponent<RectTransform>();
        viewRT.anchorMin = Vector2.zero;
        viewRT.anchorMax = Vector2.one;
        viewRT.offsetMin = Vector2.zero;
        viewRT.offsetMax = Vector2.zero;

        // Add our own overlay Canvas so we sit above the game HUD.
        var overlayCanvas = gameObject.AddComponent<Canvas>();
        // An override sorting order of 200 draws this Canvas above canvases with a lower order.
        overlayCanvas.overrideSorting = true;
        overlayCanvas.sortingOrder = 200;

        _panel = new GameObject("FullMapPanel");
        _panel.transform.SetParent(transform, false);
        var panelRT = _panel.AddComponent<RectTransform>();
        panelRT.anchorMin = Vector2.zero; panelRT.anchorMax = Vector2.one;
        panelRT.offsetMin = Vector2.zero; panelRT.offsetMax = Vector2.zero;
        // Mostly opaque black backdrop behind the map image.
        _panel.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.88f);

        // Map image (fills panel)
        var mapGo = new GameObject("MapImage");
        mapGo.transform.SetParent(_panel.transform, false);
        var mapRT = mapGo.AddComponent<RectTransform>();
        mapRT.anchorMin = Vector2.zero; mapRT.anchorMax = Vector2.one;
        // The 60 px inset is the same on every side, so the image center matches the panel center
        // where the dots are anchored.
        mapRT.offsetMin = new Vector2(60f, 60f);
        mapRT.offsetMax = new Vector2(-60f, -60f);
        _mapImage = mapGo.AddComponent<RawImage>();
        if (_rt != null) _mapImage.texture = _rt;

        // Player dot
        _playerDot = BuildDot(_panel.transform,
            new Color(0.10f, 0.90f, 1f, 1f), DOT_SIZE_PX, Vector2.zero);

        // Remote dot
        _remoteDot = BuildDot(_panel.transform,
            new Color(1f, 0.55f, 0.1f, 1f), DOT_SIZE_PX, Vector2.zero);
        // Hidden until LateUpdate has a remote to place.
        if (_remoteDot != null) _remoteDot.gameObject.SetActive(false);

        // Hint
        var hintGo = new GameObject("Hint");
        hintGo.transform.SetParent(_panel.transform, false);
        var hintRT = hintGo.AddComponent<RectTransform>();
        hintRT.anchorMin = new Vector2(0.5f, 0f); hintRT.anchorMax = new Vector2(0.5f, 0f);
        hintRT.pivot     = new Vector2(0.5f, 0f);
        hintRT.sizeDelta = new Vector2(300f, 32f);
        hintRT.anchoredPosition = new Vector2(0f, 16f);
        _hintLabel = hintGo.AddComponent<TextMeshProUGUI>();
        _hintLabel.text = "[ M ] Close Map";
        _hintLabel.fontSize = 13f;
        _hintLabel.color = new Color(0.6f, 0.65f, 0.7f, 0.85f);
        _hintLabel.alignment = TextAlignmentOptions.Center;

        // Legend
        BuildLegend(_panel.transform);

        // Starts closed, matching the initial value of _open.
        _panel.SetActive(false);
    }

    /// <summary>
    /// Centered anchors and pivot make anchoredPosition an offset from the panel center, the space
    /// LateUpdate writes into.
    /// </summary>
    private RectTransform BuildDot(Transform parent, Color color, float size, Vector2 offset)
    {
        var go = new GameObject("Dot");
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        // Anchor to the same reference point as the map (center of the map view)
        rt.anchorMin        = new Vector2(0.5f, 0.5f);
        rt.anchorMax        = new Vector2(0.5f, 0.5f);
        rt.pivot            = new Vector2(0.5f, 0.5f);
        rt.sizeDelta        = new Vector2(size, size);
        rt.anchoredPosition = offset;
        var img = go.AddComponent<Image>();
        img.sprite = MinimapController.CreateCircleMaskSprite(32);
        img.color  = color;
        return rt;
    }

    /// <summary>
    /// Fixed box in the bottom-right corner, inset 16 px, sized for the two rows added below.
    /// </summary>
    private void BuildLegend(Transform parent)
    {
        var go = new GameObject("Legend");
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(1f, 0f); rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot     = new Vector2(1f, 0f);
        rt.sizeDelta = new Vector2(140f, 50f);
        rt.anchoredPosition = new Vector2(-16f, 16f);
        go.AddComponent<Image>().color = new Color(0.03f, 0.04f, 0.08f, 0.75f);

        // These colors repeat the dot colors in BuildUI, so the two places must change together.
        AddLegendRow(go.transform, new Color(0.10f, 0.90f, 1f, 1f), "You", 0);
        AddLegendRow(go.transform, new Color(1f, 0.55f, 0.10f, 1f), "Friend", 1);
    }

    private void AddLegendRow(Transform parent, Color dotColor, string label, int row)
    {
        float rowH = 20f;
        // Rows step down from the top edge: row 0 sits at y = -8 and row 1 at -28.
        float y    = -8f - row * rowH;

        var dgo = new GameObject("LegendDot_" + label);
        dgo.transform.SetParent(parent, false);
        var drt = dgo.AddComponent<RectTransform>();
        drt.anchorMin = new Vector2(0f, 1f); drt.anchorMax = new Vector2(0f, 1f);
        drt.pivot = new Vector2(0f, 1f); drt.sizeDelta = new Vector2(10f, 10f);
        drt.anchoredPosition = new Vector2(10f, y);
        var img = dgo.AddComponent<Image>();
        img.sprite = MinimapController.CreateCircleMaskSprite(16);
        img.color = dotColor;

        var tgo = new GameObject("LegendText_" + label);
        tgo.transform.SetParent(parent, false);
        var trt = tgo.AddComponent<RectTransform>();
        trt.anchorMin = new Vector2(0f, 1f); trt.anchorMax = new Vector2(1f, 1f);
        trt.pivot = new Vector2(0f, 1f); trt.sizeDelta = new Vector2(0f, 18f);
        // The text starts at x = 26, clear of the 10 px dot placed at x = 10, and sits 1 px lower
        // than the dot.
        trt.anchoredPosition = new Vector2(26f, y - 1f);
        var t = tgo.AddComponent<TextMeshProUGUI>();
        t.text = label; t.fontSize = 11f;
        t.color = new Color(0.8f, 0.82f, 0.85f, 1f);
        t.alignment = TextAlignmentOptions.TopLeft;
        t.raycastTarget = false;
    }
}
