using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Lordador.HouseRules.Analyzers
{
    /// <summary>
    /// Finds Tailwind class tokens that write important as a prefix ('!tw:flex', 'tw:md:!p-2'),
    /// where Tailwind v4 takes it as a suffix ('tw:flex!', 'tw:md:p-2!').
    /// </summary>
    internal static class Tailwind
    {
        /// <summary>
        /// A class token ends at white space, quotes and the markup or code punctuation around a
        /// class list. Brackets and parentheses stay inside, as arbitrary values use them.
        /// </summary>
        private static readonly Regex ClassToken = new Regex(@"[^\s""'`<>{},;]+", RegexOptions.Compiled);

        /// <summary>
        /// Yields each token under the prefix (compared ignoring case) that has a '!' before the
        /// whole token or right after a colon, with its offset in the text and its suffixed form.
        /// </summary>
        public static IEnumerable<(int Offset, string Token, string Suffixed)> ImportantPrefixMatches(string text, string prefix)
        {
            string prefixColon = prefix + ":";
            foreach (Match match in ClassToken.Matches(text))
            {
                string token = match.Value;
                int start = token[0] == '!' ? 1 : 0;
                if (string.Compare(token, start, prefixColon, 0, prefixColon.Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                int bang = start == 1 ? 0 : token.IndexOf(":!", StringComparison.Ordinal) + 1;
                if (bang == 0 && start == 0)
                {
                    continue;
                }

                string suffixed = token.Remove(bang, 1);
                yield return (match.Index, token, suffixed.EndsWith("!", StringComparison.Ordinal) ? suffixed : suffixed + "!");
            }
        }
    }
}
