namespace Dacryptero.Web.Events.Send
{
    public enum EditTarget
    {
        /// <summary>
        /// The kind of object that an edit session starts on.
        /// </summary>
        Interview,
        Person,
        Attribute
    }
}
