/*
 * Handles a client request to edit, delete or restore an interview. Execute loads the interview by
 * id and applies only the fields that were sent (time, location, interviewer), sending an
 * EditAccept for each. It then sets Deleted from the request, saves, and for deletions re-indexes
 * and broadcasts a notification. A final EditAccept with no key closes the request.
 */
using Dacryptero;
using Dacryptero.Notifications;
using Dacryptero.Web.Events.Send;
using System;
using System.Threading.Tasks;
using System.Text.Json;
using Dacryptero.Data;
using LiteDB;
using Dacryptero.DB;
using Serilog;

namespace Dacryptero.Web.Events.Receive
{
    public class EditInterviewSend : ReceiveBase
    {
        public string Id { get; private set; } = "";
        /// <summary>
        /// Because Deleted is assigned unconditionally from this flag, a request without "delete"
        /// marks the interview as not deleted, restoring a deleted one.
        /// </summary>
        public bool Delete { get; private set; } = false;
        public DateTime? Time { get; private set; }
        public string? Location { get; private set; }
        public string? Interviewer { get; private set; }

        public override async Task Execute(ExecuteArgs args)
        {
            // parse id
            var parsed_id = Id.ToObjectId();
            if (parsed_id == null)
            {
                await args.Connection.Send(new EditDenied(Id, null, EditTarget.Interview, EditDeniedReason.IdNotFound, "invalid id")).ConfigureAwait(false);
                return;
            }

            // search interview
            var p = await args.Data.GetInterviewAsync(parsed_id).ConfigureAwait(false);
            if (p == null)
            {
                await args.Connection.Send(new EditDenied(Id, null, EditTarget.Interview, EditDeniedReason.IdNotFound, "id does not exists")).ConfigureAwait(false);
                return;
            }
            var interview = p.Value.Value;

            // The per-field accept is sent before the interview is saved further down.
            if (Time != null)
            {
                interview.Time = Time.Value;

                await args.Connection.Send(new EditAccept(Id, "time", EditTarget.Interview)).ConfigureAwait(false);
            }

            if (Location != null)
            {
                // The index swap must run before the assignment, since it needs the old location
                // to remove.
                p.Value.Source.ReplaceIndex(IndexSource.Interviews, parsed_id, interview.Location, Location, true, args);
                interview.Location = Location;

                await args.Connection.Send(new EditAccept(Id, "location", EditTarget.Interview)).ConfigureAwait(false);
            }

            if (Interviewer != null)
            {
                // Passes true in the position where EditAttributeSend passes the attribute's
                // Protected flag.
                p.Value.Source.ReplaceIndex(IndexSource.Interviews, parsed_id, interview.Interviewer, Interviewer, true, args);
                interview.Interviewer = Interviewer;

                await args.Connection.Send(new EditAccept(Id, "interviewer", EditTarget.Interview)).ConfigureAwait(false);
            }

            // toggle deleted
            interview.Deleted = Delete;

            // save
            await p.Value.Source.UpdateInterviewAsync(p.Value.Value).ConfigureAwait(false);

            // if deleted, update index and notify
            if (Delete)
            {
                // Re-indexes the whole interview after the delete flag has been saved.
                interview.PerformIndex(p.Value.Source, true, args);

                args.SendGlobalNotification(new Notification()
                {
                    Image = "/img/svgrepo/essential-set-2/garbage-51844.svg",
                    Title = "Interview deleted",
                    Description = interview.Location + " with " + interview.Interviewer + " deleted",
                    Close = DateTime.UtcNow.AddSeconds(15)
                });
            }

            // finish
            await args.Connection.Send(new EditAccept(Id, null, EditTarget.Interview)).ConfigureAwait(false);
        }

        public override void ReadJsonContent(JsonElement json)
        {
            Id = json.GetProperty("id").GetString() ?? "";
            Delete = json.TryGetProperty("delete", out var e) ?  e.GetBoolean() : false;
            // Time is read only when sent as a string; GetDateTime throws on a string it cannot
            // parse.
            Time = (json.TryGetProperty("time", out e) && e.ValueKind == JsonValueKind.String) ? e.GetDateTime() : null;
            // A JSON null location reads as null and is treated as not sent.
            Location = json.TryGetProperty("location", out e) ? e.GetString() : null;
            Interviewer = json.TryGetProperty("interviewer", out e) ? e.GetString() : null;
        }
    }
}
