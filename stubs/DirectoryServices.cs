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

    internal record DirectoryAccount(string Domain, string Name, string Password, string Sid, string GivenName, string Surname, string DisplayName);
}
