namespace Dacryptero.Data.Schema
{
    public enum SchemaAttributeType
    {
        /// <summary>
        /// PersonGenerator makes a value for every member here; any new member would get a null
        /// value.
        /// </summary>
        DateTime,
        SingleLine,
        MultiLine,
        Number,
        Int,
        Bool
    }
}
