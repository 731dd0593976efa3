/// <summary>
/// Serializable voice packet: raw PCM bytes, their sample rate and a packet index.
/// </summary>
[System.Serializable]
public struct NetVoiceData {
    public byte[] pcm;
    public int sampleRate;
    public int packetIndex;
    
}
