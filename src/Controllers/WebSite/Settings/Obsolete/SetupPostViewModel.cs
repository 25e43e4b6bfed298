/*
 * Plain property bag for a setup form post, carrying the server URL, data folder choice and
 * folder, log-on and client credential fields, and two flags saying whether passwords should be
 * updated.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class SetupPostViewModel
    {
        public string ServerUrl { get; set; }
        public string DataFolderOption { get; set; }
        public string DataFolder { get; set; }
        public string LogOnAs { get; set; }
        public string ClientUsername { get; set; }
        public string ClientPassword { get; set; }
        public bool UpdateClientPassword { get; set; }
        public bool UpdatePassword { get; set; }
        public bool LogOnAsFollowingMtAuth { get; set; }
        public string ClientUsernameMtAuth { get; set; }
    }
}
