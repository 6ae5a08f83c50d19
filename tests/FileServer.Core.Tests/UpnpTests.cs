/*
 * Checks that the server maps its listening ports on a router through UPnP, removes those mappings
 * when it stops, and keeps running when no router answers. Each mapping test launches a Python
 * gateway process through Gateway.Start, then starts the server with UPnP enabled and checks its
 * status endpoints, its host URLs or the gateway itself. MappingDescriptionAsync sends a SOAP
 * query to the gateway so a test can see what the router really holds. The gateway is declared
 * before the server, so it is disposed after it and stays up through the server's shutdown.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FileServer.Core.Configuration;
using FileServer.Core.Networking;

namespace FileServer.Core.Tests;

/// <summary>
/// Router port forwarding against the gateway stand-in in stubs/upnp-gateway, which each test starts
/// itself. Discovery multicasts, so these run only inside the network namespace CI makes.
/// </summary>
public sealed class UpnpTests
{
    /// <summary>
    /// Runs once with a public external address, which must appear among the host's URLs, and once
    /// with a private-range one, which must not; both schemes must report mapped either way.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.7", true)]
    [InlineData("192.168.77.1", false)]
    public async Task StartMapsBothListenersAndListsOnlyAPublicAddress(string external, bool listed)
    {
        using var gateway = Gateway.Start(external);
        await using var server = await TestServer.RunAsync(settings =>
        {
            settings.Http.EnableUpnp = true;
            // HTTPS gets its own free port, so the two mappings have distinct ports to check.
            settings.Https = new EndpointSettings { Enabled = true, Port = TestServer.FreePort(), EnableUpnp = true };
        });
        // Each scheme's external port is expected to equal its local listener port.
        var ports = new Dictionary<string, int> { ["http"] = server.Settings.Http.Port, ["https"] = server.Settings.Https.Port };

        var status = await server.Client.GetFromJsonAsync<JsonElement>("/api/system/status");
        var transports = (await server.Client.GetFromJsonAsync<JsonElement>("/api/connectivity")).GetProperty("transports");
        foreach (var (scheme, port) in ports)
        {
            var forwarding = status.GetProperty("portForwarding").GetProperty(scheme);
            Assert.Equal("mapped", forwarding.GetProperty("state").GetString());
            Assert.Equal(port, forwarding.GetProperty("externalPort").GetInt32());
            var transport = transports.EnumerateArray().Single(t => t.GetProperty("scheme").GetString() == scheme);
            Assert.Equal("mapped", transport.GetProperty("upnpState").GetString());
            Assert.Equal(external, transport.GetProperty("externalAddress").GetString());
            Assert.Equal(listed, server.Host.Urls().Contains($"{scheme}://{external}:{port}"));
        }
    }

    [Fact]
    public async Task StopRemovesTheMappingAndReturnsToDisabled()
    {
        using var gateway = Gateway.Start("203.0.113.7");
        await using var server = await TestServer.RunAsync(settings => settings.Http.EnableUpnp = true);
        int port = server.Settings.Http.Port;
        // The router entry's description carries the installation id, which ties it to this
        // server.
        Assert.Contains(server.Settings.InstallationId, await gateway.MappingDescriptionAsync(port));

        // Stopping the host removes the mapping while the gateway is still running.
        await server.Host.StopAsync();

        Assert.Null(await gateway.MappingDescriptionAsync(port));
        Assert.Equal(UpnpState.Disabled, server.Host.HttpUpnp.Status.State);
    }

    [Fact]
    public async Task WithoutARouterReportsNoRouterFoundAndKeepsServing()
    {
        // No gateway is started here, so discovery finds nothing.
        TestServer.RequireNetworkNamespace();
        var clock = Stopwatch.StartNew();
        await using var server = await TestServer.RunAsync(settings => settings.Http.EnableUpnp = true);

        // Startup must finish within fifteen seconds, so a failed discovery cannot hold up the
        // server for long.
        Assert.InRange(clock.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(15));
        Assert.Equal(ServerState.Running, server.Host.State);
        var status = await server.Client.GetFromJsonAsync<JsonElement>("/api/system/status");
        Assert.Equal("norouterfound", status.GetProperty("portForwarding").GetProperty("http").GetProperty("state").GetString());
    }

    /// <summary>The stand-in router process, with its control URL read from its "ready" line.</summary>
    private sealed class Gateway : IDisposable
    {
        /// <summary>
        /// Names the service in both the SOAP body namespace and the SOAPAction header.
        /// </summary>
        private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
        private readonly Process _process;
        private readonly Uri _control;
        private readonly HttpClient _client = new();

        private Gateway(Process process, Uri control) => (_process, _control) = (process, control);

        public static Gateway Start(string externalAddress)
        {
            TestServer.RequireNetworkNamespace();
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "FileServer.sln"))) root = Path.GetDirectoryName(root)!;
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(root, "stubs", "upnp-gateway", "gateway.py"));
            start.ArgumentList.Add(externalAddress);
            var process = Process.Start(start)!;
            // Blocks until the process prints its first line; if output ends first, the empty
            // string fails the next assertion.
            string ready = process.StandardOutput.ReadLine() ?? "";
            Assert.StartsWith("ready ", ready);
            // Drops the six-character "ready " prefix to get a base URI, then resolves /ctl/IPConn
            // against it, which replaces any path the base had.
            return new Gateway(process, new Uri(new Uri(ready[6..]), "/ctl/IPConn"));
        }

        /// <summary>The description of the router's TCP mapping of <paramref name="port"/>, or null when it has none.</summary>
        public async Task<string?> MappingDescriptionAsync(int port)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _control)
            {
                Content = new StringContent(
                    $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:GetSpecificPortMappingEntry xmlns:u=\"{Service}\">" +
                    $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>TCP</NewProtocol>" +
                    "</u:GetSpecificPortMappingEntry></s:Body></s:Envelope>", Encoding.UTF8, "text/xml"),
            };
            request.Headers.Add("SOAPAction", $"\"{Service}#GetSpecificPortMappingEntry\"");
            using var response = await _client.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            // A 500 reply carrying error code 714 is the UPnP answer for a port with no mapping
            // entry, so it becomes null; any other failure trips the assertion below.
            if (response.StatusCode == HttpStatusCode.InternalServerError && body.Contains("<errorCode>714</errorCode>")) return null;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // If the element is absent, the group does not match and an empty string is returned
            // rather than null.
            return Regex.Match(body, "<NewPortMappingDescription>([^<]*)<").Groups[1].Value;
        }

        public void Dispose()
        {
            _client.Dispose();
            // Waiting after the kill means the process has ended before its handle is released.
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
