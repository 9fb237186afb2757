using System.Security.Cryptography;
using System.Text.Json;
using Dacryptero.Web;
using Fido2NetLib;

namespace Dacryptero.Session.Fido;

/// <summary>
/// One FIDO flow of a connection: the options to send, then the check of the client's answer.
/// </summary>
public abstract class UserBase
{
    public WebSocketConnection Connection { get; }
    public Fido2Configuration Configuration { get; }
    public ReadOnlyMemory<byte> Challenge { get; } = RandomNumberGenerator.GetBytes(32);

    protected UserBase(WebSocketConnection connection, Fido2Configuration configuration)
    {
        Connection = connection;
        Configuration = configuration;
    }

    public abstract (string Type, JsonElement Data) GetMessage();

    /// <summary>
    /// null on success, else the reason.
    /// </summary>
    public abstract Task<string?> ValidateResult(JsonElement data);
}

/// <summary>
/// Reads the JSON of the browser's WebAuthn credential.
/// </summary>
public static class Converter
{
    public static AuthenticatorAttestationRawResponse? GetAuthenticatorAttestationRawResponse(JsonElement json) => Read<AuthenticatorAttestationRawResponse>(json);

    public static AuthenticatorAssertionRawResponse? GetAuthenticatorAssertionRawResponse(JsonElement json) => Read<AuthenticatorAssertionRawResponse>(json);

    static T? Read<T>(JsonElement json) where T : class
    {
        try
        {
            return json.Deserialize<T>();
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
