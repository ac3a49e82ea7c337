/*
 * Splits a string on one separator character, keeping empty pieces.
 */
namespace Common
{
    public static class StringUtil
    {
        public static string[] SplitString(string str, char separator)
        {
            return str.Split(separator);
        }
    }
}
