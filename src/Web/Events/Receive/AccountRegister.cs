/*
 * Handles a registration request by choosing one of three paths by database name. It adds an
 * account to a database this connection has unlocked, creates a database whose name is not loaded,
 * or refuses a loaded database that is not unlocked here. On the first two paths it stores the
 * flow on the connection and sends the FIDO options.
 */
using System.Text.Json;
using Dacryptero.DB;
using Dacryptero.Notifications;
using Dacryptero.Session.Fido;
using Dacryptero.Web.Events.Send;

namespace Dacryptero.Web.Events.Receive
{
    /// <summary>
    /// Starts the registration of a security key: a new database, or another account on a database unlocked here.
    /// </summary>
    public class AccountRegister : ReceiveBase
    {
        public string Username { get; private set; } = "";
        public string Password { get; private set; } = "";
        public string Database { get; private set; } = "";
        public string Schema { get; private set; } = "";

        public override async Task Execute(ExecuteArgs args)
        {
            RegisterUserBase user;
            // Checked first, so a name unlocked here takes the add-account path even though it is
            // also present in DBController.Controllers.
            if (args.Connection.UnlockedDBs.TryGetValue(Database, out var unlocked))
            {
                user = new RegisterUnlockedDatabaseUser(args.Connection, args.Configuration, this, unlocked);
            }
            else if (!DBController.Controllers.ContainsKey(Database))
            {
                user = new RegisterNewDatabaseUser(args.Connection, args.Configuration, this);
            }
            else
            {
                args.SendNotification(Notification.Error("register failed", "the database " + Database + " exists and is not unlocked"));
                await args.Connection.Send(new FidoResult("database exists")).ConfigureAwait(false);
                return;
            }

            args.Connection.FidoLogin = user;
            await args.Connection.Send(new FidoRequest(user.GetMessage())).ConfigureAwait(false);
        }

        public override void ReadJsonContent(JsonElement json)
        {
            Username = json.GetProperty("username").GetString() ?? "";
            Password = json.GetProperty("password").GetString() ?? "";
            Database = json.GetProperty("database").GetString() ?? "";
            // schema is optional and defaults to empty; username, password and database are
            // required.
            Schema = json.TryGetProperty("schema", out var e) ? e.GetString() ?? "" : "";
        }
    }
}
