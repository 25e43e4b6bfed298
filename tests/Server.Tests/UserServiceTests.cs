/*
 * Tests the user service against the server's real storage. Each test seeds rows through small
 * helpers: Save for plain accounts, Sql for raw statements, and settings updaters. It then calls
 * one service method and reads the results back through the user database. Users come from
 * CreateUserSource for own accounts, Ann for a Windows user with a fixed security identifier, and
 * LoginSource for a plain login. Stored secrets are checked by decrypting them with
 * TripleDesCipher, which shows they are not kept as plain text.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own factory, and Dispose
/// releases it afterwards.
/// </summary>
public class UserServiceTests : IDisposable
{
    private const string AnnSid = "S-1-5-21-1004336348-1177238915-682003330-1001";
    private const string GoneSid = "S-1-5-21-9-9-9-1001";
    private readonly ServerFactory _factory = new();

    /// <summary>
    /// Resolved anew from the factory's container on every access rather than kept in a field.
    /// </summary>
    private UserService Service => _factory.Services.GetRequiredService<UserService>();
    private IUserDatabase Users => _factory.Services.GetRequiredService<IUserDatabase>();
    /// <summary>
    /// The security identifier is fixed while the username can vary, so tests can find or rename
    /// the same directory user under another name.
    /// </summary>
    private static WindowsUser Ann(string username = @"CORP\ann") => new(username, AnnSid, "Ann", "Lee", "Ann Lee");

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// Returns null when no row has the id, which the delete tests rely on.
    /// </summary>
    private async Task<ServerUser> Get(int id) => (await Users.GetUsersAsync(default, id)).SingleOrDefault();

    /// <summary>
    /// Stores an own account whose key is the lower-cased username, with username and display name
    /// as given. change runs before the save, so seeded fields are written in the same row, and the
    /// returned user carries its assigned id.
    /// </summary>
    private Task<ServerUser> Save(string username, Action<ServerUser> change = null)
    {
        var user = ServerUser.CreateNew(UserTypes.ManicTime, username.ToLower(), username, username);
        change?.Invoke(user);
        return Users.SaveAsync(user, default);
    }

    /// <summary>
    /// Runs a statement on a new connection and returns its scalar result as a number; a statement
    /// with no result, such as a plain INSERT, gives 0.
    /// </summary>
    private long Sql(string sql, params (string, object)[] parameters)
    {
        using var connection = _factory.Services.GetRequiredService<Database>().Open();
        using var command = Database.Command(connection, sql, parameters);
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// A minimal login source with no Windows identifier and a user id of 0. Its details always
    /// report the display name Login User, which the create tests read back.
    /// </summary>
    private record LoginSource(string Username, string ExternalUsername = null, bool IsExternallyAuthenticated = false) : IUserSource
    {
        public int ManicTimeUserId => 0;
        public string UserType => "Login";
        public string UserKey => Username;
        public string FirstName => "First";
        public string LastName => "Last";
        public string WindowsIdentifier => null;
        public Task<UserDetails> GetUserDetailsAsync() => Task.FromResult(new UserDetails("Login User"));
        public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => GetUserDetailsAsync();
    }

    [Fact]
    public async Task Create_OwnAccountsAndLoginUsers()
    {
        // The key is stored lower-cased while the username keeps its case, and the lock secret is
        // kept encrypted.
        var created = await Service.CreateManicTimeUserAsync(Service.CreateUserSource("Ann@x.org", "Ann", lockSecret: "lock"), default);
        var stored = await Get(created.UserId);
        Assert.Equal(("ManicTime", "ann@x.org", "Ann@x.org", "Ann"), (stored.UserType, stored.UserKey, stored.Username, stored.DisplayName));
        Assert.Equal("lock", TripleDesCipher.Decrypt(stored.LockSecret));
        // A source without a lock secret is refused, and so is the username bob even with one;
        // both throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Service.CreateManicTimeUserAsync(Service.CreateUserSource("bob@x.org"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => Service.CreateManicTimeUserAsync(Service.CreateUserSource("bob", lockSecret: "lock"), default));

        // A Windows user is created with its names and security identifier but no password.
        var login = await Get((await Service.CreateUserAsync(Ann(), default)).UserId);
        Assert.Equal((@"CORP\ann", "Ann", "Lee", AnnSid, null), (login.Username, login.FirstName, login.LastName, login.WindowsIdentifier, login.Password));
    }

    [Fact]
    public async Task Find_MatchesWindowsIdentifierExternalLoginOrUsername()
    {
        var windows = await Save("win", u => u.WindowsIdentifier = AnnSid);
        var external = await Save("ext", u => (u.ExternalLogin, u.IsExternallyAuthenticated) = ("Ext@Login", true));
        var own = await Save("carl@x.org");

        // The username differs, yet the security identifier alone finds the user.
        Assert.Equal(windows.UserId, (await Service.GetAsync(Ann("other"), default)).UserId);
        // An externally authenticated source is matched on its external username, here in other
        // case than the stored login.
        Assert.Equal(external.UserId, (await Service.GetAsync(new LoginSource("x", "ext@login", true), default)).UserId);
        // Neither a source flagged external without an external username nor a plain source named
        // ext finds the externally authenticated user saved as ext.
        Assert.Null(await Service.GetAsync(new LoginSource("ext", IsExternallyAuthenticated: true), default));
        Assert.Null(await Service.GetAsync(new LoginSource("ext"), default));
        // With default settings the username comparison ignores case, and GetByKeyAsync matches
        // the key the same way.
        Assert.Equal(own.UserId, (await Service.GetAsync(new LoginSource("CARL@x.org"), default)).UserId);
        Assert.Equal(own.UserId, (await Service.GetByKeyAsync(Service.CreateUserSource("Carl@X.org"), default)).UserId);

        using (var global = await _factory.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            global.Set("usernameComparison.ignoreCase", false);
            await global.CommitAsync();
        }
        // Saved as a plain e followed by a combining acute accent.
        var rene = await Save("rene\u0301");
        Assert.Null(await Service.GetAsync(new LoginSource("CARL@x.org"), default));
        // The precomposed é does not match the decomposed stored form, so no Unicode normalization
        // is applied; only the exact sequence finds the user.
        Assert.Null(await Service.GetAsync(new LoginSource("ren\u00e9"), default));
        Assert.Equal(rene.UserId, (await Service.GetAsync(new LoginSource("rene\u0301"), default)).UserId);
    }

    [Fact]
    public async Task GetOrCreate_FindsOrCreatesUsers()
    {
        var first = await Service.GetOrCreateUserAsync(new LoginSource("dan"), default);
        var again = await Service.GetOrCreateUserAsync(new LoginSource("dan"), default);
        // The first call creates the user and reports IsNew; the second finds the same row.
        Assert.Equal((true, false, first.User.UserId), (first.IsNew, again.IsNew, again.User.UserId));
        // Results follow input order, whether the user was created (eve) or already existed (dan).
        var users = await Service.GetOrCreateUsersAsync(new[] { new LoginSource("eve"), new LoginSource("dan") }, default);
        Assert.Equal(new[] { "eve", "dan" }, users.Select(u => u.Username));

        var byKey = await Service.GetOrCreateUserByKeyAsync(Ann(), default);
        Assert.Equal((true, "Ann Lee"), (byKey.IsNew, byKey.User.DisplayName));
        // Same security identifier under a new username: the existing user is returned and its
        // stored username is updated.
        var renamed = await Service.GetOrCreateUserByKeyAsync(Ann(@"CORP\ann.lee"), default);
        Assert.Equal((false, byKey.User.UserId), (renamed.IsNew, renamed.User.UserId));
        Assert.Equal(@"CORP\ann.lee", (await Get(byKey.User.UserId)).Username);
        // Looking up an own account by key does not create it; an unknown key throws
        // UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Service.GetOrCreateUserByKeyAsync(Service.CreateUserSource("new@x.org"), default));
        var byKeys = await Service.GetOrCreateUsersByKeyAsync(new IUserSource[] { new LoginSource("fay"), Ann() }, default);
        Assert.Equal(new[] { "fay", @"CORP\ann" }, byKeys.Select(u => u.Username));

        // A created user's display name comes from the source's details, so LoginSource yields
        // Login User.
        var created = await Service.GetOrCreateAsync(new LoginSource("gil"), default);
        var found = await Service.GetOrCreateAsync(new LoginSource("gil"), default);
        Assert.Equal((true, false, "Login User", created.User.UserId), (created.IsNew, found.IsNew, created.User.DisplayName, found.User.UserId));
    }

    [Fact]
    public async Task Lock_ByIdAndWithSecret()
    {
        var user = await Save("ann@x.org");
        // Only the id is set on this user object, which is enough to lock and unlock by id.
        await Service.LockUserAsync(new ManicTimeUser(null, null, null, null, null, null, null) { ManicTimeUserId = user.UserId }, default);
        Assert.True((await Get(user.UserId)).IsSuspended);
        await Service.UnlockUserAsync(new ManicTimeUser(null, null, null, null, null, null, null) { ManicTimeUserId = user.UserId }, default);
        Assert.False((await Get(user.UserId)).IsSuspended);

        // Locking with a secret stores it encrypted on the user found by username.
        await Service.LockUserWithSecretAsync(Service.CreateUserSource("ann@x.org", lockSecret: "secret"), default);
        Assert.Equal("secret", TripleDesCipher.Decrypt((await Get(user.UserId)).LockSecret));
        // A wrong lock secret returns null and leaves the user locked.
        Assert.Null(await Service.UnlockUserWithSecretAsync(Service.CreateUserSource("ann@x.org", null, "pw", "tok", "cookie", "wrong"), default));
        // The right secret clears the lock secret and stores the token and cookie secret
        // encrypted; the password is not stored as the given text.
        await Service.UnlockUserWithSecretAsync(Service.CreateUserSource("ann@x.org", null, "pw", "tok", "cookie", "secret"), default);
        var unlocked = await Get(user.UserId);
        Assert.Equal((null, "tok", "cookie"), (unlocked.LockSecret, TripleDesCipher.Decrypt(unlocked.Token), TripleDesCipher.Decrypt(unlocked.CookieSecret)));
        Assert.NotEqual("pw", unlocked.Password);
    }

    [Fact]
    public async Task Passwords_AreForgottenAndReset()
    {
        var user = await Save("ann@x.org");
        await Save("bob@x.org", u => u.LockSecret = "locked");
        // A user holding a lock secret gets no reset, so ForgetPasswordAsync returns null for bob.
        Assert.Null(await Service.ForgetPasswordAsync(new ManicTimeUser("bob@x.org", null, null, null, null, null, "reset"), default));
        // The reset secret passed as the last argument is stored encrypted.
        await Service.ForgetPasswordAsync(new ManicTimeUser("ann@x.org", null, null, null, null, null, "reset"), default);
        Assert.Equal("reset", TripleDesCipher.Decrypt((await Get(user.UserId)).PasswordResetSecret));

        // A wrong reset secret returns null. The matching one clears the stored reset secret and
        // returns the user with a new encrypted token.
        Assert.Null(await Service.ResetPasswordAsync(new ManicTimeUser("ann@x.org", null, "pw", "tok", "cookie", null, "guess"), default));
        var reset = await Service.ResetPasswordAsync(new ManicTimeUser("ann@x.org", null, "pw", "tok", "cookie", null, "reset"), default);
        Assert.Equal((null, "tok"), ((await Get(user.UserId)).PasswordResetSecret, TripleDesCipher.Decrypt(reset.Token)));
        // The hard reset takes no reset secret and still replaces the token.
        var hard = await Service.ResetPasswordHardAsync(new ManicTimeUser("ann@x.org", null, "pw2", "tok2", "cookie2", null, null), default);
        Assert.Equal("tok2", TripleDesCipher.Decrypt((await Get(hard.UserId)).Token));

        // One reset is two days old and one an hour old; only the older is removed, so the expiry
        // falls between the two.
        var old = await Save("old@x.org", u => (u.PasswordResetSecret, u.PasswordResetDate) = ("s", DateTime.Now.AddDays(-2)));
        var recent = await Save("new@x.org", u => (u.PasswordResetSecret, u.PasswordResetDate) = ("s", DateTime.Now.AddHours(-1)));
        await Service.RemoveAllExpiredPasswordResetsAsync(default);
        Assert.Equal((null, "s"), ((await Get(old.UserId)).PasswordResetSecret, (await Get(recent.UserId)).PasswordResetSecret));
    }

    [Fact]
    public async Task Account_EmailMailErrorAndDeactivation()
    {
        var user = await Save("ann@x.org", u => u.LockSecret = "locked");
        // Changing the email rewrites both the username and the key.
        await Service.ChangeUserEmailAsync(user.UserId, "ann@y.org", default);
        Assert.Equal(("ann@y.org", "ann@y.org"), ((await Get(user.UserId)).Username, (await Get(user.UserId)).UserKey));
        // An unknown id throws NotFoundException, while an existing Windows-type user throws
        // UserNotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => Service.ChangeUserEmailAsync(999, "x@y.org", default));
        var windows = await Users.SaveAsync(ServerUser.CreateNew("Windows", AnnSid, @"CORP\ann", "Ann"), default);
        await Assert.ThrowsAsync<UserNotFoundException>(() => Service.ChangeUserEmailAsync(windows.UserId, "x@y.org", default));

        await Service.SetMailErrorAsync(user.UserId, "bounced", default);
        Assert.Equal("bounced", (await Get(user.UserId)).MailError);
        // Deactivate returns the user with status 0 and also stores that status.
        Assert.Equal(0, (await Service.Deactivate(windows, default)).Status);
        Assert.Equal(0, (await Get(windows.UserId)).Status);
    }

    [Fact]
    public async Task DeleteAsync_RemovesMembershipsAndEmptiedTeams()
    {
        var user = await Save("ann@x.org");
        var other = await Save("bob@x.org");
        var teams = _factory.Services.GetRequiredService<TeamDatabase>();
        await teams.SaveAsync(new Team(0, "alone", false, new[] { new TeamMember(user.UserId) }), default);
        await teams.SaveAsync(new Team(0, "shared", false, new[] { new TeamMember(user.UserId), new TeamMember(other.UserId) }), default);
        // This team differs from the first only by the true flag.
        await teams.SaveAsync(new Team(0, "individual", true, new[] { new TeamMember(user.UserId) }), default);

        await Service.DeleteAsync(user.UserId, default);

        Assert.Null(await Get(user.UserId));
        var left = await teams.GetAllAsync(default);
        // Expected: alone is removed once emptied, shared keeps only the other user, and the
        // flagged team stays, still listing the deleted user's id.
        Assert.Equal(new[] { "shared:" + other.UserId, "individual:" + user.UserId },
            left.Select(t => t.Name + ":" + string.Join(",", t.Members.Select(m => m.UserId))));
    }

    [Fact]
    public async Task Delete_RemovesEveryReferenceOfTheUser()
    {
        var user = await Save("ann@x.org");
        var other = await Save("bob@x.org");
        var teams = _factory.Services.GetRequiredService<TeamDatabase>();
        await teams.SaveAsync(new Team(0, "team", false, new[] { new TeamMember(user.UserId), new TeamMember(other.UserId) }), default);
        // Raw rows tie the user to a timeline and to the Admin role.
        Sql("INSERT INTO TimelineRow VALUES ('t1', @id, NULL, 'ManicTime/Tags'); INSERT INTO ServerRoleUserRow VALUES ('Admin', @id)", ("@id", user.UserId));
        // Screenshots go to a temporary folder with one subfolder per user id.
        var screenshots = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(screenshots, user.UserId.ToString()));
        var settings = _factory.Services.GetRequiredService<GlobalAppSettings>();
        using (var global = await settings.GetUpdaterForGlobalScopeAsync())
        {
            global.SetScreenshotsSettings(new ScreenshotsSettings(true, screenshots, null, null));
            // Work time entries for both users; only the other user's entry should remain.
            global.SetWorkTimeCustomWorkTime(new List<CustomWorkTime> { new() { UserId = user.UserId }, new() { UserId = other.UserId } });
            await global.CommitAsync();
        }
        // Settings scoped to this user alone, checked for removal at the end.
        var userScope = new[] { new SettingsScope("User", user.UserId.ToString()) };
        using (var own = await settings.GetUpdaterAsync(userScope, default))
        {
            own.Set("theme", "dark");
            await own.CommitAsync();
        }

        // Delete must also clear timelines, role rows, work time entries, the screenshot folder
        // and the user's own settings, as the asserts below check.
        await Service.Delete(user.UserId, default);

        Assert.Null(await Get(user.UserId));
        // Summing the two counts checks that both tables are empty in one query.
        Assert.Equal(0, Sql("SELECT (SELECT COUNT(*) FROM TimelineRow) + (SELECT COUNT(*) FROM ServerRoleUserRow)"));
        Assert.Equal(new[] { other.UserId }, (await teams.GetAllAsync(default)).Single().Members.Select(m => m.UserId));
        Assert.Equal(new[] { other.UserId }, settings.GetSnapshot().GetWorkTimeCustomWorkTime().Select(w => w.UserId));
        Assert.False(Directory.Exists(Path.Combine(screenshots, user.UserId.ToString())));
        Assert.Null(settings.GetSnapshot(userScope).Get<string>("theme"));
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferences_ClearsWhatDeletedUsersLeft()
    {
        // Delete returns the user marked as deleted, and saving stores that mark.
        var marked = await Users.SaveAsync((await Save("ann@x.org")).Delete(), default);
        // Role rows go to the marked user and to id 999, and team 1 gets member 998; neither 999
        // nor 998 is a saved user here.
        Sql("INSERT INTO ServerRoleUserRow VALUES ('Admin', @id), ('Admin', 999); INSERT INTO TeamRow VALUES (1, 't', 0); INSERT INTO TeamUserRow VALUES (1, 998)",
            ("@id", marked.UserId));

        await Service.RemoveAllDeletedUserReferences(default);
        Assert.Null(await Get(marked.UserId));
        // Only the marked user's role row is gone; the row for 999 remains.
        Assert.Equal(1, Sql("SELECT COUNT(*) FROM ServerRoleUserRow"));

        // The async form also clears rows whose ids match no user, here the role row for 999 and
        // the membership of 998.
        await Service.RemoveAllDeletedUserReferencesAsync(default);
        Assert.Equal(0, Sql("SELECT (SELECT COUNT(*) FROM ServerRoleUserRow) + (SELECT COUNT(*) FROM TeamUserRow)"));
    }

    [Fact]
    public async Task RenameDuplicateUsernames_RenamesDuplicatesGoneFromTheDirectory()
    {
        // Three users share the name ann: the first and third carry GoneSid, the second AnnSid.
        var first = await Save("ann", u => u.WindowsIdentifier = GoneSid);
        var present = await Save("ann", u => u.WindowsIdentifier = AnnSid);
        var gone = await Save("ann", u => u.WindowsIdentifier = GoneSid);
        var unique = await Save("bob", u => u.WindowsIdentifier = GoneSid);

        await Service.RenameDuplicateUsernamesAsync(default);

        // Only the later GoneSid duplicate is renamed with a _deleted suffix. The first ann keeps
        // its name although it also carries GoneSid, and bob, with no duplicate, is left alone.
        Assert.Equal(new[] { "ann", "ann", "ann_deleted", "bob" },
            new[] { first, present, gone, unique }.Select(u => Get(u.UserId).Result.Username));
    }

    /// <summary>
    /// The directory, except that looking up "unreachable" fails as a network error would.
    /// </summary>
    private class UnreachableFinder : IWindowsUserFinder
    {
        /// <summary>
        /// Every lookup except the failing identifier is handed to this finder.
        /// </summary>
        private readonly WindowsUserFinder _directory = new();

        /// <summary>
        /// The failure comes back as a faulted task rather than a thrown exception, as an awaited
        /// network call would report it.
        /// </summary>
        public Task<ServerUser> FindByWindowsIdentifierAsync(string identifier, CancellationToken cancellationToken) => identifier == "unreachable"
            ? Task.FromException<ServerUser>(new IOException("The directory cannot be reached."))
            : _directory.FindByWindowsIdentifierAsync(identifier, cancellationToken);

        public IUserSource Find(string username) => _directory.Find(username);
        public IUserSource FindBySecurityId(string securityId) => _directory.FindBySecurityId(securityId);
    }

    [Fact]
    public async Task DirectoryNames_UpdateStoredNames()
    {
        var byIdentifier = await Save("ann", u => (u.WindowsIdentifier, u.FirstName, u.LastName) = (AnnSid, "Old", "Name"));
        var unknown = await Save("zed", u => (u.WindowsIdentifier, u.FirstName) = (GoneSid, "Zed"));
        var unreachable = await Save("una", u => u.WindowsIdentifier = "unreachable");
        // The service is built with this finder in place of the registered one, and its other
        // dependencies come from the container.
        var service = ActivatorUtilities.CreateInstance<UserService>(_factory.Services, new UnreachableFinder());
        // The unreachable user comes first, so the later users being updated shows that one failed
        // lookup does not stop the rest.
        await service.UpdateNamesFromActiveDirectoryAsync(new[] { unreachable, byIdentifier, unknown }, default);
        Assert.Equal(("Ann", "Lee"), ((await Get(byIdentifier.UserId)).FirstName, (await Get(byIdentifier.UserId)).LastName));
        // A security identifier the directory does not resolve leaves the stored names as they
        // were.
        Assert.Equal("Zed", (await Get(unknown.UserId)).FirstName);

        var bySecurityId = await Users.SaveAsync(ServerUser.CreateNew("Windows", AnnSid, "ann", "Old Name"), default);
        // With default authentication settings, this Windows-type user keeps its display name; the
        // next test changes that setting.
        await Service.UpdateNameFromActiveDirectoryAsync(bySecurityId, default);
        Assert.Equal("Old Name", (await Get(bySecurityId.UserId)).DisplayName);
    }

    [Fact]
    public async Task DirectoryNames_UnderWindowsAuthentication_FollowTheSecurityId()
    {
        // Set before the first service is resolved from the factory.
        _factory.Settings["Settings:authentication.type"] = "Windows";
        var user = await Users.SaveAsync(ServerUser.CreateNew("Windows", AnnSid, "ann", "Old Name"), default);
        await Service.UpdateNamesFromActiveDirectoryBySecurityIdAsync(new[] { user }, default);
        // The username and display name are both replaced with what the directory returns for the
        // security identifier.
        Assert.Equal((@"CORP\ann", "Ann Lee"), ((await Get(user.UserId)).Username, (await Get(user.UserId)).DisplayName));
    }
}
