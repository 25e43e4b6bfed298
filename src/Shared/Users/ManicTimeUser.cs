/*
 * Represents the server's own account as a sign-in source. It holds the username, display name and
 * secrets passed to its constructor, and answers the other members of the source with fixed
 * values. Its details come from the display name with no lookup.
 */
using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>
    /// The server's own account: its username is an e-mail address and its key the lower-cased
    /// username. The secrets are given in plain text.
    /// </summary>
    public class ManicTimeUser : IUserSource
    {
        public ManicTimeUser(string username, string displayName, string password, string token, string cookieSecret, string lockSecret,
            string passwordResetSecret)
        {
            Username = username;
            DisplayName = displayName;
            Password = password;
            Token = token;
            CookieSecret = cookieSecret;
            LockSecret = lockSecret;
            PasswordResetSecret = passwordResetSecret;
            // The reset date is stamped with local time when a reset secret is given and is null
            // otherwise; an initializer can replace it.
            PasswordResetDate = passwordResetSecret == null ? null : DateTime.Now;
        }

        public int ManicTimeUserId { get; init; }
        public string UserType => UserTypes.ManicTime;
        public string UserKey => Username?.ToLowerInvariant();
        public string Username { get; }
        public string DisplayName { get; }
        public string Password { get; }
        public string Token { get; }
        public string CookieSecret { get; }
        public string LockSecret { get; }
        public string PasswordResetSecret { get; }
        public DateTime? PasswordResetDate { get; init; }
        public string FirstName => null;
        public string LastName => null;
        public string ExternalUsername => null;
        public string WindowsIdentifier => null;
        public bool IsExternallyAuthenticated => false;

        public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

        public Task<UserDetails> GetUserDetailsAsync() => Task.FromResult(new UserDetails(DisplayName));

        /// <summary>
        /// The timeout and token are ignored because the details come from memory.
        /// </summary>
        public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => GetUserDetailsAsync();
    }
}
