/*
 * Buffers changes to one scope as JSON strings, with null marking a deletion. Reads lay the
 * pending changes over the scope's stored values, and a commit writes the changes and folds them
 * into the stored copy so the updater stays usable afterwards.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// Collects changes to one scope; CommitAsync writes them, and disposing without a commit
    /// discards them. Reads see the changes made so far.
    /// </summary>
    public class GlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
    {
        private readonly GlobalAppSettings _settings;
        private readonly SettingsScope _scope;
        private readonly Dictionary<string, string> _stored;
        private readonly Dictionary<string, string> _changes = new();

        public GlobalAppSettingsUpdater(GlobalAppSettings settings, SettingsScope scope)
        {
            _settings = settings;
            _scope = scope;
            _stored = settings.Read(scope);
        }

        /// <summary>
        /// Pending changes are checked first, so after Set("a", 1), Get&lt;int&gt;("a") returns 1
        /// even before a commit.
        /// </summary>
        public T Get<T>(string key) => _settings.Get<T>(new[] { _changes, _stored }, key);

        public void Set<T>(string key, T value) => _changes[key] = JsonConvert.SerializeObject(value);

        public void Delete(string key) => _changes[key] = null;

        public string[] GetAllRootKeys()
        {
            // Returns the stored and pending keys minus those pending deletion. For example,
            // stored {a, b} followed by Delete("b") and Set("c", …) gives a and c.
            return _stored.Keys.Union(_changes.Keys).Where(k => !_changes.TryGetValue(k, out var v) || v != null).ToArray();
        }

        public Task CommitAsync(CancellationToken cancellationToken = default)
        {
            // The write comes first, so if it throws, both dictionaries stay as they were and the
            // commit can be retried.
            _settings.Write(_scope, _changes);
            foreach (var (key, value) in _changes)
                if (value == null)
                    _stored.Remove(key);
                else
                    _stored[key] = value;
            _changes.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the pending changes are cleared, and nothing is written.
        /// </summary>
        public void Dispose() => _changes.Clear();
    }
}
