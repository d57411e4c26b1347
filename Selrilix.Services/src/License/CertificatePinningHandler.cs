using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Selrilix.Core;

namespace Selrilix.Services.License;

/// <summary>
/// The primary handler of the "SelrilixApi" client: TLS to the API server is accepted only when
/// the certificate is valid and it, or a certificate of its chain, has the SHA-1 thumbprint
/// Constants.ApiCertificateThumbprint.
/// </summary>
public static class CertificatePinningHandler
{
    public static HttpMessageHandler Create() => new SocketsHttpHandler
    {
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, certificate, chain, errors) =>
                errors == SslPolicyErrors.None &&
                (IsPinned(certificate) || chain?.ChainElements.Any(e => IsPinned(e.Certificate)) == true),
        },
    };

    private static bool IsPinned(X509Certificate? certificate) =>
        string.Equals(certificate?.GetCertHashString(), Constants.ApiCertificateThumbprint, StringComparison.OrdinalIgnoreCase);
}
