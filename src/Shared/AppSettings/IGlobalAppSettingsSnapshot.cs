namespace Oblatix.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>
        /// The value of the first scope that holds the key, else the configuration's "Settings"
        /// section, else the type's default.
        /// </summary>
        T Get<T>(string key);
    }
}
