/*
 * Carries UTF-8 text messages over TCP, each framed by a 4-byte big-endian length, between this
 * process and up to eight peers that are either accepted on a listening port or dialed with
 * Connect. Every connection becomes a Peer whose background read and write loops push "open",
 * "data" and "close" events, plus "error" events from failed connects, into one shared concurrent
 * queue that the owner drains on its own thread. Listen must come before Accept, which is meant to
 * be polled repeatedly. Dead peers stay in the list until Prune removes them, and Dispose closes
 * all peers and blocks later attaches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElementsCombat
{
    public sealed class NetTransport : IDisposable
    {
        /// <summary>
        /// Largest payload in bytes, checked on both send and receive; the 4-byte header is not
        /// counted.
        /// </summary>
        public const int MaxPacket = 65536;
        public readonly ConcurrentQueue<Event> Events = new ConcurrentQueue<Event>();
        public readonly List<Peer> Peers = new List<Peer>();
        TcpListener listener;
        volatile bool disposed;
        /// <summary>
        /// Reads the bound endpoint, so Listen(0) reports the port the OS picked; 0 when not
        /// listening.
        /// </summary>
        public int Port => listener != null ? ((IPEndPoint)listener.LocalEndpoint).Port : 0;
        public void Listen(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start(8);
        }
        public void Accept()
        {
            if (listener == null || disposed) return;
            // Takes at most 8 connections per poll, and Pending keeps AcceptTcpClient from
            // blocking; once eight peers exist, newcomers are accepted and closed at once.
            for (int i = 0; i < 8 && listener.Pending(); i++)
            {
                var c = listener.AcceptTcpClient();
                if (Peers.Count >= 8) { c.Close(); continue; }
                Attach(c);
            }
        }
        /// <summary>
        /// Shares the Peers lock with Dispose, so a client arriving during shutdown is closed and
        /// null is returned. The "open" event is queued before Start, so it precedes any data or
        /// close event of that peer.
        /// </summary>
        Peer Attach(TcpClient client)
        {
            lock (Peers)
            {
                if (disposed) { client.Close(); return null; }
                var p = new Peer(this, client); Peers.Add(p);
                Events.Enqueue(new Event { peer = p, kind = "open" });
                p.Start(); return p;
            }
        }
        public async Task Connect(string host, int port)
        {
            var c = new TcpClient();
            // A connect that loses the 6-second race raises TimeoutException, whose message
            // becomes the error text; any other failure gets a fixed text, and no error event is
            // queued after Dispose.
            try
            {
                var connect = c.ConnectAsync(host, port);
                if (await Task.WhenAny(connect, Task.Delay(6000)) != connect) throw new TimeoutException("No respondió el servidor");
                // Awaiting the finished task again rethrows its connect failure into the catch.
                await connect;
                if (disposed) { c.Close(); return; }
                Attach(c);
            }
            catch (Exception ex) { c.Close(); if (!disposed) Events.Enqueue(new Event { kind = "error", text = ex is TimeoutException ? ex.Message : "No se pudo conectar al servidor" }); }
        }
        public void Prune()
        {
            lock (Peers) Peers.RemoveAll(p => !p.Alive);
        }
        public void Dispose()
        {
            // Set first so Accept, Connect and Attach stop taking new connections while peers are
            // being closed.
            disposed = true;
            listener?.Stop(); listener = null;
            lock (Peers) { foreach (var p in Peers) p.Dispose(); Peers.Clear(); }
        }
        public sealed class Event { public Peer peer; public string kind; public string text; }
        public sealed class Peer : IDisposable
        {
            readonly NetTransport owner; readonly TcpClient client; readonly NetworkStream stream;
            readonly ConcurrentQueue<byte[]> outgoing = new ConcurrentQueue<byte[]>();
            /// <summary>
            /// Released once per Send to wake the writer; since one wake may drain several
            /// messages, later wakes can find the queue empty and simply loop.
            /// </summary>
            readonly SemaphoreSlim ready = new SemaphoreSlim(0);
            readonly CancellationTokenSource cancel = new CancellationTokenSource();
            /// <summary>
            /// closed goes from 0 to 1 exactly once; queued counts messages enqueued but not yet
            /// taken by the writer.
            /// </summary>
            int closed, queued;
            public bool Alive => closed == 0;
            public Peer(NetTransport owner, TcpClient client)
            { this.owner = owner; this.client = client; client.NoDelay = true; stream = client.GetStream(); }
            public void Start() { ReadLoop(); WriteLoop(); }
            public void Send(string text)
            {
                if (!Alive) return;
                var bytes = Encoding.UTF8.GetBytes(text);
                // Empty or oversized messages, or a 65th undrained message, close the peer instead
                // of sending, so a peer that stops reading is dropped.
                if (bytes.Length == 0 || bytes.Length > MaxPacket || Interlocked.Increment(ref queued) > 64) { Dispose(); return; }
                outgoing.Enqueue(bytes); ready.Release();
            }
            /// <summary>
            /// ReadAsync may return fewer bytes than asked, so it loops; a 0 read means the remote
            /// closed and becomes EndOfStreamException.
            /// </summary>
            async Task ReadExact(byte[] bytes)
            {
                int offset = 0;
                while (offset < bytes.Length)
                {
                    var n = await stream.ReadAsync(bytes, offset, bytes.Length - offset, cancel.Token).ConfigureAwait(false);
                    if (n == 0) throw new System.IO.EndOfStreamException();
                    offset += n;
                }
            }
            async Task ReadLoop()
            {
                // Any failure, including cancellation from Dispose, ends in Dispose, which is
                // idempotent.
                try
                {
                    while (Alive)
                    {
                        var header = new byte[4]; await ReadExact(header).ConfigureAwait(false);
                        // Big-endian length: header bytes 00 00 01 02 give 258; a set top bit
                        // yields a negative size, which the range check rejects.
                        int size = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
                        if (size < 1 || size > MaxPacket) throw new System.IO.InvalidDataException();
                        var bytes = new byte[size]; await ReadExact(bytes).ConfigureAwait(false);
                        // More than 256 undrained events is treated as flooding and closes this
                        // peer.
                        if (owner.Events.Count > 256) throw new System.IO.InvalidDataException();
                        owner.Events.Enqueue(new Event { peer = this, kind = "data", text = Encoding.UTF8.GetString(bytes) });
                    }
                }
                catch (Exception) { Dispose(); }
            }
            async Task WriteLoop()
            {
                try
                {
                    while (Alive)
                    {
                        // The cancellable wait lets Dispose wake a writer that is idle.
                        await ready.WaitAsync(cancel.Token).ConfigureAwait(false);
                        while (outgoing.TryDequeue(out var bytes))
                        {
                            Interlocked.Decrement(ref queued);
                            int n = bytes.Length;
                            // Same big-endian layout that ReadLoop parses.
                            var h = new byte[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
                            await stream.WriteAsync(h, 0, 4, cancel.Token).ConfigureAwait(false);
                            await stream.WriteAsync(bytes, 0, n, cancel.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception) { Dispose(); }
            }
            public void Dispose()
            {
                // Exchange lets only the first caller proceed, so the "close" event is queued once
                // whether the read loop, write loop, Send or owner triggers it.
                if (Interlocked.Exchange(ref closed, 1) != 0) return;
                cancel.Cancel(); client.Close();
                owner.Events.Enqueue(new Event { peer = this, kind = "close" });
            }
        }
    }
}
