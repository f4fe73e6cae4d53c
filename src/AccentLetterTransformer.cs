/*
 * Replaces listed characters in a string with mapped replacements, one character for one, so a
 * non-empty input yields an output of the same length. The static constructor fills a two-column
 * table of source and replacement pairs and then copies it into a dictionary. Transform only reads
 * that dictionary, looking up each character and swapping it when a key matches. Most rows map to
 * a plain lowercase ASCII letter, whether the source is a capital or a small form, while rows
 * whose second column is also an escape map one non-ASCII character to another.
 */
namespace BRARIBEX.WeatherService
{
    /// <summary>
    /// Everything is static, so the mapping is built once per application domain, on first use of
    /// the class.
    /// </summary>
    public class AccentLetterTransformer
    {
        /// <summary>
        /// Lookup used by Transform, keyed by the first table column. The field initializer runs
        /// before the static constructor body, so the dictionary exists when InitAccentLetterDic
        /// adds to it.
        /// </summary>
        private static System.Collections.Generic.Dictionary<char, char> accentDic = new System.Collections.Generic.Dictionary<char, char>();
        /// <summary>
        /// Rows of exactly two columns: column 0 is the character to replace and column 1 is its
        /// replacement.
        /// </summary>
        private static char[,] AccentLetterTable;

        /// <summary>
        /// Characters with no dictionary key pass through unchanged; every key in the table is
        /// above the ASCII range, so plain ASCII text such as "Wx 12" comes back as an identical
        /// string.
        /// </summary>
        public static string Transform(string str)
        {
            // Null and empty input both return an empty string, never null.
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            // The string is copied into an array because strings cannot be changed in place; each
            // slot is overwritten at most once.
            char[] temp = str.ToCharArray();
            for (int i = 0; i < temp.Length; i++)
            {
                // Each result comes straight from the table, never from another lookup, so
                // replacements are never chained even when a replacement is itself a key.
                if (accentDic.ContainsKey(temp[i]))
                {
                    temp[i] = accentDic[temp[i]];
                }
            }
            // A new string is built even when nothing was replaced.
            return new string(temp);
        }

