namespace Dacryptero.Web.Events.Send
{
    public enum EditDeniedReason
    {
        /// <summary>
        /// Reasons sent back to the client when an edit request is rejected.
        /// </summary>
        IdNotFound,
        SchemaNotFound,
        AttributeNotAvailable,
        AttributeForbidden,
        InvalidValueType,
        Generic,
    }
}
