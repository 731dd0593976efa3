/*
 * Routes each frame's keyboard, gamepad and generic joystick input to whichever menu panel or
 * gameplay action is active, then refreshes the HUD and advances the game track, with small
 * helpers that build uGUI and TextMeshPro elements at runtime. Update gathers per-device presses
 * into intent flags (up, down, select, cancel and so on) and acts on at most one of them per panel
 * per frame, using the priority order written in each block. The location overlay, garage, options
 * and main menu blocks form one else-if chain, so a key that closes one panel cannot reach the
 * next in the same frame. The single menuStickHeld field is shared by every stick-driven menu and
 * every device to turn analog stick pushes into one step per push. The helpers all parent under
 * the shared canvas; MakeSimpleButton builds on SetRect and MakeText.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Events;

public partial class Bootstrap : MonoBehaviour
{
    /// <summary>
    /// Because this return is at the top, the push-to-talk notification, HUD refresh and
    /// AdvanceGameTrack are also skipped while the console is open, not just menu input.
    /// </summary>
    private void Update()
    {
        // When dev console is open, skip game input — let it catch ESC etc.
        if (devConsole != null && devConsole.IsOpen) return;

        var kb = Keyboard.current;
        var gp = Gamepad.current;

        // ---- Input detection for menu / skip actions ----
        bool anyPressed = false;
        // escape is true for Esc and also for gamepad B or Start, so those gamepad buttons later
        // toggle the pause menu during play; anyPressed is used only to skip the intro.
        bool escape = false;
        if (kb != null)
        {
            // anyKey reports any keyboard key going down this frame, so even modifier keys skip
            // the intro.
            anyPressed = kb.anyKey.wasPressedThisFrame;
            escape = kb.escapeKey.wasPressedThisFrame;
        }
        if (gp != null)
        {
            anyPressed |= gp.aButton.wasPressedThisFrame
                       || gp.bButton.wasPressedThisFrame
                       || gp.startButton.wasPressedThisFrame;
            escape |= gp.bButton.wasPressedThisFrame || gp.startButton.wasPressedThisFrame;
        }
        // Devices that appear as Joystick rather than Gamepad are scanned control by control; any
        // of their buttons counts as anyPressed, but none of them sets escape.
        foreach (var device in InputSystem.devices)
        {
            if (device is Joystick joy)
            {
                foreach (var ctrl in joy.allControls)
                {
                    var btn = ctrl as ButtonControl;
                    if (btn != null && btn.wasPressedThisFrame)
                        anyPressed = true;
                }
            }
        }

        // ---- Push-to-talk detection (V key or gamepad shoulder buttons) ----
        bool vPressed = false;
        // isPressed reads the held state rather than a fresh press, so push-to-talk stays true for
        // every frame the V key or a shoulder button is held down.
        if (kb != null) vPressed = kb.vKey.isPressed;
        if (gp != null)
        {
            vPressed = vPressed || gp.leftShoulder.isPressed || gp.rightShoulder.isPressed;
        }
        // Notify VoiceChatManager of push-to-talk state
        if (voiceChat != null)
        {
            // With voice chat enabled and push-to-talk off, ptt is true every frame whatever is
            // pressed; with push-to-talk on it follows vPressed; with voice chat disabled it is
            // always false.
            bool ptt = GameSettings.VoiceChatEnabled && (!GameSettings.VoiceChatPushToTalk || vPressed);
            voiceChat.NotifyPushToTalkHeld(ptt);
        }

        // ---- Skip intro on any input ----
        if (state == GameState.Intro && anyPressed)
        {
            // StopAllCoroutines halts every coroutine running on this component, not only the
            // intro sequence, before switching to the menu.
            StopAllCoroutines();
            ShowState(GameState.Menu);
            return; // the skipping key must not also select a menu item
        }

        // ---- Menu navigation ----
        if (state == GameState.Menu && lobbyPanel != null && lobbyPanel.activeSelf && !locationOverlay.activeSelf)
        {
            // This lobby check is a separate if, outside the else-if chain below, and is skipped
            // while the location overlay is visible so that Esc or east closes the overlay
            // instead.
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
                OnLobbyBack();
            if (gp != null && gp.buttonEast.wasPressedThisFrame)
                OnLobbyBack();
        }

        // Select opens the drive through OnDriveClicked and cancel only hides the overlay; if both
        // are pressed in one frame, select wins.
        if (state == GameState.Menu && locationOverlay.activeSelf)
        {
            bool select = false;
            bool cancel = false;
            if (kb != null) { select = kb.enterKey.wasPressedThisFrame; cancel = kb.escapeKey.wasPressedThisFrame; }
            if (gp != null)
            {
                select |= gp.buttonSouth.wasPressedThisFrame || gp.startButton.wasPressedThisFrame;
                cancel |= gp.buttonEast.wasPressedThisFrame; // buttonEast
            }
            foreach (var device in InputSystem.devices)
            {
                if (device is Joystick joy)
                {
                    foreach (var ctrl in joy.allControls)
                    {
                        var btn = ctrl as ButtonControl;
                        if (btn != null && btn.wasPressedThisFrame)
                        {
                            // Joystick buttons are matched by control name only; a pressed button
                            // whose name is not listed here is ignored.
                            if (btn.name == "trigger" || btn.name == "button2") select = true;
                            if (btn.name == "button1" || btn.name == "button3") cancel = true;
                        }
                    }
                }
            }
            if (select) OnDriveClicked();
            else if (cancel) locationOverlay.SetActive(false);
        }

        // Garage navigation (one panel handles a key per frame: the key that closes it must not reach the menu)
        else if (state == GameState.Menu && garagePanel != null && garagePanel.activeSelf)
        {
            // Garage input accepts arrows or A/D, the gamepad dpad and left stick, and joystick
            // hats and sticks, all merged into one set of flags.
            bool left = false, right = false;
            bool select = false, cancel = false;
            if (kb != null)
            {
                left = kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame;
                right = kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame;
                select = kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame;
                cancel = kb.escapeKey.wasPressedThisFrame;
            }
            if (gp != null)
            {
                left |= gp.dpad.left.wasPressedThisFrame;
                right |= gp.dpad.right.wasPressedThisFrame;
                select |= gp.buttonSouth.wasPressedThisFrame;
                cancel |= gp.buttonEast.wasPressedThisFrame;
                var stick = gp.leftStick.ReadValue();
                // The stick steps once when x passes ±0.5, then menuStickHeld blocks further steps
                // until |x| drops below 0.2; between 0.2 and 0.5 the latch is kept. Example: x of
                // 0.6 steps right, 0.4 does nothing, 0.1 resets, 0.6 steps right again.
                if (stick.x > 0.5f && !menuStickHeld) { right = true; menuStickHeld = true; }
                else if (stick.x < -0.5f && !menuStickHeld) { left = true; menuStickHeld = true; }
                else if (Mathf.Abs(stick.x) < 0.2f) menuStickHeld = false;
            }
            // The same menuStickHeld latch is read and written by the gamepad above and by every
            // joystick in this loop, as well as by the options, main menu and pause blocks.
            foreach (var device in InputSystem.devices)
            {
                if (device is Joystick joy)
                {
                    var stick = joy.stick.ReadValue();
                    if (stick.x > 0.5f && !menuStickHeld) { right = true; menuStickHeld = true; }
                    else if (stick.x < -0.5f && !menuStickHeld) { left = true; menuStickHeld = true; }
                    else if (Mathf.Abs(stick.x) < 0.2f) menuStickHeld = false;
                    foreach (var ctrl in joy.allControls)
                    {
                        var btn = ctrl as ButtonControl;
                        if (btn != null && btn.wasPressedThisFrame)
                        {
                            if (btn.name == "left") left = true;
                            if (btn.name == "right") right = true;
                            if (btn.name == "trigger" || btn.name == "button2") select = true;
                            if (btn.name == "button1" || btn.name == "button3") cancel = true;
                        }
                    }
                }
            }
            // Only one action runs per frame, in the order left, right, select, cancel.
            if (left) GarageNavigate(-1);
            else if (right) GarageNavigate(1);
            else if (select) GarageSelect();
            else if (cancel) CloseGarage();
        }

        else if (state == GameState.Menu && optionsPanel.activeSelf)
        {
            // Options input adds up and down to the garage set; vertical movement picks a row,
            // horizontal adjusts the selected value.
            bool up = false, down = false, left = false, right = false, select = false, cancel = false;
            if (kb != null)
            {
                up = kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame;
                down = kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame;
                left = kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame;
                right = kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame;
                select = kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame;
                cancel = kb.escapeKey.wasPressedThisFrame;
            }
            if (gp != null)
            {
                up |= gp.dpad.up.wasPressedThisFrame;
                down |= gp.dpad.down.wasPressedThisFrame;
                left |= gp.dpad.left.wasPressedThisFrame;
                right |= gp.dpad.right.wasPressedThisFrame;
                select |= gp.buttonSouth.wasPressedThisFrame;
                cancel |= gp.buttonEast.wasPressedThisFrame;
                var stick = gp.leftStick.ReadValue();
                // The vertical axis is checked before the horizontal one, so a diagonal push steps
                // the row. The latch clears only when sqrMagnitude is below 0.04, that is, when
                // the stick is within 0.2 of center on both axes together; (0.15, 0.15) gives
                // 0.045 and does not clear it.
                if (stick.y > 0.5f && !menuStickHeld) { up = true; menuStickHeld = true; }
                else if (stick.y < -0.5f && !menuStickHeld) { down = true; menuStickHeld = true; }
                else if (stick.x > 0.5f && !menuStickHeld) { right = true; menuStickHeld = true; }
                else if (stick.x < -0.5f && !menuStickHeld) { left = true; menuStickHeld = true; }
                else if (stick.sqrMagnitude < 0.04f) menuStickHeld = false;
            }
            foreach (var device in InputSystem.devices)
            {
                if (device is Joystick joy)
                {
                    var stick = joy.stick.ReadValue();
                    if (stick.y > 0.5f && !menuStickHeld) { up = true; menuStickHeld = true; }
                    else if (stick.y < -0.5f && !menuStickHeld) { down = true; menuStickHeld = true; }
                    else if (stick.x > 0.5f && !menuStickHeld) { right = true; menuStickHeld = true; }
                    else if (stick.x < -0.5f && !menuStickHeld) { left = true; menuStickHeld = true; }
                    else if (stick.sqrMagnitude < 0.04f) menuStickHeld = false;
                    foreach (var ctrl in joy.allControls)
                    {
                        var btn = ctrl as ButtonControl;
                        if (btn != null && btn.wasPressedThisFrame)
                        {
                            if (btn.name == "up") up = true;
                            if (btn.name == "down") down = true;
                            if (btn.name == "left") left = true;
                            if (btn.name == "right") right = true;
                            if (btn.name == "trigger" || btn.name == "button2") select = true;
                            if (btn.name == "button1" || btn.name == "button3") cancel = true;
                        }
                    }
                }
            }
            if (up)
            {
                // Adding OPTIONS_COUNT before the modulo keeps the result non-negative, so moving
                // up from row 0 wraps to row OPTIONS_COUNT - 1 instead of going to -1.
                optionsSelectedIndex = (optionsSelectedIndex - 1 + OPTIONS_COUNT) % OPTIONS_COUNT;
                UpdateOptionsDisplay();
            }
            else if (down)
            {
                optionsSelectedIndex = (optionsSelectedIndex + 1) % OPTIONS_COUNT;
                UpdateOptionsDisplay();
            }
            else if (left) { OptionsAdjust(-1); }
            else if (right) { OptionsAdjust(1); }
            else if (select)
            {
                // Row 9 is handled as the BACK row, where select closes the panel; on any other
                // row select acts the same as pressing right.
                if (optionsSelectedIndex == 9)
                    optionsPanel.SetActive(false); // BACK button
                else OptionsAdjust(1);
            }
            else if (cancel)
            {
                optionsPanel.SetActive(false);
            }
        }
        else if (state == GameState.Menu && !locationOverlay.activeSelf && !optionsPanel.activeSelf
                 && (garagePanel == null || !garagePanel.activeSelf)
                 && (lobbyPanel == null || !lobbyPanel.activeSelf))
        {
            // Main menu D-pad + keyboard navigation
            bool up = false, down = false, select = false;
            // The main menu reads only up, down and select; it has no left, right or cancel
            // handling, and its stick latch resets on the y axis alone.
            if (kb != null) { up = kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame;
                              down = kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame;
                              select = kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame; }
            if (gp != null)
            {
                up |= gp.dpad.up.wasPressedThisFrame;
                down |= gp.dpad.down.wasPressedThisFrame;
                select |= gp.buttonSouth.wasPressedThisFrame || gp.startButton.wasPressedThisFrame;
                var stick = gp.leftStick.ReadValue();
                if (stick.y > 0.5f && !menuStickHeld) { up = true; menuStickHeld = true; }
                else if (stick.y < -0.5f && !menuStickHeld) { down = true; menuStickHeld = true; }
                else if (Mathf.Abs(stick.y) < 0.2f) menuStickHeld = false;
            }
            foreach (var device in InputSystem.devices)
            {
                if (device is Joystick joy)
                {
                    var stick = joy.stick.ReadValue();
                    if (stick.y > 0.5f && !menuStickHeld) { up = true; menuStickHeld = true; }
                    else if (stick.y < -0.5f && !menuStickHeld) { down = true; menuStickHeld = true; }
                    else if (Mathf.Abs(stick.y) < 0.2f) menuStickHeld = false;
                    foreach (var ctrl in joy.allControls)
                    {
                        var btn = ctrl as ButtonControl;
                        if (btn != null && btn.wasPressedThisFrame)
                        {
                            if (btn.name == "up") up = true;
                            if (btn.name == "down") down = true;
                            if (btn.name == "trigger" || btn.name == "button2") select = true;
                        }
                    }
                }
            }
            if (up)
            {
                // menuItemCount must be above zero, since integer modulo by zero throws.
                // menuActions needs at least menuItemCount entries; a null entry is skipped by the
                // ?.Invoke.
                menuSelectedIndex = (menuSelectedIndex - 1 + menuItemCount) % menuItemCount;
                UpdateMenuSelection();
            }
            else if (down)
            {
                menuSelectedIndex = (menuSelectedIndex + 1) % menuItemCount;
                UpdateMenuSelection();
            }
            else if (select)
            {
                menuActions[menuSelectedIndex]?.Invoke();
            }
        }

        // Camera view toggle
        if (state == GameState.Game && kb != null && kb.cKey.wasPressedThisFrame)
        {
            // Cycles through five views, 0 to 4, wrapping 4 back to 0. Only the keyboard C key
            // does this.
            GameSettings.CameraView = (GameSettings.CameraView + 1) % 5;
            ApplyCameraView();
        }

        // Esc → pause menu / back (only while playing)
        if (GameplayInput.TextInputActive && escape)
        {
            // Clearing escape here stops the pause toggle below from seeing the key; pause
            // navigation checks TextInputActive on its own as well.
            Debug.Log("[Bootstrap] ESC consumed by TextInput — skipping game menu.");
            escape = false;
        }
        bool pauseOpened = false;
        // Pressing escape again while paused closes the menu, so Esc, gamepad B and Start all act
        // as a toggle.
        if (state == GameState.Game && escape)
        {
            if (_paused)
            {
                HidePauseMenu();
                Debug.Log("[Bootstrap] ESC → pause menu closed (resume).");
            }
            else
            {
                ShowPauseMenu();
                // pauseOpened stays false when the menu is being closed, so a closing press is
                // already excluded by _paused being false afterwards.
                pauseOpened = true; // the press that opens the menu (gamepad start) must not also choose an item
                Debug.Log("[Bootstrap] ESC → pause menu opened.");
            }
        }

        // Pause menu navigation
        if (_paused && !pauseOpened && state == GameState.Game && !GameplayInput.TextInputActive)
        {
            bool up = false, down = false, select = false;
            if (kb != null)
            {
                up = kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame;
                down = kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame;
                select = kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame
                         || kb.spaceKey.wasPressedThisFrame;
            }
            if (gp != null)
            {
                // Here dpad presses also set menuStickHeld. With the stick centered the latch
                // clears on the next frame through the else branch, so a dpad step blocks only the
                // frame right after it.
                if (!menuStickHeld)
                {
                    var ps = gp.leftStick.ReadValue();
                    if (gp.dpad.up.wasPressedThisFrame || ps.y > 0.5f) { up = true; menuStickHeld = true; }
                    if (gp.dpad.down.wasPressedThisFrame || ps.y < -0.5f) { down = true; menuStickHeld = true; }
                }
                else if (Mathf.Abs(gp.leftStick.ReadValue().y) < 0.2f) menuStickHeld = false;
                select |= gp.buttonSouth.wasPressedThisFrame || gp.startButton.wasPressedThisFrame;
            }
            foreach (var device in InputSystem.devices)
            {
                if (device is Joystick joy)
                {
                    // The joystick loop can clear a latch set by the gamepad in the same frame if
                    // its own stick is near center.
                    var stick = joy.stick.ReadValue();
                    if (!menuStickHeld)
                    {
                        if (stick.y > 0.5f) { up = true; menuStickHeld = true; }
                        if (stick.y < -0.5f) { down = true; menuStickHeld = true; }
                    }
                    else if (Mathf.Abs(stick.y) < 0.2f) menuStickHeld = false;
                    foreach (var ctrl in joy.allControls)
                    {
                        var btn = ctrl as ButtonControl;
                        if (btn != null && btn.wasPressedThisFrame)
                        {
                            if (btn.name == "up") up = true;
                            if (btn.name == "down") down = true;
                            if (btn.name == "trigger" || btn.name == "button2") select = true;
                        }
                    }
                }
            }
            if (up)
            {
                // The pause menu has two items, so (i - 1 + 2) % 2 and (i + 1) % 2 both flip 0 and
                // 1, making up and down equivalent; _pauseActions needs at least two entries.
                _pauseSelectedIndex = (_pauseSelectedIndex - 1 + 2) % 2;
                UpdatePauseSelection();
            }
            else if (down)
            {
                _pauseSelectedIndex = (_pauseSelectedIndex + 1) % 2;
                UpdatePauseSelection();
            }
            else if (select)
            {
                _pauseActions[_pauseSelectedIndex]?.Invoke();
            }
        }

        // ---- HUD Updates (only while playing) ----
        if (state == GameState.Game && carController != null)
        {
            // Speed is rounded to whole km/h and the text is reassigned only when that rounded
            // value changes, so it is not rewritten every frame.
            int speed = Mathf.RoundToInt(carController.GetSpeedKmh());
            if (speedText != null && speed != _lastDisplayedSpeedKmh)
            {
                _lastDisplayedSpeedKmh = speed;
                speedText.text = $"{speed}";
            }

            // Voice chat status indicator
            if (voiceStatusText != null && voiceChat != null)
            {
                // Status text is copied from the voice chat manager on every gameplay frame.
                voiceStatusText.text = voiceChat.StatusText;
            }

            // Minimap visibility
            if (minimap != null && minimap.gameObject.activeSelf != GameSettings.ShowMinimap)
            {
                // The current activeSelf is compared with the setting first, so SetActive is
                // called only when they disagree.
                minimap.gameObject.SetActive(GameSettings.ShowMinimap);
            }

            // Road name (low frequency)
            if (roadNameText != null && mapRenderer != null && Time.frameCount % 30 == 0)
            {
                // Runs only when Time.frameCount is a multiple of 30, so at 60 frames per second
                // the nearest road name is looked up about twice a second. The position comes from
                // carObject, not carController.
                roadNameText.text = mapRenderer.GetNearestRoadName(carObject.transform.position);
            }
        }

        // ---- Game tick (gameplay only) ----
        if (state == GameState.Game)
            AdvanceGameTrack();
    }

    // =========================================================================
    //  UI Helpers
    // =========================================================================

    private GameObject MakePanel(string name)
    {
        // Anchors spanning 0 to 1 with a zero sizeDelta make the panel stretch to fill the whole
        // canvas; SetParent with false keeps the local layout values as set here.
        var go = new GameObject(name);
        go.transform.SetParent(canvas.transform, false);
        var rt = go.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return go;
    }

    /// <summary>
    /// Creates a centered TextMeshPro label anchored at the given point, or at the parent's center,
    /// sized dims or 800 by 100, and applies menuFont only when one is loaded.
    /// </summary>
    private GameObject MakeText(Transform parent, string name, string text,
                                float size, Color color, FontStyles style, Vector2? anchor = null, Vector2? dims = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var txt = go.AddComponent<TextMeshProUGUI>();
        txt.text = text;
        txt.fontSize = size;
        txt.color = color;
        txt.fontStyle = style;
        txt.alignment = TextAlignmentOptions.Center;
        if (menuFont != null) txt.font = menuFont;
        // Adding TextMeshProUGUI gives the object a RectTransform, so GetComponent finds one here
        // without adding it.
        var rt = go.GetComponent<RectTransform>();
        if (anchor.HasValue)
        {
            rt.anchorMin = anchor.Value;
            rt.anchorMax = anchor.Value;
        }
        else
        {
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
        }
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = dims ?? new Vector2(800, 100);
        rt.anchoredPosition = Vector2.zero;
        return go;
    }

    /// <summary>
    /// Point-anchors an object so its size stays fixed in pixels rather than stretching, adding a
    /// RectTransform if the object lacks one, and places it exactly on the anchor.
    /// </summary>
    private void SetRect(GameObject obj, Vector2 anchor, Vector2 size)
    {
        var rt = obj.GetComponent<RectTransform>();
        if (rt == null) rt = obj.AddComponent<RectTransform>();
        rt.anchorMin = anchor;
        rt.anchorMax = anchor;
        rt.sizeDelta = size;
        rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Builds an image-backed Button under parent with a centered bold label; the button is not
    /// returned, so its only link to callers is the onClick listener.
    /// </summary>
    private void MakeSimpleButton(Transform parent, string label, Color bgColor,
                                  Vector2 anchor, Vector2 size, UnityAction onClick)
    {
        var btnGo = new GameObject("Btn_" + label);
        btnGo.transform.SetParent(parent, false);
        var img = btnGo.AddComponent<Image>();
        img.color = bgColor;
        SetRect(btnGo, anchor, size);

        var btn = btnGo.AddComponent<Button>();
        btn.targetGraphic = img;
        var colors = btn.colors;
        // Highlight and press tints scale bgColor by 1.2 and 0.8; for example (0.5, 0.5, 0.5)
        // becomes (0.6, 0.6, 0.6) when highlighted and (0.4, 0.4, 0.4) when pressed. Alpha is
        // scaled too.
        colors.highlightedColor = bgColor * 1.2f;
        colors.pressedColor = bgColor * 0.8f;
        btn.colors = colors;
        btn.onClick.AddListener(onClick);

        // MakeText gives the label a centered 800 by 100 rect; the lines below override it so the
        // label fills the button exactly.
        var lbl = MakeText(btnGo.transform, "Label", label, 26, Color.white, FontStyles.Bold,
                  null, null);
        var labelRT = lbl.GetComponent<RectTransform>();
        labelRT.anchorMin = Vector2.zero;
        labelRT.anchorMax = Vector2.one;
        labelRT.sizeDelta = Vector2.zero;
        labelRT.anchoredPosition = Vector2.zero;
    }
}
