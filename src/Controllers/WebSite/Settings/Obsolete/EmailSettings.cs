/*
 * The constructor copies the email delivery settings out of a global settings snapshot into a flat
 * object. The two enabled flags are derived from which values are present.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class EmailSettings
    {
        public bool MailingEnabled { get; set; }
        public string FromMail { get; set; }
        public string FromMailAddress { get; set; }
        public int PredefinedSmtpProviderId { get; set; }
        public int? Port { get; set; }
        public string HostName { get; set; }
        public bool SslEnabled { get; set; }
        public bool AuthEnabled { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public EmailSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            FromMail = settingsSnapshot.GetEmailFromDisplayName();
            FromMailAddress = settingsSnapshot.GetEmailFromAddress();
            PredefinedSmtpProviderId = settingsSnapshot.GetEmailSmtpProviderId();
            Port = settingsSnapshot.GetEmailPort();
            HostName = settingsSnapshot.GetEmailHostName();
            // Mailing counts as enabled whenever a host name is configured.
            MailingEnabled = HostName != null;
            SslEnabled = settingsSnapshot.GetEmailSslEnabled();
            Username = settingsSnapshot.GetEmailUsername();
            // Authentication counts as enabled only when both a username and a password exist. The
            // stored password is read for this test but never copied into Password, which always
            // holds the fixed string below.
            AuthEnabled = Username != null && settingsSnapshot.GetEmailPassword() != null;
            Password = "xxxxxxxxx";
        }
    }
}
