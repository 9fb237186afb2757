/*
 * Handles a client request to set one schema-defined attribute on a person. Execute runs a chain
 * of checks, and each failure sends an EditDenied and stops. The checks are: the id parses and
 * names a person, that person is not deleted, the role schema resolves through the source config
 * and the person's role, the key exists in that schema, and, for protected attributes, the
 * confidential data is loaded. ToBson then turns the raw JSON value into a BSON value of the
 * schema's type. The attribute is found or created in the public or confidential list, gets a new
 * history entry, is persisted, and the search index is updated for string values. The handler then
 * sends an EditAccept.
 */
using Dacryptero;
using Dacryptero.Data;
using Dacryptero.Data.Schema;
using Dacryptero.DB;
using Dacryptero.Notifications;
using Dacryptero.Web.Events.Send;
using LiteDB;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Attribute = Dacryptero.Data.Attribute;

namespace Dacryptero.Web.Events.Receive
{
    /// <summary>
    /// edits an attribute of a person
    /// </summary>
    public class EditAttributeSend : ReceiveBase
    {
        /// <summary>
        /// Raw id string from the client, parsed into an object id only in Execute, so a malformed
        /// id becomes an "invalid id" denial rather than a read error.
        /// </summary>
        public string Id { get; private set; } = "";
        public string Key { get; private set; } = "";
        /// <summary>
        /// Kept as an unconverted JsonElement because the expected type is only known once the
        /// attribute schema has been looked up.
        /// </summary>
        public JsonElement Value { get; private set; }

        public override async Task Execute(ExecuteArgs args)
        {
            // parse id
            var parsed_id = Id.ToObjectId();
            if (parsed_id == null)
            {
                await args.Connection.Send(new EditDenied(Id, Key, EditTarget.Attribute, EditDeniedReason.IdNotFound, "invalid id")).ConfigureAwait(false);
                return;
            }

            // search person
            var person = await args.Data.GetPersonAsync(parsed_id).ConfigureAwait(false);
            if (person == null)
            {
                await args.Connection.Send(new EditDenied(Id, Key, EditTarget.Attribute, EditDeniedReason.IdNotFound, "id does not exists")).ConfigureAwait(false);
                return;
            }
            // Deleted persons cannot be edited; unlike the other denials, this one reports no key.
            if (person.Value.Value.Deleted)
            {
                await args.Connection.Send(new EditDenied(Id, null, EditTarget.Attribute, EditDeniedReason.Generic, "person is deleted")).ConfigureAwait(false);
                return;
            }

            // search person's role's schema
            if (!SchemaCollection.Schemas.TryGetValue(person.Value.Source.Config.RoleSchema, out var schema))
            {
                await args.Connection.Send(new EditDenied(Id, Key, EditTarget.Attribute, EditDeniedReason.SchemaNotFound, "schema not found")).ConfigureAwait(false);
                return;
            }

            // find role schema
            if (!schema.CombinedRoles.TryGetValue(person.Value.Value.Role, out var role_schema))
            {
                await args.Connection.Send(new EditDenied(Id, Key, EditTarget.Attribute, EditDeniedReason.SchemaNotFound, "schema not found")).ConfigureAwait(false);
                return;
            }

            // search attribute schema
            if (!role_schema.Attributes.TryGetValue(Key, out var attr_schema))
            {
                await args.Connection.Send(new EditDenied(Id, Key, EditTarget.Attribute, EditDeniedReason.AttributeNotAvailable, "attribute '" + Key + "' does not exists in schema")).ConfigureAwait(false);
                return;
            }

            // check protected
            if (attr_schema.Protected)
            {
                // Protected attributes live in ConfData, and the list selection further down
                // dereferences it, so a missing confidential database must be refused here.
                if (person.Value.Value.ConfData == null)
                {
                    await args.Connection.Send(new EditDenied(Id, Key, EditTarget.Attribute, EditDeniedReason.AttributeForbidden, "confidential database is not attached - editing is not allowed")).ConfigureAwait(false);
                    return;
                }
            }

            // parse json and validate
            var value = ToBson(attr_schema.Type, Value);
            // A null here means the JSON kind or content did not fit the schema type, for example
            // a string sent for an Int attribute.
            if (value == null)
            {
                await args.Connection.Send(new EditDenied(Id, Key, EditTarget.Attribute, EditDeniedReason.InvalidValueType, "the send json value (" + Value.ValueKind + ") cannot be transformed into a value for " + attr_schema.Type)).ConfigureAwait(false);
                return;
            }

            // replace attribute
            var new_entry = new AttributeEntry()
            {
                Date = DateTime.UtcNow,
                Value = value
            };
            // ConfData is known to be non-null on the protected branch because of the earlier
            // check.
            List<Attribute> attrs = attr_schema.Protected ? person.Value.Value.ConfData.Attributes : person.Value.Value.Attributes;
            // Only the first attribute with a matching key is updated if several share it.
            var attr = attrs.FirstOrDefault(x => x.Key == Key);
            // The previous most recent entry is captured before it is overwritten, because the
            // index update below needs the old string to replace it.
            var oldAttr = attr?.RecentEntry;

            bool is_new = attr == null;
            // A new attribute gets Created set to the same timestamp as its first entry and is
            // added to the chosen list.
            if (attr == null)
            {
                attr = new Attribute()
                {
                    Created = new_entry.Date,
                    Key = Key,
                    PersonId = person.Value.Value.Id
                };
                attrs.Add(attr);
            }

            // One timestamp is shared by the attribute's Modified, its new entry and the person's
            // Modified, so they always match for a single edit.
            attr.Modified = new_entry.Date;
            attr.RecentEntry = new_entry;
            // Entries keeps the full history, while RecentEntry points at the newest one.
            attr.Entries.Add(new_entry);

            person.Value.Value.Modified = new_entry.Date;

            await person.Value.Source.UpdateAttributeAsync(person.Value.Value, attr, attr_schema.Protected);

            // Only string values reach the search index, so numbers, dates and booleans leave it
            // untouched.
            if (value.IsString)
            {
                // With no earlier string to remove, the value is added fresh: for example, a first
                // value, or a previous value that was a number, leads to SetIndex. Old "Berlin"
                // changed to "Munich" goes to ReplaceIndex instead.
                if (is_new || oldAttr == null || !oldAttr.Value.IsString)
                {
                    person.Value.Source.SetIndex(IndexSource.Persons, parsed_id, value.AsString, attr_schema.Protected, false, args);
                }
                else
                {
                    person.Value.Source.ReplaceIndex(IndexSource.Persons, parsed_id, oldAttr.Value.AsString, value.AsString, attr_schema.Protected, args);
                }
            }

            await args.Connection.Send(new EditAccept(Id, Key, EditTarget.Attribute)).ConfigureAwait(false);
        }

