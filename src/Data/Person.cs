using Dacryptero.DB;
using Dacryptero.Notifications;
using Dacryptero.Search;
using LiteDB;

namespace Dacryptero.Data
{
    /// <summary>
    /// A person of an interview. The record itself lives in plain.db, its confidential part in conf.db.
    /// </summary>
    public class Person : ISearchable
    {
        public ObjectId Id { get; set; } = ObjectId.NewObjectId();

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public bool Deleted { get; set; }

        public string Role { get; set; } = "";

        /// <summary>
        /// The attributes of unprotected keys, stored as documents of their own.
        /// </summary>
        [BsonIgnore]
        public List<Attribute> Attributes { get; set; } = new();

        /// <summary>
        /// null while conf.db is closed.
        /// </summary>
        [BsonIgnore]
        public ConfData? ConfData { get; set; }

        [BsonIgnore]
        public SearchResultType ResultType => SearchResultType.Person;

        public IEnumerable<SearchPart> GetSearchParts()
        {
            yield return new SearchPart(FoundType.Field, "created", this.Created);
            yield return new SearchPart(FoundType.Field, "modified", this.Modified);
            yield return new SearchPart(FoundType.Field, "role", this.Role);
            if (this.ConfData != null)
            {
                yield return new SearchPart(FoundType.Field, "name", this.ConfData.Name);
                yield return new SearchPart(FoundType.Field, "contact", this.ConfData.Contact);
            }
            foreach (var attr in this.GetAttributes())
                yield return new SearchPart(FoundType.Attribute, attr.Key, attr.RecentEntry.Value);
        }

        public string GetName() => this.ConfData?.Name ?? this.Id.ToString();

        public string GetRole() => this.Role;

        public List<(string type, string content)> GetInfo()
        {
            var info = new List<(string type, string content)>();
            if (this.ConfData != null)
                info.Add(("contact", this.ConfData.Contact));
            return info;
        }

        IEnumerable<Attribute> GetAttributes() => this.ConfData == null ? this.Attributes : this.Attributes.Concat(this.ConfData.Attributes);

        /// <summary>
        /// Adds, or removes, the index entries of every string value; plainOnly leaves the confidential ones alone.
        /// </summary>
        public void PerformIndex(DBSingleController db, bool remove, bool plainOnly, ITransmitter transmitter)
        {
            db.SetIndex(IndexSource.Persons, this.Id, this.Role, false, remove, transmitter);
            foreach (var attr in this.Attributes.Where(x => x.RecentEntry.Value.IsString))
                db.SetIndex(IndexSource.Persons, this.Id, attr.RecentEntry.Value.AsString, false, remove, transmitter);

            if (plainOnly || this.ConfData == null)
                return;
            db.SetIndex(IndexSource.Persons, this.Id, this.ConfData.Name, true, remove, transmitter);
            db.SetIndex(IndexSource.Persons, this.Id, this.ConfData.Contact, true, remove, transmitter);
            foreach (var attr in this.ConfData.Attributes.Where(x => x.RecentEntry.Value.IsString))
                db.SetIndex(IndexSource.Persons, this.Id, attr.RecentEntry.Value.AsString, true, remove, transmitter);
        }
    }

    /// <summary>
    /// The confidential part of a person, kept in conf.db under the person's id.
    /// </summary>
    public class ConfData
    {
        public ObjectId Id { get; set; } = ObjectId.Empty;

        public string Name { get; set; } = "";

        public string Contact { get; set; } = "";

        [BsonRef("interviews")]
        public Interview Interview { get; set; } = null!;

        /// <summary>
        /// The attributes of protected keys, stored as documents of their own in conf.db.
        /// </summary>
        [BsonIgnore]
        public List<Attribute> Attributes { get; set; } = new();
    }
}
