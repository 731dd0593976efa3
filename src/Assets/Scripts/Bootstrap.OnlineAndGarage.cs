/*
 * Fetches joinable lobbies from the dedicated server's HTTP endpoint and renders them into five
 * fixed join slots, keeps the voice-chat labels in sync with GameSettings, sets up and tears down
 * a multiplayer race session, and builds the garage car-selection panel in code. Lobby discovery
 * is a coroutine guarded by two flags, so only one request runs at a time and a platform that
 * refuses plain HTTP stops being asked. Session setup stores its network event handlers in fields,
 * and CleanupMultiplayerSession later removes those same handlers. The remote car is shared state:
 * it is created, replaced and destroyed through SpawnRemoteCar, the disconnect handler and
 * cleanup.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using System.Collections;

public partial class Bootstrap : MonoBehaviour
{
    /// <summary>
    /// Coroutine that runs one discovery request; showErrors controls whether failures are also
    /// written to the main lobby status line or only to the discover status.
    /// </summary>
    private IEnumerator RefreshLobbyDiscoverOnce(bool showErrors)
    {
        // Returns at once while a previous request is still pending, so repeated refreshes never
        // stack requests.
        if (lobbyDiscoverRequestInFlight) yield break;
        // Once set, this flag is never cleared here, so every later refresh on this platform exits
        // immediately.
        if (lobbyDiscoverHttpBlocked) yield break;

        lobbyDiscoverRequestInFlight = true;
        if (lobbyDiscoverStatus != null)
            lobbyDiscoverStatus.text = "Fetching live lobbies...";

        // Asks for at most 12 lobbies; RenderDiscoveredLobbies shows at most 5 of them.
        string url = GameSettings.DedicatedServerHttpBaseUrl + "/api/lobbies?discover=1&limit=12";
        using (UnityEngine.Networking.UnityWebRequest req = UnityEngine.Networking.UnityWebRequest.Get(url))
        {
            // Called on the request before it is sent, so it applies to this request only.
            DedicatedServerTls.AttachCertificatePin(req);
            // A 6-second timeout, so a server that does not answer ends in the failure branch
            // below.
            req.timeout = 6;
            UnityEngine.Networking.UnityWebRequestAsyncOperation op;
            try
            {
                // SendWebRequest can throw InvalidOperationException synchronously instead of
                // failing asynchronously; the catch below handles that case, and the message it
                // shows ties it to HTTP being blocked on this platform.
                op = req.SendWebRequest();
            }
            catch (System.InvalidOperationException)
            {
                // The in-flight flag must be cleared on this path too, or the early-return guard
                // would block every later call.
                lobbyDiscoverRequestInFlight = false;
                lobbyDiscoverHttpBlocked = true;
                if (lobbyDiscoverStatus != null)
                    lobbyDiscoverStatus.text = "Lobby browser unavailable (HTTP blocked).";
                if (showErrors)
                    lobbyStatus.text = "Lobby browser needs HTTPS on this platform. Use lobby code for now.";
                ClearDiscoveredLobbies("Use lobby code to join.");
                yield break;
            }
            yield return op;
            // Cleared right after the request completes, before the result is examined, so both
            // the failure and the success paths leave it reset.
            lobbyDiscoverRequestInFlight = false;

            if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                if (lobbyDiscoverStatus != null)
                    lobbyDiscoverStatus.text = "Could not fetch lobbies.";
                if (showErrors)
                    lobbyStatus.text = "Lobby list refresh failed: " + req.error;
                ClearDiscoveredLobbies("No live lobbies.");
                yield break;
            }

            LobbyDiscoverResponse payload = null;
            try
            {
                // Any parse exception becomes a null payload, which renders as an empty list with
                // the "No joinable games right now." hint instead of aborting the coroutine.
                payload = JsonUtility.FromJson<LobbyDiscoverResponse>(req.downloadHandler.text);
            }
            catch
            {
                payload = null;
            }

            RenderDiscoveredLobbies(payload != null ? payload.lobbies : null);
        }
    }

    /// <summary>
    /// Fills slots from the first joinable entries in server order; the 5-slot limit matches the
    /// slot arrays that ClearDiscoveredLobbies and OnLobbyJoinDiscovered use.
    /// </summary>
    private void RenderDiscoveredLobbies(LobbyDiscoverEntry[] lobbies)
    {
        // Starts from a cleared state so slots left over from an earlier, longer list never stay
        // clickable.
        ClearDiscoveredLobbies("No joinable games right now.");
        if (lobbies == null || lobbies.Length == 0)
            return;

        int slot = 0;
        // slot advances only for accepted entries, so skipped ones leave no gaps: for entries [A
        // joinable, B not joinable, C joinable], A fills slot 0, C fills slot 1, and the status
        // reads "Found 2 joinable game(s)".
        for (int i = 0; i < lobbies.Length && slot < 5; i++)
        {
            LobbyDiscoverEntry entry = lobbies[i];
            if (entry == null || !entry.joinable || string.IsNullOrEmpty(entry.code))
                continue;

            // The code is kept per slot so a later tap can join that lobby by index.
            lobbyDiscoverCodes[slot] = entry.code;

            GameObject btn = lobbyDiscoverButtons[slot];
            TextMeshProUGUI label = lobbyDiscoverLabels[slot];
            if (btn != null)
            {
                btn.SetActive(true);
                Button b = btn.GetComponent<Button>();
                if (b != null)
                    b.interactable = true;
            }

            if (label != null)
            {
                string phase = entry.hasStarted ? "IN PLAY" : "WAITING";
                // For an entry with code X, 2 of 4 players and not started, the label reads "X
                // 2/4  WAITING".
                label.text = $"{entry.code}  {entry.connectedPlayers}/{entry.maxPlayers}  {phase}";
            }

            slot++;
        }

        if (lobbyDiscoverStatus != null)
        {
            lobbyDiscoverStatus.text = slot > 0
                ? $"Found {slot} joinable game(s). Tap one to join."
                : "No joinable games right now.";
        }
    }

    /// <summary>
    /// Resets all five slots: each code becomes empty, buttons stay visible but cannot be clicked,
    /// and only the first label shows the hint.
    /// </summary>
    private void ClearDiscoveredLobbies(string hint)
    {
        for (int i = 0; i < 5; i++)
        {
            // An empty code is what makes OnLobbyJoinDiscovered ignore a tap on this slot.
            lobbyDiscoverCodes[i] = "";
            // Missing or short button and label arrays are tolerated here by treating those slots
            // as null.
            GameObject btn = lobbyDiscoverButtons != null && i < lobbyDiscoverButtons.Length ? lobbyDiscoverButtons[i] : null;
            TextMeshProUGUI label = lobbyDiscoverLabels != null && i < lobbyDiscoverLabels.Length ? lobbyDiscoverLabels[i] : null;
            if (btn != null)
            {
                btn.SetActive(true);
                Button b = btn.GetComponent<Button>();
                if (b != null)
                    b.interactable = false;
            }
            if (label != null)
                label.text = i == 0 ? hint : "";
        }
    }

    /// <summary>
    /// Joins a lobby through the same UI as typing a code: it fills the code input, reveals the
    /// label and connect button, then calls OnLobbyConnect.
    /// </summary>
    private void OnLobbyJoinDiscovered(int slot)
    {
        // Rejects indices outside the five slots and slots that ClearDiscoveredLobbies emptied.
        if (slot < 0 || slot >= 5)
            return;

        string code = lobbyDiscoverCodes[slot];
        if (string.IsNullOrEmpty(code))
            return;

        if (lobbyCodeInput != null)
        {
            lobbyCodeInput.gameObject.SetActive(true);
            lobbyCodeInput.text = code;
        }

        GameObject lbl = lobbyPanel.transform.Find("IPLabel")?.gameObject;
        if (lbl != null)
            lbl.SetActive(true);

        if (lobbyConnectBtn != null)
            lobbyConnectBtn.SetActive(true);

        lobbyStatus.text = $"Joining lobby {code}...";
        OnLobbyConnect();
    }

    /// <summary>
    /// Reuses a VoiceChatManager already on the network object or adds one, then subscribes to its
    /// status changes.
    /// </summary>
    private void EnsureVoiceChatManager(SimpleNetworkManager net)
    {
        if (net == null) return;

        // Unsubscribes from any previous manager first, so calling this again never leaves
        // UpdateVoiceUi attached twice.
        if (voiceChat != null)
            voiceChat.OnStatusChanged -= UpdateVoiceUi;

        VoiceChatManager manager = net.GetComponent<VoiceChatManager>();
        if (manager == null)
            manager = net.gameObject.AddComponent<VoiceChatManager>();

        voiceChat = manager;
        // Initialize runs before the subscription and the settings refresh, so the manager is
        // bound to net before anything is asked of it.
        voiceChat.Initialize(net);
        voiceChat.OnStatusChanged += UpdateVoiceUi;
        ApplyVoiceSettings();
        // Pushes the current status at once instead of waiting for the next status event.
        UpdateVoiceUi(voiceChat.StatusText);
    }

    /// <summary>
    /// Re-reads the voice settings into the manager, then refreshes every voice label.
    /// </summary>
    private void ApplyVoiceSettings()
    {
        if (voiceChat != null)
            voiceChat.RefreshSettings();

        UpdateVoiceUi();
        // Called with no argument, this writes the fallback summary, so it is what the lobby voice
        // status shows when this method ends.
        UpdateLobbyVoiceUi();
    }

    private void UpdateVoiceUi()
    {
        // Without a manager, the status is built from GameSettings alone.
        string status = voiceChat != null ? voiceChat.StatusText : GetVoiceFallbackStatus();
        UpdateVoiceUi(status);
    }

    /// <summary>
    /// In-game and loading-screen status are blanked outside multiplayer; the lobby status is not
    /// gated that way.
    /// </summary>
    private void UpdateVoiceUi(string status)
    {
        if (voiceStatusText != null)
            voiceStatusText.text = GameSettings.IsMultiplayer ? status : "";

        if (loadingVoiceText != null)
            loadingVoiceText.text = GameSettings.IsMultiplayer ? status : "";

        UpdateLobbyVoiceUi(status);
    }

    private void UpdateLobbyVoiceUi(string status = null)
    {
        // A null status falls back to the text built from GameSettings.
        if (lobbyVoiceStatus != null)
            lobbyVoiceStatus.text = status ?? GetVoiceFallbackStatus();

        if (lobbyVoiceBtn != null)
        {
            TextMeshProUGUI label = lobbyVoiceBtn.transform.Find("Label")?.GetComponent<TextMeshProUGUI>();
            // The button label reflects only the enabled flag, not the push-to-talk mode.
            if (label != null)
                label.text = GameSettings.VoiceChatEnabled ? "VOICE: ON" : "VOICE: OFF";
        }
    }

    private string GetVoiceFallbackStatus()
    {
        // For voice enabled with push-to-talk on, this returns "VOICE: ON | PTT"; with
        // push-to-talk off it returns "OPEN MIC" after the bar.
        return "VOICE: " + (GameSettings.VoiceChatEnabled ? "ON" : "OFF") + " | " +
               (GameSettings.VoiceChatPushToTalk ? "PTT" : "OPEN MIC");
    }

    private void OnLobbyToggleVoice()
    {
        // Flips the setting and reapplies it, so the manager and all labels pick up the change in
        // one step.
        GameSettings.VoiceChatEnabled = !GameSettings.VoiceChatEnabled;
        ApplyVoiceSettings();
    }

    private void OnLobbyToggleVoiceMode()
    {
        GameSettings.VoiceChatPushToTalk = !GameSettings.VoiceChatPushToTalk;
        ApplyVoiceSettings();
    }

    /// <summary>
    /// Coroutine that waits briefly, shows the loading screen, loads the map, and only then wires
    /// cars, so the local car exists before SetupMultiplayerCars runs; forcedLat and forcedLon pass
    /// straight through to LoadMapData.
    /// </summary>
    private IEnumerator StartMultiplayerGame(string location, double? forcedLat = null, double? forcedLon = null)
    {
        // Wait for connected confirmation
        yield return new WaitForSeconds(0.3f);

        ShowState(GameState.Loading);
        SetLoadingProgress(0f, "Connecting to server...");
        locationLabel.text = location + " [ONLINE]";

        // Load map
        yield return LoadMapData(location, forcedLat, forcedLon);

        // Spawn both cars and link minimap
        SetupMultiplayerCars();
    }

    /// <summary>
    /// Any exception from setup is logged instead of propagating, so the map stays playable even
    /// when remote-car wiring fails.
    /// </summary>
    private void SetupMultiplayerCars()
    {
        try
        {
            SetupMultiplayerCarsInternal();
        }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogError($"[Bootstrap] SetupMultiplayerCars FAILED: {ex}\nMultiplayer will be degraded " +
                                       "— please report this.");
        }
    }

    private void SetupMultiplayerCarsInternal()
    {
        // Without a network manager there is nothing to wire, and the method returns before
        // touching any handlers.
        SimpleNetworkManager net = SimpleNetworkManager.Instance;
        if (net == null) return;

        // Unsubscribe any prior session handlers before clearing remote references.
        if (remotePositionHandler != null) net.OnRemotePositionReceived -= remotePositionHandler;
        // Handlers from an earlier session are removed first, so a repeated setup never delivers
        // each event twice.
        if (remotePeerDisconnectedHandler != null) net.OnPeerDisconnected -= remotePeerDisconnectedHandler;
        if (inGamePeerConnectedHandler != null) net.OnPeerConnected -= inGamePeerConnectedHandler;

        // A remote car left from an earlier session is destroyed before the new handlers can
        // reference it.
        if (remoteCar != null)
        {
            Destroy(remoteCar);
            remoteCar = null;
            remoteCarScript = null;
        }

        // Wire local car to the network manager (for position broadcasts)
        net.SetLocalCar(carObject.transform);
        // Reconnection is enabled only for the race itself; CleanupMultiplayerSession turns it off
        // again.
        net.AutoReconnect = true; // allow reconnection after peer disconnect
        UnityEngine.Debug.Log("[Bootstrap] SetupMultiplayerCars — local car registered, auto-reconnect ON.");

        // Store handlers as fields so they can be named and unsubscribed
        remotePositionHandler = data =>
        {
            // Reads the current remoteCarScript field at call time, so updates go to whichever
            // remote car exists and are dropped while there is none.
            if (remoteCarScript != null)
                remoteCarScript.UpdatePosition(data);
        };
        net.OnRemotePositionReceived += remotePositionHandler;

        // If the remote peer disconnects, destroy the remote car and clean up
        remotePeerDisconnectedHandler = () =>
        {
            UnityEngine.Debug.Log("[Bootstrap] Remote peer disconnected — removing remote car.");
            // Clearing the fields as well as destroying the object keeps the position handler from
            // calling into a destroyed car.
            if (remoteCar != null)
            {
                Destroy(remoteCar);
                remoteCar = null;
                remoteCarScript = null;
            }
            // Clear minimap remote car reference
            if (minimap != null) minimap.SetRemoteCar(null);
            // The maps are told the remote car is gone so they stop tracking the destroyed
            // transform.
            if (fullMapView != null) fullMapView.SetRemote(null);
        };
        net.OnPeerDisconnected += remotePeerDisconnectedHandler;

        // Listen for a peer connecting while already in-game (reconnect / late join).
        inGamePeerConnectedHandler = () =>
        {
            // Connections during the loading phase are ignored here; those are picked up by the
            // already-connected check at the end of setup.
            if (state != GameState.Game) return;
            UnityEngine.Debug.Log($"[Bootstrap] Remote peer connected in-game: {net.RemotePlayerName} — spawning remote car.");
            // SpawnRemoteCar replaces any existing remote car, so a reconnect never leaves two
            // remote cars.
            SpawnRemoteCar(net);
        };
        net.OnPeerConnected += inGamePeerConnectedHandler;

        // Show chat HUD
        if (chatHUD != null)
        {
            chatHUD.gameObject.SetActive(true);
            // The chat HUD is activated before Initialize so it is live for the session; cleanup
            // calls Shutdown and hides it again.
            chatHUD.Initialize(net);
        }

        // Spawn remote car only if there's already a confirmed peer connection;
        // otherwise wait for OnPeerConnected via inGamePeerConnectedHandler above.
        if (net.IsConnected && !string.IsNullOrEmpty(net.RemotePlayerName))
        {
            // A peer counts as confirmed only when the manager reports a connection and a
            // non-empty remote name.
            UnityEngine.Debug.Log($"[Bootstrap] Peer already connected ({net.RemotePlayerName}) — spawning remote car immediately.");
            SpawnRemoteCar(net);
        }
        else
        {
            UnityEngine.Debug.Log("[Bootstrap] No peer yet — remote car will spawn when peer connects.");
            // FullMapView still needs to know the local car even if no remote car yet.
            if (fullMapView != null)
                fullMapView.Initialize(carObject.transform, null, carObject.transform);
        }
    }

    /// <summary>
    /// Destroys any existing remote car and spawns a fresh one for the currently
    /// connected peer. Safe to call multiple times (host reconnect flow).
    /// </summary>
    private void SpawnRemoteCar(SimpleNetworkManager net)
    {
        // Always starts from a fresh object, which is what lets reconnects call this repeatedly.
        if (remoteCar != null)
        {
            Destroy(remoteCar);
            remoteCar = null;
            remoteCarScript = null;
        }

        remoteCar = new GameObject("RemoteCar");
        // The new car is placed 5 units to the local car's right, or at the world origin when
        // there is no local car.
        remoteCar.transform.position = carObject != null
            ? carObject.transform.position + carObject.transform.right * 5f
            : Vector3.zero;
        remoteCarScript = remoteCar.AddComponent<RemoteCar>();
        UnityEngine.Color blue = new UnityEngine.Color(0.15f, 0.4f, 0.85f);
        // The remote player is drawn in a fixed blue, with the car style reported by the network
        // manager.
        remoteCarScript.Initialize(net.RemotePlayerName, blue, net.RemoteCarStyle);

        if (minimap != null)
            minimap.SetRemoteCar(remoteCar.transform);

        // The full map is re-initialized with both transforms, replacing the null remote it may
        // have received during setup.
        if (fullMapView != null)
            fullMapView.Initialize(carObject.transform, remoteCar.transform, carObject.transform);

        UnityEngine.Debug.Log($"[Bootstrap] Remote car spawned for '{net.RemotePlayerName}' (style={net.RemoteCarStyle}).");
    }

    /// <summary>
    /// Ends a session: detaches every stored handler, shuts down chat, voice and the remote car,
    /// then shuts down the network manager and optionally destroys its GameObject.
    /// </summary>
    private void CleanupMultiplayerSession(bool destroyNetworkObject)
    {
        SimpleNetworkManager net = SimpleNetworkManager.Instance;
        if (net != null)
        {
            if (remotePositionHandler != null) net.OnRemotePositionReceived -= remotePositionHandler;
            if (remotePeerDisconnectedHandler != null) net.OnPeerDisconnected -= remotePeerDisconnectedHandler;
            if (inGamePeerConnectedHandler != null) net.OnPeerConnected -= inGamePeerConnectedHandler;
            // Besides the three session handlers, this also removes the lobby-state and
            // server-error handlers if they were set.
            if (lobbyStateHandler != null) net.OnLobbyStateReceived -= lobbyStateHandler;
            if (serverErrorHandler != null) net.OnServerError -= serverErrorHandler;
        }
        // The fields are nulled even when the manager is already gone, so the next setup starts
        // with no stale handlers.
        remotePositionHandler = null;
        remotePeerDisconnectedHandler = null;
        inGamePeerConnectedHandler = null;
        lobbyStateHandler = null;
        serverErrorHandler = null;

        if (chatHUD != null)
        {
            chatHUD.Shutdown();
            chatHUD.gameObject.SetActive(false);
        }

        if (voiceChat != null)
            voiceChat.OnStatusChanged -= UpdateVoiceUi;
        // Dropping the reference means the next EnsureVoiceChatManager call treats voice as
        // unbound.
        voiceChat = null;

        if (remoteCar != null)
        {
            Destroy(remoteCar);
            remoteCar = null;
            remoteCarScript = null;
        }

        if (net != null)
        {
            // Auto-reconnect is switched off before Shutdown, so the setting enabled during setup
            // does not remain on for the closed connection.
            net.AutoReconnect = false;
            net.Shutdown();
            // Passing false keeps the manager object alive and only shuts it down.
            if (destroyNetworkObject)
                Destroy(net.gameObject);
        }
    }

    /// <summary>
    /// Opens the garage on the currently saved car style with the preview turned to a starting
    /// angle of 112.
    /// </summary>
    private void OnGarageClicked()
    {
        garagePanel.SetActive(true);
        garageSelectedIndex = GameSettings.CarStyle;
        garageCarRotation = 112f;
        if (garagePreviewRoot != null)
            garagePreviewRoot.SetActive(true);
        // The preview car is spawned and rendered once before UpdateGarageDisplay runs, so the
        // panel does not open on an empty preview.
        SpawnGaragePreviewCar();
        ForceGaragePreviewRender();
        UpdateGarageDisplay();
    }

    /// <summary>
    /// Creates the full-screen garage panel under the menu, hidden until OnGarageClicked shows it.
    /// </summary>
    private void BuildGaragePanel()
    {
        // Without a menu panel, garagePanel is not created at all and only a warning is logged.
        if (menuPanel == null)
        {
            Debug.LogWarning("[Garage] menuPanel is null — skipping garage panel build.");
            return;
        }

        garagePanel = new GameObject("GaragePanel");
        garagePanel.transform.SetParent(menuPanel.transform, false);
        RectTransform panelRect = garagePanel.AddComponent<RectTransform>();
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.sizeDelta = Vector2.zero;
        // Hidden before the contents are built, so a failure below still leaves an invisible panel
        // instead of a half-built visible one.
        garagePanel.SetActive(false);

        try
        {
            // Build errors are logged and swallowed, so the menu keeps working with a partial
            // garage panel.
            BuildGaragePanelContents();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Garage] Failed to build garage UI: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Builds the garage layout on garagePanel using anchor fractions of the screen, and stores the
    /// labels, stat texts and slot backgrounds that other garage methods update.
    /// </summary>
    private void BuildGaragePanelContents()
    {
        // Background image
        try
        {
            // The background has its own try so a missing or bad texture costs only the image, not
            // the rest of the layout.
            Texture2D bgTex = LoadGarageBackgroundTexture();
            if (bgTex != null)
            {
                GameObject bgObj = new GameObject("GarageBg");
                bgObj.transform.SetParent(garagePanel.transform, false);
                Image bgImg = bgObj.AddComponent<Image>();
                // The sprite covers the whole texture with a centered pivot and is stretched to
                // fill the panel, since preserveAspect is off.
                bgImg.sprite = Sprite.Create(bgTex, new Rect(0, 0, bgTex.width, bgTex.height), Vector2.one * 0.5f);
                bgImg.preserveAspect = false;
                RectTransform bgRect = bgObj.GetComponent<RectTransform>();
                bgRect.anchorMin = Vector2.zero;
                bgRect.anchorMax = Vector2.one;
                bgRect.sizeDelta = Vector2.zero;
            }
        }
        catch (System.Exception bgEx)
        {
            Debug.LogWarning($"[Garage] Could not load background: {bgEx.Message}");
        }

        // Top overlay bar
        GameObject overlayTop = new GameObject("OverlayTop");
        overlayTop.transform.SetParent(garagePanel.transform, false);
        Image topImg = overlayTop.AddComponent<Image>();
        topImg.color = new Color(0f, 0f, 0f, 0.5f);
        RectTransform topRect = overlayTop.GetComponent<RectTransform>();
        // The top 15% of the screen (y 0.85 to 1) gets a half-transparent dark bar behind the
        // title.
        topRect.anchorMin = new Vector2(0f, 0.85f); topRect.anchorMax = Vector2.one; topRect.sizeDelta = Vector2.zero;

        // Left sidebar overlay
        GameObject overlayLeft = new GameObject("OverlayLeft");
        overlayLeft.transform.SetParent(garagePanel.transform, false);
        Image leftImg = overlayLeft.AddComponent<Image>();
        leftImg.color = new Color(0f, 0f, 0f, 0.35f);
        RectTransform leftRect = overlayLeft.GetComponent<RectTransform>();
        // The left sidebar spans x 0 to 0.22 between the bottom bar and the top bar.
        leftRect.anchorMin = new Vector2(0f, 0.22f); leftRect.anchorMax = new Vector2(0.22f, 0.85f); leftRect.sizeDelta = Vector2.zero;

        // Title
        MakeText(garagePanel.transform, "GarageTitle", "GARAGE", 48f, new Color(1f, 0.85f, 0.2f), FontStyles.Bold, new Vector2(0.12f, 0.92f), new Vector2(300f, 60f));

        // Categories (placeholders)
        string[] cats = { "VEHICLES", "CUSTOMIZE", "UPGRADES", "TUNING" };
        // Category rows step down by 0.065 from y 0.72, giving 0.72, 0.655, 0.59 and 0.525.
        float catY = 0.72f;
        for (int i = 0; i < cats.Length; i++)
        {
            float y = catY - i * 0.065f;
            GameObject btnObj = new GameObject($"Cat_{cats[i]}");
            btnObj.transform.SetParent(garagePanel.transform, false);
            RectTransform r = btnObj.AddComponent<RectTransform>();
            r.anchorMin = new Vector2(0.03f, y); r.anchorMax = new Vector2(0.03f, y);
            r.pivot = new Vector2(0, 0.5f); r.sizeDelta = new Vector2(200, 32);
            Image bg = btnObj.AddComponent<Image>();
            // Only the first category is highlighted and bold; the others are dimmed with a
            // rich-text color tag and have no click handling.
            bg.color = (i == 0) ? BTN_ACTIVE : new Color(0.15f, 0.15f, 0.18f, 0.7f);
            GameObject lblObj = new GameObject("Label");
            lblObj.transform.SetParent(btnObj.transform, false);
            TextMeshProUGUI lbl = lblObj.AddComponent<TextMeshProUGUI>();
            lbl.text = (i == 0) ? cats[i] : $"<color=#666>{cats[i]}";
            lbl.fontSize = (i == 0) ? 17 : 14; lbl.color = BTN_TEXT;
            lbl.fontStyle = (i == 0) ? FontStyles.Bold : FontStyles.Normal;
            lbl.alignment = TextAlignmentOptions.MidlineLeft;
            if (menuFont != null) lbl.font = menuFont;
            lbl.characterSpacing = 2f;
            RectTransform rR = lblObj.GetComponent<RectTransform>();
            rR.anchorMin = Vector2.zero; rR.anchorMax = Vector2.one; rR.offsetMin = new Vector2(12, 0); rR.offsetMax = Vector2.zero;
        }

        // Bottom bar overlay
        GameObject bottomBar = new GameObject("BottomBar");
        bottomBar.transform.SetParent(garagePanel.transform, false);
        Image botImg = bottomBar.AddComponent<Image>();
        botImg.color = new Color(0.04f, 0.04f, 0.06f, 0.85f);
        RectTransform botRect = bottomBar.GetComponent<RectTransform>();
        // The bottom bar takes the lowest 22% of the screen, which is where the left sidebar ends.
        botRect.anchorMin = new Vector2(0, 0f); botRect.anchorMax = new Vector2(1, 0.22f); botRect.sizeDelta = Vector2.zero;

        // Car info
        GameObject carInfo = new GameObject("CarInfo");
        carInfo.transform.SetParent(garagePanel.transform, false);
        RectTransform infoRect = carInfo.AddComponent<RectTransform>();
        infoRect.anchorMin = new Vector2(0.02f, 0.02f); infoRect.anchorMax = new Vector2(0.3f, 0.2f); infoRect.sizeDelta = Vector2.zero;
        Image infoBg = carInfo.AddComponent<Image>();
        infoBg.color = new Color(0.08f, 0.08f, 0.1f, 0.8f);
        GameObject nameLbl = MakeText(carInfo.transform, "CarName", "CLASSIC", 26f, Color.white, FontStyles.Bold, new Vector2(0.5f, 0.78f), new Vector2(250, 35));
        garageCarName = nameLbl.GetComponent<TextMeshProUGUI>();
        GameObject classLbl = MakeText(carInfo.transform, "CarClass", "CLASS  S", 14f, new Color(0.95f, 0.6f, 0.1f), FontStyles.Bold, new Vector2(0.5f, 0.55f), new Vector2(250, 22));
        // Name and class labels are created with default text and kept in fields so they can be
        // replaced later.
        garageCarClass = classLbl.GetComponent<TextMeshProUGUI>();

        string[] stats = { "TOP SPEED", "ACCELERATION", "HANDLING", "BRAKING" };
        garageStatBars = new TextMeshProUGUI[stats.Length];
        for (int s = 0; s < stats.Length; s++)
        {
            // Stat rows sit inside the car-info box at y 0.38, 0.28, 0.18 and 0.08.
            float y = 0.38f - s * 0.10f;
            GameObject statObj = MakeText(carInfo.transform, $"Stat_{stats[s]}", stats[s], 10f, new Color(0.7f, 0.7f, 0.7f), FontStyles.Normal, new Vector2(0.5f, y), new Vector2(250, 16));
            garageStatBars[s] = statObj.GetComponent<TextMeshProUGUI>();
        }

        // Car selection slots
        int slotCount = GameSettings.CarStyleNames.Length;
        // One slot per entry in CarStyleNames, so the slot index lines up with the car-style index
        // read from GameSettings.CarStyle.
        garageCarSlotBgs = new Image[slotCount];
        float sW = 0.09f;
        float totalW = slotCount * sW;
        // The row is centered on x 0.5: with 5 styles, totalW is 0.45 and sX is 0.32, so slots sit
        // at 0.32, 0.41, 0.50, 0.59 and 0.68.
        float sX = 0.5f - totalW * 0.5f + sW * 0.5f;
        for (int si = 0; si < slotCount; si++)
        {
            float x = sX + si * sW;
            GameObject slotObj = new GameObject($"CarSlot_{si}");
            slotObj.transform.SetParent(garagePanel.transform, false);
            RectTransform sr = slotObj.AddComponent<RectTransform>();
            sr.anchorMin = new Vector2(x, 0.04f); sr.anchorMax = new Vector2(x, 0.04f);
            // Each slot is anchored at a single point with a bottom-center pivot and a fixed 90 by
            // 70 size, so slot width does not scale with the screen.
            sr.pivot = new Vector2(0.5f, 0.0f); sr.sizeDelta = new Vector2(90, 70);
            Image slotBg = slotObj.AddComponent<Image>();
            slotBg.color = BTN_NORMAL;
            // The backgrounds are stored by index so the selected slot can be recolored later.
            garageCarSlotBgs[si] = slotBg;

            GameObject slotLblObj = new GameObject("Label");
            slotLblObj.transform.SetParent(slotObj.transform, false);
            TextMeshProUGUI sl = slotLblObj.AddComponent<TextMeshProUGUI>();
            sl.text = GameSettings.CarStyleNames[si]; sl.fontSize = 10f; sl.color = BTN_TEXT;
            sl.alignment = TextAlignmentOptions.Center;
            if (menuFont != null) sl.font = menuFont;
            RectTransform slr = slotLblObj.GetComponent<RectTransform>();
            slr.anchorMin = Vector2.zero; slr.anchorMax = Vector2.one; slr.sizeDelta = Vector2.zero;
        }

        // Car preview
        SetupGaragePreview();

        // RenderTexture RawImage (car 3D model)
        if (garageRT != null)
        {
            // The RawImage is created only when garageRT has a value after SetupGaragePreview, so
            // that call has to come before this check.
            GameObject prevRT = new GameObject("CarPreview");
            prevRT.transform.SetParent(garagePanel.transform, false);
            garagePreviewImage = prevRT.AddComponent<RawImage>();
            garagePreviewImage.texture = garageRT;
            garagePreviewImage.color = Color.white;
            // raycastTarget is off so the preview does not take pointer input meant for controls
            // it overlaps.
            garagePreviewImage.raycastTarget = false;
            RectTransform prevRect = prevRT.GetComponent<RectTransform>();
            prevRect.anchorMin = new Vector2(0.22f, 0.18f);
            prevRect.anchorMax = new Vector2(0.86f, 0.72f);
            prevRect.sizeDelta = Vector2.zero;
        }

        // Selected car name
        GameObject selectedName = MakeText(garagePanel.transform, "SelectedName", "", 32f, Color.white, FontStyles.Bold, new Vector2(0.6f, 0.86f), new Vector2(400, 50));
        // The selected-name label starts empty and is kept in a field so the current choice can be
        // shown there.
        garageCenterLabel = selectedName.GetComponent<TextMeshProUGUI>();

        // Bottom hint
        MakeText(garagePanel.transform, "GarageHint", "< >  Browse   |   Enter / A  Select   |   Esc / B  Back", 13f, new Color(1f, 1f, 1f, 0.35f), FontStyles.Normal, new Vector2(0.5f, 0.005f), new Vector2(500, 20));

        // Selector arrow
        MakeText(garagePanel.transform, "Arrow", "▲", 16f, new Color(1f, 0.85f, 0.2f), FontStyles.Bold, new Vector2(0.5f, 0.17f), new Vector2(30, 25));
    }
}
