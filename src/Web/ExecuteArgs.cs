/*
 * Handed to every received message's Execute. It gives access to the connection, its session and
 * the FIDO configuration, and it sends notifications either to this client or to every open
 * connection.
 */
using Dacryptero.Notifications;
using Fido2NetLib;

namespace Dacryptero.Web
{
    public class ExecuteArgs : ITransmitter
    {
        public WebSocketConnection Connection { get; }

        public global::Dacryptero.Session.Session Data => this.Connection.Session;

        public Fido2Configuration Configuration { get; }

        public bool HasLocalNotification => true;

        public bool HasIdMapped => false;

        public ExecuteArgs(WebSocketConnection connection, Fido2Configuration configuration)
        {
            this.Connection = connection;
            this.Configuration = configuration;
        }

        public void SendNotification(Notification notification)
        {
            // Blocks until the message is written, so the notification has gone out before the
            // caller continues.
            this.Connection.Send(notification).GetAwaiter().GetResult();
        }

        public void SendGlobalNotification(Notification notification)
        {
            // Walks the live connection registry and waits for each send in turn.
            foreach (var connection in WebSocketConnection.Connections.Keys)
                connection.Send(notification).GetAwaiter().GetResult();
        }
    }
}
