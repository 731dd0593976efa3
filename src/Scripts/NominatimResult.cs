/*
 * Serializable shapes for geocoding results: coordinates held as strings, plus a display label.
 */
using System;

[Serializable]
public class NominatimResult {
    public string lat;
    public string lon;
    public string display_name;
}

[Serializable]
public class NominatimResultArray {
    public NominatimResult[] results;
}
