/*
 * Runs FIDO2 credential registration for a new account. The constructor creates a user with a
 * random Guid id and builds creation options, and GetMessage sends them as a "register" message.
 * ValidateResult verifies the returned attestation and passes the resulting DBAccess to the
 * subclass through AddAccount.
 */
using System.Text.Json;
using Dacryptero.DB;
using Dacryptero.Web;
using Fido2NetLib;
using Fido2NetLib.Objects;
using LiteDB;

namespace Dacryptero.Session.Fido;

using Dacryptero.Web.Events.Receive;

using System.Security.Cryptography;

public abstract partial class RegisterUserBase : UserBase
{
    public AccountRegister Account { get; }
    public Fido2User User { get; }
    public Guid UserId { get; }
    public CredentialCreateOptions CredentialCreateOptions { get; }

    public RegisterUserBase(WebSocketConnection connection, Fido2Configuration configuration, AccountRegister account)
        : base(connection, configuration)
    {
        Account = account;
        // The id is a fresh Guid, so registering the same username twice gives two distinct FIDO2
        // users; UserId keeps the Guid form of the same bytes.
        User = new Fido2User()
        {
            DisplayName = Account.Username,
            Name = Account.Username,
            Id = (UserId = Guid.NewGuid()).ToByteArray(),
        };
        // Asks for a roaming authenticator without a resident key, with user verification
        // preferred and indirect attestation; no existing credentials are excluded and the
        // library's default algorithms are offered.
        CredentialCreateOptions = CredentialCreateOptions.Create(
            Configuration,
            Challenge.ToArray(),
            User,
            new AuthenticatorSelection
            {
                AuthenticatorAttachment = AuthenticatorAttachment.CrossPlatform,
                RequireResidentKey = false,
                UserVerification = UserVerificationRequirement.Preferred
            },
            AttestationConveyancePreference.Indirect,
            new List<PublicKeyCredentialDescriptor>(),
            new AuthenticationExtensionsClientInputs(),
            PubKeyCredParam.Defaults
        );
    }

    public override (string Type, JsonElement Data) GetMessage()
    {
        var str = CredentialCreateOptions.ToJson();
        return ("register", JsonDocument.Parse(str).RootElement);
    }

    public override async Task<string?> ValidateResult(JsonElement data)
    {
        var fido2 = new Fido2(Configuration);

        var credentialDataRaw = Converter.GetAuthenticatorAttestationRawResponse(data);

        if (credentialDataRaw == null)
        {
            return "cannot parse attestation";
        }

        RegisteredPublicKeyCredential success;
        try
        {
            // Checks the attestation against the options sent earlier; the uniqueness callback
            // accepts every credential id.
            success = await fido2.MakeNewCredentialAsync(new MakeNewCredentialParams
            {
                AttestationResponse = credentialDataRaw,
                OriginalOptions = CredentialCreateOptions,
                IsCredentialIdUniqueToUserCallback = (_, _) => Task.FromResult(true)
            });
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Cannot verify attestation");
            return $"cannot verify attestation\n" + $"{e.GetType()}: {e.Message}";
        }

        // Only a verified credential reaches here; CreateAccess turns it into a DBAccess, which
        // the subclass stores.
        await AddAccount(CreateAccess(success));
        return null;
    }

    protected abstract Task AddAccount(DBAccess access);
    protected abstract ReadOnlyMemory<byte> GetDatabaseKey();
}
