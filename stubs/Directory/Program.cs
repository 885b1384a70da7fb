// Stand-in for the public room directory server, written for this project (not the maker's server):
// POST /announce takes a ServerAnnouncement and answers a ServerLease whose token renews the room;
// GET /servers answers the ServerList of rooms announced and not expired. The room's address is the
// caller's. Usage: dotnet run --project stubs/Directory -- PORT [BIND_ADDRESS, default 127.0.0.1]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ElementsCombat;
using UnityEngine;

// A hosting game announces every 30 s, so a room is kept for three announcements.
TimeSpan lifetime = TimeSpan.FromSeconds(90);
if (args.Length < 1 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
{
    Console.Error.WriteLine("usage: Directory PORT [BIND_ADDRESS]");
    return 2;
}
string bind = args.Length > 1 ? args[1] : "127.0.0.1";
var rooms = new Dictionary<string, (ServerEntry entry, DateTime until)>();
int count = 0;
var listener = new TcpListener(IPAddress.Parse(bind), port);
listener.Start();
Console.WriteLine("Directory listening on http://" + bind + ":" + port);
while (true)
{
    // One request a connection, answered in turn; a silent caller is dropped after five seconds.
    using TcpClient client = listener.AcceptTcpClient();
    client.ReceiveTimeout = client.SendTimeout = 5000;
    try { Serve(client.GetStream(), ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString()); }
    catch (IOException) { }
}

void Serve(NetworkStream stream, string caller)
{
    var received = new MemoryStream();
    var buffer = new byte[8192];
    int split = -1, length = 0;
    while (split < 0 || received.Length < split + 4 + length)
    {
        int read = stream.Read(buffer, 0, buffer.Length);
        if (read == 0 || received.Length > 131072) return;
        received.Write(buffer, 0, read);
        if (split >= 0) continue;
        string text = Encoding.Latin1.GetString(received.ToArray());
        split = text.IndexOf("\r\n\r\n");
        Match header = Regex.Match(text.Substring(0, Math.Max(0, split)), @"(?im)^content-length:\s*(\d{1,5})\s*$");
        if (header.Success) length = int.Parse(header.Groups[1].Value);
    }
    string[] request = Encoding.Latin1.GetString(received.ToArray(), 0, split).Split(' ');
    string method = request[0], path = request.Length > 1 ? request[1].Split('?')[0] : "";
    foreach (string gone in rooms.Where(r => r.Value.until < DateTime.UtcNow).Select(r => r.Key).ToList()) rooms.Remove(gone);
    object reply;
    string status = "200 OK";
    if (method == "POST" && path == "/announce")
    {
        ServerAnnouncement room = null;
        try { room = JsonUtility.FromJson<ServerAnnouncement>(Encoding.UTF8.GetString(received.ToArray(), split + 4, length)); }
        catch (ArgumentException) { }
        if (room == null || room.port < 1 || room.port > 65535) { status = "400 Bad Request"; reply = new ServerLease { error = "invalid announcement" }; }
        else
        {
            string token = room.token != null && rooms.ContainsKey(room.token) ? room.token : Guid.NewGuid().ToString("N");
            string id = rooms.TryGetValue(token, out var known) ? known.entry.id : "room-" + ++count;
            rooms[token] = (new ServerEntry
            {
                id = id, name = room.name, address = caller, port = room.port, players = room.players, playing = room.playing
            }, DateTime.UtcNow + lifetime);
            reply = new ServerLease { token = token };
        }
    }
    else if (method == "GET" && path == "/servers")
        reply = new ServerList { servers = rooms.Values.Select(r => r.entry).ToArray() };
    else { status = "404 Not Found"; reply = new ServerLease { error = "not found" }; }
    byte[] body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(reply));
    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " +
        body.Length + "\r\nConnection: close\r\n\r\n");
    stream.Write(head, 0, head.Length);
    stream.Write(body, 0, body.Length);
}
