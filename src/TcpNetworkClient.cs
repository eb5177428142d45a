/*
 * Wraps one accepted TcpClient with per-connection state, an authentication flag and an owned cube
 * name. It sends UTF-8 text with the configured end-of-message suffix appended.
 */
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Text;
using Godot;

public class TcpNetworkClient : INetworkClient
{
    private readonly string endOfMsg;
    public TcpClient Client { get; }
    public bool IsAuthenticated { get; set; }
    public string OwnedCubeName { get; set; }

    public TcpNetworkClient(TcpClient client, string endOfMsg)
    {
        Client = client;
        this.endOfMsg = endOfMsg;
        IsAuthenticated = false;
        OwnedCubeName = null;
    }

    public async Task SendMessageAsync(string message)
    {
        // The suffix marks where each message ends, so the receiver can split the byte stream.
        string fullMessage = message + endOfMsg;
        byte[] data = Encoding.UTF8.GetBytes(fullMessage);
        await Client.GetStream().WriteAsync(data, 0, data.Length);
    }

    public void Disconnect()
    {
        Client.Close();
    }
}
