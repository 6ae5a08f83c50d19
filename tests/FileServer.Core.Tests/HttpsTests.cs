/*
 * Tests for serving HTTPS, using either the kept self-signed certificate or a configured PKCS#12
 * file. HandshakeCertificate records the certificate the server presents, and it is compared with
 * the /api/tls/certificate download and with the names it covers. A local HttpListener stands in
 * for the external address service, so the detected address can be checked in the certificate.
 * CertificateRules calls CertificateManager directly to cover reuse, renewal when names change,
 * and the status text for bad files.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using FileServer.Core.Configuration;
using FileServer.Core.Networking;
using FileServer.Core.Security;

namespace FileServer.Core.Tests;

/// <summary>The tests share the kept self-signed certificate, so they stay in this one class and run in turn.</summary>
public class HttpsTests
{
    /// <summary>
    /// Enables HTTPS on a port that is free at call time, next to the HTTP endpoint that TestServer
    /// already configures.
    /// </summary>
    private static void HttpsOn(ServerSettings settings) =>
        settings.Https = new EndpointSettings { Enabled = true, Port = TestServer.FreePort() };

    /// <summary>The certificate the server presents in the TLS handshake, as DER.</summary>
    private static async Task<byte[]> HandshakeCertificate(int port)
    {
        // The callback stores the raw certificate and returns true whenever it is non-null, so the
        // self-signed certificate is accepted and still recorded.
        byte[]? seen = null;
        using var client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => (seen = certificate!.RawData) != null,
        });
        // Only the handshake matters here. The reply is not checked.
        await client.GetAsync($"https://127.0.0.1:{port}/api/tls/info");
        return seen!;
    }

    private static X509Certificate2 SelfSigned(string name)
    {
        // A 2048-bit RSA key signs a certificate that became valid a day ago and expires in 30
        // days, so it is valid while the test runs.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    [Fact]
    public async Task HttpsWithoutPathServesSelfSignedCertificateKeptAcrossRestart()
    {
        await using var server = await TestServer.RunAsync(HttpsOn);
        byte[] first = await HandshakeCertificate(server.Settings.Https.Port);

        // The handshake DER is parsed back and described, so its subject alternative names can be
        // checked.
        var info = CertificateManager.Describe(X509CertificateLoader.LoadCertificate(first));
        Assert.True(info.SelfSigned);
        Assert.Contains("localhost", info.SubjectAltNames);
        Assert.Contains("127.0.0.1", info.SubjectAltNames);
        // The certificate must also cover the mDNS host name derived from the installation id.
        Assert.Contains(MdnsAdvertiser.GetStableHostName(server.Settings.InstallationId), info.SubjectAltNames);

        // After a restart the same certificate must be presented, byte for byte.
        await server.Host.StopAsync();
        await server.Host.StartAsync();
        Assert.Equal(first, await HandshakeCertificate(server.Settings.Https.Port));
    }

    [Fact]
    public async Task ConfiguredPkcs12IsServedAndWrongPasswordStopsStart()
    {
        // The server is not started here. Each StartAsync below passes its own settings.
        await using var server = new TestServer();
        using var certificate = SelfSigned("files.example.test");
        string path = Path.Combine(server.Root, "server.pfx");
        // Exports the certificate with its private key under the password "right".
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12, "right"));
        void Configured(ServerSettings settings, string password)
        {
            HttpsOn(settings);
            settings.Tls.CertificatePath = path;
            settings.Tls.CertificatePassword = password;
        }

        // With the right password, the handshake must present exactly the exported certificate.
        await server.StartAsync(settings => Configured(settings, "right"));
        Assert.Equal(certificate.RawData, await HandshakeCertificate(server.Settings.Https.Port));
        // Disposes the host so the same TestServer can be started again with the wrong password.
        await server.Host.DisposeAsync();

        // A wrong password must stop start-up with an error that begins "HTTPS could not start: "
        // and mentions the password.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => server.StartAsync(settings => Configured(settings, "wrong")));
        Assert.StartsWith("HTTPS could not start: ", error.Message);
        Assert.Contains("password", error.Message);
    }

    [Fact]
    public async Task TlsRoutesDescribeTheCertificateOverHttpsAndNoneOverHttp()
    {
        await using (var https = await TestServer.RunAsync(HttpsOn))
        {
            // The download is served as application/x-x509-ca-cert.
            var download = await https.Client.GetAsync("/api/tls/certificate");
            Assert.Equal("application/x-x509-ca-cert", download.Content.Headers.ContentType?.MediaType);
            byte[] der = await download.Content.ReadAsByteArrayAsync();
            Assert.Equal(await HandshakeCertificate(https.Settings.Https.Port), der);
            // The DER download must match the handshake certificate and carry no private key.
            Assert.False(X509CertificateLoader.LoadCertificate(der).HasPrivateKey);

            var info = await https.Client.GetFromJsonAsync<JsonElement>("/api/tls/info");
            Assert.True(info.GetProperty("tls").GetBoolean());
            // The reported thumbprint is the upper-case hex SHA-256 of the downloaded DER.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(der)), info.GetProperty("thumbprintSha256").GetString());
            var connectivity = await https.Client.GetFromJsonAsync<JsonElement>("/api/connectivity");
            Assert.Equal("https", connectivity.GetProperty("scheme").GetString());
            Assert.True(connectivity.GetProperty("client").GetProperty("selfSigned").GetBoolean());
        }

        // A server with only HTTP has no certificate to download, reports tls false and gives the
        // scheme http.
        await using var http = await TestServer.RunAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await http.Client.GetAsync("/api/tls/certificate")).StatusCode);
        Assert.False((await http.Client.GetFromJsonAsync<JsonElement>("/api/tls/info")).GetProperty("tls").GetBoolean());
        Assert.Equal("http", (await http.Client.GetFromJsonAsync<JsonElement>("/api/connectivity")).GetProperty("scheme").GetString());
    }

    [Fact]
    public async Task UrlsListLoopbackAndLocalAddressesForEachEndpoint()
    {
        await using var server = await TestServer.RunAsync(HttpsOn);
        // Every enabled endpoint must list localhost and each local address with its port.
        var urls = server.Host.Urls();

        foreach (var (scheme, endpoint) in server.Settings.EnabledEndpoints)
        {
            Assert.Contains($"{scheme}://localhost:{endpoint.Port}", urls);
            foreach (var address in NetworkInfo.GetLocalAddresses())
                Assert.Contains($"{scheme}://{address}:{endpoint.Port}", urls);
            // Each scheme is fetched through localhost on its own port, so both endpoints answer.
            var response = await server.Client.GetAsync($"{scheme}://localhost:{endpoint.Port}/api/tls/info");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }
        // When HTTPS is on, the primary URL uses https and the primary local address.
        Assert.Equal($"https://{NetworkInfo.GetPrimaryLocalAddress()}:{server.Settings.Https.Port}", server.Host.PrimaryUrl());
    }

    [Fact]
    public async Task BindingAllInterfacesPutsTheDetectedPublicAddressIntoTheCertificate()
    {
        // Needs a network namespace. Other environments are handled by RequireNetworkNamespace.
        TestServer.RequireNetworkNamespace();
        int servicePort = TestServer.FreePort();
        // The listener answers exactly one request with a fixed address line and then closes the
        // response.
        using var service = new HttpListener();
        service.Prefixes.Add($"http://127.0.0.1:{servicePort}/");
        service.Start();
        _ = Task.Run(async () =>
        {
            var context = await service.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("203.0.113.7\n"u8.ToArray());
            context.Response.Close();
        });

        // Binding to all interfaces needs a password, so one is set. ExternalAddressService points
        // the public address lookup at the local listener.
        await using var server = await TestServer.RunAsync(settings =>
        {
            HttpsOn(settings);
            settings.BindAddress = "0.0.0.0";
            settings.PasswordHash = PasswordHasher.Hash("correct horse battery staple");
            settings.Upnp.ExternalAddressService = $"http://127.0.0.1:{servicePort}/";
        });

        // The address the listener returned must appear among the certificate's subject
        // alternative names.
        byte[] der = await server.Client.GetByteArrayAsync("/api/tls/certificate");
        Assert.Contains("203.0.113.7", CertificateManager.Describe(X509CertificateLoader.LoadCertificate(der)).SubjectAltNames);
    }

    [Fact]
    public void CertificateRules()
    {
        var manager = new CertificateManager();
        var tls = new TlsSettings();
        // Resolves a certificate for the given names and returns its thumbprint. Equal thumbprints
        // mean the kept certificate was reused.
        string Thumbprint(params string[] names) =>
            CertificateManager.Describe(manager.Resolve(tls, out _, null, names)!).Thumbprint;

        // The kept certificate is reused while it covers every name, and made anew when one is missing.
        string first = Thumbprint("rules-a.local");
        // The same name set gives the same certificate.
        Assert.Equal(first, Thumbprint("rules-a.local"));
        // Adding "rules-b.local" forces a new certificate. That new one is then reused for a
        // subset of its names.
        string renewed = Thumbprint("rules-a.local", "rules-b.local");
        Assert.NotEqual(first, renewed);
        Assert.Equal(renewed, Thumbprint("rules-b.local"));

        // A configured file that is missing or holds no private key gives no certificate and says why.
        string folder = Directory.CreateTempSubdirectory("gfs-cert-").FullName;
        // Once a certificate path is set, Resolve returns null with a status instead of falling
        // back to the self-signed certificate.
        tls.CertificatePath = Path.Combine(folder, "missing.pfx");
        Assert.Null(manager.Resolve(tls, out string status, null, []));
        Assert.Contains("not found", status);

        // Loading only RawData gives a certificate with no private key, so the exported PFX has no
        // key either.
        using var keyless = X509CertificateLoader.LoadCertificate(SelfSigned("keyless").RawData);
        tls.CertificatePath = Path.Combine(folder, "keyless.pfx");
        File.WriteAllBytes(tls.CertificatePath, keyless.Export(X509ContentType.Pkcs12, "pw"));
        tls.CertificatePassword = "pw";
        Assert.Null(manager.Resolve(tls, out status, null, []));
        Assert.Contains("no private key", status);
        // Removes the folder that holds the test's certificate files.
        Directory.Delete(folder, recursive: true);
    }
}
