// Stand-in for the obfuscator's string table, which is not part of the source. The hidden strings
// stay hidden: every number reads as empty text, so what needs one does less.
internal static class StringResources
{
    public static string GetString(int id)
    {
        return string.Empty;
    }
}
