/*
 * Stores settings as JSON strings in the Setting table under a scope type, a scope id and a key,
 * and reads them through snapshots that load whole scopes once. A snapshot keeps its scopes in
 * order, most specific first (tenant, then global), and Get takes a key from the first scope that
 * holds it, otherwise from the configuration section "Settings". Updaters work on one scope and
 * write all of their changes in one transaction. Whether a tenant scope is used depends on the
 * user's tenant claim and on multitenancy.enabled, which is itself read from the global scope.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// Settings stored as JSON under keys, per scope; a key never stored falls back to the
    /// configuration section "Settings".
    /// </summary>
    public class GlobalAppSettings : IMultitenancySettings
    {
        private readonly Database _database;
        private readonly IConfiguration _defaults;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public GlobalAppSettings(Database database, IConfiguration configuration, IHttpContextAccessor httpContextAccessor)
        {
            _database = database;
            _defaults = configuration.GetSection("Settings");
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Both properties read the global scope only and go to the database again on every access.
        /// </summary>
        public bool UsernameComparisonIgnoreCase => GetSnapshot(null, false).Get<bool>("usernameComparison.ignoreCase");

        bool IMultitenancySettings.Enabled => GetSnapshot(null, false).Get<bool>("multitenancy.enabled");

        /// <summary>
        /// Without scopes, the current request's: its tenant when multitenancy is on, then global;
        /// with useRequestScopes false, global only.
        /// </summary>
        public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[] scopes = null, bool useRequestScopes = true)
        {
            // Explicit scopes take precedence. The Snapshot reads every scope when it is built, so
            // writes made after that are not visible through it.
            return new Snapshot(this, scopes ?? (useRequestScopes ? RequestScopes() : new[] { SettingsScope.Global }));
        }

        public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
        {
            return GetUpdaterAsync(RequestScopes(), cancellationToken);
        }

        public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken)
        {
            // Only the first scope is used, so a tenant request's updater reads and writes the
            // tenant scope, and any value missing there falls back to configuration rather than to
            // the global scope.
            return Task.FromResult(new GlobalAppSettingsUpdater(this, scopes[0]));
        }

        public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
        {
            return GetUpdaterAsync(new[] { SettingsScope.Global }, cancellationToken);
        }

        private SettingsScope[] RequestScopes()
        {
            // The tenant comes from the user's "tenant" claim, and without an HttpContext the
            // result is the global scope alone.
            var tenant = _httpContextAccessor.HttpContext?.User.FindFirst("tenant")?.Value;
            // The claim alone is not enough: a tenant scope is added only when the global
            // multitenancy.enabled setting is true.
            return tenant != null && ((IMultitenancySettings)this).Enabled
                ? new[] { new SettingsScope("Tenant", tenant), SettingsScope.Global }
                : new[] { SettingsScope.Global };
        }

        internal Dictionary<string, string> Read(SettingsScope scope)
        {
            using var connection = _database.Open();
            using var command = Database.Command(connection, "SELECT Key, Value FROM Setting WHERE ScopeType = @type AND ScopeId = @id",
                ("@type", scope.Type), ("@id", scope.Id));
            using var reader = command.ExecuteReader();
            var values = new Dictionary<string, string>();
            while (reader.Read())
                values[reader.GetString(0)] = reader.GetString(1);
            return values;
        }

        internal void Write(SettingsScope scope, IReadOnlyDictionary<string, string> changes)
        {
            using var connection = _database.Open();
            using var transaction = connection.BeginTransaction();
            foreach (var (key, value) in changes)
            {
                // A null value deletes the key, and any other value is upserted through INSERT OR
                // REPLACE on the (ScopeType, ScopeId, Key) primary key. The @value parameter is
                // also bound for deletes, where the statement ignores it.
                Database.Execute(connection, value == null
                        ? "DELETE FROM Setting WHERE ScopeType = @type AND ScopeId = @id AND Key = @key"
                        : "INSERT OR REPLACE INTO Setting (ScopeType, ScopeId, Key, Value) VALUES (@type, @id, @key, @value)",
                    ("@type", scope.Type), ("@id", scope.Id), ("@key", key), ("@value", value));
            }
            transaction.Commit();
        }

        internal T Get<T>(IEnumerable<IReadOnlyDictionary<string, string>> scopes, string key)
        {
            // A key that is present stops the search even when its value is null, which is how an
            // updater's pending Delete hides a stored value. For example, changes {blur: null}
            // over stored {blur: "true"} make Get<bool> return false.
            foreach (var values in scopes)
                if (values.TryGetValue(key, out var json))
                    return json == null ? default : JsonConvert.DeserializeObject<T>(json);
            // The key is looked up literally as a section name in "Settings", and a missing
            // section gives the type's default value.
            return _defaults.GetSection(key).Get<T>();
        }

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly GlobalAppSettings _settings;
            private readonly Dictionary<string, string>[] _scopes;

            public Snapshot(GlobalAppSettings settings, SettingsScope[] scopes)
            {
                _settings = settings;
                // Each scope is read once, in order, and every later Get works from these
                // dictionaries.
                _scopes = scopes.Select(settings.Read).ToArray();
            }

            public T Get<T>(string key) => _settings.Get<T>(_scopes, key);
        }
    }
}
