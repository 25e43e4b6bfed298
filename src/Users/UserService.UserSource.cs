/*
 * Adds to the user service a factory that wraps a username and optional display name, password,
 * token and three secrets in a new user source object.
 */
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Creates a user source containing user credentials.
    /// </summary>
    public IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null, string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
    {
        // Arguments are passed in the same order, so any omitted optional value reaches the
        // constructor as null, and each call builds a fresh instance.
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }
}
