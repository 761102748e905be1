/*
 * End-to-end tests run the real gateway process against `TestServer` instances: an echo origin,
 * and in one test an upstream proxy that demands Basic credentials. They check that GET and POST
 * pass through, that an empty tenant makes the gateway refuse, that encrypted proxy credentials
 * reach the upstream in plain form, and that a tampered MAC stops the start. Payloads come from
 * the installer's `CustomActions.Encrypt`, reached through the extern alias, so they have the same
 * form an install writes.
 */
extern alias Installer;

using System.Security.Cryptography;
using System.Text;
using Installer::selneNo.Setup.CustomActions;
using Xunit;

namespace selneNo.Gateway.Tests;

public class GatewayTests
{
    /// <summary>
    /// The echo answer is "method target body"; a GET without a body ends in a space, as in "GET
    /// /files/a.txt?v=1 ".
    /// </summary>
    private static TestServer EchoServer() =>
        new(request => Task.FromResult((200, "", Encoding.UTF8.GetBytes($"{request.Method} {request.Target} {Encoding.UTF8.GetString(request.Body)}"))));

    [Fact]
    public async Task PassThrough_GetAndPostReachTheServerAndTheirAnswersComeBack()
    {
        using var server = EchoServer();
        using var gateway = await GatewayProcess.StartAsync(Directory.CreateTempSubdirectory().FullName);
        using var client = gateway.CreateClient();

        // The origin sees only the path and query as the target, not the full URL the client asked
        // for.
        Assert.Equal("GET /files/a.txt?v=1 ", await client.GetStringAsync($"http://127.0.0.1:{server.Port}/files/a.txt?v=1"));
        var post = await client.PostAsync($"http://127.0.0.1:{server.Port}/upload", new StringContent("hello"));
        Assert.Equal("POST /upload hello", await post.Content.ReadAsStringAsync());
        // Both requests were recorded by the origin, one per connection.
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public async Task Refusal_WithoutTenant_TheServerSeesNoRequest()
    {
        using var server = EchoServer();
        using var gateway = await GatewayProcess.StartAsync(Directory.CreateTempSubdirectory().FullName,
            new() { ["OrbixSettings__TenantName"] = "" });
        using var client = gateway.CreateClient();

        // `GetStringAsync` throws both on a non-success status and on a failed connection, so
        // either kind of refusal passes here.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetStringAsync($"http://127.0.0.1:{server.Port}/a"));
        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// Writes EncryptProxy's key file where the gateway, started in folder, reads it, and returns
    /// the proxy settings with the user and password encrypted as EncryptProxy encrypts them.
    /// </summary>
    private static Dictionary<string, string> EncryptedProxySettings(string folder, int proxyPort)
    {
        // `Path.Combine` drops the earlier parts when a later part is rooted, so a rooted Windows
        // folder path replaces folder in the result.
        var keyFile = Path.Combine(folder, Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "config", "systemprofile", "AppData", "Roaming", "TORRELIO", "data");
        Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
        // 32 random bytes in base64; the installer tests' `Decrypt` uses the decoded bytes as the
        // AES key and the base64 text as the HMAC key.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(keyFile, key);

        return new()
        {
            ["ProxySettings__Enabled"] = "true",
            ["ProxySettings__Host"] = "127.0.0.1",
            ["ProxySettings__Port"] = proxyPort.ToString(),
            ["ProxySettings__Username"] = CustomActions.Encrypt("alice", key),
            ["ProxySettings__Password"] = CustomActions.Encrypt("secret", key)
        };
    }

    [Fact]
    public async Task UpstreamProxy_RequestsGoThroughItWithThePlainCredentials()
    {
        using var server = EchoServer();
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:secret"));
        // The upstream answers 200 only when `Proxy-Authorization` carries Basic base64 of
        // "alice:secret"; anything else gets a 407 with a `Proxy-Authenticate` challenge.
        using var upstream = new TestServer(request => Task.FromResult(request.Headers.GetValueOrDefault("Proxy-Authorization") == expected
            ? (200, "", Encoding.UTF8.GetBytes("via upstream " + request.Target))
            : (407, "Proxy-Authenticate: Basic realm=\"upstream\"\r\n", Array.Empty<byte>())));
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var gateway = await GatewayProcess.StartAsync(folder, EncryptedProxySettings(folder, upstream.Port));
        using var client = gateway.CreateClient();

        var url = $"http://127.0.0.1:{server.Port}/a";
        Assert.Equal("via upstream " + url, await client.GetStringAsync(url));
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task UpstreamProxy_AMacThatDoesNotMatch_AbortsTheStart()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Port 1 is given only to fill the setting; the start is expected to end before any
        // upstream request.
        var settings = EncryptedProxySettings(folder, 1);
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String(settings["ProxySettings__Password"]));
        // For a payload shaped {"iv":"…","value":"…","mac":"…"}, splitting on quotes gives the
        // pieces: 1 iv, 3 its value, 5 value, 7 its value, 9 mac, and 11 the MAC hex.
        var mac = payload.Split('"')[11];
        // The MAC is replaced with zeros of the same length and the payload encoded again, so only
        // the MAC check can fail.
        settings["ProxySettings__Password"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace(mac, new string('0', mac.Length))));

        using var gateway = await GatewayProcess.StartAsync(folder, settings);

        // The gateway output is the failure message, so a test that fails shows the gateway's log.
        Assert.True(gateway.Process.HasExited, gateway.Output);
        Assert.NotEqual(0, gateway.Process.ExitCode);
        Assert.Contains("mac does not match", gateway.Output);
    }
}
