/*
 * Lists three record kinds, files, interviews and persons, used as index sources.
 */
namespace Dacryptero.Data
{
    public enum IndexSource
    {
        Files,
        Interviews,
        Persons,
    }
}
