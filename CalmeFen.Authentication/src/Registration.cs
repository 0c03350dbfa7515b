namespace CalmeFen.Authentication;

/// <summary>
/// A user registration file: the user name and a desktop password already hashed by
/// PasswordService.
/// </summary>
public record Registration(string UserName, string DesktopPasswordHash);
