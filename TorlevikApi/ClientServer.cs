namespace TorlevikClientServer
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Answers whether the newly connected client is kept.
    /// </summary>
    public delegate bool ClientConnected(Server server, ClientInfo client);

    public delegate void ConnectionRead(ClientInfo client, string text);

    public delegate void ConnectionClosed(ClientInfo client);

    /// <summary>
    /// One connected client. Its reading thread raises OnRead once per message ended by Delimiter
    /// (the delimiter included), or once per received block while Delimiter is empty.
    /// </summary>
    public class ClientInfo
    {
        private static int lastId = 0;

        public readonly Socket Socket;
        public readonly int ID;
        /// <summary>
        /// Read on every pass, so the connect callback can set it before reading starts; empty
        /// raises each received block as it came.
        /// </summary>
        public string Delimiter = "";
        public event ConnectionRead OnRead;
        public event ConnectionClosed OnClose;

        internal ClientInfo(Socket socket)
        {
            Socket = socket;
            ID = Interlocked.Increment(ref lastId);
        }

        public void Send(string text)
        {
            Socket.Send(Encoding.UTF8.GetBytes(text));
        }

        internal void Close()
        {
            Socket.Close();
        }

        internal void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            string pending = "";
            try
            {
                int count;
                while ((count = Socket.Receive(buffer)) > 0)
                {
                    pending += Encoding.UTF8.GetString(buffer, 0, count);
                    while (true)
                    {
                        // With "|" and pending "one|two|thr", two passes raise "one|" and "two|",
                        // and "thr" waits for the next block.
                        int end = Delimiter == "" ? pending.Length : pending.IndexOf(Delimiter, StringComparison.Ordinal);
                        // The empty check stops an empty Delimiter, whose end is 0 on empty text,
                        // from raising empty messages forever.
                        if (pending == "" || end < 0)
                        {
                            break;
                        }
                        end += Delimiter.Length;
                        string message = pending.Substring(0, end);
                        pending = pending.Substring(end);
                        if (OnRead != null)
                        {
                            OnRead(this, message);
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            // Reached after the peer closes or after Close disposes the socket; OnClose is raised
            // on this reading thread, after every OnRead.
            Socket.Close();
            if (OnClose != null)
            {
                OnClose(this);
            }
        }
    }

    /// <summary>
    /// Listens on a TCP port and hands each accepted client to the connect callback.
    /// </summary>
    public class Server
    {
        private readonly TcpListener listener;
        private readonly ClientConnected onConnect;
        private readonly List<ClientInfo> clients = new List<ClientInfo>();

        public Server(int port, ClientConnected connected)
        {
            onConnect = connected;
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Thread acceptThread = new Thread(AcceptLoop);
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    // Runs on the accept thread before reading starts, so it can set Delimiter and
                    // handlers; no other client is accepted until it returns.
                    ClientInfo client = new ClientInfo(listener.AcceptSocket());
                    if (!onConnect(this, client))
                    {
                        // A refused client never gets a reading thread, so its OnClose is never
                        // raised.
                        client.Close();
                        continue;
                    }
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    client.OnClose += Forget;
                    Thread readThread = new Thread(client.ReadLoop);
                    readThread.IsBackground = true;
                    readThread.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Forget(ClientInfo client)
        {
            lock (clients)
            {
                clients.Remove(client);
            }
        }

        /// <summary>
        /// Stops listening and closes every connected client.
        /// </summary>
        public void Close()
        {
            // Stopping the listener makes AcceptSocket throw, which ends AcceptLoop.
            listener.Stop();
            lock (clients)
            {
                foreach (ClientInfo client in clients.ToArray())
                {
                    client.Close();
                }
            }
        }
    }
}
