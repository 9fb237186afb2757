/*
 * What an edit refers to: an interview, a person or an attribute.
 */
namespace Dacryptero.Web.Events.Send
{
    public enum EditTarget
    {
        Interview,
        Person,
        Attribute
    }
}
