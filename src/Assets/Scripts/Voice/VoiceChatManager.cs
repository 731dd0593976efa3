/*
 * Captures microphone audio, cuts it into fixed-size frames, converts each frame to 16-bit
 * little-endian PCM and sends it through the network manager. Received PCM is decoded into a
 * sample queue, which the audio thread drains through a streaming clip's read callback. Initialize
 * hooks the network events, and RefreshSettings copies GameSettings into cached flags and tells
 * the peer the local voice state. Each frame, Update starts or stops capture from the push-to-talk
 * state, pumps new microphone samples and times out the remote speaking flag. Every state change
 * rebuilds the status string and raises OnStatusChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lightweight PTT/open-mic voice chat over the existing network link.
/// Uses 16kHz mono PCM frames sent through NetVoiceData packets.
/// </summary>
public class VoiceChatManager : MonoBehaviour
{
    public static VoiceChatManager Instance { get; private set; }
    public event Action<string> OnStatusChanged;

    [SerializeField] private int sampleRate = 16000;
    /// <summary>
    /// At 16000 Hz, 320 samples is 20 ms of audio per frame, which becomes 640 bytes after PCM16
    /// conversion.
    /// </summary>
    [SerializeField] private int packetSamples = 320;
    /// <summary>
    /// Length of the looping microphone ring buffer, for example 16000 samples at 1 s and 16000 Hz;
    /// the cursor arithmetic can measure at most one clip length of backlog between pumps.
    /// </summary>
    [SerializeField] private int microphoneClipLengthSeconds = 1;

    private SimpleNetworkManager network;
    private AudioSource playbackSource;
    private AudioClip playbackClip;
    private string microphoneDevice;
    private AudioClip microphoneClip;
    /// <summary>
    /// Holds samples read from the clip but not yet sent; after each pump it holds fewer than
    /// packetSamples.
    /// </summary>
    private readonly List<float> captureBuffer = new List<float>();
    /// <summary>
    /// Index in the looping clip of the next unread sample, kept modulo the clip's sample count.
    /// </summary>
    private int microphoneSampleCursor;
    private bool microphoneRunning;
    private bool localVoiceEnabled;
    private bool pushToTalkMode;
    private bool pushToTalkHeld;
    private bool remoteVoiceEnabled;
    private bool remoteSpeaking;
    private float remoteSilenceTimer;

    /// <summary>
    /// A concurrent queue because OnPlaybackRead runs on the audio thread while packets are queued
    /// from the main thread.
    /// </summary>
    private readonly ConcurrentQueue<float> playbackQueue = new ConcurrentQueue<float>();
    private int packetIndex;

    public string StatusText => BuildStatusText();

    private void Awake()
    {
        // The newest manager wins: a new NetworkManager is created in the same frame
        // the previous one is destroyed (deferred), so the old Instance is still set here.
        Instance = this;
        // spatialBlend 0 makes playback 2D, so volume doesn't depend on where the listener is;
        // loop keeps the streamed clip playing.
        playbackSource = gameObject.AddComponent<AudioSource>();
        playbackSource.playOnAwake = false;
        playbackSource.loop = true;
        playbackSource.volume = 1f;
        playbackSource.spatialBlend = 0f;

        // Must run after playbackSource exists, because BuildPlaybackStream assigns the clip to it
        // and starts it.
        BuildPlaybackStream();
        RefreshSettings();
    }

    private void OnDestroy()
    {
        // Unhooks handlers so the network can't call back into a destroyed component.
        if (network != null)
        {
            network.OnPeerConnected -= HandlePeerConnected;
            network.OnPeerDisconnected -= HandlePeerDisconnected;
            network.OnVoiceStateReceived -= HandleRemoteVoiceState;
            network.OnVoiceDataReceived -= HandleVoiceData;
        }

        StopCapture();
        ClearPlaybackQueue();
        network = null;
        // Only clears Instance if no newer manager has replaced it in its own Awake.
        if (Instance == this)
            Instance = null;
    }

    public void Initialize(SimpleNetworkManager net)
    {
        // Calling again with the same manager only refreshes settings, so handlers are never
        // subscribed twice; a different manager has the old one unhooked first, and null just
        // detaches.
        if (network == net && network != null)
        {
            RefreshSettings();
            return;
        }

        if (network != null)
        {
            network.OnPeerConnected -= HandlePeerConnected;
            network.OnPeerDisconnected -= HandlePeerDisconnected;
            network.OnVoiceStateReceived -= HandleRemoteVoiceState;
            network.OnVoiceDataReceived -= HandleVoiceData;
        }

        network = net;
        if (network == null)
            return;

        network.OnPeerConnected += HandlePeerConnected;
        network.OnPeerDisconnected += HandlePeerDisconnected;
        network.OnVoiceStateReceived += HandleRemoteVoiceState;
        network.OnVoiceDataReceived += HandleVoiceData;

        RefreshSettings();
    }

    public void RefreshSettings()
    {
        localVoiceEnabled = GameSettings.VoiceChatEnabled;
        pushToTalkMode = GameSettings.VoiceChatPushToTalk;

        if (network != null && network.IsConnected)
            network.SendVoiceState(localVoiceEnabled, pushToTalkMode);

        // Disabling stops capture at once; enabling starts nothing here, because Update starts
        // capture on the next connected frame.
        if (!localVoiceEnabled)
            StopCapture();

        NotifyStatusChanged();
    }

    public void SetVoiceEnabled(bool enabled)
    {
        GameSettings.VoiceChatEnabled = enabled;
        RefreshSettings();
    }

    public void ToggleVoiceEnabled()
    {
        SetVoiceEnabled(!GameSettings.VoiceChatEnabled);
    }

    public void SetPushToTalk(bool enabled)
    {
        GameSettings.VoiceChatPushToTalk = enabled;
        RefreshSettings();
    }

    public void TogglePushToTalk()
    {
        SetPushToTalk(!GameSettings.VoiceChatPushToTalk);
    }

    public void NotifyPushToTalkHeld(bool held)
    {
        // Ignores repeats, so calling this every frame raises no duplicate status events.
        if (pushToTalkHeld == held)
            return;

        pushToTalkHeld = held;
        NotifyStatusChanged();
    }

    private void Update()
    {
        if (network == null || !network.IsConnected)
        {
            if (microphoneRunning)
                StopCapture();
            // Clears the remote speaking flag without raising a status event.
            remoteSpeaking = false;
            return;
        }

        if (localVoiceEnabled)
        {
            // Open mic always captures; push-to-talk captures only while the key is held.
            bool shouldCapture = !pushToTalkMode || pushToTalkHeld;
            if (shouldCapture && !microphoneRunning)
                StartCapture();
            else if (!shouldCapture && microphoneRunning)
                StopCapture();

            if (microphoneRunning)
                PumpMicrophone();
        }
        else if (microphoneRunning)
        {
            StopCapture();
        }

        if (remoteSpeaking)
        {
            remoteSilenceTimer += Time.deltaTime;
            // About 17 missed 20 ms frames without a packet ends the speaking state.
            if (remoteSilenceTimer > 0.35f)
            {
                remoteSpeaking = false;
                NotifyStatusChanged();
            }
        }
    }

    private void HandlePeerConnected()
    {
        // A newly connected peer learns our voice state straight away.
        network?.SendVoiceState(localVoiceEnabled, pushToTalkMode);
        NotifyStatusChanged();
    }

    private void HandlePeerDisconnected()
    {
        StopCapture();
        remoteVoiceEnabled = false;
        remoteSpeaking = false;
        ClearPlaybackQueue();
        NotifyStatusChanged();
    }

    private void HandleRemoteVoiceState(bool enabled, bool pushToTalk)
    {
        remoteVoiceEnabled = enabled;
        remoteSilenceTimer = 0f;
        // pushToTalk is informational; playback is driven by the
        // remote mic packets themselves.
        if (!remoteVoiceEnabled)
            ClearPlaybackQueue();
        NotifyStatusChanged();
    }

    private void HandleVoiceData(NetVoiceData data)
    {
        // Packets are dropped while the peer reports voice off; fewer than 2 bytes holds no whole
        // sample.
        if (!remoteVoiceEnabled || data.pcm == null || data.pcm.Length < 2)
            return;

        DecodeAndQueue(data.pcm);
        remoteSpeaking = true;
        remoteSilenceTimer = 0f;
        NotifyStatusChanged();
    }

    private void StartCapture()
    {
        if (microphoneRunning || !localVoiceEnabled)
            return;

        if (Microphone.devices == null || Microphone.devices.Length == 0)
        {
            Debug.LogWarning("[Voice] No microphone device available.");
            return;
        }

        // Always uses the first listed device.
        microphoneDevice = Microphone.devices[0];
        // Looping recording turns the clip into a ring buffer that Unity keeps overwriting.
        microphoneClip = Microphone.Start(microphoneDevice, true, microphoneClipLengthSeconds, sampleRate);
        if (microphoneClip == null)
        {
            Debug.LogWarning("[Voice] Microphone capture could not start.");
            microphoneDevice = null;
            return;
        }

        // Recording starts writing at sample 0, so the read cursor starts there too.
        microphoneSampleCursor = 0;
        microphoneRunning = true;
        NotifyStatusChanged();
    }

    private void StopCapture()
    {
        if (!microphoneRunning)
            return;

        if (!string.IsNullOrEmpty(microphoneDevice))
            Microphone.End(microphoneDevice);

        microphoneDevice = null;
        microphoneClip = null;
        microphoneRunning = false;
        // Drops any partial frame so the next session doesn't begin with stale audio.
        captureBuffer.Clear();
        NotifyStatusChanged();
    }

    private void PumpMicrophone()
    {
        if (microphoneClip == null || string.IsNullOrEmpty(microphoneDevice))
            return;

        int position = Microphone.GetPosition(microphoneDevice);
        if (position < 0)
            return;

        int clipSamples = microphoneClip.samples;
        // The write position may have wrapped past the cursor. For example, with a 16000-sample
        // clip, cursor 15900 and position 100, available is -15800 + 16000 = 200.
        int available = position - microphoneSampleCursor;
        if (available < 0)
            available += clipSamples;

        while (available > 0)
        {
            // Reads in chunks of at most one frame; 700 available samples are read as 320, 320 and
            // 60.
            int chunk = Mathf.Min(available, packetSamples);
            float[] chunkData = ReadMicSamples(chunk);
            if (chunkData != null && chunkData.Length > 0)
                captureBuffer.AddRange(chunkData);

            microphoneSampleCursor = (microphoneSampleCursor + chunk) % clipSamples;
            available -= chunk;
        }

        // Only whole frames are sent; any remainder waits for a later Update.
        while (captureBuffer.Count >= packetSamples)
        {
            float[] frame = captureBuffer.GetRange(0, packetSamples).ToArray();
            captureBuffer.RemoveRange(0, packetSamples);
            SendPacket(frame);
        }
    }

    private float[] ReadMicSamples(int count)
    {
        if (microphoneClip == null || count <= 0)
            return null;

        int clipSamples = microphoneClip.samples;
        var data = new float[count];

        if (microphoneSampleCursor + count <= clipSamples)
        {
            microphoneClip.GetData(data, microphoneSampleCursor);
            return data;
        }

        // The read wraps past the end of the clip. Cursor 15900 with count 200 copies 100 samples
        // from 15900, then 100 samples from 0.
        int tailCount = clipSamples - microphoneSampleCursor;
        var tail = new float[tailCount];
        microphoneClip.GetData(tail, microphoneSampleCursor);
        Array.Copy(tail, 0, data, 0, tailCount);

        int headCount = count - tailCount;
        var head = new float[headCount];
        microphoneClip.GetData(head, 0);
        Array.Copy(head, 0, data, tailCount, headCount);
        return data;
    }

    private void SendPacket(float[] samples)
    {
        if (network == null || !network.IsConnected || samples == null || samples.Length == 0)
            return;

        byte[] pcm = ConvertToPcm16(samples);
        // Post-increment, so the first packet carries index 0; the counter is not reset here.
        network.SendVoicePacket(pcm, sampleRate, packetIndex++);
    }

    private static byte[] ConvertToPcm16(float[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        int dst = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            // Clamps to [-1, 1], scales by 32767 and writes the low byte first. 0.5 becomes 16384
            // (0x4000), written as bytes 0x00 then 0x40.
            short v = (short)Mathf.RoundToInt(Mathf.Clamp(samples[i], -1f, 1f) * short.MaxValue);
            bytes[dst++] = (byte)(v & 0xFF);
            bytes[dst++] = (byte)((v >> 8) & 0xFF);
        }
        return bytes;
    }

    private void DecodeAndQueue(byte[] pcm)
    {
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            // Rebuilds the little-endian value, and the short cast restores its sign. Dividing by
            // 32768 maps it into [-1, 1), so 0x00, 0x40 gives 16384 and then 0.5.
            short sample = (short)(pcm[i] | (pcm[i + 1] << 8));
            playbackQueue.Enqueue(sample / 32768f);
        }
    }

    private void BuildPlaybackStream()
    {
        // Streaming mono clip one second long; as it plays, Unity repeatedly calls OnPlaybackRead
        // to fill its buffers.
        playbackClip = AudioClip.Create("RemoteVoiceStream", sampleRate, 1, sampleRate, true, OnPlaybackRead, OnPlaybackSetPosition);
        playbackSource.clip = playbackClip;
        playbackSource.Play();
    }

    private void OnPlaybackRead(float[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            // An empty queue yields zeros, so playback outputs silence instead of stopping.
            data[i] = playbackQueue.TryDequeue(out float sample) ? sample : 0f;
        }
    }

    /// <summary>
    /// Samples come from the queue in arrival order whatever the clip position, so a position
    /// change needs no handling.
    /// </summary>
    private void OnPlaybackSetPosition(int position)
    {
    }

    private void ClearPlaybackQueue()
    {
        while (playbackQueue.TryDequeue(out _))
        {
        }
    }

    private void NotifyStatusChanged()
    {
        OnStatusChanged?.Invoke(StatusText);
    }

    private string BuildStatusText()
    {
        if (network == null || !network.IsConnected)
        {
            // Reads GameSettings directly rather than the cached flags.
            return GameSettings.VoiceChatEnabled ? "VOICE: ready" : "VOICE: off";
        }

        // For example, enabled push-to-talk with the key held, a peer that is enabled but quiet,
        // and a running mic give "VOICE: talking | peer ready | mic live".
        string local = GameSettings.VoiceChatEnabled
            ? (GameSettings.VoiceChatPushToTalk ? (pushToTalkHeld ? "talking" : "PTT") : "open mic")
            : "off";

        string remote = remoteVoiceEnabled
            ? (remoteSpeaking ? "peer talking" : "peer ready")
            : "peer off";

        string capture = microphoneRunning ? "mic live" : "mic idle";
        return $"VOICE: {local} | {remote} | {capture}";
    }
}
