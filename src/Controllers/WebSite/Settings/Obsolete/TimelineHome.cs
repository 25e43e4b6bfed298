/*
 * Names the two places a timeline can live; Device serves as the default home for timelines.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public static class TimelineHome
    {
        public static readonly string Device = "device";
        public static readonly string Server = "server";
    }
}
