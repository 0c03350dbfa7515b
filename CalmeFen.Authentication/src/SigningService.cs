/*
 * Signs and verifies strings with RSA, SHA-256 and PKCS#1 v1.5 padding, passing keys and
 * signatures as Base64 text. GeneratePublicPrivateKeyPair makes a 2048-bit pair in the PKCS#1
 * encodings that Sign and Verify import.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalmeFen.Authentication;

public static class SigningService
{
    private static readonly RSASignaturePadding SignaturePadding = RSASignaturePadding.Pkcs1;
    private static readonly HashAlgorithmName HashAlgorithmName = HashAlgorithmName.SHA256;

    public static bool Verify(string signature, string data, string publicKey)
    {
        // The requested 2048-bit size is replaced by whatever key is imported next.
        using var rsa = new RSACryptoServiceProvider(2048);

        rsa.ImportRSAPublicKey(Convert.FromBase64String(publicKey), out _);
        var dataBytes = Encoding.UTF8.GetBytes(data);

        byte[] signatureBytes;

        // Only a malformed signature is rethrown with this message; a malformed public key's
        // Base64 error propagates unwrapped.
        try
        {
            signatureBytes = Convert.FromBase64String(signature);
        }
        catch (Exception e)
        {
            throw new Exception("The signature is not valid.", e);
        }

        // A well-formed but wrong signature returns false instead of throwing.
        return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName, SignaturePadding);
    }

    public static string Sign(string data, string privateKey)
    {
        var dataBytes = Encoding.UTF8.GetBytes(data);

        using var rsa = new RSACryptoServiceProvider(2048);

        rsa.ImportRSAPrivateKey(Convert.FromBase64String(privateKey), out _);

        var signedData = rsa.SignData(dataBytes, HashAlgorithmName, SignaturePadding);

        return Convert.ToBase64String(signedData);
    }

    public static PublicPrivateKeyPair GeneratePublicPrivateKeyPair()
    {
        using var rsa = new RSACryptoServiceProvider(dwKeySize: 2048);
        
        return new PublicPrivateKeyPair(privateKey: Convert.ToBase64String(rsa.ExportRSAPrivateKey()),
                publicKey: Convert.ToBase64String(rsa.ExportRSAPublicKey()));
    }
}
