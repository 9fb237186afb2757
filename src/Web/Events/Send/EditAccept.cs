/*
 * Messages answering an edit: EditAccept echoes the edited id, key and target, and EditDenied adds
 * a reason and a message on top of the same fields.
 */
using System.Text.Json;

namespace Dacryptero.Web.Events.Send
{
    public class EditAccept : SendBase
    {
        public string Id { get; }

        public string? Key { get; }

        public EditTarget Target { get; }

        public EditAccept(string id, string? key, EditTarget target)
        {
            this.Id = id;
            this.Key = key;
            this.Target = target;
        }

        protected override void WriteJsonContent(Utf8JsonWriter writer)
        {
            writer.WriteString("id", this.Id);
            // A null key is written as a JSON null, not omitted.
            writer.WriteString("key", this.Key);
            // ToString gives the enum member name, or the number for a value that has no name.
            writer.WriteString("target", this.Target.ToString());
        }
    }

    /// <summary>
    /// Derives from EditAccept to reuse its fields; its "$type" is still EditDenied because
    /// SendBase writes the runtime class name.
    /// </summary>
    public class EditDenied : EditAccept
    {
        public EditDeniedReason Reason { get; }

        public string Message { get; }

        public EditDenied(string id, string? key, EditTarget target, EditDeniedReason reason, string message)
            : base(id, key, target)
        {
            this.Reason = reason;
            this.Message = message;
        }

        protected override void WriteJsonContent(Utf8JsonWriter writer)
        {
            base.WriteJsonContent(writer);
            writer.WriteString("reason", this.Reason.ToString());
            writer.WriteString("message", this.Message);
        }
    }
}
