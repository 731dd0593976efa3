/*
 * Provides an in-game developer console that builds its own slide-down panel on a UI canvas,
 * collects Unity log messages into a capped list of rich-text lines, shows a live stats strip, and
 * runs typed commands against game systems. Awake registers the log handler and builds the UI. A
 * keyboard text-input hook turns backtick or tilde into a toggle request, and Update carries that
 * request out once EnsureUI has confirmed the panel exists. Update also animates the slide,
 * flushes log text in batches and reads Enter, the arrow keys and Escape. Commands arrive through
 * SubmitCommand, either straight from Enter or queued by the input field's submit event.
 * Initialize must be called to hand over the game systems that several commands check for before
 * use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Profiling;
using UnityEngine.UI;

public class DevConsole : MonoBehaviour
{
    /// <summary>
    /// Cap on stored log lines; AddLine drops entries from the front, so adding the 513th line
    /// removes the oldest.
    /// </summary>
    private const int MAX_LINES = 512;
    /// <summary>
    /// Used as a per-frame lerp factor with unscaled time: at 60 fps each frame covers 12/60 = 20%
    /// of the remaining slide distance.
    /// </summary>
    private const float SLIDE_SPEED = 12f;
    /// <summary>
    /// Seconds between UpdateStats calls; UpdateStats also subtracts it from rendererSampleTimer,
    /// so a 2-second renderer sample spans four calls.
    /// </summary>
    private const float STATS_INTERVAL = 0.5f;
    /// <summary>
    /// While logDirty is set, the log text is rebuilt at most once per this many seconds rather
    /// than once per line.
    /// </summary>
    private const float LOG_FLUSH_INTERVAL = 0.12f;

    private Canvas canvas;
    private GameObject panel;
    private RectTransform panelRect;
    private TextMeshProUGUI logText;
    private TMP_InputField inputField;
    private ScrollRect scrollRect;
    private TextMeshProUGUI statsText;

    /// <summary>
    /// isOpen is the logical state and switches at once; the panel reaches its new position only as
    /// Update's lerp moves it there.
    /// </summary>
    private bool isOpen;
    private bool isAnimating;
    /// <summary>
    /// targetY is 0 when open and slideHeight when closed; slideHeight equals the panel height, so
    /// that offset moves it fully above its top anchor.
    /// </summary>
    private float targetY;
    private float panelHeight;
    private float slideHeight;

    /// <summary>
    /// Formatted rich-text lines, oldest first, joined with newlines by RefreshLogText.
    /// </summary>
    private readonly List<string> logLines = new List<string>();
    /// <summary>
    /// History runs oldest to newest; historyIndex counts back from the newest entry, and -1 means
    /// the user is not browsing history.
    /// </summary>
    private readonly List<string> commandHistory = new List<string>();
    private int historyIndex = -1;

    /// <summary>
    /// frameCount and fpsTimer build a frame-rate average over windows of at least half a second;
    /// currentFps holds the last result.
    /// </summary>
    private int frameCount;
    private float fpsTimer;
    private float currentFps;
    private float statsTimer;
    private float logFlushTimer;
    private bool logDirty;
    /// <summary>
    /// Renderer counts need a full scene scan, so the count is cached and refreshed only when this
    /// countdown reaches zero.
    /// </summary>
    private float rendererSampleTimer;
    private int cachedRendererCount;
    private MapStreamer mapStreamer;
    private OSMDataFetcher osmFetcher;
    private CarController carController;
    private MapRenderer mapRenderer;
    /// <summary>
    /// Set by the input field's submit event and consumed in Update, so commands always run inside
    /// the frame loop.
    /// </summary>
    private string queuedSubmitCommand;
    /// <summary>
    /// The Keyboard device that OnTextInput is currently subscribed to, kept so a device change can
    /// move the subscription.
    /// </summary>
    private Keyboard hookedKeyboard;
    /// <summary>
    /// Set from the text-input callback and consumed in Update, so toggling happens only after
    /// EnsureUI has run.
    /// </summary>
    private bool toggleRequested;

    public static DevConsole Instance { get; private set; }

    private void Awake()
    {
        // A second console destroys itself; its OnDestroy leaves Instance alone because Instance
        // is not that object.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Subscribed before the UI exists, so warnings and errors raised during startup still land
        // in logLines while the console is closed.
        Application.logMessageReceived += HandleLog;

        EnsureEventSystem();
        BuildUI();

        // Starts closed: the panel sits one panel height above its top anchor.
        if (panelRect != null) // no canvas yet: EnsureUI builds the panel when the console opens
        {
            slideHeight = panelRect.sizeDelta.y;
            panelRect.anchoredPosition = new Vector2(0, slideHeight);
            targetY = slideHeight;
        }

        // Update also calls this every frame, so a keyboard that connects later still gets hooked.
        TryHookKeyboardTextInput();
    }

    private void OnDestroy()
    {
        // Every subscription made in Awake, BuildUI and TryHookKeyboardTextInput is removed, so no
        // callback reaches a destroyed console.
        Application.logMessageReceived -= HandleLog;
        if (hookedKeyboard != null)
        {
            hookedKeyboard.onTextInput -= OnTextInput;
        }
        if (inputField != null)
        {
            inputField.onSubmit.RemoveListener(QueueSubmittedCommand);
        }
        if (Instance == this)
            Instance = null;
    }

    private bool HasValidUI()
    {
        // Unity's overloaded equality makes destroyed objects compare equal to null, so a panel
        // destroyed elsewhere fails this check.
        return panel != null && panelRect != null && inputField != null;
    }

    private bool EnsureUI()
    {
        if (HasValidUI())
        {
            return true;
        }

        // All references are cleared before rebuilding, so no stale reference to an earlier
        // hierarchy survives a partial build.
        panel = null;
        panelRect = null;
        logText = null;
        inputField = null;
        scrollRect = null;
        statsText = null;

        BuildUI();
        if (!HasValidUI())
        {
            // False when BuildUI found no canvas; callers then skip opening and animation for this
            // frame.
            return false;
        }

        slideHeight = panelRect.sizeDelta.y;
        // A rebuilt panel is placed at its resting position for the current state, without
        // animating.
        panelRect.anchoredPosition = new Vector2(0, isOpen ? 0 : slideHeight);
        targetY = isOpen ? 0 : slideHeight;
        return true;
    }

    private void OnTextInput(char ch)
    {
        // The toggle keys are consumed here and never typed into the field, and they work only
        // while GameSettings.ShowDevConsole is on.
        if ((ch == '`' || ch == '~') && GameSettings.ShowDevConsole)
        {
            toggleRequested = true;
            return;
        }

        // Control characters such as Enter and Backspace are left to the field and to Update.
        if (!isOpen || inputField == null || char.IsControl(ch)) return;
        // When the console is open but the field has lost focus, the typed character is redirected
        // into the field and the caret moved to its end, so typing works without clicking; a
        // focused field takes its own input.
        if (!inputField.isFocused)
        {
            FocusInputField();
            inputField.text += ch;
            inputField.caretPosition = inputField.text.Length;
        }
    }

    /// <summary>
    /// Initialise console with references to game systems for dev commands.
    /// </summary>
    public void Initialize(MapStreamer streamer, OSMDataFetcher fetcher, CarController car, MapRenderer renderer)
    {
        // Any of these may be null; each command that needs one checks it first and logs a message
        // when it is missing.
        mapStreamer = streamer;
        osmFetcher = fetcher;
        carController = car;
        mapRenderer = renderer;
        Log("<color=#FFD700>[Console]</color> Dev console ready. Type 'help' for commands.");
    }

    private void Update()
    {
        TryHookKeyboardTextInput();
        var kb = Keyboard.current;
        // Without a keyboard nothing below runs, the slide animation included.
        if (kb == null) return;

        // The UI is checked only while open or about to toggle, so a closed console with no canvas
        // does not try to rebuild every frame.
        if (isOpen || toggleRequested)
        {
            if (!EnsureUI()) return;
        }

        if (toggleRequested)
        {
            toggleRequested = false;
            ToggleConsole();
        }

        // Animate slide
        if (panelRect != null)
        {
            float currentY = panelRect.anchoredPosition.y;
            // The lerp stops within 0.5 units of the target, and the snap below places the panel
            // exactly. Mathf.Lerp clamps its factor, so below 12 fps the panel jumps straight to
            // the target.
            if (Mathf.Abs(currentY - targetY) > 0.5f)
            {
                float newY = Mathf.Lerp(currentY, targetY, Time.unscaledDeltaTime * SLIDE_SPEED);
                panelRect.anchoredPosition = new Vector2(0, newY);
                isAnimating = true;
            }
            else if (isAnimating)
            {
                panelRect.anchoredPosition = new Vector2(0, targetY);
                isAnimating = false;

                if (!isOpen && panel != null)
                    panel.SetActive(false);
            }
        }

        // Log flushing, stats, command input and history browsing all run only while the console
        // is open.
        if (!isOpen) return;

        if (logDirty)
        {
            // This batches the join of up to 512 lines when many messages arrive at once.
            logFlushTimer += Time.unscaledDeltaTime;
            if (logFlushTimer >= LOG_FLUSH_INTERVAL)
            {
                RefreshLogText();
                logFlushTimer = 0f;
            }
        }

        // FPS counter
        frameCount++;
        fpsTimer += Time.unscaledDeltaTime;
        // Averages over the elapsed window: 31 frames in 0.51 s gives about 60.8 fps.
        if (fpsTimer >= 0.5f)
        {
            currentFps = frameCount / fpsTimer;
            frameCount = 0;
            fpsTimer = 0f;
        }

        // Stats refresh
        statsTimer += Time.unscaledDeltaTime;
        if (statsTimer >= STATS_INTERVAL)
        {
            statsTimer = 0f;
            UpdateStats();
        }

        // Enter is read from the keyboard directly as well as through the field's submit event, so
        // a command runs even when the field is not focused, provided it holds text.
        bool submitPressed = kb.enterKey.wasPressedThisFrame ||
                             (kb.numpadEnterKey != null && kb.numpadEnterKey.wasPressedThisFrame);

        if (submitPressed
            && inputField != null)
        {
            if (inputField.isFocused || !string.IsNullOrWhiteSpace(inputField.text))
            {
                SubmitCommand(inputField.text);
                queuedSubmitCommand = null; // the field's own submit of the same Enter would run it twice
                inputField.text = "";
                FocusInputField();
            }
        }

        // Covers submits that the direct Enter check did not handle, such as one raised by the
        // field alone.
        if (!string.IsNullOrEmpty(queuedSubmitCommand))
        {
            SubmitCommand(queuedSubmitCommand);
            queuedSubmitCommand = null;
            if (inputField != null)
            {
                inputField.text = "";
                FocusInputField();
            }
        }

        // inputField is known to be non-null here, because EnsureUI succeeded earlier in this open
        // frame. With history [a, b, c], successive Up presses show c, b, a, and further presses
        // stay on a.
        if (kb.upArrowKey.wasPressedThisFrame && inputField.isFocused && commandHistory.Count > 0)
        {
            if (historyIndex < commandHistory.Count - 1)
                historyIndex++;
            inputField.text = commandHistory[commandHistory.Count - 1 - historyIndex];
            inputField.caretPosition = inputField.text.Length;
        }

        // Down moves back toward the newest entry; from index 0 or -1 it leaves browsing and
        // clears the field.
        if (kb.downArrowKey.wasPressedThisFrame && inputField.isFocused)
        {
            if (historyIndex > 0)
            {
                historyIndex--;
                inputField.text = commandHistory[commandHistory.Count - 1 - historyIndex];
                inputField.caretPosition = inputField.text.Length;
            }
            else
            {
                historyIndex = -1;
                inputField.text = "";
            }
        }

        if (kb.escapeKey.wasPressedThisFrame)
        {
            CloseConsole();
        }
    }

    public void ToggleConsole()
    {
        if (isOpen)
            CloseConsole();
        else
            OpenConsole();
    }

    /// <summary>
    /// The log is refreshed in full because AddLine does not update the text while closed. Focus is
    /// deferred one frame through the coroutine.
    /// </summary>
    private void OpenConsole()
    {
        if (!EnsureUI()) return;
        isOpen = true;
        // Setting isAnimating lets Update run the slide even if the panel already sits at its
        // target.
        isAnimating = true;
        panel.SetActive(true);
        targetY = 0;
        RefreshLogText();
        StartCoroutine(FocusInputNextFrame());
    }

    private System.Collections.IEnumerator FocusInputNextFrame()
    {
        yield return null;
        if (inputField == null)
            yield break;

        // Fresh focus should not reuse text typed into the underlying world.
        inputField.text = "";
        FocusInputField();
    }

    private void CloseConsole()
    {
        // The panel stays active until the slide finishes; Update deactivates it then.
        // Deactivating the field stops keystrokes from reaching it during the slide.
        isOpen = false;
        isAnimating = true;
        targetY = slideHeight;
        if (inputField != null)
            inputField.DeactivateInputField();
    }

    private void TryHookKeyboardTextInput()
    {
        var kb = Keyboard.current;
        // Does nothing when there is no keyboard or when the current one is already hooked, so
        // calling it every frame is cheap.
        if (kb == null || kb == hookedKeyboard)
        {
            return;
        }

        if (hookedKeyboard != null)
        {
            hookedKeyboard.onTextInput -= OnTextInput;
        }

        kb.onTextInput += OnTextInput;
        hookedKeyboard = kb;
    }

    private void FocusInputField()
    {
        if (inputField == null)
        {
            return;
        }

        // The field is made the EventSystem selection before activation; EventSystem.current may
        // be null, hence the null-conditional.
        EventSystem.current?.SetSelectedGameObject(inputField.gameObject);
        inputField.ActivateInputField();
        inputField.Select();
    }

    public bool IsOpen => isOpen;

    // ========== UI BUILD ==========

    private void BuildUI()
    {
        EnsureEventSystem();
        canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            GameObject canvasGO = GameObject.Find("UICanvas");
            if (canvasGO != null) canvas = canvasGO.GetComponent<Canvas>();
        }
        if (canvas == null) return;

        panelHeight = Screen.height * 0.45f;
        // The panel height is fixed; Awake and EnsureUI derive slideHeight from the resulting
        // sizeDelta.
        float consoleH = 480f;

        // ── Panel background
        panel = new GameObject("DevConsolePanel");
        panel.transform.SetParent(canvas.transform, false);
        panelRect = panel.AddComponent<RectTransform>();
        // Stretches across the full width with the pivot on the top edge, so anchoredPosition.y 0
        // is flush with the top and 480 is fully hidden above it.
        panelRect.anchorMin = new Vector2(0, 1);
        panelRect.anchorMax = new Vector2(1, 1);
        panelRect.pivot = new Vector2(0.5f, 1f);
        panelRect.sizeDelta = new Vector2(0, consoleH);
        panelRect.anchoredPosition = new Vector2(0, consoleH);

        var panelImg = panel.AddComponent<Image>();
        panelImg.color = new Color(0.02f, 0.02f, 0.05f, 0.92f);

        // A nested Canvas with overrideSorting draws by its own sorting order. It needs its own
        // GraphicRaycaster for clicks and scrolling to reach its children.
        var panelCanvas = panel.AddComponent<Canvas>();
        panelCanvas.overrideSorting = true;
        panelCanvas.sortingOrder = 120;
        panel.AddComponent<GraphicRaycaster>();

        // Stats display
        GameObject statsGO = new GameObject("Stats");
        statsGO.transform.SetParent(panel.transform, false);
        var statsRect = statsGO.AddComponent<RectTransform>();
        statsRect.anchorMin = new Vector2(0, 1);
        statsRect.anchorMax = new Vector2(1, 1);
        statsRect.pivot = new Vector2(0f, 1f);
        statsRect.anchoredPosition = new Vector2(8, -4);
        // A 22-unit strip, inset 8 units on each side and 4 from the top.
        statsRect.sizeDelta = new Vector2(-16, 22);

        statsText = statsGO.AddComponent<TextMeshProUGUI>();
        statsText.fontSize = 13;
        statsText.color = new Color(0.5f, 1f, 0.5f);
        statsText.alignment = TextAlignmentOptions.TopLeft;
        statsText.richText = true;
        statsText.textWrappingMode = TextWrappingModes.NoWrap;

        // ── Scroll area for log
        GameObject scrollGO = new GameObject("Scroll");
        scrollGO.transform.SetParent(panel.transform, false);
        var scrollRT = scrollGO.AddComponent<RectTransform>();
        scrollRT.anchorMin = new Vector2(0, 0);
        scrollRT.anchorMax = new Vector2(1, 1);
        // Leaves 36 units at the bottom for the input and separator and 28 at the top for the
        // stats strip.
        scrollRT.offsetMin = new Vector2(6, 36);
        scrollRT.offsetMax = new Vector2(-6, -28);

        var scrollBg = scrollGO.AddComponent<Image>();
        scrollBg.color = new Color(0, 0, 0, 0.3f);

        // Clips log content that scrolls past the viewport.
        var mask = scrollGO.AddComponent<Mask>();
        mask.showMaskGraphic = true;

        // Content
        GameObject contentGO = new GameObject("Content");
        contentGO.transform.SetParent(scrollGO.transform, false);
        var contentRT = contentGO.AddComponent<RectTransform>();
        // Anchored and pivoted at the viewport bottom, with height fitted to the text, so the
        // content grows upward and a normalized position of 0 shows the newest lines.
        contentRT.anchorMin = new Vector2(0, 0);
        contentRT.anchorMax = new Vector2(1, 0);
        contentRT.pivot = new Vector2(0, 0);
        contentRT.sizeDelta = new Vector2(0, 0);

        var contentFitter = contentGO.AddComponent<ContentSizeFitter>();
        contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        logText = contentGO.AddComponent<TextMeshProUGUI>();
        logText.fontSize = 13;
        logText.color = new Color(0.85f, 0.85f, 0.85f);
        // Bottom alignment keeps a short log next to the input field instead of at the top.
        logText.alignment = TextAlignmentOptions.BottomLeft;
        logText.richText = true;
        logText.textWrappingMode = TextWrappingModes.Normal;

        scrollRect = scrollGO.AddComponent<ScrollRect>();
        scrollRect.content = contentRT;
        scrollRect.viewport = scrollRT;
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        scrollRect.scrollSensitivity = 30f;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;

        // ── Input field
        GameObject inputGO = new GameObject("ConsoleInput");
        inputGO.transform.SetParent(panel.transform, false);
        var inputRT = inputGO.AddComponent<RectTransform>();
        inputRT.anchorMin = new Vector2(0, 0);
        inputRT.anchorMax = new Vector2(1, 0);
        inputRT.pivot = new Vector2(0, 0);
        inputRT.anchoredPosition = new Vector2(0, 2);
        // A width of -12 with an x offset of 6 leaves a 6-unit margin on both sides of a
        // 30-unit-high field.
        inputRT.sizeDelta = new Vector2(-12, 30);
        inputRT.anchoredPosition = new Vector2(6, 2);

        var inputBg = inputGO.AddComponent<Image>();
        inputBg.color = new Color(0.08f, 0.08f, 0.12f, 0.9f);

        // Text area (required by TMP input field)
        GameObject textArea = new GameObject("TextArea");
        textArea.transform.SetParent(inputGO.transform, false);
        var taRT = textArea.AddComponent<RectTransform>();
        taRT.anchorMin = Vector2.zero;
        taRT.anchorMax = Vector2.one;
        taRT.offsetMin = new Vector2(8, 2);
        taRT.offsetMax = new Vector2(-8, -2);
        // Clips input text that runs wider than the text area.
        textArea.AddComponent<RectMask2D>();

        // Placeholder
        GameObject placeholder = new GameObject("Placeholder");
        placeholder.transform.SetParent(textArea.transform, false);
        var phTmp = placeholder.AddComponent<TextMeshProUGUI>();
        phTmp.text = "> type command...";
        phTmp.fontSize = 14;
        phTmp.fontStyle = FontStyles.Italic;
        phTmp.color = new Color(0.4f, 0.4f, 0.5f);
        var phRT = placeholder.GetComponent<RectTransform>();
        phRT.anchorMin = Vector2.zero;
        phRT.anchorMax = Vector2.one;
        phRT.offsetMin = Vector2.zero;
        phRT.offsetMax = Vector2.zero;

        // Input text
        GameObject textGO = new GameObject("Text");
        textGO.transform.SetParent(textArea.transform, false);
        var textTmp = textGO.AddComponent<TextMeshProUGUI>();
        textTmp.fontSize = 14;
        textTmp.color = new Color(0.2f, 1f, 0.4f);
        // Typed angle brackets are shown literally rather than read as tags.
        textTmp.richText = false;
        var textRT = textGO.GetComponent<RectTransform>();
        textRT.anchorMin = Vector2.zero;
        textRT.anchorMax = Vector2.one;
        textRT.offsetMin = Vector2.zero;
        textRT.offsetMax = Vector2.zero;

        // TMP Input Field component
        inputField = inputGO.AddComponent<TMP_InputField>();
        inputField.textViewport = taRT;
        inputField.textComponent = textTmp;
        inputField.placeholder = phTmp;
        inputField.fontAsset = textTmp.font;
        inputField.pointSize = 14;
        inputField.lineType = TMP_InputField.LineType.SingleLine;
        inputField.caretColor = new Color(0.2f, 1f, 0.4f);
        inputField.selectionColor = new Color(0.2f, 0.5f, 0.3f, 0.4f);
        // Submit only queues the text; Update runs it, so commands never run from inside the
        // field's event.
        inputField.onSubmit.AddListener(QueueSubmittedCommand);

        // Separator line between scroll area and input
        GameObject sepGO = new GameObject("Separator");
        sepGO.transform.SetParent(panel.transform, false);
        var sepRT = sepGO.AddComponent<RectTransform>();
        sepRT.anchorMin = new Vector2(0, 0);
        sepRT.anchorMax = new Vector2(1, 0);
        sepRT.pivot = new Vector2(0.5f, 0f);
        // Sits at y 33, between the input field (y 2 to 32) and the scroll area's bottom edge at
        // 36.
        sepRT.anchoredPosition = new Vector2(0, 33);
        sepRT.sizeDelta = new Vector2(-12, 1);

        var sepImg = sepGO.AddComponent<Image>();
        sepImg.color = new Color(0.3f, 1f, 0.4f, 0.4f);
    }

    /// <summary>
    /// UI input under the Input System package needs an EventSystem with InputSystemUIInputModule.
    /// An existing EventSystem gets the module added if it lacks one, and otherwise a new
    /// EventSystem object is created.
    /// </summary>
    private static void EnsureEventSystem()
    {
        var existing = EventSystem.current;
        if (existing != null)
        {
            if (existing.GetComponent<InputSystemUIInputModule>() == null)
            {
                existing.gameObject.AddComponent<InputSystemUIInputModule>();
            }
            return;
        }

        var go = new GameObject("EventSystem");
        go.AddComponent<EventSystem>();
        go.AddComponent<InputSystemUIInputModule>();
    }

    private void QueueSubmittedCommand(string value)
    {
        // Submits while closed are discarded.
        if (!isOpen) return;
        queuedSubmitCommand = value;
    }

    // ========== LOG ==========

    private void HandleLog(string message, string stackTrace, LogType type)
    {
        // Keep runtime logcat clean when console is closed.
        if (!isOpen && type == LogType.Log && !GameSettings.VerboseRuntimeLogs)
            return;

        // Keep open console readable during rapid map streaming.
        if (type == LogType.Log && !GameSettings.VerboseRuntimeLogs && IsHighFrequencyRuntimeLog(message))
            return;

        // Error and Exception share a colour and differ only in tag; any type not listed falls
        // back to grey and LOG.
        string color;
        switch (type)
        {
            case LogType.Error: color = "#FF4444"; break;
            case LogType.Exception: color = "#FF4444"; break;
            case LogType.Warning: color = "#FFAA33"; break;
            case LogType.Assert: color = "#FF6699"; break;
            default: color = "#CCCCCC"; break;
        }

        string tag;
        switch (type)
        {
            case LogType.Error: tag = "ERR"; break;
            case LogType.Exception: tag = "EXC"; break;
            case LogType.Warning: tag = "WRN"; break;
            case LogType.Assert: tag = "AST"; break;
            default: tag = "LOG"; break;
        }

        // Local wall-clock time; only the message is shown, and the stack trace is not included.
        string timestamp = DateTime.Now.ToString("HH:mm:ss");
        // Captured messages are escaped, so plain angle brackets in them do not become TMP tags.
        string line = $"<color=#666666>{timestamp}</color> <color={color}>[{tag}]</color> {EscapeRichText(message)}";
        AddLine(line);
    }

    /// <summary>
    /// Public log method for use by commands.
    /// </summary>
    public void Log(string message)
    {
        // Unlike HandleLog, the message is added unescaped so commands can use colour tags. It
        // goes straight into the list without passing through Debug.Log.
        string ts = DateTime.Now.ToString("HH:mm:ss");
        AddLine($"<color=#666666>{ts}</color> {message}");
    }

    private void AddLine(string line)
    {
        logLines.Add(line);
        // Oldest lines are dropped first, keeping the list at MAX_LINES.
        while (logLines.Count > MAX_LINES)
            logLines.RemoveAt(0);

        logDirty = true;
        // Short logs redraw at once; from 48 lines on, the rebuild waits for Update's timed flush
        // because each redraw joins every stored line.
        if (isOpen && logText != null && logLines.Count < 48)
        {
            RefreshLogText();
        }
    }

    private void RefreshLogText()
    {
        if (logText == null) return;
        // Rebuilds the whole text from the list and scrolls to the bottom so the newest line is
        // visible.
        logText.text = string.Join("\n", logLines);
        if (scrollRect != null)
            scrollRect.verticalNormalizedPosition = 0f;
        logDirty = false;
    }

    private static bool IsHighFrequencyRuntimeLog(string message)
    {
        if (string.IsNullOrEmpty(message)) return false;
        // Ordinal, case-sensitive match on the start of the message only, so a tag later in the
        // text does not filter it.
        return message.StartsWith("[OSMFetcher]", StringComparison.Ordinal)
            || message.StartsWith("[ElevFetcher]", StringComparison.Ordinal)
            || message.StartsWith("[MapStreamer]", StringComparison.Ordinal)
            || message.StartsWith("[SatLoader]", StringComparison.Ordinal)
            || message.StartsWith("[MapRenderer]", StringComparison.Ordinal)
            || message.StartsWith("[Bootstrap]", StringComparison.Ordinal);
    }

    private static string EscapeRichText(string text)
    {
        // A message that already has colour tags passes unchanged. Otherwise a zero-width space
        // goes after each '<' and before each '>', so "<b>" shows as text instead of opening bold.
        if (text.Contains("<color=") || text.Contains("</color>")) return text;
        return text.Replace("<", "<\u200B").Replace(">", "\u200B>");
    }

    // ========== STATS ==========

    private void UpdateStats()
    {
        // Skipped when the UI has not been built.
        if (statsText == null) return;

        var sb = new StringBuilder();

        // FPS with color coding
        string fpsColor = ColorUtility.ToHtmlStringRGB(currentFps >= 55 ? new Color(0.5f, 1f, 0.5f)
            : currentFps >= 30 ? new Color(1f, 1f, 0.4f) : new Color(1f, 0.4f, 0.4f));
        sb.Append($"<color=#{fpsColor}>FPS: {currentFps:F0}</color>");

        // Memory
        float allocMB = Profiler.GetTotalAllocatedMemoryLong() / (1024f * 1024f);
        // Byte counts divided by 1024 × 1024 give MB, with no decimals for allocated and reserved
        // memory.
        float reservedMB = Profiler.GetTotalReservedMemoryLong() / (1024f * 1024f);
        sb.Append($"  |  MEM: {allocMB:F0}/{reservedMB:F0} MB");

        // GC
        float gcMB = Profiler.GetMonoUsedSizeLong() / (1024f * 1024f);

        sb.Append($"  |  GC: {gcMB:F1} MB");

        // Renderer count (sampled every 2 seconds)
        rendererSampleTimer -= STATS_INTERVAL;
        // The countdown starts at 0, so the first call scans; after a reset to 2 it scans again on
        // every fourth call, which is every 2 seconds at STATS_INTERVAL.
        if (rendererSampleTimer <= 0f)
        {
            cachedRendererCount = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Length;
            rendererSampleTimer = 2f;
        }
        sb.Append($"  |  Renderers: {cachedRendererCount}");

        // Car speed
        if (carController != null)
        {
            sb.Append($"  |  Speed: {carController.GetSpeedKmh():F0} km/h");
        }

        // Network
        if (SimpleNetworkManager.Instance != null && SimpleNetworkManager.Instance.IsConnected)
        {
            string role = SimpleNetworkManager.Instance.IsHost ? "HOST" : "CLIENT";
            sb.Append($"  |  NET: {role} ({SimpleNetworkManager.Instance.RemotePlayerName})");
        }

        statsText.text = sb.ToString();
    }

    // ========== COMMANDS ==========

    private void SubmitCommand(string raw)
    {
        // Blank input is ignored and not added to history.
        if (string.IsNullOrWhiteSpace(raw)) return;

        string input = raw.Trim();
        // The trimmed text is always recorded, repeats and unknown commands included, and any
        // history browsing is reset.
        commandHistory.Add(input);
        historyIndex = -1;

        Log($"<color=#22FF44>> {EscapeRichText(input)}</color>");

        // Empty pieces from repeated spaces are removed; the whitespace check above guarantees at
        // least one piece. Only the command word is lowercased, so arguments keep their case.
        string[] parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = parts[0].ToLowerInvariant();

        switch (cmd)
        {
            case "help":
                Log("<color=#FFD700>Available commands:</color>");
                Log("  help           — Show this list");
                Log("  clear          — Clear console log");
                Log("  stats          — Show detailed performance stats");
                Log("  tiles          — Show loaded/loading tile counts");
                Log("  cache          — Show map cache info");
                Log("  clearelev      — Delete DEM disk cache; refetch on next tile load / restart");
                Log("  pos            — Show player position and coordinates");
                Log("  net            — Show network status");
                Log("  voice          — Show voice chat status");
                Log("  gc             — Force garbage collection");
                Log("  fps            — Toggle FPS display mode");
                Log("  timescale <n>  — Set Time.timeScale (0.1–10)");
                Log("  quality <n>    — Set quality level (0–5)");
                Log("  pixelart       — Toggle pixel art satellite mode on/off");
                Log("  pixelres <n>   — Set pixel art resolution: 0=full-res, 512=soft, 128=chunky, 32=very chunky");
                Log("  maplogs        — Toggle high-frequency runtime logs on/off");
                Log("  fixseams       — Restitch nearby terrain seams + resnap nearby roads + re-ground car");
                Log("  log <message>  — Write a debug log message");
                break;

            case "clear":
                // Clears stored lines and any pending flush; command history is not touched.
                logLines.Clear();
                logDirty = false;
                logFlushTimer = 0f;
                if (logText != null) logText.text = "";
                break;

            case "stats":
                LogDetailedStats();
                break;

            case "tiles":
                LogTileInfo();
                break;

            case "cache":
                LogCacheInfo();
                break;

            case "clearelev":
                {
                    int removed = TerrainElevationFetcher.InvalidateDiskElevationCaches();
                    Log($"<color=#AAFFAA>Removed {removed} elevation cache file(s).</color> Path: {TerrainElevationFetcher.GetElevationCacheDirectory()}");
                    Log("<color=#FFD700>Drive to a new tile or restart and load a location to refetch DEM.</color>");
                }
                break;

            case "pos":
                LogPosition();
                break;

            case "net":
                LogNetworkInfo();
                break;

            case "voice":
                LogVoiceInfo();
                break;

            case "gc":
                {
                    long before = GC.GetTotalMemory(false);
                    // Collects, lets finalizers run, then collects again so objects released by
                    // finalizers are counted too; the freed value is the managed-heap difference
                    // in MB.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    long after = GC.GetTotalMemory(false);
                    float freed = (before - after) / (1024f * 1024f);
                    Log($"<color=#AAFFAA>GC collected. Freed {freed:F2} MB</color>");
                }
                break;

            case "fps":
                Log($"FPS: {currentFps:F1}  Target: {Application.targetFrameRate}  VSync: {QualitySettings.vSyncCount}");
                break;

            case "timescale":
                // Values are clamped, so "timescale 50" sets 10 and "timescale 0" sets 0.1.
                if (parts.Length > 1 && float.TryParse(parts[1], out float ts))
                {
                    ts = Mathf.Clamp(ts, 0.1f, 10f);
                    Time.timeScale = ts;
                    Log($"Time.timeScale set to {ts:F2}");
                }
                else
                    Log("<color=#FF4444>Usage: timescale <0.1–10></color>");
                break;

            case "quality":
                if (parts.Length > 1 && int.TryParse(parts[1], out int q))
                {
                    // Clamped to the defined levels: with six levels, "quality 9" selects level 5.
                    // Without a valid number, the current level and the list are printed.
                    q = Mathf.Clamp(q, 0, QualitySettings.names.Length - 1);
                    QualitySettings.SetQualityLevel(q);
                    Log($"Quality set to {q} ({QualitySettings.names[q]})");
                }
                else
                {
                    int cur = QualitySettings.GetQualityLevel();
                    Log($"Current quality: {cur} ({QualitySettings.names[cur]})");
                    Log($"Available: {string.Join(", ", QualitySettings.names)}");
                }
                break;

            case "pixelart":
                GameSettings.PixelArtMode = !GameSettings.PixelArtMode;
                // Turning pixel art on also enables satellite terrain textures; turning it off
                // leaves that setting alone.
                if (GameSettings.PixelArtMode) GameSettings.UseTerrainSatelliteTextures = true;
                Log($"Pixel art mode: <color={(GameSettings.PixelArtMode ? "#AAFFAA" : "#FF4444")}>" +
                    $"{(GameSettings.PixelArtMode ? "ON" : "OFF")}</color>" +
                    $"  (resolution: {GameSettings.PixelArtResolution}px — reload map tiles to apply)");
                break;

            case "pixelres":
                // Accepts 0 (full resolution) or 4 and up; 1 to 3, negative and non-numeric values
                // print the usage line.
                if (parts.Length > 1 && int.TryParse(parts[1], out int res) && (res == 0 || res >= 4))
                {
                    GameSettings.PixelArtResolution = res;
                    Log(res == 0 ? "Pixel art resolution set to full native (0) — reload map tiles to apply"
                                 : $"Pixel art resolution set to {res}px — reload map tiles to apply");
                }
                else
                    Log("<color=#FF4444>Usage: pixelres <pixels> (0 or >=4, e.g. 0, 128, 512)</color>");
                break;

            case "maplogs":
                // This flag also governs HandleLog's filtering, both of plain logs while closed
                // and of the high-frequency prefixes while open.
                GameSettings.VerboseRuntimeLogs = !GameSettings.VerboseRuntimeLogs;
                Log($"Runtime streaming logs: <color={(GameSettings.VerboseRuntimeLogs ? "#AAFFAA" : "#FF4444")}>" +
                    $"{(GameSettings.VerboseRuntimeLogs ? "ON" : "OFF")}</color>");
                break;

            case "fixseams":
                if (mapStreamer == null || mapRenderer == null)
                {
                    Log("<color=#FF4444>Map streamer/renderer not available.</color>");
                    break;
                }
                if (!mapStreamer.TryGetPlayerTile(out int fixTX, out int fixTZ))
                {
                    Log("<color=#FF4444>Player tile unavailable.</color>");
                    break;
                }
                // The radius is passed unchanged to the stitcher around the player's tile.
                int fixRadius = 31;
                TerrainEdgeStitcher.StitchLoadedTileWithNeighbors(mapStreamer.transform, fixTX, fixTZ, fixRadius);
                mapRenderer.SnapRoadMeshesToTerrainNearTile(mapStreamer.transform, fixTX, fixTZ);
                // Runs after the terrain and road changes and before the car is grounded, so
                // transform changes are pushed to physics before the car snap.
                Physics.SyncTransforms();
                if (carController != null) carController.SnapToGroundImmediate();
                Log($"Applied seam fix around tile {fixTX}_{fixTZ}");
                break;

            case "log":
                if (parts.Length > 1)
                    Debug.Log(string.Join(" ", parts, 1, parts.Length - 1));
                else
                    Log("<color=#FF4444>Usage: log <message></color>");
                break;

            default:
                Log($"<color=#FF4444>Unknown command: {cmd}. Type 'help' for commands.</color>");
                break;
        }
    }

    // ========== COMMAND IMPLEMENTATIONS ==========

    private void LogDetailedStats()
    {
        Log("<color=#FFD700>── Performance Stats ──</color>");
        Log($"  FPS: {currentFps:F1}  (target: {Application.targetFrameRate}, vsync: {QualitySettings.vSyncCount})");
        Log($"  Delta: {Time.deltaTime * 1000f:F1}ms  Unscaled: {Time.unscaledDeltaTime * 1000f:F1}ms");
        Log($"  TimeScale: {Time.timeScale:F2}");

        float allocMB = Profiler.GetTotalAllocatedMemoryLong() / (1024f * 1024f);
        float reservedMB = Profiler.GetTotalReservedMemoryLong() / (1024f * 1024f);
        float gcMB = Profiler.GetMonoUsedSizeLong() / (1024f * 1024f);
        float monoHeapMB = Profiler.GetMonoHeapSizeLong() / (1024f * 1024f);
        Log($"  Memory — Alloc: {allocMB:F0} MB  Reserved: {reservedMB:F0} MB");
        Log($"  Mono   — Used: {gcMB:F1} MB  Heap: {monoHeapMB:F1} MB");

        // Scans the scene afresh instead of using the cached stats count.
        int renderers = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Length;
        Log($"  Active renderers: {renderers}");

        Log($"  Quality: {QualitySettings.GetQualityLevel()} ({QualitySettings.names[QualitySettings.GetQualityLevel()]})");
        Log($"  Screen: {Screen.width}x{Screen.height} @ {Screen.currentResolution.refreshRateRatio}Hz");
        Log($"  GPU: {SystemInfo.graphicsDeviceName}");
        Log($"  Platform: {Application.platform}  Unity: {Application.unityVersion}");
    }

    private void LogTileInfo()
    {
        Log("<color=#FFD700>── Tile Info ──</color>");
        if (mapStreamer == null)
        {
            Log("  MapStreamer not available");
            return;
        }

        var t = typeof(MapStreamer);
        // Reads fields by name through reflection; if a field is absent or not a collection, its
        // line is simply skipped.
        var loadedField = t.GetField("loadedTiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var queueField = t.GetField("requestQueue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        if (loadedField != null)
        {
            var loaded = loadedField.GetValue(mapStreamer) as System.Collections.IDictionary;
            if (loaded != null)
                Log($"  Loaded tiles: {loaded.Count}");
        }
        // The loading count comes from a public property, so it is always printed.
        Log($"  Loading tiles: {mapStreamer.LoadingTileCount}");
        if (queueField != null)
        {
            var queue = queueField.GetValue(mapStreamer) as System.Collections.ICollection;
            if (queue != null)
                Log($"  Queued tiles: {queue.Count}");
        }
    }

    private void LogCacheInfo()
    {
        Log("<color=#FFD700>── Cache Info ──</color>");
        try
        {
            // Any exception from the calls or file reads below becomes a single error line instead
            // of stopping the command.
            string cacheDir = OSMDataFetcher.GetCacheDirectory();
            Log($"  Cache dir: {cacheDir}");

            var tileKeys = OSMDataFetcher.GetCachedTileKeys();
            Log($"  Cached tiles: {tileKeys.Count}");

            int geoFiles = 0;
            foreach (string f in System.IO.Directory.GetFiles(cacheDir, "geocode_*.txt"))
                geoFiles++;
            Log($"  Cached geocodes: {geoFiles}");

            long totalBytes = 0;
            // Sums only files directly in the cache directory; subdirectories are not included.
            foreach (string f in System.IO.Directory.GetFiles(cacheDir))
                totalBytes += new System.IO.FileInfo(f).Length;
            Log($"  Total cache size: {totalBytes / (1024f * 1024f):F1} MB");

            // Runtime-generated roof and tree mask cache
            string maskCacheDir = System.IO.Path.Combine(GameSettings.CacheMapAssetsRoot, "AutonomousMaskCache");
            // Roof and tree counts are printed only when the mask cache directory exists; a
            // missing subfolder counts as 0.
            if (System.IO.Directory.Exists(maskCacheDir))
            {
                string roofDir = System.IO.Path.Combine(maskCacheDir, "roof");
                string treeDir = System.IO.Path.Combine(maskCacheDir, "tree");
                int roofCount = System.IO.Directory.Exists(roofDir) ? System.IO.Directory.GetFiles(roofDir, "*.png").Length : 0;
                int treeCount = System.IO.Directory.Exists(treeDir) ? System.IO.Directory.GetFiles(treeDir, "*.png").Length : 0;
                Log($"  Roof mask cache: {roofCount}");
                Log($"  Tree mask cache: {treeCount}");
            }
        }
        catch (Exception ex)
        {
            Log($"  <color=#FF4444>Error reading cache: {ex.Message}</color>");
        }
    }

    private void LogPosition()
    {
        Log("<color=#FFD700>── Player Position ──</color>");
        if (carController == null)
        {
            Log("  Car not available");
            return;
        }
        Vector3 pos = carController.transform.position;
        Vector3 rot = carController.transform.eulerAngles;
        Log($"  World: ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})");
        // Heading is the yaw angle, 0 to 360 degrees.
        Log($"  Rotation: {rot.y:F1} deg");
        Log($"  Speed: {carController.GetSpeedKmh():F1} km/h");

        if (mapRenderer != null)
        {
            string roadName = mapRenderer.GetNearestRoadName(pos);
            // The road line is omitted when no name comes back.
            if (!string.IsNullOrEmpty(roadName))
                Log($"  Road: {roadName}");
        }
    }

    private void LogNetworkInfo()
    {
        Log("<color=#FFD700>── Network Info ──</color>");
        var mgr = SimpleNetworkManager.Instance;
        if (mgr == null)
        {
            Log("  Multiplayer not active");
            return;
        }

        Log($"  Connected: {mgr.IsConnected}");
        Log($"  Role: {(mgr.IsHost ? "HOST" : "CLIENT")}");
        Log($"  Local IP: {SimpleNetworkManager.GetLocalIP()}");
        Log($"  Local name: {mgr.LocalPlayerName}");
        if (mgr.IsConnected)
        {
            Log($"  Remote: {mgr.RemotePlayerName}");
            Log($"  Remote voice: {(mgr.RemoteVoiceEnabled ? "ON" : "OFF")} ({(mgr.RemotePushToTalk ? "PTT" : "Open")})");
        }
        // The port shown is the constant written here and is not read from the manager.
        Log($"  Port: {7777}");

        string localIP = SimpleNetworkManager.GetLocalIP();
        // Checks the local IPv4 address through SimpleNetworkManager.IsTailscaleIPv4.
        Log($"  Tailscale: {(SimpleNetworkManager.IsTailscaleIPv4(localIP) ? "YES" : "NO")}");
    }

    private void LogVoiceInfo()
    {
        Log("<color=#FFD700>── Voice Chat ──</color>");
        var vc = VoiceChatManager.Instance;
        if (vc == null)
        {
            Log("  VoiceChatManager not available");
            return;
        }

        Log($"  Enabled: {GameSettings.VoiceChatEnabled}");
        Log($"  Mode: {(GameSettings.VoiceChatPushToTalk ? "Push-to-Talk" : "Open Mic")}");
        Log($"  Status: {vc.StatusText}");

        var devices = Microphone.devices;
        // All microphone devices are listed, and the first entry is printed as the active mic.
        if (devices.Length > 0)
        {
            Log($"  Mic devices: {string.Join(", ", devices)}");
            Log($"  Active mic: {devices[0]}");
        }
        else
        {
            Log("  No microphone devices found");
        }
    }
}
