/*
 * Serves fixed HTTPS responses on loopback port 443 for the update checks under test. The
 * constructor makes a self-signed certificate for Host, adds its public part to the current user's
 * root store so clients accept it, starts the listener and runs the accept loop on a background
 * task. Each connection gets its own task, which does the TLS handshake, reads the request line,
 * skips the headers, counts the path in Requests, answers from Files and then closes. Tests fill
 * Files before calling the code that fetches. Dispose stops the listener, which ends the accept
 * loop, and removes the certificate from the store.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Milevan.Tests;

/// <summary>
/// The update host, served over HTTPS on 127.0.0.1:443 (.ci/run maps its name to this machine)
/// with a certificate made here and trusted only while the tests run.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    public const string Host = "downloads.updates.example";

    /// <summary>
    /// Keys are URL paths without the query string, such as "/files/Milevan-2.0.0.exe"; a path with
    /// no entry gets a 404 with an empty body.
    /// </summary>
    public readonly ConcurrentDictionary<string, byte[]> Files = new();
    /// <summary>
    /// Counts every request per path, including those answered with 404. Both dictionaries are
    /// concurrent because each connection is served on its own task.
    /// </summary>
    public readonly ConcurrentDictionary<string, int> Requests = new();

    readonly TcpListener listener = new(IPAddress.Loopback, 443);
    readonly X509Certificate2 certificate;
    readonly X509Certificate2 trusted;

    public UpdateServer()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={Host}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        // The validity window runs from a day before now to a day after, so the current moment
        // falls inside it.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Reloading from a PFX export keeps the private key with the certificate that is handed to
        // AuthenticateAsServerAsync; the next line loads only the public part, which is what goes
        // into the root store and what Dispose removes.
        certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        trusted = X509CertificateLoader.LoadCertificate(created.RawData);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(trusted);
        }
        listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>A manifest with one release, in the shape UpdateManager reads.</summary>
    public static byte[] Manifest(string channel, string version, byte[] installer, string product = "jalvadex",
        bool signed = true, int? rollout = null, string? minOs = null, string? sha256 = null) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            product,
            channel,
            latest = version,
            releases = new[]
            {
                new
                {
                    version,
                    url = $"https://{Host}/files/Milevan-{version}.exe",
                    sizeBytes = installer.Length,
                    sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(installer)),
                    signed,
                    rolloutPercent = rollout,
                    minOs,
                },
            },
        });

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch
            {
                // AcceptTcpClientAsync throws once Dispose has stopped the listener, and returning
                // here ends the loop.
                return;
            }
            // The task is not awaited, so one slow handshake does not hold up the next accept.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    async Task ServeAsync(TcpClient client)
    {
        using (client)
        using (var ssl = new SslStream(client.GetStream()))
        {
            await ssl.AuthenticateAsServerAsync(certificate);
            var reader = new StreamReader(ssl, Encoding.ASCII);
            var requestLine = await reader.ReadLineAsync() ?? "";
            // Reads header lines until the blank line that ends them, or until end of stream,
            // where ReadLineAsync gives null. A request body is never read.
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }

            // For "GET /assistant/stable/manifest.json?x=1 HTTP/1.1" this takes the second token
            // and drops the query, giving "/assistant/stable/manifest.json". A request line with
            // no space gives "".
            var path = requestLine.Split(' ').ElementAtOrDefault(1)?.Split('?')[0] ?? "";
            Requests.AddOrUpdate(path, 1, (_, count) => count + 1);
            var found = Files.TryGetValue(path, out var body);
            body ??= [];
            // Content-Length together with Connection: close tells the client where the body ends
            // and that no further request is read on this connection.
            var head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
            await ssl.WriteAsync(Encoding.ASCII.GetBytes(head));
            await ssl.WriteAsync(body);
        }
    }

    public void Dispose()
    {
        listener.Stop();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(trusted);
    }
}
