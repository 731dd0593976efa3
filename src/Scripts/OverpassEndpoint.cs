// Readonly struct — immutable endpoint descriptor.
public readonly struct OverpassEndpoint {
    public readonly string Name;
    public readonly string InterpreterUrl;
    public readonly string StatusUrl;
    public readonly bool PreferredForSouthernAfrica;

    /// <summary>
    /// All fields are readonly, so changing any setting means building a new value with this
    /// constructor.
    /// </summary>
    public OverpassEndpoint(string name, string interpreterUrl, string statusUrl, bool preferredForSouthernAfrica) {
        Name = name;
        InterpreterUrl = interpreterUrl;
        StatusUrl = statusUrl;
        PreferredForSouthernAfrica = preferredForSouthernAfrica;
    }
}

/// <summary>
/// Pairs an endpoint with the score from probing it; like the endpoint, it cannot change after
/// construction.
/// </summary>
public readonly struct EndpointProbeResult {
    public readonly OverpassEndpoint Endpoint;
    public readonly double Score;

    public EndpointProbeResult(OverpassEndpoint endpoint, double score) {
        Endpoint = endpoint;
        Score = score;
    }
}
