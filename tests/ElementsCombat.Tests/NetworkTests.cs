/*
 * Tests multiplayer over loopback. A NetSession hosts or joins, and the far side is one of three
 * things: a second session on the same app, a bare NetTransport exchanging JSON NetMessages by
 * hand, or a dotnet child process built from a stubs project. Wait advances the engine frame by
 * frame until a condition holds. Pump drains a transport's event queue into the shared got list,
 * so a test must pump inside its wait condition before it reads got. Ports come from FreePort,
 * except the game's fixed ports, which WaitFree polls. Started processes are recorded so Dispose
 * can kill them before the base teardown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using ElementsCombat;
using UnityEngine;
using Xunit;

namespace ElementsCombat.Tests
{
    /// <summary>
    /// Multiplayer on 127.0.0.1. The engine holds one GameApp per process, so the other side is a second
    /// NetSession on the same app (lobby only), the game's NetTransport speaking the protocol, or a
    /// second process.
    /// </summary>
    public class NetworkTests : GameTest
    {
        /// <summary>
        /// The booted app's own session, valid only after Start has called Boot.
        /// </summary>
        NetSession Net => app.network;
        /// <summary>
        /// Collects the messages from every Pump call in a test and is never cleared, so assertions
        /// search it with Any, Single or LastOrDefault rather than by position.
        /// </summary>
        readonly List<NetMessage> got = new List<NetMessage>();
        /// <summary>
        /// Every child process started by Run, killed in Dispose if it is still running.
        /// </summary>
        readonly List<Process> processes = new List<Process>();

        // The socket loops run on the thread pool; this thread blocks between frames, so on a busy
        // machine with few cores the pool must not wait to grow.
        public NetworkTests() => ThreadPool.SetMinThreads(16, 16);

        /// <summary>
        /// Points the lanBroadcast preference at loopback, the address that the LAN test later
        /// expects in the discovered room.
        /// </summary>
        void Start()
        {
            Boot();
            PlayerPrefs.SetString("lanBroadcast", "127.0.0.1");
        }
        /// <summary>
        /// Adds another session component that shares app with Net, so several players can join one
        /// host from this process.
        /// </summary>
        NetSession Client()
        {
            var session = new GameObject("Second session").AddComponent<NetSession>();
            session.app = app;
            return session;
        }
        static int FreePort()
        {
            // Port 0 lets the OS choose an unused port. The listener is stopped at once, so the
            // port is free but not reserved until the test binds it.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }
        /// <summary>Waits at most 20 s for a fixed port of the game to be free (another run may hold it).</summary>
        static void WaitFree(int port, bool udp)
        {
            // Each try binds the port and releases it. A SocketException is swallowed and retried
            // every 200 ms, and the filter lets it escape once 20 s have passed, failing the test
            // with the socket error.
            for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(200))
                try
                {
                    if (udp) new UdpClient(port).Dispose();
                    else { var l = new TcpListener(IPAddress.Any, port); l.Start(); l.Stop(); }
                    return;
                }
                catch (SocketException) when (clock.Elapsed.TotalSeconds < 20) { }
        }
        /// <summary>Steps fixed frames with a little real time between them for the sockets, at most 10 s.</summary>
        static bool Wait(Func<bool> condition)
        {
            // The condition is checked before each step, so a condition that is already true
            // returns without advancing the engine. Otherwise one 1/60 s frame runs and 3 ms of
            // real time passes. After 10 s the method returns false for the caller's Assert.True.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 10; Thread.Sleep(3))
            {
                if (condition()) return true;
                Engine.Step(1 / 60f);
            }
            return false;
        }
        /// <summary>Moves the transport's events into got; true once the peer has closed.</summary>
        bool Pump(NetTransport t)
        {
            // Accept runs on every pump, and the tests watch Peers.Count after pumping to see
            // connections appear.
            t.Accept();
            bool closed = false;
            // Data events are parsed as NetMessage JSON, close events set the result, and any
            // other kind is dropped.
            while (t.Events.TryDequeue(out var e))
                if (e.kind == "data") got.Add(JsonUtility.FromJson<NetMessage>(e.text));
                else closed |= e.kind == "close";
            return closed;
        }
        /// <summary>
        /// Always writes to the first peer, since each test's transport has exactly one.
        /// </summary>
        static void Send(NetTransport t, NetMessage m) => t.Peers[0].Send(JsonUtility.ToJson(m));
        /// <summary>
        /// Four players with ids 0 to 3, the last two bots. The fake host sends the first two as
        /// the lobby and all four in start.
        /// </summary>
        static NetPlayer[] Roster() => new[]
        {
            new NetPlayer { id = 0, name = "Ana", element = 1 }, new NetPlayer { id = 1, name = "Beto", element = 2 },
            new NetPlayer { id = 2, name = "Bot 2", element = 2, bot = true }, new NetPlayer { id = 3, name = "Bot 3", element = 3, bot = true }
        };
        /// <summary>
        /// Fighter i stands at (3i, 0, 0), except fighter 1, which is placed at second. For
        /// example, State(1, (2,0,5)) puts the client's own fighter at (2,0,5), with full health
        /// and energy, four zero cooldowns and no shots.
        /// </summary>
        static NetMessage State(int sequence, Vector3 second) => new NetMessage
        {
            type = "state", sequence = sequence, round = 1, remaining = 100, shots = new NetShot[0],
            fighters = Enumerable.Range(0, 4).Select(i => new NetFighterState
            {
                id = i, position = i == 1 ? second : new Vector3(i * 3, 0, 0), rotation = Quaternion.identity,
                health = 100, energy = 100, cooldown = new float[4]
            }).ToArray()
        };
        static string Root
        {
            get
            {
                // Climbs from the test binary's folder to the first ancestor that holds
                // ElementsCombat.slnx.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "ElementsCombat.slnx"))) dir = dir.Parent;
                return dir.FullName;
            }
        }
        /// <summary>The built program of a stubs/ project, in the configuration these tests were built in.</summary>
        static string Built(string project) => Path.Combine(Root, "stubs", project, "bin",
            new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name, "net10.0", project + ".dll");
        /// <summary>
        /// Launches dotnet on the given dll with stdout and stdin redirected. A non-null data sets
        /// ELEMENTSCOMBAT_DATA for the child alone, giving it its own data folder.
        /// </summary>
        Process Run(string dll, string arguments, string data = null)
        {
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments)
            { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            if (data != null) info.Environment["ELEMENTSCOMBAT_DATA"] = data;
            var process = Process.Start(info);
            processes.Add(process);
            return process;
        }
        public override void Dispose()
        {
            // Children still running are killed before the base class tears down the app.
            foreach (var p in processes) { if (!p.HasExited) p.Kill(); p.Dispose(); }
            base.Dispose();
        }

        /// <summary>
        /// Ana hosts on a free port and Beto joins; both lobbies list two players and Beto gets id
        /// 1. Caro and Dani then fill the room to four, so Eli's join is refused: that session goes
        /// inactive with the full-room status, and the host's lobby stays at four.
        /// </summary>
        [Fact]
        public void HostAndJoinByAddressListBothPlayersAndAFourthRemotePlayerIsRefused()
        {
            Start();
            int port = FreePort();
            Net.Port = port;
            Net.Host(new Profile("Ana", Element.Fuego));
            Assert.True(Net.IsHost);
            var beto = Client();
            beto.Join("127.0.0.1", port, new Profile("Beto", Element.Aire));
            Assert.True(Wait(() => Net.Lobby.Length == 2 && beto.Lobby.Length == 2));
            Assert.Equal(new[] { "Ana", "Beto" }, beto.Lobby.Select(p => p.name));
            Assert.Equal((1, "Conectado. Esperando al anfitrión."), (beto.LocalId, beto.Status));

            // These sessions are not kept, because only the lobby count that they raise is
            // checked.
            Client().Join("127.0.0.1", port, new Profile("Caro", Element.Agua));
            Client().Join("127.0.0.1", port, new Profile("Dani", Element.Tierra));
            Assert.True(Wait(() => beto.Lobby.Length == 4));
            var fourth = Client();
            fourth.Join("127.0.0.1", port, new Profile("Eli", Element.Agua));
            Assert.True(Wait(() => !fourth.Active));
            Assert.Equal("La sala está completa o la partida ya comenzó.", fourth.Status);
            Assert.Equal(4, Net.Lobby.Length);
        }

        /// <summary>
        /// The client is a bare transport speaking the protocol. It connects, says hello as element
        /// 2, and is in the lobby when the match starts. The two empty slots become bots, its
        /// inputs move fighter 1 on the host, and disconnecting turns that fighter into a bot while
        /// the match runs on to Results.
        /// </summary>
        [Fact]
        public void HostedMatchTakesTheClientsInputAndItsFighterTurnsBotWhenItLeaves()
        {
            Start();
            Net.Port = FreePort();
            Net.Host(new Profile("Ana", Element.Fuego));
            var client = new NetTransport();
            // The connect task is discarded; the connection is observed through Peers.Count while
            // pumping.
            _ = client.Connect("127.0.0.1", Net.Port);
            Assert.True(Wait(() => { Pump(client); return client.Peers.Count == 1; }));
            Send(client, new NetMessage { type = "hello", name = "Beto", element = 2 });
            Assert.True(Wait(() => Net.Lobby.Length == 2));

            // One round of one minute, so the match can reach Results within the final wait.
            app.config.minutes = app.config.rounds = 1;
            Net.StartMatch();
            Assert.True(Wait(() => { Pump(client); return app.screen == ScreenId.Match && got.Any(m => m.type == "start"); }));
            Assert.Equal(4, app.fighters.Count);
            var start = got.Single(m => m.type == "start");
            Assert.Equal(new[] { false, false, true, true }, start.players.OrderBy(p => p.id).Select(p => p.bot));
            var beto = app.fighters[1];
            Assert.True(beto.remoteControlled);

            float x = beto.transform.position.x;
            int sequence = 0;
            Assert.True(Wait(() =>
            {
                Pump(client);
                // Every frame sends a new input with a higher sequence, steering along +x until a
                // received state shows fighter 1 more than one unit past its start.
                Send(client, new NetMessage { type = "input", input = new NetInput { sequence = ++sequence, move = Vector3.right, forward = Vector3.right, aim = Vector3.right } });
                return got.LastOrDefault(m => m.type == "state")?.fighters[1].position.x > x + 1;
            }));
            Assert.True(beto.transform.position.x > x + 1);
            // The host player's hit on the remote player shows the host's hit marker, not the host's hurt flash.
            app.hitFlash = app.hitMarker = 0; beto.shieldTime = beto.dodgeTime = 0;
            beto.Hit(10, app.player, Vector3.forward);
            Assert.Equal((0f, .16f), (app.hitFlash, app.hitMarker));

            client.Dispose();
            Assert.True(Wait(() => beto.bot));
            Assert.False(beto.remoteControlled);
            Assert.Equal("Beto (bot)", beto.displayName);
            Assert.Single(Net.Lobby);
            // Until, from the base class, waits for the one-round match to finish now that the
            // fighter is a bot.
            Assert.True(Until(() => app.screen == ScreenId.Results, 200, .5f));
        }

        /// <summary>
        /// Net joins a fake host that sees the hello, then sends welcome with id 1, a two-player
        /// lobby and a four-player start. The client builds four fighters with fighters[1] as its
        /// player. It follows state snapshots, sends inputs and shows Results. When the host's
        /// socket closes, it clears the match and goes back to the Multiplayer screen.
        /// </summary>
        [Fact]
        public void ClientBuildsTheMatchFollowsSnapshotsAndReturnsToTheMultiplayerScreenWhenTheHostIsLost()
        {
            Start();
            var host = new NetTransport();
            host.Listen(0);
            Net.Join("127.0.0.1", host.Port, new Profile("Beto", Element.Tierra));
            Assert.True(Wait(() => { Pump(host); return got.Any(m => m.type == "hello"); }));
            // Element.Tierra arrives on the wire as element 1.
            Assert.Equal(("Beto", 1), (got[0].name, got[0].element));
            Send(host, new NetMessage { type = "welcome", id = 1 });
            Send(host, new NetMessage { type = "lobby", players = Roster().Take(2).ToArray() });
            Send(host, new NetMessage { type = "start", players = Roster(), config = new MatchConfig() });
            Assert.True(Wait(() => app.screen == ScreenId.Match));
            Assert.Equal(2, Net.Lobby.Length);
            Assert.Equal(4, app.fighters.Count);
            Assert.Same(app.fighters[1], app.player);
            Assert.True(app.fighters[2].bot);

            Send(host, State(1, new Vector3(2, 0, 5)));
            Assert.True(Wait(() => app.fighters[1].transform.position == new Vector3(2, 0, 5)));
            Send(host, State(2, new Vector3(2, 0, 7)));
            // The second snapshot is checked within .01 rather than exactly, so the position may
            // be reached over several frames.
            Assert.True(Wait(() => (app.fighters[1].transform.position - new Vector3(2, 0, 7)).magnitude < .01f));
            Assert.True(Wait(() => { Pump(host); return got.Any(m => m.type == "input"); }));
            var results = State(3, new Vector3(2, 0, 7));
            results.results = true;
            results.result = "Ana gana la partida";
            Send(host, results);
            Assert.True(Wait(() => app.screen == ScreenId.Results));

            host.Dispose();
            Assert.True(Wait(() => app.screen == ScreenId.Multiplayer));
            Assert.Equal("El anfitrión cerró la conexión.", Net.Status);
            Assert.False(Net.Active);
            Assert.Empty(app.fighters);
        }

        /// <summary>
        /// A blank address and port 70000, above the 65535 maximum, are rejected at once without
        /// any Wait. A free port with no listener fails only later, and the client stays on the
        /// Multiplayer screen it was on.
        /// </summary>
        [Fact]
        public void BadAddressOrPortOrNoServerShowsItsMessage()
        {
            Start();
            Net.Join(" ", 47777, new Profile("Beto", Element.Aire));
            Assert.Equal("Dirección o puerto inválidos.", Net.Status);
            Net.Join("127.0.0.1", 70000, new Profile("Beto", Element.Aire));
            Assert.Equal("Dirección o puerto inválidos.", Net.Status);
            Assert.False(Net.Active);
            app.SetScreen(ScreenId.Multiplayer);
            Net.Join("127.0.0.1", FreePort(), new Profile("Beto", Element.Aire));
            Assert.True(Wait(() => !Net.Active));
            Assert.Equal("No se pudo conectar al servidor", Net.Status);
            Assert.Equal(ScreenId.Multiplayer, app.screen);
        }

        /// <summary>
        /// A second session browses and finds exactly one room: its name, loopback address, the
        /// host's port, one player and not playing. Joining that address reaches the host.
        /// </summary>
        [Fact]
        public void LanDiscoveryListsTheHostsRoom()
        {
            Start();
            // The discovery port is fixed, so an earlier run may still hold it.
            WaitFree(LanDiscovery.DiscoveryPort, true);
            Net.Port = FreePort();
            Net.RoomName = "Sala LAN";
            Net.Host(new Profile("Ana", Element.Fuego));
            Assert.Equal("", Net.Lan.Error);
            var beto = Client();
            beto.Browse();
            Assert.True(Wait(() => beto.Lan.Servers.Count == 1));
            var room = beto.Lan.Servers[0];
            Assert.Equal(("Sala LAN", "127.0.0.1", Net.Port, 1, false), (room.name, room.address, room.port, room.players, room.playing));
            beto.Join(room.address, room.port, new Profile("Beto", Element.Aire));
            Assert.True(Wait(() => Net.Lobby.Length == 2));
        }

        /// <summary>
        /// Runs the Directory stub on a free port and polls its /servers until it answers. The host
        /// publishes there, and Beto first reads the host's own directory on
        /// LocalServerDirectory.Port, which reports the room as local-host. Once the room is
        /// announced, Beto reads the stub's list, where it is room-1. A later renewal keeps that id
        /// and carries the new name.
        /// </summary>
        [Fact]
        public void InternetListReadsTheHostsOwnDirectoryAndTheDirectoryTheRoomIsAnnouncedTo()
        {
            Start();
            // LocalServerDirectory.Port is fixed, and the hosting session serves it, so a previous
            // run must release it first.
            WaitFree(LocalServerDirectory.Port, false);
            int directoryPort = FreePort();
            string directory = "http://127.0.0.1:" + directoryPort;
            Run(Built("Directory"), directoryPort.ToString());
            using (var http = new HttpClient())
                Assert.True(Wait(() => { try { return http.GetAsync(directory + "/servers").Result.IsSuccessStatusCode; } catch (AggregateException) { return false; } }));

            Net.Port = FreePort();
            Net.Publish = true;
            Net.RoomName = "Sala pública";
            Net.DirectoryUrl = directory;
            Net.Host(new Profile("Ana", Element.Fuego));
            var beto = Client();
            beto.DirectoryUrl = "http://127.0.0.1:" + LocalServerDirectory.Port;
            beto.RefreshInternet();
            Assert.True(Wait(() => beto.Internet.Length == 1));
            var room = beto.Internet[0];
            Assert.Equal(("local-host", "Sala pública", "127.0.0.1", Net.Port), (room.id, room.name, room.address, room.port));

            Assert.True(Wait(() => Net.DirectoryStatus == "Sala anunciada en Internet."));
            beto.DirectoryUrl = directory;
            beto.RefreshInternet();
            Assert.True(Wait(() => beto.Internet.Length == 1 && beto.Internet[0].id == "room-1"));
            Assert.Equal(("Sala pública", "127.0.0.1", Net.Port), (beto.Internet[0].name, beto.Internet[0].address, beto.Internet[0].port));

            // The next announcement, 30 s later, renews the same room with its lease.
            Net.RoomName = "Sala renovada";
            // 62 steps of 0.5 s give 31 s of game time, just past the 30 s announcement interval.
            for (int i = 0; i < 62; i++) Engine.Step(.5f);
            Assert.True(Wait(() => { beto.RefreshInternet(); return beto.Internet.Any(s => s.name == "Sala renovada"); }));
            Assert.Equal("room-1", beto.Internet.Single().id);
        }

        /// <summary>
        /// A raw TCP client writes four bytes that the transport must treat as an oversized frame.
        /// Pump then reports a close, the peer is no longer alive, and the client sees its stream
        /// end.
        /// </summary>
        [Fact]
        public void TransportClosesAPeerThatSendsAnOversizedFrame()
        {
            var transport = new NetTransport();
            transport.Listen(0);
            using (var raw = new TcpClient())
            {
                raw.Connect(IPAddress.Loopback, transport.Port);
                Assert.True(Wait(() => { Pump(transport); return transport.Peers.Count == 1; }));
                raw.GetStream().Write(new byte[] { 0, 1, 0, 1 });
                Assert.True(Wait(() => Pump(transport)));
                Assert.False(transport.Peers[0].Alive);
                // The timeout makes a read that never ends fail after 5 s instead of hanging the
                // test.
                raw.ReceiveTimeout = 5000;
                // Read returns 0 only at end of stream, which shows that the transport closed its
                // side.
                Assert.Equal(0, raw.GetStream().Read(new byte[1]));
            }
            transport.Dispose();
        }

        [Fact]
        public void NetworkCheckPairPassesInTwoPlayers()
        {
            // The check runs the console host stubs/Player, with the game's fixed ports.
            WaitFree(47777, false); WaitFree(LocalServerDirectory.Port, false); WaitFree(LanDiscovery.DiscoveryPort, true);
            // A separate data folder per role, each with a prefs file setting lanBroadcast to
            // loopback, so the two processes keep their own saves.
            string Data(string role)
            {
                string dir = Path.Combine(dataDir, role);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "prefs.txt"), "string lanBroadcast=127.0.0.1\n");
                return dir;
            }
            var host = Run(Built("Player"), "-ecSmokeHost", Data("host"));
            Assert.True(Wait(() =>
            {
                using var probe = new TcpClient();
                // Also ends the wait when the host has exited, so a crashed host fails quickly on
                // the output and exit-code checks below.
                try { probe.Connect(IPAddress.Loopback, 47777); return true; } catch (SocketException) { return host.HasExited; }
            }));
            var client = Run(Built("Player"), "-ecSmokeClient", Data("client"));
            // Reading both outputs starts before waiting for exit, because a child blocked on a
            // full stdout pipe would never exit.
            var outputs = new[] { host, client }.Select(p => p.StandardOutput.ReadToEndAsync()).ToArray();
            foreach (var p in new[] { host, client }) Assert.True(p.WaitForExit(60000));
            // Each process must print EC_SMOKE_PASS and exit with code 0.
            Assert.All(outputs, o => Assert.Contains("EC_SMOKE_PASS", o.Result));
            Assert.Equal((0, 0), (host.ExitCode, client.ExitCode));
        }
    }
}
