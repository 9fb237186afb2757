/*
 * Holds a notification and writes its image, title, description and close time as JSON through the
 * SendBase base. LogTransmitter sends each notification, local or global, to the log at warning
 * level.
 */
using System.Text.Json;
using Dacryptero.Web.Events;

namespace Dacryptero.Notifications
{
    public class Notification : SendBase
    {
        public string? Image { get; set; }

        public string Title { get; set; } = "";

        public string Description { get; set; } = "";

        /// <summary>
        /// When the client closes it; null keeps it open.
        /// </summary>
        public DateTime? Close { get; set; }

        /// <summary>
        /// Leaves Image and Close null, so the client keeps the error open.
        /// </summary>
        public static Notification Error(string title, string description)
        {
            return new Notification
            {
                Title = title,
                Description = description,
            };
        }

        protected override void WriteJsonContent(Utf8JsonWriter writer)
        {
            // A null image is written as JSON null.
            writer.WriteString("image", this.Image);
            writer.WriteString("title", this.Title);
            writer.WriteString("description", this.Description);
            // A close time is written as an ISO 8601 string; no time is written as null.
            if (this.Close == null)
                writer.WriteNull("close");
            else
                writer.WriteString("close", this.Close.Value);
        }
    }

    /// <summary>
    /// The transmitter of the generate command: it writes the notifications to the log.
    /// </summary>
    public class LogTransmitter : ITransmitter
    {
        /// <summary>
        /// Both capabilities are reported as absent for this transmitter.
        /// </summary>
        public bool HasLocalNotification => false;

        public bool HasIdMapped => false;

        public void SendNotification(Notification notification)
        {
            Serilog.Log.Warning("{title}: {description}", notification.Title, notification.Description);
        }

        public void SendGlobalNotification(Notification notification) => this.SendNotification(notification);
    }
}
