/*
 * Tests the mDNS announcement of a started ServerHost through a Makaretu.Dns browser in the same
 * process. The browser waits for the service instance to be discovered, then checks its SRV port
 * and TXT strings and resolves the stable host name. It then compares the same names with what
 * /api/connectivity, /api/system/status and /api/meta report. A second test starts the browser
 * before StopAsync and waits for the withdrawal.
 */
using System.Net;
using System.Text.Json;
using FileServer.Core.Networking;
using Makaretu.Dns;

namespace FileServer.Core.Tests;

/// <summary>
/// mDNS announcement through a started ServerHost, seen by a browsing client on the same package.
/// Multicast: run only inside a network namespace (see the brief).
/// </summary>
public class MdnsTests
{
    /// <summary>
    /// The limit for each multicast wait. A missing announcement fails the test instead of hanging
    /// it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task StartAnnouncesInstanceAndHostName()
    {
        // Multicast traffic is tested only where RequireNetworkNamespace allows.
        TestServer.RequireNetworkNamespace();
        await using var server = await TestServer.RunAsync(s => s.EnableMdns = true);
        var settings = server.Settings;
        string hostName = MdnsAdvertiser.GetStableHostName(settings.InstallationId);

        using var browser = new MulticastService();
        using var discovery = new ServiceDiscovery(browser);
        // RunContinuationsAsynchronously keeps the awaiting test code off the discovery event's
        // thread.
        var found = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        discovery.ServiceInstanceDiscovered += (_, e) =>
        {
            // Only the instance whose first label is the configured server name completes the
            // wait. Other instances on the network are ignored.
            if (e.ServiceInstanceName.Labels[0] == settings.ServerName) found.TrySetResult(e.Message);
        };
        browser.Start();
        // Queries the service type the server announces. The event above receives the matching
        // reply.
        discovery.QueryServiceInstances("_goldenfs._tcp");
        var answer = await found.Task.WaitAsync(Wait);
        // SRV and TXT may arrive as answers or as additional records, so both sections are
        // searched.
        var records = answer.Answers.Concat(answer.AdditionalRecords).ToList();
        Assert.Equal(settings.PrimaryPort, records.OfType<SRVRecord>().Single().Port);
        // The TXT record must hold exactly these three strings, in this order.
        Assert.Equal([$"scheme={settings.PrimaryScheme}", "api=1.0", "transcoding=false"],
            records.OfType<TXTRecord>().Single().Strings);

        var query = new Message();
        query.Questions.Add(new Question { Name = hostName, Type = DnsType.A });
        // The host name must resolve to an A record that includes the loopback address.
        var resolved = await browser.ResolveAsync(query, new CancellationTokenSource(Wait).Token);
        Assert.Contains(resolved.Answers.OfType<AddressRecord>(), a => a.Address.Equals(IPAddress.Loopback));

        // The HTTP API must report the same instance and host name that were announced.
        using var connectivity = JsonDocument.Parse(await server.Client.GetStringAsync("/api/connectivity"));
        var announced = connectivity.RootElement.GetProperty("discovery");
        Assert.True(announced.GetProperty("advertising").GetBoolean());
        Assert.Equal(settings.ServerName, announced.GetProperty("instance").GetString());
        Assert.Equal(hostName, announced.GetProperty("hostName").GetString());
        using var status = JsonDocument.Parse(await server.Client.GetStringAsync("/api/system/status"));
        var statusDiscovery = status.RootElement.GetProperty("discovery");
        Assert.True(statusDiscovery.GetProperty("mdnsAdvertising").GetBoolean());
        Assert.Equal(settings.ServerName, statusDiscovery.GetProperty("serviceInstance").GetString());
        Assert.Equal(hostName, statusDiscovery.GetProperty("hostName").GetString());
        using var meta = JsonDocument.Parse(await server.Client.GetStringAsync("/api/meta"));
        var capabilities = meta.RootElement.GetProperty("capabilities");
        Assert.Equal("_goldenfs._tcp", capabilities.GetProperty("discovery").GetString());
        Assert.Equal(hostName, capabilities.GetProperty("discoveryHostname").GetString());

        // The mDNS host name also appears among the host's URLs with the primary scheme and port.
        Assert.Contains($"{settings.PrimaryScheme}://{hostName}:{settings.PrimaryPort}", server.Host.Urls());
    }

    [Fact]
    public async Task StopWithdrawsInstance()
    {
        TestServer.RequireNetworkNamespace();
        await using var server = await TestServer.RunAsync(s => s.EnableMdns = true);
        using var browser = new MulticastService();
        using var discovery = new ServiceDiscovery(browser);
        // Completed when a shutdown for this server's instance name is heard.
        var withdrawn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        discovery.ServiceInstanceShutdown += (_, e) =>
        {
            if (e.ServiceInstanceName.Labels[0] == server.Settings.ServerName) withdrawn.TrySetResult();
        };
        // The browser starts before the host stops, so it is listening when the withdrawal is
        // sent.
        browser.Start();

        await server.Host.StopAsync();

        await withdrawn.Task.WaitAsync(Wait);
        // After stop the advertiser reports that it is not advertising and clears its host name.
        Assert.False(server.Host.Mdns.IsAdvertising);
        Assert.Null(server.Host.Mdns.HostName);
    }
}
