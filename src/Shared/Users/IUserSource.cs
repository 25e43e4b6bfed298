namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>
    /// Who signs in or is looked up: the server's own account, or one from a login or the directory.
    /// </summary>
    public interface IUserSource
    {
        int ManicTimeUserId { get; }
        string UserType { get; }
        string UserKey { get; }
        string Username { get; }
        string FirstName { get; }
        string LastName { get; }
        string ExternalUsername { get; }
        string WindowsIdentifier { get; }
        bool IsExternallyAuthenticated { get; }

        Task<UserDetails> GetUserDetailsAsync();

        Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
    }

    public record UserDetails(string Name);
}
