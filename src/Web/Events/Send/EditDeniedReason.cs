/*
 * Reasons an edit can be refused, ranging from unknown ids to invalid value types.
 */
namespace Dacryptero.Web.Events.Send
{
    public enum EditDeniedReason
    {
        IdNotFound,
        SchemaNotFound,
        AttributeNotAvailable,
        AttributeForbidden,
        InvalidValueType,
        Generic,
    }
}
