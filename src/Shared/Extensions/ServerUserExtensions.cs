/*
 * Compares a stored user's Windows identifier with a sign-in source's, ignoring case; two nulls
 * count as equal.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Extensions
{
    public static class ServerUserExtensions
    {
        public static bool IsForSameWindowsUser(this ServerUser user, IUserSource windowsUser) =>
            string.Equals(user.WindowsIdentifier, windowsUser.WindowsIdentifier, StringComparison.OrdinalIgnoreCase);
    }
}
