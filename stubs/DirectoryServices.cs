// Stand-in for the Windows domain and its client library, which work on Windows only. The
// accounts (Domain, Name, Password, Sid, GivenName, Surname, DisplayName) come from the JSON file
// that the start names in AccountsFile.
using System.Text.Json;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            Name = name;
        }

        public static string AccountsFile { get; set; }

        /// <summary>
        /// The domain; null stands for every domain.
        /// </summary>
        public string Name { get; }

        internal DirectoryAccount[] Accounts => (AccountsFile == null || !File.Exists(AccountsFile)
                ? Array.Empty<DirectoryAccount>()
                : JsonSerializer.Deserialize<DirectoryAccount[]>(File.ReadAllText(AccountsFile)))
            .Where(a => Name == null || string.Equals(a.Domain, Name, StringComparison.OrdinalIgnoreCase)).ToArray();

        public bool ValidateCredentials(string userName, string password)
        {
            return Accounts.Any(a => string.Equals(a.Name, userName, StringComparison.OrdinalIgnoreCase) && a.Password == password);
        }

        public void Dispose()
        {
        }
    }

    public enum IdentityType
    {
        SamAccountName,
        Sid
    }

    public class UserPrincipal : IDisposable
    {
        /// <summary>
        /// The context of the account's own domain.
        /// </summary>
        public PrincipalContext Context { get; private init; }
        public string SamAccountName { get; private init; }
        public string Sid { get; private init; }
        public string GivenName { get; private init; }
        public string Surname { get; private init; }
        public string DisplayName { get; private init; }

        /// <summary>
        /// The account with that name or security identifier in the context's domain; null when
        /// there is none.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var account = context.Accounts.FirstOrDefault(a =>
                string.Equals(identityType == IdentityType.Sid ? a.Sid : a.Name, identityValue, StringComparison.OrdinalIgnoreCase));
            return account == null ? null : new UserPrincipal
            {
                Context = new PrincipalContext(ContextType.Domain, account.Domain), SamAccountName = account.Name, Sid = account.Sid,
                GivenName = account.GivenName, Surname = account.Surname, DisplayName = account.DisplayName
            };
        }

        public void Dispose()
        {
        }
    }

    internal record DirectoryAccount(string Domain, string Name, string Password, string Sid, string GivenName, string Surname, string DisplayName);
}
