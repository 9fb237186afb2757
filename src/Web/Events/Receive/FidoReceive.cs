/*
 * Finishes a FIDO login or registration step already pending on the connection. Execute needs an
 * active FidoLogin and a method of "login" or "register". It passes the raw value to
 * ValidateResult, which returns null on success or an error message. Any failure raises an error
 * notification and sends a FidoResult carrying the message; success sends an empty FidoResult.
 */
using Dacryptero.Notifications;
using Dacryptero.Web.Events.Send;
using Serilog;
using System;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dacryptero.Web.Events.Receive
{
    public class FidoReceive : ReceiveBase
    {
        public string Method { get; private set; } = "";
        public JsonElement Value { get; private set; }

        public override async Task Execute(ExecuteArgs args)
        {
            if(args.Connection.FidoLogin == null)
            {
                args.SendNotification(Notification.Error("login failed", "there is no active login process"));
                await args.Connection.Send(new FidoResult("there is no active login process")).ConfigureAwait(false);
                return;
            }

            // Both accepted methods go to the same ValidateResult call; the method only names the
            // notification.
            if(Method != "login" && Method != "register")
            {
                args.SendNotification(Notification.Error("login failed", "invalid method"));
                await args.Connection.Send(new FidoResult("invalid method: " + Method)).ConfigureAwait(false);
                return;
            }

            string? res;
            try
            {
                res = await args.Connection.FidoLogin.ValidateResult(Value).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Fatal(e, "error during validation");
                res = "fatal error during validation";
            }
            if(res != null)
            {
                args.SendNotification(Notification.Error(Method + " failed", res));
                await args.Connection.Send(new FidoResult("validation error: " + res)).ConfigureAwait(false);
                return;
            }

            // A FidoResult without a message signals success.
            await args.Connection.Send(new FidoResult()).ConfigureAwait(false);
        }

        public override void ReadJsonContent(JsonElement json)
        {
            Method = json.GetProperty("method").GetString() ?? "";
            Value = json.GetProperty("value");
        }
    }
}
