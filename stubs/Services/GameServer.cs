// Stand-in for the game's dedicated server (not that server): the TLS lobby relay SimpleNetworkManager speaks to, and its HTTPS API (lobby list, facade and roof PNGs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace OSMTA.StandIns
{
    /// <summary>
    /// The dedicated server's stand-in, on 127.0.0.1 with a self-signed certificate made at start-up (kept in memory).
    /// Relay: TLS over TCP, one JSON envelope {"type","from","payload"} per line. The first message is "hello"
    /// {name, lobbyCode ("" creates), carStyle, voiceEnabled, pushToTalk, rejoin}; the answer is "lobby" {LobbyCode}
    /// or "error" {message}. Then "peer_joined"/"peer_left" (from = the player's id), "chat" returned to everyone as
    /// "Name: text", and every other message relayed to the lobby's other players. Late joiners get the lobby's last
    /// "loc", "map_state", the tiles seen and "tiles_complete".
    /// </summary>
    public sealed class GameServer
    {
        const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        sealed class Player
        {
            public int Id;
            public string Name = "Player";
            public int CarStyle;
            public bool VoiceEnabled, PushToTalk;
            public Lobby Lobby;
            public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
        }

        sealed class Lobby
        {
            public string Code;
            public readonly List<Player> Players = new List<Player>();
            public string Loc, MapState, TilesComplete;
            public readonly Dictionary<string, string> Tiles = new Dictionary<string, string>();
        }

        readonly int relayPort, maxPlayers;
        readonly object gate = new object();
        readonly Dictionary<string, Lobby> lobbies = new Dictionary<string, Lobby>();
        readonly ConcurrentDictionary<string, byte[]> pngs = new ConcurrentDictionary<string, byte[]>();
        TcpListener listener;
        int nextId;

        /// <summary>The self-signed certificate of the relay and the HTTPS API.</summary>
        public X509Certificate2 Certificate { get; }
        /// <summary>SHA-256 (hex) of the certificate's DER bytes: the game's DedicatedServerCertificatePin.</summary>
        public string Pin { get; }
        /// <summary>The relay's bound port (after start).</summary>
        public int RelayPort => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Makes the certificate; the relay listens from app start.</summary>
        public GameServer(int relayPort, int maxPlayers)
        {
            this.relayPort = relayPort;
            this.maxPlayers = maxPlayers;
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=OSMTA dedicated server stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            san.AddDnsName("localhost");
            req.CertificateExtensions.Add(san.Build());
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            Certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
            Pin = Convert.ToHexString(SHA256.HashData(Certificate.RawData));
        }

        /// <summary>The PlayerPrefs KEY=VALUE lines that point the game at this server (httpsUrl = the HTTPS listener).</summary>
        public string[] Prefs(string httpsUrl) => new[]
        {
            $"DedicatedServerEndpoint=127.0.0.1:{RelayPort}",
            $"DedicatedServerHttpBaseUrl={httpsUrl}",
            $"DedicatedServerCertificatePin={Pin}",
        };

        /// <summary>Maps the HTTPS API (answered on HTTPS only) and ties the relay to the app's lifetime.</summary>
        public void Map(WebApplication app)
        {
            app.Lifetime.ApplicationStarted.Register(Start);
            app.Lifetime.ApplicationStopping.Register(() => listener?.Stop());
            var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) => ctx.HttpContext.Request.IsHttps ? await next(ctx) : Results.NotFound());

            api.MapGet("/lobbies", (int? limit) =>
            {
                lock (gate)
                {
                    var list = lobbies.Values.Take(Math.Clamp(limit ?? 20, 1, 100)).Select(l => new
                    {
                        code = l.Code,
                        maxPlayers,
                        connectedPlayers = l.Players.Count,
                        hasStarted = l.Loc != null,
                        joinable = l.Players.Count < maxPlayers,
                    }).ToArray();
                    return Results.Json(new { lobbies = list }, Json.Opts);
                }
            });
            api.MapGet("/facade/{osmId:long}/{face:int}", (long osmId, int face) => GetPng($"facade/{osmId}/{face}"));
            api.MapPut("/facade/{osmId:long}/{face:int}", (long osmId, int face, HttpRequest req) => PutPng($"facade/{osmId}/{face}", req));
            api.MapGet("/roof/{osmId:long}", (long osmId) => GetPng($"roof/{osmId}"));
            api.MapPut("/roof/{osmId:long}", (long osmId, HttpRequest req) => PutPng($"roof/{osmId}", req));
        }

        IResult GetPng(string key) => pngs.TryGetValue(key, out byte[] png) ? Results.Bytes(png, "image/png") : Results.NotFound();

        async Task<IResult> PutPng(string key, HttpRequest req)
        {
            var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            byte[] png = ms.ToArray();
            if (png.Length < 8 || png[0] != 0x89 || png[1] != (byte)'P' || png[2] != (byte)'N' || png[3] != (byte)'G')
            {
                return Results.Text("Body is not a PNG image.\n", "text/plain", statusCode: 400);
            }
            pngs[key] = png;
            return Results.Ok();
        }

        void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, relayPort);
            listener.Start();
            Console.WriteLine($"Dedicated server stand-in: TLS relay on 127.0.0.1:{RelayPort}, up to {maxPlayers} players per lobby");
            _ = AcceptLoop();
        }

        async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                _ = Serve(client);
            }
        }

        async Task Serve(TcpClient client)
        {
            var player = new Player { Id = System.Threading.Interlocked.Increment(ref nextId) };
            using (client)
            using (var ssl = new SslStream(client.GetStream(), false))
            {
                try
                {
                    await ssl.AuthenticateAsServerAsync(Certificate);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"relay: TLS handshake with player {player.Id} failed: {e.GetBaseException().Message}");
                    return;
                }
                Task writer = WriteLoop(player, ssl);
                try
                {
                    var reader = new StreamReader(ssl, new UTF8Encoding(false));
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        if (line.Length > 0)
                            Receive(player, line);
                    }
                }
                catch (Exception e) when (e is IOException || e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
                {
                    Console.WriteLine($"relay: player {player.Id} dropped: {e.Message}");
                }
                Leave(player);
                player.Out.Writer.TryComplete();
                await writer;
            }
        }

        static async Task WriteLoop(Player player, SslStream ssl)
        {
            try
            {
                await foreach (string line in player.Out.Reader.ReadAllAsync())
                {
                    await ssl.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
                }
            }
            catch (IOException)
            {
            }
        }

        static string Envelope(string type, int from, string payload) => JsonSerializer.Serialize(new { type, from, payload }, Json.Opts);

        static void Send(Player p, string type, int from, string payload) => p.Out.Writer.TryWrite(Envelope(type, from, payload));

        static string PeerInfo(Player p) => JsonSerializer.Serialize(new { name = p.Name, carStyle = p.CarStyle, voiceEnabled = p.VoiceEnabled, pushToTalk = p.PushToTalk }, Json.Opts);

        void Receive(Player player, string line)
        {
            using var doc = JsonDocument.Parse(line);
            string type = doc.RootElement.GetProperty("type").GetString();
            string payload = doc.RootElement.TryGetProperty("payload", out JsonElement pe) ? pe.GetString() ?? "" : "";
            lock (gate)
            {
                Lobby lobby = player.Lobby;
                if (type == "hello")
                {
                    if (lobby == null)
                        Hello(player, payload);
                    return;
                }
                if (lobby == null)
                {
                    Send(player, "error", 0, JsonSerializer.Serialize(new { message = "Send hello first: you are not in a lobby." }));
                    return;
                }
                switch (type)
                {
                    case "chat":
                        string text = JsonSerializer.Deserialize<JsonElement>(payload).GetProperty("text").GetString();
                        string chat = JsonSerializer.Serialize(new { text = $"{player.Name}: {text}" }, Json.Opts);
                        foreach (Player p in lobby.Players)
                            Send(p, "chat", player.Id, chat);
                        return;
                    case "voice_state":
                        var vs = JsonSerializer.Deserialize<JsonElement>(payload);
                        player.VoiceEnabled = vs.GetProperty("enabled").GetBoolean();
                        player.PushToTalk = vs.GetProperty("pushToTalk").GetBoolean();
                        break;
                    case "loc":
                        if (lobby.Loc == null)
                            Console.WriteLine($"relay: lobby {lobby.Code} started by {player.Name}");
                        lobby.Loc = payload;
                        break;
                    case "map_state":
                        lobby.MapState = payload;
                        break;
                    case "tiles_complete":
                        lobby.TilesComplete = payload;
                        break;
                    case "tile":
                        lobby.Tiles[JsonSerializer.Deserialize<JsonElement>(payload).GetProperty("CacheKey").GetString() ?? ""] = payload;
                        break;
                }
                string relayed = Envelope(type, player.Id, payload);
                foreach (Player p in lobby.Players)
                {
                    if (p != player)
                        p.Out.Writer.TryWrite(relayed);
                }
            }
        }

        void Hello(Player player, string payload)
        {
            JsonElement h = JsonSerializer.Deserialize<JsonElement>(payload);
            string Str(string k) => h.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
            bool Flag(string k) => h.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.True;
            player.Name = string.IsNullOrWhiteSpace(Str("name")) ? "Player" : Str("name").Trim();
            player.CarStyle = h.TryGetProperty("carStyle", out JsonElement cs) && cs.ValueKind == JsonValueKind.Number ? cs.GetInt32() : 0;
            player.VoiceEnabled = Flag("voiceEnabled");
            player.PushToTalk = Flag("pushToTalk");
            string code = Str("lobbyCode").Trim().ToUpperInvariant();

            if (!lobbies.TryGetValue(code, out Lobby lobby))
            {
                if (code.Length > 0 && !Flag("rejoin"))
                {
                    Send(player, "error", 0, JsonSerializer.Serialize(new { message = $"No lobby with code {code}. Check the code and try again." }));
                    return;
                }
                if (code.Length == 0)
                {
                    do
                        code = new string(Enumerable.Range(0, 6).Select(_ => CodeChars[RandomNumberGenerator.GetInt32(CodeChars.Length)]).ToArray());
                    while (lobbies.ContainsKey(code));
                }
                lobby = new Lobby { Code = code };
                lobbies[code] = lobby;
                Console.WriteLine($"relay: {player.Name} created lobby {code}");
            }
            else if (lobby.Players.Count >= maxPlayers)
            {
                Send(player, "error", 0, JsonSerializer.Serialize(new { message = $"Lobby {code} is full ({lobby.Players.Count}/{maxPlayers} players)." }));
                return;
            }
            else
            {
                Console.WriteLine($"relay: {player.Name} joined lobby {code}");
            }

            player.Lobby = lobby;
            Send(player, "lobby", 0, JsonSerializer.Serialize(new { LobbyCode = code }));
            string me = PeerInfo(player);
            foreach (Player p in lobby.Players)
            {
                Send(player, "peer_joined", p.Id, PeerInfo(p));
                Send(p, "peer_joined", player.Id, me);
            }
            lobby.Players.Add(player);
            if (lobby.Loc != null)
                Send(player, "loc", 0, lobby.Loc);
            if (lobby.MapState != null)
                Send(player, "map_state", 0, lobby.MapState);
            foreach (string tile in lobby.Tiles.Values)
                Send(player, "tile", 0, tile);
            if (lobby.TilesComplete != null)
                Send(player, "tiles_complete", 0, lobby.TilesComplete);
        }

        void Leave(Player player)
        {
            lock (gate)
            {
                Lobby lobby = player.Lobby;
                if (lobby == null)
                    return;
                player.Lobby = null;
                lobby.Players.Remove(player);
                Console.WriteLine($"relay: {player.Name} left lobby {lobby.Code}");
                foreach (Player p in lobby.Players)
                    Send(p, "peer_left", player.Id, PeerInfo(player));
                if (lobby.Players.Count == 0)
                {
                    lobbies.Remove(lobby.Code);
                    Console.WriteLine($"relay: lobby {lobby.Code} closed");
                }
            }
        }
    }
}
