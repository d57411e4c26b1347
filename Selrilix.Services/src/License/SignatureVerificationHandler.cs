using System.Security.Cryptography;
using System.Text;
using Selrilix.Core;

namespace Selrilix.Services.License;

/// <summary>
/// Checks every answer of the Selrilix API: the server signs, with the key whose public half is
/// Constants.ApiPublicKeyPem (RSA, SHA-256, PKCS#1), the text "{X-Timestamp}\n{path and query}\n"
/// followed by the body, and sends the signature in base64 as X-Signature. An answer without a
/// signature, older than Constants.ApiSignatureMaxAgeSeconds, or whose signature does not verify
/// throws a SignatureVerificationException.
/// </summary>
public class SignatureVerificationHandler : DelegatingHandler
{
    public const string SignatureHeader = "X-Signature";
    public const string TimestampHeader = "X-Timestamp";

    private static readonly Lazy<RSA> PublicKey = new(() =>
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(Constants.ApiPublicKeyPem);
        return rsa;
    });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);

        if (!response.Headers.TryGetValues(SignatureHeader, out var signatures) ||
            !response.Headers.TryGetValues(TimestampHeader, out var timestamps))
            throw new SignatureVerificationException("The server's answer is not signed.");
        var timestamp = timestamps.First();
        if (!long.TryParse(timestamp, out var seconds) ||
            Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > Constants.ApiSignatureMaxAgeSeconds)
            throw new SignatureVerificationException("The server's answer is too old.");

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatures.First());
        }
        catch (FormatException)
        {
            throw new SignatureVerificationException("The server's signature is not valid base64.");
        }
        var signed = Encoding.UTF8.GetBytes($"{timestamp}\n{request.RequestUri?.PathAndQuery}\n").Concat(body).ToArray();
        if (!PublicKey.Value.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new SignatureVerificationException("The server's signature does not match its answer.");

        // The body was read to verify it; the caller gets it again, with the same headers.
        var content = new ByteArrayContent(body);
        foreach (var header in response.Content.Headers)
            content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        response.Content = content;
        return response;
    }
}
