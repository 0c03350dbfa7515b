namespace CalmeFen.Authentication;

/// <summary>
/// What a signed token carries: the user name's SHA-256 hash, the desktop password's hash and the
/// administrator flag.
/// </summary>
public record HashedCredentials(string UserNameHash, string DesktopPasswordHash, bool IsAdministrator);