        /// <summary>
        /// Converts the client JSON into a BSON value matching the schema type, or returns null
        /// when it does not fit; any type not listed also falls through to null.
        /// </summary>
        BsonValue ToBson(SchemaAttributeType type, JsonElement json)
        {
            switch (type)
            {
                case SchemaAttributeType.DateTime:
                    // DateTime accepts only a JSON string that TryGetDateTime can parse; a numeric
                    // timestamp is rejected.
                    if (json.ValueKind == JsonValueKind.String && json.TryGetDateTime(out var dt))
                    {
                        return new BsonValue(dt);
                    }
                    break;
                case SchemaAttributeType.SingleLine:
                    if (json.ValueKind == JsonValueKind.String)
                    {
                        var str = json.GetString();
                        if(str != null)
                        {
                            return new BsonValue(str);
                        }
                    }
                    break;
                // MultiLine is validated exactly like SingleLine; line breaks are not checked
                // either way.
                case SchemaAttributeType.MultiLine:
                    if (json.ValueKind == JsonValueKind.String)
                    {
                        var str = json.GetString();
                        if (str != null)
                        {
                            return new BsonValue(str);
                        }
                    }
                    break;
                case SchemaAttributeType.Number:
                    // Any JSON number is stored as a double, so 3 becomes 3.0.
                    if (json.ValueKind == JsonValueKind.Number && json.TryGetDouble(out var d))
                    {
                        return new BsonValue(d);
                    }
                    break;
                case SchemaAttributeType.Int:
                    // Int needs a whole number within long range: 42 passes, while 42.5 or an
                    // oversized value fails TryGetInt64 and yields null.
                    if (json.ValueKind == JsonValueKind.Number && json.TryGetInt64(out var i))
                    {
                        return new BsonValue(i);
                    }
                    break;
                case SchemaAttributeType.Bool:
                    // Only JSON literals true and false are accepted; the string "true" is
                    // rejected.
                    if (json.ValueKind == JsonValueKind.True)
                    {
                        return new BsonValue(true);
                    }
                    if (json.ValueKind == JsonValueKind.False)
                    {
                        return new BsonValue(false);
                    }
                    break;
            }
            return null;
        }

        public override void ReadJsonContent(JsonElement json)
        {
            // GetProperty throws if "id" or "key" is missing; a JSON null becomes an empty string,
            // which then fails id parsing or key lookup.
            Id = json.GetProperty("id").GetString() ?? "";
            Key = json.GetProperty("key").GetString() ?? "";
            Value = json.GetProperty("value");
        }
    }
}
