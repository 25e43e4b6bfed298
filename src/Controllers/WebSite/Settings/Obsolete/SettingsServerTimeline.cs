/*
 * Immutable timeline reference that pairs a schema name with a home; a null home becomes
 * TimelineHome.Device. Includes compares both parts ignoring case and applies the same default to
 * its home argument.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class SettingsServerTimeline
    {
        public string SchemaName { get; }
        public string Home { get; }

        public static readonly string DefaultHome = TimelineHome.Device;

        public SettingsServerTimeline(string schemaName, string home)
        {
            SchemaName = schemaName;
            Home = home ?? DefaultHome;
        }

        public bool Includes(string timelineSchemaName, string home)
        {
            return string.Equals(SchemaName, timelineSchemaName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Home, home ?? DefaultHome, StringComparison.OrdinalIgnoreCase);
        }
    }
}
