/*
 * Runs the second step of a FIDO2 login for databases whose access entries were gathered after a
 * PreLoginUser step. The constructor builds assertion options that cover each listed credential,
 * and GetMessage sends them to the client. ValidateResult checks the returned assertion against
 * each matching access entry and saves the new signature counter. The password-derived key then
 * either decrypts the database key into the connection's unlocked set or opens the database into
 * the session, depending on PreLogin.UnlockDatabase.
 */
using Dacryptero.DB;
using Dacryptero.DB.Creation;
using Dacryptero.Web;
using Dacryptero.Web.Events.Receive;
using Dacryptero.Web.Events.Send;
using Fido2NetLib;
using Fido2NetLib.Objects;
using LiteDB;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dacryptero.Session.Fido;

public class LoginUser : UserBase
{
    public List<(DBSingleController Controller, DBAccess Access)> Access { get; }
    public AssertionOptions AssertionOptions { get; }
    public PreLoginUser PreLogin { get; }
    public AccountLogin Login { get; }

    public LoginUser(PreLoginUser preLogin, List<(DBSingleController Controller, DBAccess Access)> access, AccountLogin login)
        : this(preLogin.Connection, preLogin.Configuration, access, preLogin, login)
    {
    }

    public LoginUser(WebSocketConnection connection, Fido2Configuration configuration, List<(DBSingleController Controller, DBAccess Access)> access, PreLoginUser preLogin, AccountLogin login)
        : base(connection, configuration)
    {
        Access = access;
        PreLogin = preLogin;
        Login = login;

        var fido2 = new Fido2(Configuration);

        AssertionOptions = fido2.GetAssertionOptions(
            Access.Select(x => x.Access.FidoDescriptor).ToArray(),
            UserVerificationRequirement.Preferred
        );
        // Replaces the challenge the library generated with the session's Challenge bytes;
        // VerifyAsync later checks the client's signed challenge against this same
        // AssertionOptions object.
        AssertionOptions.Challenge = Challenge.ToArray();
    }

    public override (string Type, JsonElement Data) GetMessage()
    {
        var str = AssertionOptions.ToJson();
        // The options are round-tripped through JSON text so they can be carried as a JsonElement
        // under the "login" type.
        return ("login", JsonDocument.Parse(str).RootElement);
    }

    public override async Task<string?> ValidateResult(JsonElement data)
    {
        var fido2 = new Fido2(Configuration);

        var credentialDataRaw = Converter.GetAuthenticatorAssertionRawResponse(data);

        if (credentialDataRaw == null)
        {
            return "Cannot parse assertion data";
        }

        AuthenticatorAssertionResponse resp;
        try
        {
            resp = AuthenticatorAssertionResponse.Parse(credentialDataRaw);
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Cannot verify assertion");
            return $"cannot verify assertion\n" + $"{e.GetType()}: {e.Message}";
        }

        var origin = new Uri(resp.Origin);
        var host = origin.Host;
        if (host != AssertionOptions.RpId)
        {
            return "wrong host provided";
        }

        var userHandle = resp.UserHandle;
        // An empty user handle is treated like a missing one, so every access entry is tried
        // instead of none matching.
        if (userHandle?.Length == 0)
        {
            userHandle = null;
        }

        var found = false;

        var sb = new StringBuilder();
        // Errors are collected per database rather than stopping at the first one, so one failing
        // database does not keep the others from being unlocked or opened.
        foreach (var (controller, access) in Access)
        {
            if (userHandle != null)
            {
                if (!IsEqual(access.FidoUserHandle.Span, userHandle))
                {
                    continue;
                }
            }

            var val = await Validate(resp, controller, access);
            if (val != null)
            {
                sb.AppendLine($"[{controller.Config.Name}] {val}");
            }
            else
            {
                found = true;
            }
        }
        // The info message is sent whatever the outcome, after all entries have been handled.
        await Connection.Send(new InfoSend(Connection)).ConfigureAwait(false);
        // Any error text wins over a success elsewhere; "user handle not found" only results when
        // no entry matched the handle and so none was attempted.
        if (sb.Length > 0)
        {
            return sb.ToString();
        }
        else if (!found)
        {
            return "user handle not found";
        }
        return null;
    }

