using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

/// <summary>
/// Handles the cinematic BeamNG-style entrance.
/// Fades in the studio logo, holds for a beat, then fades into the MainMenu scene.
/// Setup: Create UI → Canvas with BackgroundImage, LogoGroup (CanvasGroup + CompanyText + TaglineText),
/// SubtitleGroup (CanvasGroup + SubtitleText). Then assign them in the Inspector.
/// </summary>
public class IntroScreenManager : MonoBehaviour
{
    [Header("Logo Settings")]
    [SerializeField] private float fadeInDuration = 1.5f;
    [SerializeField] private float holdDuration = 2f;
    [SerializeField] private float fadeOutDuration = 1f;

    [Header("References")]
    [SerializeField] private CanvasGroup logoGroup;
    [SerializeField] private CanvasGroup subtitleGroup;
    [SerializeField] private TextMeshProUGUI companyNameText;
    [SerializeField] private TextMeshProUGUI subtitleText;
    [SerializeField] private Image backgroundImage;

    void Start()
    {
        // Start everything invisible
        if (logoGroup != null) logoGroup.alpha = 0f;
        if (subtitleGroup != null) subtitleGroup.alpha = 0f;

        StartCoroutine(PlayIntroSequence());
    }

    /// <summary>
    /// With the default settings the whole sequence lasts about 6.5 seconds: 0.5 + 1.5 + 0.3 + 0.9
    /// + 2 + 1 + 0.3.
    /// </summary>
    IEnumerator PlayIntroSequence()
    {
        // Small black pause before logo appears
        yield return new WaitForSeconds(0.5f);

        // Fade in the logo
        yield return StartCoroutine(FadeCanvasGroup(logoGroup, 0f, 1f, fadeInDuration));

        // Small delay then show subtitle
        yield return new WaitForSeconds(0.3f);
        // The subtitle fades in faster than the logo, taking 0.6 of its time: 1.5 seconds gives
        // 0.9.
        yield return StartCoroutine(FadeCanvasGroup(subtitleGroup, 0f, 1f, fadeInDuration * 0.6f));

        // Hold the logo on screen
        yield return new WaitForSeconds(holdDuration);

        // Fade out everything
        StartCoroutine(FadeCanvasGroup(subtitleGroup, 1f, 0f, fadeOutDuration));
        // The subtitle fade is not awaited, so it runs alongside this one and ends at the same
        // moment.
        yield return StartCoroutine(FadeCanvasGroup(logoGroup, 1f, 0f, fadeOutDuration));

        // Small pause, then load the main menu
        yield return new WaitForSeconds(0.3f);
        SceneManager.LoadScene("MainMenu");
    }

    IEnumerator FadeCanvasGroup(CanvasGroup group, float from, float to, float duration)
    {
        // A missing group skips its fade at once and the sequence carries on.
        if (group == null) yield break;

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            group.alpha = Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }

        // When duration is zero or negative the loop never runs, so only this line sets the final
        // alpha.
        group.alpha = to;
    }

    // Allow skipping the intro by pressing any key
    void Update()
    {
        if (Input.anyKeyDown)
        {
            // This halts the sequence so its own LoadScene call does not fire as well.
            StopAllCoroutines();
            SceneManager.LoadScene("MainMenu");
        }
    }
}
