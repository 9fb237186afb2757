/*
 * Test infrastructure. ServerFixture starts the real program on a free loopback port with a
 * temporary data folder, once per test collection. It also offers helpers that register or sign in
 * accounts through the FIDO message exchange. Client wraps one WebSocket to /ws, sends messages as
 * JSON objects whose first property is $type, and reads whole messages, keeping every one it reads
 * in Received.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Stubs;
using Xunit;

namespace Dacryptero.Tests;

/// <summary>
/// The server as the program starts it, on a free loopback port with a temp data folder.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Each fixture gets a new temporary folder, so each run starts with no databases.
    /// </summary>
    public string Data { get; } = Directory.CreateTempSubdirectory().FullName;
    public int Port { get; } = FreePort();
    public WebApplication App { get; private set; } = null!;

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, which is read back and released when the
    /// listener is disposed.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        // The options the program reads from its command line are passed here as arguments.
        App = await Program.BuildAsync(new[] { "--Urls=http://127.0.0.1:" + Port, "--Data=" + Data });
        await App.StartAsync();
    }

    public Task DisposeAsync() => App.StopAsync();

    public Task<Client> ConnectAsync() => Client.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/ws"));

    /// <summary>
    /// A new database with one account on a software key; returns the connection, the key and the recovery key.
    /// </summary>
    public async Task<(Client Client, SoftwareAuthenticator Key, string RecoveryKey)> RegisterAsync(string database, string username, string password)
    {
        // Registration runs in four steps: AccountRegister, a register FidoRequest answered by the
        // software key, a Notification whose description is the recovery key, and a FidoResult
        // whose error must be null.
        var client = await ConnectAsync();
        var key = new SoftwareAuthenticator();
        await client.SendAsync("AccountRegister", new { username, password, database, schema = "/internal/schemas/large-test.json" });
        var request = await client.ExpectAsync("FidoRequest");
        Assert.Equal("register", request.GetProperty("type").GetString());
        await client.SendAsync("FidoReceive", new { method = "register", value = key.Register(request.GetProperty("data")) });
        var recovery = await client.ExpectAsync("Notification");
        Assert.True((await client.ExpectAsync("FidoResult")).GetProperty("error").ValueKind == JsonValueKind.Null);
        return (client, key, recovery.GetProperty("description").GetString()!);
    }

    /// <summary>
    /// Signs in on a new connection; returns it with the FidoResult's error (null on success).
    /// </summary>
    public async Task<(Client Client, string? Error)> LoginAsync(SoftwareAuthenticator key, string username, string password, bool unlock = false)
    {
        // The unlock flag is passed through. A FidoResult error of JSON null comes back as a null
        // string.
        var client = await ConnectAsync();
        await client.SendAsync("AccountLogin", new { username, password, unlock });
        var request = await client.ExpectAsync("FidoRequest");
        Assert.Equal("login", request.GetProperty("type").GetString());
        await client.SendAsync("FidoReceive", new { method = "login", value = key.Login(request.GetProperty("data")) });
        return (client, (await client.ExpectAsync("FidoResult")).GetProperty("error").GetString());
    }
}

/// <summary>
/// Binds the name server to ServerFixture. All classes marked with it share one fixture instance,
/// and xUnit does not run them in parallel.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>
/// A WebSocket client on /ws that keeps every message it got.
/// </summary>
public sealed class Client : IDisposable
{
    readonly ClientWebSocket socket = new();
    /// <summary>
    /// Holds every message that was read, including those ExpectAsync skipped.
    /// </summary>
    public List<JsonElement> Received { get; } = new();

    public static async Task<Client> ConnectAsync(Uri uri)
    {
        var client = new Client();
        await client.socket.ConnectAsync(uri, CancellationToken.None);
        return client;
    }

    /// <summary>
    /// For example, SendAsync("SearchSend", new { query = "x" }) sends
    /// {"$type":"SearchSend","query":"x"}. Inserting at index 0 keeps $type as the first property.
    /// </summary>
    public Task SendAsync(string type, object fields)
    {
        var json = JsonSerializer.SerializeToNode(fields)!.AsObject();
        json.Insert(0, "$type", type);
        return SendRawAsync(json.ToJsonString());
    }

    /// <summary>
    /// Sends the text as one complete text frame.
    /// </summary>
    public Task SendRawAsync(string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// Each call gets its own 60-second limit. Frames are copied through a 64 KiB buffer until
    /// EndOfMessage, so larger messages are joined together.
    /// </summary>
    public async Task<JsonElement> ReceiveAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, timeout.Token);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        var json = JsonDocument.Parse(message.ToArray()).RootElement;
        Received.Add(json);
        return json;
    }

    /// <summary>
    /// Reads until a message of this $type comes.
    /// </summary>
    public async Task<JsonElement> ExpectAsync(string type)
    {
        // Messages of other types are passed over by the wait but stay in Received. A message
        // without $type makes GetProperty throw.
        while (true)
        {
            var json = await ReceiveAsync();
            if (json.GetProperty("$type").GetString() == type)
                return json;
        }
    }

    public void Dispose() => socket.Dispose();
}