    private async Task<string?> Validate(AuthenticatorAssertionResponse resp, DBSingleController controller, DBAccess access)
    {
        try
        {
            var result = await resp.VerifyAsync(
                AssertionOptions,
                Configuration,
                access.FidoPublicKey.ToArray(),
                access.FidoCounter,
                (_, _) => Task.FromResult(true),
                null,
                null
            );
            // The new signature counter is persisted before the key step, so a later assertion is
            // compared against it even if decryption below fails.
            access.FidoCounter = result.SignCount;
            await controller.Config.SaveAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Cannot verify assertion");
            return $"cannot verify assertion ({controller.Config.Name})\n" + $"{e.GetType()}: {e.Message}";
        }

        if (PreLogin.UnlockDatabase)
        {
            return UnlockDatabase(resp, controller, access);
        }
        else
        {
            return OpenDatabase(resp, controller, access);
        }
    }

    private string? UnlockDatabase(AuthenticatorAssertionResponse resp, DBSingleController controller, DBAccess access)
    {
        // PBKDF2-SHA256 with 10000 rounds over the login password and the entry's salt; the two
        // GetBytes calls read consecutive output, giving a 32-byte AES key and then a 16-byte IV.
        using var rfc = new Rfc2898DeriveBytes(Login.Password, access.EncSalt.ToArray(), 10000, HashAlgorithmName.SHA256);
        using Aes aes = Aes.Create();

        aes.Key = rfc.GetBytes(32);
        aes.IV = rfc.GetBytes(16);
        aes.Padding = PaddingMode.Zeros;

        using var inputStream = new MemoryStream(access.EncKey.ToArray());

        using ICryptoTransform transform = aes.CreateDecryptor(aes.Key, aes.IV);
        using var cs = new CryptoStream(inputStream, transform, CryptoStreamMode.Read);
        using var os = new MemoryStream();
        cs.CopyTo(os);
        var key = os.ToArray();

        var hash = SHA512.HashData(key);
        var val = controller.Config.RecoveryKeyHash;
        // SHA-512 yields 64 bytes, so the length check plus StartsWith amounts to an exact match
        // with the stored hash.
        if (val.Length != hash.Length || !val.Span.StartsWith(hash))
        {
            return "critical security error: decrypted key doesn't match to database key. The access to the database could be lost!";
        }

        var info = new UnlockedDBInfo(controller, key);
        // Stores the decrypted key under the database name, replacing any earlier entry with the
        // same name.
        Connection.UnlockedDBs.AddOrUpdate(
            controller.Config.Name,
            (_) => info,
            (_, _) => info
        );
        return null;
    }

    private string? OpenDatabase(AuthenticatorAssertionResponse resp, DBSingleController controller, DBAccess access)
    {
        // An already open controller is not decrypted again, but it is still added to the session
        // along with the username.
        if (!controller.IsOpen)
        {
            using var rfc = new Rfc2898DeriveBytes(Login.Password, access.EncSalt.ToArray(), 10000, HashAlgorithmName.SHA256);
            using Aes aes = Aes.Create();

            aes.Key = rfc.GetBytes(32);
            aes.IV = rfc.GetBytes(16);
            aes.Padding = PaddingMode.Zeros;

            using var inputStream = new MemoryStream(access.EncKey.ToArray());

            using ICryptoTransform transform = aes.CreateDecryptor(aes.Key, aes.IV);
            using var cs = new CryptoStream(inputStream, transform, CryptoStreamMode.Read);
            using var os = new MemoryStream();
            cs.CopyTo(os);

            if (!controller.Decrypt(os.ToArray(), false))
            {
                return "critical security error: decrypted key doesn't match to database key. The access to the database could be lost!";
            }
        }
        Connection.Session.AddController(controller);
        Connection.Session.Usernames.Add(Login.Username);
        return null;
    }

    /// <summary>
    /// Byte-wise equality: lengths must match, then StartsWith compares every byte; for example,
    /// [1,2] against [1,2,3] fails at the length check.
    /// </summary>
    private static bool IsEqual(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }
        return left.StartsWith(right);
    }
}
