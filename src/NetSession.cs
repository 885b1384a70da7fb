/*
 * Runs one multiplayer session, either as host or as client, over NetTransport. The host listens,
 * admits up to three remote players into ids 1–3 beside its own id 0, and keeps the lobby in sync.
 * It starts the match with bots in empty slots, then broadcasts a state snapshot every 0.05 s. A
 * client connects and says hello, then sends sampled input about 30 times a second and applies the
 * newest accepted snapshot in LateUpdate. Update feeds transport events to Handle, which validates
 * each JSON message and dispatches it by role. Stop resets all shared state and bumps generation,
 * so directory requests that finish afterwards drop their results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElementsCombat
{
    /// <summary>
    /// A negative execution order makes Unity run this component's Update before scripts at the
    /// default order of 0, so network events are handled first each frame.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class NetSession : MonoBehaviour
    {
        public GameApp app;
        /// <summary>
        /// The same port is used for listening and is advertised to LAN discovery, the local
        /// directory and announcements.
        /// </summary>
        public int Port = 47777;
        public string Status = "";
        public string RoomName = "Arena de elementistas";
        public string DirectoryUrl = "";
        public bool WorldReady;
        public bool Publish;
        public bool DirectoryBusy;
        /// <summary>
        /// On the host BuildLobby rebuilds this, sorted by id; on a client it is replaced by each
        /// lobby message of at most four entries.
        /// </summary>
        public NetPlayer[] Lobby = Array.Empty<NetPlayer>();
        public readonly LanDiscovery Lan = new LanDiscovery();
        public ServerEntry[] Internet = Array.Empty<ServerEntry>();
        public string DirectoryStatus = "";
        readonly LocalServerDirectory localDirectory = new LocalServerDirectory();

        NetTransport transport;
        NetTransport.Peer server;
        Profile localProfile;
        readonly Dictionary<NetTransport.Peer, Member> members = new Dictionary<NetTransport.Peer, Member>();
        /// <summary>
        /// sequence numbers client input messages and snapshotSequence numbers host snapshots.
        /// lastSnapshot starts at -1, so a snapshot numbered 0 is still accepted. edges collects
        /// key-press bits between sends, and generation changes on every Stop.
        /// </summary>
        int sequence, snapshotSequence, lastSnapshot = -1, edges, generation;
        /// <summary>
        /// All timers use unscaled time, so they keep running when Time.timeScale changes;
        /// lastServer is when the host was last heard from.
        /// </summary>
        float nextSend, nextSnapshot, nextPing, nextAnnounce, lastServer;
        /// <summary>
        /// lease is the token the directory returned. It is sent back with the next announcement
        /// and cleared by Stop.
        /// </summary>
        string lease = "";
        bool announcementBusy;
        /// <summary>
        /// Only the newest valid snapshot is buffered. A newer one overwrites it before LateUpdate
        /// applies it.
        /// </summary>
        NetMessage lastState;
        readonly Dictionary<int, Transform> shots = new Dictionary<int, Transform>();
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        public bool Active { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient => Active && !IsHost;
        public bool MatchStarted { get; private set; }
        public int LocalId { get; private set; }

        /// <summary>
        /// Host-side record for one connection. id stays -1 until hello is accepted. rate and
        /// rateAt count messages in the current one-second window, and closeAt schedules a delayed
        /// disconnect after a reject.
        /// </summary>
        sealed class Member
        {
            public NetTransport.Peer peer;
            public string name;
            public int element;
            public int id = -1, lastSequence = -1, rate;
            public float seen, rateAt, inputAt, closeAt;
            public NetInput input = new NetInput();
        }

        /// <summary>
        /// Discovery starts in listening-only mode, and only while no session is active.
        /// </summary>
        public void Browse()
        {
            if (!Active) Lan.Start(false);
        }

        /// <summary>
        /// Stop runs first so no earlier session leaks into this one. If listening throws, Stop
        /// runs again to undo any partial setup. A failure of the local directory only changes
        /// DirectoryStatus and leaves the room hosting.
        /// </summary>
        public void Host(Profile profile)
        {
            Stop();
            localProfile = profile;
            try
            {
                transport = new NetTransport();
                transport.Listen(Port);
                Active = IsHost = true;
                LocalId = 0;
                Application.runInBackground = true;
                Lan.Start(true);
                BuildLobby();
                Status = "Sala creada. Esperando jugadores.";
                nextAnnounce = 0f;
                if (Publish)
                {
                    try
                    {
                        localDirectory.Start();
                        DirectoryStatus = "Directorio en tu PC: http://TU_IP_PUBLICA:47778";
                    }
                    catch (Exception)
                    {
                        DirectoryStatus = "No se pudo abrir el directorio en 47778; la partida acepta conexión directa.";
                    }
                }
            }
            catch (Exception)
            {
                Stop();
                Status = "No se pudo crear la sala. Comprobá que el puerto esté libre.";
            }
        }

        /// <summary>
        /// Connect only starts the attempt. Success or failure arrives later as an open or error
        /// event through Update and Handle, and LocalId stays -1 until a welcome arrives.
        /// </summary>
        public void Join(string address, int port, Profile profile)
        {
            Stop();
            if (string.IsNullOrWhiteSpace(address) || port < 1 || port > 65535)
            {
                Status = "Dirección o puerto inválidos.";
                return;
            }
            localProfile = profile;
            Active = true;
            IsHost = false;
            WorldReady = false;
            LocalId = -1;
            // The 15 s silence timeout counts from the connect attempt, so an unreachable host
            // also ends in Fail.
            lastServer = Time.unscaledTime;
            Application.runInBackground = true;
            transport = new NetTransport();
            Status = "Conectando…";
            transport.Connect(address.Trim(), port);
        }

        public void Stop()
        {
            // Incrementing generation first makes any in-flight RefreshInternet or Announce see
            // the change and discard its response.
            generation++;
            Active = IsHost = MatchStarted = WorldReady = false;
            transport?.Dispose();
            transport = null;
            server = null;
            members.Clear();
            Lobby = Array.Empty<NetPlayer>();
            Lan.Dispose();
            localDirectory.Dispose();
            lease = "";
            sequence = snapshotSequence = edges = 0;
            lastSnapshot = -1;
            lastState = null;
            // The Unity null check skips projectile visuals that were already destroyed.
            foreach (Transform shot in shots.Values) if (shot) Art.Clean(shot);
            shots.Clear();
            Time.timeScale = 1f;
            Application.runInBackground = false;
        }

        void OnDestroy()
        {
            Stop();
            http.Dispose();
        }

        /// <summary>
        /// Dead or missing peers are skipped, and the message is serialized on every call.
        /// </summary>
        void Send(NetTransport.Peer peer, NetMessage message)
        {
            if (peer != null && peer.Alive) peer.Send(JsonUtility.ToJson(message));
        }

        /// <summary>
        /// The message is serialized once and sent only to members with an assigned id. Connections
        /// that have not completed hello get no lobby, start or snapshot traffic.
        /// </summary>
        void Broadcast(NetMessage message)
        {
            string text = JsonUtility.ToJson(message);
            foreach (Member member in members.Values)
                if (member.id >= 0) member.peer.Send(text);
        }

        /// <summary>
        /// The host's own entry is always id 0 from localProfile. The rebuilt list is rebroadcast
        /// each time membership changes.
        /// </summary>
        void BuildLobby()
        {
            List<NetPlayer> list = new List<NetPlayer>
            {
                new NetPlayer { id = 0, name = LanDiscovery.SafeName(localProfile.name), element = (int)localProfile.element }
            };
            list.AddRange(members.Values.Where(m => m.id >= 0).Select(m => new NetPlayer { id = m.id, name = m.name, element = m.element }));
            Lobby = list.OrderBy(p => p.id).ToArray();
            Broadcast(new NetMessage { type = "lobby", players = Lobby });
        }

        public void StartMatch()
        {
            if (!Active || !IsHost || MatchStarted) return;
            List<NetPlayer> players = new List<NetPlayer>();
            // Empty ids become bots whose element equals their id. With humans at ids 0 and 2, the
            // roster is 0 human, 1 "Bot 1" element 1, 2 human, 3 "Bot 3" element 3.
            for (int i = 0; i < 4; i++)
                players.Add(Lobby.FirstOrDefault(p => p.id == i) ??
                    new NetPlayer { id = i, name = "Bot " + i, element = i, bot = true });
            app.config.Clamp();
            app.config.training = false;
            MatchStarted = true;
            WorldReady = false;
            NetMessage start = new NetMessage { type = "start", players = players.ToArray(), config = app.config };
            Broadcast(start);
            app.StartNetworkMatch(start.players, start.config, 0);
            Status = "Partida en curso";
        }

        /// <summary>
        /// Input not refreshed within 0.35 s yields a neutral NetInput, so a stalled client stops
        /// moving. The copy carries the pending edge bits, and clearing them on the stored input
        /// makes each press count once.
        /// </summary>
        public NetInput RemoteInput(int id)
        {
            Member member = members.Values.FirstOrDefault(m => m.id == id);
            if (member == null || Time.unscaledTime - member.inputAt > 0.35f) return new NetInput();
            NetInput value = member.input;
            NetInput output = new NetInput
            {
                move = value.move, aim = value.aim, forward = value.forward, sprint = value.sprint,
                left = value.left, right = value.right, edges = value.edges
            };
            value.edges = 0;
            return output;
        }

        void Update()
        {
            // Discovery ticks every frame, even with no session. Only the host passes a room entry
            // to advertise.
            Lan.Tick(IsHost ? new ServerEntry { name = RoomName, port = Port, players = Lobby.Length, playing = MatchStarted } : null);
            if (!Active || transport == null) return;
            transport.Accept();
            // At most 128 events are handled per frame. Active and transport are rechecked each
            // time because Handle may call Fail, which runs Stop and nulls the transport.
            for (int i = 0; i < 128 && Active && transport != null && transport.Events.TryDequeue(out NetTransport.Event evt); i++) Handle(evt);
            if (!Active) return;
            transport.Prune();
            if (IsHost)
            {
                // Every frame the local directory gets a one-entry list for this room. The address
                // is left empty, and RefreshInternet fills empty addresses with the directory's
                // own host.
                localDirectory.Poll(JsonUtility.ToJson(new ServerList
                {
                    servers = new[] { new ServerEntry { id = "local-host", name = LanDiscovery.SafeName(RoomName), address = "", port = Port, players = Lobby.Length, playing = MatchStarted } }
                }));
                // A member is disposed after 15 s of silence, or once its closeAt passes. Rejected
                // peers get 0.25 s for the reject message before the connection closes.
                foreach (Member member in members.Values.ToArray())
                    if (Time.unscaledTime - member.seen > 15f || (member.closeAt > 0f && Time.unscaledTime >= member.closeAt))
                        member.peer.Dispose();
                // A published room renews its directory lease every 30 s, one announcement at a
                // time.
                if (Publish && !announcementBusy && Time.unscaledTime >= nextAnnounce) { nextAnnounce = Time.unscaledTime + 30f; Announce(); }
            }
            else
            {
                // The host pings every 2 s and any host message refreshes lastServer, so 15 s of
                // silence means the link is gone.
                if (Time.unscaledTime - lastServer > 15f)
                {
                    Fail("Se perdió la conexión con el anfitrión.");
                    return;
                }
                if (MatchStarted && WorldReady)
                {
                    // Key presses are sampled every frame but sent about every 1/30 s.
                    // Accumulating them into edges keeps a press from being lost between sends.
                    CollectEdges();
                    if (Time.unscaledTime >= nextSend)
                    {
                        nextSend = Time.unscaledTime + .033333335f;
                        NetInput input = CollectInput();
                        // The increasing sequence lets the host drop duplicated or reordered
                        // input.
                        input.sequence = ++sequence;
                        input.edges = edges;
                        edges = 0;
                        Send(server, new NetMessage { type = "input", input = input });
                    }
                }
                if (Time.unscaledTime >= nextPing) { nextPing = Time.unscaledTime + 2f; Send(server, new NetMessage { type = "ping" }); }
            }
            // Host and client branches never both run, so they can share nextPing.
            if (IsHost && Time.unscaledTime >= nextPing)
            {
                nextPing = Time.unscaledTime + 2f;
                Broadcast(new NetMessage { type = "ping" });
            }
        }

        void LateUpdate()
        {
            if (!Active)
                return;
            // The host captures a snapshot after other scripts' Update, at most every 0.05 s (20
            // per second).
            if (IsHost && WorldReady && Time.unscaledTime >= nextSnapshot)
            {
                nextSnapshot = Time.unscaledTime + 0.05f;
                Broadcast(app.CaptureNetworkState(++snapshotSequence));
            }
            else if (IsClient && WorldReady && lastState != null)
            {
                // The buffered snapshot is applied once and then cleared, so a frame with no new
                // state reapplies nothing.
                app.ApplyNetworkState(lastState);
                lastState = null;
            }
        }

        /// <summary>
        /// Connection events come first, then data. Data must parse as JSON with the expected
        /// protocol tag, or the peer is dropped.
        /// </summary>
        void Handle(NetTransport.Event evt)
        {
            if (evt.kind == "error") { Fail(evt.text); return; }
            if (evt.kind == "open")
            {
                // A new connection is tracked with id -1 until its hello is accepted.
                if (IsHost) members[evt.peer] = new Member { peer = evt.peer, seen = Time.unscaledTime };
                else
                {
                    server = evt.peer;
                    Send(server, new NetMessage { type = "hello", name = localProfile.name, element = (int)localProfile.element });
                }
                return;
            }
            // On the host, a departing player's fighter is handed to a bot if the world exists and
            // the id indexes a fighter, and the lobby is rebuilt.
            if (evt.kind == "close")
            {
                if (IsClient) Fail("El anfitrión cerró la conexión.");
                else if (members.TryGetValue(evt.peer, out Member member))
                {
                    members.Remove(evt.peer);
                    if (member.id >= 0)
                    {
                        if (WorldReady && member.id < app.fighters.Count)
                        {
                            Fighter fighter = app.fighters[member.id];
                            fighter.remoteControlled = false;
                            fighter.bot = true;
                            fighter.displayName = member.name + " (bot)";
                        }
                        BuildLobby();
                    }
                }
                return;
            }
            if (evt.kind != "data") return;
            NetMessage message;
            // Unparseable text disposes the sending connection.
            try { message = JsonUtility.FromJson<NetMessage>(evt.text); }
            catch (Exception) { evt.peer.Dispose(); return; }
            if (message == null || message.protocol != "EC-ONLINE-1") { evt.peer.Dispose(); return; }

            if (IsHost)
            {
                // Data from a peer with no member record is ignored.
                if (!members.TryGetValue(evt.peer, out Member member)) return;
                member.seen = Time.unscaledTime;
                // A window resets once more than 1 s has passed since it began. For example, 100
                // messages in half a second are fine, but the 101st disposes the peer.
                if (member.seen - member.rateAt > 1f) { member.rateAt = member.seen; member.rate = 0; }
                if (++member.rate > 100) { evt.peer.Dispose(); return; }
                // Once a reject is pending, further messages are ignored until the connection
                // closes.
                if (member.closeAt > 0f) return;
                if (message.type == "hello" && member.id < 0)
                {
                    // Hello is refused after the match starts, when three players already have
                    // ids, or when the element is outside 0–3.
                    if (MatchStarted || members.Values.Count(m => m.id >= 0) >= 3 || message.element < 0 || message.element > 3)
                    {
                        Send(evt.peer, new NetMessage { type = "reject", error = "La sala está completa o la partida ya comenzó." });
                        member.closeAt = Time.unscaledTime + .25f;
                    }
                    else
                    {
                        // The count check above leaves at most two of ids 1–3 taken, so First
                        // always finds a free one.
                        member.id = Enumerable.Range(1, 3).First(i => members.Values.All(m => m.id != i));
                        member.name = LanDiscovery.SafeName(message.name);
                        member.element = message.element;
                        Send(evt.peer, new NetMessage { type = "welcome", id = member.id });
                        BuildLobby();
                    }
                }
                else if (message.type == "input" && member.id >= 0 && MatchStarted && message.input != null)
                {
                    NetInput input = message.input;
                    if (!input.Sanitize()) { evt.peer.Dispose(); return; }
                    // Input not newer than the last accepted sequence is dropped.
                    if (input.sequence <= member.lastSequence) return;
                    member.lastSequence = input.sequence;
                    // Outside live play the stored input is neutral. lastSequence still advances,
                    // so old input is not replayed later.
                    if (!WorldReady || !app.Playing) { member.input = new NetInput(); return; }
                    // Presses not yet consumed by RemoteInput are merged into the new input. A Q
                    // bit (1) followed by a message with edges 0 stays 1 until it is read.
                    input.edges |= member.input.edges;
                    member.input = input;
                    member.inputAt = Time.unscaledTime;
                }
                return;
            }

            // Any valid host message, including ping, counts as proof of life for the 15 s
            // timeout.
            lastServer = Time.unscaledTime;
            switch (message.type)
            {
                case "reject": Fail(message.error ?? "Conexión rechazada"); break;
                case "welcome":
                    if (message.id < 1 || message.id > 3) { Fail("Identificador de jugador inválido"); break; }
                    LocalId = message.id;
                    Status = "Conectado. Esperando al anfitrión.";
                    break;
                case "lobby": if (message.players != null && message.players.Length <= 4) Lobby = message.players; break;
                case "start":
                    // A duplicate start, a start before welcome, or a bad roster or config ends
                    // the session instead of starting a partial match.
                    if (MatchStarted || LocalId < 1 || message.config == null || !ValidRoster(message.players)) { Fail("Configuración de sala inválida"); break; }
                    MatchStarted = true;
                    WorldReady = false;
                    message.config.Clamp();
                    app.StartNetworkMatch(message.players, message.config, LocalId);
                    break;
                case "state":
                    // Snapshots count only once the world is ready, and must be newer than the
                    // last accepted one and pass ValidState.
                    if (WorldReady && message.sequence > lastSnapshot && ValidState(message))
                    {
                        lastSnapshot = message.sequence;
                        lastState = message;
                    }
                    break;
            }
        }

        /// <summary>
        /// The ids must be exactly 0–3, once each, and null entries map to -1. [2,0,3,1] passes and
        /// [0,1,1,3] fails. A failed id check also stops the element check from touching null
        /// entries.
        /// </summary>
        static bool ValidRoster(NetPlayer[] players)
        {
            return players != null && players.Length == 4 &&
                players.Select(p => p == null ? -1 : p.id).OrderBy(i => i).SequenceEqual(new[] { 0, 1, 2, 3 }) &&
                players.All(p => p.element >= 0 && p.element < 4);
        }

        /// <summary>
        /// Requires four non-null fighters with distinct ids 0–3, finite numbers everywhere, four
        /// cooldowns each, and at most 128 non-null shots with elements 0–3. The null checks come
        /// first so the later checks can dereference fighters safely.
        /// </summary>
        static bool ValidState(NetMessage message)
        {
            return message.fighters != null && message.fighters.Length == 4 &&
                message.fighters.All(f => f != null && f.id >= 0 && f.id < 4 && NetInput.Finite(f.position) &&
                    NetInput.Finite(f.health) && NetInput.Finite(f.energy) && f.cooldown != null && f.cooldown.Length == 4) &&
                message.fighters.Select(f => f.id).Distinct().Count() == 4 && NetInput.Finite(message.remaining) &&
                message.fighters.All(f => NetInput.Finite(f.rotation.x) && NetInput.Finite(f.rotation.y) &&
                    NetInput.Finite(f.rotation.z) && NetInput.Finite(f.rotation.w) &&
                    new[] { f.shield, f.dodge, f.shieldCooldown, f.dodgeCooldown, f.respawn, f.move, f.motionYaw }.All(NetInput.Finite) &&
                    f.cooldown.All(NetInput.Finite)) &&
                message.shots != null && message.shots.Length <= 128 &&
                message.shots.All(s => s != null && s.element >= 0 && s.element < 4 && NetInput.Finite(s.position) &&
                    NetInput.Finite(s.velocity) && NetInput.Finite(s.radius));
        }

        /// <summary>
        /// Stop runs before Status is set and the app is notified, so the error message is not
        /// overwritten by reset state.
        /// </summary>
        void Fail(string error)
        {
            Stop();
            Status = error;
            app.NetworkDisconnected();
        }

        /// <summary>
        /// Bits: Q 1, E 2, Space 4, Left Control or C 8, F 16. Presses within one send combine, so
        /// Q plus Space gives 5.
        /// </summary>
        void CollectEdges()
        {
            if (app.screen != ScreenId.Match) return;
            if (Input.GetKeyDown(KeyCode.Q)) edges |= 1;
            if (Input.GetKeyDown(KeyCode.E)) edges |= 2;
            if (Input.GetKeyDown(KeyCode.Space)) edges |= 4;
            if (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.C)) edges |= 8;
            if (Input.GetKeyDown(KeyCode.F)) edges |= 16;
        }

        /// <summary>
        /// Away from a live match this returns neutral input. Movement is camera-relative and
        /// clamped to length 1, so W+D does not reach about 1.414. aim points from 1.25 above the
        /// player toward the camera's aim point.
        /// </summary>
        NetInput CollectInput()
        {
            if (app.screen != ScreenId.Match || !app.Playing || !app.player) return new NetInput();
            FollowCamera cam = app.cameraRig;
            return new NetInput
            {
                move = Vector3.ClampMagnitude(cam.FlatForward * ((Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0)) +
                    cam.FlatRight * ((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0)), 1f),
                forward = cam.FlatForward,
                aim = (cam.AimPoint() - app.player.transform.position - Vector3.up * 1.25f).normalized,
                sprint = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                left = Input.GetMouseButton(0), right = Input.GetMouseButton(1)
            };
        }

        /// <summary>
        /// Creates a visual for each new shot id, moves existing ones, and removes ids missing from
        /// the list. An invalid entry is skipped and not recorded, so an existing visual with that
        /// id is also removed.
        /// </summary>
        public void ApplyShots(NetShot[] states)
        {
            HashSet<int> ids = new HashSet<int>();
            foreach (NetShot s in states)
            {
                if (s == null || s.element < 0 || s.element > 3 || !NetInput.Finite(s.position) || !NetInput.Finite(s.radius)) continue;
                ids.Add(s.id);
                if (!shots.TryGetValue(s.id, out Transform value))
                {
                    GameObject shot = new GameObject("EC_network_projectile");
                    shot.transform.position = s.position;
                    // The radius is clamped to 0.05–1.5 for display. The direction falls back to
                    // forward when velocity is not finite or nearly zero, and the last flag is set
                    // from 0.4 up.
                    float visualRadius = Mathf.Clamp(s.radius, .05f, 1.5f);
                    Vfx.Projectile(shot.transform, (Element)s.element, visualRadius, NetInput.Finite(s.velocity) && s.velocity.sqrMagnitude > .01f ? s.velocity.normalized : Vector3.forward, visualRadius >= .4f);
                    value = shot.transform;
                    shots[s.id] = value;
                }
                value.position = s.position;
                if (s.element != 0) value.Rotate(5f, 12f, 0f);
            }
            foreach (int id in shots.Keys.Where(id => !ids.Contains(id)).ToArray())
            {
                Art.Clean(shots[id]);
                shots.Remove(id);
            }
        }

        /// <summary>
        /// Accepts only absolute http or https URLs with no user-info part.
        /// </summary>
        static bool ValidDirectory(string url, out Uri uri)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) &&
                string.IsNullOrEmpty(uri.UserInfo);
        }

        /// <summary>
        /// DirectoryBusy prevents overlapping fetches. A Stop during the request changes
        /// generation, so the late result is dropped.
        /// </summary>
        public async void RefreshInternet()
        {
            if (DirectoryBusy) return;
            if (!ValidDirectory(DirectoryUrl, out Uri uri))
            {
                DirectoryStatus = "Ingresá la dirección del directorio, por ejemplo http://IP_DEL_HOST:47778.";
                return;
            }
            DirectoryBusy = true;
            int requestGeneration = generation;
            try
            {
                string json = await http.GetStringAsync(uri.AbsoluteUri.TrimEnd('/') + "/servers");
                // this == null uses Unity's check for a destroyed component, since async void may
                // resume after destruction.
                if (this == null || requestGeneration != generation) return;
                // Responses over 65536 characters go to the catch block as a failure.
                if (json.Length > 65536) throw new InvalidOperationException();
                ServerEntry[] values = JsonUtility.FromJson<ServerList>(json)?.servers ?? Array.Empty<ServerEntry>();
                foreach (ServerEntry server in values)
                    if (server != null && string.IsNullOrWhiteSpace(server.address)) server.address = uri.Host;
                // Keeps entries with a valid port, 1–4 players and a parseable host, at most 100
                // of them.
                Internet = values.Where(s => s != null && s.port > 0 && s.port <= 65535 && s.players >= 1 &&
                    s.players <= 4 && Uri.CheckHostName(s.address) != UriHostNameType.Unknown).Take(100).ToArray();
                foreach (ServerEntry server in Internet) server.name = LanDiscovery.SafeName(server.name);
                DirectoryStatus = Internet.Length > 0 ? Internet.Length + " salas encontradas." : "No hay salas públicas disponibles.";
            }
            catch (Exception)
            {
                if (this) DirectoryStatus = "No se pudo consultar el directorio.";
            }
            finally { if (this) DirectoryBusy = false; }
        }

        /// <summary>
        /// The previous lease token is sent with each announcement, and the token in the reply
        /// replaces it. An empty token means the room was not accepted.
        /// </summary>
        async void Announce()
        {
            if (!ValidDirectory(DirectoryUrl, out Uri uri))
            {
                DirectoryStatus = "La sala LAN está activa. Configurá un directorio para publicarla en Internet.";
                return;
            }
            // Update skips new announcements while this is set, and the finally block clears it
            // even on failure.
            announcementBusy = true;
            int requestGeneration = generation;
            try
            {
                ServerAnnouncement announcement = new ServerAnnouncement
                {
                    token = lease, name = LanDiscovery.SafeName(RoomName), port = Port,
                    players = Lobby.Length, playing = MatchStarted
                };
                using (StringContent content = new StringContent(JsonUtility.ToJson(announcement), Encoding.UTF8, "application/json"))
                {
                    using HttpResponseMessage response = await http.PostAsync(uri.AbsoluteUri.TrimEnd('/') + "/announce", content);
                    string json = await response.Content.ReadAsStringAsync();
                    if (this == null || requestGeneration != generation) return;
                    if (!response.IsSuccessStatusCode || json.Length > 8192) throw new InvalidOperationException();
                    // A missing or unparseable token resets lease to empty, so the next
                    // announcement starts without one.
                    lease = JsonUtility.FromJson<ServerLease>(json)?.token ?? "";
                    DirectoryStatus = lease.Length > 0 ? "Sala anunciada en Internet." : "El directorio no aceptó la sala.";
                }
            }
            catch (Exception)
            {
                if (this && requestGeneration == generation) DirectoryStatus = "No se pudo publicar la sala; sigue disponible por LAN o dirección.";
            }
            finally { if (this) announcementBusy = false; }
        }
    }
}
