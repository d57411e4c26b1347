namespace Selrilix.Services.License;

/// <summary>
/// A response from the Selrilix API server whose signature does not verify against
/// Constants.ApiPublicKeyPem.
/// </summary>
public class SignatureVerificationException : Exception
{
    public SignatureVerificationException(string message) : base(message)
    {
    }
}