        #region Accent Letter Dictionary
        /// <summary>
        /// Copies every table row into accentDic; it must run only once, because Add throws on a
        /// key that is already present.
        /// </summary>
        private static void InitAccentLetterDic()
        {
            // Length on a two-dimensional array counts every element, so Length / 2 is the row
            // count. For example, 3 rows give a Length of 6 and i runs 0, 1, 2.
            for (int i = 0; i <= AccentLetterTable.Length / 2 - 1; i++)
            {
                // Add throws if the same source character appears in two rows, which would make
                // the static constructor fail and leave the class unusable. Every first-column
                // value must therefore be unique, while replacements may repeat.
                accentDic.Add(AccentLetterTable[i, 0], AccentLetterTable[i, 1]);
            }
        }
        /// <summary>
        /// The table must be assigned before InitAccentLetterDic runs, because that method reads
        /// it.
        /// </summary>
        static AccentLetterTransformer()
        {
            // Rows can be added or removed freely as long as each keeps two columns and a first
            // column not used elsewhere.
            AccentLetterTable = new char[,] { 
                { '\u00C8', 'e' }, 
                { '\u00E8', 'e' }, 
                { '\u00C9', 'e' }, 
                { '\u00E9', 'e' }, 
                { '\u00CA', 'e' }, 
                { '\u00EA', 'e' }, 
                { '\u00CB', 'e' }, 
                { '\u00EB', 'e' }, 
                { '\u0118', 'e' }, 
                { '\u0119', 'e' }, 
                { '\u011A', 'e' }, 
                { '\u011B', 'e' }, 
                { '\u0162', 't' }, 
                { '\u0163', 't' }, 
                { '\u0164', 't' }, 
                { '\u0165', 't' }, 
                { '\u00DD', 'y' }, 
                { '\u00FD', 'y' }, 
                { '\u0178', 'y' }, 
                { '\u00FF', 'y' }, 
                { '\u00D9', 'u' }, 
                { '\u00F9', 'u' }, 
                { '\u00DA', 'u' }, 
                { '\u00FA', 'u' }, 
                { '\u00DB', 'u' }, 
                { '\u00FB', 'u' }, 
                { '\u00DC', 'u' }, 
                { '\u00FC', 'u' }, 
                { '\u016E', 'u' }, 
                { '\u016F', 'u' }, 
                { '\u0170', 'u' }, 
                { '\u0171', 'u' }, 
                { '\u00CC', 'i' }, 
                { '\u00EC', 'i' }, 
                { '\u00CD', 'i' }, 
                { '\u00ED', 'i' }, 
                { '\u00CE', 'i' }, 
                { '\u00EE', 'i' }, 
                { '\u00CF', 'i' }, 
                { '\u00EF', 'i' }, 
                { '\u0130', 'i' }, 
                { '\u0131', 'i' }, 
                { '\u00D2', 'o' }, 
                { '\u00F2', 'o' }, 
                { '\u00D3', 'o' }, 
                { '\u00F3', 'o' }, 
                { '\u00D4', 'o' }, 
                { '\u00F4', 'o' }, 
                { '\u00D5', 'o' }, 
                { '\u00F5', 'o' }, 
                { '\u00D6', 'o' }, 
                { '\u00F6', 'o' }, 
                { '\u0152', 'o' }, 
                { '\u0153', 'o' }, 
                { '\u00D8', 'o' }, 
                { '\u00F8', 'o' }, 
                { '\u0150', 'o' }, 
                { '\u0151', 'o' }, 
                { '\u0158', 'r' }, 
                { '\u0159', 'r' }, 
                { '\u0156', 'r' }, 
                { '\u0154', 'r' }, 
                { '\u0155', 'r' }, 
                { '\u00C0', 'a' }, 
                { '\u00E0', 'a' }, 
                { '\u00C1', 'a' }, 
                { '\u00E1', 'a' }, 
                { '\u00C2', 'a' }, 
                { '\u00E2', 'a' }, 
                { '\u00C3', 'a' }, 
                { '\u00E3', 'a' }, 
                { '\u00C4', 'a' }, 
                { '\u00E4', 'a' }, 
                { '\u00C5', 'a' }, 
                { '\u00E5', 'a' }, 
                { '\u00C6', 'a' }, 
                { '\u00E6', 'a' }, 
                { '\u0104', 'a' }, 
                { '\u0105', 'a' }, 
                { '\u015A', 's' }, 
                { '\u015B', 's' }, 
                { '\u015E', 's' }, 
                { '\u015F', 's' }, 
                { '\u0160', 's' }, 
                { '\u0161', 's' }, 
                { '\u00DF', 's' }, 
                { '\u011E', 'g' }, 
                { '\u011F', 'g' }, 
                { '\u0141', 'l' }, 
                { '\u0142', 'l' }, 
                { '\u0139', 'l' }, 
                { '\u013A', 'l' }, 
                { '\u013F', 'l' }, 
                { '\u013D', 'l' }, 
                { '\u013E', 'l' }, 
                { '\u0179', 'z' }, 
                { '\u017A', 'z' }, 
                { '\u017B', 'z' }, 
                { '\u017C', 'z' }, 
                { '\u017D', 'z' }, 
                { '\u017E', 'z' }, 
                { '\u00C7', 'c' }, 
                { '\u00E7', 'c' }, 
                { '\u0106', 'c' }, 
                { '\u0107', 'c' }, 
                { '\u010C', 'c' }, 
                { '\u010D', 'c' }, 
                { '\u010E', 'd' }, 
                { '\u010F', 'd' }, 
                { '\u00D1', 'n' }, 
                { '\u00F1', 'n' }, 
                { '\u0143', 'n' }, 
                { '\u0144', 'n' }, 
                { '\u0147', 'n' }, 
                { '\u0148', 'n' },
                { '\u0419', '\u0439' }, 
                { '\u0426', '\u0446' }, 
                { '\u0423', '\u0443' }, 
                { '\u041a', '\u043a' }, 
                { '\u0415', '\u0435' }, 
                { '\u041d', '\u043d' }, 
                { '\u0413', '\u0433' }, 
                { '\u0428', '\u0448' }, 
                { '\u0429', '\u0449' }, 
                { '\u0417', '\u0437' }, 
                { '\u0424', '\u0444' }, 
                { '\u042b', '\u044b' }, 
                { '\u0412', '\u0432' }, 
                { '\u0410', '\u0430' }, 
                { '\u041f', '\u043f' }, 
                { '\u0420', '\u0440' }, 
                { '\u041e', '\u043e' }, 
                { '\u041b', '\u043b' }, 
                { '\u0414', '\u0434' }, 
                { '\u0416', '\u0436' }, 
                { '\u042f', '\u044f' }, 
                { '\u0427', '\u0447' }, 
                { '\u0421', '\u0441' }, 
                { '\u041c', '\u043c' }, 
                { '\u0418', '\u0438' }, 
                { '\u0422', '\u0442' }, 
                { '\u042c', '\u044c' }, 
                { '\u0411', '\u0431' }, 
                { '\u042e', '\u044e' }, 
                { '\u0401', '\u0451' }, 
                { '\u042d', '\u044d' }, 
                { '\u0425', '\u0445' }, 
                { '\u042a', '\u044a' }, 
                { '\u03a1', '\u03c1' }, 
                { '\u03a4', '\u03c4' }, 
                { '\u0398', '\u03b8' }, 
                { '\u03a0', '\u03c0' }, 
                { '\u03a3', '\u03c3' }, 
                { '\u0394', '\u03b4' }, 
                { '\u03a6', '\u03c6' }, 
                { '\u0393', '\u03b3' }, 
                { '\u039e', '\u03be' }, 
                { '\u039a', '\u03ba' }, 
                { '\u039b', '\u03bb' }, 
                { '\u0396', '\u03b6' }, 
                { '\u03a7', '\u03c7' }, 
                { '\u03a8', '\u03c8' }, 
                { '\u0392', '\u03b2' }, 
                { '\u039d', '\u03bd' }, 
                { '\u039c', '\u03bc' }, 
                { '\u03ad', '\u03b5' }, 
                { '\u0395', '\u03b5' },
                { '\u0388', '\u03b5' }, 
                { '\u03cd', '\u03c5' }, 
                { '\u03cb', '\u03c5' }, 
                { '\u03b0', '\u03c5' }, 
                { '\u03a5', '\u03c5' },
                { '\u038e', '\u03c5' }, 
                { '\u03ab', '\u03c5' }, 
                { '\u03af', '\u03b9' }, 
                { '\u03ca', '\u03b9' }, 
                { '\u0390', '\u03b9' }, 
                { '\u0399', '\u03b9' }, 
                { '\u038a', '\u03b9' },
                { '\u03aa', '\u03b9' }, 
                { '\u03cc', '\u03bf' }, 
                { '\u039f', '\u03bf' }, 
                { '\u038c', '\u03bf' }, 
                { '\u03ac', '\u03b1' }, 
                { '\u0391', '\u03b1' },
                { '\u0386', '\u03b1' }, 
                { '\u03ae', '\u03b7' }, 
                { '\u0397', '\u03b7' }, 
                { '\u0389', '\u03b7' }, 
                { '\u03ce', '\u03c9' }, 
                { '\u03a9', '\u03c9' }, 
                { '\u038f', '\u03c9' }, 
            };
            // Running here, inside the static constructor, guarantees the dictionary is complete
            // before any Transform call can read it.
            InitAccentLetterDic();
        }
        #endregion 
    }
}
