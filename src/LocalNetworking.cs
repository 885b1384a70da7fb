/*
 * Provides two LAN services and the serializable payloads sent over them. LanDiscovery uses one
 * UDP socket in one of two roles: a host that answers discovery queries with a JSON ServerEntry,
 * or a client that broadcasts queries and keeps a list of recently heard hosts. All sending and
 * receiving happens in Tick, so it must be called regularly. LocalServerDirectory is a minimal
 * HTTP responder whose room list is replaced on each Poll. The remaining classes are flat data
 * shaped for JsonUtility.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ElementsCombat
{
    public sealed class LanDiscovery : IDisposable
    {
        public const int DiscoveryPort = 47776;
        const string Query = "EC-DISCOVER-1", Prefix = "EC-SERVER-1 ";
        UdpClient socket; bool hosting; float nextQuery;
        public string Error = "";
        public readonly List<ServerEntry> Servers = new List<ServerEntry>();

        public void Start(bool host)
        {
            // Dispose runs first so a repeated Start releases the earlier socket. Dispose also
            // clears Error, which is why the catch below sets Error only after its own Dispose.
            Dispose(); hosting = host; Servers.Clear();
            try
            {
                socket = new UdpClient(AddressFamily.InterNetwork);
                socket.EnableBroadcast = true;
                // A host binds the fixed port so clients can reach it, while a client takes any
                // free port and receives replies on it.
                socket.Client.Bind(new IPEndPoint(IPAddress.Any, host ? DiscoveryPort : 0));
                nextQuery = 0;
            }
            catch (SocketException)
            {
                Dispose(); Error = "No se pudo abrir la búsqueda LAN; la conexión por dirección sigue disponible.";
            }
        }
        public void Tick(ServerEntry advertisement)
        {
            if (socket == null) return;
            try
            {
                if (!hosting && Time.unscaledTime >= nextQuery)
                {
                    nextQuery = Time.unscaledTime + 2;
                    byte[] b = Encoding.UTF8.GetBytes(Query);
                    // The target comes from the lanBroadcast preference and defaults to the
                    // limited broadcast address. An unparsable value throws FormatException, which
                    // the outer catch turns into Error.
                    socket.Send(b, b.Length, new IPEndPoint(IPAddress.Parse(PlayerPrefs.GetString("lanBroadcast", IPAddress.Broadcast.ToString())), DiscoveryPort));
                    // Also query a server on the same host, which may not see its own broadcasts.
                    socket.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, DiscoveryPort));
                }
                // Reading at most 32 datagrams per call bounds the work done in one frame; any
                // remaining datagrams wait for later ticks.
                for (int i = 0; i < 32 && socket.Available > 0; i++)
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = socket.Receive(ref remote);
                    if (data.Length > 4096) continue;
                    string text = Encoding.UTF8.GetString(data);
                    if (hosting && text == Query && advertisement != null)
                    {
                        byte[] reply = Encoding.UTF8.GetBytes(Prefix + JsonUtility.ToJson(advertisement));
                        socket.Send(reply, reply.Length, remote);
                    }
                    else if (!hosting && text.StartsWith(Prefix))
                    {
                        ServerEntry e = JsonUtility.FromJson<ServerEntry>(text.Substring(Prefix.Length));
                        if (e == null || e.port < 1 || e.port > 65535 || e.players < 1 || e.players > 4) continue;
                        e.address = remote.Address.ToString(); e.seen = Time.unscaledTime;
                        e.name = SafeName(e.name); e.id = e.address + ":" + e.port;
                        // Removing by id before adding keeps one entry per address:port and
                        // refreshes its seen time.
                        Servers.RemoveAll(s => s.id == e.id);
                        Servers.Add(e);
                    }
                }
                // Queries go out every 2 seconds, so a host drops out after more than 6 seconds
                // without a reply, which is about three unanswered rounds.
                Servers.RemoveAll(s => Time.unscaledTime - s.seen > 6);
            }
            catch (Exception) { Error = "No se pudo consultar la red LAN."; }
        }
        /// <summary>
        /// Blank or null names become Sala. Line breaks turn into spaces, angle brackets are
        /// removed, and the result is cut to 32 characters; for example "a&lt;b&gt;\nc" becomes "ab
        /// c".
        /// </summary>
        public static string SafeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Sala";
            name = name.Replace("\n"," ").Replace("\r"," ").Replace("<","").Replace(">","");
            return name.Substring(0, Math.Min(32, name.Length));
        }
        public void Dispose() { socket?.Close(); socket = null; Error = ""; }
    }

    public sealed class LocalServerDirectory : IDisposable
    {
        public const int Port = 47778;
        /// <summary>
        /// Marked volatile because Serve's continuations run on thread-pool threads
        /// (ConfigureAwait(false)) and read rooms while Poll replaces it on the caller's thread.
        /// </summary>
        TcpListener listener; volatile string rooms = "{\"servers\":[]}";
        int connections;
        public bool Running { get { return listener != null; } }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Any, Port);
            // If Start fails, listener is reset so Running reports false, and the exception still
            // reaches the caller.
            try { listener.Start(16); }
            catch { listener = null; throw; }
        }
        public void Poll(string json)
        {
            rooms = json;
            if (listener == null) return;
            for (int i = 0; i < 8 && listener.Pending(); i++)
            {
                TcpClient c = listener.AcceptTcpClient();
                // The counter tracks requests being served. A seventeenth concurrent request is
                // closed at once and its increment is undone here, so only Serve's finally
                // balances the requests that were accepted.
                if (Interlocked.Increment(ref connections) > 16)
                { Interlocked.Decrement(ref connections); c.Close(); continue; }
                _ = Serve(c);
            }
        }
        async Task Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[4096]; int used = 0; string head = "";
                    // Reads until the blank line that ends the headers, within 4096 bytes. Each
                    // read has its own 2-second limit, and a client that sends nothing in that
                    // time is dropped.
                    while (!head.Contains("\r\n\r\n") && used < buffer.Length)
                    {
                        Task<int> read = stream.ReadAsync(buffer, used, buffer.Length - used);
                        if (await Task.WhenAny(read, Task.Delay(2000)).ConfigureAwait(false) != read) return;
                        int n = await read.ConfigureAwait(false); if (n == 0) return; used += n;
                        head = Encoding.ASCII.GetString(buffer, 0, used);
                    }
                    if (!head.Contains("\r\n\r\n")) return;
                    // Splitting on \n and then calling Trim removes the trailing \r of the request
                    // line.
                    string requestLine = head.Split('\n')[0].Trim();
                    // Only exact request lines match, so "GET /servers?x=1 HTTP/1.1" gets the 404
                    // reply.
                    bool servers = requestLine == "GET /servers HTTP/1.1" || requestLine == "GET /servers HTTP/1.0";
                    bool health = requestLine == "GET /health HTTP/1.1" || requestLine == "GET /health HTTP/1.0";
                    string payloadText = servers ? rooms : (health ? "{\"status\":\"ok\"}" : "{\"error\":\"not found\"}");
                    byte[] payload = Encoding.UTF8.GetBytes(payloadText);
                    string status = (servers || health) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found";
                    // Content-Length counts the UTF-8 bytes of the payload, not its characters.
                    string header = status + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + payload.Length +
                                    "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                    byte[] encoded = Encoding.ASCII.GetBytes(header);
                    await stream.WriteAsync(encoded, 0, encoded.Length).ConfigureAwait(false);
                    await stream.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
                }
            }
            catch (Exception) { /* A failed request must never disturb the active match. */ }
            finally { client.Close(); Interlocked.Decrement(ref connections); }
        }
        public void Dispose() { listener?.Stop(); listener = null; rooms = "{\"servers\":[]}"; }
    }

    [Serializable] public class NetInput
    {
        public int sequence, edges;
        public Vector3 move, aim, forward;
        public bool sprint, left, right;
        public static bool Finite(Vector3 v) { return Finite(v.x)&&Finite(v.y)&&Finite(v.z); }
        public static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        public bool Sanitize()
        {
            // Returns false before any field is changed.
            if (!Finite(move)||!Finite(aim)||!Finite(forward)||sequence<0) return false;
            // Move and forward are flattened to the ground plane, while aim keeps its y. Move is
            // capped at length 1: (3,2,4) becomes (3,0,4) and then (0.6,0,0.8).
            move.y=forward.y=0; move=Vector3.ClampMagnitude(move,1);
            // Vectors with squared length at or below .001 (length about 0.032) fall back to
            // Vector3.forward.
            aim=aim.sqrMagnitude>.001f?aim.normalized:Vector3.forward;
            forward=forward.sqrMagnitude>.001f?forward.normalized:Vector3.forward;
            // Keeps only the low five bits, so an edges value of 37 becomes 5.
            edges&=31; return true;
        }
    }
    [Serializable] public class NetPlayer { public int id, element; public string name; public bool bot; }
    [Serializable] public class NetFighterState
    {
        public int id, score, roundScore, roundWins, attackSerial, attackSlot;
        public bool bot, sprint, dead;
        public Vector3 position;
        public Quaternion rotation;
        public float health, energy, shield, dodge, shieldCooldown, dodgeCooldown;
        public float respawn, move, motionYaw;
        public float[] cooldown;
        public string death;
    }
    [Serializable] public class NetShot
    {
        public int id, element;
        public Vector3 position, velocity;
        public float radius;
    }
    [Serializable] public class NetMessage
    {
        public string type, name, error, feed, message, result;
        public string protocol = "EC-ONLINE-1";
        public int id, element, sequence, round;
        public float remaining;
        public bool ending, results;
        public NetPlayer[] players;
        public MatchConfig config;
        public NetInput input;
        public NetFighterState[] fighters;
        public NetShot[] shots;
    }

    [Serializable] public class ServerEntry
    {
        public string id, name, address;
        public int port, players;
        public bool playing;
        /// <summary>
        /// Local bookkeeping for LanDiscovery's timeout; it is not written to JSON.
        /// </summary>
        [NonSerialized] public float seen;
    }
    [Serializable] public class ServerList { public ServerEntry[] servers; }
    [Serializable] public class ServerAnnouncement
    {
        public string token, name;
        public int port, players;
        public bool playing;
    }
    [Serializable] public class ServerLease { public string token, error; }
}
