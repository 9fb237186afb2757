/*
 * Builds the access entry for a newly registered FIDO2 credential. The database key is encrypted
 * with AES-CBC, using a key and IV derived from the account password with PBKDF2 over a fresh
 * salt. RegisterNewDatabaseUser creates a random database key, saves a new database config with
 * that entry, opens and registers the controller, and sends the recovery key to the client as hex.
 * RegisterUnlockedDatabaseUser encrypts the key of a database already unlocked on this connection
 * and adds the entry to that database's config.
 */
using System.Security.Cryptography;
using Dacryptero.DB;
using Dacryptero.DB.Creation;
using Dacryptero.Notifications;
using Dacryptero.Web;
using Dacryptero.Web.Events.Receive;
using Dacryptero.Web.Events.Send;
using Fido2NetLib;
using Fido2NetLib.Objects;

namespace Dacryptero.Session.Fido;

public abstract partial class RegisterUserBase
{
    /// <summary>
    /// The access entry of the new credential, with the database key encrypted the way LoginUser decrypts it.
    /// </summary>
    protected DBAccess CreateAccess(RegisteredPublicKeyCredential credential)
    {
        // Each access entry gets its own 32-byte salt, which is stored as EncSalt so the same key
        // can be derived again.
        var salt = RandomNumberGenerator.GetBytes(32);
        // 32 bytes of AES key, then 16 of IV, as LoginUser reads them
        var derived = Rfc2898DeriveBytes.Pbkdf2(Account.Password, salt, 10000, HashAlgorithmName.SHA256, 48);
        using Aes aes = Aes.Create();
        // The last 16 derived bytes are passed as the IV in EncryptCbc below.
        aes.Key = derived[..32];

        // For the 32-byte key of a new database, zero padding adds nothing, because 32 is a
        // multiple of AES's 16-byte block.
        return new DBAccess
        {
            Username = Account.Username,
            FidoDescriptor = new PublicKeyCredentialDescriptor(credential.Id),
            FidoUserHandle = User.Id,
            FidoPublicKey = credential.PublicKey,
            FidoCounter = credential.SignCount,
            EncSalt = salt,
            EncKey = aes.EncryptCbc(GetDatabaseKey().Span, derived.AsSpan(32), PaddingMode.Zeros),
        };
    }
}

/// <summary>
/// Registers the first account of a new database.
/// </summary>
public class RegisterNewDatabaseUser : RegisterUserBase
{
    /// <summary>
    /// Each registration creates a new random 32-byte database key.
    /// </summary>
    readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public RegisterNewDatabaseUser(WebSocketConnection connection, Fido2Configuration configuration, AccountRegister account)
        : base(connection, configuration, account)
    {
    }

    protected override ReadOnlyMemory<byte> GetDatabaseKey() => key;

    protected override async Task AddAccount(DBAccess access)
    {
        // The config keeps only the SHA-512 hash of the recovery key; the key itself is encrypted
        // in the access entry.
        var config = new DBConfig
        {
            Name = Account.Database,
            RoleSchema = Account.Schema,
            RecoveryKeyHash = SHA512.HashData(key),
            Access = { access },
            Folder = Path.Combine(DBController.DataFolder, Account.Database),
        };
        // The config is saved before the controller is built from it.
        await config.SaveAsync().ConfigureAwait(false);
        var controller = new DBSingleController(config);
        // The controller is opened with the new key, then made known globally and to this session.
        controller.Decrypt(key, true);
        DBController.Add(controller);
        Connection.Session.AddController(controller);
        Connection.Session.Usernames.Add(Account.Username);

        // This hex string is the recovery key that the "generate" command takes.
        await Connection.Send(new Notification
        {
            Title = "Recovery key of " + config.Name,
            Description = Convert.ToHexString(key),
        }).ConfigureAwait(false);
        await Connection.Send(new InfoSend(Connection)).ConfigureAwait(false);
    }
}

/// <summary>
/// Adds an account to a database unlocked on this connection.
/// </summary>
public class RegisterUnlockedDatabaseUser : RegisterUserBase
{
    public UnlockedDBInfo Unlocked { get; }

    public RegisterUnlockedDatabaseUser(WebSocketConnection connection, Fido2Configuration configuration, AccountRegister account, UnlockedDBInfo unlocked)
        : base(connection, configuration, account)
    {
        Unlocked = unlocked;
    }

    protected override ReadOnlyMemory<byte> GetDatabaseKey() => Unlocked.Key;

    protected override async Task AddAccount(DBAccess access)
    {
        // The entry is added to the config in memory and then saved.
        Unlocked.Controller.Config.Access.Add(access);
        await Unlocked.Controller.Config.SaveAsync().ConfigureAwait(false);
    }
}
