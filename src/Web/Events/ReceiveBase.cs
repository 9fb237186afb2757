/*
 * Defines client messages. The Events table maps each "$type" name to a factory, and the
 * connection creates a fresh instance per message, fills it with ReadJsonContent and then runs
 * Execute.
 */
using System.Text.Json;
using Dacryptero.Web.Events.Receive;

namespace Dacryptero.Web.Events
{
    /// <summary>
    /// A message from the client; its "$type" names the class.
    /// </summary>
    public abstract class ReceiveBase
    {
        /// <summary>
        /// Keys come from nameof, so renaming a class changes the name the client must send; a type
        /// missing here is rejected as unknown.
        /// </summary>
        public static Dictionary<string, Func<ReceiveBase>> Events { get; } = new()
        {
            [nameof(AccountLogin)] = () => new AccountLogin(),
            [nameof(AccountRegister)] = () => new AccountRegister(),
            [nameof(EditAttributeSend)] = () => new EditAttributeSend(),
            [nameof(EditInterviewSend)] = () => new EditInterviewSend(),
            [nameof(EditPersonSend)] = () => new EditPersonSend(),
            [nameof(FidoReceive)] = () => new FidoReceive(),
            [nameof(SearchSend)] = () => new SearchSend(),
        };

        public abstract void ReadJsonContent(JsonElement json);

        public abstract Task Execute(ExecuteArgs args);
    }
}
