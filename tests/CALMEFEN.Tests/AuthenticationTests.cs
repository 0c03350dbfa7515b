/*
 * Checks the token, password, hashing and signing code together. A token is made with a password,
 * a user name and a private key, and it is later checked with the public key of the same pair. One
 * key pair is made for the whole class and shared by every test, and each test builds its own
 * tokens from it.
 */
using System.Text.Json;
using CalmeFen.Authentication;

namespace CALMEFEN.Tests;

public class AuthenticationTests
{
    /// <summary>
    /// The field is static, so the costly key generation runs only once. Every test signs with
    /// PrivateKey and checks with PublicKey from this pair.
    /// </summary>
    private static readonly PublicPrivateKeyPair Keys = SigningService.GeneratePublicPrivateKeyPair();
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh TokenService.
    /// </summary>
    private readonly TokenService TokenService = new(new PasswordService());

    [Fact]
    public void GeneratedTokenVerifiesOnlyWithItsUserNameAndPassword()
    {
        var token = TokenService.Generate("correct horse battery", "Alice", Keys.PrivateKey, isAdministrator: true);

        Assert.True(TokenService.Verify("correct horse battery", token, "Alice", Keys.PublicKey));
        Assert.False(TokenService.Verify("wrong horse battery!", token, "Alice", Keys.PublicKey));
        // The user name is compared case by case, so "alice" does not match a token made for
        // "Alice".
        Assert.False(TokenService.Verify("correct horse battery", token, "alice", Keys.PublicKey));
        Assert.True(TokenService.GetHashedCredentials(token, Keys.PublicKey).IsAdministrator);
    }

    [Fact]
    public void ChangedTokenOrOtherKeyIsRefused()
    {
        var token = TokenService.Generate("correct horse battery", "Alice", Keys.PrivateKey);
        // Replaces every occurrence of the character at index 10 with 'B', or with 'A' if it was
        // 'B'. The token text therefore always differs from the text that was signed.
        var changed = token with { Token = token.Token.Replace(token.Token[10], token.Token[10] == 'A' ? 'B' : 'A') };
        var otherKeys = SigningService.GeneratePublicPrivateKeyPair();

        Assert.Throws<UnauthorizedAccessException>(() => TokenService.GetHashedCredentials(changed, Keys.PublicKey));
        // An unchanged token checked against an unrelated, newly made public key is refused in the
        // same way.
        Assert.Throws<UnauthorizedAccessException>(() => TokenService.GetHashedCredentials(token, otherKeys.PublicKey));
    }

    [Fact]
    public void PlainPasswordsUnder12CharactersAreRefusedButPrehashedOnesAreKept()
    {
        // "short" has 5 characters, which is under the 12 needed for a plain password.
        Assert.Throws<ArgumentException>(() => TokenService.Generate("short", "Alice", Keys.PrivateKey));

        var hash = new PasswordService().Hash("correct horse battery");
        // With isDesktopPasswordHashed set, the given hash is stored as it is. It comes back
        // unchanged and still verifies against the plain password.
        var token = TokenService.Generate(hash, "Alice", Keys.PrivateKey, isDesktopPasswordHashed: true);

        Assert.Equal(hash, TokenService.GetHashedCredentials(token, Keys.PublicKey).DesktopPasswordHash);
        Assert.True(TokenService.Verify("correct horse battery", token, "Alice", Keys.PublicKey));
    }

    [Fact]
    public void ActivationFileWrittenInCamelCaseIsRead()
    {
        var token = TokenService.Generate("correct horse battery", "Alice", Keys.PrivateKey);
        var path = Path.GetTempFileName();
        // Property names are written in camelCase, so GetUserNameHash has to read that casing from
        // the file.
        File.WriteAllText(path, JsonSerializer.Serialize(token, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));

        Assert.Equal(HashingService.Hash("Alice"), TokenService.GetUserNameHash(path, Keys.PublicKey));
        File.Delete(path);
        // Once the file is deleted, the same call throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => TokenService.GetUserNameHash(path, Keys.PublicKey));
    }

    [Fact]
    public void MalformedSignatureIsReportedAsNotValid()
    {
        // Assert.Throws needs the exact type Exception, not a subclass of it.
        var exception = Assert.Throws<Exception>(() => SigningService.Verify("not base64!", "data", Keys.PublicKey));

        Assert.Equal("The signature is not valid.", exception.Message);
    }

    [Fact]
    public void SignedConfigurationVerifiesOnlyForTheSameText()
    {
        var text = "Byte Index,Content\r\n4,Speed\r\n";
        var signature = SigningService.Sign(HashingService.Hash(text), Keys.PrivateKey);

        Assert.True(SigningService.Verify(signature, HashingService.Hash(text), Keys.PublicKey));
        // Replacing "4" with "5" changes a single character, and that is enough to make the hash,
        // and so the signature check, fail.
        Assert.False(SigningService.Verify(signature, HashingService.Hash(text.Replace("4", "5")), Keys.PublicKey));
    }
}
