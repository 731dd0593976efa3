/*
 * Builds part of the Bootstrap menu UI in code: JsonUtility-ready classes for a lobby discovery
 * response, a game state enum, button colours, and a factory for TextMeshPro input fields.
 * MakeInputField stacks a background Image, a padded clipping viewport, and placeholder and text
 * children, then wires them into a TMP_InputField whose submit event calls OnDriveClicked. It
 * relies on menuFont and SetRect from elsewhere in the partial class.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using TMPro;

public partial class Bootstrap : MonoBehaviour
{
    // Lobby discover DTOs (serializable for JsonUtility)
    [Serializable]
    private class LobbyDiscoverResponse
    {
        /// <summary>
        /// JsonUtility cannot parse a top-level JSON array, so the response's array must arrive
        /// under this "lobbies" key.
        /// </summary>
        public LobbyDiscoverEntry[] lobbies;
    }

    [Serializable]
    private class LobbyDiscoverEntry
    {
        /// <summary>
        /// JsonUtility matches fields by exact name, so these must mirror the JSON keys; any key
        /// absent from the payload leaves null, 0 or false.
        /// </summary>
        public string code;
        public int maxPlayers;
        public int connectedPlayers;
        public bool hasStarted;
        public bool joinable;
    }

    private enum GameState { Intro, Menu, Loading, Game }
    // ── Speed readout (drive screen) ───────────────────────────────────────────
    int _lastDisplayedSpeedKmh = -1;

    // ── Button-active highlight colours ────────────────────────────────────────
    static readonly Color BTN_ACTIVE = new Color(0.95f, 0.60f, 0.10f, 0.9f);   // amber
    static readonly Color BTN_NORMAL = new Color(0.12f, 0.12f, 0.15f, 0.75f);  // dark glass

    static readonly Color BTN_TEXT = new Color(0.95f, 0.95f, 0.95f);

    /// <summary>
    /// Every field built here submits to OnDriveClicked, whatever it is used for.
    /// </summary>
    TMP_InputField MakeInputField(Transform parent, string defaultText, string placeholder, Vector2 anchor, Vector2 size)
    {
        GameObject inputObj = new GameObject("LocationInput");
        inputObj.transform.SetParent(parent, false);
        Image inputImg = inputObj.AddComponent<Image>();
        inputImg.color = new Color(0.12f, 0.12f, 0.18f);
        SetRect(inputObj, anchor, size);

        // TextArea — an anchored child viewport with internal padding so text
        // clips inside the padded bounds.
        GameObject textArea = new GameObject("TextArea");
        textArea.transform.SetParent(inputObj.transform, false);
        RectTransform areaRT = textArea.AddComponent<RectTransform>();
        areaRT.anchorMin = Vector2.zero; areaRT.anchorMax = Vector2.one;
        // Insets the viewport 12 units left and right and 5 top and bottom, so a 400x50 field
        // leaves 376x40 for text.
        areaRT.offsetMin = new Vector2(12f, 5f);
        areaRT.offsetMax = new Vector2(-12f, -5f);
        textArea.AddComponent<RectMask2D>();   // clip text to padded bounds

        // Placeholder text
        GameObject phObj = new GameObject("Placeholder");
        phObj.transform.SetParent(textArea.transform, false);
        var phText = phObj.AddComponent<TextMeshProUGUI>();
        phText.text = placeholder;
        phText.fontSize = 22f;
        phText.fontStyle = FontStyles.Italic;
        phText.color = new Color(0.4f, 0.4f, 0.5f);
        // When menuFont is unassigned the TextMeshPro default font stays in place.
        if (menuFont != null) phText.font = menuFont;
        RectTransform phRT = phObj.GetComponent<RectTransform>();
        phRT.anchorMin = Vector2.zero; phRT.anchorMax = Vector2.one;
        phRT.offsetMin = Vector2.zero; phRT.offsetMax = Vector2.zero;

        // Input text
        GameObject txtObj = new GameObject("Text");
        txtObj.transform.SetParent(textArea.transform, false);
        var inputText = txtObj.AddComponent<TextMeshProUGUI>();
        inputText.fontSize = 22f;
        inputText.color = Color.white;
        if (menuFont != null) inputText.font = menuFont;
        RectTransform txtRT = txtObj.GetComponent<RectTransform>();
        txtRT.anchorMin = Vector2.zero; txtRT.anchorMax = Vector2.one;
        txtRT.offsetMin = Vector2.zero; txtRT.offsetMax = Vector2.zero;

        // Input field component
        TMP_InputField inputField = inputObj.AddComponent<TMP_InputField>();
        // These references let the field clip text within areaRT and hide the placeholder once
        // text is present.
        inputField.textViewport = areaRT;
        inputField.textComponent = inputText;
        inputField.placeholder = phText;
        inputField.text = defaultText;
        // The submitted string is discarded, so pressing Enter only triggers OnDriveClicked.
        inputField.onSubmit.AddListener((_) => OnDriveClicked());

        return inputField;
    }
}
