// Stands in for a FIDO security key together with the browser's WebAuthn call
// (navigator.credentials.create / get): one P-256 credential, "none" attestation, signed assertions.
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs
{
    public class SoftwareAuthenticator
    {
        private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private readonly byte[] credentialId = RandomNumberGenerator.GetBytes(16);
        private uint signCount;
        private string? userHandle;

        /// <summary>
        /// Whatever Origin holds goes into the client data, whereas a browser reports the origin of
        /// the calling page.
        /// </summary>
        public string Origin { get; set; } = "http://localhost:8015";

        /// <summary>Answers CredentialCreateOptions.ToJson() as the browser's PublicKeyCredential.</summary>
        public JsonObject Register(JsonElement options)
        {
            userHandle = options.GetProperty("user").GetProperty("id").GetString();
            string rpId = options.GetProperty("rp").GetProperty("id").GetString()!;
            ECParameters p = key.ExportParameters(false);

            var cose = new CborWriter(CborConformanceMode.Ctap2Canonical);
            cose.WriteStartMap(5);
            cose.WriteInt32(1); cose.WriteInt32(2);    // kty: EC2
            cose.WriteInt32(3); cose.WriteInt32(-7);   // alg: ES256
            cose.WriteInt32(-1); cose.WriteInt32(1);   // crv: P-256
            cose.WriteInt32(-2); cose.WriteByteString(p.Q.X!);
            cose.WriteInt32(-3); cose.WriteByteString(p.Q.Y!);
            cose.WriteEndMap();

            // Flags 0x45 here and 0x05 in Login claim user presence and verification without any
            // gesture, whereas a real key waits for a touch or PIN.
            byte[] authData = [
                .. AuthDataHead(rpId, 0x45),
                .. new byte[16],                        // AAGUID
                (byte)(credentialId.Length >> 8), (byte)credentialId.Length,
                .. credentialId,
                .. cose.Encode()];

            var att = new CborWriter(CborConformanceMode.Ctap2Canonical);
            att.WriteStartMap(3);
            att.WriteTextString("fmt"); att.WriteTextString("none");
            att.WriteTextString("attStmt"); att.WriteStartMap(0); att.WriteEndMap();
            att.WriteTextString("authData"); att.WriteByteString(authData);
            att.WriteEndMap();

            return Credential(new JsonObject
            {
                ["clientDataJSON"] = B64(ClientData("webauthn.create", options)),
                ["attestationObject"] = B64(att.Encode()),
            });
        }

        /// <summary>Answers AssertionOptions.ToJson() as the browser's PublicKeyCredential.</summary>
        public JsonObject Login(JsonElement options)
        {
            // Options such as allowCredentials are not read and the single credential always
            // answers, whereas a browser fails when no allowed credential is present.
            signCount++;
            byte[] clientData = ClientData("webauthn.get", options);
            byte[] authData = AuthDataHead(options.GetProperty("rpId").GetString()!, 0x05);
            byte[] signature = key.SignData([.. authData, .. SHA256.HashData(clientData)],
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

            return Credential(new JsonObject
            {
                ["clientDataJSON"] = B64(clientData),
                ["authenticatorData"] = B64(authData),
                ["signature"] = B64(signature),
                ["userHandle"] = userHandle,
            });
        }

        // SHA256(rpId) | flags | signCount (big endian)
        private byte[] AuthDataHead(string rpId, byte flags)
        {
            byte[] head = [.. SHA256.HashData(Encoding.UTF8.GetBytes(rpId)), flags, 0, 0, 0, 0];
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(33), signCount);
            return head;
        }

        private byte[] ClientData(string type, JsonElement options) =>
            Encoding.UTF8.GetBytes(new JsonObject
            {
                ["type"] = type,
                ["challenge"] = options.GetProperty("challenge").GetString(),
                ["origin"] = Origin,
                ["crossOrigin"] = false,
            }.ToJsonString());

        private JsonObject Credential(JsonObject response) => new()
        {
            ["id"] = B64(credentialId),
            ["rawId"] = B64(credentialId),
            ["type"] = "public-key",
            ["response"] = response,
            ["clientExtensionResults"] = new JsonObject(),
        };

        private static string B64(byte[] data) => Base64Url.EncodeToString(data);
    }
}
