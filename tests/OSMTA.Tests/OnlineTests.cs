/*
 * Plays multiplayer against the relay and lobby services from StandIns.Prefs, with a Peer opening
 * its own TLS connection as the second player and exchanging newline-delimited JSON envelopes. The
 * helpers open the online panel, host a game and read its six-character lobby code from the UI, or
 * let a peer with an empty code create a lobby whose code arrives in its "lobby" message. Playing
 * chains hosting, the peer joining and starting a drive. A Peer's reader thread records every
 * message under a lock, and the test thread waits on those records through Game.Until while frames
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>Issue 6: lobby, join, tile relay and remote car, chat, voice, disconnects; the second player is a raw TLS peer.</summary>
public class OnlineTests
{
    /// <summary>The second player: speaks the relay's wire protocol (one {"type","from","payload"} line a message).</summary>
    sealed class Peer : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        readonly SslStream ssl;
        /// <summary>
        /// Written by the reader thread and read by the test thread, so every access holds its
        /// lock.
        /// </summary>
        readonly List<(string type, string payload)> got = new List<(string, string)>();

        public Peer(string name, string code)
        {
            // The endpoint pref has the form host:port.
            string[] ep = Pref("DedicatedServerEndpoint").Split(':');
            tcp.Connect(ep[0], int.Parse(ep[1]));
            ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true);
            ssl.AuthenticateAsClient("127.0.0.1");
            // A background thread does not keep the process alive; the read loop ends when the
            // server closes the stream or when Dispose throws the reader out with IOException or
            // ObjectDisposedException.
            new Thread(() =>
            {
                try
                {
                    var reader = new StreamReader(ssl);
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        // The payload is itself JSON carried as a string, so it is kept as text
                        // and parsed only when a test asks for it.
                        var e = JsonDocument.Parse(line).RootElement;
                        lock (got) got.Add((e.GetProperty("type").GetString(), e.GetProperty("payload").GetString()));
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            // With an empty code the peer ends up with its own lobby, which PeerLobby reads from
            // the "lobby" message.
            Send("hello", new { name, lobbyCode = code, carStyle = 1, voiceEnabled = true, pushToTalk = true });
        }

        public void Send(string type, object payload) => SendRaw(type, JsonSerializer.Serialize(payload));

        public void SendRaw(string type, string payload)
        {
            // Every envelope is one JSON line with from set to 0 and ends in a newline.
            ssl.Write(JsonSerializer.SerializeToUtf8Bytes(new { type, from = 0, payload }).Append((byte)'\n').ToArray());
        }

        public List<string> All(string type)
        {
            // Returns a copy taken under the lock, so the caller can enumerate it while the reader
            // thread keeps adding.
            lock (got) return got.Where(m => m.type == type).Select(m => m.payload).ToList();
        }

        /// <summary>
        /// Parses the newest payload of that type; Last throws if none has arrived.
        /// </summary>
        public JsonElement Last(string type) => JsonDocument.Parse(All(type).Last()).RootElement;

        /// <summary>
        /// The default empty string matches any message of that type.
        /// </summary>
        public bool Has(string type, string contains = "") => All(type).Any(p => p.Contains(contains));

        public void Dispose()
        {
            ssl.Dispose();
            tcp.Dispose();
        }
    }

    static (string key, string value)[] Prefs => StandIns.Prefs;

    static string Pref(string key) => Prefs.First(p => p.key == key).value;

    /// <summary>
    /// Keeps only the Dedicated* prefs, so the map services stay on Game's closed-port defaults.
    /// </summary>
    static (string, string)[] DedicatedOnly => Prefs.Where(p => p.key.StartsWith("Dedicated")).ToArray();

    static Game Online((string, string)[] prefs)
    {
        var game = new Game(null, prefs).AtMenu();
        game.Press("downArrow");
        game.Press("enter");
        Assert.True(game.Shows("ONLINE MULTIPLAYER"));
        return game;
    }

    static void Click(Game game, string label) => game.Click(label);

    static string LobbyCode(Game game)
    {
        // Null until some UI text shows a six-character code of capitals and digits.
        return game.Ui().Select(t => Regex.Match(t, @"Lobby code: ([A-Z0-9]{6})")).FirstOrDefault(m => m.Success)?.Groups[1].Value;
    }

    static string Host(Game game)
    {
        Click(game, "HOST GAME");
        Assert.True(game.Until(() => LobbyCode(game) != null, 15));
        return LobbyCode(game);
    }

    static string PeerLobby(Game game, Peer peer)
    {
        Assert.True(game.Until(() => peer.Has("lobby"), 10));
        return peer.Last("lobby").GetProperty("LobbyCode").GetString();
    }

    /// <summary>The game hosts, the peer joins, the game starts at Durbanville.</summary>
    static (Game, Peer) Playing(string peerName)
    {
        var game = Online(Prefs);
        var peer = new Peer(peerName, Host(game));
        // The host starts the drive only after the UI shows that the peer connected.
        Assert.True(game.Until(() => game.Shows(peerName + " connected"), 10));
        Click(game, "START GAME!");
        game.Type("Durbanville");
        game.Press("enter");
        Assert.True(game.Until(() => game.Shows("km/h"), 120));
        return (game, peer);
    }

    static int Active(string name) => Game.Active(name).Count;

    [Fact]
    public void HostShowsACodeListedAndJoinedByAPeerAndTheGameJoinsAPeersLobbyFromTheList()
    {
        using var game = Online(Prefs);
        string code = Host(game);
        Click(game, "REFRESH");
        // A lobby list line shows the code, 1 of 4 players and its WAITING state.
        Assert.True(game.Until(() => game.Shows(code + "  1/4  WAITING"), 10));
        using (var alice = new Peer("Alice", code))
        {
            Assert.True(game.Until(() => game.Shows($"Alice connected to lobby {code}"), 10));
            // The game's default player name is "Player".
            Assert.True(game.Until(() => alice.Has("peer_joined", "\"name\":\"Player\""), 5));
        }
        Click(game, "BACK");
        using var bob = new Peer("Bob", "");
        string bobs = PeerLobby(game, bob);
        game.Press("enter");
        Click(game, "JOIN GAME");
        Assert.True(game.Until(() => game.Shows(bobs + "  1/4"), 10));
        Click(game, bobs);
        Assert.True(game.Until(() => game.Shows($"Connected to Bob in lobby {bobs}"), 10));
        Assert.True(bob.Has("peer_joined", "\"name\":\"Player\""));
    }

    [Fact]
    public void EmptyCodeIsRefusedAWrongCodeShowsTheServersErrorAndTheTypedRightCodeThenJoins()
    {
        using var game = Online(Prefs);
        Click(game, "JOIN GAME");
        Click(game, "CONNECT");
        Assert.True(game.Shows("Please enter a lobby code."));
        // An empty code is refused before any network object is created.
        Assert.Null(Game.Find("NetworkManager"));
        game.Type("nope42");
        Click(game, "CONNECT");
        // The code was typed in lower case, and the server's error shows it in capitals.
        Assert.True(game.Until(() => game.Shows("No lobby with code NOPE42. Check the code and try again."), 10));
        using var carol = new Peer("Carol", "");
        string code = PeerLobby(game, carol);
        // Six backspaces clear the six characters typed before.
        for (int i = 0; i < 6; i++) game.Press("backspace");
        game.Type(code);
        Click(game, "CONNECT");
        Assert.True(game.Until(() => game.Shows($"Connected to Carol in lobby {code}"), 10));
    }

    [Fact]
    public void HostSendsItsMapAndAJoinerWithoutServicesLoadsItFromTheRelayAndShowsTheMovingRemoteCar()
    {
        List<string> tiles;
        string loc, mapState;
        var (host, dave) = Playing("Dave");
        using (host)
        using (dave)
        {
            // Waits until the peer has the host's location, map state, tiles and a position, so
            // that the second half can replay them.
            Assert.True(host.Until(() => dave.Has("tiles_complete") && dave.Has("pos"), 20));
            loc = dave.All("loc").Single();
            mapState = dave.All("map_state").Single();
            tiles = dave.All("tile");
            Assert.Contains("\"Location\":\"Durbanville\"", loc);
            Assert.True(dave.Last("tiles_complete").GetProperty("ready").GetBoolean());
            Assert.Contains(JsonDocument.Parse(tiles[0]).RootElement.GetProperty("CacheKey").GetString(), mapState);
            Assert.NotNull(Game.Find("RemoteCar"));
        }

        // Only the relay prefs are set, so the roads can only come from the replayed messages.
        using var game = Online(DedicatedOnly);
        using var erin = new Peer("Erin", "");
        string code = PeerLobby(game, erin);
        Click(game, "JOIN GAME");
        game.Type(code);
        Click(game, "CONNECT");
        Assert.True(game.Until(() => game.Shows("Connected to Erin"), 10));
        erin.SendRaw("loc", loc);
        erin.SendRaw("map_state", mapState);
        tiles.ForEach(t => erin.SendRaw("tile", t));
        // The final tiles_complete reports the tile count and readiness, as the host sent it.
        erin.Send("tiles_complete", new { count = tiles.Count, ready = true });
        Assert.True(game.Until(() => game.Shows("km/h"), 120));
        Assert.True(game.Shows("Durbanville [ONLINE]"));
        // The relay delivers in real time while frames run as fast as they can: wait for the relayed tiles to be stored.
        Assert.True(game.Until(() => tiles.All(t => Directory.GetFiles(game.DataDir, JsonDocument.Parse(t).RootElement.GetProperty("CacheKey").GetString() + ".json", SearchOption.AllDirectories).Length == 1), 10));
        Assert.True(Active("Road") > 0);
        Transform remote = Game.Find("RemoteCar").transform;
        Vector3 p = Game.Find("PlayerCar").transform.position + new Vector3(20f, 0f, 0f);
        erin.Send("pos", new { p.x, p.y, p.z, rotY = 90f, speed = 0f, steer = 0f });
        Assert.True(game.Until(() => Vector3.Distance(remote.position, p) < 0.1f, 5));
        // Ten metres north at speed 36; the next checks expect the car to be partway there after
        // the first move, and within 0.5 m of the target after one more second.
        erin.Send("pos", new { p.x, p.y, z = p.z + 10f, rotY = 0f, speed = 36f, steer = 0f });
        Assert.True(game.Until(() => remote.position.z > p.z + 0.01f, 5));
        Assert.True(remote.position.z < p.z + 9.9f); // eases towards the new pose, no jump
        game.Seconds(1f);
        Assert.True(Vector3.Distance(remote.position, p + new Vector3(0f, 0f, 10f)) < 0.5f);
        Assert.Equal(1, Active("RemoteBlip"));
        // M opens the map, which must show two dots: the player and the remote car.
        game.Press("m");
        Assert.Equal(2, Active("Dot"));
    }

    [Fact]
    public void ChatLineTypedInGameAppearsForBothPlayers()
    {
        var (game, fred) = Playing("Fred");
        using (game)
        using (fred)
        {
            game.Press("enter");
            game.Type("hello fred");
            game.Press("enter");
            // The relayed chat text carries the sender's name in front.
            Assert.True(game.Until(() => fred.Has("chat", "Player: hello fred"), 5));
            Assert.True(game.Until(() => game.Shows("hello fred"), 5));
            fred.Send("chat", new { text = "hi player" });
            Assert.True(game.Until(() => game.Shows("hi player") && game.Shows("Fred"), 5));
        }
    }

    [Fact]
    public void PushToTalkSendsVoiceAndTheStatusLineFollowsThePeersVoiceAndToggles()
    {
        using var game = Online(Prefs);
        using var gina = new Peer("Gina", Host(game));
        Assert.True(game.Until(() => game.Shows("peer ready"), 10));
        // Set without Press, so the key stays held while Until steps frames.
        InputHost.SetKey("v", true);
        Assert.True(game.Until(() => gina.All("voice").Count >= 5, 5));
        Assert.True(game.Shows("VOICE: talking"));
        InputHost.SetKey("v", false);
        game.Frames(2);
        // A silent packet from the peer, which must still switch the status line to talking.
        gina.Send("voice", new { pcm = Convert.ToBase64String(new byte[640]), sampleRate = 16000, packetIndex = 0 });
        Assert.True(game.Until(() => game.Shows("peer talking"), 5));
        gina.Send("voice_state", new { enabled = false, pushToTalk = true });
        Assert.True(game.Until(() => game.Shows("peer off"), 5));
        Click(game, "PTT MODE");
        Assert.True(game.Until(() => gina.Has("voice_state", "\"pushToTalk\":false"), 5));
        Click(game, "VOICE: ON");
        Assert.True(game.Until(() => gina.Has("voice_state", "\"enabled\":false"), 5));
    }

    [Fact]
    public void PeerQuittingRemovesTheRemoteCarAndAClosedRelayPortShowsWhyItFailed()
    {
        var (game, hank) = Playing("Hank");
        using (game)
        {
            Assert.NotNull(Game.Find("RemoteCar"));
            // Closing the peer's connection is what must remove the remote car.
            hank.Dispose();
            Assert.True(game.Until(() => Game.Find("RemoteCar") == null, 10));
            Assert.True(game.Shows("peer off"));
            Assert.Equal(0, Active("RemoteBlip"));
        }

        // Only the relay endpoint points at the closed port 9.
        using var closed = Online(new[] { ("DedicatedServerEndpoint", "127.0.0.1:9") });
        Click(closed, "HOST GAME");
        Assert.True(closed.Until(() => closed.Shows("Could not connect to 127.0.0.1:9"), 15));
        Assert.True(closed.Shows("HOST GAME"));
    }

    [Fact]
    public void AWrongCertificatePinRefusesTheRelayAndTheLobbyList()
    {
        // Only the pin pref changes; it no longer matches the relay's certificate.
        var prefs = Prefs.Select(p => p.key == "DedicatedServerCertificatePin" ? (p.key, new string('0', 64)) : p).ToArray();
        using var game = Online(prefs);
        Assert.True(game.Until(() => game.Shows("Could not fetch lobbies."), 10));
        Click(game, "HOST GAME");
        Assert.True(game.Until(() => game.Shows("does not match DedicatedServerCertificatePin"), 15));
    }
}
