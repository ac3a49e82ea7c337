/*
 * Turns a string into an int, falling back to defaultValue when parsing fails.
 */
namespace Common
{
    public static class ParseUtil
    {
        public static int ParseStringToInt(string str, int defaultValue)
        {
            return int.TryParse(str, out var value) ? value : defaultValue;
        }
    }
}
