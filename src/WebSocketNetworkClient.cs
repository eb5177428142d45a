/*
 * Wraps a Godot WebSocketPeer as a network client that also holds per-connection authentication
 * state and an owned cube name, both unset at construction.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Godot;

public class WebSocketNetworkClient : INetworkClient
{
    public WebSocketPeer Peer { get; }
    public bool IsAuthenticated { get; set; }
    public string OwnedCubeName { get; set; }

    public WebSocketNetworkClient(WebSocketPeer peer)
    {
        Peer = peer;
        IsAuthenticated = false;
        OwnedCubeName = null;
    }

    public async Task SendMessageAsync(string message)
    {
        // Sends the text as one UTF-8 packet, and the returned task is already complete.
        var data = Encoding.UTF8.GetBytes(message);
        Peer.PutPacket(data);
        await Task.CompletedTask; // Just to satisfy the async interface
    }

    public void Disconnect()
    {
        Peer.Close();
    }
}
