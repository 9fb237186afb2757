/*
 * Contract for sending notifications, either normally or globally, that also exposes two boolean
 * capability flags.
 */
namespace Dacryptero.Notifications
{
    public interface ITransmitter
    {
        bool HasLocalNotification { get; }

        bool HasIdMapped { get; }

        void SendNotification(Notification notification);

        void SendGlobalNotification(Notification notification);
    }
}
