namespace Dacryptero.Data
{
    public enum IndexSource
    {
        /// <summary>
        /// Names the collection that an index entry comes from.
        /// </summary>
        Files,
        Interviews,
        Persons,
    }
}
