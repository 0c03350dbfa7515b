namespace CalmeFen.Authentication;

/// <summary>
/// Both keys are base64 PKCS#1 blobs.
/// </summary>
public class PublicPrivateKeyPair(string privateKey, string publicKey)
{
    public string PrivateKey { get; } = privateKey;
    public string PublicKey { get; } = publicKey;
}
