using LiteDB;

namespace Dacryptero
{
    public static class Extensions
    {
        /// <summary>
        /// The ObjectId of this text, or null where it isn't one.
        /// </summary>
        public static ObjectId? ToObjectId(this string text)
        {
            try
            {
                return new ObjectId(text);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
