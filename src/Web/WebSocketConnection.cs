/*
 * Serves one WebSocket client. Run registers the connection, reassembles each incoming message
 * from its frames and executes it before reading the next, so one client's messages never overlap.
 * Execute maps the "$type" field to a ReceiveBase and turns any failure into an error
 * notification, leaving the connection open. Send serializes a message and writes it under a lock,
 * since this connection's handlers and broadcasts from others may send at the same time. The
 * session, the pending FIDO flow and the unlocked databases live here for the handlers to use.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Dacryptero.DB.Creation;
using Dacryptero.Notifications;
using Dacryptero.Session.Fido;
using Dacryptero.Web.Events;
using Fido2NetLib;
using Serilog;

namespace Dacryptero.Web
{
    /// <summary>
    /// One client on /ws: reads its messages until it closes and runs them one after another.
    /// </summary>
    public class WebSocketConnection
    {
        /// <summary>
        /// Used as a set of live connections; the value is always true.
        /// </summary>
        public static ConcurrentDictionary<WebSocketConnection, bool> Connections { get; } = new();

        readonly WebSocket socket;
        readonly Fido2Configuration configuration;
        readonly SemaphoreSlim sendLock = new(1, 1);

        public global::Dacryptero.Session.Session Session { get; } = new();

        /// <summary>
        /// The one pending FIDO flow; each AccountLogin or AccountRegister replaces it.
        /// </summary>
        public UserBase? FidoLogin { get; set; }

        public ConcurrentDictionary<string, UnlockedDBInfo> UnlockedDBs { get; } = new();

        public WebSocketConnection(WebSocket socket, Fido2Configuration configuration)
        {
            this.socket = socket;
            this.configuration = configuration;
        }

        public async Task Send(SendBase message)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
                message.WriteTo(writer);
            // The JSON is built before the lock is taken, so the lock covers only the socket
            // write; a WebSocket allows one send at a time.
            await this.sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A message to a socket that is no longer open is dropped without error.
                if (this.socket.State == WebSocketState.Open)
                    await this.socket.SendAsync(stream.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                this.sendLock.Release();
            }
        }

        public async Task Run()
        {
            Connections[this] = true;
            try
            {
                var buffer = new byte[8192];
                while (this.socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        // Each read returns at most 8192 bytes, so a 20000-byte message needs at
                        // least three reads, appended until EndOfMessage.
                        result = await this.socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Answers the client's close and ends the loop; any bytes read with the
                        // close frame are ignored.
                        await this.socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                        break;
                    }
                    await this.Execute(message.ToArray()).ConfigureAwait(false);
                }
            }
            catch (WebSocketException e)
            {
                Log.Debug(e, "connection lost");
            }
            finally
            {
                // Runs on close, on a lost connection or on any other exception, so broadcasts
                // stop reaching this connection.
                Connections.TryRemove(this, out _);
            }
        }

        async Task Execute(byte[] message)
        {
            try
            {
                // Bad JSON, a missing "$type", an unknown type or a missing property all throw on
                // these lines and are reported the same way.
                var json = JsonDocument.Parse(message).RootElement;
                string type = json.GetProperty("$type").GetString() ?? "";
                if (!ReceiveBase.Events.TryGetValue(type, out var create))
                    throw new NotSupportedException("unknown event type " + type);
                var receive = create();
                receive.ReadJsonContent(json);
                await receive.Execute(new ExecuteArgs(this, this.configuration)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error(e, "cannot execute message");
                // The exception's message becomes the notification's description, which the
                // unknown-type test checks.
                await this.Send(Notification.Error("cannot execute message", e.Message)).ConfigureAwait(false);
            }
        }
    }
}
