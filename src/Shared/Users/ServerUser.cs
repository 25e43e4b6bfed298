/*
 * Holds a mutable user that mirrors a UserRow and can be built from explicit values or from a
 * sign-in source. Account changes such as locking, unlocking and password resets return a shallow
 * copy with the change applied, so the receiver keeps its old values. The two name setters change
 * the instance in place.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>
    /// A user as stored in UserRow. The properties are the columns; the changing methods return a
    /// changed copy. UserId and Name are second names of ManicTimeUserId and DisplayName.
    /// </summary>
    public class ServerUser
    {
        public int ManicTimeUserId { get; set; }
        public string UserType { get; set; }
        public string UserKey { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ExternalLogin { get; set; }
        public string WindowsIdentifier { get; set; }
        public bool IsExternallyAuthenticated { get; set; }
        public bool IsSuspended { get; set; }
        public bool KeepsFirstLastName { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public string CookieSecret { get; set; }
        public string LockSecret { get; set; }
        public string PasswordResetSecret { get; set; }
        public DateTime? PasswordResetDate { get; set; }
        public string MailError { get; set; }
        /// <summary>
        /// New users start with Status 1; Deactivate sets it to 0.
        /// </summary>
        public int Status { get; set; } = 1;
        /// <summary>
        /// Soft-delete flag; UserDatabaseQuery filters rows on Deleted = 0 or 1.
        /// </summary>
        public bool Deleted { get; set; }
        public bool StopAssignmentProcessing { get; set; }

        public int UserId => ManicTimeUserId;
        public string Name => DisplayName;

        public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string password = null,
            string token = null, string cookieSecret = null, string lockSecret = null, int status = 1, string passwordResetSecret = null)
        {
            return new ServerUser
            {
                UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, Password = password, Token = token,
                CookieSecret = cookieSecret, LockSecret = lockSecret, Status = status, PasswordResetSecret = passwordResetSecret
            };
        }

        /// <summary>
        /// Copies identity fields only. DisplayName, the secrets and the flags keep their defaults,
        /// Status is 1 and ManicTimeUserId is 0, so saving the result inserts a new row.
        /// </summary>
        public static ServerUser FromUserSource(IUserSource userSource)
        {
            return new ServerUser
            {
                UserType = userSource.UserType, UserKey = userSource.UserKey, Username = userSource.Username, FirstName = userSource.FirstName,
                LastName = userSource.LastName, ExternalLogin = userSource.ExternalUsername, WindowsIdentifier = userSource.WindowsIdentifier,
                IsExternallyAuthenticated = userSource.IsExternallyAuthenticated
            };
        }

        /// <summary>
        /// Changes this instance in place, unlike the methods that go through With.
        /// </summary>
        public void SetFirstAndLastName(string firstName, string lastName)
        {
            FirstName = firstName;
            LastName = lastName;
        }

        public void SetUserDetails(UserDetails details) => DisplayName = details.Name;

        public ServerUser Update(string username, string displayName, string userKey) =>
            With(u => (u.Username, u.DisplayName, u.UserKey) = (username, displayName, userKey));

        public ServerUser Lock(string lockSecret) => With(u => u.LockSecret = lockSecret);

        /// <summary>
        /// Replaces the credentials and clears LockSecret; any pending password reset is left as it
        /// is.
        /// </summary>
        public ServerUser Unlock(string password, string token, string cookieSecret) =>
            With(u => (u.Password, u.Token, u.CookieSecret, u.LockSecret) = (password, token, cookieSecret, null));

        public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
            With(u => (u.PasswordResetSecret, u.PasswordResetDate) = (passwordResetSecret, passwordResetDate));

        public ServerUser RemoveResetPassword() => With(u => (u.PasswordResetSecret, u.PasswordResetDate) = (null, null));

        /// <summary>
        /// Behaves exactly like ResetPasswordHard.
        /// </summary>
        public ServerUser ResetPassword(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret);

        /// <summary>
        /// Clears any pending reset first, so the result has a null reset secret and date, then
        /// sets the new credentials; LockSecret is kept.
        /// </summary>
        public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
            RemoveResetPassword().With(u => (u.Password, u.Token, u.CookieSecret) = (password, token, cookieSecret));

        public ServerUser SetMailError(string mailError) => With(u => u.MailError = mailError);

        public ServerUser Deactivate() => With(u => u.Status = 0);

        public ServerUser Delete() => With(u => u.Deleted = true);

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every property is a string, int, bool or
        /// DateTime?, so the copy shares nothing mutable with the original.
        /// </summary>
        private ServerUser With(Action<ServerUser> change)
        {
            var copy = (ServerUser)MemberwiseClone();
            change(copy);
            return copy;
        }
    }

    /// <summary>
    /// The table of users; its columns are the properties of ServerUser.
    /// </summary>
    public class UserRow
    {
        public int ManicTimeUserId { get; set; }
    }
}
