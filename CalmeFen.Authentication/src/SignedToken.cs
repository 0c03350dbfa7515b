namespace CalmeFen.Authentication;

/// <summary>
/// The base64 text of the serialised HashedCredentials and its signature; an activation file holds
/// one as JSON.
/// </summary>
public record SignedToken(string Token, string Signature);
