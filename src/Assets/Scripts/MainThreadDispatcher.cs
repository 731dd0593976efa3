using System;
using System.Collections.Concurrent;
using UnityEngine;

/// <summary>
/// Runs actions queued from other threads (socket callbacks) on the Unity main thread, in Update.
/// </summary>
public class MainThreadDispatcher : MonoBehaviour
{
    private static readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

    /// <summary>The dispatcher in the scene, or null before one is created.</summary>
    public static MainThreadDispatcher Instance { get; private set; }

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>Queues an action for the next Update; safe from any thread.</summary>
    public static void Enqueue(Action action)
    {
        if (action != null)
            _queue.Enqueue(action);
    }

    void Update()
    {
        while (_queue.TryDequeue(out Action action))
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MainThreadDispatcher] Queued action failed: {ex}");
            }
        }
    }
}
