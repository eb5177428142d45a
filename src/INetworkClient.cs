/*
 * Contract for a client connection: authentication flag, owned cube name, asynchronous sending and
 * disconnecting.
 */
using System.Threading.Tasks;

public interface INetworkClient
{
    bool IsAuthenticated { get; set; }
    string OwnedCubeName { get; set; }
    Task SendMessageAsync(string message);
    void Disconnect();
}
