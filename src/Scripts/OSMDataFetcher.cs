/*
 * Turns place names into coordinates and coordinate boxes into OSMMapData. GeocodeLocation checks
 * a per-name disk file before asking Nominatim. FetchMapData checks the memory cache, then the
 * disk cache, and otherwise shares one Overpass download per cache key; it parses the result and
 * stores the raw JSON back into both caches. Every HTTP call goes through SendAsync, which runs a
 * UnityWebRequest in a coroutine and completes a task with the body, or with null on failure. The
 * caches, in-flight table and endpoint ranking are static, so all instances share them, and they
 * are plain collections without locking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Geocodes place names through Nominatim and fetches OSM map data through the Overpass API,
/// keeping the raw Overpass JSON of every area in a memory and disk cache that multiplayer relays.
/// </summary>
public class OSMDataFetcher : MonoBehaviour
{
    /// <summary>
    /// Cell size in degrees for the latQ/lonQ parts of the key. Two requests in one cell still get
    /// different keys, because the key also holds their rounded coordinates.
    /// </summary>
    private const double CACHE_GRID_SNAP_DEG = 0.005;
    private const string CACHE_DIR_NAME = "OSMCache";
    private const string USER_AGENT = "OSMTA-RacingGame/1.0";
    /// <summary>
    /// Client-side timeout for interpreter calls. The query text separately asks the server for a
    /// 25 second limit.
    /// </summary>
    private const int OVERPASS_TIMEOUT_SECONDS = 60;
    /// <summary>
    /// Once the memory cache grows past this many entries, RememberInMemory evicts the
    /// earliest-inserted keys first.
    /// </summary>
    private const int MEMORY_CACHE_LIMIT = 64;

    /// <summary>
    /// Raw Overpass JSON by cache key. _memoryOrder keeps these keys in insertion order for
    /// eviction.
    /// </summary>
    private static readonly Dictionary<string, string> _memoryCache = new Dictionary<string, string>();
    private static readonly Queue<string> _memoryOrder = new Queue<string>();
    /// <summary>
    /// Pending downloads by key. Concurrent FetchMapData calls for one area await the same task
    /// instead of querying Overpass twice.
    /// </summary>
    private static readonly Dictionary<string, Task<string>> _inFlight = new Dictionary<string, Task<string>>();
    /// <summary>
    /// Set by GetRankedEndpoints and reused for later downloads until the configured interpreter
    /// URL changes.
    /// </summary>
    private static List<OverpassEndpoint> _rankedEndpoints;

    // ── Geocoding ────────────────────────────────────────────────────────────

    /// <summary>Coordinates of a place name from Nominatim (cached on disk), or null when not found.</summary>
    public async Task<(double lat, double lon)?> GeocodeLocation(string location)
    {
        // Blank names return null without touching the cache or the network.
        if (string.IsNullOrWhiteSpace(location))
            return null;

        // File, parse and request errors all end in a warning and null rather than an exception to
        // the caller.
        try
        {
            // SanitiseFileName lowercases and replaces non-alphanumerics, so "Cape Town" maps to
            // geocode_cape_town.txt. Names differing only in case or punctuation therefore share
            // one file.
            string cachePath = Path.Combine(GetCacheDirectory(), "geocode_" + SanitiseFileName(location) + ".txt");
            if (File.Exists(cachePath) && TryParseLatLon(File.ReadAllText(cachePath), out double cLat, out double cLon))
            {
                Debug.Log($"[OSMFetcher] Geocode CACHED '{location}' → {cLat:F6}, {cLon:F6}");
                return (cLat, cLon);
            }

            // The name is trimmed and URL-escaped; limit=1 asks for a single best match.
            string url = GameSettings.NominatimSearchUrl + "?q=" + Uri.EscapeDataString(location.Trim()) + "&format=json&limit=1";
            // SendAsync yields null for any failed request, which ends the lookup here.
            string json = await SendAsync(UnityWebRequest.Get(url), 20, "Nominatim");
            if (json == null)
                return null;

            // Nominatim answers with a top-level JSON array, which JsonUtility cannot read
            // directly, so it is wrapped in an object with a results field.
            var results = JsonUtility.FromJson<NominatimResultArray>("{\"results\":" + json + "}");
            // lat and lon arrive as strings. Joining them with a comma lets the same parser that
            // reads the cache file validate them.
            if (results?.results == null || results.results.Length == 0 ||
                !TryParseLatLon(results.results[0].lat + "," + results.results[0].lon, out double lat, out double lon))
            {
                Debug.LogWarning($"[OSMFetcher] Nominatim found nothing for '{location}'");
                return null;
            }

            // "R" with the invariant culture writes text that TryParseLatLon reads back to the
            // same doubles in any locale.
            File.WriteAllText(cachePath, lat.ToString("R", CultureInfo.InvariantCulture) + "," + lon.ToString("R", CultureInfo.InvariantCulture));
            Debug.Log($"[OSMFetcher] Geocoded '{location}' → {lat:F6}, {lon:F6} ({results.results[0].display_name})");
            return (lat, lon);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[OSMFetcher] Geocode failed for '{location}': {ex.Message}");
            return null;
        }
    }

    // ── Map data ─────────────────────────────────────────────────────────────

    /// <summary>OSM data of the box lat±radiusDeg, lon±radiusDeg from the cache or Overpass; (null, false) on failure.</summary>
    public async Task<(OSMMapData mapData, bool fromCache)> FetchMapData(double lat, double lon, double radiusDeg = 0.0025)
    {
        // The key is computed outside the try so the catch can still log it.
        string key = GetCacheKeyForRequest(lat, lon, radiusDeg);
        try
        {
            string cachedJson = GetCachedTileJson(key);
            if (cachedJson != null)
            {
                OSMMapData cached = ParseOverpassJson(cachedJson);
                if (cached != null)
                {
                    Debug.Log($"[OSMFetcher] CACHED {key}: {cached.Roads.Count} roads, {cached.Buildings.Count} buildings, {cached.OtherWays.Count} areas");
                    return (cached, true);
                }
                // Cached text that no longer parses is deleted from memory and disk, then the
                // normal download path runs.
                Debug.LogWarning($"[OSMFetcher] Cached tile {key} is unreadable — refetching");
                RemoveCachedTile(key);
            }

            // No await falls between this lookup and the insert below, so two callers on one
            // thread cannot both start a download for the key.
            if (!_inFlight.TryGetValue(key, out Task<string> download))
            {
                // Example: with the default radius 0.0025 at lat -33.85, the box runs south
                // -33.8525 to north -33.8475.
                download = DownloadOverpass(lat - radiusDeg, lon - radiusDeg, lat + radiusDeg, lon + radiusDeg);
                _inFlight[key] = download;
            }

            string json;
            try
            {
                // DownloadOverpass returns null rather than throwing when every endpoint fails.
                json = await download;
            }
            finally
            {
                // The entry is cleared on success and on failure, so a later call retries instead
                // of reusing a finished failure. Each awaiting caller removes it, which does
                // nothing after the first.
                _inFlight.Remove(key);
            }

            // Null JSON and unparsable JSON are both treated as failure and never cached.
            OSMMapData mapData = json != null ? ParseOverpassJson(json) : null;
            if (mapData == null)
            {
                Debug.LogWarning($"[OSMFetcher] No usable Overpass data for {key}");
                return (null, false);
            }

            // Only JSON that parsed is cached, so any text later served from the cache has been
            // readable at least once.
            ImportTileFromJson(key, json);
            Debug.Log($"[OSMFetcher] API {key}: {mapData.Roads.Count} roads, {mapData.Buildings.Count} buildings, {mapData.OtherWays.Count} areas");
            return (mapData, false);
        }
        catch (Exception ex)
        {
            // This also catches file I/O errors from the cache paths. The caller gets the same
            // (null, false) as for a failed download.
            Debug.LogWarning($"[OSMFetcher] FetchMapData failed for {key}: {ex.Message}");
            return (null, false);
        }
    }

    /// <summary>
    /// Queries the box on each ranked endpoint in turn and returns the first complete answer, or
    /// null when all of them fail.
    /// </summary>
    private static async Task<string> DownloadOverpass(double south, double west, double north, double east)
    {
        var ci = CultureInfo.InvariantCulture;
        // F7 invariant formatting keeps dots as decimal separators. Overpass expects the bbox as
        // south, west, north, east.
        string bbox = $"({south.ToString("F7", ci)},{west.ToString("F7", ci)},{north.ToString("F7", ci)},{east.ToString("F7", ci)})";
        // Selects road, building, building-part, landuse, natural and leisure ways, multipolygon
        // relations and tree nodes. ">;out skel qt" then adds everything those elements reference,
        // without tags.
        string query = "[out:json][timeout:25];(" +
                       $"way[\"highway\"]{bbox};way[\"building\"]{bbox};way[\"building:part\"]{bbox};" +
                       $"way[\"landuse\"]{bbox};way[\"natural\"]{bbox};way[\"leisure\"]{bbox};" +
                       $"relation[\"type\"=\"multipolygon\"]{bbox};node[\"natural\"=\"tree\"]{bbox};" +
                       ");out body;>;out skel qt;";
        // The query is posted as the form field "data".
        string form = "data=" + Uri.EscapeDataString(query);

        foreach (OverpassEndpoint endpoint in await GetRankedEndpoints())
        {
            var req = UnityWebRequest.Post(endpoint.InterpreterUrl, form, "application/x-www-form-urlencoded");
            string json = await SendAsync(req, OVERPASS_TIMEOUT_SECONDS, "Overpass " + endpoint.Name);
            if (json == null)
                continue;
            // An HTTP success can still be partial. A body without "elements", or with a
            // runtime-error remark, is skipped and the next endpoint is tried.
            if (json.IndexOf("\"elements\"", StringComparison.Ordinal) < 0 ||
                Regex.IsMatch(json, "\"remark\"\\s*:\\s*\"runtime error", RegexOptions.IgnoreCase))
            {
                Debug.LogWarning($"[OSMFetcher] Overpass {endpoint.Name} returned an incomplete answer");
                continue;
            }
            return json;
        }
        return null;
    }

    /// <summary>The configured Overpass endpoints, probed once per session through their status URL, best first.</summary>
    private static async Task<List<OverpassEndpoint>> GetRankedEndpoints()
    {
        // The cached ranking is reused only while its first entry matches the current setting, so
        // changing the interpreter URL causes a new probe.
        string interpreter = GameSettings.OverpassInterpreterUrl;
        if (_rankedEndpoints != null && _rankedEndpoints.Count > 0 && _rankedEndpoints[0].InterpreterUrl == interpreter)
            return _rankedEndpoints;

        // The URL's host serves as the display name, or the whole string when it is not an
        // absolute URI.
        var endpoints = new List<OverpassEndpoint>
        {
            new OverpassEndpoint(Uri.TryCreate(interpreter, UriKind.Absolute, out Uri uri) ? uri.Host : interpreter,
                                 interpreter, GameSettings.OverpassStatusUrl, false)
        };

        var results = new List<EndpointProbeResult>();
        foreach (OverpassEndpoint endpoint in endpoints)
        {
            // realtimeSinceStartup measures wall time regardless of Time.timeScale.
            float start = Time.realtimeSinceStartup;
            string status = await SendAsync(UnityWebRequest.Get(endpoint.StatusUrl), 10, "Overpass status " + endpoint.Name);
            // -1 marks an unreachable status URL. Such endpoints stay in the list; they are only
            // ordered by score.
            double score = -1;
            if (status != null)
            {
                // Score is the slots available now (1 when no such line appears) minus the probe
                // time in seconds. Example: "2 slots available now" answered in 0.3 s scores 1.7.
                Match slots = Regex.Match(status, @"(\d+) slots? available now");
                score = (slots.Success ? int.Parse(slots.Groups[1].Value, CultureInfo.InvariantCulture) : 1)
                        - (Time.realtimeSinceStartup - start);
            }
            Debug.Log($"[OSMFetcher] Overpass endpoint {endpoint.Name}: score {score:F2}");
            results.Add(new EndpointProbeResult(endpoint, score));
        }

        // Sorts descending so the highest score comes first.
        results.Sort((a, b) => b.Score.CompareTo(a.Score));
        _rankedEndpoints = results.ConvertAll(r => r.Endpoint);
        return _rankedEndpoints;
    }

    /// <summary>
    /// Bridges a coroutine to a task. The task only ever completes with a result, the body or null,
    /// so awaiting it does not throw for HTTP errors.
    /// </summary>
    private static Task<string> SendAsync(UnityWebRequest req, int timeoutSeconds, string label)
    {
        var tcs = new TaskCompletionSource<string>();
        CoroutineRunner.Run(SendCoroutine(req, timeoutSeconds, label, tcs));
        return tcs.Task;
    }

    private static IEnumerator SendCoroutine(UnityWebRequest req, int timeoutSeconds, string label, TaskCompletionSource<string> tcs)
    {
        // Disposes the request once its result has been read.
        using (req)
        {
            // Every request, Nominatim and Overpass alike, sends this User-Agent.
            req.SetRequestHeader("User-Agent", USER_AGENT);
            req.timeout = timeoutSeconds;
            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
            {
                tcs.SetResult(req.downloadHandler.text);
            }
            else
            {
                // Network errors, timeouts and HTTP error codes all end here and complete the task
                // with null.
                Debug.LogWarning($"[OSMFetcher] {label} request failed ({req.responseCode}): {req.error}");
                tcs.SetResult(null);
            }
        }
    }

    // ── Overpass JSON → OSMMapData ───────────────────────────────────────────

    /// <summary>Maps raw Overpass JSON into OSMMapData; null when it cannot be read.</summary>
    private static OSMMapData ParseOverpassJson(string json)
    {
        // Tag keys are renamed first so JsonUtility can bind them to OverpassTags fields. A
        // missing elements array means the text is not usable.
        OverpassResponse response = JsonUtility.FromJson<OverpassResponse>(RenameTagKeys(json));
        if (response?.elements == null)
            return null;

        var data = new OSMMapData();
        // Node lists of every way by id, including ways that are not kept themselves, so relations
        // can build rings from their member ways.
        var wayNodes = new Dictionary<long, long[]>();
        // The recursed output can list a way again. wayNodes is refreshed either way, but the
        // OSMWay is added only once.
        var addedWays = new HashSet<long>();
        var relations = new List<OverpassElement>();

        foreach (OverpassElement el in response.elements)
        {
            if (el == null)
                continue;
            switch (el.type)
            {
                case "node":
                    // Every node is stored for coordinate lookups. Only nodes tagged natural=tree,
                    // read through the renamed field, also become tree entries.
                    data.Nodes[el.id] = new OSMNode { Id = el.id, Latitude = el.lat, Longitude = el.lon };
                    if (el.tags != null && el.tags.natural_tag == "tree")
                        data.TreeNodes.Add(new TreeNodeData { Id = el.id, Latitude = el.lat, Longitude = el.lon });
                    break;
                case "way":
                    // Ways without nodes are dropped entirely and never reach wayNodes.
                    if (el.nodes == null || el.nodes.Length == 0)
                        break;
                    wayNodes[el.id] = el.nodes;
                    if (addedWays.Contains(el.id))
                        break;
                    OSMWay way = ToWay(el.id, el.tags, false);
                    List<OSMWay> target = TargetList(data, way);
                    // Ways with no road, building or area tag are not kept, but their nodes stay
                    // in wayNodes for relation rings.
                    if (target == null)
                        break;
                    way.NodeIds.AddRange(el.nodes);
                    target.Add(way);
                    addedWays.Add(el.id);
                    break;
                case "relation":
                    relations.Add(el);
                    break;
            }
        }

        // Relations are handled after every element has been read, so member ways listed later in
        // the response are already in wayNodes.
        foreach (OverpassElement rel in relations)
        {
            OSMWay way = ToWay(rel.id, rel.tags, true);
            List<OSMWay> target = TargetList(data, way);
            if (target == null)
                continue;
            // Inner members are ignored and only one outer ring is kept, so holes and extra outer
            // parts are not represented.
            List<long> ring = AssembleOuterRing(rel.members, wayNodes);
            // Fewer than three nodes cannot outline an area, for example when none of the member
            // ways were in the response.
            if (ring.Count < 3)
                continue;
            way.NodeIds = ring;
            target.Add(way);
        }

        return data;
    }

    /// <summary>
    /// Copies the tags into an OSMWay. Tag turns empty strings into null, so later checks only need
    /// to test for null.
    /// </summary>
    private static OSMWay ToWay(long id, OverpassTags t, bool isRelation)
    {
        var way = new OSMWay { Id = id, IsRelation = isRelation };
        if (t == null)
            return way;

        way.Highway = Tag(t.highway);
        way.Building = Tag(t.building);
        way.BuildingPart = Tag(t.building_part);
        way.Landuse = Tag(t.landuse);
        way.Natural = Tag(t.natural_tag);
        way.Leisure = Tag(t.leisure);
        way.Name = Tag(t.name);
        way.Amenity = Tag(t.amenity);
        way.Shop = Tag(t.shop);
        way.Height = Tag(t.height);
        way.MinHeight = Tag(t.min_height);
        way.BuildingLevels = Tag(t.building_levels);
        way.BuildingMaterial = Tag(t.building_material);
        way.BuildingColour = Tag(t.building_colour);
        way.RoofHeight = Tag(t.roof_height);
        way.RoofLevels = Tag(t.roof_levels);
        way.RoofMaterial = Tag(t.roof_material);
        way.RoofShape = Tag(t.roof_shape);
        way.RoofColour = Tag(t.roof_colour);
        way.RoofOrientation = Tag(t.roof_orientation);
        way.RoofDirection = Tag(t.roof_direction);
        way.Bridge = Tag(t.bridge);
        way.Tunnel = Tag(t.tunnel);
        way.Layer = Tag(t.layer_tag);
        way.Brand = Tag(t.brand);
        way.Lanes = Tag(t.lanes);
        way.Oneway = Tag(t.oneway);
        way.Maxspeed = Tag(t.maxspeed);
        return way;
    }

    private static string Tag(string value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// The order sets precedence: a way tagged both highway and building counts as a road, and
    /// building wins over landuse, natural or leisure.
    /// </summary>
    private static List<OSMWay> TargetList(OSMMapData data, OSMWay way)
    {
        if (way.Highway != null) return data.Roads;
        if (way.Building != null || way.BuildingPart != null) return data.Buildings;
        if (way.Landuse != null || way.Natural != null || way.Leisure != null) return data.OtherWays;
        return null;
    }

    /// <summary>Joins the outer member ways end to end; the longest ring wins.</summary>
    private static List<long> AssembleOuterRing(OverpassMember[] members, Dictionary<long, long[]> wayNodes)
    {
        // Pieces are member ways not marked inner (any other role, empty included) whose node list
        // is known and has at least two nodes.
        var pieces = new List<List<long>>();
        if (members != null)
        {
            foreach (OverpassMember m in members)
            {
                if (m != null && m.type == "way" && m.role != "inner" &&
                    wayNodes.TryGetValue(m.@ref, out long[] nodes) && nodes.Length > 1)
                    pieces.Add(new List<long>(nodes));
            }
        }

        var best = new List<long>();
        // Each pass takes the first remaining piece and grows it at its end until it closes or no
        // remaining piece connects.
        while (pieces.Count > 0)
        {
            List<long> ring = pieces[0];
            pieces.RemoveAt(0);
            bool extended = true;
            while (extended && ring[0] != ring[ring.Count - 1])
            {
                extended = false;
                long end = ring[ring.Count - 1];
                for (int i = 0; i < pieces.Count; i++)
                {
                    List<long> p = pieces[i];
                    // A piece that ends where the ring ends is reversed, and its first node, the
                    // shared one, is skipped. Example: ring 1,2,3 plus piece 5,4,3 gives
                    // 1,2,3,4,5.
                    if (p[p.Count - 1] == end)
                        p.Reverse();
                    else if (p[0] != end)
                        continue;
                    ring.AddRange(p.GetRange(1, p.Count - 1));
                    pieces.RemoveAt(i);
                    extended = true;
                    break;
                }
            }
            // The ring with the most nodes wins, and the earlier one wins a tie. An unclosed chain
            // can win too.
            if (ring.Count > best.Count)
                best = ring;
        }
        return best;
    }

    /// <summary>
    /// Renames the tag keys JsonUtility cannot map (natural, layer, building:x, roof:x) inside "tags" objects.
    /// </summary>
    private static string RenameTagKeys(string json)
    {
        // A single pass that tracks only string tokens, commas and braces, rather than a full JSON
        // parse.
        var sb = new StringBuilder(json.Length + 1024);
        bool afterTagsKey = false, inTags = false, expectKey = false;
        int i = 0;
        while (i < json.Length)
        {
            char c = json[i];
            if (c == '"')
            {
                int end = i + 1;
                // A backslash skips the next character, so escaped quotes do not end the token.
                // The token is copied back with its escapes unchanged.
                while (end < json.Length && json[end] != '"')
                    end += json[end] == '\\' ? 2 : 1;
                string token = json.Substring(i + 1, Math.Min(end, json.Length) - i - 1);
                i = end + 1;

                if (inTags && expectKey)
                {
                    token = RenameTagKey(token);
                    expectKey = false;
                }
                // Marks that the next '{' opens a tags object. Any other token, or any character
                // other than a colon or whitespace, clears the mark.
                afterTagsKey = !inTags && token == "tags";
                sb.Append('"').Append(token).Append('"');
                continue;
            }

            if (inTags)
            {
                // Inside tags, a comma means the next string is a key, and the first '}' ends the
                // object. This works only because tag values are strings, not nested objects.
                if (c == ',') expectKey = true;
                else if (c == '}') inTags = false;
            }
            else if (afterTagsKey && c == '{')
            {
                inTags = true;
                expectKey = true;
                afterTagsKey = false;
            }
            else if (c != ':' && !char.IsWhiteSpace(c))
            {
                afterTagsKey = false;
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// For example, "building:levels" becomes "building_levels" and "building:part" becomes
    /// "building_part", matching the OverpassTags field names.
    /// </summary>
    private static string RenameTagKey(string key)
    {
        if (key == "natural") return "natural_tag";
        if (key == "layer") return "layer_tag";
        if (key.StartsWith("building:", StringComparison.Ordinal) || key.StartsWith("roof:", StringComparison.Ordinal))
            return key.Replace(':', '_');
        return key;
    }

    // ── Cache ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Cache key of a request: osm_v1_r{radius·1e5}_{latQ}_{lonQ}_{lat·1e5}_{lon·1e5}, latQ/lonQ = floor(deg / 0.005).
    /// </summary>
    public static string GetCacheKeyForRequest(double lat, double lon, double radiusDeg)
    {
        // Floor, not truncation, so negative values round down a cell: -33.8512 / 0.005 = -6770.24
        // gives -6771.
        long latQ = (long)Math.Floor(lat / CACHE_GRID_SNAP_DEG);
        long lonQ = (long)Math.Floor(lon / CACHE_GRID_SNAP_DEG);
        // Example: lat -33.8512, lon 18.6433 and radius 0.0025 give
        // osm_v1_r250_-6771_3728_-3385120_1864330. The '-' is allowed by IsValidKey.
        return string.Format(CultureInfo.InvariantCulture, "osm_v1_r{0}_{1}_{2}_{3}_{4}",
            (long)Math.Round(radiusDeg * 1e5), latQ, lonQ, (long)Math.Round(lat * 1e5), (long)Math.Round(lon * 1e5));
    }

    /// <summary>Raw Overpass JSON cached under the key (memory, then disk), or null.</summary>
    public static string GetCachedTileJson(string key)
    {
        // Invalid keys never reach the file system.
        if (!IsValidKey(key))
            return null;
        if (_memoryCache.TryGetValue(key, out string json))
            return json;

        string path = TilePath(key);
        if (!File.Exists(path))
            return null;
        json = File.ReadAllText(path);
        // A disk hit is loaded into memory, which may evict the oldest entry.
        RememberInMemory(key, json);
        return json;
    }

    /// <summary>Stores raw Overpass JSON (e.g. relayed by the host) in the memory and disk cache.</summary>
    public static void ImportTileFromJson(string key, string json)
    {
        // Keys can arrive over the network, so they are checked before any write.
        if (!IsValidKey(key) || string.IsNullOrEmpty(json))
        {
            Debug.LogWarning($"[OSMFetcher] Ignoring tile with invalid key '{key}'");
            return;
        }
        RememberInMemory(key, json);
        // The memory copy stays even when the disk write fails.
        try
        {
            File.WriteAllText(TilePath(key), json);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[OSMFetcher] Cache write failed for {key}: {ex.Message}");
        }
    }

    /// <summary>Directory of the tile JSON and geocode cache (created when missing).</summary>
    public static string GetCacheDirectory()
    {
        string dir = Path.Combine(Application.persistentDataPath, CACHE_DIR_NAME);
        // CreateDirectory does nothing when the folder exists. Calling it every time lets the
        // cache recover if the folder is deleted during a session.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Keys of every cached tile.</summary>
    public static List<string> GetCachedTileKeys()
    {
        // The union of memory and disk, so tiles whose disk write failed are still listed.
        var keys = new HashSet<string>(_memoryCache.Keys);
        // The osm_*.json pattern picks tile files and skips the geocode_ files in the same folder.
        foreach (string file in Directory.GetFiles(GetCacheDirectory(), "osm_*.json"))
            keys.Add(Path.GetFileNameWithoutExtension(file));
        return new List<string>(keys);
    }

    private static string TilePath(string key) => Path.Combine(GetCacheDirectory(), key + ".json");

    /// <summary>Keys come from the network too: only osm_ names of letters, digits, '_' and '-' are files.</summary>
    private static bool IsValidKey(string key)
    {
        // Excluding c > 127 keeps out non-ASCII letters and digits that char.IsLetterOrDigit
        // accepts. Separators and dots never make it into a file name.
        if (string.IsNullOrEmpty(key) || !key.StartsWith("osm_", StringComparison.Ordinal))
            return false;
        foreach (char c in key)
        {
            if ((c > 127 || !char.IsLetterOrDigit(c)) && c != '_' && c != '-')
                return false;
        }
        return true;
    }

    private static void RememberInMemory(string key, string json)
    {
        // Re-storing a key keeps its original queue position, so eviction follows first insertion,
        // not last use.
        if (!_memoryCache.ContainsKey(key))
            _memoryOrder.Enqueue(key);
        _memoryCache[key] = json;
        while (_memoryCache.Count > MEMORY_CACHE_LIMIT && _memoryOrder.Count > 0)
            _memoryCache.Remove(_memoryOrder.Dequeue());
    }

    private static void RemoveCachedTile(string key)
    {
        _memoryCache.Remove(key);
        // File.Delete does nothing when the file is absent.
        File.Delete(TilePath(key));
    }

    private static string SanitiseFileName(string text)
    {
        var sb = new StringBuilder();
        foreach (char c in text.Trim().ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        // Truncated to 80 characters, so long names that share a prefix share a cache file.
        return sb.Length > 80 ? sb.ToString(0, 80) : sb.ToString();
    }

    private static bool TryParseLatLon(string text, out double lat, out double lon)
    {
        lat = lon = 0;
        // Accepts exactly two comma-separated numbers. Anything else returns false with both
        // values zero.
        string[] parts = text.Split(',');
        return parts.Length == 2 &&
               double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lat) &&
               double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lon);
    }
}
