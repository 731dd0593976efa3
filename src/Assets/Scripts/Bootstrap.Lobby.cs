/*
 * Builds the online lobby screen and runs its host, join and lobby-browser flows over a dedicated
 * server. BuildLobbyPanel creates every widget once, hidden, and keeps references in fields.
 * OnOnlineClicked then resets those widgets each time the panel opens. OnLobbyHost and
 * OnLobbyConnect tear down any previous session, create a fresh SimpleNetworkManager, attach event
 * handlers that rewrite lobbyStatus and toggle buttons, and only then call StartClient. A
 * discovery coroutine polls for joinable lobbies while the panel stays active, and every path that
 * starts a session or leaves stops it first.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Bootstrap : MonoBehaviour
{
    // =================== LOBBY PANEL ===================
    void BuildLobbyPanel()
    {
        lobbyPanel = new GameObject("LobbyPanel");
        // Passing false keeps local layout values, so the anchors set below are relative to the
        // menu panel rather than the world.
        lobbyPanel.transform.SetParent(menuPanel.transform, false);
        RectTransform lrt = lobbyPanel.AddComponent<RectTransform>();
        // Anchors at (0,0) and (1,1) with zero sizeDelta stretch the panel over its whole parent.
        lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one; lrt.sizeDelta = Vector2.zero;
        Image lbg = lobbyPanel.AddComponent<Image>();
        // An alpha of 0.92 lets the menu behind show through only faintly.
        lbg.color = new Color(0f, 0f, 0f, 0.92f);

        // Title
        MakeText(lobbyPanel.transform, "Title", "ONLINE MULTIPLAYER", 40,
            new Color(1f, 0.85f, 0.2f), FontStyles.Bold,
            new Vector2(0.5f, 0.82f), new Vector2(600, 60));

        // Name input
        MakeText(lobbyPanel.transform, "NameLabel", "YOUR NAME", 18,
            new Color(0.7f, 0.7f, 0.7f), FontStyles.Normal,
            new Vector2(0.5f, 0.72f), new Vector2(300, 30));
        // Prefilled with the saved player name, which OnLobbyHost and OnLobbyConnect write back
        // after trimming.
        nameInput = MakeLobbyInputField(lobbyPanel.transform,
            GameSettings.PlayerName, "Enter your name...",
            new Vector2(0.5f, 0.67f), new Vector2(300, 45));

        // Host button (left)
        lobbyHostBtn = new GameObject("HostBtn");
        lobbyHostBtn.transform.SetParent(lobbyPanel.transform, false);
        MakeSimpleButton(lobbyPanel.transform, "HOST GAME",
            new Color(0.2f, 0.6f, 0.3f), new Vector2(0.35f, 0.55f),
            new Vector2(200, 50), OnLobbyHost);
        // MakeSimpleButton names its object "Btn_" plus the label, so the field is looked up by
        // that name; it stays null if the lookup fails, which the null checks elsewhere allow for.
        lobbyHostBtn = lobbyPanel.transform.Find("Btn_HOST GAME")?.gameObject;

        // Join button (right)
        MakeSimpleButton(lobbyPanel.transform, "JOIN GAME",
            new Color(0.2f, 0.4f, 0.7f), new Vector2(0.65f, 0.55f),
            new Vector2(200, 50), OnLobbyShowJoin);
        lobbyJoinBtn = lobbyPanel.transform.Find("Btn_JOIN GAME")?.gameObject;

        // IP input (hidden by default)
        MakeText(lobbyPanel.transform, "IPLabel", "LOBBY CODE", 18,
            new Color(0.7f, 0.7f, 0.7f), FontStyles.Normal,
            new Vector2(0.23f, 0.47f), new Vector2(300, 30));
        // The label, code field and CONNECT button start hidden; OnLobbyShowJoin turns them on.
        var ipLabelGo = lobbyPanel.transform.Find("IPLabel")?.gameObject;
        if (ipLabelGo != null) ipLabelGo.SetActive(false);
        lobbyCodeInput = MakeLobbyInputField(lobbyPanel.transform,
            GameSettings.LastLobbyCode, "ABC123",
            new Vector2(0.23f, 0.42f), new Vector2(300, 45));
        lobbyCodeInput.gameObject.SetActive(false);
        MakeSimpleButton(lobbyPanel.transform, "CONNECT",
            new Color(0.2f, 0.5f, 0.7f), new Vector2(0.23f, 0.34f),
            new Vector2(200, 50), OnLobbyConnect);
        // Every later SetActive call on these buttons is null-checked because each reference comes
        // from a name lookup.
        lobbyConnectBtn = lobbyPanel.transform.Find("Btn_CONNECT")?.gameObject;
        if (lobbyConnectBtn != null) lobbyConnectBtn.SetActive(false);

        // Start game (host only)
        MakeSimpleButton(lobbyPanel.transform, "START GAME!",
            new Color(0.8f, 0.5f, 0.1f), new Vector2(0.23f, 0.34f),
            new Vector2(250, 55), OnLobbyStartGame);
        // Uses the same anchor as CONNECT. The host flow turns this button on and the join flow
        // turns CONNECT on.
        lobbyStartBtn = lobbyPanel.transform.Find("Btn_START GAME!")?.gameObject;
        if (lobbyStartBtn != null) lobbyStartBtn.SetActive(false);

        // Live lobby discovery panel (right side)
        MakeText(lobbyPanel.transform, "DiscoverTitle", "JOINABLE GAMES",
            18, new Color(0.7f, 0.7f, 0.7f), FontStyles.Normal,
            new Vector2(0.73f, 0.47f), new Vector2(280, 30));
        MakeSimpleButton(lobbyPanel.transform, "REFRESH",
            new Color(0.3f, 0.4f, 0.55f), new Vector2(0.88f, 0.47f),
            new Vector2(120, 34), OnLobbyRefreshDiscover);
        // The text object returned by MakeText is read for its TextMeshProUGUI so discovery code
        // can update the status line.
        lobbyDiscoverStatus = MakeText(lobbyPanel.transform, "DiscoverStatus", "Fetching live lobbies...",
            16, new Color(0.9f, 0.9f, 0.6f), FontStyles.Normal,
            new Vector2(0.73f, 0.42f), new Vector2(360, 28)).GetComponent<TextMeshProUGUI>();

        // Five fixed rows; the three arrays are kept in step by index, so slot i's button, label
        // and lobby code share the same index.
        lobbyDiscoverButtons = new GameObject[5];
        lobbyDiscoverLabels = new TextMeshProUGUI[5];
        lobbyDiscoverCodes = new string[5];
        for (int i = 0; i < 5; i++)
        {
            // Rows run downward 0.06 apart in anchor space: slot 0 sits at 0.365 and slot 4 at
            // 0.365 − 0.24 = 0.125.
            float y = 0.365f - (i * 0.06f);
            GameObject row = new GameObject($"DiscoverLobbyBtn_{i}");
            row.transform.SetParent(lobbyPanel.transform, false);
            Image rowImage = row.AddComponent<Image>();
            rowImage.color = new Color(0.18f, 0.22f, 0.3f, 0.9f);
            SetRect(row, new Vector2(0.73f, y), new Vector2(360, 44));
            Button rowBtn = row.AddComponent<Button>();
            rowBtn.targetGraphic = rowImage;
            // Copying i into a per-iteration local matters: a C# for-loop variable is shared
            // across iterations, so capturing i directly would hand every row the final value 5.
            int slot = i;
            rowBtn.onClick.AddListener(() => OnLobbyJoinDiscovered(slot));

            // The label is stretched to fill its row so the text centres on the button.
            GameObject label = MakeText(row.transform, "Label", "Searching...", 18, Color.white, FontStyles.Normal);
            RectTransform labelRt = label.GetComponent<RectTransform>();
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.sizeDelta = Vector2.zero;
            labelRt.anchoredPosition = Vector2.zero;

            lobbyDiscoverButtons[i] = row;
            lobbyDiscoverLabels[i] = label.GetComponent<TextMeshProUGUI>();
            // Rows start with an empty code and a disabled button, so clicking a row that has not
            // been filled does nothing.
            lobbyDiscoverCodes[i] = "";
            rowBtn.interactable = false;
        }

        // Voice chat controls
        MakeText(lobbyPanel.transform, "VoiceTitle", "VOICE CHAT", 18,
            new Color(0.7f, 0.7f, 0.7f), FontStyles.Normal,
            new Vector2(0.23f, 0.25f), new Vector2(300, 30));
        // Starts empty; the text is set elsewhere when voice state changes.
        lobbyVoiceStatus = MakeText(lobbyPanel.transform, "VoiceStatus", "", 18,
            new Color(0.9f, 0.9f, 0.6f), FontStyles.Normal,
            new Vector2(0.23f, 0.21f), new Vector2(360, 30)).GetComponent<TextMeshProUGUI>();
        MakeSimpleButton(lobbyPanel.transform, "TOGGLE VOICE",
            new Color(0.45f, 0.25f, 0.7f), new Vector2(0.13f, 0.15f),
            new Vector2(180, 42), OnLobbyToggleVoice);
        // Only the toggle button is kept in a field; the PTT MODE button is not looked up.
        lobbyVoiceBtn = lobbyPanel.transform.Find("Btn_TOGGLE VOICE")?.gameObject;
        MakeSimpleButton(lobbyPanel.transform, "PTT MODE",
            new Color(0.35f, 0.35f, 0.5f), new Vector2(0.33f, 0.15f),
            new Vector2(180, 42), OnLobbyToggleVoiceMode);

        // Status
        var lsGo = MakeText(lobbyPanel.transform, "LobbyStatus", "", 22,
            new Color(0.9f, 0.9f, 0.6f), FontStyles.Normal,
            new Vector2(0.5f, 0.09f), new Vector2(900, 60));
        // The main status line is rewritten by nearly every lobby handler below.
        lobbyStatus = lsGo.GetComponent<TextMeshProUGUI>();

        // Back
        MakeSimpleButton(lobbyPanel.transform, "BACK",
            new Color(0.35f, 0.35f, 0.4f), new Vector2(0.5f, 0.04f),
            new Vector2(140, 40), OnLobbyBack);

        // The panel is built hidden; OnOnlineClicked is what shows it.
        lobbyPanel.SetActive(false);
    }

    /// <summary>
    /// Builds a TMP_InputField from a background, a masked text area, and placeholder and text
    /// children, then wires them together and sets the initial text.
    /// </summary>
    TMP_InputField MakeLobbyInputField(Transform parent, string defaultText,
        string placeholder, Vector2 anchor, Vector2 size)
    {
        // Container
        GameObject go = new GameObject("Input_" + placeholder.GetHashCode());
        go.transform.SetParent(parent, false);
        Image bg = go.AddComponent<Image>();
        bg.color = new Color(0.12f, 0.12f, 0.18f);
        SetRect(go, anchor, size);

        // Text area
        GameObject textArea = new GameObject("TextArea");
        textArea.transform.SetParent(go.transform, false);
        RectTransform taRT = textArea.AddComponent<RectTransform>();
        taRT.anchorMin = Vector2.zero; taRT.anchorMax = Vector2.one;
        // Insets the text 12 units from the left and right edges and 5 from the top and bottom.
        taRT.offsetMin = new Vector2(12, 5); taRT.offsetMax = new Vector2(-12, -5);
        // RectMask2D clips text that runs past the text area.
        textArea.AddComponent<RectMask2D>();

        // Placeholder
        GameObject phGo = new GameObject("Placeholder");
        phGo.transform.SetParent(textArea.transform, false);
        TextMeshProUGUI ph = phGo.AddComponent<TextMeshProUGUI>();
        ph.text = placeholder; ph.fontSize = 20;
        ph.fontStyle = FontStyles.Italic;
        ph.color = new Color(0.4f, 0.4f, 0.5f);
        // Without a menu font the component keeps its default TMP font.
        if (menuFont != null) ph.font = menuFont;
        RectTransform phRT = phGo.GetComponent<RectTransform>();
        phRT.anchorMin = Vector2.zero; phRT.anchorMax = Vector2.one;
        phRT.offsetMin = Vector2.zero; phRT.offsetMax = Vector2.zero;

        // Text
        GameObject tGo = new GameObject("Text");
        tGo.transform.SetParent(textArea.transform, false);
        TextMeshProUGUI t = tGo.AddComponent<TextMeshProUGUI>();
        t.fontSize = 20;
        t.color = Color.white;
        if (menuFont != null) t.font = menuFont;
        RectTransform tRT = tGo.GetComponent<RectTransform>();
        tRT.anchorMin = Vector2.zero; tRT.anchorMax = Vector2.one;
        tRT.offsetMin = Vector2.zero; tRT.offsetMax = Vector2.zero;

        // Input field
        TMP_InputField field = go.AddComponent<TMP_InputField>();
        // The viewport, text component and placeholder must all be assigned for the input field to
        // display and edit text.
        field.textViewport = taRT;
        field.textComponent = t;
        field.placeholder = ph;
        // Setting text last means the placeholder shows only when defaultText is empty.
        field.text = defaultText;
        return field;
    }

    // =================== LOBBY LOGIC ===================
    void OnOnlineClicked()
    {
        // Each time the panel opens, it returns to the initial choice between HOST and JOIN with
        // the join widgets hidden, regardless of what was showing when it was last closed.
        lobbyPanel.SetActive(true);
        activeLobbyCode = "";
        if (lobbyHostBtn != null) lobbyHostBtn.SetActive(true);
        if (lobbyJoinBtn != null) lobbyJoinBtn.SetActive(true);
        if (lobbyConnectBtn != null) lobbyConnectBtn.SetActive(false);
        if (lobbyStartBtn != null) lobbyStartBtn.SetActive(false);
        if (lobbyCodeInput != null) lobbyCodeInput.gameObject.SetActive(false);
        // Reloads the saved code so the join field shows the last lobby used.
        if (lobbyCodeInput != null) lobbyCodeInput.text = GameSettings.LastLobbyCode;
        var ipLabel = lobbyPanel.transform.Find("IPLabel")?.gameObject;
        if (ipLabel != null) ipLabel.SetActive(false);
        lobbyStatus.text = $"Dedicated server: {GameSettings.DedicatedServerEndpoint}\nChoose HOST to create a lobby or JOIN with a lobby code.";
        nameInput.text = GameSettings.PlayerName;
        // A null argument is passed so the voice UI updates without a network manager.
        UpdateLobbyVoiceUi(null);
        // Called after SetActive(true) because StartLobbyDiscover does nothing while the panel is
        // inactive.
        StartLobbyDiscover();
    }

    void OnLobbyHost()
    {
        // Stopping discovery and cleaning up the old session first ensures only one network
        // manager and one polling loop exist afterwards.
        StopLobbyDiscover();
        CleanupMultiplayerSession(true);
        activeLobbyCode = "";
        string playerName = nameInput.text.Trim();
        // A blank or whitespace-only name becomes "Player", e.g. "  " trims to "" and falls back.
        if (string.IsNullOrEmpty(playerName)) playerName = "Player";
        GameSettings.PlayerName = playerName;

        // Create NetworkManager
        GameObject nmObj = new GameObject("NetworkManager");
        var net = nmObj.AddComponent<SimpleNetworkManager>();
        net.LocalPlayerName = playerName;
        // The host sends an empty lobby code; its real code only arrives later through lobby
        // state.
        net.LocalLobbyCode = "";
        net.UseTlsForClientConnection = true;
        net.LocalCarStyle = GameSettings.CarStyle;
        net.LocalVoiceEnabled = GameSettings.VoiceChatEnabled;
        net.LocalVoicePushToTalk = GameSettings.VoiceChatPushToTalk;
        EnsureVoiceChatManager(net);

        // Kept in a field, unlike the other handlers, which are anonymous. The host also saves the
        // received code as LastLobbyCode.
        lobbyStateHandler = (stateData) =>
        {
            if (!string.IsNullOrEmpty(stateData.LobbyCode))
            {
                activeLobbyCode = stateData.LobbyCode;
                GameSettings.LastLobbyCode = activeLobbyCode;
            }

            // Until the server reports a code, the status shows "waiting...".
            string codeText = string.IsNullOrEmpty(activeLobbyCode) ? "waiting..." : activeLobbyCode;
            lobbyStatus.text = $"Lobby code: {codeText}\nShare this code or start now and let players join in progress.";
        };
        net.OnLobbyStateReceived += lobbyStateHandler;
        serverErrorHandler = (msg) =>
        {
            lobbyStatus.text = msg;
        };
        net.OnServerError += serverErrorHandler;

        net.OnPeerConnected += () =>
        {
            string codeText = string.IsNullOrEmpty(activeLobbyCode) ? "(unknown)" : activeLobbyCode;
            lobbyStatus.text = $"{net.RemotePlayerName} connected to lobby {codeText}! Pick a location and start.";
            // Once a peer joins, HOST and JOIN are hidden and START stays available.
            if (lobbyHostBtn != null) lobbyHostBtn.SetActive(false);
            if (lobbyJoinBtn != null) lobbyJoinBtn.SetActive(false);
            if (lobbyStartBtn != null) lobbyStartBtn.SetActive(true);
            ApplyVoiceSettings();
        };

        net.OnPeerDisconnected += () =>
        {
            lobbyStatus.text = "Player disconnected.";
            // The host can still start after a peer leaves.
            if (lobbyStartBtn != null) lobbyStartBtn.SetActive(true);
        };

        // On failure, the panel returns to the HOST/JOIN choice and the lobby browser resumes
        // polling.
        net.OnConnectionFailed += (message) =>
        {
            lobbyStatus.text = message;
            if (lobbyHostBtn != null) lobbyHostBtn.SetActive(true);
            if (lobbyJoinBtn != null) lobbyJoinBtn.SetActive(true);
            if (lobbyStartBtn != null) lobbyStartBtn.SetActive(false);
            StartLobbyDiscover();
        };

        // Import any relayed tiles into the shared disk cache.
        net.OnTileReceived += (NetTileData tile) =>
        {
            OSMDataFetcher.ImportTileFromJson(tile.CacheKey, tile.Json);
        };

        // Every handler is attached before StartClient, so it is in place for the first connection
        // event.
        net.StartClient(GameSettings.DedicatedServerEndpoint);
        lobbyStatus.text = $"Connecting to dedicated server {GameSettings.DedicatedServerEndpoint}...\nYou can start solo once the lobby code appears.";
        if (lobbyHostBtn != null) lobbyHostBtn.SetActive(false);
        if (lobbyJoinBtn != null) lobbyJoinBtn.SetActive(false);
        // START is shown straight away so the host can begin solo; OnLobbyStartGame still refuses
        // to proceed until the manager reports connected.
        if (lobbyStartBtn != null) lobbyStartBtn.SetActive(true);
        GameSettings.IsMultiplayer = true;
        GameSettings.IsHost = true;
    }

    void OnLobbyShowJoin()
    {
        // StartLobbyDiscover stops any running loop before starting another, so calling it again
        // here leaves only one loop running.
        StartLobbyDiscover();
        if (lobbyCodeInput != null)
        {
            lobbyCodeInput.gameObject.SetActive(true);
            lobbyCodeInput.text = GameSettings.LastLobbyCode;
            // Select and ActivateInputField together put the caret in the code field so the player
            // can type at once.
            lobbyCodeInput.Select();
            lobbyCodeInput.ActivateInputField();
        }
        if (lobbyConnectBtn != null) lobbyConnectBtn.SetActive(true);
        if (lobbyHostBtn != null) lobbyHostBtn.SetActive(false);
        if (lobbyJoinBtn != null) lobbyJoinBtn.SetActive(false);
        var ipLabel = lobbyPanel.transform.Find("IPLabel")?.gameObject;
        if (ipLabel != null) ipLabel.SetActive(true);
        lobbyStatus.text = $"Enter lobby code and connect via {GameSettings.DedicatedServerEndpoint}.";
    }

    void OnLobbyConnect()
    {
        StopLobbyDiscover();
        CleanupMultiplayerSession(true);
        activeLobbyCode = "";
        string playerName = nameInput.text.Trim();
        if (string.IsNullOrEmpty(playerName)) playerName = "Player";
        GameSettings.PlayerName = playerName;

        // Codes are trimmed and uppercased, so " abc123 " becomes "ABC123" before it is checked,
        // saved and sent.
        string lobbyCode = lobbyCodeInput.text.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(lobbyCode))
        {
            lobbyStatus.text = "Please enter a lobby code.";
            // This return comes after the old session has been cleaned up, so an empty code leaves
            // the player with no session.
            return;
        }
        GameSettings.LastLobbyCode = lobbyCode;

        GameObject nmObj = new GameObject("NetworkManager");
        var net = nmObj.AddComponent<SimpleNetworkManager>();
        net.LocalPlayerName = playerName;
        net.LocalLobbyCode = lobbyCode;
        net.UseTlsForClientConnection = true;
        net.LocalCarStyle = GameSettings.CarStyle;
        net.LocalVoiceEnabled = GameSettings.VoiceChatEnabled;
        net.LocalVoicePushToTalk = GameSettings.VoiceChatPushToTalk;
        EnsureVoiceChatManager(net);

        // Unlike the host's handler, this one does not save the code; the typed code was already
        // saved above.
        lobbyStateHandler = (stateData) =>
        {
            if (!string.IsNullOrEmpty(stateData.LobbyCode))
            {
                activeLobbyCode = stateData.LobbyCode;
            }
        };
        net.OnLobbyStateReceived += lobbyStateHandler;
        serverErrorHandler = (msg) =>
        {
            lobbyStatus.text = msg;
        };
        net.OnServerError += serverErrorHandler;

        net.OnPeerConnected += () =>
        {
            // Falls back to the typed code when the server has not echoed one yet.
            string codeText = string.IsNullOrEmpty(activeLobbyCode) ? lobbyCode : activeLobbyCode;
            lobbyStatus.text = $"Connected to {net.RemotePlayerName} in lobby {codeText}. Waiting for host to start...";
            if (lobbyConnectBtn != null) lobbyConnectBtn.SetActive(false);
            if (lobbyCodeInput != null) lobbyCodeInput.gameObject.SetActive(false);
            var ipLabel = lobbyPanel.transform.Find("IPLabel")?.gameObject;
            if (ipLabel != null) ipLabel.SetActive(false);
            ApplyVoiceSettings();
        };

        // Import any tiles the host relays to us into the local disk cache.
        int relayTilesImported = 0;
        net.OnTileReceived += (NetTileData tile) =>
        {
            OSMDataFetcher.ImportTileFromJson(tile.CacheKey, tile.Json);
            relayTilesImported++;
        };

        // Capture the tile key list sent by the host so we can preload all tiles
        // in the background before the joiner's scene finishes loading.
        string[] receivedMapStateKeys = null;
        net.OnMapStateReceived += (string[] keys) =>
        {
            receivedMapStateKeys = keys;
            Debug.Log($"[Bootstrap] map_state received: {keys.Length} key(s).");
            // If mapStreamer is not ready yet, the keys are still kept in receivedMapStateKeys for
            // the joiner's loading coroutine to read.
            if (mapStreamer != null)
                mapStreamer.PreloadExternalTiles(receivedMapStateKeys);
        };

        // Also listen for tiles_complete so we can wait until the host's relay
        // pipeline has fully drained before declaring the joiner's scene ready.
        bool tilesCompleteReceived = false;
        bool lobbyTilesReady = false;
        int tilesCompleteCount = 0;
        // Records whether the host's relay reported completion, the count it reported, and its
        // ready flag.
        net.OnTilesComplete += (int count, bool ready) =>
        {
            tilesCompleteReceived = true;
            lobbyTilesReady = ready;
            tilesCompleteCount = count;
            Debug.Log($"[Bootstrap] tiles_complete: {count} tiles relayed, lobbyTilesReady={ready}.");
        };

        // Prevents a second location message from starting a second scene load.
        bool joinerLoadStarted = false;

        net.OnLocationReceived += (NetLocationData locationData) =>
        {
            if (joinerLoadStarted)
            {
                Debug.LogWarning("[Bootstrap] Duplicate loc received — ignoring to prevent double-load.");
                return;
            }
            joinerLoadStarted = true;

            // Hide the lobby UI and show loading state.
            SafeSetActive(lobbyPanel, false);
            GameSettings.SelectedLocation = locationData.Location;
            ShowState(GameState.Loading);
            SetLoadingProgress(0f, "Joining game session…");

            // Values are passed as lambdas instead of snapshots, so the coroutine sees tiles, keys
            // and completion flags that arrive after loading starts. The coordinates are null when
            // the location has none.
            StartCoroutine(StartJoinerMultiplayerGame(
                locationData.Location,
                locationData.HasCoordinates ? locationData.Latitude : null,
                locationData.HasCoordinates ? locationData.Longitude : null,
                () => receivedMapStateKeys,
                () => relayTilesImported,
                () => tilesCompleteReceived,
                () => lobbyTilesReady,
                () => tilesCompleteCount));
        };

        // The joiner handler only updates the text; it does not restore any buttons.
        net.OnPeerDisconnected += () =>
        {
            lobbyStatus.text = "Disconnected from host.";
        };

        // On failure, the join widgets are restored so the player can edit the code and retry, and
        // HOST/JOIN stay hidden.
        net.OnConnectionFailed += (message) =>
        {
            lobbyStatus.text = message;
            if (lobbyConnectBtn != null) lobbyConnectBtn.SetActive(true);
            if (lobbyHostBtn != null) lobbyHostBtn.SetActive(false);
            if (lobbyJoinBtn != null) lobbyJoinBtn.SetActive(false);
            if (lobbyCodeInput != null) lobbyCodeInput.gameObject.SetActive(true);
            var ipLabel = lobbyPanel.transform.Find("IPLabel")?.gameObject;
            if (ipLabel != null) ipLabel.SetActive(true);
            StartLobbyDiscover();
        };

        net.StartClient(GameSettings.DedicatedServerEndpoint);
        lobbyStatus.text = $"Joining lobby {lobbyCode} via {GameSettings.DedicatedServerEndpoint}...";
        GameSettings.IsMultiplayer = true;
        // Marks this client as a non-host multiplayer player, which the host flow sets to true.
        GameSettings.IsHost = false;
    }

    void OnLobbyStartGame()
    {
        // The host always gets the location picker before launching its own scene.
        var net = SimpleNetworkManager.Instance;
        // A missing manager or one that is not yet connected blocks the start, so the host cannot
        // open the picker before the server link is up.
        if (net == null || !net.IsConnected)
        {
            lobbyStatus.text = "Still connecting to dedicated server. Wait a second and try again.";
            return;
        }
        // The location picker replaces the lobby panel; choosing a location is handled elsewhere.
        lobbyPanel.SetActive(false);
        locationOverlay.SetActive(true);
        RefreshLocationHistory();
        locationInput?.Select();
        locationInput?.ActivateInputField();
        GameSettings.IsMultiplayer = true;
        GameSettings.IsHost = true;
    }

    void OnLobbyBack()
    {
        StopLobbyDiscover();
        // Leaving tears down the session and clears the multiplayer flags, so the next menu action
        // starts from single-player settings.
        CleanupMultiplayerSession(true);
        activeLobbyCode = "";
        GameSettings.IsMultiplayer = false;
        GameSettings.IsHost = false;
        lobbyPanel.SetActive(false);
        UpdateLobbyVoiceUi(null);
    }

    void StartLobbyDiscover()
    {
        // Discovery only runs while the lobby panel itself is active.
        if (lobbyPanel == null || !lobbyPanel.activeSelf)
            return;

        // When HTTP is blocked, no loop starts; the rows are cleared and players are pointed to
        // the lobby code.
        if (lobbyDiscoverHttpBlocked)
        {
            if (lobbyDiscoverStatus != null)
                lobbyDiscoverStatus.text = "Lobby browser unavailable on this platform (HTTP blocked).";
            ClearDiscoveredLobbies("Use lobby code to join.");
            return;
        }

        // Stopping first guarantees at most one polling loop.
        StopLobbyDiscover();
        lobbyDiscoverRoutine = StartCoroutine(LobbyDiscoverLoop());
    }

    void StopLobbyDiscover()
    {
        if (lobbyDiscoverRoutine != null)
        {
            StopCoroutine(lobbyDiscoverRoutine);
            lobbyDiscoverRoutine = null;
        }
        // Clears the in-flight flag as well, since stopping the coroutine mid-request would
        // otherwise leave it set.
        lobbyDiscoverRequestInFlight = false;
    }

    void OnLobbyRefreshDiscover()
    {
        if (lobbyPanel == null || !lobbyPanel.activeSelf)
            return;

        // A one-off refresh that runs beside the periodic loop rather than restarting it.
        StartCoroutine(RefreshLobbyDiscoverOnce(true));
    }

    IEnumerator LobbyDiscoverLoop()
    {
        // Polls about every 4 seconds plus request time, and ends by itself once the panel is
        // hidden.
        while (lobbyPanel != null && lobbyPanel.activeSelf)
        {
            yield return RefreshLobbyDiscoverOnce(false);
            yield return new WaitForSeconds(4f);
        }
        // Nulling the handle here lets StopLobbyDiscover and StartLobbyDiscover see that no loop
        // is running.
        lobbyDiscoverRoutine = null;
    }
}
