/*
 * Holds the setup deployment file: a string named _override plus server and paths sections, both
 * typed with client settings DTOs. It has no behavior of its own.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup
{
    public class DeploymentFileDto
    {
        public string _override { get; set; }

        public ClientSettingsServerDto Server { get; set; }

        public ClientSettingsPathsDto Paths { get; set; }
    }
}
