/*
 * Represents an interview stored in conf.db, with the ids of its persons in plain.db. It is
 * searchable by time, location and interviewer.
 */
using Dacryptero.DB;
using Dacryptero.Notifications;
using Dacryptero.Search;
using LiteDB;

namespace Dacryptero.Data
{
    /// <summary>
    /// An interview, kept in conf.db.
    /// </summary>
    public class Interview : ISearchable
    {
        public ObjectId Id { get; set; } = ObjectId.NewObjectId();

        public DateTime Time { get; set; }

        public string Location { get; set; } = "";

        public string Interviewer { get; set; } = "";

        public bool Deleted { get; set; }

        /// <summary>
        /// The ids of the persons of this interview.
        /// </summary>
        public List<ObjectId> Person { get; set; } = new();

        [BsonIgnore]
        public SearchResultType ResultType => SearchResultType.Interview;

        public IEnumerable<SearchPart> GetSearchParts()
        {
            yield return new SearchPart(FoundType.Field, "time", this.Time);
            yield return new SearchPart(FoundType.Field, "location", this.Location);
            yield return new SearchPart(FoundType.Field, "interviewer", this.Interviewer);
        }

        /// <summary>
        /// For example, a location "L" and an interviewer "I" give "L with I".
        /// </summary>
        public string GetName() => this.Location + " with " + this.Interviewer;

        public string GetRole() => "";

        /// <summary>
        /// The "s" format gives a sortable form like yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        public List<(string type, string content)> GetInfo() => new() { ("time", this.Time.ToString("s")) };

        /// <summary>
        /// Both values go to the conf.db index. While it is closed, each non-empty value sends one
        /// error notification, and nothing is indexed.
        /// </summary>
        public void PerformIndex(DBSingleController db, bool remove, ITransmitter transmitter)
        {
            db.SetIndex(IndexSource.Interviews, this.Id, this.Location, true, remove, transmitter);
            db.SetIndex(IndexSource.Interviews, this.Id, this.Interviewer, true, remove, transmitter);
        }
    }
}
