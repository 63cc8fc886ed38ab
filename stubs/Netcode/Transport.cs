// Stand-in for Unity Transport: the transport component of Netcode, here length-framed TCP over loopback sockets.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour { }

    // One connection: a reader thread queues each received frame (null = closed) for the manager's main-thread Update.
    internal sealed class Link
    {
        public readonly ulong Id;
        public bool Approved, Closing;
        public long LastHeard = Environment.TickCount64, LastSent = Environment.TickCount64;
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        private readonly object gate = new object();
        private volatile bool closed;

        public Link(ulong id, TcpClient tcp) { Id = id; this.tcp = tcp; tcp.NoDelay = true; tcp.SendTimeout = 5000; stream = tcp.GetStream(); }

        // Starts reading; call once the link is registered where the manager looks for it.
        public void Start(ConcurrentQueue<(Link, byte[])> inbox)
        {
            new Thread(() =>
            {
                try
                {
                    var reader = new BinaryReader(stream);
                    while (!closed)
                    {
                        int length = reader.ReadInt32();
                        if (length < 0 || length > 1 << 24) break;
                        byte[] frame = reader.ReadBytes(length);
                        if (frame.Length < length) break;
                        LastHeard = Environment.TickCount64;
                        inbox.Enqueue((this, frame));
                    }
                }
                catch (Exception) { }
                inbox.Enqueue((this, null));
            }) { IsBackground = true, Name = "Netcode link " + Id }.Start();
        }

        public void Send(byte[] frame)
        {
            if (closed) return;
            try
            {
                lock (gate)
                {
                    stream.Write(BitConverter.GetBytes(frame.Length));
                    stream.Write(frame);
                }
                LastSent = Environment.TickCount64;
            }
            catch (Exception) { Close(); }
        }

        // Graceful end: no more sends; the peer reads what was sent, then closes its side.
        public void Finish() { Closing = true; try { tcp.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { Close(); } }

        public void Close() { closed = true; try { tcp.Close(); } catch (Exception) { } }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public int ConnectTimeoutMS { get; set; } = 1000;
        public int MaxConnectAttempts { get; set; } = 60;
        public int DisconnectTimeoutMS { get; set; } = 30000;
        internal string Address = "127.0.0.1";
        internal ushort Port = 7777;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            Address = ipv4Address; Port = port;
        }

        // This stand-in serves on loopback only, whatever listen address is asked for.
        internal TcpListener Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            return listener;
        }

        internal IPAddress Target() =>
            IPAddress.TryParse(Address, out IPAddress ip) && IPAddress.IsLoopback(ip) ? ip : null;

        // Blocking (a loopback connect answers at once); called on a background thread. Each failed attempt waits
        // ConnectTimeoutMS before the next. Null when every attempt failed or cancelled() turned true.
        internal TcpClient Connect(IPAddress ip, Func<bool> cancelled)
        {
            for (int attempt = 0; attempt < Math.Max(1, MaxConnectAttempts) && !cancelled(); attempt++)
            {
                var tcp = new TcpClient(AddressFamily.InterNetwork);
                try { tcp.Connect(ip, Port); return tcp; }
                catch (SocketException) { tcp.Dispose(); Thread.Sleep(Math.Max(50, ConnectTimeoutMS)); }
            }
            return null;
        }
    }
}
