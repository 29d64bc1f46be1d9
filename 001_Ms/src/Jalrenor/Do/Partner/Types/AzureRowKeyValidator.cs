using System.Text.RegularExpressions;

namespace Ms.Jalrenor.Do.Partner.Types
{
    /// <summary>
    /// "Characters from the following Unicode ranges are disallowed in key values: the Unicode "control" block (U+0000 - U+001F), the Unicode "specials" block (U+FFF0 - U+FFFF), and any UTF-16 surrogate code points in the range (U+D800 - U+DFFF)."
    /// "Forward slash (/) and backslash (\) are disallowed.
    /// Number sign (#) and question mark (?) are disallowed."
    /// "Moreover, the following TABLE literal tokens(case - insensitive) are disallowed at the start of Partition Key and Row Key values: the token string 'table-', the single-character token 'B' followed by one quote character, the single-character token 'X' followed by one quote character, the single-character token 'D' followed by one quote character, and the single-character token 'T' followed by one quote character. This restriction is also applied to the client side exposed property values of EntityKeyType Property."
    /// </summary>
    public static class AzureRowKeyValidator
    {
        /// <summary>
        /// Matches any backslash, #, %, +, /, ? character, and control characters U+0000-U+001F and
        /// U+007F-U+009F.
        /// </summary>
        private static readonly Regex InvalidTableKeyChars = new Regex("[\\\\\\\\#%+/?\\u0000-\\u001F\\u007F-\\u009F]");

        public static string InvalidCharsMessage = @" Invalid characters [/, \, #, ?, \t, \r, \n, U+0000 - U+001F, U+007F - U+009F]";

        /// <summary>
        /// True when s contains none of the matched characters. A null s makes Regex.IsMatch throw
        /// ArgumentNullException.
        /// </summary>
        public static bool IsValid(string s)
        {
            return !InvalidTableKeyChars.IsMatch(s);
        }
    }
}
