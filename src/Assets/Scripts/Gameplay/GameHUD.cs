/*
 * Shows the selected location once at Start, then shows the car's speed every frame, rebuilding
 * the speed text only when the rounded km/h value changes.
 */
using UnityEngine;
using TMPro;

public class GameHUD : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI speedText;
    [SerializeField] private TextMeshProUGUI locationText;
    [SerializeField] private CarController carController;

    /// <summary>
    /// Starts at -1 so that the first non-negative reading differs from it and gets written.
    /// </summary>
    private int _lastSpeedKmh = -1;

    private void Start()
    {
        if (locationText != null)
            locationText.text = GameSettings.SelectedLocation;
    }

    private void Update()
    {
        if (speedText != null && carController != null)
        {
            int kmh = Mathf.RoundToInt(carController.GetSpeedKmh());
            if (kmh != _lastSpeedKmh)
            {
                _lastSpeedKmh = kmh;
                speedText.text = $"{kmh} km/h";
            }
        }
    }
}
