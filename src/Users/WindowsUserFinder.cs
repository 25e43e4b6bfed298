using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    /// <summary>
    /// The identifier is read as a security identifier. The display name in the details is the one
    /// read during the directory lookup.
    /// </summary>
    public async Task<ServerUser?> FindByWindowsIdentifierAsync(string identifier, CancellationToken cancellationToken)
    {
        var windowsUser = FindBySecurityId(identifier);
        if (windowsUser == null)
            return null;
        var user = ServerUser.FromUserSource(windowsUser);
        user.SetUserDetails(await windowsUser.GetUserDetailsAsync());
        return user;
    }

    public IUserSource Find(string username)
    {
        // "CORP\ann" searches domain CORP for "ann". "ann" gives a null domain. "a\b\c" also gives
        // a null domain and searches for "c".
        var parts = username.Split('\\');
        return Find(parts.Length == 2 ? parts[0] : null, IdentityType.SamAccountName, parts[^1]);
    }

    public IUserSource FindBySecurityId(string securityId) => Find(null, IdentityType.Sid, securityId);

    /// <summary>
    /// A null domain uses the domain of the machine. The username is built as context name,
    /// backslash, account name: the form that Find(string) splits again.
    /// </summary>
    private static WindowsUser Find(string domain, IdentityType identityType, string value)
    {
        using var context = new PrincipalContext(ContextType.Domain, domain);
        using var principal = UserPrincipal.FindByIdentity(context, identityType, value);
        // Only strings are kept, so the context and principal can be disposed on return.
        return principal == null ? null : new WindowsUser($"{principal.Context.Name}\\{principal.SamAccountName}", principal.Sid.ToString(),
            principal.GivenName, principal.Surname, principal.DisplayName);
    }
}

/// <summary>
/// A directory account: its key and Windows identifier are its security identifier.
/// </summary>
public class WindowsUser : IUserSource
{
    private readonly string _displayName;

    public WindowsUser(string username, string securityId, string firstName, string lastName, string displayName)
    {
        Username = username;
        WindowsIdentifier = securityId;
        FirstName = firstName;
        LastName = lastName;
        _displayName = displayName;
    }

    /// <summary>
    /// Zero: a directory account is not a stored ManicTime user.
    /// </summary>
    public int ManicTimeUserId => 0;
    public string UserType => "Windows";
    public string UserKey => WindowsIdentifier;
    public string Username { get; }
    public string FirstName { get; }
    public string LastName { get; }
    public string ExternalUsername => null;
    public string WindowsIdentifier { get; }
    public bool IsExternallyAuthenticated => false;

    public Task<UserDetails> GetUserDetailsAsync() => Task.FromResult(new UserDetails(_displayName));

    /// <summary>
    /// The timeout and cancellation are ignored, and no directory call is made.
    /// </summary>
    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => GetUserDetailsAsync();
}
