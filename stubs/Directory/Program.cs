// Stand-in for the public room directory server, written for this project (not the maker's server):
// POST /announce takes a ServerAnnouncement and answers a ServerLease whose token renews the room;
// GET /servers answers the ServerList of rooms announced and not expired. The room's address is the
// caller's. Usage: dotnet run --project stubs/Directory -- PORT [BIND_ADDRESS, default 127.0.0.1]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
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
var listener = new HttpListener();
listener.Prefixes.Add("http://" + bind + ":" + port + "/");
listener.Start();
Console.WriteLine("Directory listening on http://" + bind + ":" + port);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerRequest request = context.Request;
    foreach (string gone in rooms.Where(r => r.Value.until < DateTime.UtcNow).Select(r => r.Key).ToList()) rooms.Remove(gone);
    object reply;
    int status = 200;
    if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/announce")
    {
        ServerAnnouncement room = null;
        try { room = JsonUtility.FromJson<ServerAnnouncement>(new StreamReader(request.InputStream).ReadToEnd()); }
        catch (ArgumentException) { }
        if (room == null || room.port < 1 || room.port > 65535) { status = 400; reply = new ServerLease { error = "invalid announcement" }; }
        else
        {
            string token = room.token != null && rooms.ContainsKey(room.token) ? room.token : Guid.NewGuid().ToString("N");
            string id = rooms.TryGetValue(token, out var known) ? known.entry.id : "room-" + ++count;
            rooms[token] = (new ServerEntry
            {
                id = id, name = room.name, address = request.RemoteEndPoint.Address.ToString(),
                port = room.port, players = room.players, playing = room.playing
            }, DateTime.UtcNow + lifetime);
            reply = new ServerLease { token = token };
        }
    }
    else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/servers")
        reply = new ServerList { servers = rooms.Values.Select(r => r.entry).ToArray() };
    else { status = 404; reply = new ServerLease { error = "not found" }; }
    byte[] body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(reply));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = body.Length;
    context.Response.OutputStream.Write(body, 0, body.Length);
    context.Response.Close();
}
