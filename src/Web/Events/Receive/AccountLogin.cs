/*
 * Handles a sign-in request by finding every loaded database with an access entry for the
 * username. If there is any, it stores a new login flow on the connection and sends the client its
 * FIDO options. Otherwise it reports "unknown username" both as a notification and as a
 * FidoResult.
 */
using System.Text.Json;
using Dacryptero.DB;
using Dacryptero.Notifications;
using Dacryptero.Session.Fido;
using Dacryptero.Web.Events.Send;

namespace Dacryptero.Web.Events.Receive
{
    /// <summary>
    /// Starts the sign-in with a security key to every database that has an account of this username.
    /// </summary>
    public class AccountLogin : ReceiveBase
    {
        public string Username { get; private set; } = "";
        public string Password { get; private set; } = "";
        public bool Unlock { get; private set; }

        public override async Task Execute(ExecuteArgs args)
        {
            var controllers = DBController.Controllers.Values.Where(x => x.Config.Access.Any(a => a.Username == Username)).ToList();
            if (controllers.Count == 0)
            {
                args.SendNotification(Notification.Error("login failed", "unknown username"));
                await args.Connection.Send(new FidoResult("unknown username")).ConfigureAwait(false);
                return;
            }

            var preLogin = new PreLoginUser(args.Connection, args.Configuration, Username, controllers, Unlock);
            // One pair per matching access entry, so a username listed twice in one database
            // yields two pairs, both offered to the login flow.
            var access = controllers.SelectMany(c => c.Config.Access.Where(a => a.Username == Username).Select(a => (c, a))).ToList();
            var login = new LoginUser(preLogin, access, this);
            // Replaces any flow already pending on this connection.
            args.Connection.FidoLogin = login;
            await args.Connection.Send(new FidoRequest(login.GetMessage())).ConfigureAwait(false);
        }

        public override void ReadJsonContent(JsonElement json)
        {
            // username and password must be present, because GetProperty throws when they are
            // missing and the connection reports that as an error; a JSON null becomes an empty
            // string.
            Username = json.GetProperty("username").GetString() ?? "";
            Password = json.GetProperty("password").GetString() ?? "";
            // Optional and false when absent; a value that is not a boolean throws.
            Unlock = json.TryGetProperty("unlock", out var e) && e.GetBoolean();
        }
    }
}
