using System;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Singleton that holds the selected map location and passes it to the map
/// renderer when the game scene loads.
/// </summary>
public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    [SerializeField] private OSMDataFetcher osmFetcher;
    [SerializeField] private MapRenderer mapRenderer;
    [SerializeField] private CarController carController;

    void Awake()
    {
        // Unlike CaptureMode, a duplicate here destroys its whole GameObject.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void Start()
    {
        // Load the map for the selected location
        LoadMap();
    }

    /// <summary>
    /// Fetch map data for the selected location and render it.
    /// </summary>
    private async void LoadMap()
    {
        // As async void, this returns to Start at the first await, and an exception thrown after
        // that reaches no caller.
        string location = GameSettings.SelectedLocation;

        Debug.Log($"[GameManager] Loading map for: {location}");

        // Without osmFetcher, nothing loads and nothing is logged.
        if (osmFetcher != null)
        {
            // First geocode the location to get coordinates
            var coords = await osmFetcher.GeocodeLocation(location);

            if (coords.HasValue)
            {
                Debug.Log($"[GameManager] Found coordinates: {coords.Value.lat}, {coords.Value.lon}");

                // Fetch map data
                var (mapData, _) = await osmFetcher.FetchMapData(coords.Value.lat, coords.Value.lon);

                // The second value from FetchMapData is discarded.
                if (mapData != null && mapRenderer != null)
                {
                    // Render the map
                    StartCoroutine(mapRenderer.RenderMap(mapData, coords.Value.lat, coords.Value.lon));

                    // Position the car at the center
                    if (carController != null)
                    {
                        // The car sits at the origin and is activated right after the render
                        // coroutine starts, so the map may still be building.
                        carController.transform.position = Vector3.zero;
                        carController.gameObject.SetActive(true);
                    }
                }
                else
                {
                    Debug.LogError("[GameManager] Failed to fetch or render map data");
                }
            }
            else
            {
                Debug.LogError($"[GameManager] Could not geocode location: {location}");
            }
        }
    }

    /// <summary>
    /// Called to return to main menu
    /// </summary>
    public void ReturnToMenu()
    {
        // "MainMenu" must be listed in the build's scenes for this load to succeed.
        SceneManager.LoadScene("MainMenu");
    }
}
