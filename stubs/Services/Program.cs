// Stand-in for the outside services the game talks to (Nominatim, Overpass API, OpenTopoData SRTM, a satellite tile server, the Mapillary Graph API, the game's dedicated server); not those services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace OSMTA.StandIns
{
    /// <summary>Starts the stand-in services on 127.0.0.1 (--port N, default 8765; --data DIR; dedicated server: --relay-port 7777, --https-port 8766, --max-players 4).</summary>
    public static class Program
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Main(string[] args)
        {
            var app = Build(args);
            app.Start();
            string url = app.Urls.First(u => u.StartsWith("http:"));
            Console.WriteLine("OSMTA stand-in services listening on " + url);
            Console.WriteLine("Point the game at them with:");
            var game = app.Services.GetRequiredService<GameServer>();
            foreach (string pref in Prefs(url).Concat(game.Prefs(app.Urls.First(u => u.StartsWith("https:"))))) Console.WriteLine("  --pref " + pref);
            app.WaitForShutdown();
        }

        /// <summary>The PlayerPrefs KEY=VALUE lines that point the game at a server on baseUrl.</summary>
        public static string[] Prefs(string baseUrl) => new[]
        {
            $"OverpassInterpreterUrl={baseUrl}/api/interpreter",
            $"OverpassStatusUrl={baseUrl}/api/status",
            $"NominatimSearchUrl={baseUrl}/search",
            $"ElevationApiUrl={baseUrl}/v1/srtm30m",
            $"SatelliteTileServer={baseUrl}/tiles/{{z}}/{{x}}/{{y}}.png",
            $"EsriImageryUrl={baseUrl}/tiles/{{z}}/{{x}}/{{y}}.png",
            $"MapillaryApiBaseUrl={baseUrl}",
            "MapillaryAccessToken=standin-token",
        };

        /// <summary>Builds the app (not started); with --port 0 read the bound address from Urls after StartAsync.</summary>
        public static WebApplication Build(string[] args)
        {
            int port = 8765, relayPort = 7777, httpsPort = 8766, maxPlayers = 4;
            string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i], Inv);
                else if (args[i] == "--data") dataDir = args[++i];
                else if (args[i] == "--relay-port") relayPort = int.Parse(args[++i], Inv);
                else if (args[i] == "--https-port") httpsPort = int.Parse(args[++i], Inv);
                else if (args[i] == "--max-players") maxPlayers = int.Parse(args[++i], Inv);
            }
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var game = new GameServer(relayPort, maxPlayers);
            builder.Services.AddSingleton(game);
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, port);
                k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(game.Certificate));
            });
            var app = builder.Build();
            game.Map(app);

            var osm = OsmExtract.Load(Path.Combine(dataDir, "town.osm.json"));
            var dem = Dem.Load(Path.Combine(dataDir, "dem.json"));
            var places = Json.Load<Place[]>(Path.Combine(dataDir, "gazetteer.json"));
            var images = Json.Load<JsonElement[]>(Path.Combine(dataDir, "mapillary.json"));

            app.Use(async (ctx, next) =>
            {
                await next();
                Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
            });

            // Nominatim: every query word must occur in the place's name or display name.
            app.MapGet("/search", (HttpRequest req) =>
            {
                int limit = int.TryParse(req.Query["limit"], out int l) ? Math.Clamp(l, 1, 40) : 10;
                var hits = places.Where(p => p.Matches(req.Query["q"])).OrderByDescending(p => p.Importance).Take(limit).Select(p => new
                {
                    place_id = p.Place_id,
                    licence = "Data © OpenStreetMap contributors, ODbL 1.0. http://osm.org/copyright",
                    osm_type = p.Osm_type,
                    osm_id = p.Osm_id,
                    lat = p.Lat.ToString("F7", Inv),
                    lon = p.Lon.ToString("F7", Inv),
                    @class = p.Class,
                    type = p.Type,
                    place_rank = p.Place_rank,
                    importance = p.Importance,
                    addresstype = p.Addresstype,
                    name = p.Name,
                    display_name = p.Display_name,
                    boundingbox = p.Boundingbox.Select(v => v.ToString("F7", Inv)).ToArray(),
                });
                return Results.Json(hits, Json.Opts);
            });

            // Overpass API: the query's first bounding box selects the elements.
            app.MapMethods("/api/interpreter", new[] { "GET", "POST" }, async (HttpRequest req) =>
            {
                string ql = req.Query["data"];
                if (string.IsNullOrEmpty(ql) && req.Method == "POST")
                {
                    ql = req.HasFormContentType ? (await req.ReadFormAsync())["data"] : await new StreamReader(req.Body).ReadToEndAsync();
                    if (ql.StartsWith("data=")) ql = WebUtility.UrlDecode(ql[5..]);
                }
                double[] bb = OsmExtract.ParseBbox(ql);
                if (bb == null)
                {
                    return Results.Text("Error: the stand-in Overpass API needs a bounding box ([bbox:s,w,n,e] or (s,w,n,e)) in the query.\n", "text/plain", statusCode: 400);
                }
                // Only the bounding box is used. The rest of the query, such as tag filters,
                // recursion and output statements, is ignored, and the same extract elements come
                // back; the Overpass API evaluates the whole query.
                var elements = osm.Query(bb[0], bb[1], bb[2], bb[3]);
                return Results.Json(new { version = 0.6, generator = "Overpass API stand-in (OSMTA)", osm3s = osm.Osm3s, elements }, Json.Opts);
            });
            app.MapGet("/api/status", (HttpContext ctx) =>
            {
                byte[] ip = ctx.Connection.RemoteIpAddress.MapToIPv4().GetAddressBytes();
                uint who = (uint)ip[0] << 24 | (uint)ip[1] << 16 | (uint)ip[2] << 8 | ip[3];
                // Fixed text: it always reports a rate limit of 0 and two free slots, whereas the
                // Overpass API's status reflects the caller's quota and running queries.
                return Results.Text($"Connected as: {who}\nCurrent time: {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\nAnnounced endpoint: none\n" +
                    "Rate limit: 0\n2 slots available now.\nCurrently running queries (pid, space limit, time limit, start time):\n", "text/plain");
            });

            // OpenTopoData: bilinear heights from the DEM grid.
            app.MapMethods("/v1/srtm30m", new[] { "GET", "POST" }, async (HttpRequest req) =>
            {
                IResult Bad(string msg) => Results.Json(new { error = msg, status = "INVALID_REQUEST" }, Json.Opts, statusCode: 400);
                // This endpoint never answers 429, unlike the public OpenTopoData API, which
                // allows one call per second.
                string locs = req.Query["locations"];
                if (string.IsNullOrEmpty(locs) && req.Method == "POST")
                {
                    try
                    {
                        locs = req.HasFormContentType ? (await req.ReadFormAsync())["locations"]
                            : (await JsonDocument.ParseAsync(req.Body)).RootElement.GetProperty("locations").GetString();
                    }
                    catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
                    {
                        return Bad("Invalid JSON body: " + e.Message);
                    }
                }
                string[] parts = (locs ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return Bad("No locations provided.");
                if (parts.Length > 100) return Bad($"Too many locations provided ({parts.Length}), the limit is 100.");
                var results = new List<object>();
                for (int i = 0; i < parts.Length; i++)
                {
                    string[] ll = parts[i].Split(',');
                    if (ll.Length != 2 || !double.TryParse(ll[0], NumberStyles.Float, Inv, out double lat) || !double.TryParse(ll[1], NumberStyles.Float, Inv, out double lon)
                        || Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
                    {
                        return Bad($"Unable to parse location '{parts[i]}' in position {i + 1}.");
                    }
                    // Every valid point gets a numeric elevation; OpenTopoData's srtm30m gives
                    // null for points outside its coverage.
                    results.Add(new { dataset = "srtm30m", elevation = Math.Round(dem.HeightAt(lat, lon), 2), location = new { lat, lng = lon } });
                }
                return Results.Json(new { results, status = "OK" }, Json.Opts);
            });

            // Satellite tiles drawn from the extract.
            app.MapGet("/tiles/{z:int}/{x:int}/{y:int}.png", (int z, int x, int y) =>
                z < 0 || z > 22 || x < 0 || y < 0 || x >= 1 << z || y >= 1 << z ? Results.NotFound() : Results.Bytes(Raster.Tile(osm, z, x, y), "image/png"));

            // Mapillary Graph API: image records in the bbox with the requested fields; thumbnails point back here.
            app.MapGet("/images", (HttpRequest req) =>
            {
                string token = req.Query["access_token"];
                if (string.IsNullOrEmpty(token)) token = req.Headers.Authorization.ToString().Replace("OAuth ", "").Trim();
                // Any non-empty token is accepted; the Mapillary Graph API rejects tokens that are
                // not valid.
                if (string.IsNullOrEmpty(token))
                {
                    var error = new { message = "Invalid OAuth access token - Cannot parse access token", type = "OAuthException", code = 190 };
                    return Results.Json(new { error }, Json.Opts, statusCode: 401);
                }
                double[] bb = null;
                if (!string.IsNullOrEmpty(req.Query["bbox"]))
                {
                    string[] b = req.Query["bbox"].ToString().Split(',');
                    bb = new double[4];
                    if (b.Length != 4 || Enumerable.Range(0, 4).Any(i => !double.TryParse(b[i], NumberStyles.Float, Inv, out bb[i])))
                    {
                        return Results.Json(new { error = new { message = "Invalid parameter bbox", type = "OAuthException", code = 100 } }, Json.Opts, statusCode: 400);
                    }
                }
                string host = $"{req.Scheme}://{req.Host}";
                var fields = ("id," + req.Query["fields"]).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToArray();
                int limit = int.TryParse(req.Query["limit"], out int l) ? Math.Clamp(l, 1, 2000) : 2000;
                var data = images.Where(r => bb == null || Between(r, "lon", bb[0], bb[2]) && Between(r, "lat", bb[1], bb[3])).Take(limit)
                    .Select(r => fields.Select(f => (f, v: ImageField(r, f, host))).Where(p => p.v != null).ToDictionary(p => p.f, p => p.v));
                return Results.Json(new { data }, Json.Opts);
            });
            app.MapGet("/thumbs/{id}.jpg", (string id, int? size) =>
            {
                var rec = images.FirstOrDefault(r => r.GetProperty("id").GetString() == id);
                if (rec.ValueKind == JsonValueKind.Undefined) return Results.NotFound();
                int w = Math.Clamp(size ?? 256, 16, 2048);
                return Results.Bytes(Raster.Facade(id, rec.GetProperty("compass_angle").GetDouble(), w, w * 3 / 4), "image/jpeg");
            });
            return app;
        }

        static bool Between(JsonElement r, string key, double lo, double hi) => r.GetProperty(key).GetDouble() is double v && v >= lo && v <= hi;

        /// <summary>One Graph API field of an image record; computed_* read the record's plain value, thumb_*_url link to /thumbs.</summary>
        static object ImageField(JsonElement r, string f, string host)
        {
            if (f == "geometry" || f == "computed_geometry")
            {
                return new { type = "Point", coordinates = new[] { r.GetProperty("lon").GetDouble(), r.GetProperty("lat").GetDouble() } };
            }
            if (f.StartsWith("thumb_") && f.EndsWith("_url"))
            {
                string size = f[6..^4] == "original" ? r.GetProperty("width").ToString() : f[6..^4];
                return $"{host}/thumbs/{r.GetProperty("id").GetString()}.jpg?size={size}";
            }
            return r.TryGetProperty(f.StartsWith("computed_") ? f[9..] : f, out JsonElement v) ? (object)v : null;
        }
    }
}
