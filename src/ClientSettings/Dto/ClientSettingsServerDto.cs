/*
 * Plain property bags for a server connection (address, credentials, access token) and for a data
 * folder, with no behaviour.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsServerDto
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccessToken { get; set; }
    }

    public class ClientSettingsPathsDto
    {
        public string DataDir { get; set; }
    }
}
