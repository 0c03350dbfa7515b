/*
 * Wraps ASP.NET Core Identity's PasswordHasher to hash passwords and check them against stored
 * hashes.
 */
using Microsoft.AspNetCore.Identity;

namespace CalmeFen.Authentication;

public class PasswordService
{
    private readonly PasswordHasher<PasswordService> PasswordHasher = new();

    public string Hash(string password)
    {
        return PasswordHasher.HashPassword(this, password);
    }

    public bool Verify(string hash, string password)
    {
        // A SuccessRehashNeeded result is treated as a failed match.
        return PasswordHasher.VerifyHashedPassword(this, hash, password) ==
               PasswordVerificationResult.Success;
    }
}
