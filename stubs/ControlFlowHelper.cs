// Stand-in for the obfuscator's constant helper, which is not part of the source: each constant
// is the number it is called with.
internal static class ControlFlowHelper
{
    public static int jmh(int value)
    {
        return value;
    }
}
