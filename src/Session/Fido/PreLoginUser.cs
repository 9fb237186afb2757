/*
 * Holds the result of the first login step: the account name, the candidate database controllers
 * and whether the login should unlock databases rather than open them. It cannot produce or check
 * a FIDO2 message itself, since both calls throw; LoginUser takes its connection, configuration
 * and UnlockDatabase flag from it.
 */
using System.Text.Json;
using Dacryptero.DB;
using Dacryptero.Web;
using Fido2NetLib;
using Fido2NetLib.Objects;

namespace Dacryptero.Session.Fido;

public class PreLoginUser : UserBase
{
    public string Name { get; }
    public List<DBSingleController> Controller { get; }
    public bool UnlockDatabase { get; }
    public PreLoginUser(WebSocketConnection connection, Fido2Configuration configuration, string name, List<DBSingleController> controller, bool unlockDatabase)
        : base(connection, configuration)
    {
        Name = name;
        Controller = controller;
        UnlockDatabase = unlockDatabase;
    }
    public override (string Type, JsonElement Data) GetMessage()
    {
        throw new NotSupportedException("Cannot perform second step before first");
    }

    public override Task<string?> ValidateResult(JsonElement data)
    {
        throw new NotSupportedException("Cannot perform second step before first");
    }
}
