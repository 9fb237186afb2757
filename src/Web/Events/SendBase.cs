using System.Text.Json;

namespace Dacryptero.Web.Events
{
    /// <summary>
    /// A message to the client: "$type" with the class name, then its own fields.
    /// </summary>
    public abstract class SendBase
    {
        public void WriteTo(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WriteString("$type", this.GetType().Name);
            this.WriteJsonContent(writer);
            writer.WriteEndObject();
        }

        protected abstract void WriteJsonContent(Utf8JsonWriter writer);
    }
}
