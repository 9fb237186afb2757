/*
 * Holds one keyed value of a person, with its dates and its history of dated entries.
 */
using LiteDB;

namespace Dacryptero.Data
{
    public class Attribute
    {
        public ObjectId Id { get; set; } = ObjectId.NewObjectId();

        /// <summary>
        /// Empty until UpdateAttributeAsync sets it; LoadPerson looks attributes up by this id.
        /// </summary>
        public ObjectId PersonId { get; set; } = ObjectId.Empty;

        public string Key { get; set; } = "";

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public AttributeEntry RecentEntry { get; set; } = new();

        /// <summary>
        /// The whole history, the recent entry included.
        /// </summary>
        public List<AttributeEntry> Entries { get; set; } = new();
    }

    public class AttributeEntry
    {
        public DateTime Date { get; set; }

        /// <summary>
        /// Any BSON value; Person.PerformIndex indexes only string values.
        /// </summary>
        public BsonValue Value { get; set; } = BsonValue.Null;
    }
}
