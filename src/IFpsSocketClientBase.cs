/*
 * Sets out the contract shared by the socket clients: the underlying SocketIO connection, the
 * server and token it was built with, settable connection-state callbacks, and Connect and
 * SendAsync.
 */
using System;
using System.Threading.Tasks;
using SocketIOClient;

namespace FpsSocketClients
{
    public interface IFpsSocketClientBase : IDisposable
    {
        SocketIO SocketClient { get; set; }
        string AccessToken { get;}
        string SocketServer { get;}
        Action ConnectedEvent { get; set; }
        Action DisconnectedEvent { get; set; }
        Action ErrorEvent { get; set; }
        Action ReconnectedEvent { get; set; }
        Serilog.ILogger Logger { get; set; }
        void Connect();
        Task SendAsync(string eventName, object value);
    }
}
