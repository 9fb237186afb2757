/*
 * Handles a client request to edit or delete a person. Execute rejects unknown and already deleted
 * persons, so this path cannot restore one. Name and Contact are applied only while the
 * confidential data is loaded, each with its own EditAccept. The handler then stores the delete
 * flag and saves. On deletion it removes the person from their interview, re-indexes the person
 * and broadcasts a notification before the final EditAccept.
 */
using Dacryptero;
using Dacryptero.Data;
using Dacryptero.Notifications;
using Dacryptero.Web.Events.Send;
using System;
using System.Threading.Tasks;
using System.Text.Json;

namespace Dacryptero.Web.Events.Receive
{
    public class EditPersonSend : ReceiveBase
    {
        public string Id { get; private set; } = "";
        /// <summary>
        /// Required in the request: ReadJsonContent throws if "delete" is absent.
        /// </summary>
        public bool Delete { get; private set; } = false;
        public string? Name { get; private set; } = null;
        public string? Contact { get; private set; } = null;

        public override async Task Execute(ExecuteArgs args)
        {
            // parse id
            var parsed_id = Id.ToObjectId();
            if (parsed_id == null)
            {
                await args.Connection.Send(new EditDenied(Id, null, EditTarget.Person, EditDeniedReason.IdNotFound, "invalid id")).ConfigureAwait(false);
                return;
            }

            // search person
            var p = await args.Data.GetPersonAsync(parsed_id).ConfigureAwait(false);
            if (p == null)
            {
                await args.Connection.Send(new EditDenied(Id, null, EditTarget.Person, EditDeniedReason.IdNotFound, "id does not exists")).ConfigureAwait(false);
                return;
            }
            var data = p.Value.Value;
            if(data.Deleted)
            {
                await args.Connection.Send(new EditDenied(Id, null, EditTarget.Person, EditDeniedReason.Generic, "person is deleted")).ConfigureAwait(false);
                return;
            }

            // edit conf data
            if (data.ConfData != null)
            {
                // replace name
                if (Name != null)
                {
                    // The old name is needed by ReplaceIndex, so the index is updated before the
                    // field is overwritten.
                    p.Value.Source.ReplaceIndex(IndexSource.Persons, parsed_id, data.ConfData.Name, Name, true, args);
                    data.ConfData.Name = Name;

                    await args.Connection.Send(new EditAccept(Id, "name", EditTarget.Person)).ConfigureAwait(false);
                }

                // replace contact
                if (Contact != null)
                {
                    p.Value.Source.ReplaceIndex(IndexSource.Persons, parsed_id, data.ConfData.Contact, Contact, true, args);
                    data.ConfData.Contact = Contact;

                    await args.Connection.Send(new EditAccept(Id, "contact", EditTarget.Person)).ConfigureAwait(false);
                }
            }

            // toggle deleted
            p.Value.Value.Deleted = Delete;

            // save
            await p.Value.Source.UpdatePersonAsync(p.Value.Value).ConfigureAwait(false);

            // if deleted, detach from interview, update index and notify
            if(Delete)
            {
                // remove from interview
                if(data.ConfData != null)
                {
                    var interview = await p.Value.Source.GetInterviewAsync(data.ConfData.Interview.Id).ConfigureAwait(false);
                    if (interview != null)
                    {
                        // Drops this person's id from the interview's person list and saves the
                        // interview separately from the person.
                        interview.Value.Value.Person.Remove(data.Id);
                        await p.Value.Source.UpdateInterviewAsync(interview.Value.Value).ConfigureAwait(false);
                    }
                }

                // index
                data.PerformIndex(p.Value.Source, true, false, args);

                // notification
                args.SendGlobalNotification(new Notification()
                {
                    Image = "/img/svgrepo/essential-set-2/garbage-51844.svg",
                    Title = "Person deleted",
                    Description = (data.ConfData?.Name ?? data.Id.ToString()) + " deleted",
                    Close = DateTime.UtcNow.AddSeconds(15)
                });
            }

            // finish
            await args.Connection.Send(new EditAccept(Id, null, EditTarget.Person)).ConfigureAwait(false);
        }

        public override void ReadJsonContent(JsonElement json)
        {
            Id = json.GetProperty("id").GetString() ?? "";
            Delete = json.GetProperty("delete").GetBoolean();
            // A JSON null name or contact reads as null and is treated as not sent.
            Name = json.TryGetProperty("name", out var e) ? e.GetString() : null;
            Contact = json.TryGetProperty("contact", out e) ? e.GetString() : null;
        }
    }
}
