/*
 * Builds and checks signed login tokens. A SHA-256 user-name hash, an Identity password hash and
 * an administrator flag are serialized to JSON, Base64-encoded and RSA-signed. Verification checks
 * the signature with the public key, decodes the credentials, then compares the user-name hash and
 * verifies the password against the stored hash.
 */
using System.Text;
using System.Text.Json;

namespace CalmeFen.Authentication;

public class TokenService(PasswordService passwordService)
{
    public SignedToken Generate(string desktopPassword, string userName, string privateKey,
        bool isAdministrator = false,
        bool isDesktopPasswordHashed = false)
    {
        string hashedPassword;

        // An already-hashed password skips the length rule and must be an Identity hash, or later
        // verification fails.
        if (isDesktopPasswordHashed == false)
        {
            if (desktopPassword.Length < 12)
            {
                throw new ArgumentException("Password must be at least 12 characters long");
            }

            hashedPassword = passwordService.Hash(desktopPassword);
        }
        else
        {
            hashedPassword = desktopPassword;
        }

        var tokenJson = JsonSerializer.Serialize(new HashedCredentials(UserNameHash: HashingService.Hash(userName),
            DesktopPasswordHash: hashedPassword, IsAdministrator: isAdministrator));

        var tokenBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(tokenJson));

        // The Base64 text itself is signed, so verifiers must check the Token string exactly as
        // stored, before decoding it.
        var signature = SigningService.Sign(tokenBase64, privateKey);

        return new SignedToken(Token: tokenBase64, Signature: signature);
    }

    public bool Verify(string desktopPassword, SignedToken signedToken, string userName, string publicKey)
    {
        var hashedCredentials = GetHashedCredentials(signedToken, publicKey);

        return Verify(desktopPassword, userName, hashedCredentials);
    }

    public bool Verify(string desktopPassword, string userName, HashedCredentials hashedCredentials)
    {
        var hashedUserName = HashingService.Hash(userName);

        // Ordinal, case-sensitive comparison; both sides are lowercase hex from HashingService.
        if (hashedUserName.Equals(hashedCredentials.UserNameHash) == false)
        {
            return false;
        }

        return passwordService.Verify(hashedCredentials.DesktopPasswordHash, desktopPassword);
    }

    public static HashedCredentials GetHashedCredentials(SignedToken signedToken, string publicKey)
    {
        if (SigningService.Verify(signature: signedToken.Signature, data: signedToken.Token, publicKey: publicKey) ==
            false)
        {
            // A bad signature throws rather than returning false, so the Verify overload taking a
            // SignedToken throws for forged tokens.
            throw new UnauthorizedAccessException();
        }

        var jsonToken = Encoding.UTF8.GetString(Convert.FromBase64String(signedToken.Token));

        var hashedCredentials = JsonSerializer.Deserialize<HashedCredentials>(jsonToken)!;

        return hashedCredentials;
    }

    public string GetUserNameHash(string file, string publicKey)
    {
        if (File.Exists(file) == false)
        {
            throw new FileNotFoundException("File not found", file);
        }

        var json = File.ReadAllText(file);

        // Case-insensitive matching lets lowercase JSON keys such as token and signature bind to
        // the record's properties.
        var signedToken = JsonSerializer.Deserialize<SignedToken>(json, new JsonSerializerOptions()
        {
            PropertyNameCaseInsensitive = true
        })!;

        var hashedCredentials = GetHashedCredentials(signedToken, publicKey);
        
        return hashedCredentials.UserNameHash;
    }
}
