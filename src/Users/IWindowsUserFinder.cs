using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Looks accounts up in the directory; a Windows identifier is the account's security identifier.
/// </summary>
public interface IWindowsUserFinder
{
    /// <summary>
    /// The account as a user with the directory's names; null when the directory has none.
    /// </summary>
    Task<ServerUser?> FindByWindowsIdentifierAsync(string identifier, CancellationToken cancellationToken);

    /// <summary>
    /// By name, "DOMAIN\name" or a name in any domain.
    /// </summary>
    IUserSource Find(string username);

    IUserSource FindBySecurityId(string securityId);
}
