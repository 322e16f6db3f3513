/*
 * Wraps a Socket.IO connection for subclasses. The constructor builds a WebSocket-only client with
 * reconnection settings and puts the access token in the query string. It then subscribes private
 * handlers to the client's connection events. Each handler logs through the Serilog logger and
 * invokes the matching public Action callback if one is assigned, so consumers should set
 * ConnectedEvent, DisconnectedEvent, ErrorEvent or ReconnectedEvent before calling Connect.
 * Dispose detaches those handlers, disposes the client and sets SocketClient to null, so it should
 * be the last call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using SocketIOClient;
using SocketIOClient.Newtonsoft.Json;
using SocketIOClient.Transport;

namespace FpsSocketClients
{
    public abstract class FpsSocketClientBase : IFpsSocketClientBase, IDisposable
    {
        public Serilog.ILogger Logger { get; set; }
        public string SocketServer { get; private set; }
        public string AccessToken { get; private set; }
        public SocketIO SocketClient { get; set; }
        public Action ConnectedEvent { get; set; }
        public Action DisconnectedEvent { get; set; }
        public Action ErrorEvent { get; set; }
        public Action ReconnectedEvent { get; set; }

        protected FpsSocketClientBase(Serilog.ILogger logger, string socketServer, string accessToken)
        {
            Logger = logger;
            SocketServer = socketServer;
            AccessToken = accessToken;

            // Reconnection waits from 1 s up to at most 5 s between attempts and stops after 10
            // attempts. Each connect attempt times out after 5 s, and EIO = 3 selects Engine.IO
            // protocol version 3, so the server must accept that version.
            SocketClient = new SocketIO(socketServer, new SocketIOOptions
            {
                Path = "/socket.io",
                Query = new Dictionary<string, string> { { "access_token", accessToken } },
                Transport = TransportProtocol.WebSocket,
                Reconnection = true,
                ReconnectionDelay = TimeSpan.FromSeconds(1).TotalMilliseconds,
                ReconnectionDelayMax = (int)TimeSpan.FromSeconds(5).TotalMilliseconds,
                ConnectionTimeout = TimeSpan.FromSeconds(5),
                ReconnectionAttempts = 10,
                EIO = 3
            })
            {
                // Payloads are read with Newtonsoft.Json, so the [JsonProperty] names on the model
                // classes apply when subclasses call GetValue<T>.
                JsonSerializer = new NewtonsoftJsonSerializer()
            };

            // Both catch-all handlers only log incoming events and do not raise any of the public
            // callbacks.
            SocketClient.OnAny(OnAny);
            SocketClient.OnAny(OffAny);
            SocketClient.OnDisconnected += OnDisconnected;
            SocketClient.OnReconnected += OnReconnected;
            SocketClient.OnReconnectFailed += OnReconnectFailed;
            // A reconnect error goes through the same path as a disconnect, so DisconnectedEvent
            // can fire once per failed reconnect attempt.
            SocketClient.OnReconnectError += OnDisconnected;
            SocketClient.OnConnected += OnConnected;
            SocketClient.OnError += OnError;
        }
        public void Connect()
        {
            // The connect task is not awaited. Success is reported later through OnConnected, and
            // failures through the error and reconnect handlers.
            SocketClient.ConnectAsync();
        }
        /// <summary>
        /// The emit task is returned to the caller. The finally block logs as soon as EmitAsync
        /// hands back its task, not when delivery finishes, and it also logs if EmitAsync throws
        /// immediately.
        /// </summary>
        public System.Threading.Tasks.Task SendAsync(string eventName, object value)
        {
            try
            {
                return SocketClient.EmitAsync(eventName, value);
            }
            finally
            {
                Logger.Information("Send {EventName} => {EventValue}", eventName, value);
            }
        }

        #region Handlers
        /// <summary>
        /// GetValue(0) reads the event's first argument. An event sent with no arguments throws
        /// ArgumentOutOfRangeException, and then only the event name is logged.
        /// </summary>
        private void OnAny(string eventName, SocketIOResponse resp)
        {
            try
            {
                JsonElement eventValue = resp.GetValue(0);
                Logger.Information("On {EventName} => {EventValue}", eventName, eventValue);
            }
            catch (ArgumentOutOfRangeException)
            {
                Logger.Information("On {EventName}", eventName);
            }
        }

        private void OffAny(string eventName, SocketIOResponse resp)
        {
            try
            {
                // resp may be null here, in which case eventValue is null and is logged as such.
                JsonElement? eventValue = resp?.GetValue(0);
                Logger.Information("Off {EventName} => {EventValue}", eventName, eventValue);
            }
            catch (ArgumentOutOfRangeException)
            {
                Logger.Information("Off {EventName}", eventName);
            }
        }

        private void OnReconnectFailed(object sender, EventArgs arg)
        {
            // When the whole reconnection series fails, ErrorEvent fires rather than
            // DisconnectedEvent.
            OnError("Реконнект не удался");
        }

        private void OnConnected(object sender, EventArgs arg)
        {
            OnConnected();
        }
        /// <summary>
        /// An exception from a ConnectedEvent subscriber is caught and routed to OnError, so
        /// ErrorEvent fires instead of the exception leaving the connect handler.
        /// </summary>
        private void OnConnected()
        {
            try
            {
                Logger.Information("Connected {ConnectionParams}", new { SocketClient?.ServerUri, SocketClient?.Options });

                ConnectedEvent?.Invoke();
            }
            catch (Exception e)
            {
                OnError(e.Message);
            }
        }

        private void OnDisconnected(object sender, Exception arg)
        {
            OnDisconnected();
        }

        private void OnDisconnected(object sender, string arg)
        {
            OnDisconnected();
        }
        /// <summary>
        /// The log line is written in finally, so it appears even when a DisconnectedEvent
        /// subscriber throws; that exception still propagates.
        /// </summary>
        private void OnDisconnected()
        {
            try
            {
                DisconnectedEvent?.Invoke();
            }
            finally
            {
                Logger.Information("Disconnected");
            }
        }

        private void OnError(object sender, string error)
        {
            OnError(error);
        }
        /// <summary>
        /// The same pattern as OnDisconnected: the error text is logged at Error level even if an
        /// ErrorEvent subscriber throws.
        /// </summary>
        private void OnError(string error)
        {
            try
            {
                ErrorEvent?.Invoke();
            }
            finally
            {
                Logger.Error("Error: {Error}", error);
            }
        }
        private void OnReconnected(object sender, int arg)
        {
            OnReconnected();
        }
        /// <summary>
        /// Reconnection is logged at Warning level, after ReconnectedEvent runs or throws.
        /// </summary>
        private void OnReconnected()
        {
            try
            {
                ReconnectedEvent?.Invoke();
            }
            finally
            {
                Logger.Warning("Reconnected");
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Only the disposing path does any work; when this is called from the finalizer,
        /// SocketClient is left untouched. The null check turns a second Dispose call into a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing is true && SocketClient is not null)
            {
                SocketClient.OnDisconnected -= OnDisconnected;
                SocketClient.OnReconnected -= OnReconnected;
                SocketClient.OnReconnectFailed -= OnReconnectFailed;
                SocketClient.OnReconnectError -= OnDisconnected;
                SocketClient.OnConnected -= OnConnected;
                SocketClient.OnError -= OnError;

                SocketClient.Dispose();
                SocketClient = null;
            }
        }
        #endregion

        #region Destructor
        ~FpsSocketClientBase()
        {
            Dispose(disposing: false);
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            // The finalizer is suppressed because cleanup has already run.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
