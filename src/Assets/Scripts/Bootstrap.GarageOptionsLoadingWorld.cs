/*
 * Part of the Bootstrap component that builds and drives the garage car preview, the options menu,
 * the loading screen and the game world objects. The garage draws one car into an offscreen render
 * texture, using its own camera and three lights parked away from the origin. Navigating wraps the
 * selected index, respawns the preview and refreshes the labels and stat bars. Selecting writes
 * the choice to GameSettings and rebuilds the player car. The options menu edits GameSettings
 * through a switch keyed on the highlighted row and redraws every row after each change, while the
 * loading screen is built hidden and then driven through SetLoadingProgress.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using TMPro;

public partial class Bootstrap : MonoBehaviour
{
    // === GARAGE ===

    private void SetupGaragePreview()
    {
        // The texture is 1024x512 with a 16-bit depth buffer and 2x MSAA. Create allocates it now,
        // so ForceGaragePreviewRender can draw into it straight away.
        garageRT = new RenderTexture(1024, 512, 16, RenderTextureFormat.ARGB32);
        garageRT.antiAliasing = 2;
        garageRT.Create();

        garagePreviewRoot = new GameObject("GaragePreviewRoot");
        // The root is placed at (500, -100, 500) to keep the preview rig apart from the world near
        // the origin. It starts inactive, so its camera and lights do nothing until the garage
        // shows it or a render is forced.
        garagePreviewRoot.transform.position = new Vector3(500f, -100f, 500f);
        garagePreviewRoot.SetActive(false);

        // Camera — close-up
        var camGo = new GameObject("GarageCam");
        camGo.transform.SetParent(garagePreviewRoot.transform, false);
        camGo.transform.localPosition = new Vector3(9.5f, 3f, 5.5f);
        // LookAt takes a world point, so the target is built from the root's world position, which
        // is already set above. The 0.1 offset aims just above the car's pivot.
        camGo.transform.LookAt(garagePreviewRoot.transform.position + new Vector3(0f, 0.1f, 0f));
        garageCamera = camGo.AddComponent<Camera>();
        garageCamera.targetTexture = garageRT;
        garageCamera.clearFlags = CameraClearFlags.SolidColor;
        // The clear colour has zero alpha, so pixels with no geometry stay transparent and
        // whatever UI shows the texture can put a background behind the car.
        garageCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        // The camera sits about 11.4 units from the root (the square root of 9.5² + 3² + 5.5² =
        // 129.5). A narrow 28° view at that distance frames a single car closely.
        garageCamera.fieldOfView = 28f;
        garageCamera.nearClipPlane = 0.1f;
        garageCamera.farClipPlane = 100f;
        garageCamera.depth = -10f;
        // URP: ensure camera data is configured so it renders via URP pipeline
        garageCamera.allowHDR = false;
        garageCamera.enabled = true;
        // A mask of -1 sets every layer bit, so the camera draws anything inside its frustum up to
        // the 100-unit far plane, not just the preview car.
        garageCamera.cullingMask = -1; // everything
        // The URP camera data makes this a standalone Base camera with post-processing off, so it
        // renders by itself into the texture.
        var garageCamData = camGo.AddComponent<UniversalAdditionalCameraData>();
        if (garageCamData != null)
        {
            garageCamData.renderType = CameraRenderType.Base;
            garageCamData.renderPostProcessing = false;
        }

        // Key light
        var lightGo = new GameObject("GarageLight");
        lightGo.transform.SetParent(garagePreviewRoot.transform, false);
        lightGo.transform.localPosition = new Vector3(1f, 4f, 2f);
        lightGo.transform.LookAt(garagePreviewRoot.transform.position);
        var light = lightGo.AddComponent<Light>();
        // For a directional light only the rotation matters. The local position exists just so
        // LookAt gives the direction toward the root.
        light.type = LightType.Directional;
        light.color = new Color(1f, 0.85f, 0.65f);
        light.intensity = 1.8f;

        // Fill light
        var fillGo = new GameObject("GarageFillLight");
        fillGo.transform.SetParent(garagePreviewRoot.transform, false);
        fillGo.transform.localPosition = new Vector3(-3f, 2f, -1f);
        fillGo.transform.LookAt(garagePreviewRoot.transform.position);
        var fillLight = fillGo.AddComponent<Light>();
        fillLight.type = LightType.Directional;
        // A cool, weak fill light from the opposite side softens the shadows left by the warm key
        // light.
        fillLight.color = new Color(0.4f, 0.6f, 0.9f);
        fillLight.intensity = 0.5f;

        // Rim light behind
        var rimGo = new GameObject("GarageRimLight");
        rimGo.transform.SetParent(garagePreviewRoot.transform, false);
        rimGo.transform.localPosition = new Vector3(-2f, 2f, 4f);
        rimGo.transform.LookAt(garagePreviewRoot.transform.position);
        var rimLight = rimGo.AddComponent<Light>();
        rimLight.type = LightType.Directional;
        rimLight.color = new Color(1f, 0.65f, 0.3f);
        rimLight.intensity = 0.4f;
    }

    private void SpawnGaragePreviewCar()
    {
        // SetupGaragePreview must have run first; without the root there is nowhere to parent the
        // car.
        if (garagePreviewRoot == null) return;

        if (garageCarPreview != null)
        {
            // The previous model is destroyed and the field cleared, so exactly one preview car
            // hangs under the root.
            UnityEngine.Object.Destroy(garageCarPreview);
            garageCarPreview = null;
        }

        // Style 0 is built procedurally by CarModelBuilder, and every other index comes from
        // CarVisualFactory.
        if (garageSelectedIndex == 0)
        {
            // Procedural model — use MeshFilter/MeshRenderer so it shows in Scene view
            garageCarPreview = new GameObject("PreviewCar");
            garageCarPreview.transform.SetParent(garagePreviewRoot.transform, false);
            garageCarPreview.transform.localPosition = Vector3.zero;
            // Both branches use the same 2° nose tilt and garageCarRotation yaw, so switching cars
            // keeps the viewing angle.
            garageCarPreview.transform.localRotation = Quaternion.Euler(2f, garageCarRotation, 0f);
            garageCarPreview.AddComponent<MeshFilter>();
            // Disable renderer until model is ready
            var mr = garageCarPreview.AddComponent<MeshRenderer>();
            mr.enabled = false;
            garageCarPreview.AddComponent<BoxCollider>();
            Color paint = new Color(0.55f, 0.08f, 0.06f);
            CarModelBuilder.Build(garageCarPreview, paint);
        }
        else
        {
            // If the factory returns null, garageCarPreview stays null and the forced render below
            // runs with no car in the rig.
            garageCarPreview = CarVisualFactory.InstantiateVehicle(garageSelectedIndex, garagePreviewRoot.transform);
            if (garageCarPreview != null)
            {
                garageCarPreview.transform.localPosition = Vector3.zero;
                garageCarPreview.transform.localRotation = Quaternion.Euler(2f, garageCarRotation, 0f);
            }
        }

        // The texture is rendered at once so it shows the new car even while the root is inactive.
        ForceGaragePreviewRender();
    }

    /// <summary>
    /// Sources are tried in order: Resources root, then Resources/Textures, then a PNG under
    /// Application.dataPath, then a generated texture. The method therefore never returns null.
    /// </summary>
    private Texture2D LoadGarageBackgroundTexture()
    {
        var tex = Resources.Load<Texture2D>("garage-bg-1");
        if (tex != null) return tex;

        tex = Resources.Load<Texture2D>("Textures/garage-bg-1");
        if (tex != null) return tex;

        // Last resort: try file on disk
        try
        {
            string path = System.IO.Path.Combine(Application.dataPath, "In", "Source", "garage-bg-1.png");
            if (System.IO.File.Exists(path))
            {
                byte[] bytes = System.IO.File.ReadAllBytes(path);
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image's dimensions.
                var loadTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                loadTex.LoadImage(bytes);
                loadTex.wrapMode = TextureWrapMode.Clamp;
                return loadTex;
            }
        }
        catch (System.Exception e)
        {
            // Any IO or decode exception is logged and falls through to the generated gradient
            // rather than propagating.
            Debug.LogWarning("[Garage] Background file fallback failed: " + e.Message);
        }

        // Absolute fallback: solid dark gradient texture (garage scene colour)
        var fallback = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        Color top = new Color(0.12f, 0.11f, 0.16f, 1f);
        Color mid = new Color(0.20f, 0.18f, 0.24f, 1f);
        Color bot = new Color(0.08f, 0.08f, 0.10f, 1f);
        Color[] px = new Color[16];
        for (int y = 0; y < 4; y++)
        {
            Color c = y == 0 ? bot : y == 1 ? mid : y == 2 ? mid : top;
            for (int x = 0; x < 4; x++) px[y * 4 + x] = c;
        }
        fallback.SetPixels(px);
        // Apply uploads the pixels to the GPU; false skips mipmap generation, which this texture
        // was created without anyway.
        fallback.Apply(false);
        fallback.wrapMode = TextureWrapMode.Clamp;
        return fallback;
    }

    /// <summary>
    /// Renders a single frame on demand. The texture is recreated if it was lost, the root is
    /// briefly activated so its objects are visible, and the camera renders once.
    /// </summary>
    private void ForceGaragePreviewRender()
    {
        if (garagePreviewRoot == null || garageCamera == null || garageRT == null) return;
        if (!garageRT.IsCreated()) garageRT.Create();

        bool wasActive = garagePreviewRoot.activeSelf;
        if (!wasActive) garagePreviewRoot.SetActive(true);
        garageCamera.enabled = true;
        garageCamera.targetTexture = garageRT;
        garageCamera.Render();
        // The root is deactivated again only if it was inactive before and the garage panel is not
        // showing. For example, a call from SpawnGaragePreviewCar while the garage is open leaves
        // the root active.
        if (!wasActive && garagePanel != null && !garagePanel.activeSelf)
            garagePreviewRoot.SetActive(false);
    }

    private void CloseGarage()
    {
        // garagePanel is not null-checked here. Hiding the root as well stops the preview camera
        // and lights.
        garagePanel.SetActive(false);
        if (garagePreviewRoot != null) garagePreviewRoot.SetActive(false);
    }

    private void GarageNavigate(int dir)
    {
        int count = GameSettings.CarStyleNames.Length;
        // Adding count keeps the left operand non-negative, because C#'s % keeps the dividend's
        // sign. For example, with nine styles, index 0 and dir -1 give (0 - 1 + 9) % 9 = 8,
        // wrapping to the last style.
        garageSelectedIndex = (garageSelectedIndex + dir + count) % count;

        SpawnGaragePreviewCar();
        UpdateGarageDisplay();
    }

    private void GarageSelect()
    {
        // Apply selected car and return to menu
        GameSettings.CarStyle = garageSelectedIndex;
        // RebuildSelected receives no index, so the style must be written to GameSettings before
        // the rebuild runs.
        RebuildPlayerCarVisual();
        CloseGarage();
    }

    private void UpdateGarageDisplay()
    {
        // The name lookup is not clamped, so garageSelectedIndex must be a valid CarStyleNames
        // index. The stats lookup below clamps separately.
        string carName = GameSettings.CarStyleNames[garageSelectedIndex];

        if (garageCarName != null)
            garageCarName.text = carName;

        // Car stats per style
        float[][] carStats = {
            new float[]{ 0.70f, 0.60f, 0.70f, 0.60f },
            new float[]{ 0.60f, 0.50f, 0.60f, 0.50f },
            new float[]{ 0.50f, 0.70f, 0.70f, 0.60f },
            new float[]{ 0.40f, 0.40f, 0.50f, 0.50f },
            new float[]{ 0.90f, 0.80f, 0.80f, 0.70f },
            new float[]{ 0.70f, 0.60f, 0.60f, 0.70f },
            new float[]{ 0.50f, 0.50f, 0.50f, 0.50f },
            new float[]{ 0.30f, 0.20f, 0.30f, 0.40f },
            new float[]{ 0.30f, 0.20f, 0.30f, 0.40f },
        };
        string[] classes = { "D", "C", "B", "A", "S" };

        // Each row holds top speed, acceleration, handling and braking in the order of statNames.
        // Indices past the table reuse its last row.
        var stats = carStats[Mathf.Clamp(garageSelectedIndex, 0, carStats.Length - 1)];
        float avgStat = (stats[0] + stats[1] + stats[2] + stats[3]) / 4f;
        // The class is the mean stat divided into 0.2-wide bands. For example, row 3 averages (0.4
        // + 0.4 + 0.5 + 0.5) / 4 = 0.45, giving 0.45 / 0.2 = 2.25, which floors to 2, which is
        // "B".
        int classIdx = Mathf.Clamp(Mathf.FloorToInt(avgStat / 0.2f), 0, classes.Length - 1);

        if (garageCarClass != null)
            garageCarClass.text = "CLASS  " + classes[classIdx];

        // Update stat bars — show as number bars
        string[] statNames = { "TOP SPEED", "ACCELERATION", "HANDLING", "BRAKING" };
        for (int i = 0; i < garageStatBars.Length && i < statNames.Length; i++)
        {
            // Each bar has ten cells. A stat of 0.7 rounds to 7 filled blocks followed by 3 light
            // ones.
            int filled = Mathf.RoundToInt(stats[i] * 10f);
            string bar = new string('█', filled) + new string('░', 10 - filled);
            garageStatBars[i].text = statNames[i] + "  <color=#F0A020>" + bar;
        }

        // Update car slot highlights
        if (garageCarSlotBgs != null)
        {
            for (int i = 0; i < garageCarSlotBgs.Length; i++)
            {
                if (garageCarSlotBgs[i] != null)
                {
                    // Only the slot matching the selected index is highlighted; null slots are
                    // skipped.
                    garageCarSlotBgs[i].color = (i == garageSelectedIndex) ? BTN_ACTIVE : BTN_NORMAL;
                }
            }
        }

        if (garageCenterLabel != null)
            garageCenterLabel.text = carName;
    }

    private void OnOptionsClicked()
    {
        optionsPanel.SetActive(true);
        // Opening the menu always starts the highlight on the first row.
        optionsSelectedIndex = 0;
        UpdateOptionsDisplay();
    }

    // === OPTIONS ===

    private void BuildOptionsPanel()
    {
        optionsPanel = new GameObject("OptionsPanel");
        // Because the panel is parented under menuPanel, hiding the menu hides the options too.
        // Stretch anchors with a zero sizeDelta make it fill the parent.
        optionsPanel.transform.SetParent(menuPanel.transform, false);
        var rt = optionsPanel.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;

        var panelBg = optionsPanel.AddComponent<Image>();
        panelBg.color = new Color(0f, 0f, 0f, 0.92f);

        MakeText(optionsPanel.transform, "Title", "OPTIONS", 40, new Color(1f, 0.85f, 0.2f), FontStyles.Bold,
            new Vector2(0.5f, 0.78f), new Vector2(400, 60));

        // Help text above options
        MakeText(optionsPanel.transform, "Hint", "< >  Adjust   |   Enter / A  Select   |   Esc / B  Back", 13,
            new Color(1f,1f,1f,0.35f), FontStyles.Normal, new Vector2(0.5f, 0.18f), new Vector2(500, 25));

        optionsLabels = new TextMeshProUGUI[OPTIONS_COUNT];
        optionsBgs = new Image[OPTIONS_COUNT];
        // The loop reads labels[i], so OPTIONS_COUNT must not exceed the ten labels listed here.
        string[] labels = { "QUALITY", "MUSIC VOLUME", "SFX VOLUME", "CAMERA VIEW", "MINIMAP", "VOICE CHAT", "PTT MODE", "DEV CONSOLE", "DEV MODE", "BACK" };
        float startY = 0.72f;
        float spacing = 0.056f;

        for (int i = 0; i < OPTIONS_COUNT; i++)
        {
            // Rows step down from 0.72 by 0.056. The tenth row (BACK) lands at 0.72 - 9 × 0.056 =
            // 0.216, just above the hint at 0.18.
            float y = startY - i * spacing;
            var go = new GameObject("Opt_" + labels[i]);
            go.transform.SetParent(optionsPanel.transform, false);
            var rect = go.AddComponent<RectTransform>();
            // With matching min and max anchors the row is point-anchored, so sizeDelta gives a
            // fixed 420x40 size that does not stretch with the screen.
            rect.anchorMin = new Vector2(0.5f, y); rect.anchorMax = new Vector2(0.5f, y);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(420, 40);

            var bg = go.AddComponent<Image>();
            bg.color = BTN_NORMAL;
            optionsBgs[i] = bg;

            var textGo = new GameObject("Label");
            textGo.transform.SetParent(go.transform, false);
            var tmp = textGo.AddComponent<TextMeshProUGUI>();
            tmp.text = labels[i];
            tmp.fontSize = 20;
            tmp.color = BTN_TEXT;
            tmp.alignment = TextAlignmentOptions.Midline;
            if (menuFont != null) tmp.font = menuFont;
            tmp.characterSpacing = 2f;
            var tmpRect = textGo.GetComponent<RectTransform>();
            // The label stretches to fill its row, so Midline alignment centres the text in the
            // button.
            tmpRect.anchorMin = Vector2.zero; tmpRect.anchorMax = Vector2.one;
            tmpRect.sizeDelta = Vector2.zero;

            optionsLabels[i] = tmp;
        }

        // The panel starts hidden; OnOptionsClicked is what shows it.
        optionsPanel.SetActive(false);
    }

    private void UpdateOptionsDisplay()
    {
        // Values run parallel to the names below, with an empty entry for BACK. The indices into
        // QualityNames and CameraViewNames rely on OptionsAdjust clamping Quality to 0..2 and
        // CameraView to 0..4.
        string[] values = {
            "<  " + GameSettings.QualityNames[GameSettings.Quality] + "  >",
            "<  " + Mathf.RoundToInt(GameSettings.MusicVolume * 100) + "%  >",
            "<  " + Mathf.RoundToInt(GameSettings.SfxVolume * 100) + "%  >",
            "<  " + GameSettings.CameraViewNames[GameSettings.CameraView] + "  >",
            "<  " + (GameSettings.ShowMinimap ? "ON" : "OFF") + "  >",
            "<  " + (GameSettings.VoiceChatEnabled ? "ON" : "OFF") + "  >",
            "<  " + (GameSettings.VoiceChatPushToTalk ? "PTT" : "OPEN MIC") + "  >",
            "<  " + (GameSettings.ShowDevConsole ? "ON" : "OFF") + "  >",
            "<  " + (GameSettings.DevMode ? "ON" : "OFF") + "  >",
            ""
        };
        string[] names = { "QUALITY", "MUSIC VOLUME", "SFX VOLUME", "CAMERA VIEW", "MINIMAP", "VOICE CHAT", "PTT MODE", "DEV CONSOLE", "DEV MODE", "BACK" };

        for (int i = 0; i < OPTIONS_COUNT; i++)
        {
            bool sel = (i == optionsSelectedIndex);
            optionsBgs[i].color = sel ? BTN_ACTIVE : BTN_NORMAL;
            optionsLabels[i].fontStyle = sel ? FontStyles.Bold : FontStyles.Normal;
            optionsLabels[i].fontSize = sel ? 22 : 20;
            // The first nine rows show a value next to their name; the tenth shows only its label.
            if (i < 9)
                optionsLabels[i].text = names[i] + "    " + values[i];
            else
                optionsLabels[i].text = names[i];
        }

        // The music volume is pushed to the source on every redraw, so each volume step is heard
        // immediately.
        if (musicSource != null)
            musicSource.volume = GameSettings.MusicVolume;
    }

    private void OptionsAdjust(int dir)
    {
        // dir is expected to be -1 or +1. The toggles ignore its sign, and rows with no case, such
        // as BACK, only redraw.
        switch (optionsSelectedIndex)
        {
            case 0:
                // Quality clamps at its ends instead of wrapping, so pressing right on the highest
                // level keeps it there.
                GameSettings.Quality = Mathf.Clamp(GameSettings.Quality + dir, 0, 2);
                if (state == GameState.Game)
                    ApplyCameraView();
                break;
            case 1:
                // Volume moves in steps of 0.1, clamped to 0..1. The display rounds to whole
                // percent, so float drift such as 0.7 + 0.1 still shows as 80%.
                GameSettings.MusicVolume = Mathf.Clamp01(GameSettings.MusicVolume + dir * 0.1f);
                break;
            case 2:
                GameSettings.SfxVolume = Mathf.Clamp01(GameSettings.SfxVolume + dir * 0.1f);
                break;
            case 3:
                // The 0..4 range matches the five cases mapped to camera modes in ApplyCameraView.
                GameSettings.CameraView = Mathf.Clamp(GameSettings.CameraView + dir, 0, 4);
                if (state == GameState.Game)
                    ApplyCameraView();
                break;
            case 4:
                GameSettings.ShowMinimap = !GameSettings.ShowMinimap;
                break;
            case 5:
                GameSettings.VoiceChatEnabled = !GameSettings.VoiceChatEnabled;
                // Voice changes are pushed to the voice system at once rather than waiting for the
                // menu to close.
                ApplyVoiceSettings();
                break;
            case 6:
                GameSettings.VoiceChatPushToTalk = !GameSettings.VoiceChatPushToTalk;
                ApplyVoiceSettings();
                break;
            case 7:
                GameSettings.ShowDevConsole = !GameSettings.ShowDevConsole;
                break;
            case 8:
                GameSettings.DevMode = !GameSettings.DevMode;
                break;
        }
        UpdateOptionsDisplay();
    }

    private void ApplyCameraView()
    {
        // Without the top-down camera controller there is nothing to switch, so even the
        // background is left unchanged.
        if (topDownCam == null) return;

        int view = GameSettings.CameraView;
        CameraMode mode;

        // BEV modes: 0=Close, 1=Normal, 2=Far — all top-down
        switch (view)
        {
            case 0: mode = CameraMode.TopClose; break;
            case 1: mode = CameraMode.TopNormal; break;
            case 2: mode = CameraMode.TopFar; break;
            case 3: mode = CameraMode.Chase; break;
            case 4: mode = CameraMode.Hood; break;
            // The default covers out-of-range stored values and gives mode a value on every path.
            default: mode = CameraMode.TopNormal; break;
        }

        // Update top-down base zoom when switching between BEV modes
        if (view <= 2)
            topDownCam.SetBaseZoom(GameSettings.CameraZoomSizes[view]);

        // Switch camera skybox/background for chase/hood modes
        if (mainCam != null)
        {
            // Chase and hood views look toward the horizon, so they use the skybox; the material
            // is only reassigned when it differs.
            if (view >= 3 && runtimeSkybox != null)
            {
                mainCam.clearFlags = CameraClearFlags.Skybox;
                if (RenderSettings.skybox != runtimeSkybox)
                    RenderSettings.skybox = runtimeSkybox;
            }
            else if (view >= 3)
            {
                // Fallback: solid blue sky if skybox material is missing
                mainCam.clearFlags = CameraClearFlags.SolidColor;
                mainCam.backgroundColor = new Color(0.6f, 0.72f, 0.82f);
            }
            else
            {
                // Top-down views: dark green background, no skybox
                mainCam.clearFlags = CameraClearFlags.SolidColor;
                // Top-down views never see the sky, so a flat colour is drawn behind the map
                // instead of the skybox.
                mainCam.backgroundColor = new Color(0.3f, 0.38f, 0.2f);
            }
        }

        // The mode is set last, after the zoom and background already match the new view.
        topDownCam.SetCameraMode(mode);
    }

    // === LOADING ===

    private void BuildLoadingScreen()
    {
        loadingPanel = new GameObject("LoadingPanel");
        // Unlike the options panel, this panel hangs from the canvas itself, so it stays visible
        // when the menu is hidden.
        loadingPanel.transform.SetParent(canvas.transform, false);
        var rt = loadingPanel.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;

        var bg = loadingPanel.AddComponent<Image>();
        if (loadingBackground != null)
        {
            bg.sprite = loadingBackground;
            bg.type = Image.Type.Simple;
            // The sprite is stretched to the full screen, and a white tint keeps its own colours.
            bg.preserveAspect = false;
            bg.color = Color.white;
        }
        else
        {
            bg.color = new Color(0.08f, 0.1f, 0.06f, 1f);
        }

        // Darkened bottom bar for text readability
        var barGo = new GameObject("BottomFade");
        barGo.transform.SetParent(loadingPanel.transform, false);
        var barRt = barGo.AddComponent<RectTransform>();
        // The dark band covers the bottom quarter of the screen, behind the status text, bar and
        // tip.
        barRt.anchorMin = new Vector2(0f, 0f); barRt.anchorMax = new Vector2(1f, 0.25f);
        barRt.sizeDelta = Vector2.zero;
        var barImg = barGo.AddComponent<Image>();
        barImg.color = new Color(0f, 0f, 0f, 0.7f);

        // Status text
        var statusGo = MakeText(loadingPanel.transform, "LoadStatus", "Initializing...", 22, new Color(0.95f, 0.95f, 0.9f), FontStyles.Normal,
            new Vector2(0.5f, 0.13f), new Vector2(700, 35));
        loadingStatusText = statusGo.GetComponent<TextMeshProUGUI>();

        // Progress bar background
        var pBarBg = new GameObject("ProgressBarBg");
        pBarBg.transform.SetParent(loadingPanel.transform, false);
        var pBgRt = pBarBg.AddComponent<RectTransform>();
        // The bar spans 15%–85% of the width and 6.5%–8.5% of the height.
        pBgRt.anchorMin = new Vector2(0.15f, 0.065f);
        pBgRt.anchorMax = new Vector2(0.85f, 0.085f);
        pBgRt.sizeDelta = Vector2.zero;
        var pBgImg = pBarBg.AddComponent<Image>();
        pBgImg.color = new Color(0.1f, 0.1f, 0.08f, 0.85f);

        // Border
        var borderGo = new GameObject("ProgressBarBorder");
        borderGo.transform.SetParent(loadingPanel.transform, false);
        var borderRt = borderGo.AddComponent<RectTransform>();
        borderRt.anchorMin = new Vector2(0.148f, 0.062f);
        borderRt.anchorMax = new Vector2(0.852f, 0.088f);
        borderRt.sizeDelta = Vector2.zero;
        var borderImg = borderGo.AddComponent<Image>();
        borderImg.color = new Color(0.35f, 0.55f, 0.2f, 0.6f);
        // The border is 0.002 larger on each side. Moving it to the background's sibling index
        // places it just before the background, so the background draws over it and only a thin
        // edge of border shows.
        borderGo.transform.SetSiblingIndex(pBarBg.transform.GetSiblingIndex());

        // Progress bar fill
        var pBarFill = new GameObject("ProgressBarFill");
        pBarFill.transform.SetParent(pBarBg.transform, false);
        var pFillRt = pBarFill.AddComponent<RectTransform>();
        // Min and max anchors start at the same x, so the fill begins with zero width.
        // SetLoadingProgress widens it by moving anchorMax.
        pFillRt.anchorMin = new Vector2(0.005f, 0.1f);
        pFillRt.anchorMax = new Vector2(0.005f, 0.9f);
        pFillRt.sizeDelta = Vector2.zero;
        pFillRt.pivot = new Vector2(0f, 0.5f);
        loadingProgressBar = pBarFill.AddComponent<Image>();
        loadingProgressBar.color = new Color(0.45f, 0.8f, 0.25f, 1f);

        // Percentage text
        var pctGo = MakeText(pBarBg.transform, "LoadPct", "0%", 14, new Color(1f, 1f, 1f, 0.9f), FontStyles.Bold,
            new Vector2(0.5f, 0.5f), new Vector2(100, 20));
        loadingPctText = pctGo.GetComponent<TextMeshProUGUI>();

        // Rotating tips
        string[] tips = {
            "Drive anywhere in the world using real map data",
            "Use ~ to open the developer console",
            "Scroll wheel to zoom in and out",
            "Camera pulls back as you accelerate",
            "Previously visited locations are saved"
        };
        // One tip is picked when the screen is built; Random.Range with integers excludes the
        // upper bound, so every index is valid.
        string tip = tips[Random.Range(0, tips.Length)];
        MakeText(loadingPanel.transform, "LoadTip", tip, 15, new Color(0.8f, 0.8f, 0.75f, 0.7f), FontStyles.Italic,
            new Vector2(0.5f, 0.035f), new Vector2(600, 25));

        // Voice status text (top area of loading screen)
        var voiceStatusGo = MakeText(loadingPanel.transform, "LoadVoiceStatus", "", 14, new Color(0.6f, 0.95f, 0.4f, 0.85f), FontStyles.Normal,
            new Vector2(0.5f, 0.96f), new Vector2(500, 24));
        loadingVoiceText = voiceStatusGo.GetComponent<TextMeshProUGUI>();

        // The panel is built hidden and stays so until loading begins.
        loadingPanel.SetActive(false);
    }

    private void SetLoadingProgress(float progress, string status = null)
    {
        progress = Mathf.Clamp01(progress);
        if (loadingProgressBar != null)
        {
            var rt = loadingProgressBar.GetComponent<RectTransform>();
            // For example, progress 0.5 gives anchorMax x = 0.005 + 0.495 = 0.5, and progress 1
            // gives 0.995, leaving an equal 0.005 margin at each end.
            rt.anchorMax = new Vector2(0.005f + progress * 0.99f, 0.9f);
        }
        if (loadingPctText != null)
            loadingPctText.text = Mathf.RoundToInt(progress * 100) + "%";
        // A null status keeps the previous message, so callers can update only the percentage.
        if (status != null && loadingStatusText != null)
            loadingStatusText.text = status;
    }

    // === WORLD & CAR ===

    private void BuildGameWorld()
    {
        // Only one dispatcher is created, even if the world is rebuilt.
        if (FindAnyObjectByType<MainThreadDispatcher>() == null)
        {
            var dispGo = new GameObject("MainThreadDispatcher");
            dispGo.AddComponent<MainThreadDispatcher>();
        }

        // All the map components share one root, so deactivating mapRoot switches off the whole
        // map pipeline together.
        mapRoot = new GameObject("MapRoot");
        osmFetcher = mapRoot.AddComponent<OSMDataFetcher>();
        mapRoot.AddComponent<MapillaryBuildingHeightEstimator>();
        mapRenderer = mapRoot.AddComponent<MapRenderer>();
        mapRoot.AddComponent<TerrainElevationFetcher>();
        mapRoot.AddComponent<MapillaryImageSampler>();
        // Set here too (MapStreamer.Initialize sets them after the seed render) so the seed's buildings get photos.
        mapRenderer.SetSatelliteLoader(mapRoot.AddComponent<SatelliteTileLoader>());
        mapRenderer.SetFacadeProjector(mapRoot.AddComponent<MapillaryFacadeProjector>());
        mapRoot.AddComponent<TerrainSectorBuilder>();
        mapRoot.AddComponent<RuntimeGameBridge>();
        mapStreamer = mapRoot.AddComponent<MapStreamer>();

        if (GameSettings.MapServerEnabled && FindAnyObjectByType<EmbeddedMapServer>() == null) // rebuilt on quit to menu; one server holds the port
        {
            var serverGo = new GameObject("EmbeddedMapServer");
            serverGo.AddComponent<EmbeddedMapServer>();
        }

        // CreatePrimitive gives the car a cube mesh, renderer and BoxCollider, which
        // CarVisualFactory then builds the chosen style onto.
        carObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
        carObject.name = "PlayerCar";
        carObject.transform.localScale = Vector3.one;
        carObject.transform.position = new Vector3(0, 0, 0);

        // The same dark red paint is used in RebuildPlayerCarVisual, so restyling keeps the
        // colour.
        Color paint = new Color(0.55f, 0.08f, 0.06f);
        CarVisualFactory.BuildSelected(carObject, paint);

        carController = carObject.AddComponent<CarController>();
        carObject.AddComponent<RouteNavigator>();
        // Both the car and the map are left inactive after building.
        carObject.SetActive(false);
        mapRoot.SetActive(false);
    }

    private void RebuildPlayerCarVisual()
    {
        // Before BuildGameWorld has created the car there is nothing to restyle, so the call
        // returns without doing anything.
        if (carObject == null) return;
        Color paint = new Color(0.55f, 0.08f, 0.06f);
        CarVisualFactory.RebuildSelected(carObject, paint);
    }
}
