/*
 * Builds a self-signed authority and binds a loopback listener on a system-chosen port in the
 * constructor, then accepts connections without end, handing each to its own tunnel task. A tunnel
 * reads the request head one byte at a time so that no TLS bytes are consumed, opens TLS with a
 * per-host certificate cached under a lock, and relays to the target until either direction ends.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Selrilix.StandIns;

/// <summary>
/// An HTTP proxy on 127.0.0.1 for clients that call a fixed HTTPS host and take no address (the
/// Telegram.Bot client): a CONNECT to one of the given hosts is answered with TLS under a
/// certificate for that host, issued by <see cref="Authority"/>, and the requests inside are passed
/// to the stand-in server; CONNECT to any other host is refused. A client trusts the stand-ins only
/// when it trusts the authority (the tests add it to the user's root store).
/// </summary>
public sealed class HttpsProxy
{
    private readonly Uri _target;
    private readonly HashSet<string> _hosts;
    private readonly X509Certificate2 _authorityWithKey;
    private readonly Dictionary<string, X509Certificate2> _certificates = [];

    /// <summary>The authority's certificate, without its key.</summary>
    public X509Certificate2 Authority { get; }

    public Uri Address { get; }

    public HttpsProxy(Uri target, params string[] hosts)
    {
        _target = target;
        _hosts = new HashSet<string>(hosts, StringComparer.OrdinalIgnoreCase);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Selrilix stand-in authority", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        _authorityWithKey = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(60));
        Authority = X509CertificateLoader.LoadCertificate(_authorityWithKey.Export(X509ContentType.Cert));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        _ = AcceptAsync(listener);
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = TunnelAsync(client);
        }
    }

    private async Task TunnelAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
                    head.Append((char)one[0]);
                var parts = head.ToString().Split(' ');
                var host = parts.Length > 1 ? parts[1].Split(':')[0] : "";
                if (parts[0] != "CONNECT" || !_hosts.Contains(host))
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"));
                    return;
                }
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));

                await using var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(CertificateFor(host));
                using var server = new TcpClient();
                await server.ConnectAsync(_target.Host, _target.Port);
                var upstream = server.GetStream();
                await Task.WhenAny(tls.CopyToAsync(upstream), upstream.CopyToAsync(tls));
            }
            catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException) { }
        }
    }

    private X509Certificate2 CertificateFor(string host)
    {
        lock (_certificates)
        {
            if (_certificates.TryGetValue(host, out var known))
                return known;
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var issued = request.Create(_authorityWithKey, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
            using var withKey = issued.CopyWithPrivateKey(key);
            return _certificates[host] = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
        }
    }
}
