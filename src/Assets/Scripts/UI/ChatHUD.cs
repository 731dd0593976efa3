/*
 * Builds and runs an in-game chat overlay entirely from code: BuildUI creates a bottom-left panel
 * under a Canvas, with a scrollable log, a hint row and a hidden input row. Initialize subscribes
 * to the network manager's OnChatReceived event. Each raw message is formatted into TextMeshPro
 * rich text with a per-sender colour, kept in a capped list and re-rendered as one string. The log
 * is then scrolled to the bottom a frame later. Update polls the keyboard each frame: Enter opens
 * the input, Enter again sends through SendChat, and Esc closes it; while the input is closed, the
 * log fades out after a quiet period. The static GameplayInput.TextInputActive flag is raised when
 * the input opens and cleared on close and destroy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

public class ChatHUD : MonoBehaviour
{
    // ── Layout constants ──────────────────────────────────────────────────────
    private const float PANEL_W  = 400f;
    /// <summary>
    /// Panel height in BuildUI is LOG_H + HINT_H + PAD = 180 + 20 + 8 = 188; the 38-high input row
    /// is not counted, so it overlaps the lowest 10 units of the log, which starts at y 28.
    /// </summary>
    private const float LOG_H    = 180f;
    private const float INPUT_H  =  38f;
    private const float HINT_H   =  20f;
    private const float PAD      =   8f;

    // Panel offset from screen bottom-left
    private const float PANEL_X  =  12f;
    /// <summary>
    /// These are canvas units from the bottom-left corner, because the root panel's anchors and
    /// pivot are all zero.
    /// </summary>
    private const float PANEL_Y  = 350f;

    /// <summary>
    /// Once the list passes this cap the oldest line is dropped, so at most 60 lines are kept.
    /// </summary>
    private const int   MAX_MSGS = 60;
    /// <summary>
    /// Seconds of quiet after a message, send or close before fading starts; at FADE_SPEED 0.6
    /// alpha per second, the fade from 1 to FADE_MIN 0 takes about 1.7 s more.
    /// </summary>
    private const float FADE_DELAY = 6f;
    private const float FADE_MIN   = 0f;   // Activity visibility off by default
    private const float FADE_SPEED = 0.6f;

    // ── Per-name colour palette ───────────────────────────────────────────────
    private static readonly Color[] NAME_COLORS = new Color[]
    {
        new Color(0.4f,  0.8f,  1.0f),
        new Color(1.0f,  0.75f, 0.25f),
        new Color(0.55f, 1.0f,  0.55f),
        new Color(1.0f,  0.55f, 0.85f),
    };
    /// <summary>
    /// Remembers which palette slot each sender name got, so a name keeps its colour; lookups use
    /// the default case-sensitive string comparison.
    /// </summary>
    private readonly Dictionary<string, int> _nameColorIndex = new Dictionary<string, int>();

    // ── References ────────────────────────────────────────────────────────────
    private SimpleNetworkManager _net;
    /// <summary>
    /// Set before the Canvas check in BuildUI, so a build that finds no Canvas is not retried.
    /// </summary>
    private bool _uiBuilt;
    /// <summary>
    /// Only gates opening the input from Update; Initialize sets it and Shutdown clears it.
    /// </summary>
    private bool _inputEnabled;
    /// <summary>
    /// Already-formatted rich-text lines, oldest first.
    /// </summary>
    private readonly List<string> _lines = new List<string>();

    // Log
    private CanvasGroup _logGroup;
    private ScrollRect  _scroll;
    private TextMeshProUGUI _logText;

    // Input row
    private GameObject          _inputRow;
    private TMP_InputField      _inputField;

    // Hint row
    private GameObject          _hintRow;
    private TextMeshProUGUI     _hintText;

    // State
    private int    _nextColorIdx;
    /// <summary>
    /// Switches Update between the typing branch (Esc and Enter) and the idle branch (fade and
    /// open).
    /// </summary>
    private bool   _inputOpen;
    /// <summary>
    /// Starts far in the past so the first Update already sees the fade delay as elapsed and
    /// targets FADE_MIN.
    /// </summary>
    private float  _lastMsgTime = -999f;

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    public void Initialize(SimpleNetworkManager net)
    {
        // Unsubscribing from the previous manager first means a repeated Initialize, with the same
        // or another manager, leaves exactly one handler attached.
        if (_net != null) _net.OnChatReceived -= OnChatReceived;
        _net = net;
        if (_net != null) _net.OnChatReceived += OnChatReceived;

        if (!_uiBuilt)
            BuildUI();

        // Input is enabled even if net is null; SendCurrentMessage then discards typed text
        // because _net is null.
        _inputEnabled = true;
    }

    public void Shutdown()
    {
        _inputEnabled = false;
        // Closing also clears the gameplay input flag and restores the hint row; the built UI
        // stays in place for a later Initialize.
        CloseInput(false);
        if (_net != null)
        {
            _net.OnChatReceived -= OnChatReceived;
            _net = null;
        }
    }

    private void OnChatReceived(string raw)
    {
        // Formatting is done once on arrival, so RefreshLog only joins stored strings.
        string formatted = FormatLine(raw);
        _lines.Add(formatted);
        if (_lines.Count > MAX_MSGS)
            _lines.RemoveAt(0);

        RefreshLog();
        // Resetting the timestamp restarts the fade countdown, and the alpha snap makes the log
        // appear at once instead of fading in at FADE_SPEED.
        _lastMsgTime = Time.unscaledTime;

        // Snap activity visibility on when a message arrives
        if (_logGroup != null)
            _logGroup.alpha = 1f;
    }

    private void OnDestroy()
    {
        if (_net != null) _net.OnChatReceived -= OnChatReceived;
        // Releases the gameplay input block in case the component is destroyed while the input is
        // open.
        GameplayInput.TextInputActive = false;
    }

    // ── Input & fade ──────────────────────────────────────────────────────────

    private void Update()
    {
        // Until Initialize has run BuildUI there are no UI objects to drive.
        if (!_uiBuilt) return;

        var kb = Keyboard.current;
        if (kb == null) return;

        if (_inputOpen)
        {
            if (kb.escapeKey.wasPressedThisFrame)
            {
                CloseInput(false);
                return;
            }
            // Enter sends but leaves the field open, since SendCurrentMessage refocuses it; only
            // Esc closes the input.
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                SendCurrentMessage();
                return;
            }
        }
        else
        {
            if (_logGroup != null)
            {
                // MoveTowards changes alpha linearly: at 60 fps, unscaledDeltaTime is about
                // 0.0167, so alpha moves about 0.01 per frame. The fade is skipped while typing,
                // so the full alpha set in OpenInput holds.
                float target = (Time.unscaledTime - _lastMsgTime > FADE_DELAY) ? FADE_MIN : 1f;
                _logGroup.alpha = Mathf.MoveTowards(_logGroup.alpha, target, Time.unscaledDeltaTime * FADE_SPEED);
            }

            // Both main and numpad Enter open the input, but only while Initialize has enabled it
            // and Shutdown has not cleared it.
            if (_inputEnabled && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                OpenInput();
        }
    }

    private void OpenInput()
    {
        // Does nothing if the input row was never built, for example when BuildUI found no Canvas.
        if (_inputRow == null || _inputField == null) return;
        Debug.Log("[ChatHUD] Input opened.");

        _inputOpen             = true;
        // While the field is open, this static flag is raised so other gameplay code can see that
        // keystrokes are meant for text.
        GameplayInput.TextInputActive = true;
        _inputRow.SetActive(true);
        if (_hintRow != null) _hintRow.SetActive(false);
        // Clearing, activating and selecting the field in this order gives it focus with an empty
        // line, so typing goes straight in.
        _inputField.text = "";
        _inputField.ActivateInputField();
        _inputField.Select();

        // Keep chat visible while typing
        if (_logGroup != null) _logGroup.alpha = 1f;
    }

    /// <summary>
    /// With send true the message would be sent first; every call in this file passes false.
    /// </summary>
    private void CloseInput(bool send)
    {
        if (send) SendCurrentMessage();
        if (_inputField != null)
        {
            _inputField.text = "";
            _inputField.DeactivateInputField();
        }

        Debug.Log($"[ChatHUD] Input closed (send={send}).");

        _inputOpen  = false;
        GameplayInput.TextInputActive = false;
        if (_inputRow != null) _inputRow.SetActive(false);
        if (_hintRow  != null) _hintRow .SetActive(true);
        // Restarts the fade countdown, so the log stays visible for FADE_DELAY after closing.
        _lastMsgTime = Time.unscaledTime;
    }

    private void SendCurrentMessage()
    {
        if (_inputField == null) return;
        // Trimming and the whitespace check drop blank messages, but the field is still cleared
        // and refocused below.
        string text = _inputField.text.Trim();
        if (!string.IsNullOrWhiteSpace(text) && _net != null)
        {
            Debug.Log($"[ChatHUD] Message sent: {text.Length} chars.");
            // Nothing is added to the log here; the log shows only what comes back through
            // OnChatReceived.
            _net.SendChat(text);
            _lastMsgTime = Time.unscaledTime;
        }

        _inputField.text = "";
        _inputField.ActivateInputField();
        _inputField.Select();
    }

    // ── Log rendering ─────────────────────────────────────────────────────────

    private string FormatLine(string raw)
    {
        // Splits on the first colon: "P1: hi: there" gives name "P1" and body "hi: there". With no
        // colon, or a colon at index 0, the whole line is shown in grey.
        int colonIdx = raw.IndexOf(':');
        if (colonIdx <= 0)
            return $"<color=#aaaaaa>{EscapeRichText(raw)}</color>";

        string name = raw.Substring(0, colonIdx).Trim();
        string body = raw.Substring(colonIdx + 1).Trim();

        // ToHtmlStringRGB returns six hex digits without the '#', which the tag adds.
        string nameHex = ColorUtility.ToHtmlStringRGB(NameColor(name));
        return $"<color=#{nameHex}><b>{EscapeRichText(name)}</b></color><color=#dddddd>: {EscapeRichText(body)}</color>";
    }

    private Color NameColor(string name)
    {
        // "Server", in any letter case, gets a fixed light grey and never takes a palette slot.
        if (string.Equals(name, "Server", System.StringComparison.OrdinalIgnoreCase))
            return new Color(0.85f, 0.85f, 0.85f);

        if (!_nameColorIndex.TryGetValue(name, out int idx))
        {
            // Slots are handed out in first-seen order and wrap around: with four colours, the
            // fifth new name gets slot 0 again, so names can share a colour.
            idx = _nextColorIdx % NAME_COLORS.Length;
            _nextColorIdx++;
            _nameColorIndex[name] = idx;
        }
        return NAME_COLORS[idx];
    }

    /// <summary>
    /// A zero-width space after each '&lt;' keeps TMP from parsing sender text as a tag, so
    /// "&lt;b&gt;" shows as typed instead of turning text bold.
    /// </summary>
    private static string EscapeRichText(string s) =>
        s.Replace("<", "<\u200B");

    /// <summary>
    /// Rebuilds the whole log text from _lines on every message, so the work is bounded by
    /// MAX_MSGS.
    /// </summary>
    private void RefreshLog()
    {
        if (_logText == null) return;
        var sb = new StringBuilder();
        foreach (string line in _lines)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(line);
        }
        _logText.text = sb.ToString();
        StartCoroutine(ScrollToBottom());
    }

    private IEnumerator ScrollToBottom()
    {
        // Waiting one frame gives the ContentSizeFitter and layout a chance to resize Content for
        // the new text before the scroll position is set.
        yield return null;
        // A vertical normalized position of 0 is the bottom of the content.
        if (_scroll != null) _scroll.verticalNormalizedPosition = 0f;
    }

    // ── UI construction ───────────────────────────────────────────────────────

    private void BuildUI()
    {
        _uiBuilt = true;

        // Prefers a Canvas above this object; otherwise it looks up an object named "UICanvas" and
        // reparents under it. With no Canvas the component disables itself and every UI field
        // stays null, which the null checks elsewhere allow for.
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            var cGo = GameObject.Find("UICanvas");
            if (cGo != null) canvas = cGo.GetComponent<Canvas>();
            if (canvas != null) transform.SetParent(canvas.transform, false);
        }
        if (canvas == null) { enabled = false; return; }

        float totalH = LOG_H + HINT_H + PAD;

        // ── Root panel ──────────────────────────────────────────────────
        var panelRT = gameObject.AddComponent<RectTransform>();
        panelRT.anchorMin        = Vector2.zero;
        panelRT.anchorMax        = Vector2.zero;
        panelRT.pivot            = Vector2.zero;
        panelRT.sizeDelta        = new Vector2(PANEL_W, totalH);
        panelRT.anchoredPosition = new Vector2(PANEL_X, PANEL_Y);

        // The raycaster lets pointer events, such as the scroll wheel over the log, reach this
        // panel's graphics.
        gameObject.AddComponent<GraphicRaycaster>();

        BuildLogPanel();
        BuildHintRow();
        BuildInputRow();
    }

    private void BuildLogPanel()
    {
        var logGo = CreateChild(gameObject, "ChatLog");
        var logRT = logGo.AddComponent<RectTransform>();
        logRT.anchorMin        = new Vector2(0f, 0f);
        logRT.anchorMax        = new Vector2(1f, 0f);
        logRT.pivot            = new Vector2(0f, 0f);
        logRT.sizeDelta        = new Vector2(0f, LOG_H);
        // The log sits above the hint row at y = 20 + 8 = 28.
        logRT.anchoredPosition = new Vector2(0f, HINT_H + PAD);

        var bg = logGo.AddComponent<Image>();
        bg.color = new Color(0.04f, 0.05f, 0.10f, 0.82f);

        _logGroup       = logGo.AddComponent<CanvasGroup>();
        // The log starts invisible because FADE_MIN is 0; the first message snaps it to full
        // alpha.
        _logGroup.alpha = FADE_MIN;

        // Viewport
        var vpGo = CreateChild(logGo, "Viewport");
        var vpRT = vpGo.AddComponent<RectTransform>();
        vpRT.anchorMin = Vector2.zero;
        vpRT.anchorMax = Vector2.one;
        vpRT.offsetMin = new Vector2(PAD, PAD);
        vpRT.offsetMax = new Vector2(-PAD, -PAD);
        // Clips the log text to the viewport, which is inset 8 units on every side.
        vpGo.AddComponent<RectMask2D>();

        // Content
        var contentGo = CreateChild(vpGo, "Content");
        var contentRT = contentGo.AddComponent<RectTransform>();
        // Content is anchored to the bottom edge, and the fitter sets its height to the text's
        // preferred height, so it grows upward as lines are added.
        contentRT.anchorMin        = new Vector2(0f, 0f);
        contentRT.anchorMax        = new Vector2(1f, 0f);
        contentRT.pivot            = new Vector2(0f, 0f);
        contentRT.sizeDelta        = Vector2.zero;
        contentRT.anchoredPosition = Vector2.zero;

        var csf = contentGo.AddComponent<ContentSizeFitter>();
        csf.verticalFit   = ContentSizeFitter.FitMode.PreferredSize;
        csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        // Vertical layout for the content
        var vlayout = contentGo.AddComponent<VerticalLayoutGroup>();
        // LowerLeft keeps a short log pinned to the bottom of the viewport.
        vlayout.childAlignment = TextAnchor.LowerLeft;
        vlayout.childForceExpandWidth = true;
        vlayout.childForceExpandHeight = false;
        vlayout.spacing = 2;

        // Log text
        var textGo = CreateChild(contentGo, "LogText");
        textGo.AddComponent<RectTransform>();
        _logText = textGo.AddComponent<TextMeshProUGUI>();
        _logText.fontSize           = 13f;
        _logText.color              = Color.white;
        _logText.alignment          = TextAlignmentOptions.BottomLeft;
        _logText.richText           = true;
        _logText.textWrappingMode   = TextWrappingModes.Normal;
        _logText.enableAutoSizing   = false;
        _logText.raycastTarget      = false;
        _logText.lineSpacing        = 2f;

        // ScrollRect
        _scroll                   = logGo.AddComponent<ScrollRect>();
        _scroll.content           = contentRT;
        _scroll.viewport          = vpRT;
        _scroll.horizontal        = false;
        _scroll.vertical          = true;
        _scroll.scrollSensitivity = 20f;
        // Vertical-only, clamped scrolling keeps the view inside the content.
        _scroll.movementType      = ScrollRect.MovementType.Clamped;
        _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
    }

    private void BuildHintRow()
    {
        _hintRow = CreateChild(gameObject, "HintRow");
        var hintRT = _hintRow.AddComponent<RectTransform>();
        hintRT.anchorMin        = new Vector2(0f, 0f);
        hintRT.anchorMax        = new Vector2(1f, 0f);
        hintRT.pivot            = new Vector2(0f, 0f);
        hintRT.sizeDelta        = new Vector2(0f, HINT_H);
        hintRT.anchoredPosition = new Vector2(0f, 0f);

        _hintText = _hintRow.AddComponent<TextMeshProUGUI>();
        // This row is shown only while the input is closed; OpenInput and CloseInput swap it with
        // the input row.
        _hintText.text       = "<color=#555566>Press</color> <color=#99aacc>[Enter]</color> <color=#555566>to chat</color>";
        _hintText.fontSize   = 11f;
        _hintText.alignment  = TextAlignmentOptions.MidlineLeft;
        _hintText.richText   = true;
        _hintText.raycastTarget = false;
    }

    private void BuildInputRow()
    {
        _inputRow = CreateChild(gameObject, "InputRow");
        var inputRT = _inputRow.AddComponent<RectTransform>();
        inputRT.anchorMin        = new Vector2(0f, 0f);
        inputRT.anchorMax        = new Vector2(1f, 0f);
        inputRT.pivot            = new Vector2(0f, 0f);
        inputRT.sizeDelta        = new Vector2(0f, INPUT_H);
        // Uses the same bottom position as the hint row, since only one of the two is active at a
        // time.
        inputRT.anchoredPosition = new Vector2(0f, 0f);

        var inputBg = _inputRow.AddComponent<Image>();
        inputBg.color = new Color(0.05f, 0.06f, 0.12f, 0.95f);

        // Channel tag
        var tagGo = CreateChild(_inputRow, "ChannelTag");
        var tagRT = tagGo.AddComponent<RectTransform>();
        tagRT.anchorMin        = new Vector2(0f, 0f);
        tagRT.anchorMax        = new Vector2(0f, 1f);
        tagRT.pivot            = new Vector2(0f, 0.5f);
        tagRT.sizeDelta        = new Vector2(INPUT_H, 0f);
        // The tag is 38 wide at x 8 and ends at 46; the separator sits at 48 and the field starts
        // at 54.
        tagRT.anchoredPosition = new Vector2(PAD, 0f);

        var tagTmp = tagGo.AddComponent<TextMeshProUGUI>();
        tagTmp.text          = "[All]";
        tagTmp.fontSize      = 11f;
        tagTmp.color         = new Color(1f, 0.82f, 0.25f, 0.85f);
        tagTmp.fontStyle     = FontStyles.Bold;
        tagTmp.alignment     = TextAlignmentOptions.Midline;
        tagTmp.raycastTarget = false;

        // Separator
        var sepGo = CreateChild(_inputRow, "Sep");
        var sepRT = sepGo.AddComponent<RectTransform>();
        sepRT.anchorMin        = new Vector2(0f, 0.15f);
        sepRT.anchorMax        = new Vector2(0f, 0.85f);
        sepRT.pivot            = Vector2.zero;
        sepRT.sizeDelta        = new Vector2(1f, 0f);
        sepRT.anchoredPosition = new Vector2(48f, 0f);

        var sepImg = sepGo.AddComponent<Image>();
        sepImg.color = new Color(0.4f, 0.5f, 0.7f, 0.4f);

        // Input field
        var inputGo = CreateChild(_inputRow, "ChatInput");
        var fieldRT = inputGo.AddComponent<RectTransform>();
        fieldRT.anchorMin = Vector2.zero;
        fieldRT.anchorMax = Vector2.one;
        fieldRT.offsetMin = new Vector2(54f, 3f);
        // The 96-unit right inset leaves room for the Esc hint, which is 85 wide plus 8 padding.
        fieldRT.offsetMax = new Vector2(-96f, -3f);

        var fieldBg = inputGo.AddComponent<Image>();
        fieldBg.color = Color.clear;

        // A Text component is required for TMP_InputField to render
        var textAreaGo = CreateChild(inputGo, "TextArea");
        var textAreaRT = textAreaGo.AddComponent<RectTransform>();
        textAreaRT.anchorMin = Vector2.zero;
        textAreaRT.anchorMax = Vector2.one;
        textAreaRT.offsetMin = Vector2.zero;
        textAreaRT.offsetMax = Vector2.zero;
        textAreaGo.AddComponent<RectMask2D>();

        // Placeholder
        var phGo = CreateChild(textAreaGo, "Placeholder");
        phGo.AddComponent<RectTransform>();
        var placeholderTmp = phGo.AddComponent<TextMeshProUGUI>();
        placeholderTmp.text      = "Type a message…";
        placeholderTmp.fontSize  = 13f;
        placeholderTmp.fontStyle = FontStyles.Italic;
        placeholderTmp.color     = new Color(0.38f, 0.40f, 0.50f, 1f);
        placeholderTmp.alignment = TextAlignmentOptions.MidlineLeft;

        // Active text
        var textGo = CreateChild(textAreaGo, "Text");
        textGo.AddComponent<RectTransform>();
        var actualText           = textGo.AddComponent<TextMeshProUGUI>();
        actualText.fontSize      = 13f;
        actualText.color         = Color.white;
        actualText.alignment     = TextAlignmentOptions.MidlineLeft;

        // The input field is added after its viewport, text and placeholder exist, so they can be
        // assigned to it straight away.
        _inputField                  = inputGo.AddComponent<TMP_InputField>();
        _inputField.textViewport     = textAreaRT;
        _inputField.textComponent    = actualText;
        _inputField.placeholder      = placeholderTmp;
        _inputField.characterLimit   = 200;
        // SingleLine keeps Enter from inserting a newline, which leaves Enter to Update's send
        // handling.
        _inputField.lineType         = TMP_InputField.LineType.SingleLine;

        // Esc hint
        var escGo = CreateChild(_inputRow, "EscHint");
        var escRT = escGo.AddComponent<RectTransform>();
        escRT.anchorMin        = new Vector2(1f, 0f);
        escRT.anchorMax        = new Vector2(1f, 1f);
        escRT.pivot            = new Vector2(1f, 0.5f);
        escRT.sizeDelta        = new Vector2(85f, 0f);
        escRT.anchoredPosition = new Vector2(-PAD, 0f);

        var escTmp = escGo.AddComponent<TextMeshProUGUI>();
        escTmp.text       = "<color=#444455>[Esc]</color> <color=#333344>close</color>";
        escTmp.fontSize   = 10f;
        escTmp.alignment  = TextAlignmentOptions.MidlineRight;
        escTmp.richText   = true;
        escTmp.raycastTarget = false;

        // Hidden until OpenInput shows it.
        _inputRow.SetActive(false);
    }

    private static GameObject CreateChild(GameObject parent, string name)
    {
        var go = new GameObject(name);
        // Passing false keeps the local layout values instead of preserving world position, so
        // RectTransform settings are relative to the parent.
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
