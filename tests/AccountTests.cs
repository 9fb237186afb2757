/*
 * Integration tests that drive the WebSocket protocol against a shared server fixture, with
 * SoftwareAuthenticator as the security key. They cover error handling on the connection, the
 * files a registration creates, login with the saved signature counter, the refusal paths, and
 * adding a second account to an unlocked database. Each test registers its own database name. The
 * loaded databases stay in the static DBController.Controllers across tests, and registering a
 * name that is already loaded is refused.
 */
using System.Text.Json;
using Dacryptero.DB;
using Xunit;

namespace Dacryptero.Tests;

/// <summary>
/// Tests in one xunit collection run one after another, not in parallel.
/// </summary>
[Collection("server")]
public class AccountTests
{
    readonly ServerFixture server;

    public AccountTests(ServerFixture server) => this.server = server;

    [Fact]
    public async Task StartAnswersUnknownTypeWithErrorAndStaysConnected()
    {
        using var client = await server.ConnectAsync();
        await client.SendRawAsync("{\"$type\":\"Nope\"}");
        var error = await client.ExpectAsync("Notification");
        // The NotSupportedException message "unknown event type Nope" arrives as the
        // notification's description.
        Assert.Contains("Nope", error.GetProperty("description").GetString());
        await client.SendRawAsync("not json");
        // Unparsable text also gives a notification rather than closing the socket.
        await client.ExpectAsync("Notification");
        await client.SendAsync("SearchSend", new { query = "x" });
        // A new connection's session has no databases, so the search yields an empty results
        // array; getting an answer at all shows the connection survived both errors.
        Assert.Empty((await client.ExpectAsync("SearchResultSend")).GetProperty("results").EnumerateArray());
    }

    [Fact]
    public async Task RegisterCreatesEncryptedDatabase()
    {
        var (client, _, recovery) = await server.RegisterAsync("reg", "ann", "pw1");
        var info = client.Received.Single(x => x.GetProperty("$type").GetString() == "InfoSend");
        Assert.Equal("reg", info.GetProperty("databases")[0].GetString());
        var folder = Path.Combine(server.Data, "reg");
        var config = await DBConfig.LoadAsync(folder);
        Assert.Single(config.Access);
        Assert.Equal(64, recovery.Length);
        // plain.db keeps the LiteDB header text while conf.db must not contain it, so conf.db is
        // not stored as a readable LiteDB file.
        Assert.Contains("This is a LiteDB file", File.ReadAllText(Path.Combine(folder, "plain.db")));
        Assert.DoesNotContain("LiteDB", File.ReadAllText(Path.Combine(folder, "conf.db")));
        Assert.True(DBController.Controllers["reg"].IsOpen);
    }

    [Fact]
    public async Task LoginOpensDatabaseAndSavesCounter()
    {
        var (_, key, _) = await server.RegisterAsync("login", "bob", "pw2");
        var (client, error) = await server.LoginAsync(key, "bob", "pw2");
        Assert.Null(error);
        var info = client.Received.Single(x => x.GetProperty("$type").GetString() == "InfoSend");
        Assert.Equal("login", info.GetProperty("databases")[0].GetString());
        // The counter is 1: the authenticator registered with count 0, its first Login raised the
        // count to 1, and the server stored that value.
        Assert.Equal(1u, (await DBConfig.LoadAsync(Path.Combine(server.Data, "login"))).Access[0].FidoCounter);

        // an assertion without a user handle is tried against every credential
        using var noHandle = await server.ConnectAsync();
        await noHandle.SendAsync("AccountLogin", new { username = "bob", password = "pw2" });
        var assertion = key.Login((await noHandle.ExpectAsync("FidoRequest")).GetProperty("data"));
        assertion["response"]!.AsObject().Remove("userHandle");
        await noHandle.SendAsync("FidoReceive", new { method = "login", value = assertion });
        Assert.Equal(JsonValueKind.Null, (await noHandle.ExpectAsync("FidoResult")).GetProperty("error").ValueKind);
    }

    [Fact]
    public async Task LoginRefusals()
    {
        var (_, key, _) = await server.RegisterAsync("refuse", "carl", "right");

        // an open database skips the key check on login, so the wrong password shows on unlock
        var (_, wrongPassword) = await server.LoginAsync(key, "carl", "wrong", unlock: true);
        Assert.Contains("critical security error", wrongPassword);

        using var unknown = await server.ConnectAsync();
        await unknown.SendAsync("AccountLogin", new { username = "nobody", password = "x" });
        Assert.Equal("unknown username", (await unknown.ExpectAsync("FidoResult")).GetProperty("error").GetString());

        using var tampered = await server.ConnectAsync();
        await tampered.SendAsync("AccountLogin", new { username = "carl", password = "right" });
        var assertion = key.Login((await tampered.ExpectAsync("FidoRequest")).GetProperty("data"));
        var signature = Convert.FromBase64String(Pad(assertion["response"]!["signature"]!.GetValue<string>()));
        // Flips the lowest bit of the last DER byte, which keeps the signature's structure and
        // length, so the refusal comes from the signature check itself.
        signature[^1] ^= 1;
        // Re-encodes as base64url: no padding, and '-' and '_' in place of '+' and '/'.
        assertion["response"]!["signature"] = Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        await tampered.SendAsync("FidoReceive", new { method = "login", value = assertion });
        Assert.Contains("cannot verify assertion", (await tampered.ExpectAsync("FidoResult")).GetProperty("error").GetString());
    }

    /// <summary>
    /// Undoes base64url for Convert: a 94-character value is padded to (94 + 3) / 4 * 4 = 96 with
    /// two '='.
    /// </summary>
    static string Pad(string base64Url) => base64Url.Replace('-', '+').Replace('_', '/').PadRight((base64Url.Length + 3) / 4 * 4, '=');

    [Fact]
    public async Task UnlockThenRegisterSecondAccount()
    {
        var (_, key, _) = await server.RegisterAsync("shared", "dora", "pw3");
        var (client, error) = await server.LoginAsync(key, "dora", "pw3", unlock: true);
        Assert.Null(error);
        var info = client.Received.Single(x => x.GetProperty("$type").GetString() == "InfoSend");
        Assert.Equal("shared", info.GetProperty("unlocked")[0].GetString());

        var second = new Stubs.SoftwareAuthenticator();
        // This connection has "shared" unlocked, so AccountRegister takes the add-account path
        // rather than refusing the existing database.
        await client.SendAsync("AccountRegister", new { username = "eve", password = "pw4", database = "shared" });
        var request = await client.ExpectAsync("FidoRequest");
        await client.SendAsync("FidoReceive", new { method = "register", value = second.Register(request.GetProperty("data")) });
        Assert.Equal(JsonValueKind.Null, (await client.ExpectAsync("FidoResult")).GetProperty("error").ValueKind);

        // Two access entries now exist, and the second key can log in as eve.
        Assert.Equal(2, (await DBConfig.LoadAsync(Path.Combine(server.Data, "shared"))).Access.Count);
        Assert.Null((await server.LoginAsync(second, "eve", "pw4")).Error);
    }
}
