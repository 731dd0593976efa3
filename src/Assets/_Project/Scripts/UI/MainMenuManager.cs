using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

/// <summary>
/// Handles the main menu interactions: location input, drive button, and quit.
/// Attach this to a MenuCanvas GameObject in the MainMenu scene.
/// References are set via Inspector — no canvas scanning needed.
/// </summary>
public class MainMenuManager : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private TMP_InputField locationInput;
    [SerializeField] private Button driveButton;
    [SerializeField] private Button quitButton;
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI statusText;
    [SerializeField] private CanvasGroup menuGroup;

    [Header("Settings")]
    [SerializeField] private string defaultLocation = "Durbanville, South Africa";

    void Start()
    {
        // Set default location text
        if (locationInput != null)
        {
            locationInput.text = defaultLocation;
            // Pressing Enter in the field goes through the same checks as the Drive button.
            locationInput.onSubmit.AddListener(OnLocationSubmit);
        }

        // Wire up button events
        if (driveButton != null)
            driveButton.onClick.AddListener(OnDriveClicked);

        if (quitButton != null)
            quitButton.onClick.AddListener(OnQuitClicked);

        // Clear the status area
        if (statusText != null)
            statusText.text = "";

        // Fade in the menu
        if (menuGroup != null)
        {
            menuGroup.alpha = 0f;
            StartCoroutine(FadeIn());
        }
    }

    private System.Collections.IEnumerator FadeIn()
    {
        float elapsed = 0f;
        float duration = 0.8f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            menuGroup.alpha = Mathf.Lerp(0f, 1f, elapsed / duration);
            yield return null;
        }
        menuGroup.alpha = 1f;
    }

    private void OnLocationSubmit(string location)
    {
        OnDriveClicked();
    }

    private void OnDriveClicked()
    {
        // Trimming makes whitespace-only input count as empty. Without an input field the default
        // location is used.
        string location = locationInput != null ? locationInput.text.Trim() : defaultLocation;

        if (string.IsNullOrEmpty(location))
        {
            if (statusText != null)
                statusText.text = "Please enter a location!";
            return;
        }

        // The location is stored before the load coroutine starts.
        GameSettings.SelectedLocation = location;

        if (statusText != null)
            statusText.text = "Loading map for " + location + "...";

        // Disable inputs while loading
        if (driveButton != null) driveButton.interactable = false;
        if (locationInput != null) locationInput.interactable = false;

        // Load the game scene after a short pause
        StartCoroutine(LoadGameScene());
    }

    private System.Collections.IEnumerator LoadGameScene()
    {
        // Brief pause so the player sees "Loading map..." status
        yield return new WaitForSeconds(0.5f);
        // Loading by name only works if a scene called "GameScene" is in the build's scene list.
        SceneManager.LoadScene("GameScene");
    }

    private void OnQuitClicked()
    {
        // This has no effect while running in the Unity editor.
        Application.Quit();
    }
}
