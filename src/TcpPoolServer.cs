/*
 * Runs a newline-delimited text server over TCP. Start listens on all interfaces and runs a
 * background accept loop. Each client then gets its own background thread, which decodes reads and
 * hands each complete line to the owner node's OnTcpMessage through CallDeferred. The client list
 * is shared by the accept thread, the handler threads and Stop, so each access takes a lock on it.
 * Stop clears the running flag, stops the listener and closes every socket, which unblocks the
 * waiting threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Godot;

public class TcpPoolServer
{
    private TcpListener _listener;
    private Thread _acceptThread;
    private bool _running;
    public int Port { get; private set; }
    private Node _owner;
    private List<TcpClient> _clients = new List<TcpClient>(); 

    public TcpPoolServer(int port, Node owner = null)
    {
        Port = port;
        _owner = owner;
    }

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Any, Port);
        _listener.Start();
        _running = true;

        _acceptThread = new Thread(AcceptClients);
        _acceptThread.IsBackground = true;
        _acceptThread.Start();

        GD.Print($"TCP Pool Server started on port {Port}");
    }

    private void AcceptClients()
    {
        while (_running)
        {
            try
            {
                // This blocks until a connection arrives. After Stop, it throws; the catch logs
                // the error, and the loop ends because _running is false.
                var client = _listener.AcceptTcpClient();
                lock (_clients) _clients.Add(client);
                // The client is declared inside the loop, so each lambda captures its own
                // connection.
                var handlerThread = new Thread(() => HandleClient(client));
                handlerThread.IsBackground = true;
                handlerThread.Start();
            }
            catch (Exception e)
            {
                GD.PrintErr(e.Message);
            }
        }
    }

    private void HandleClient(TcpClient client)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            byte[] buffer = new byte[1024];
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized for the most characters 1024 bytes can decode to, so GetChars cannot overrun.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            string pending = "";
            while (_running)
            {
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                // A read of zero means the peer closed the connection.
                if (bytesRead <= 0) break;
                // A read can hold part of a message or several messages, and a multibyte character
                // may split across reads: the decoder keeps a split character's first bytes, and
                // each message ends at a newline.
                pending += new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                int end;
                while ((end = pending.IndexOf('\n')) >= 0)
                {
                    string msg = pending.Substring(0, end);
                    // Text after the last newline stays pending: "a\nb" yields message "a" and
                    // keeps "b" for the next read.
                    pending = pending.Substring(end + 1);
                    GD.Print("[TCP Pool Server] Received: " + msg);
                    // CallDeferred runs the handler on the main thread at idle time. With no
                    // owner, messages are only printed.
                    _owner?.CallDeferred("OnTcpMessage", msg);
                }
            }
        }
        catch (Exception e)
        {
            GD.PrintErr(e.Message);
        }
        finally
        {
            client.Close();
            // Runs even after an exception. If Stop has already cleared the list, Remove finds
            // nothing and changes nothing.
            lock (_clients) _clients.Remove(client);
        }
    }

    public void Stop()
    {
        _running = false;
        _listener.Stop();

        lock (_clients)
        {
            // Closing each socket makes the blocked Read in its handler fail or return, so that
            // thread exits.
            foreach (var client in _clients)
                client.Close();
            _clients.Clear();
        }
    }
}
