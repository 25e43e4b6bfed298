/*
 * Two string helpers: a case-insensitive ordinal comparison that accepts nulls, and a split on any
 * line ending.
 */
namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoringCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static string[] SplitIntoLines(this string value, StringSplitOptions options)
        {
            // Split tries separators in array order at each position, so "\r\n" listed first is
            // taken as one break and leaves no empty line between "\r" and "\n".
            return value.Split(new[] { "\r\n", "\r", "\n" }, options);
        }
    }
}
