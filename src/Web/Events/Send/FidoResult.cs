/*
 * Messages of the FIDO exchange and of connection state. FidoRequest carries the options produced
 * by a flow's GetMessage, FidoResult reports the outcome of a step, and InfoSend reports what the
 * connection has open.
 */
using System.Text.Json;

namespace Dacryptero.Web.Events.Send
{
    /// <summary>
    /// The end of a FIDO step; no error means success.
    /// </summary>
    public class FidoResult : SendBase
    {
        public string? Error { get; }

        public FidoResult(string? error = null)
        {
            this.Error = error;
        }

        protected override void WriteJsonContent(Utf8JsonWriter writer)
        {
            // A successful step sends "error": null rather than leaving the property out.
            writer.WriteString("error", this.Error);
        }
    }

    /// <summary>
    /// The options that the client hands to its security key.
    /// </summary>
    public class FidoRequest : SendBase
    {
        public string Type { get; }

        public JsonElement Data { get; }

        public FidoRequest((string Type, JsonElement Data) message)
        {
            (this.Type, this.Data) = message;
        }

        protected override void WriteJsonContent(Utf8JsonWriter writer)
        {
            writer.WriteString("type", this.Type);
            writer.WritePropertyName("data");
            // Data is copied into the output as raw JSON, so the options reach the client
            // unchanged.
            this.Data.WriteTo(writer);
        }
    }

    /// <summary>
    /// The usernames, open databases and unlocked databases of a connection.
    /// </summary>
    public class InfoSend : SendBase
    {
        public List<string> Usernames { get; }

        public List<string> Databases { get; }

        public List<string> Unlocked { get; }

        /// <summary>
        /// The lists are snapshots taken here; later changes to the connection do not reach this
        /// message.
        /// </summary>
        public InfoSend(WebSocketConnection connection)
        {
            // Distinct because Session.Usernames is a bag that can hold a name more than once.
            this.Usernames = connection.Session.Usernames.Distinct().ToList();
            this.Databases = connection.Session.Controllers.Select(x => x.Config.Name).ToList();
            this.Unlocked = connection.UnlockedDBs.Keys.ToList();
        }

        protected override void WriteJsonContent(Utf8JsonWriter writer)
        {
            Write(writer, "usernames", this.Usernames);
            Write(writer, "databases", this.Databases);
            Write(writer, "unlocked", this.Unlocked);
        }

        static void Write(Utf8JsonWriter writer, string name, List<string> values)
        {
            // An empty list still writes an empty array, so all three properties are always
            // present.
            writer.WriteStartArray(name);
            values.ForEach(writer.WriteStringValue);
            writer.WriteEndArray();
        }
    }
}
