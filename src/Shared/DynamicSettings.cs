using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// A JSON object edited entry by entry; other entries are kept as they are.
    /// </summary>
    public class DynamicSettings
    {
        private readonly JObject _settings;

        public DynamicSettings(string json)
        {
            _settings = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
        }

        public DynamicSettings Update(string key, object value)
        {
            _settings[key] = value == null ? null : JToken.FromObject(value);
            return this;
        }

        public string Serialize() => _settings.ToString(Newtonsoft.Json.Formatting.None);
    }
}
