/*
 * Represents one server entry of the JSON deployment file and converts it to and from the legacy
 * ManicTimeSettingsServer shape. The legacy form stores tag approval as "display", "highlight" or
 * "allowOnly", while this form uses "none", "warn" or "strict". ApprovedTagTypeMapper and the
 * branches in CreateManicTimeSettingsServerFromJsonServer translate between the two, and
 * ApproveServerTagsTypeMap supplies the lowercase names. Timelines pass through
 * SettingsServerTimeline, so a default home becomes null in the DTO. The static constructor fills
 * the map before any static member is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class SettingsServer
    {
        /// <summary>
        /// Two-way map between the JSON names and ApproveServerTagsType, filled with three pairs in
        /// the static constructor; ApprovedTagTypeMapper looks up a name by its enum value.
        /// </summary>
        public static readonly BiDictionary<string, ApproveServerTagsType> ApproveServerTagsTypeMap;

        public string Id { get; set; }

        public string Url { get; set; }

        public string AuthenticationType { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public int? SyncInterval { get; set; }

        public int? TagRefreshInterval { get; set; }

        public string ApproveTagsType { get; set; }

        public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }

        public SettingsServerTimelineDto[] Timelines { get; set; }

        public bool PublishScreenshots { get; set; }

        /// <summary>
        /// Builds the JSON-side server from a legacy one. Id reuses the URL, AuthenticationType is
        /// fixed to "Windows", and tokens and headers stay null. A publish interval of exactly 60
        /// is stored as null: 60 gives null, while 30 gives 30.
        /// </summary>
        public static SettingsServer CreateServerDtoFromLegacy(
            ManicTimeSettingsServer server,
            int? publishInterval
        )
        {
            // Timelines is null when the legacy server has no published timelines. Otherwise each
            // entry is wrapped in SettingsServerTimeline, which turns a null home into the device
            // default, and Create then writes that default back as null.
            var settingsServer = new SettingsServer
            {
                Id = server.Url,
                Url = server.Url,
                AuthenticationType = "Windows",
                Username = server.Username,
                Password = server.Password,
                AccessToken = null,
                RefreshToken = null,
                SyncInterval = publishInterval == 60 ? null : publishInterval,
                TagRefreshInterval = null,
                ApproveTagsType = ApprovedTagTypeMapper(server.Tags),
                DefaultRequestHeaders = null,
                Timelines = server
                    .PublishedTimelines
                    ?.Select(
                        a => SettingsServerTimelineDto.Create(
                            new SettingsServerTimeline(a.TimelineType, a.TimelineHome)
                        )
                    )
                    .ToArray(),
                PublishScreenshots = server.PublishScreenshots,
            };

            return settingsServer;
        }

        /// <summary>
        /// Translates a legacy tag string to its JSON name, ignoring case; for example "Highlight"
        /// maps to Warn and then to "warn". Null input and any unrecognised string both return
        /// null.
        /// </summary>
        public static string ApprovedTagTypeMapper(string tag)
        {
            if (tag == null)
            {
                return null;
            }

            ApproveServerTagsType? approveServerTagsType = null;

            if (tag.EqualsIgnoringCase("display"))
            {
                approveServerTagsType = ApproveServerTagsType.None;
            }
            else if (tag.EqualsIgnoringCase("highlight"))
            {
                approveServerTagsType = ApproveServerTagsType.Warn;
            }
            else if (tag.EqualsIgnoringCase("allowOnly"))
            {
                approveServerTagsType = ApproveServerTagsType.Strict;
            }

            // The returned name comes from the map rather than a literal, so it matches the names
            // used in the static constructor.
            return approveServerTagsType == null
                ? null
                : ApproveServerTagsTypeMap.GetBySecondOrDefault(approveServerTagsType.Value);
        }

        /// <summary>
        /// Reverse conversion: returns null for a null server. Tags stays null when ApproveTagsType
        /// matches none of the three JSON names, and timeline homes and schema names are copied
        /// unchanged, so a null Home stays null.
        /// </summary>
        public static ManicTimeSettingsServer CreateManicTimeSettingsServerFromJsonServer(SettingsServer server)
        {
            if (server == null) { return null; }

            string approveTagsTypeServer = null;

            if (server.ApproveTagsType.EqualsIgnoringCase("none"))
            {
                approveTagsTypeServer = "display";
            }
            else if (server.ApproveTagsType.EqualsIgnoringCase("warn"))
            {
                approveTagsTypeServer = "highlight";
            }
            else if (server.ApproveTagsType.EqualsIgnoringCase("strict"))
            {
                approveTagsTypeServer = "allowOnly";
            }

            var serverDto = new ManicTimeSettingsServer
            {
                Url = server.Url,
                Username = server.Username,
                Password = server.Password,
                PublishScreenshots = server.PublishScreenshots,
                PublishedTimelines = server.Timelines?.Select(
                    a => new ManicTimeSettingsServerPublishedTimeline
                    {
                        TimelineHome = a.Home,
                        TimelineType = a.SchemaName
                    }).ToArray(),
                Tags = approveTagsTypeServer,
            };

            return serverDto;
        }

        /// <summary>
        /// Runs before the first use of any static member, so ApproveServerTagsTypeMap is populated
        /// before ApprovedTagTypeMapper reads it.
        /// </summary>
        static SettingsServer()
        {
            var allApproveTypeMap = new BiDictionary<string, ApproveServerTagsType>();
            allApproveTypeMap.Add("none", ApproveServerTagsType.None);
            allApproveTypeMap.Add("warn", ApproveServerTagsType.Warn);
            allApproveTypeMap.Add("strict", ApproveServerTagsType.Strict);

            ApproveServerTagsTypeMap = allApproveTypeMap;
        }
    }
}
