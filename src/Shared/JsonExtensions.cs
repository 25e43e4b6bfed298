/*
 * Turns any object into JSON text through Json.NET's JsonConvert.SerializeObject.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
