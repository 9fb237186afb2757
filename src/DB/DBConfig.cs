using System.Text.Json;
using System.Text.Json.Serialization;
using Fido2NetLib.Objects;

namespace Dacryptero.DB
{
    /// <summary>
    /// The config.json of a database folder.
    /// </summary>
    public class DBConfig
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// A key of SchemaCollection.Schemas.
        /// </summary>
        public string RoleSchema { get; set; } = "";

        /// <summary>
        /// SHA-512 of the database key.
        /// </summary>
        public ReadOnlyMemory<byte> RecoveryKeyHash { get; set; }

        public List<DBAccess> Access { get; set; } = new();

        [JsonIgnore]
        public string Folder { get; set; } = "";

        public async Task SaveAsync()
        {
            Directory.CreateDirectory(this.Folder);
            await System.IO.File.WriteAllBytesAsync(Path.Combine(this.Folder, "config.json"), JsonSerializer.SerializeToUtf8Bytes(this)).ConfigureAwait(false);
        }

        public static async Task<DBConfig> LoadAsync(string folder)
        {
            var config = JsonSerializer.Deserialize<DBConfig>(await System.IO.File.ReadAllBytesAsync(Path.Combine(folder, "config.json")).ConfigureAwait(false))!;
            config.Folder = folder;
            return config;
        }
    }

    public class DBAccess
    {
        public string Username { get; set; } = "";

        public PublicKeyCredentialDescriptor FidoDescriptor { get; set; } = null!;

        public ReadOnlyMemory<byte> FidoUserHandle { get; set; }

        public ReadOnlyMemory<byte> FidoPublicKey { get; set; }

        public uint FidoCounter { get; set; }

        public ReadOnlyMemory<byte> EncSalt { get; set; }

        /// <summary>
        /// The database key, encrypted with AES from PBKDF2-SHA256 of the password and EncSalt.
        /// </summary>
        public ReadOnlyMemory<byte> EncKey { get; set; }
    }
}
