/*
 * Builds every screen and the game world once in Start, then switches between them only through
 * ShowState, which turns panels on and off from a single GameState value. Control runs from the
 * timed intro to the menu; DRIVE opens the location overlay, and OnDriveClicked either hands off
 * to the host's multiplayer start or shows Loading and runs LoadMapData. LoadMapData geocodes the
 * place, snaps it to a grid of square tiles, downloads map data and, if enabled, elevation and
 * satellite imagery, then renders the world. It then seeds the streamer with the first tile,
 * places the car, wires the camera, minimap and console, and enters Game. A host then relays its
 * map state; a joiner waits for that relay and calls LoadMapData with the host's coordinates, and
 * the shared _loadInProgress flag stops a second load from starting while one runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// Bootstrap's main part: the fields the other partials share, Start building the one-scene UI
/// (intro, menu, location overlay, lobby, garage, options, loading, HUD, overlays, pause) and the
/// world, the screen state machine and the map load that takes the player into the game.
/// </summary>
public partial class Bootstrap : MonoBehaviour
{
    private const int OPTIONS_COUNT = 10;
    /// <summary>
    /// Edge of one map tile in degrees, used for both latitude and longitude: LoadMapData snaps the
    /// geocoded point to this grid and fetches a box reaching half of it to each side of the tile
    /// centre.
    /// </summary>
    private const double TILE_SIZE_DEG = 0.005;

    // ── Screens and state ──────────────────────────────────────────────────────
    private GameState state = GameState.Intro;
    /// <summary>
    /// Screen-space overlay canvas; BuildOverlays parents the chat and full-map views to it and
    /// attaches DevConsole to its GameObject, so it must exist before that build runs.
    /// </summary>
    private Canvas canvas;
    private TMP_FontAsset menuFont;
    private Sprite loadingBackground;
    private Material runtimeSkybox;
    private AudioSource musicSource;
    private GameObject introPanel;
    private GameObject menuPanel;
    private GameObject hudRoot;
    private GameObject pausePanel;
    private GameObject locationOverlay;
    private TMP_InputField locationInput;
    private TextMeshProUGUI locationMessage;
    private Transform locationHistoryRoot;
    /// <summary>
    /// Index into both menuActions and menuButtonBgs; UpdateMenuSelection paints that entry's
    /// background BTN_ACTIVE and all the others BTN_NORMAL.
    /// </summary>
    private int menuSelectedIndex;
    private int menuItemCount;
    private Action[] menuActions;
    private Image[] menuButtonBgs;
    private bool menuStickHeld;
    /// <summary>
    /// ShowState clears this for every state except Game, so leaving the game never leaves a pause
    /// flag behind.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// Indexes _pauseActions and _pauseBgs, which BuildOverlays fills in button order (RESUME, then
    /// QUIT TO MENU); ShowPauseMenu resets it to 0 each time.
    /// </summary>
    private int _pauseSelectedIndex;
    private Action[] _pauseActions;
    private Image[] _pauseBgs;
    /// <summary>
    /// True for the whole LoadMapData run and cleared on each of its exits (location not found,
    /// download failed, success); OnDriveClicked refuses to start while it is set, so two loads
    /// cannot overlap.
    /// </summary>
    private bool _loadInProgress;

    // ── HUD and overlays ───────────────────────────────────────────────────────
    private TextMeshProUGUI speedText;
    private TextMeshProUGUI roadNameText;
    private TextMeshProUGUI locationLabel;
    private TextMeshProUGUI voiceStatusText;
    private MinimapController minimap;
    private FullMapView fullMapView;
    private ChatHUD chatHUD;
    private DevConsole devConsole;
    private Camera mainCam;
    private TopDownCamera topDownCam;

    // ── Lobby ──────────────────────────────────────────────────────────────────
    private GameObject lobbyPanel, lobbyHostBtn, lobbyJoinBtn, lobbyConnectBtn, lobbyStartBtn, lobbyVoiceBtn;
    private TMP_InputField nameInput, lobbyCodeInput;
    private TextMeshProUGUI lobbyStatus, lobbyDiscoverStatus, lobbyVoiceStatus;
    private GameObject[] lobbyDiscoverButtons;
    private TextMeshProUGUI[] lobbyDiscoverLabels;
    private string[] lobbyDiscoverCodes;
    private Coroutine lobbyDiscoverRoutine;
    private bool lobbyDiscoverRequestInFlight;
    private bool lobbyDiscoverHttpBlocked;
    private string activeLobbyCode = "";

    // ── Network and voice ──────────────────────────────────────────────────────
    private Action<NetLobbyStateData> lobbyStateHandler;
    private Action<string> serverErrorHandler;
    private Action<NetPositionData> remotePositionHandler;
    private Action remotePeerDisconnectedHandler;
    private Action inGamePeerConnectedHandler;
    private VoiceChatManager voiceChat;
    private TextMeshProUGUI loadingVoiceText;
    private GameObject remoteCar;
    private RemoteCar remoteCarScript;

    // ── World ──────────────────────────────────────────────────────────────────
    private GameObject mapRoot;
    private GameObject carObject;
    private OSMDataFetcher osmFetcher;
    private MapRenderer mapRenderer;
    private MapStreamer mapStreamer;
    private CarController carController;

    // ── Garage ─────────────────────────────────────────────────────────────────
    private GameObject garagePanel, garagePreviewRoot, garageCarPreview;
    private Camera garageCamera;
    private RenderTexture garageRT;
    private int garageSelectedIndex;
    private float garageCarRotation;
    private TextMeshProUGUI garageCarName, garageCarClass, garageCenterLabel;
    private TextMeshProUGUI[] garageStatBars;
    private Image[] garageCarSlotBgs;
    private RawImage garagePreviewImage;

    // ── Options and loading ────────────────────────────────────────────────────
    private GameObject optionsPanel;
    private TextMeshProUGUI[] optionsLabels;
    private Image[] optionsBgs;
    private int optionsSelectedIndex;
    private GameObject loadingPanel;
    private Image loadingProgressBar;
    private TextMeshProUGUI loadingStatusText, loadingPctText;

    /// <summary>
    /// Order matters: the canvas and camera exist before the Build calls, every panel exists before
    /// ShowState toggles them, and BuildGameWorld has run before IntroSequence can lead to a load.
    /// </summary>
    private void Start()
    {
        var canvasGo = new GameObject("UICanvas");
        canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvasGo.AddComponent<CanvasScaler>();
        canvasGo.AddComponent<GraphicRaycaster>();
        // An EventSystem is added only when the scene has none, so UI clicks and selection work
        // without a second one competing.
        if (FindAnyObjectByType<EventSystem>() == null)
            new GameObject("EventSystem").AddComponent<EventSystem>();

        // menuFont, loadingBackground and runtimeSkybox stay null: the game ships no font, loading art or skybox.
        musicSource = gameObject.AddComponent<AudioSource>();
        musicSource.loop = true;
        // The volume is read from GameSettings once here.
        musicSource.volume = GameSettings.MusicVolume;

        var camGo = new GameObject("MainCamera");
        // The MainCamera tag is what Camera.main looks for.
        camGo.tag = "MainCamera";
        mainCam = camGo.AddComponent<Camera>();
        topDownCam = camGo.AddComponent<TopDownCamera>();

        BuildMenu();
        BuildLocationOverlay();
        BuildLobbyPanel();
        BuildGaragePanel();
        BuildOptionsPanel();
        BuildLoadingScreen();
        BuildHud();
        BuildOverlays();
        BuildGameWorld();
        BuildIntro();

        // Runs after all the builds so the intro is the only main panel showing; the location
        // overlay and pause panel hide themselves at the end of their own builds.
        ShowState(GameState.Intro);
        StartCoroutine(IntroSequence());
    }

    private void OnDestroy()
    {
        // Ends any multiplayer session when the Bootstrap object is destroyed, the same call
        // QuitToMenu makes.
        CleanupMultiplayerSession(true);
    }

    // =========================================================================
    //  Building the screens
    // =========================================================================

    private void BuildIntro()
    {
        introPanel = MakePanel("IntroPanel");
        introPanel.AddComponent<Image>().color = Color.black;
        MakeText(introPanel.transform, "Title", "OSMTA", 96, new Color(1f, 0.85f, 0.2f), FontStyles.Bold,
            new Vector2(0.5f, 0.6f), new Vector2(900, 140));
        MakeText(introPanel.transform, "Subtitle", "Drive anywhere on real OpenStreetMap data", 26, BTN_TEXT,
            FontStyles.Italic, new Vector2(0.5f, 0.48f), new Vector2(900, 50));
        MakeText(introPanel.transform, "Hint", "Press any key", 20, new Color(1f, 1f, 1f, 0.6f), FontStyles.Normal,
            new Vector2(0.5f, 0.2f), new Vector2(600, 40));
    }

    private IEnumerator IntroSequence()
    {
        yield return new WaitForSeconds(3f);
        // The state check keeps the timer from pulling the player back to the menu if the state
        // has already moved on within the 3 seconds.
        if (state == GameState.Intro)
            ShowState(GameState.Menu);
    }

    private void BuildMenu()
    {
        menuPanel = MakePanel("MenuPanel");
        menuPanel.AddComponent<Image>().color = new Color(0.05f, 0.07f, 0.05f, 1f);
        MakeText(menuPanel.transform, "Title", "OSMTA", 72, new Color(1f, 0.85f, 0.2f), FontStyles.Bold,
            new Vector2(0.5f, 0.82f), new Vector2(800, 110));

        // labels and menuActions are parallel arrays: entry i gives the button text, its
        // background slot and its action, so an item must be added to both in the same place.
        string[] labels = { "DRIVE", "ONLINE", "GARAGE", "OPTIONS", "QUIT" };
        menuActions = new Action[] { OnMenuDrive, OnOnlineClicked, OnGarageClicked, OnOptionsClicked, Application.Quit };
        menuItemCount = labels.Length;
        menuButtonBgs = new Image[menuItemCount];
        for (int i = 0; i < menuItemCount; i++)
        {
            // The copy gives each lambda its own index; capturing i itself would make every button
            // see the loop's final value.
            int index = i;
            // Buttons step down 0.09 of the screen height: DRIVE at 0.62, ONLINE 0.53, GARAGE
            // 0.44, OPTIONS 0.35, QUIT 0.26; a click first moves the highlight to its own index,
            // then runs the action.
            MakeSimpleButton(menuPanel.transform, labels[i], BTN_NORMAL, new Vector2(0.5f, 0.62f - i * 0.09f),
                new Vector2(320, 60), () => { menuSelectedIndex = index; UpdateMenuSelection(); menuActions[index]?.Invoke(); });
            // The lookup depends on the button's GameObject being named "Btn_" plus its label
            // directly under menuPanel; with two identical labels it would return the first.
            menuButtonBgs[i] = menuPanel.transform.Find("Btn_" + labels[i]).GetComponent<Image>();
        }
        UpdateMenuSelection();
    }

    private void UpdateMenuSelection()
    {
        for (int i = 0; i < menuItemCount; i++)
            menuButtonBgs[i].color = i == menuSelectedIndex ? BTN_ACTIVE : BTN_NORMAL;
    }

    private void OnMenuDrive()
    {
        // A solo drive clears both flags so OnDriveClicked takes the local load path instead of
        // the host start.
        GameSettings.IsMultiplayer = false;
        GameSettings.IsHost = false;
        ShowLocationOverlay("");
    }

    /// <summary>Shows the location overlay over the menu with a message (empty for none).</summary>
    private void ShowLocationOverlay(string message)
    {
        // ShowState(Menu) hides the overlay, so the state switch has to come before the overlay is
        // turned on here.
        if (state != GameState.Menu) ShowState(GameState.Menu);
        locationOverlay.SetActive(true);
        locationMessage.text = message;
        RefreshLocationHistory();
        // Select plus ActivateInputField puts the caret in the field, so typing goes straight into
        // it.
        locationInput.Select();
        locationInput.ActivateInputField();
    }

    private void BuildLocationOverlay()
    {
        locationOverlay = MakePanel("LocationOverlay");
        locationOverlay.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.92f);
        MakeText(locationOverlay.transform, "Title", "WHERE DO YOU WANT TO DRIVE?", 36, new Color(1f, 0.85f, 0.2f),
            FontStyles.Bold, new Vector2(0.5f, 0.8f), new Vector2(900, 60));
        // Prefilled with the last selected location.
        locationInput = MakeInputField(locationOverlay.transform, GameSettings.SelectedLocation,
            "City, street or place...", new Vector2(0.5f, 0.68f), new Vector2(600, 50));
        locationMessage = MakeText(locationOverlay.transform, "Message", "", 20, new Color(1f, 0.5f, 0.4f),
            FontStyles.Normal, new Vector2(0.5f, 0.61f), new Vector2(800, 34)).GetComponent<TextMeshProUGUI>();
        MakeSimpleButton(locationOverlay.transform, "DRIVE", new Color(0.2f, 0.6f, 0.3f),
            new Vector2(0.5f, 0.53f), new Vector2(220, 55), OnDriveClicked);
        MakeText(locationOverlay.transform, "RecentTitle", "RECENT LOCATIONS", 18, new Color(0.7f, 0.7f, 0.7f),
            FontStyles.Normal, new Vector2(0.5f, 0.45f), new Vector2(400, 30));
        // The container fills 30–70 % of the width and 8–42 % of the height; the
        // VerticalLayoutGroup stacks the recent-location buttons 6 units apart, overriding the
        // positions RefreshLocationHistory passes.
        var history = new GameObject("RecentLocations");
        history.transform.SetParent(locationOverlay.transform, false);
        var hrt = history.AddComponent<RectTransform>();
        hrt.anchorMin = new Vector2(0.3f, 0.08f);
        hrt.anchorMax = new Vector2(0.7f, 0.42f);
        hrt.sizeDelta = Vector2.zero;
        var layout = history.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 6f;
        locationHistoryRoot = history.transform;
        // Starts hidden; ShowLocationOverlay opens it.
        locationOverlay.SetActive(false);
    }

    /// <summary>Rebuilds the recent-location buttons; each one puts its name into the location field.</summary>
    private void RefreshLocationHistory()
    {
        // Destroy only takes effect at the end of the frame, so this loop queues every old button
        // for removal before the new ones are added beside them.
        for (int i = locationHistoryRoot.childCount - 1; i >= 0; i--)
            Destroy(locationHistoryRoot.GetChild(i).gameObject);
        foreach (string loc in GameSettings.RecentLocations)
        {
            MakeSimpleButton(locationHistoryRoot, loc, BTN_NORMAL, new Vector2(0.5f, 0.5f), new Vector2(500, 40),
                () => locationInput.text = loc);
        }
    }

    private void BuildHud()
    {
        hudRoot = MakePanel("HUD");
        speedText = MakeText(hudRoot.transform, "Speed", "0", 54, Color.white, FontStyles.Bold,
            new Vector2(0.9f, 0.12f), new Vector2(240, 70)).GetComponent<TextMeshProUGUI>();
        MakeText(hudRoot.transform, "SpeedUnit", "km/h", 20, new Color(1f, 1f, 1f, 0.7f), FontStyles.Normal,
            new Vector2(0.9f, 0.06f), new Vector2(240, 30));
        roadNameText = MakeText(hudRoot.transform, "RoadName", "", 24, Color.white, FontStyles.Bold,
            new Vector2(0.5f, 0.06f), new Vector2(800, 40)).GetComponent<TextMeshProUGUI>();
        locationLabel = MakeText(hudRoot.transform, "Location", "", 20, new Color(1f, 0.85f, 0.2f), FontStyles.Normal,
            new Vector2(0.5f, 0.96f), new Vector2(900, 34)).GetComponent<TextMeshProUGUI>();
        voiceStatusText = MakeText(hudRoot.transform, "VoiceStatus", "", 16, new Color(0.6f, 0.95f, 0.4f),
            FontStyles.Normal, new Vector2(0.12f, 0.96f), new Vector2(420, 28)).GetComponent<TextMeshProUGUI>();

        var mmGo = new GameObject("Minimap", typeof(RectTransform));
        mmGo.transform.SetParent(hudRoot.transform, false);
        // The Mask clips the 260×260 map image to the circle sprite, and showMaskGraphic false
        // keeps the circle itself from being drawn; the heading arrow sits at the centre on top.
        SetRect(mmGo, new Vector2(0.1f, 0.18f), new Vector2(260, 260));
        mmGo.AddComponent<Image>().sprite = MinimapController.CreateCircleMaskSprite();
        mmGo.AddComponent<Mask>().showMaskGraphic = false;
        var mapImg = new GameObject("MinimapImage");
        mapImg.transform.SetParent(mmGo.transform, false);
        mapImg.AddComponent<RawImage>();
        SetRect(mapImg, new Vector2(0.5f, 0.5f), new Vector2(260, 260));
        var arrow = new GameObject("MinimapArrow");
        arrow.transform.SetParent(mmGo.transform, false);
        arrow.AddComponent<Image>().sprite = MinimapController.CreateHeadingTriangleSprite();
        SetRect(arrow, new Vector2(0.5f, 0.5f), new Vector2(24, 20));
        minimap = mmGo.AddComponent<MinimapController>();
    }

    private void BuildOverlays()
    {
        var chatGo = new GameObject("ChatHUD");
        chatGo.transform.SetParent(canvas.transform, false);
        chatHUD = chatGo.AddComponent<ChatHUD>();
        // Hidden until ShowState enters Game during a multiplayer session; ShowState only ever
        // switches it on.
        chatGo.SetActive(false);

        var mapGo = new GameObject("FullMapView");
        mapGo.transform.SetParent(canvas.transform, false);
        fullMapView = mapGo.AddComponent<FullMapView>();

        // The console lives on the canvas object and CaptureMode on Bootstrap itself; LoadMapData
        // later reaches the latter through CaptureMode.Instance.
        devConsole = canvas.gameObject.AddComponent<DevConsole>();
        gameObject.AddComponent<CaptureMode>();

        pausePanel = MakePanel("PausePanel");
        pausePanel.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
        MakeText(pausePanel.transform, "Title", "PAUSED", 48, new Color(1f, 0.85f, 0.2f), FontStyles.Bold,
            new Vector2(0.5f, 0.65f), new Vector2(600, 80));
        MakeSimpleButton(pausePanel.transform, "RESUME", BTN_NORMAL, new Vector2(0.5f, 0.52f),
            new Vector2(320, 60), HidePauseMenu);
        MakeSimpleButton(pausePanel.transform, "QUIT TO MENU", BTN_NORMAL, new Vector2(0.5f, 0.42f),
            new Vector2(320, 60), QuitToMenu);
        // Must match the button order above, and the Find names must equal "Btn_" plus each label,
        // space included.
        _pauseActions = new Action[] { HidePauseMenu, QuitToMenu };
        _pauseBgs = new[]
        {
            pausePanel.transform.Find("Btn_RESUME").GetComponent<Image>(),
            pausePanel.transform.Find("Btn_QUIT TO MENU").GetComponent<Image>()
        };
        pausePanel.SetActive(false);
    }

    // =========================================================================
    //  State flow
    // =========================================================================

    private void ShowState(GameState s)
    {
        // One call sets all four main panels, so only the panel for s stays on among intro, menu,
        // loading and HUD; any non-game state also closes pause, and Menu also closes the location
        // overlay.
        state = s;
        SafeSetActive(introPanel, s == GameState.Intro);
        SafeSetActive(menuPanel, s == GameState.Menu);
        SafeSetActive(loadingPanel, s == GameState.Loading);
        SafeSetActive(hudRoot, s == GameState.Game);
        if (s != GameState.Game)
        {
            SafeSetActive(pausePanel, false);
            _paused = false;
        }
        if (s == GameState.Menu)
        {
            SafeSetActive(locationOverlay, false);
            UpdateMenuSelection();
        }
        if (s == GameState.Game && chatHUD != null && GameSettings.IsMultiplayer)
            chatHUD.gameObject.SetActive(true);
        UpdateVoiceUi();
    }

    private void SafeSetActive(GameObject go, bool on)
    {
        if (go != null)
            go.SetActive(on);
    }

    /// <summary>Starts the drive at the typed location (solo, or the host's multiplayer start).</summary>
    private void OnDriveClicked()
    {
        // Ignored while a load runs, outside the menu, or while the location overlay is closed.
        if (_loadInProgress || state != GameState.Menu || !locationOverlay.activeSelf)
            return;
        string loc = locationInput.text.Trim();
        if (string.IsNullOrEmpty(loc))
        {
            locationMessage.text = "Please enter a location.";
            return;
        }
        GameSettings.SelectedLocation = loc;
        // Stored and added to the recent list before the branch, so both the solo and the host
        // paths record it.
        GameSettings.AddRecentLocation(loc);
        locationOverlay.SetActive(false);
        GameplayInput.TextInputActive = false;
        // A hosting player goes through StartMultiplayerGame rather than straight to Loading.
        if (GameSettings.IsMultiplayer && GameSettings.IsHost)
        {
            StartCoroutine(StartMultiplayerGame(loc));
            return;
        }
        ShowState(GameState.Loading);
        StartCoroutine(LoadMapData(loc));
    }

    private void AdvanceGameTrack()
    {
        // Plays only when a clip is assigned and nothing is playing; a track already playing is
        // never restarted.
        if (musicSource != null && musicSource.clip != null && !musicSource.isPlaying)
            musicSource.Play();
    }

    private void ShowPauseMenu()
    {
        _paused = true;
        _pauseSelectedIndex = 0;
        pausePanel.SetActive(true);
        UpdatePauseSelection();
    }

    private void HidePauseMenu()
    {
        _paused = false;
        pausePanel.SetActive(false);
    }

    private void UpdatePauseSelection()
    {
        for (int i = 0; i < _pauseBgs.Length; i++)
            _pauseBgs[i].color = i == _pauseSelectedIndex ? BTN_ACTIVE : BTN_NORMAL;
    }

    /// <summary>Leaves the game: ends any online session and tears the world down so the next drive starts clean.</summary>
    private void QuitToMenu()
    {
        // The session ends before the world is torn down; Destroy is deferred, so BuildGameWorld
        // can assign fresh mapRoot and carObject objects at once while the old ones vanish at
        // frame end.
        HidePauseMenu();
        CleanupMultiplayerSession(true);
        GameSettings.IsMultiplayer = false;
        GameSettings.IsHost = false;
        if (minimap != null) minimap.Shutdown();
        if (fullMapView != null && fullMapView.IsOpen) fullMapView.Toggle();
        Destroy(mapRoot);
        Destroy(carObject);
        BuildGameWorld();
        ShowState(GameState.Menu);
    }

    // =========================================================================
    //  Map load
    // =========================================================================

    private IEnumerator LoadMapData(string location, double? forcedLat = null, double? forcedLon = null)
    {
        // Set first, and every yield break below clears it again before returning to the overlay.
        _loadInProgress = true;
        SetLoadingProgress(0.05f, "Finding " + location + "...");
        double lat, lon;
        // Given coordinates (the joiner path) skip geocoding, so both players start from the
        // host's exact point.
        if (forcedLat.HasValue && forcedLon.HasValue)
        {
            lat = forcedLat.Value;
            lon = forcedLon.Value;
        }
        else
        {
            var geo = osmFetcher.GeocodeLocation(location);
            while (!geo.IsCompleted) yield return null;
            if (geo.IsFaulted || geo.Result == null)
            {
                Debug.LogWarning($"[Bootstrap] Location not found: {location}");
                _loadInProgress = false;
                ShowLocationOverlay($"Could not find \"{location}\".");
                yield break;
            }
            (lat, lon) = geo.Result.Value;
        }

        // Floor, not truncation, keeps negative coordinates on the right tile. Example: lat
        // 52.5163 → 10503.26 → tz 10503, centre 52.5175; lon -0.1234 → -24.68 → tx -25, centre
        // -0.1225.
        int tx = (int)Math.Floor(lon / TILE_SIZE_DEG);
        int tz = (int)Math.Floor(lat / TILE_SIZE_DEG);
        // A box of centre ± half (0.0025°) covers exactly the one tile.
        double half = TILE_SIZE_DEG * 0.5;
        double tileLat = (tz + 0.5) * TILE_SIZE_DEG;
        double tileLon = (tx + 0.5) * TILE_SIZE_DEG;

        SetLoadingProgress(0.2f, "Downloading map data...");
        var fetch = osmFetcher.FetchMapData(tileLat, tileLon, half);
        while (!fetch.IsCompleted) yield return null;
        // A faulted task or null data both send the player back to the location overlay.
        OSMMapData mapData = fetch.IsFaulted ? null : fetch.Result.mapData;
        if (mapData == null)
        {
            _loadInProgress = false;
            ShowLocationOverlay("Could not download map data. Check the connection and try again.");
            yield break;
        }

        SetLoadingProgress(0.4f, "Reading terrain...");
        var elevFetcher = mapRoot.GetComponent<TerrainElevationFetcher>();
        TerrainElevationFetcher.ElevationGrid elevGrid = null;
        // With elevation on, a failed fetch falls back to a flat 32-cell grid at height 0, so
        // rendering still gets a grid; with it off, elevGrid stays null.
        if (GameSettings.UseTerrainElevation)
        {
            var elev = elevFetcher.FetchElevationGrid(tileLat - half, tileLon - half, tileLat + half, tileLon + half);
            while (!elev.IsCompleted) yield return null;
            elevGrid = elev.IsFaulted ? null : elev.Result.grid;
            if (elevGrid == null)
                elevGrid = TerrainElevationFetcher.CreateUniformElevationGrid(32, tileLat - half, tileLon - half,
                    tileLat + half, tileLon + half, 0f);
        }

        // The satellite loader's coroutine runs on a component of mapRoot, and Unity cannot start
        // a coroutine on an inactive GameObject, so activation has to come first.
        mapRoot.SetActive(true);
        Texture2D satTex = null;
        var satLoader = mapRoot.GetComponent<SatelliteTileLoader>();
        if (GameSettings.UseTerrainSatelliteTextures)
        {
            SetLoadingProgress(0.55f, "Loading satellite imagery...");
            // satTex is set only through the callback; if it is never called, the map renders with
            // a null texture.
            yield return satLoader.StartCoroutine(satLoader.FetchTerrainTileQuick(tileLat, tileLon, TILE_SIZE_DEG,
                t => satTex = t));
        }

        SetLoadingProgress(0.7f, "Building the world...");
        yield return mapRenderer.StartCoroutine(mapRenderer.RenderMap(mapData, tileLat, tileLon, elevGrid, satTex));

        // The empty seed object is registered under the key "tx_tz" (for example "-25_10503"), so
        // the streamer treats the tile just rendered as loaded rather than fetching it again.
        var seed = new GameObject("SeedTile");
        seed.transform.SetParent(mapRoot.transform, false);
        mapStreamer.RegisterPrerenderedTile($"{tx}_{tz}", seed);
        mapStreamer.MarkInitialTilesLoaded(tileLat, tileLon, half);
        mapStreamer.Initialize(carObject.transform, osmFetcher, mapRenderer, tileLat, tileLon);

        SetLoadingProgress(0.9f, "Placing your car...");
        // The car is placed at the renderer's spawn point, activated, then snapped onto the
        // ground.
        var (spawnPos, spawnRot) = mapRenderer.GetSpawnPoint();
        carObject.transform.SetPositionAndRotation(spawnPos, spawnRot);
        carObject.SetActive(true);
        carController.SnapToGroundImmediate();

        topDownCam.SetTarget(carObject.transform);
        ApplyCameraView();
        minimap.gameObject.SetActive(GameSettings.ShowMinimap);
        minimap.Initialize(carObject.transform, carObject.transform);
        // Only a solo drive initializes the full map view here.
        if (!GameSettings.IsMultiplayer)
            fullMapView.Initialize(carObject.transform, null, carObject.transform);
        devConsole.Initialize(mapStreamer, osmFetcher, carController, mapRenderer);
        if (CaptureMode.Instance != null)
            CaptureMode.Instance.Initialize(mapStreamer, mapRenderer, elevFetcher);

        SetLoadingProgress(1f, "Ready!");
        // Only solo drives set the label; the joiner path sets it with " [ONLINE]" before calling
        // this.
        if (!GameSettings.IsMultiplayer)
            locationLabel.text = location;
        _loadInProgress = false;
        ShowState(GameState.Game);
        Debug.Log($"[Bootstrap] Map loaded at {lat:F5},{lon:F5} ({location}).");
        // The host relays only after its world exists, so the streamer's loaded cache keys are
        // known.
        if (GameSettings.IsMultiplayer && GameSettings.IsHost)
            SendHostMapState(location, lat, lon);
    }

    /// <summary>The host's side of the joiner load: location, loaded tile keys, each cached tile, then tiles_complete.</summary>
    private void SendHostMapState(string location, double lat, double lon)
    {
        var net = SimpleNetworkManager.Instance;
        if (net == null) return;
        net.SendLocation(new NetLocationData { Location = location, Latitude = lat, Longitude = lon, HasCoordinates = true });
        // The full key list goes out first; keys with no cached JSON are skipped and not counted,
        // so the number in SendTilesComplete can be lower than the key count.
        var keys = mapStreamer.GetLoadedCacheKeys();
        net.SendMapState(keys.ToArray());
        int sent = 0;
        foreach (string key in keys)
        {
            string json = OSMDataFetcher.GetCachedTileJson(key);
            if (string.IsNullOrEmpty(json)) continue;
            net.SendTileCache(key, json);
            sent++;
        }
        net.SendTilesComplete(sent, true);
    }

    private IEnumerator StartJoinerMultiplayerGame(string location, double? lat, double? lon,
        Func<string[]> mapStateKeys, Func<int> relayTilesImported, Func<bool> tilesCompleteReceived,
        Func<bool> lobbyTilesReady, Func<int> tilesCompleteCount)
    {
        float waited = 0f;
        // The joiner waits at most 15 seconds for both the tiles_complete message and the lobby's
        // readiness, then loads anyway.
        while (waited < 15f && !(tilesCompleteReceived() && lobbyTilesReady()))
        {
            // The expected tile count is the tiles_complete count once it arrives, else the
            // map-state key count, else 1; Max(1) keeps the division safe. Example: 3 of 12 tiles
            // → 0.5 × 0.25 = 0.125 of the bar, whose first half belongs to this wait.
            int expected = Mathf.Max(1, tilesCompleteReceived() ? tilesCompleteCount() : (mapStateKeys()?.Length ?? 1));
            SetLoadingProgress(0.5f * Mathf.Clamp01(relayTilesImported() / (float)expected),
                $"Receiving map from host... {relayTilesImported()} tile(s)");
            // Unscaled time keeps the timeout counting even when Time.timeScale is 0.
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        if (tilesCompleteReceived() && relayTilesImported() < tilesCompleteCount())
            Debug.LogWarning($"[Bootstrap] Only {relayTilesImported()}/{tilesCompleteCount()} relayed tiles arrived; the rest stream by request.");

        locationLabel.text = location + " [ONLINE]";
        // Yielding the IEnumerator runs LoadMapData as a nested coroutine, so SetupMultiplayerCars
        // runs only after it returns.
        yield return LoadMapData(location, lat, lon);
        SetupMultiplayerCars();
    }
}
