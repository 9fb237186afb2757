/*
 * Creates random Person records that fit a schema. A role is drawn from the schema's combined
 * roles, and every attribute of that role is filled with a value of its declared type. Created is
 * drawn from the last ten years and modified between created and now, and attribute timestamps are
 * drawn inside that range. Attributes flagged Protected go into ConfData next to the name and
 * contact text, and the rest go into the open Attributes list.
 */
using Dacryptero.Data.Schema;

namespace Dacryptero.Data.Generator
{
    public class PersonGenerator : DataGeneratorBase<Person>
    {
        public SchemaFile Schema { get; }

        public PersonGenerator(ReadOnlyMemory<WikiMarkow> wikiGen, NameGenerator nameGen, CityGenerator cityGen, SchemaFile schema, Random? random = null) : base(wikiGen, nameGen, cityGen, random)
        {
            this.Schema = schema;
        }

        public override Person Generate()
        {
            DateTime curTime = DateTime.UtcNow;
            DateTime created = this.GetDateTime(curTime.AddYears(-10), curTime);
            DateTime modified = this.GetDateTime(created, curTime);

            SchemaRole role = this.GetRole();

            string name = this.GetName();

            Person p = new()
            {
                Created = created,
                Modified = modified,
                Deleted = this.GetBool(0.05),

                Role = role.Name,

                ConfData = new()
                {
                    Contact = name + ", " + this.GetCity(),
                    Name = name
                }
            };

            foreach ((string key, SchemaAttribute item) in role.Attributes)
            {
                Attribute attr = this.GetAttribute(created, modified, item);
                attr.Key = key;

                if (item.Protected)
                    p.ConfData.Attributes.Add(attr);
                else
                    p.Attributes.Add(attr);
            }

            return p;
        }

        protected SchemaRole GetRole()
        {
            // With an empty role set, Random.Next returns 0 and ElementAt throws.
            return this.Schema.CombinedRoles.Values.ElementAt(this.Random.Next(this.Schema.CombinedRoles.Count));
        }

        protected Attribute GetAttribute(DateTime created, DateTime modified, SchemaAttribute attribute)
        {
            // Narrows the window: the attribute's own modified date is drawn between the person's
            // created and modified dates.
            modified = this.GetDateTime(created, modified);

            AttributeEntry entry = this.GetAttributeEntry(created, modified, attribute.Type);

            Attribute r = new()
            {
                Created = created,
                Modified = modified,

                RecentEntry = entry
            };

            // History entries are drawn between created and the recent entry's date, and created
            // advances to each new entry's date, so the lower bound moves forward. Between 0 and 9
            // such entries precede the recent entry, which is added last.
            if (attribute.History)
            {
                modified = entry.Date;

                int historyCount = this.Random.Next(0, 10);
                for (int i = 0; i < historyCount; i++)
                {
                    AttributeEntry hEntry = this.GetAttributeEntry(created, modified, attribute.Type);

                    r.Entries.Add(hEntry);

                    created = hEntry.Date;
                }
            }

            r.Entries.Add(entry);

            return r;
        }

        protected AttributeEntry GetAttributeEntry(DateTime created, DateTime modified, SchemaAttributeType type)
        {
            AttributeEntry entry = new()
            {
                Date = this.GetDateTime(created, modified)
            };

            // MultiLine asks GetLongText for a length of 50 to 4999 and SingleLine for 10 to 99,
            // with newlines in SingleLine turned into spaces. Number multiplies a non-negative int
            // by a fraction in [0, 1), and any other type stores Null.
            LiteDB.BsonValue value = type switch
            {
                SchemaAttributeType.Bool => this.GetBool(0.5),
                SchemaAttributeType.DateTime => this.GetDateTime(modified.AddYears(-1), modified),
                SchemaAttributeType.Int => this.Random.Next(),
                SchemaAttributeType.MultiLine => this.GetLongText(this.Random.Next(50, 5000)),
                SchemaAttributeType.Number => this.Random.Next() * this.Random.NextDouble(),
                SchemaAttributeType.SingleLine => this.GetLongText(this.Random.Next(10, 100)).Replace('\n', ' '),
                _ => LiteDB.BsonValue.Null,
            };

            entry.Value = value;

            return entry;
        }
    }
}
