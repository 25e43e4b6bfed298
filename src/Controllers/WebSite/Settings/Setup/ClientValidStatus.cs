namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup
{
    /// <summary>
    /// Whether the account that a deployment file names can sign in.
    /// </summary>
    public enum ClientValidStatus
    {
        Success,
        Invalid,
        Locked
    }
}
