using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    /// <summary>
    /// Settings handed to the clients; Global is a JSON object with one entry per section.
    /// </summary>
    public record ClientSettingsDto(string Global)
    {
        public ClientSettingsGlobalDto DeserializeGlobal() => JsonConvert.DeserializeObject<ClientSettingsGlobalDto>(Global ?? "{}");
    }

    public class ClientSettingsGlobalDto
    {
        public ClientSettingsLicensingDto Licensing { get; set; }
    }

    public class ClientSettingsLicensingDto
    {
        public string License { get; set; }
    }
}
